namespace JalneTec.RalriTia.Services;

/// <summary>One row of the device monitor.</summary>
public sealed record DeviceMonitorEntry(string InternalId, string Header, string? Name, string? Detail, string? Status);

/// <summary>How a unit's status query ended.</summary>
public enum UnitMonitorOutcome
{
    Ok,
    Legacy,
    Refused,
    NoAnswer,
}
