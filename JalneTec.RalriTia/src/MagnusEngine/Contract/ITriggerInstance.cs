namespace JalneTec.MagnusEngine.Contract;

/// <summary>
/// A trigger that an input fires with its id and value.
/// </summary>
public interface ITriggerInstance
{
    int Id { get; }
    Func<int, bool, Task> Action { get; }
    IObserver<(bool, bool)> InjectReceivedData { get; }
}

public class TriggerInstance : ITriggerInstance
{
    public int Id { get; init; }
    public Func<int, bool, Task> Action { get; init; }
    public IObserver<(bool, bool)> InjectReceivedData { get; init; }

    /// <summary>
    /// The bytes of a pattern written as hex bytes separated by spaces, e.g. "01 02 ff".
    /// </summary>
    public static byte[] GetPayloadBytes(string pattern)
    {
        if (string.IsNullOrWhiteSpace(pattern))
            return [];

        return pattern.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(x => Convert.ToByte(x, 16)).ToArray();
    }
}
