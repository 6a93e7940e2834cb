namespace JalneTec.RalriTia.WebModel;

/// <summary>What the remote screen viewer needs before it starts.</summary>
public class RemoteScreenInfoModel
{
    public bool Available { get; set; }
    public string? Username { get; set; }
    public string? Password { get; set; }
    public bool PasswordIsFixed { get; set; }
    public string? ViewerAddress { get; set; }
    public string? LaunchUri { get; set; }
    public int MaxSessions { get; set; }
    public int ActiveSessions { get; set; }
}
