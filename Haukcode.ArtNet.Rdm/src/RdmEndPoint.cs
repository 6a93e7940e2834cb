/*
 * Extends IPEndPoint with an RDM id, a gateway id and a universe. Every constructor passes through
 * the three-argument one, with port and universe defaulting to 0. ToString prints only the
 * address, without port or universe.
 */
using Haukcode.Rdm;
using System.Net;

namespace Haukcode.ArtNet.Rdm;

public class RdmEndPoint : IPEndPoint
{
    private IPAddress ipAddress = IPAddress.Any;
    private UId id = UId.Empty;
    private UId gatewayId = UId.Empty;
    private ushort universe;

    public RdmEndPoint(IPAddress ipAddress)
        : this(ipAddress, 0, 0)
    {
    }

    public RdmEndPoint(IPAddress ipAddress, ushort universe)
        : this(ipAddress, 0, universe)
    {
    }

    public RdmEndPoint(IPEndPoint ipEndPoint)
        : this(ipEndPoint.Address, ipEndPoint.Port, 0)
    {
    }

    public RdmEndPoint(IPEndPoint ipEndPoint, ushort universe)
        : this(ipEndPoint.Address, ipEndPoint.Port, universe)
    {
    }

    public RdmEndPoint(IPAddress ipAddress, int port, ushort universe) : base(ipAddress, port)
    {
        // IpAddress is a separate settable field, so setting it later changes ToString but leaves
        // the base Address unchanged.
        IpAddress = ipAddress;
        Universe = universe;
    }

    public IPAddress IpAddress { get => ipAddress; set => ipAddress = value; }

    public UId Id { get => id; set => id = value; }

    public UId GatewayId { get => gatewayId; set => gatewayId = value; }

    public ushort Universe { get => universe; set => universe = value; }
    
    public override string ToString()
    {
        return IpAddress.ToString();
    }
}
