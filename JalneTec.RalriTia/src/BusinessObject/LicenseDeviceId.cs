namespace JalneTec.RalriTia.BusinessObject;

/// <summary>
/// A device id and the raw component values it was built from.
/// </summary>
public class LicenseDeviceId
{
    public string HardwareId { get; set; }
    public IDictionary<string, string> Tags { get; } = new Dictionary<string, string>();
}
