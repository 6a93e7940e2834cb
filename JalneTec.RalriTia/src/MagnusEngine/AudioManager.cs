using System.Reactive.Subjects;
using JalneTec.MagnusEngine.Contract;

namespace JalneTec.MagnusEngine;

/// <summary>
/// Audio output is available when ALSA lists a playback device under /dev/snd.
/// </summary>
public class AudioManager : IAudioManager
{
    public bool Available => Directory.Exists("/dev/snd") && Directory.EnumerateFileSystemEntries("/dev/snd", "pcm*p").Any();
}

/// <summary>
/// The recorder's state: idle until a recording starts.
/// </summary>
public class RecordManager : IRecordManager
{
    public BehaviorSubject<RecordStates> CurrentState { get; } = new(RecordStates.Idle);
}
