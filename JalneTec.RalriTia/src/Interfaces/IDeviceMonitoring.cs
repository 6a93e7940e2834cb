using JalneTec.RalriTia.BusinessObject;
using JalneTec.RalriTia.WebModel;

namespace JalneTec.RalriTia.Interfaces;

/// <summary>Finds devices of one kind.</summary>
public interface IPeripheralDeviceScanner
{
    /// <summary>Each device found, then completion.</summary>
    IObservable<PeripheralDevice> ScanDevices(CancellationToken cancellationToken = default);
}

/// <summary>Checks that a monitored device is there, by one method.</summary>
public interface IDeviceChecker
{
    MonitoredDeviceCheckMethods Method { get; }

    Task<DeviceCheckResult> CheckAsync(MonitoredDeviceInfo device, CancellationToken cancellationToken = default);
}

/// <summary>Describes the devices it can handle; the highest priority that can handle a device does.</summary>
public interface IDeviceDetailsProvider
{
    bool CanHandle(PeripheralDevice device);

    int Priority { get; }

    Task<DeviceDetailsModel> GetDetailsAsync(PeripheralDevice device, CancellationToken cancellationToken = default);
}

public interface IDeviceDetailsResolver
{
    /// <summary>The device's details, from the cache while they are younger than maxAge.</summary>
    Task<DeviceDetailsModel> GetAsync(string deviceKey, TimeSpan maxAge, CancellationToken cancellationToken = default);

    /// <summary>The device's details, read anew.</summary>
    Task<DeviceDetailsModel> RefreshAsync(string deviceKey, CancellationToken cancellationToken = default);
}

/// <summary>What the scans found last, and the devices the operator watches.</summary>
public interface IDeviceMonitorService
{
    IReadOnlyList<PeripheralDevice> DetectedDevices { get; }

    IReadOnlyList<MonitoredDeviceInfo> MonitoredDevices { get; }
}

public interface IControlSurfaceManager
{
    /// <summary>True when the control-surface service has a Stream Deck with this serial open.</summary>
    bool IsAnyStreamDeckConnected(string? serialNumber);
}
