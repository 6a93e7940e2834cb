using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using JalneTec.RalriTia.BusinessObject;
using JalneTec.RalriTia.BusinessObject.Interfaces;
using JalneTec.RalriTia.Interfaces;
using JalneTec.MagnusEngine;
using JalneTec.MagnusEngine.Contract;

namespace JalneTec.RalriTia.Services.LinkedUnits;

/// <summary>
/// The Linked Unit channel: one authenticated SignalR connection per satellite,
/// carrying registration and state as JSON. On connect the main unit pushes its
/// current state so the satellite can follow it, and a satellite can invoke
/// PushState to push its own state back.
/// </summary>
[Authorize(Policy = "LinkedUnitAccess")]
public class LinkedUnitHub : Hub
{
    private readonly ILogger<LinkedUnitHub> log;
    private readonly LinkedUnitRegistry registry;
    private readonly IStorageManager storageManager;
    private readonly IOutputManager outputManager;
    private readonly IConfigManager configManager;
    private readonly IServiceProvider serviceProvider;
    private readonly PortOperationManager portOperationManager;

    public LinkedUnitHub(ILogger<LinkedUnitHub> logger, LinkedUnitRegistry registry,
        IStorageManager storageManager, IOutputManager outputManager,
        IConfigManager configManager, IServiceProvider serviceProvider, PortOperationManager portOperationManager)
    {
        this.log = logger;
        this.registry = registry;
        this.storageManager = storageManager; this.outputManager = outputManager;
        this.configManager = configManager;
        this.serviceProvider = serviceProvider;
        this.portOperationManager = portOperationManager;
    }

    /// <summary>
    /// Null when the api_id claim is missing or isn't an integer. Every hub method treats that as
    /// "not a satellite".
    /// </summary>
    private int? ApiId => int.TryParse(this.Context.User?.FindFirst("api_id")?.Value, out var id) ? id : null;

