using System.Reactive.Subjects;
using Microsoft.Extensions.Configuration;

namespace JalneTec.RalriTia.Vnc;

/// <summary>
/// The seats of the remote screen: how many viewers may share it, and how many do now.
/// </summary>
public interface IRemoteScreenSessions
{
    int MaxSessions { get; }

    BehaviorSubject<int> ActiveSessions { get; }

    /// <summary>Takes a seat; false when every seat is taken.</summary>
    bool TryAcquire();

    void Release();
}

public class RemoteScreenSessions : IRemoteScreenSessions
{
    private readonly object gate = new();

    /// <summary>Setting <c>Vnc:MaxSessions</c>, one seat by default.</summary>
    public RemoteScreenSessions(IConfiguration configuration)
    {
        MaxSessions = configuration.GetValue("Vnc:MaxSessions", 1);
    }

    public int MaxSessions { get; }

    public BehaviorSubject<int> ActiveSessions { get; } = new(0);

    public bool TryAcquire()
    {
        lock (gate)
        {
            if (ActiveSessions.Value >= MaxSessions)
                return false;

            ActiveSessions.OnNext(ActiveSessions.Value + 1);
            return true;
        }
    }

    public void Release()
    {
        lock (gate)
        {
            if (ActiveSessions.Value > 0)
                ActiveSessions.OnNext(ActiveSessions.Value - 1);
        }
    }
}
