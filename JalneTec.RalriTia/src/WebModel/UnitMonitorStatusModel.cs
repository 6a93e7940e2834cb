/*
 * Data holder for one unit's identity and health as its status endpoint reports them. It covers
 * names and roles, uptimes, temperatures, CPU, memory and storage figures, and show, player,
 * recorder and output-mute state.
 */
namespace JalneTec.RalriTia.WebModel;

/// <summary>
/// A unit's identity and health figures, as <c>/api/unitmonitor/status</c> answers them.
/// </summary>
public class UnitMonitorStatusModel
{
    public string? Uuid { get; set; }
    public string? Name { get; set; }
    public string? HostName { get; set; }
    public string? Serial { get; set; }
    public string? Model { get; set; }
    public string? Version { get; set; }
    public string? LinkedUnitRole { get; set; }
    public string? MainUnitUuid { get; set; }
    public string? MainUnitName { get; set; }
    public string? HaRole { get; set; }
    /// <summary>
    /// Unlike StatusModel, the uptimes and the player flag are nullable here. An answer that leaves
    /// them out reads as null, not as 0 or false.
    /// </summary>
    public double? AppUpTimeH { get; set; }
    public double? SysUpTimeH { get; set; }
    public double? CpuTemperatureC { get; set; }
    public double? BoardTemperatureC { get; set; }
    public double? SysCpuUsage { get; set; }
    public double? AppCpuUsage { get; set; }
    public int? SysMemoryUsageMB { get; set; }
    public int? SysMemoryTotalMB { get; set; }
    public int? AppMemoryUsageMB { get; set; }
    public int? StorageUsageMB { get; set; }
    public int? StorageTotalMB { get; set; }
    public string? ShowName { get; set; }
    public bool? PlayerActive { get; set; }
    public string? PlayerName { get; set; }
    public string? Recorder { get; set; }
    public bool? OutputMute { get; set; }
}
