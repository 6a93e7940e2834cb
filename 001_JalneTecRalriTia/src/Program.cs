using JalneTec.MagnusEngine;
using JalneTec.MagnusEngine.Contract;
using JalneTec.RalriTia.BusinessObject;
using JalneTec.RalriTia.BusinessObject.Interfaces;
using JalneTec.RalriTia.Common;
using JalneTec.RalriTia.Extensions;
using JalneTec.RalriTia.Services;
using JalneTec.RalriTia.Services.Discovery;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Serilog;
using Serilog.Events;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddSerilog(config => Program.ConfigureLogging(config));

builder.Services.AddControllers();
builder.Services.AddSignalR();

builder.Services.AddSingleton<IWebServerInfo, WebServerInfo>();
builder.Services.AddSingleton<IConfigManager, ConfigManager>();
builder.Services.AddSingleton<IIoManager, IoManager>();
builder.Services.AddSingleton<IAudioManager, AudioManager>();
builder.Services.AddSingleton<IRecordManager, RecordManager>();
builder.Services.AddSingleton<PortOperationManager>();
builder.Services.AddSingleton<DeviceStatusBuilder>();
builder.Services.AddSingleton<NetworkDiscoveryService>();
builder.Services.AddHostedService(services => services.GetRequiredService<NetworkDiscoveryService>());

var app = builder.Build();

app.UseWebSockets();
app.MapControllers();

app.Lifetime.ApplicationStarted.Register(() =>
{
    // The ports the server listens on, once it has bound them.
    var addresses = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()?.Addresses ?? [];
    var bindings = addresses.Select(BindingAddress.Parse).ToList();
    app.Services.GetRequiredService<IWebServerInfo>().SetPorts(
        bindings.FirstOrDefault(x => x.Scheme == "http")?.Port,
        bindings.FirstOrDefault(x => x.Scheme == "https")?.Port);
});

app.Run();

public partial class Program
{
    /// <summary>
    /// The program's logger: JalneTec destructuring, short class names and redacted tokens.
    /// </summary>
    internal static LoggerConfiguration ConfigureLogging(LoggerConfiguration config) => config
        .MinimumLevel.Information()
        .MinimumLevel.Override("Microsoft", LogEventLevel.Warning)
        .MinimumLevel.Override("Microsoft.Hosting.Lifetime", LogEventLevel.Information)
        .UseJalneTecDestructuring()
        .Enrich.FromLogContext()
        .Enrich.With<SimpleClassNameEnricher>()
        .Enrich.With<SecretQueryRedactionEnricher>()
        .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {SourceContext}: {Message:lj}{NewLine}{Exception}");
}
