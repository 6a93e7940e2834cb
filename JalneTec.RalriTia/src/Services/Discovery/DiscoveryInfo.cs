namespace JalneTec.RalriTia.Services.Discovery;

/// <summary>
/// This unit as it describes itself on the network.
/// </summary>
public class DiscoveryInfo
{
    public Guid Uuid { get; set; }
    public string? FriendlyName { get; set; }
    public string? Serial { get; set; }
    public string? Model { get; set; }
    public string? FirmwareVersion { get; set; }
    public string? LinkedUnitRole { get; set; }
    public Guid? MainUnitUuid { get; set; }
    public string? MainUnitName { get; set; }
    public string? HaRole { get; set; }
}
