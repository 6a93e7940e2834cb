/*
 * Runs Program.ConfigureLogging with a collecting sink and checks one event. The source context is
 * cut to the class name, and access_token values are replaced by REDACTED both in a plain string
 * and inside a nested destructured object. Other token text is left alone, and enum values are
 * written upper case.
 */
using JalneTec.RalriTia.Extensions;
using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace JalneTec.RalriTia.Tests;

public class LoggingTests
{
    /// <summary>
    /// Keeps every emitted event in memory for the assertions.
    /// </summary>
    private sealed class Collect : ILogEventSink
    {
        public List<LogEvent> Events { get; } = [];
        public void Emit(LogEvent logEvent) => Events.Add(logEvent);
    }

    private enum Mode { Active }

    [Fact]
    public void The_programs_logger_shortens_the_class_name_and_redacts_tokens_at_any_depth()
    {
        var sink = new Collect();
        using var logger = Program.ConfigureLogging(new LoggerConfiguration()).WriteTo.Sink(sink).CreateLogger();

        logger.ForContext(typeof(ImageExtensions)).Information("Opened {Url} with {@Request}",
            "/hub?access_token=abc.def==&x=1",
            new { Mode = Mode.Active, Links = new[] { new { Href = "ws://unit/api/vnc?access_token=secret" } }, Note = "token=kept" });

        var logEvent = Assert.Single(sink.Events);
        Assert.Equal("\"ImageExtensions\"", logEvent.Properties["SourceContext"].ToString());
        Assert.Equal("\"/hub?access_token=REDACTED&x=1\"", logEvent.Properties["Url"].ToString());
        // Note shows that only access_token is matched, so token=kept survives.
        Assert.Equal("{ Mode: \"ACTIVE\", Links: [{ Href: \"ws://unit/api/vnc?access_token=REDACTED\" }], Note: \"token=kept\" }",
            logEvent.Properties["Request"].ToString());
    }
}
