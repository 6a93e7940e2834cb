using JalneTec.RalriTia.BusinessObject;
using Humanizer;

namespace JalneTec.RalriTia.Services;

/// <summary>
/// Builds the device monitor's entries from two facts: what is detected now and what is
/// currently monitored.
/// </summary>
/// <remarks>
/// A monitored device that is not detected now is still listed, with its stored address
/// or an <c>[Unknown]</c>/<c>[OFFLINE]</c> mark.
/// </remarks>
public static class DeviceMonitorEntries
{
  public const string MonitoredStatus = "Monitored";

  public const string OfflineStatus = "Offline";

  public const string OfflineText = " [OFFLINE]";

  public const string UnknownText = " [Unknown]";

  /// <summary>
  /// The header suffix marking an entry that is a device on this unit.
  /// </summary>
  public const string ThisUnitSuffix = " (this unit)";

  /// <summary>
  /// The monitor's entries: every detected device once, then each enabled monitored device
  /// that is not detected now.
  /// </summary>
  public static IList<DeviceMonitorEntry> Build(IEnumerable<PeripheralDevice> detected,
    IEnumerable<MonitoredDeviceInfo> monitored)
  {
    List<MonitoredDeviceInfo> monitoredList = monitored.ToList();
    // Disabled monitored records count here too, so a detected device with one still shows
    // Monitored.
    HashSet<string> monitoredKeys = monitoredList.Select(x => x.DeviceKey).ToHashSet();
    List<DeviceMonitorEntry> result = new();
    HashSet<string> added = new();

    foreach (PeripheralDevice device in detected)
    {
      // When a key is detected more than once, its first entry wins.
      if (!added.Add(device.Key))
        continue;
      result.Add(new DeviceMonitorEntry(
        device.Key, Header(device.Type), device.UniqueId, device.Description,
        monitoredKeys.Contains(device.Key) ? MonitoredStatus : null));
    }

    foreach (MonitoredDeviceInfo entry in monitoredList)
    {
      // The enabled test runs first, so a disabled record does not claim its key. Detected keys
      // already in added skip their monitored duplicate.
      if (!entry.Enabled || !added.Add(entry.DeviceKey))
        continue;
      // Any status other than Online or Connected gets the Offline status. Only Offline shows
      // [OFFLINE]; every other such status shows [Unknown].
      bool unknown = entry.Status is not (PeripheralDeviceStatuses.Online or PeripheralDeviceStatuses.Connected);
      result.Add(new DeviceMonitorEntry(entry.DeviceKey, Header(entry.DeviceType), entry.Name,
        unknown
          ? ((entry.Status == PeripheralDeviceStatuses.Offline) ? OfflineText : UnknownText)
          : entry.IPAddress ?? string.Empty,
        unknown ? OfflineStatus : MonitoredStatus));
    }

    return result;
  }

  /// <summary>The device column: the type's display form, 'DMX Core' for a DMX Core unit.</summary>
  public static string Header(PeripheralDeviceTypes type) =>
    type == PeripheralDeviceTypes.JalneTec ? "DMX Core" : type.Humanize();

  /// <summary>
  /// Appends this unit's own detected devices to the main unit's entries, each with a
  /// "local:"-scoped internal id and the " (this unit)" header suffix.
  /// </summary>
  /// <remarks>
  /// These local devices are built without monitored records, so they never carry the
  /// "Monitored" status.
  /// </remarks>
  public static IList<DeviceMonitorEntry> WithLocalDevices(
    IEnumerable<DeviceMonitorEntry> mainUnit, IEnumerable<PeripheralDevice> localDetected)
  {
    List<DeviceMonitorEntry> result = mainUnit.ToList();
    // With no monitored records, local entries never get a status. The "local:" prefix keeps their
    // ids apart from a main-unit entry with the same key.
    foreach (DeviceMonitorEntry entry in Build(localDetected, Array.Empty<MonitoredDeviceInfo>()))
      result.Add(entry with { InternalId = "local:" + entry.InternalId, Header = entry.Header + ThisUnitSuffix });
    return result;
  }
}
