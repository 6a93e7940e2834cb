/*
 * Answers whether a monitored peripheral is present right now by asking the operating system
 * instead of talking to the device. CheckAsync picks a check by device type and wraps its
 * synchronous result in a completed task. Stream Decks are matched against the live
 * control-surface manager first, then a HID scan. Serial devices are matched against the port-name
 * list, and audio devices against a filesystem path.
 */
using System;
using System.Linq;
using System.IO;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using JalneTec.RalriTia.BusinessObject;
using JalneTec.RalriTia.Interfaces;
using Microsoft.Extensions.Logging;

namespace JalneTec.RalriTia.Services
{
    /// <summary>
    /// Lightweight device presence checker that uses non-destructive OS/USB enumeration.
    /// This checker must never open or exclusively claim hardware resources.
    /// </summary>
    public class UsbPresenceDeviceChecker : IDeviceChecker
    {
        private readonly ILogger<UsbPresenceDeviceChecker> log;
        private readonly IControlSurfaceManager controlSurfaceManager;

        public UsbPresenceDeviceChecker(
            ILogger<UsbPresenceDeviceChecker> log,
            IControlSurfaceManager controlSurfaceManager)
        {
            this.log = log;
            this.controlSurfaceManager = controlSurfaceManager;
        }

        public MonitoredDeviceCheckMethods Method => MonitoredDeviceCheckMethods.UsbPresence;

        /// <summary>
        /// All work runs synchronously on the calling thread, and the cancellation token is never
        /// consulted.
        /// </summary>
        public Task<DeviceCheckResult> CheckAsync(MonitoredDeviceInfo device, CancellationToken cancellationToken = default)
        {
            try
            {
                // Any type other than Stream Deck or USB audio falls through to the serial-port
                // check.
                switch (device.DeviceType)
                {
                    case PeripheralDeviceTypes.StreamDeck:
                        return Task.FromResult(this.CheckStreamDeck(device));

                    case PeripheralDeviceTypes.UsbAudioDevice:
                        return Task.FromResult(this.CheckUsbAudio(device));

                    default:
                        return Task.FromResult(this.CheckSerialPort(device));
                }
            }
            catch (Exception ex)
            {
                // Any exception from a check becomes a failed result carrying the exception
                // message, not a faulted task, so callers only inspect the result.
                log.LogWarning(ex, "Error checking USB presence for {DeviceKey}", device.DeviceKey);
                return Task.FromResult(new DeviceCheckResult(false, "USB check error: " + ex.Message));
            }
        }

        private DeviceCheckResult CheckStreamDeck(MonitoredDeviceInfo device)
        {
            // Fast path: already tracked by the live control-surface service.
            if (this.controlSurfaceManager.IsAnyStreamDeckConnected(device.SerialNumber))
                return new DeviceCheckResult(true);

            // The scan runs only when the manager does not report the serial. ToEnumerable drains
            // the observable synchronously, so this blocks until enumeration finishes.
            try
            {
                // A scanned device matches on DeviceKey, or on serial number ignoring case. An
                // empty configured serial never matches by serial, so devices without serials are
                // told apart only by key.
                bool found = StreamDeckServer.ScanPeripheralDevices(this.log)
                    .ToEnumerable()
                    .Any(d => d.Key == device.DeviceKey
                        || (!string.IsNullOrEmpty(device.SerialNumber)
                            && string.Equals(d.SerialNumber, device.SerialNumber, StringComparison.OrdinalIgnoreCase)));

                return found
                    ? new DeviceCheckResult(true)
                    : new DeviceCheckResult(false, "Stream Deck not detected");
            }
            catch (Exception ex)
            {
                // Scan failures are logged at debug level and reported as absence, while the outer
                // handler logs a warning.
                log.LogDebug(ex, "Stream Deck HID enumeration failed for {DeviceKey}", device.DeviceKey);
                return new DeviceCheckResult(false, "Stream Deck HID enumeration failed");
            }
        }

        private DeviceCheckResult CheckSerialPort(MonitoredDeviceInfo device)
        {
            if (string.IsNullOrEmpty(device.DevicePath))
                return new DeviceCheckResult(false, "No device path configured");

            var ports = System.IO.Ports.SerialPort.GetPortNames();
            // Presence means the configured path equals a listed port name ignoring case, so COM3
            // matches com3; the port itself is not opened.
            bool present = ports.Any(p => string.Equals(p, device.DevicePath, StringComparison.OrdinalIgnoreCase));

            return present
                ? new DeviceCheckResult(true)
                : new DeviceCheckResult(false, "Serial port " + device.DevicePath + " not found");
        }

        private DeviceCheckResult CheckUsbAudio(MonitoredDeviceInfo device)
        {
            if (string.IsNullOrEmpty(device.DevicePath))
                return new DeviceCheckResult(false, "No device path configured for audio device");

            // Use filesystem path presence; no exclusive device open.
            if (File.Exists(device.DevicePath) || Directory.Exists(device.DevicePath))
                return new DeviceCheckResult(true);

            return new DeviceCheckResult(false, "Audio device path " + device.DevicePath + " not found");
        }
    }
}
