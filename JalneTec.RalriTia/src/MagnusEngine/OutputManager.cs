using System.Net;
using System.Net.Sockets;
using JalneTec.MagnusEngine.Contract;
using JalneTec.RalriTia.BusinessObject.Interfaces;

namespace JalneTec.MagnusEngine;

/// <summary>
/// The lighting outputs, from settings <c>OutputConfig:Outputs</c>, and Art-Net requests to the nodes.
/// </summary>
public class OutputManager : IOutputManager
{
    private const int ArtNetPort = 6454;
    private const int ArtNetHeaderLength = 12;
    private const ushort ProtocolVersion = 14;
    private static readonly byte[] ArtNetId = "Art-Net\0"u8.ToArray();

    private readonly IConfigManager configManager;

    public OutputManager(IConfigManager configManager)
    {
        this.configManager = configManager;
    }

    public bool HasAnyOutput => configManager.CurrentOutputConfig?.Outputs.Count > 0;

    public async Task<byte[]?> ArtNetVendorRequestAsync(IPAddress address, ushort opCode, byte[] data, ushort replyOpCode,
        TimeSpan timeout, CancellationToken cancellationToken)
    {
        // The ID, the opcode little-endian and the protocol version big-endian.
        var request = new byte[ArtNetHeaderLength + data.Length];
        ArtNetId.CopyTo(request, 0);
        request[8] = (byte)opCode;
        request[9] = (byte)(opCode >> 8);
        request[10] = ProtocolVersion >> 8;
        request[11] = ProtocolVersion & 0xFF;
        data.CopyTo(request, ArtNetHeaderLength);

        using var udp = new UdpClient(address.AddressFamily);
        await udp.SendAsync(request, new IPEndPoint(address, ArtNetPort), cancellationToken);

        using var waiting = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        waiting.CancelAfter(timeout);
        try
        {
            while (true)
            {
                var received = await udp.ReceiveAsync(waiting.Token);
                var reply = received.Buffer;
                if (received.RemoteEndPoint.Address.Equals(address)
                    && reply.Length >= ArtNetHeaderLength
                    && reply.AsSpan(0, ArtNetId.Length).SequenceEqual(ArtNetId)
                    && (reply[8] | reply[9] << 8) == replyOpCode)
                {
                    return reply;
                }
            }
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return null;
        }
    }
}
