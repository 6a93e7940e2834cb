/*
 * Checks DeviceMonitorEntries, which merges detected peripheral devices with the monitored list
 * into display rows, and LinkedUnitRegistry, which keeps one connection per unit id.
 */
using System.Net;
using JalneTec.RalriTia.BusinessObject;
using JalneTec.RalriTia.Services;
using JalneTec.RalriTia.Services.LinkedUnits;

namespace JalneTec.RalriTia.Tests;

public class DeviceMonitorEntriesTests
{
    [Fact]
    public void Entries_list_each_detected_device_once_then_the_enabled_monitored_ones_not_detected()
    {
        var unit = new PeripheralDevice(PeripheralDeviceTypes.JalneTec, "a") { IPAddress = IPAddress.Parse("10.0.0.5") };
        PeripheralDevice[] detected = [unit, new(PeripheralDeviceTypes.JalneTec, "a"), new(PeripheralDeviceTypes.StreamDeck, "S1")];
        MonitoredDeviceInfo[] monitored =
        [
            new() { DeviceKey = "JalneTec:a", Status = PeripheralDeviceStatuses.Offline },
            new() { DeviceKey = "StreamDeck:S2", DeviceType = PeripheralDeviceTypes.StreamDeck, Name = "Deck", Status = PeripheralDeviceStatuses.Offline },
            new() { DeviceKey = "UsbAudioDevice:x", DeviceType = PeripheralDeviceTypes.UsbAudioDevice, Enabled = false },
            new() { DeviceKey = "JalneTec:b", Name = "B" },
            new() { DeviceKey = "JalneTec:c", Name = "C", IPAddress = "10.0.0.9", Status = PeripheralDeviceStatuses.Connected },
        ];

        // Detected devices come first, a repeated key only once with the first one's address. Then
        // come the enabled monitored devices that were not detected; the disabled USB entry is
        // left out.
        var entries = DeviceMonitorEntries.Build(detected, monitored);

        // A detected, monitored device shows its address and 'Monitored'; a detected, unmonitored
        // one shows an empty address and a null status. An undetected one shows the stored name, a
        // bracketed status (' [Unknown]' when none is set) and 'Offline'. A Connected one with an
        // address shows like a detected device. b and c set no DeviceType yet show as DMX Core.
        Assert.Equal(
        [
            new("JalneTec:a", "DMX Core", "a", "10.0.0.5", "Monitored"),
            new("StreamDeck:S1", "Stream deck", "S1", "", null),
            new("StreamDeck:S2", "Stream deck", "Deck", " [OFFLINE]", "Offline"),
            new("JalneTec:b", "DMX Core", "B", " [Unknown]", "Offline"),
            new DeviceMonitorEntry("JalneTec:c", "DMX Core", "C", "10.0.0.9", "Monitored"),
        ], entries);

        // A local device is added after the given entries, with a 'local:' key prefix and '(this
        // unit)' after the type name.
        var withLocal = DeviceMonitorEntries.WithLocalDevices(entries.Take(1), [new(PeripheralDeviceTypes.JalneTec, "a")]);
        Assert.Equal(new DeviceMonitorEntry("local:JalneTec:a", "DMX Core (this unit)", "a", "", null), withLocal[1]);
    }

    [Fact]
    public void The_registry_hands_back_the_displaced_connection_and_removes_only_the_current_one()
    {
        var registry = new LinkedUnitRegistry();
        var older = new LinkedUnitConnection(3, "c1", null, null, DateTime.UtcNow);
        var newer = older with { ConnectionId = "c2" };

        // Adding for a unit id already held returns the connection it displaces. Removal needs the
        // current connection id, so the stale c1 leaves c2 in place.
        Assert.Null(registry.Add(older));
        Assert.Same(older, registry.Add(newer));
        Assert.False(registry.Remove(3, "c1"));
        Assert.Same(newer, Assert.Single(registry.Connections));
        Assert.True(registry.Remove(3, "c2"));
        Assert.Null(registry.Get(3));
    }
}
