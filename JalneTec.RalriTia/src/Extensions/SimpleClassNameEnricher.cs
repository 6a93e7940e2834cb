using Serilog.Core;
using Serilog.Events;

namespace JalneTec.RalriTia.Extensions;

/// <summary>
/// Shortens SourceContext to the text after its last dot. For example,
/// "JalneTec.RalriTia.Extensions.ImageExtensions" becomes "ImageExtensions". A name without a dot
/// stays whole because LastIndexOf returns -1.
/// </summary>
public class SimpleClassNameEnricher : ILogEventEnricher
{
    public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
    {
        if (logEvent.Properties.TryGetValue("SourceContext", out var sourceContext))
        {
            if (sourceContext is ScalarValue scalarValue)
            {
                if (scalarValue.Value is string originalValueString)
                {
                    var newValue = originalValueString.Substring(originalValueString.LastIndexOf('.') + 1);
                    var property = new LogEventProperty("SourceContext", new ScalarValue(newValue));
                    logEvent.AddOrUpdateProperty(property);
                }
            }
        }
    }
}