    public override async Task OnConnectedAsync()
    {
        int? apiId = this.ApiId;
        // This returns before the registry is touched, so an unlicensed or claimless connection is
        // never recorded.
        if (apiId == null || !LicenseTiers.IsLicensed(this.configManager, LicensedFeature.LinkedUnits))
            { this.Context.Abort(); return; }

        HttpContext? httpContext = this.Context.GetHttpContext();
        IQueryCollection? query = httpContext?.Request.Query;
        // The satellite's instance id and app version ride the connect URL.
        string? instanceId = query?["instanceId"].ToString();
        string? appVersion = query?["version"].ToString();
        // Optional: the satellite's discovery UUID and its own web port.
        Guid? uuid = Guid.TryParse(query?["uuid"].ToString(), out Guid u) ? u : null;
        // Only 1 to 65535 is kept, so "8080" becomes 8080 while "0", "70000" or "abc" become null.
        int? port = int.TryParse(query?["port"].ToString(), out int p) && p is >= 1 and <= 65535 ? p : null;
        var address = httpContext?.Connection.RemoteIpAddress;
        // A satellite reaching a dual-stack listener over IPv4 shows up as IPv4-mapped IPv6. It is
        // stored in plain IPv4 form.
        if (address?.IsIPv4MappedToIPv6 == true) address = address.MapToIPv4();
        // Add hands back the connection it displaced for this api id, if any. The displaced
        // connection is only logged here.
        LinkedUnitConnection? replaced = this.registry.Add(new LinkedUnitConnection(
            apiId.Value, this.Context.ConnectionId, string.IsNullOrEmpty(instanceId) ? null : instanceId,
            string.IsNullOrEmpty(appVersion) ? null : appVersion, DateTime.UtcNow, uuid, address?.ToString(), port));
        this.log.LogInformation("Satellite Unit {ApiId} connected on hub connection {HubConnection} (version {Version}){Replaced}",
            apiId, this.Context.ConnectionId, appVersion,
            replaced == null ? string.Empty : $", replacing {replaced.ConnectionId}");

        // This uses GetService, not GetRequiredService, so the hub still works without discovery.
        // The main unit's uuid and name are then sent as null.
        var networkDiscovery = this.serviceProvider.GetService<JalneTec.RalriTia.Services.Discovery.NetworkDiscoveryService>();
        var mainDevice = networkDiscovery?.Current;
        // The main unit tells the satellite its app version and data model hash on connect.
        await this.Clients.Caller.SendAsync("Hello", new LinkedUnitHello
        {
            AppVersion = this.configManager.GetCurrentVersion(false, null),
            DataModelHash = "403afdd5e34c8ba25ba3b8c01d4a2da7f72d91f0aaeeb9b4d694a226f3ae1b8f",
            HasOutput = this.outputManager.HasAnyOutput,
            HasLightingLicense = this.configManager.HasLightingLicense,
            MainUnitUuid = mainDevice?.Uuid,
            MainUnitName = mainDevice?.FriendlyName
        });

        // The sends are awaited one by one, so the satellite receives Hello first and the state
        // messages after it, in this order.
        await this.Clients.Caller.SendAsync("CurrentServerState", LinkedUnitWire.Serialize(this.storageManager.CurrentServerState));
        // The main unit's playback set, fader state and music mode state go to
        // a connecting satellite so it can follow the main unit's playback.
        await this.Clients.Caller.SendAsync("PlaybackStatus", LinkedUnitWire.Serialize(LinkedUnitPlaybackStatus.From(this.portOperationManager.OperationStatus.Value)));
        await this.Clients.Caller.SendAsync("PlaybackFaderStatus", LinkedUnitWire.Serialize(this.serviceProvider.GetRequiredService<IPlaybackFaderController>().CurrentStatus));
        await this.Clients.Caller.SendAsync("MusicModeStatus", LinkedUnitWire.Serialize(this.serviceProvider.GetRequiredService<IMusicModeManager>().GetStatus()));
        await this.Clients.Caller.SendAsync("FixtureControlStatus", LinkedUnitWire.Serialize(LinkedUnitFixtureControlStatus.From(this.serviceProvider.GetRequiredService<IFixtureManager>().GetAllFixtureControlDataWithInstances())));
        await this.Clients.Caller.SendAsync("ControlValueStatus", LinkedUnitWire.Serialize(LinkedUnitControlValueStatuses.From(this.serviceProvider.GetRequiredService<IControlValueManager>().GetStatuses(), true)));
        // The state of each digital output pin assigned to this satellite.
        foreach ((int pin, bool on) in this.serviceProvider.GetRequiredService<IExtConnManager>().GetSatelliteDigitalOutputPins(apiId.Value))
            await this.Clients.Caller.SendAsync("DigitalOutput", LinkedUnitWire.Serialize(new LinkedUnitDigitalOutput { Port = pin, On = on }));

        // The base call comes only after the full initial state has gone out.
        await base.OnConnectedAsync();
    }

    public override Task OnDisconnectedAsync(Exception? exception)
    {
        int? apiId = this.ApiId;
        // Remove also gets this connection id, and the disconnect is logged only when it reports a
        // removal.
        if (apiId != null && this.registry.Remove(apiId.Value, this.Context.ConnectionId))
            this.log.LogInformation("Satellite Unit {ApiId} disconnected ({Reason})", apiId, exception?.Message ?? "closed");
        return base.OnDisconnectedAsync(exception);
    }

    /// <summary>
    /// A satellite invokes this to push its current server state, which is
    /// handed to the main unit's MessageServer under the satellite's instance
    /// id, or its api id when it has none.
    /// </summary>
    public Task PushState(string? stateJson)
    {
        int? apiId = this.ApiId;
        // The payload is parsed before the api id check, but both are required. A null result from
        // either drops the push without a reply.
        CurrentServerState? state = LinkedUnitWire.Deserialize<CurrentServerState>(stateJson);
        if (apiId == null || state == null) return Task.CompletedTask;

        // Without a registered instance id the api id is used as text, so api id 42 is filed under
        // "42".
        string? instanceId = this.registry.Get(apiId.Value)?.InstanceId ?? apiId.Value.ToString();
        this.serviceProvider.GetRequiredService<MessageServer>().ReceiveSatelliteState(instanceId, state);
        return Task.CompletedTask;
    }
}
