using UnitsNet;

namespace JalneTec.RalriTia.BusinessObject;

/// <summary>
/// This machine's health as read now. A figure the machine does not give is null.
/// </summary>
public class DeviceStatus
{
    public string? HostName { get; set; }
    public Temperature? CpuTemperature { get; set; }
    public Temperature? BoardTemperature { get; set; }
    public double? SysCpuUsage { get; set; }
    public double? AppCpuUsage { get; set; }
    public int? SysMemoryTotalMB { get; set; }
    public int? SysMemoryUsageMB { get; set; }
    public int? AppMemoryUsageMB { get; set; }
    public int? StorageTotalMB { get; set; }
    public int? StorageUsageMB { get; set; }
    public int? NetworkSpeedMbit { get; set; }
    public TimeSpan SystemUpTime { get; set; }
    public TimeSpan AppUpTime { get; set; }
}

public class NetworkSettings
{
    /// <summary>This unit's first up, non-loopback IPv4 address.</summary>
    public string? Address { get; set; }
}
