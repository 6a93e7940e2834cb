namespace JalneTec.RalriTia.Services.LinkedUnits;

/// <summary>
/// One satellite's connection to the hub. InstanceId, AppVersion, Uuid and
/// WebPort come from the connect request's query and Address from the IP it
/// connects from; each is null when not supplied.
/// </summary>
public sealed record LinkedUnitConnection(int ApiId, string ConnectionId, string? InstanceId, string? AppVersion,
    DateTime ConnectedAt, Guid? Uuid = null, string? Address = null, int? WebPort = null);

/// <summary>
/// Unlike LinkedUnitConnection, every field here is non-nullable, so Address, AppVersion and
/// DataModelHash must be supplied.
/// </summary>
public sealed record LinkedUnitInfo(int ApiId, string Address, string AppVersion, string DataModelHash,
    DateTime LastRegistered, bool Pending);
