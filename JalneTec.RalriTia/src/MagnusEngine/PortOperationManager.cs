using System.Reactive.Subjects;
using JalneTec.MagnusEngine.Contract;

namespace JalneTec.MagnusEngine;

/// <summary>
/// The engine's operation status and the position of what plays.
/// </summary>
public class PortOperationManager
{
    public BehaviorSubject<OperationStatus> OperationStatus { get; } = new(new OperationStatus());

    /// <summary>
    /// The time since the item started and its length, in milliseconds; nulls when it is not playing.
    /// </summary>
    public (long? PositionMs, long? DurationMs, bool Paused) GetPlayerPositionMS(PlayingDataTypes type, int internalId)
    {
        if (!OperationStatus.Value.Playing.TryGetValue((type, internalId), out var data))
            return (null, null, false);

        return ((long)(DateTime.UtcNow - data.Started).TotalMilliseconds, data.Duration, false);
    }
}

public static class TimeExtensions
{
    /// <summary>Milliseconds to seconds.</summary>
    public static double ToSeconds(this long milliseconds) => milliseconds / 1000d;
}
