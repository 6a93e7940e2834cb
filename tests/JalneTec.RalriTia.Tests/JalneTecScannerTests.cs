/*
 * Tests JalneTecScanner, which is built from a logger and delegates for an async browse, the last
 * browsed records, this unit's UUID and the linked-unit connections. ScanDevices merges records
 * that share a uuid, leaves out this unit and records with no address, and keys uuid-less units by
 * serial or otherwise a name from the record. It also adds satellites known only from connections.
 * Endpoints remembers a unit's addresses for a window measured by the injectable Clock and appends
 * a stored address, which SplitHostPort parses.
 */
using System.Net;
using System.Reactive.Linq;
using Haukcode.Mdns;
using JalneTec.RalriTia.BusinessObject;
using JalneTec.RalriTia.Services;
using JalneTec.RalriTia.Services.LinkedUnits;
using Microsoft.Extensions.Logging.Abstractions;

namespace JalneTec.RalriTia.Tests;

public class JalneTecScannerTests
{
    /// <summary>
    /// Fixed UUIDs let the expected device keys be written out. Self is the scanning unit, and
    /// Satellite appears only in a linked connection.
    /// </summary>
    private static readonly Guid UnitA = Guid.Parse("aaaaaaaa-0000-4000-8000-000000000001");
    private static readonly Guid Self = Guid.Parse("5e1f0000-0000-4000-8000-000000000000");
    private static readonly Guid Satellite = Guid.Parse("5a7e0000-0000-4000-8000-000000000003");

    /// <summary>
    /// Builds a discovered unit from an mDNS service profile with instance, host, port, addresses
    /// and TXT entries.
    /// </summary>
    private static DiscoveredMainUnit Record(string instance, string host, int port, string[] addresses, Dictionary<string, string> txt) =>
        DiscoveredMainUnit.FromProfile(new MdnsServiceProfile(instance, host, port, addresses.Select(IPAddress.Parse).ToList(), txt));

    [Fact]
    public async Task Records_become_one_device_per_unit_without_this_unit_and_with_the_linked_satellites()
    {
        // The two UnitA records are merged, Me carries this unit's uuid, Old and Bare have no
        // uuid, and Nowhere has no address.
        var records = new[]
        {
            Record("DMX Core A", "unit-a.local", 8000, ["fe80::1", "10.0.0.5"], new() { ["uuid"] = UnitA.ToString(), ["name"] = "Unit A", ["model"] = "Display", ["version"] = "1.2", ["serial"] = "S-A" }),
            Record("DMX Core A", "unit-a.local", 9000, ["10.0.0.6"], new() { ["uuid"] = UnitA.ToString() }),
            Record("Me", "me.local", 8000, ["10.0.0.1"], new() { ["uuid"] = Self.ToString() }),
            Record("Old", "old-unit.local", 0, ["10.0.0.7"], new() { ["serial"] = "S-7" }),
            Record("Bare", "bare.local", 80, ["10.0.0.8"], []),
            Record("Nowhere", "nowhere.local", 8000, [], new() { ["uuid"] = Guid.NewGuid().ToString() }),
        };
        // Connection 3 brings a satellite never seen over mDNS, connection 4 marks UnitA as an own
        // satellite, and connection 5 has no unit uuid.
        LinkedUnitConnection[] connections =
        [
            new(3, "c3", "i3", "2.0", DateTime.UtcNow, Satellite, "10.0.0.9", 8080),
            new(4, "c4", null, null, DateTime.UtcNow, UnitA, "10.0.0.5"),
            new(5, "c5", null, null, DateTime.UtcNow, null, "10.0.0.10"),
        ];
        var scanner = new JalneTecScanner(NullLogger<JalneTecScanner>.Instance, () => Task.FromResult<IEnumerable<DiscoveredMainUnit>>(records), () => records, () => Self, () => connections);

        var devices = (await scanner.ScanDevices().ToList()).ToDictionary(x => x.Key);

        // Six records and three connections leave four devices, keyed by uuid, by name or by
        // serial.
        Assert.Equal(["JalneTec:" + Satellite, "JalneTec:" + UnitA, "JalneTec:bare", "JalneTec:S-7"], devices.Keys.Order());
        var a = devices["JalneTec:" + UnitA];
        // The model name is not the TXT value Display, and the URL uses the first record's IPv4
        // address and its port 8000 rather than fe80::1 or 9000.
        Assert.Equal(("Unit A", "DMX Core 100", "1.2", "S-A", "http://10.0.0.5:8000/", true),
            (a.LongName, a.ModelName, a.FirmwareVersion, a.SerialNumber, a.WebUrl, a.OwnSatellite));
        // Old's port 0 becomes 8000, Bare's port 80 is left out of the URL, and the satellite URL
        // comes from the connection's address and port.
        Assert.Equal(("http://10.0.0.7:8000/", "http://10.0.0.8/", "http://10.0.0.9:8080/"),
            (devices["JalneTec:S-7"].WebUrl, devices["JalneTec:bare"].WebUrl, devices["JalneTec:" + Satellite].WebUrl));
        // CurrentUnits keeps the addresses of both merged records in report order.
        Assert.Equal(["fe80::1", "10.0.0.5", "10.0.0.6"], scanner.CurrentUnits().Single(x => x.Uuid == UnitA).Addresses.Select(x => x.ToString()));
    }

