// Stand-in for the Haukcode.Rdm package (not served by any registry): an RDM controller over any
// transport.
namespace Haukcode.Rdm;

/// <summary>Hands full RDM messages (start codes included) to a line or a network.</summary>
public interface IRdmTransport
{
    Task<RdmTransportResult> SendAsync(ReadOnlyMemory<byte> packet, bool discoveryUniqueBranch, CancellationToken cancellationToken);
}

/// <summary>What became of a message: sent, not sent and why, no reply, or the reply.</summary>
public sealed class RdmTransportResult
{
    private RdmTransportResult(byte[]? packet, string? reason)
    {
        Packet = packet;
        Reason = reason;
    }

    public static RdmTransportResult Sent { get; } = new(null, null);

    public static RdmTransportResult NoReply { get; } = new(null, null);

    public static RdmTransportResult NotSent(string reason) => new(null, reason);

    public static RdmTransportResult Reply(byte[] packet) => new(packet, null);

    /// <summary>The reply, start codes included.</summary>
    public byte[]? Packet { get; }

    /// <summary>Why a message was not sent.</summary>
    public string? Reason { get; }
}

/// <summary>Transaction numbers, one byte that wraps.</summary>
public class RdmTransactionCounter
{
    private int current = -1;

    public byte Next() => (byte)Interlocked.Increment(ref current);
}

public class RdmController
{
    /// <summary>DISC_UNIQUE_BRANCH, whose answers collide on the line.</summary>
    public const ushort DiscoveryUniqueBranch = 0x0001;

    private readonly IRdmTransport transport;
    private readonly UId sourceId;
    private readonly RdmTransactionCounter transactionNumbers;

    public RdmController(IRdmTransport transport, UId sourceId, RdmTransactionCounter transactionNumbers)
    {
        this.transport = transport;
        this.sourceId = sourceId;
        this.transactionNumbers = transactionNumbers;
    }

    /// <summary>Sends the request to the target; the reply, or null when none came.</summary>
    public async Task<RdmPacket?> RequestAsync(RdmRequestPacket packet, UId target, CancellationToken cancellationToken)
    {
        packet.Header.SourceId = sourceId;
        packet.Header.DestinationId = target;
        packet.Header.TransactionNumber = transactionNumbers.Next();
        if (target is SubDeviceUId subDevice)
            packet.Header.SubDevice = subDevice.SubDeviceId;

        var uniqueBranch = packet.Header.Command == RdmCommands.DiscoveryCommand && packet.Header.ParameterId == DiscoveryUniqueBranch;
        var result = await transport.SendAsync(RdmPacket.WithStartCodes(RdmPacket.WritePacketData(packet)), uniqueBranch, cancellationToken);

        return result.Packet is null ? null : RdmPacket.ReadPacket(RdmPacket.GetPacketData(result.Packet));
    }
}
