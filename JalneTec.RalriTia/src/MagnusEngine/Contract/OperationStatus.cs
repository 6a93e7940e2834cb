using System.Collections.Concurrent;

namespace JalneTec.MagnusEngine.Contract;

public enum OperationStatuses
{
    Idle,
    Playing,
}

public enum PlayingDataTypes
{
    Fixture,
    Cue,
    Preset,
    Show,
}

/// <summary>
/// One item that is playing, and when it started.
/// </summary>
public class PlayingData
{
    public PlayingDataTypes Type { get; init; }
    public int InternalId { get; init; }
    public string? Code { get; init; }
    public string? Name { get; init; }
    /// <summary>Milliseconds, null when the item has no set length.</summary>
    public long? Duration { get; init; }
    public bool HasLightOutput { get; init; }
    public bool HasSoundOutput { get; init; }
    public bool Child { get; init; }
    public string InstanceId { get; init; } = string.Empty;
    public DateTime Started { get; init; }
}

/// <summary>
/// What the engine plays now: the items, the active preset codes and the output flags.
/// </summary>
public class OperationStatus
{
    private readonly ConcurrentDictionary<(PlayingDataTypes Type, int InternalId), PlayingData> playing = new();

    public OperationStatuses Status { get; set; }
    public bool PlayingFixture { get; set; }
    public bool LightActive { get; set; }
    public bool SoundActive { get; set; }

    public IReadOnlyDictionary<(PlayingDataTypes Type, int InternalId), PlayingData> Playing => playing;

    public IEnumerable<string> ActiveTempPresetCodes { get; private set; } = [];
    public IEnumerable<string> ActiveAmbientPresetCodes { get; private set; } = [];

    public bool IsAnyPlaying => !playing.IsEmpty;

    /// <summary>The latest started item that is not a fixture.</summary>
    public PlayingData? GetLastNonFixturePlayingData() =>
        playing.Values.Where(x => x.Type != PlayingDataTypes.Fixture).MaxBy(x => x.Started);

    public void StartPlaying(PlayingDataTypes type, int internalId, string? code, string? name, long? durationMs,
        bool hasLightOutput, bool hasSoundOutput, bool child, string instanceId)
    {
        playing[(type, internalId)] = new PlayingData
        {
            Type = type, InternalId = internalId, Code = code, Name = name, Duration = durationMs,
            HasLightOutput = hasLightOutput, HasSoundOutput = hasSoundOutput, Child = child, InstanceId = instanceId,
            Started = DateTime.UtcNow,
        };
    }

    public void EndPlaying(PlayingDataTypes type, int internalId) => playing.TryRemove((type, internalId), out _);

    public void UpdateActiveTempPresetCodes(IEnumerable<string> codes) => ActiveTempPresetCodes = codes.ToList();

    public void UpdateActiveAmbientPresetCodes(IEnumerable<string> codes) => ActiveAmbientPresetCodes = codes.ToList();
}