    [Fact]
    public void A_units_addresses_are_remembered_for_ten_minutes_after_the_last_report()
    {
        // now is a captured local that the Clock delegate reads, so each Browse moves time
        // forward.
        var start = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);
        var now = start;
        var records = new List<DiscoveredMainUnit>();
        // Only the last-records and uuid delegates are used here; the browse delegate is null and
        // no connections delegate is given.
        var scanner = new JalneTecScanner(NullLogger<JalneTecScanner>.Instance, null!, () => records, () => null) { Clock = () => now };
        var key = "JalneTec:" + UnitA;
        // Sets the time to start plus the given minutes and replaces the last records with one
        // report of UnitA at the given address.
        void Browse(string address, int minutes)
        {
            now = start.AddMinutes(minutes);
            records.Clear();
            records.Add(Record("A", "a.local", 8000, [address], new() { ["uuid"] = UnitA.ToString() }));
        }

        Browse("10.0.0.5", 0);
        Assert.Equal(("10.0.0.5", 8000), scanner.Endpoints(key, null).Single());
        Browse("10.0.0.6", 5);
        Assert.Equal([("10.0.0.5", 8000), ("10.0.0.6", 8000)], scanner.Endpoints(key, null));
        Browse("10.0.0.6", 11);
        Assert.Equal([("10.0.0.6", 8000), ("192.168.1.2", 8000), ("192.168.1.2", 80)], scanner.Endpoints(key, "192.168.1.2"));
        // A stored value with its own port is tried only on that port, with the IPv6 brackets
        // removed.
        Assert.Equal([("10.0.0.6", 8000), ("fe80::2", 81)], scanner.Endpoints(key, "[fe80::2]:81"));
    }

    /// <summary>
    /// A port is split off only after an IPv4 or host name, or after a bracketed IPv6 address. An
    /// unbracketed IPv6 address or port 0 keeps the whole value as host, and a blank value gives
    /// nulls.
    /// </summary>
    [Theory]
    [InlineData("10.0.0.5:8080", "10.0.0.5", 8080)]
    [InlineData("[fe80::1]:8080", "fe80::1", 8080)]
    [InlineData("fe80::1", "fe80::1", null)]
    [InlineData("host:0", "host:0", null)]
    [InlineData(" ", null, null)]
    public void Host_and_port_are_split_as_stored(string value, string? host, int? port)
    {
        Assert.Equal((host, port), JalneTecScanner.SplitHostPort(value));
    }
}
