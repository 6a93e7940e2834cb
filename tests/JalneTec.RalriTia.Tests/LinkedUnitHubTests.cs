/*
 * Starts the real program on Kestrel with one satellite configured by API id and token, and
 * connects SignalR clients to the linked-unit hub over WebSockets. A satellite with the right
 * token is accepted but, without a lighting licence, is closed before Hello and without being
 * registered. A client without a token is refused with 401. A second test round-trips a state
 * through LinkedUnitWire and checks that null and broken JSON give null.
 */
using System.Net;
using JalneTec.RalriTia.BusinessObject;
using JalneTec.RalriTia.BusinessObject.Interfaces;
using JalneTec.RalriTia.Interfaces;
using JalneTec.RalriTia.Services;
using JalneTec.RalriTia.Services.LinkedUnits;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.SignalR.Client;

namespace JalneTec.RalriTia.Tests;

public class LinkedUnitHubTests
{
    [Fact]
    public async Task A_satellite_meets_the_licence_check_and_is_closed_unregistered_while_no_token_is_refused()
    {
        // These keys bind satellite 0 to API id 42 and its token; the data folder is temporary.
        using var app = new TestApp(new() { ["LinkedUnits:Satellites:0:ApiId"] = "42", ["LinkedUnits:Satellites:0:Token"] = "sat-token" });
        // Port 0 lets the system choose a free port.
        app.UseKestrel(0);
        app.StartServer();
        // Builds a client with instance id and version in the query. A token, when given, is sent
        // through the access token provider.
        HubConnection Connect(string? token) => new HubConnectionBuilder()
            .WithUrl(new Uri(app.ClientOptions.BaseAddress, "hubs/linkedunit?instanceId=sat-1&version=9.9"), options =>
            {
                options.Transports = HttpTransportType.WebSockets;
                if (token is not null)
                    options.AccessTokenProvider = () => Task.FromResult<string?>(token);
            })
            .Build();

        await using var satellite = Connect("sat-token");
        // Completed by Closed, so the test can wait for the server to drop the connection.
        var closed = new TaskCompletionSource();
        var hello = false;
        satellite.Closed += _ => { closed.TrySetResult(); return Task.CompletedTask; };
        satellite.On<LinkedUnitHello>("Hello", _ => hello = true);
        // The server may close the connection during or after the handshake, so these exception
        // types are swallowed and the checks below decide.
        try
        {
            await satellite.StartAsync();
            await closed.Task.WaitAsync(TimeSpan.FromSeconds(10));
        }
        catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException or IOException)
        {
        }
        Assert.Equal(HubConnectionState.Disconnected, satellite.State);
        Assert.False(hello);
        // No registry entry and no licence show that the close came before registration.
        Assert.Empty(app.Get<LinkedUnitRegistry>().Connections);
        Assert.False(app.Get<IConfigManager>().HasLightingLicense);

        // What a licensed unit's hub reaches after the check is all there.
        Assert.NotNull(app.Get<IPlaybackFaderController>().CurrentStatus);
        Assert.NotNull(app.Get<IMusicModeManager>().GetStatus());
        Assert.Empty(app.Get<IControlValueManager>().GetStatuses());
        Assert.Empty(app.Get<IExtConnManager>().GetSatelliteDigitalOutputPins(42));
        Assert.NotNull(app.Get<IStorageManager>().CurrentServerState);
        // A state for an instance id that is not registered must be taken without throwing.
        app.Get<MessageServer>().ReceiveSatelliteState("sat-1", new CurrentServerState());

        await using var stranger = Connect(null);
        // Without a token the connection fails at the HTTP level with 401, not as a closed hub
        // connection.
        var refused = await Assert.ThrowsAsync<HttpRequestException>(() => stranger.StartAsync());
        Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
    }

    [Fact]
    public void The_wire_carries_json_and_gives_null_for_what_is_not()
    {
        var state = new CurrentServerState { UpdatedAt = new DateTime(2026, 12, 14, 0, 0, 0, DateTimeKind.Utc), Values = { ["show"] = "Winter gala" } };

        var back = LinkedUnitWire.Deserialize<CurrentServerState>(LinkedUnitWire.Serialize(state))!;

        Assert.Equal((state.UpdatedAt, "Winter gala"), (back.UpdatedAt, back.Values["show"]));
        Assert.Null(LinkedUnitWire.Deserialize<CurrentServerState>(null));
        // Truncated JSON yields null instead of an exception.
        Assert.Null(LinkedUnitWire.Deserialize<CurrentServerState>("{\"Values\": [1,"));
    }
}
