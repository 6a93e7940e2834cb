using System.Net;

namespace JalneTec.RalriTia.Services;

/// <summary>
/// A discovered JalneTec unit with its addresses and discovery record.
/// </summary>
public sealed record JalneTecUnit(
    string Key,
    Guid? Uuid,
    IPAddress Address,
    int Port,
    IReadOnlyList<IPAddress> Addresses,
    DiscoveredMainUnit Record,
    bool OwnSatellite = false);
