namespace JalneTec.RalriTia.BusinessObject;

/// <summary>
/// A MIDI control surface and the transport it is reached through.
/// </summary>
public class ControlSurface
{
    public int ControlSurfaceId { get; set; }
    public string Name { get; set; }
    public bool Enabled { get; set; }
    public ControlSurfaceTransport Transport { get; set; }
    public ControlSurfaceRtpMidiMode RtpMidiMode { get; set; }
    public int? RtpMidiPort { get; set; }
    public ControlSurfaceNetworkMidi2Mode NetworkMidi2Mode { get; set; }
    public int? NetworkMidi2Port { get; set; }
}

public enum ControlSurfaceTransport
{
    RtpMidi2,
    NetworkMidi2,
}

public enum ControlSurfaceRtpMidiMode
{
    Inbound,
    Outbound,
}

public enum ControlSurfaceNetworkMidi2Mode
{
    Inbound,
    Outbound,
}
