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

/// <summary>
/// The satellites connected to the hub now, one connection per api id.
/// </summary>
public sealed class LinkedUnitRegistry
{
    private readonly object gate = new();
    private readonly Dictionary<int, LinkedUnitConnection> connections = [];

    public IReadOnlyCollection<LinkedUnitConnection> Connections
    {
        get
        {
            lock (gate)
                return connections.Values.ToList();
        }
    }

    /// <summary>Adds the connection; the one it displaced for the same api id, if any.</summary>
    public LinkedUnitConnection? Add(LinkedUnitConnection connection)
    {
        lock (gate)
        {
            connections.TryGetValue(connection.ApiId, out var displaced);
            connections[connection.ApiId] = connection;
            return displaced;
        }
    }

    /// <summary>Removes the api id's connection only while it is still this connection.</summary>
    public bool Remove(int apiId, string connectionId)
    {
        lock (gate)
            return connections.TryGetValue(apiId, out var current) && current.ConnectionId == connectionId && connections.Remove(apiId);
    }

    public LinkedUnitConnection? Get(int apiId)
    {
        lock (gate)
            return connections.GetValueOrDefault(apiId);
    }
}
