using JalneTec.RalriTia.Models;

namespace JalneTec.RalriTia.Interfaces;

public interface IPlaybackFaderController
{
    PlaybackFaderStatus CurrentStatus { get; }
}

public interface IMusicModeManager
{
    MusicModeStatus GetStatus();
}

public interface IControlValueManager
{
    IReadOnlyList<ControlValueStatus> GetStatuses();
}

public interface IExtConnManager
{
    /// <summary>The digital output pins assigned to the satellite, and whether each is on.</summary>
    IEnumerable<(int Pin, bool On)> GetSatelliteDigitalOutputPins(int apiId);
}

public class PlaybackFaderStatus
{
    public double Level { get; set; } = 1;
}

public class MusicModeStatus
{
    public bool Active { get; set; }
}
