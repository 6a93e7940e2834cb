namespace JalneTec.RalriTia.UserActivities;

/// <summary>
/// Marks an action whose calls are not user activity, such as a monitor's poll.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
public sealed class NoUserActivityAttribute : Attribute
{
}
