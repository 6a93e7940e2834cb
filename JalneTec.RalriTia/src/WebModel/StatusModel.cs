/*
 * Data holder for this unit's status: identity, temperatures, CPU, memory, storage and network
 * figures, player, light, sound and recorder state, and uptimes.
 */
namespace JalneTec.RalriTia.WebModel;

/// <summary>
/// This unit's health, player and recorder state.
/// </summary>
public class StatusModel
{
    public string? HostName { get; set; }
    public string? AppVersion { get; set; }
    public string? DeviceNickname { get; set; }
    /// <summary>
    /// Nullable figures stay null when unknown, so a missing reading is not mistaken for zero.
    /// </summary>
    public double? CpuTemperatureC { get; set; }
    public double? BoardTemperatureC { get; set; }
    public double? SysCpuUsage { get; set; }
    public double? AppCpuUsage { get; set; }
    public bool AudioAvailable { get; set; }
    public int? SysMemoryTotalMB { get; set; }
    public int? SysMemoryUsageMB { get; set; }
    public int? AppMemoryUsageMB { get; set; }
    public int? StorageTotalMB { get; set; }
    public int? StorageUsageMB { get; set; }
    public int? NetworkSpeedMbit { get; set; }
    public string? PlayerCode { get; set; }
    public string? PlayerName { get; set; }
    public bool PlayerActive { get; set; }
    public double? PlayerDurationS { get; set; }
    public double? PlayerPositionS { get; set; }
    public bool LightActive { get; set; }
    public bool SoundActive { get; set; }
    /// <summary>
    /// Uptimes are not nullable, unlike the measured figures, so they read 0 when never set.
    /// </summary>
    public double AppUpTimeH { get; set; }
    public double SysUpTimeH { get; set; }
    public string? ShowName { get; set; }
    public string? Recorder { get; set; }
}
