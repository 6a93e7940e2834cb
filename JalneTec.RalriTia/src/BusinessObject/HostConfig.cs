namespace JalneTec.RalriTia.BusinessObject;

public class HostConfig
{
    public string? DeviceNickname { get; set; }
    public string? ShowName { get; set; }
    public string? FixedVncPassword { get; set; }
}

public class OutputConfig
{
    public bool OutputMute { get; set; }

    /// <summary>The Art-Net nodes the lighting output goes to, by address.</summary>
    public List<string> Outputs { get; set; } = [];
}
