namespace JalneTec.RalriTia.BusinessObject;

/// <summary>
/// A unit's current server state, as main unit and satellites exchange it.
/// </summary>
public class CurrentServerState
{
    public DateTime UpdatedAt { get; set; }
    public Dictionary<string, string?> Values { get; set; } = [];
}
