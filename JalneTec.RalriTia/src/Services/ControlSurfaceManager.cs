using JalneTec.RalriTia.BusinessObject;
using JalneTec.RalriTia.Interfaces;
using Microsoft.Extensions.Logging;

namespace JalneTec.RalriTia.Services;

/// <summary>
/// The Stream Decks the control-surface service has open. Nothing in this program opens one.
/// </summary>
public class ControlSurfaceManager : IControlSurfaceManager
{
    public bool IsAnyStreamDeckConnected(string? serialNumber) => false;
}

public static class StreamDeckServer
{
    private const string ElgatoVendorId = "00000FD9";

    /// <summary>
    /// The Stream Decks the kernel lists as HID devices, read from /sys without opening them.
    /// </summary>
    public static IObservable<PeripheralDevice> ScanPeripheralDevices(ILogger log)
    {
        return System.Reactive.Linq.Observable.Defer(() =>
        {
            var devices = new List<PeripheralDevice>();
            var folder = "/sys/bus/hid/devices";
            foreach (var device in Directory.Exists(folder) ? Directory.EnumerateDirectories(folder) : [])
            {
                var uevent = Path.Combine(device, "uevent");
                if (!File.Exists(uevent))
                    continue;

                var values = File.ReadAllLines(uevent).Select(x => x.Split('=', 2)).Where(x => x.Length == 2).ToDictionary(x => x[0], x => x[1]);
                // HID_ID is bus:vendor:product.
                if (values.GetValueOrDefault("HID_ID")?.Split(':') is not [_, ElgatoVendorId, _])
                    continue;

                var serial = values.GetValueOrDefault("HID_UNIQ") ?? string.Empty;
                log.LogDebug("Stream Deck {Serial} found at {Path}", serial, uevent);
                devices.Add(new PeripheralDevice(PeripheralDeviceTypes.StreamDeck, serial) { SerialNumber = serial, LongName = values.GetValueOrDefault("HID_NAME") });
            }
            return System.Reactive.Linq.Observable.ToObservable(devices);
        });
    }
}
