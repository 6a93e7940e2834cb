using System.Collections.Concurrent;
using JalneTec.RalriTia.BusinessObject;
using JalneTec.RalriTia.Interfaces;
using JalneTec.RalriTia.Models;

namespace JalneTec.RalriTia.Services;

/// <summary>The playback fader's state.</summary>
public class PlaybackFaderController : IPlaybackFaderController
{
    public PlaybackFaderStatus CurrentStatus { get; } = new();
}

/// <summary>Music mode's state.</summary>
public class MusicModeManager : IMusicModeManager
{
    private readonly MusicModeStatus status = new();

    public MusicModeStatus GetStatus() => status;
}

/// <summary>The control values' statuses.</summary>
public class ControlValueManager : IControlValueManager
{
    private readonly List<ControlValueStatus> statuses = [];

    public IReadOnlyList<ControlValueStatus> GetStatuses() => statuses;
}

/// <summary>The external connectors' digital output pins, by the satellite they are assigned to.</summary>
public class ExtConnManager : IExtConnManager
{
    private readonly ConcurrentDictionary<int, Dictionary<int, bool>> satellitePins = new();

    public IEnumerable<(int Pin, bool On)> GetSatelliteDigitalOutputPins(int apiId) =>
        satellitePins.TryGetValue(apiId, out var pins) ? pins.Select(x => (x.Key, x.Value)).ToList() : [];
}

/// <summary>Keeps the latest server state each satellite instance pushed.</summary>
public class MessageServer
{
    private readonly ConcurrentDictionary<string, CurrentServerState> satelliteStates = new();

    public void ReceiveSatelliteState(string instanceId, CurrentServerState state) => satelliteStates[instanceId] = state;
}
