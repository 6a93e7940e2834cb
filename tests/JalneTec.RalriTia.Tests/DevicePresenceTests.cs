/*
 * Runs two instances of the program in one test process. StartSecond starts one with its own UUID,
 * serial and nickname on a Kestrel port the system picks. The first instance checks and describes
 * it through JalneTecStatusChecker, IDeviceDetailsResolver and the device monitor. Two tests
 * dispose the second instance part way through to see how an unreachable unit is reported. The
 * last test uses the USB presence checker alone on paths and serials that do not exist.
 */
using System.Net;
using System.Net.Sockets;
using JalneTec.MagnusEngine.Contract;
using JalneTec.RalriTia.BusinessObject;
using JalneTec.RalriTia.BusinessObject.Interfaces;
using JalneTec.RalriTia.Interfaces;
using JalneTec.RalriTia.Services;

namespace JalneTec.RalriTia.Tests;

/// <summary>
/// A second instance of the real program plays the unit that is checked and described.
/// </summary>
public class DevicePresenceTests
{
    private const string SecondUuid = "22222222-2222-4222-8222-222222222222";
    private const string SecondKey = "JalneTec:" + SecondUuid;

    private static TestApp StartSecond()
    {
        var second = new TestApp(new()
        {
            ["Discovery:Uuid"] = SecondUuid, ["Discovery:Serial"] = "DC-2", ["Discovery:Model"] = "headless",
            ["HostConfig:DeviceNickname"] = "Second",
        });
        // Port 0 lets the system choose a free port, which Address reads back from the client
        // options.
        second.UseKestrel(0);
        second.StartServer();
        return second;
    }

    private static string Address(TestApp app) => $"127.0.0.1:{app.ClientOptions.BaseAddress.Port}";

    private static MonitoredDeviceInfo Unit(string key, string? address) => new() { DeviceKey = key, IPAddress = address };

    [Fact]
    public async Task The_status_checker_finds_the_unit_as_itself_and_says_why_not_otherwise()
    {
        using var first = new TestApp();
        var checker = first.Get<JalneTecStatusChecker>();
        var second = StartSecond();
        var address = Address(second);

        // The check passes when the unit at the address reports the UUID in the device key.
        // Another UUID at the same address gives DifferentUnitMessage, and a missing address gives
        // its own reason.
        Assert.Equal(new DeviceCheckResult(true), await checker.CheckAsync(Unit(SecondKey, address)));
        Assert.Equal(JalneTecStatusChecker.DifferentUnitMessage, (await checker.CheckAsync(Unit("JalneTec:" + Guid.NewGuid(), address))).Reason);
        Assert.Equal("No address configured", (await checker.CheckAsync(Unit("JalneTec:" + Guid.NewGuid(), null))).Reason);

        using var refusing = new TcpListener(IPAddress.Loopback, 0);
        refusing.Start();
        // The check starts before the listener accepts, so the accept pairs with its connection.
        // The listener sends a bare HTTP 500 and closes, and the reason names the status and the
        // address.
        var refused = checker.CheckAsync(Unit(SecondKey, $"127.0.0.1:{((IPEndPoint)refusing.LocalEndpoint).Port}"));
        using (var client = await refusing.AcceptTcpClientAsync())
            await client.GetStream().WriteAsync("HTTP/1.1 500 Oops\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"u8.ToArray());
        Assert.StartsWith("HTTP 500 from 127.0.0.1:", (await refused).Reason);

        second.Dispose();
        // Once the second instance is gone, the same address gives a false result naming it.
        Assert.Equal(new DeviceCheckResult(false, $"No answer from {address}"), await checker.CheckAsync(Unit(SecondKey, address)));
    }

    [Fact]
    public async Task A_monitored_unit_is_described_from_its_own_status_and_watched_by_the_monitor()
    {
        // The second instance starts first because its address goes into the first one's monitor
        // configuration. The one-second interval lets the monitor check it within the wait below.
        var second = StartSecond();
        using var first = new TestApp(new()
        {
            ["DeviceMonitor:IntervalSeconds"] = "1",
            ["DeviceMonitor:Devices:0:DeviceKey"] = SecondKey,
            ["DeviceMonitor:Devices:0:Name"] = "Stored name",
            ["DeviceMonitor:Devices:0:IPAddress"] = Address(second),
        });
        var resolver = first.Get<IDeviceDetailsResolver>();

        var details = await resolver.GetAsync(SecondKey, TimeSpan.FromMinutes(1));
        // Name, serial, firmware and model come from the unit's own status rather than the stored
        // name. The firmware matches what the second instance reports for itself.
        Assert.Equal(("Second", "DC-2", second.Get<IConfigManager>().GetCurrentVersion(false, null), "DMX Core 100 (headless)", true),
            (details.Name, details.SerialNumber, details.FirmwareVersion, details.ModelName, details.Reachable));
        Assert.Equal($"http://{Address(second)}/", details.WebUrl);
        Assert.Equal(SecondUuid, details.UnitStatus!.Uuid);
        // A second get within the one-minute age returns the cached object, and two refreshes
        // running at once return the same object.
        Assert.Same(details, await resolver.GetAsync(SecondKey, TimeSpan.FromMinutes(1)));
        var concurrent = await Task.WhenAll(resolver.RefreshAsync(SecondKey), resolver.RefreshAsync(SecondKey));
        Assert.Same(concurrent[0], concurrent[1]);

        var monitored = first.Get<IDeviceMonitorService>().MonitoredDevices.Single();
        // Polls up to 50 times at 100 ms, about five seconds, for the monitor to mark the unit
        // Online.
        for (var i = 0; i < 50 && monitored.Status != PeripheralDeviceStatuses.Online; i++)
            await Task.Delay(100);
        Assert.Equal(PeripheralDeviceStatuses.Online, monitored.Status);

        second.Dispose();
        // With the unit gone, a refresh falls back to the stored name and reports it unreachable.
        var gone = await resolver.RefreshAsync(SecondKey);
        Assert.Equal(("Stored name", false), (gone.Name, gone.Reachable));
    }

    [Fact]
    public async Task Usb_presence_is_read_from_the_system_without_opening_anything()
    {
        using var app = new TestApp();
        // Exactly one registered checker uses the UsbPresence method; Single throws otherwise.
        var checker = app.Get<IEnumerable<IDeviceChecker>>().Single(x => x.Method == MonitoredDeviceCheckMethods.UsbPresence);
        Task<DeviceCheckResult> Check(PeripheralDeviceTypes type, string? path, string? serial = null) =>
            checker.CheckAsync(new MonitoredDeviceInfo { DeviceKey = $"{type}:x", DeviceType = type, DevicePath = path, SerialNumber = serial });

        // The data folder is a path that exists, so the audio device counts as present. The other
        // cases name what was not found or not configured.
        Assert.True((await Check(PeripheralDeviceTypes.UsbAudioDevice, app.DataFolder)).Present);
        Assert.Equal("Audio device path /dev/snd/nope not found", (await Check(PeripheralDeviceTypes.UsbAudioDevice, "/dev/snd/nope")).Reason);
        Assert.Equal("Serial port /dev/ttyNOPE not found", (await Check(PeripheralDeviceTypes.JalneTec, "/dev/ttyNOPE")).Reason);
        Assert.Equal("No device path configured", (await Check(PeripheralDeviceTypes.JalneTec, null)).Reason);
        Assert.Equal("Stream Deck not detected", (await Check(PeripheralDeviceTypes.StreamDeck, null, "NO-SUCH-DECK")).Reason);
    }
}
