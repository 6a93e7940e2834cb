using JalneTec.RalriTia.Authorization;
using JalneTec.RalriTia.BusinessObject;
using JalneTec.RalriTia.BusinessObject.Interfaces;
using JalneTec.RalriTia.Common;
using JalneTec.RalriTia.Interfaces;
using JalneTec.RalriTia.UserActivities;
using JalneTec.RalriTia.Vnc;
using JalneTec.RalriTia.WebModel;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System.Net.WebSockets;

namespace JalneTec.RalriTia.Controllers;

/// <summary>
/// The remote screen viewer. The backend bridges a WebSocket to a raw socket on the
/// appliance's own local VNC server.
/// </summary>
[Authorize]
[ApiController]
[Route("api/[controller]/[action]")]
public class VncController : ControllerBase
{
    // The local account on the VNC server; the only secret in this flow is the password.
    private const string VncUsername = "vncuser";

    /// <summary>
    /// Loopback target, used only on Balena. GetRemoteScreenInfo also swaps it for the unit's
    /// network address.
    /// </summary>
    private const string ApplianceHost = "127.0.0.1";
    private const int DefaultPort = 5900;

    private readonly ILogger log;
    private readonly IConfiguration configuration;
    private readonly IStorageManager storageManager;
    private readonly IConfigManager configManager;
    private readonly IIoManager ioManager;
    private readonly IRemoteScreenSessions sessions;

    public VncController(ILogger<VncController> logger, IConfiguration configuration,
                         IStorageManager storageManager, IConfigManager configManager,
                         IIoManager ioManager, IRemoteScreenSessions sessions)
    {
        log = logger;
        this.configuration = configuration;
        this.storageManager = storageManager;
        this.configManager = configManager;
        this.ioManager = ioManager;
        this.sessions = sessions;
    }

    /// <summary>
    /// The password from configuration, falling back to the stored one.
    /// </summary>
    private string CurrentPassword
    {
        get
        {
            // A configured password wins unless it is empty, in which case the stored one is used.
            var fromConfig = configuration["Vnc:Password"];
            return string.IsNullOrEmpty(fromConfig) ? storageManager.VncPassword : fromConfig;
        }
    }

    /// <summary>
    /// What the viewer needs to know before it starts: whether a server is there at all,
    /// the password, and how many viewers may share the surface.
    ///
    /// <c>Vnc:Target</c> in configuration wins; otherwise the loopback address is used only
    /// on Balena, where the server and the web app share one host network.
    /// </summary>
    [HttpGet("/api/vnc/info")]
    [RequiresPermission(UserPermissions.RemoteScreen)]
    [NoUserActivity]
    public async Task<ItemResponse> GetRemoteScreenInfo()
    {
        var model = new RemoteScreenInfoModel
        {
            MaxSessions = sessions.MaxSessions,
            ActiveSessions = sessions.ActiveSessions.Value,
        };

        // With no reachable server, the model carries only the seat counts, with no credentials or
        // address.
        if (!TryResolveTarget(out var host, out _))
            return new ItemResponse(model);

        model.Available = true;
        model.Username = VncUsername;
        model.Password = CurrentPassword;
        // Describes the host config only, whichever password was actually returned above.
        model.PasswordIsFixed = !string.IsNullOrEmpty(configManager.CurrentHostConfig.FixedVncPassword);

        // The address put into the launch link. The loopback address means nothing on the
        // viewing device, so the unit's network address is used in its place.
        var linkedAddress = host == ApplianceHost
            ? (await ioManager.GetNetworkSettings()).Address
            : host;

        model.ViewerAddress = linkedAddress ?? "";
        model.LaunchUri = string.IsNullOrEmpty(linkedAddress)
            ? ""
            : $"com.realvnc.vncviewer.connect://{VncUsername}@{linkedAddress}";

        return new ItemResponse(model);
    }

    /// <summary>
    /// Accepts the WebSocket and opens one TCP connection to the local server for it.
    /// Refuses with 409 once every seat is taken, before any socket is opened.
    /// </summary>
    [HttpGet("/api/vnc")]
    [RequiresPermission(UserPermissions.RemoteScreen)]
    public async Task ConnectRemoteScreen()
    {
        if (!HttpContext.WebSockets.IsWebSocketRequest)
        {
            Response.StatusCode = StatusCodes.Status400BadRequest;
            return;
        }

        if (!TryResolveTarget(out var host, out var port))
        {
            Response.StatusCode = StatusCodes.Status404NotFound;
            return;
        }

        // A seat is taken before the WebSocket is accepted. The early returns above hold no seat,
        // so they must not release one.
        if (!sessions.TryAcquire())
        {
            log.LogDebug("Remote screen session refused: {Max} viewers already connected", sessions.MaxSessions);
            Response.StatusCode = StatusCodes.Status409Conflict;
            return;
        }

        try
        {
            // Declared inside the try, so the socket is disposed before the seat is released.
            using var socket = await HttpContext.WebSockets.AcceptWebSocketAsync();
            var bridge = new VncBridge(socket, log);

            log.LogDebug("Remote screen session opened to {Host}:{Port} from {Remote} ({Active} of {Max})",
                         host, port, HttpContext.Connection.RemoteIpAddress, sessions.ActiveSessions.Value, sessions.MaxSessions);

            // RequestAborted is passed so the bridge can stop when the browser's request ends.
            await bridge.RunAsync(host, port, VncUsername, CurrentPassword, HttpContext.RequestAborted);

            log.LogDebug("Remote screen session closed: {ToServer} bytes to the VNC server, {ToClient} bytes to the browser",
                         bridge.BytesToServer, bridge.BytesToClient);
        }
        finally
        {
            sessions.Release();
        }
    }

    private bool TryResolveTarget(out string host, out int port)
    {
        var configured = configuration["Vnc:Target"];
        // Whitespace-only counts as unset. A configured but unparseable target reports unavailable
        // instead of falling back to loopback.
        if (!string.IsNullOrWhiteSpace(configured))
        {
            return TryParseTarget(configured, out host, out port);
        }

        // On Balena the server and the web app share the host network, so loopback reaches
        // it directly. Anywhere else there is no server and the viewer reports unavailable.
        host = ApplianceHost;
        port = DefaultPort;
        return PlatformEnvironment.Current.IsBalena;
    }

    private static bool TryParseTarget(string target, out string host, out int port)
    {
        host = target.Trim();
        port = DefaultPort;

        var separator = host.LastIndexOf(':');
        if (separator >= 0)
        {
            if (!int.TryParse(host[(separator + 1)..], out port) || port <= 0 || port > 65535)
                return false;
            host = host[..separator];
        }

        return host.Length > 0;
    }
}
