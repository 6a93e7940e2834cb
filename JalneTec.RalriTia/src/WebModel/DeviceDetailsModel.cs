namespace JalneTec.RalriTia.WebModel;

/// <summary>A device as the device monitor describes it.</summary>
public class DeviceDetailsModel
{
    public string? DeviceKey { get; set; }
    public string? Kind { get; set; }
    public string? Name { get; set; }
    public string? SerialNumber { get; set; }
    public string? FirmwareVersion { get; set; }
    public string? ModelName { get; set; }
    public string? WebUrl { get; set; }
    public bool Reachable { get; set; }
    public string? LinkState { get; set; }
    public string? Note { get; set; }
    /// <summary>A unit's own status answer, when it gave one.</summary>
    public UnitMonitorStatusModel? UnitStatus { get; set; }
}
