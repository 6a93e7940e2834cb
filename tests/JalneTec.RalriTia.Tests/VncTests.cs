/*
 * Tests the VNC info endpoint and the WebSocket bridge to a VNC server. Each test builds a TestApp
 * through App, where anna holds RemoteScreen and ben does not. The bridge test points Vnc:Target
 * at the loopback listener and runs the app on Kestrel. It then checks that bytes pass both ways
 * and that only one session may be open at a time. Closing the server side must end the browser
 * socket and bring the active session count back to zero.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using JalneTec.RalriTia.BusinessObject.Interfaces;
using JalneTec.RalriTia.Interfaces;
using JalneTec.RalriTia.Vnc;
using Newtonsoft.Json.Linq;

namespace JalneTec.RalriTia.Tests;

/// <summary>
/// A TcpListener on 127.0.0.1 plays the VNC server.
/// </summary>
public sealed class VncTests : IDisposable
{
    /// <summary>
    /// Port 0 lets the OS choose a free port, which the bridge test reads back from LocalEndpoint.
    /// </summary>
    private readonly TcpListener server = new(IPAddress.Loopback, 0);

    public VncTests() => server.Start();

    public void Dispose() => server.Dispose();

    /// <summary>
    /// Null target or password values are passed into the configuration as they are, so both unset
    /// cases can be tested.
    /// </summary>
    private TestApp App(string? target, string? password = null) => new(new()
    {
        ["Users:0:Name"] = "anna", ["Users:0:Token"] = "anna-token", ["Users:0:Permissions:0"] = "RemoteScreen",
        ["Users:1:Name"] = "ben", ["Users:1:Token"] = "ben-token", ["Users:1:Permissions:0"] = "VisualizerEditor",
        ["Vnc:Target"] = target, ["Vnc:Password"] = password,
    });

    /// <summary>
    /// The token goes in the query string; the call asserts 200 and returns the "item" object of
    /// the JSON body.
    /// </summary>
    private static async Task<JToken> InfoAsync(TestApp app, string token = "anna-token")
    {
        var response = await app.CreateClient().GetAsync($"/api/vnc/info?access_token={token}");
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return JObject.Parse(await response.Content.ReadAsStringAsync())["item"]!;
    }

    [Fact]
    public async Task The_info_gives_the_viewer_what_it_needs_only_when_there_is_a_server()
    {
        using (var app = App("127.0.0.1:5901"))
        {
            var info = await InfoAsync(app);
            // A null network address becomes an empty string so that it can be compared with
            // viewerAddress.
            var address = (await app.Get<IIoManager>().GetNetworkSettings()).Address ?? "";
            // With no configured password, the info hands out the stored VNC password and reports
            // it as not fixed.
            Assert.Equal((true, "vncuser", app.Get<IStorageManager>().VncPassword, false), ((bool)info["available"]!, (string)info["username"]!, (string)info["password"]!, (bool)info["passwordIsFixed"]!));
            Assert.Equal(address, (string)info["viewerAddress"]!);
            // An empty address must give an empty launch URI instead of one with no host.
            Assert.Equal(address == "" ? "" : $"com.realvnc.vncviewer.connect://vncuser@{address}", (string)info["launchUri"]!);
            // ben lacks RemoteScreen, so he is refused with 403.
            Assert.Equal(HttpStatusCode.Forbidden, (await app.CreateClient().GetAsync("/api/vnc/info?access_token=ben-token")).StatusCode);
        }

        // With a host-name target, viewerAddress is the host without its port, and the configured
        // password replaces the stored one.
        using (var app = App("vnc.local:5902", password: "from-settings"))
        {
            var info = await InfoAsync(app);
            Assert.Equal(("from-settings", "vnc.local", "com.realvnc.vncviewer.connect://vncuser@vnc.local"), ((string)info["password"]!, (string)info["viewerAddress"]!, (string)info["launchUri"]!));
        }

        // Both a missing target and a non-numeric port make the server unavailable, with no
        // password, one seat and none in use.
        foreach (var target in new[] { null, "vnc.local:notaport" })
        {
            using var app = App(target);
            var info = await InfoAsync(app);
            Assert.Equal((false, null, 1, 0), ((bool)info["available"]!, (string?)info["password"], (int)info["maxSessions"]!, (int)info["activeSessions"]!));
        }
    }

    [Fact]
    public async Task A_websocket_is_bridged_to_the_vnc_server_holding_the_one_seat()
    {
        using var app = App($"127.0.0.1:{((IPEndPoint)server.LocalEndpoint).Port}");
        // ClientWebSocket needs a real socket, so the app listens on Kestrel at an OS-chosen port.
        app.UseKestrel(0);
        app.StartServer();
        var uri = new Uri($"ws://127.0.0.1:{app.ClientOptions.BaseAddress.Port}/api/vnc?access_token=anna-token");

        using var browser = new ClientWebSocket();
        await browser.ConnectAsync(uri, default);
        // The bridge dials the target when the browser connects, so this accept completes only
        // after that connection.
        using var vnc = await server.AcceptTcpClientAsync();
        // The server speaks first with the RFB version greeting, which must reach the browser
        // unchanged.
        await vnc.GetStream().WriteAsync("RFB 003.008\n"u8.ToArray());

        var buffer = new byte[64];
        var received = await browser.ReceiveAsync(buffer, default);
        Assert.Equal("RFB 003.008\n"u8.ToArray(), buffer[..received.Count]);
        await browser.SendAsync("RFB 003.008\n\x01"u8.ToArray(), WebSocketMessageType.Binary, true, default);
        // A TCP read may return only part of the data, so reading loops until all 13 bytes have
        // arrived.
        var read = 0;
        while (read < 13)
            read += await vnc.GetStream().ReadAsync(buffer.AsMemory(read));
        Assert.Equal("RFB 003.008\n\x01"u8.ToArray(), buffer[..13]);

        // CollectHttpResponseDetails keeps the status code of the refused handshake so it can be
        // checked.
        using var second = new ClientWebSocket { Options = { CollectHttpResponseDetails = true } };
        // The one seat is held, so a second upgrade is refused with 409.
        await Assert.ThrowsAsync<WebSocketException>(() => second.ConnectAsync(uri, default));
        Assert.Equal(HttpStatusCode.Conflict, second.HttpStatusCode);
        // A plain HTTP request to the bridge path is not a WebSocket upgrade and gets 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await app.CreateClient().GetAsync("/api/vnc?access_token=anna-token")).StatusCode);

        vnc.Close();
        // Closing the VNC connection must make the bridge send a close frame to the browser.
        Assert.Equal(WebSocketMessageType.Close, (await browser.ReceiveAsync(buffer, default)).MessageType);
        await browser.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, default);
        // Waits up to five seconds for ActiveSessions to emit 0, which shows the seat was
        // released.
        await app.Get<IRemoteScreenSessions>().ActiveSessions.FirstAsync(x => x == 0).ToTask().WaitAsync(TimeSpan.FromSeconds(5));
    }
}
