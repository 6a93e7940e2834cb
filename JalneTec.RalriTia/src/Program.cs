using JalneTec.MagnusEngine;
using JalneTec.MagnusEngine.Contract;
using JalneTec.RalriTia.Authorization;
using JalneTec.RalriTia.BusinessObject;
using JalneTec.RalriTia.BusinessObject.Interfaces;
using JalneTec.RalriTia.Common;
using JalneTec.RalriTia.Extensions;
using JalneTec.RalriTia.Interfaces;
using JalneTec.RalriTia.Services;
using JalneTec.RalriTia.Services.Discovery;
using JalneTec.RalriTia.Services.LinkedUnits;
using JalneTec.RalriTia.Vnc;
using Haukcode.Mdns;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Serilog;
using Serilog.Events;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddSerilog(config => Program.ConfigureLogging(config));

builder.Services.AddControllers();
builder.Services.AddSignalR();
builder.Services.AddAuthentication(TokenAuthenticationHandler.SchemeName)
    .AddScheme<AuthenticationSchemeOptions, TokenAuthenticationHandler>(TokenAuthenticationHandler.SchemeName, null);
builder.Services.AddAuthorization(options =>
    options.AddPolicy("LinkedUnitAccess", policy => policy.RequireClaim(TokenAuthenticationHandler.ApiIdClaim)));

builder.Services.AddSingleton<IWebServerInfo, WebServerInfo>();
builder.Services.AddSingleton<IConfigManager, ConfigManager>();
builder.Services.AddSingleton<IIoManager, IoManager>();
builder.Services.AddSingleton<IAudioManager, AudioManager>();
builder.Services.AddSingleton<IRecordManager, RecordManager>();
builder.Services.AddSingleton<PortOperationManager>();
builder.Services.AddSingleton<DeviceStatusBuilder>();
builder.Services.AddSingleton<IOutputManager, OutputManager>();
builder.Services.AddSingleton<DmxKingApiClient>();
builder.Services.AddSingleton<NetworkDiscoveryService>();
builder.Services.AddHostedService(services => services.GetRequiredService<NetworkDiscoveryService>());
builder.Services.AddSingleton<IStorageManager, StorageManager>();
builder.Services.AddSingleton<IFixtureManager, FixtureManager>();
builder.Services.AddSingleton<IRemoteScreenSessions, RemoteScreenSessions>();
builder.Services.AddSingleton<MdnsService>();
builder.Services.AddSingleton<LinkedUnitRegistry>();
builder.Services.AddSingleton(_ => new UnitMonitorClient());
builder.Services.AddSingleton<JalneTecScanner>();
builder.Services.AddSingleton<IPeripheralDeviceScanner>(services => services.GetRequiredService<JalneTecScanner>());
builder.Services.AddSingleton<JalneTecStatusChecker>();
builder.Services.AddSingleton<IDeviceChecker>(services => services.GetRequiredService<JalneTecStatusChecker>());
builder.Services.AddSingleton<IDeviceChecker, UsbPresenceDeviceChecker>();
builder.Services.AddSingleton<IDeviceDetailsProvider, JalneTecDeviceDetailsProvider>();
builder.Services.AddSingleton<IDeviceDetailsProvider, GenericDeviceDetailsProvider>();
builder.Services.AddSingleton<IDeviceDetailsResolver, DeviceDetailsResolver>();
builder.Services.AddSingleton<IControlSurfaceManager, ControlSurfaceManager>();
builder.Services.AddSingleton<DeviceMonitorService>();
builder.Services.AddSingleton<IDeviceMonitorService>(services => services.GetRequiredService<DeviceMonitorService>());
builder.Services.AddHostedService(services => services.GetRequiredService<DeviceMonitorService>());
builder.Services.AddSingleton<IPlaybackFaderController, PlaybackFaderController>();
builder.Services.AddSingleton<IMusicModeManager, MusicModeManager>();
builder.Services.AddSingleton<IControlValueManager, ControlValueManager>();
builder.Services.AddSingleton<IExtConnManager, ExtConnManager>();
builder.Services.AddSingleton<MessageServer>();

var app = builder.Build();

// What an action refuses reaches the caller as a status with the message; only faults are logged.
static int StatusFor(Exception? exception) => exception switch
{
    UnauthorizedAccessException => StatusCodes.Status403Forbidden,
    KeyNotFoundException => StatusCodes.Status404NotFound,
    InvalidOperationException or UserFacingException => StatusCodes.Status400BadRequest,
    _ => StatusCodes.Status500InternalServerError,
};
app.UseExceptionHandler(new ExceptionHandlerOptions
{
    SuppressDiagnosticsCallback = context => StatusFor(context.Exception) != StatusCodes.Status500InternalServerError,
    ExceptionHandler = async context =>
    {
        var exception = context.Features.Get<IExceptionHandlerFeature>()?.Error;
        context.Response.StatusCode = StatusFor(exception);
        await context.Response.WriteAsJsonAsync(new { error = context.Response.StatusCode == 500 ? "Internal error" : exception?.Message });
    },
});
app.UseWebSockets();
app.UseAuthentication();
app.UseAuthorization();
app.MapControllers();
app.MapHub<LinkedUnitHub>("/hubs/linkedunit");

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
