using System.Net;

namespace JalneTec.RalriTia.BusinessObject;

public enum PeripheralDeviceTypes
{
    JalneTec,
    StreamDeck,
    UsbAudioDevice,
}

public enum PeripheralDeviceConnections
{
    Network,
    WebAPI,
}

public enum PeripheralDeviceStatuses
{
    Unknown,
    Online,
    Connected,
    Offline,
}

/// <summary>
/// A device found by a scan, known by its key <c>"{Type}:{UniqueId}"</c>.
/// </summary>
public class PeripheralDevice
{
    public PeripheralDevice(PeripheralDeviceTypes type, string uniqueId)
    {
        Type = type;
        UniqueId = uniqueId;
    }

    public PeripheralDeviceTypes Type { get; }
    public string UniqueId { get; }
    public string Key => $"{Type}:{UniqueId}";

    public PeripheralDeviceConnections Connection { get; set; }
    public IPAddress? IPAddress { get; set; }
    public int[] UniverseIds { get; set; } = [];
    public string? LongName { get; set; }
    public string? ModelName { get; set; }
    public string? FirmwareVersion { get; set; }
    public string? SerialNumber { get; set; }
    public string? WebUrl { get; set; }
    public bool OwnSatellite { get; set; }

    /// <summary>The address the device was found at, else empty.</summary>
    public string Description => IPAddress?.ToString() ?? string.Empty;

    /// <summary>The device a key names; a key without the type's prefix is the unique id itself.</summary>
    public static PeripheralDevice FromKey(string key, PeripheralDeviceTypes type)
    {
        var prefix = $"{type}:";
        return new PeripheralDevice(type, key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? key[prefix.Length..] : key);
    }
}

public enum MonitoredDeviceCheckMethods
{
    DeviceStatus,
    UsbPresence,
}

public enum MonitoredAttributeStatuses
{
    Good,
    CheckFail,
    CheckMissing,
}

/// <summary>A device the operator watches, and how its presence is checked.</summary>
public class MonitoredDeviceInfo
{
    public string DeviceKey { get; set; }
    public PeripheralDeviceTypes DeviceType { get; set; }
    public string? Name { get; set; }
    public string? IPAddress { get; set; }
    public string? SerialNumber { get; set; }
    public string? DevicePath { get; set; }
    public bool Enabled { get; set; } = true;
    public PeripheralDeviceStatuses Status { get; set; }
    public MonitoredDeviceCheckMethods CheckMethod { get; set; }
}

/// <summary>Whether a checked device is there, and why not.</summary>
public sealed record DeviceCheckResult(bool Present, string? Reason = null);
