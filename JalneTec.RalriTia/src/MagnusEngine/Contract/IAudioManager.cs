using System.Reactive.Subjects;

namespace JalneTec.MagnusEngine.Contract;

public interface IAudioManager
{
    /// <summary>True when an audio output device is present.</summary>
    bool Available { get; }
}

public enum RecordStates
{
    Idle,
    Active,
}

public interface IRecordManager
{
    BehaviorSubject<RecordStates> CurrentState { get; }
}
