using Haukcode.Rdm;
using System.Net;

namespace Haukcode.ArtNet.Rdm;

/// <summary>
/// An RDM transport that tunnels packets to a DMX512 node via ArtRdm.
/// </summary>
/// <remarks>
/// RDM discovery isn't sent; the node discovers devices itself and reports them with ArtTodData.
/// GET and SET requests to a single device wait for the response; all other packets are sent
/// without waiting.
/// </remarks>
public sealed class ArtNetRdmTransport : IRdmTransport
{
    private readonly ArtNetRdmClient client;

    internal ArtNetRdmTransport(ArtNetRdmClient client, IPEndPoint destination, ushort portAddress, TimeSpan responseTimeout)
    {
        if (portAddress > ArtNetRdmClient.MaxPortAddress)
        {
            throw new ArgumentOutOfRangeException(nameof(portAddress), portAddress, $"The Port-Address must be 0 to {ArtNetRdmClient.MaxPortAddress}.");
        }

        this.client = client;
        Destination = destination;
        PortAddress = portAddress;
        ResponseTimeout = responseTimeout;
    }

    public IPEndPoint Destination { get; }

    public ushort PortAddress { get; }

    public TimeSpan ResponseTimeout { get; }

    public async Task<RdmTransportResult> SendAsync(ReadOnlyMemory<byte> packet, bool discoveryUniqueBranch, CancellationToken cancellationToken)
    {
        // The start codes are left off, so the client's offsets apply to this array.
        var payload = RdmPacket.GetPacketData(packet.Span).ToArray();

        var command = (RdmCommands) payload[ArtNetRdmClient.CommandOffset];
        if (discoveryUniqueBranch || command is RdmCommands.DiscoveryCommand)
        {
            return RdmTransportResult.NotSent("Art-Net doesn't carry RDM discovery; the node discovers devices and reports them with ArtTodData.");
        }

        // Destination ids ending in four 0xFF bytes (offsets 3 to 6) are broadcasts, so no reply
        // is awaited.
        var isBroadcast = payload[3] == 0xFF && payload[4] == 0xFF && payload[5] == 0xFF && payload[6] == 0xFF;
        if (!isBroadcast && command is RdmCommands.GetCommand or RdmCommands.SetCommand)
        {
            var response = await client.ExchangeAsync(payload, Destination, PortAddress, ResponseTimeout, cancellationToken);

            if (response is null)
            {
                // A timeout maps to NoReply. Cancellation still throws.
                return RdmTransportResult.NoReply;
            }

            // Prepend the RDM start code and sub-start code.
            var reply = new byte[2 + response.Length];
            // Puts back the start code and sub-start code, so the reply has the same layout as the
            // packet passed in.
            reply[0] = RdmPacket.StartCode;
            reply[1] = RdmPacket.SubStartCode;
            response.CopyTo(reply.AsSpan(2));

            return RdmTransportResult.Reply(reply);
        }

        // Broadcasts and other commands are sent without waiting for a reply.
        await client.SendRdmData(payload, Destination, PortAddress);

        return RdmTransportResult.Sent;
    }
}
