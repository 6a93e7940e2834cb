/*
 * Sends RDM packets to Art-Net nodes inside ArtRdm packets and hands tunnelled replies back to the
 * requests waiting for them. SendRdm fills in the header's source, destination, transaction number
 * and sub-device, serializes the packet and passes the bytes to SendRdmData, which wraps them in
 * ArtRdm. ExchangeAsync registers a PendingRequest under the transaction-number byte and sends.
 * OnPacketReceived completes that request once an incoming payload passes the length, checksum and
 * Matches checks. One transaction counter feeds SendRdm and is passed to every controller created
 * here.
 */
using Haukcode.ArtNet;
using Haukcode.ArtNet.Internal;
using Haukcode.ArtNet.Packets;
using Haukcode.Rdm;
using System.Collections.Concurrent;
using System.Net;

namespace Haukcode.ArtNet.Rdm;

public class ArtNetRdmClient : ArtNetClient
{
    /// <summary>
    /// Byte offsets into RDM data with the start code and sub-start code removed, so the message
    /// length sits at 0; the destination UID takes bytes 1 to 6 and the source UID bytes 7 to 12.
    /// </summary>
    internal const int DestinationIdOffset = 1;
    internal const int SourceIdOffset = 7;
    internal const int TransactionNumberOffset = 13;
    internal const int CommandOffset = 18;
    internal const int ParameterIdOffset = 19;

    public static readonly TimeSpan DefaultResponseTimeout = TimeSpan.FromSeconds(2);

    private readonly RdmTransactionCounter transactionNumbers = new();
    /// <summary>
    /// Keyed by a single transaction-number byte, so only one request per number can wait; a later
    /// request with the same number replaces the earlier entry.
    /// </summary>
    private readonly ConcurrentDictionary<byte, PendingRequest> pendingRequests = [];

    public const int MaxFollowUpRequests = 256;

    /// <summary>
    /// The largest Art-Net 4 Port-Address (15 bits, Net and Sub-Net).
    /// </summary>
    public const ushort MaxPortAddress = 32767;

    /// <summary>
    /// The SUB_DEVICE parameter that addresses every sub-device of the receiving device.
    /// </summary>
    public const ushort AllSubDevices = 0xFFFF;

    /// <summary>
    /// Received packets go to the base callback, which ignores them; replies are picked up in
    /// OnPacketReceived instead.
    /// </summary>
    public ArtNetRdmClient(IPAddress localAddress, int port = DefaultPort)
        : base(localAddress, port, IgnorePacket)
    {
    }

    private static Task IgnorePacket(ReceiveDataPacket packet)
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Creates a transport for sending RDM packets to a node's Port-Address.
    /// </summary>
    public ArtNetRdmTransport CreateTransport(IPEndPoint destination, ushort portAddress, TimeSpan? responseTimeout = null)
    {
        return new ArtNetRdmTransport(this, destination, portAddress, responseTimeout ?? DefaultResponseTimeout);
    }

    /// <summary>
    /// Creates an RDM controller for the device at the given node and Port-Address.
    /// </summary>
    public RdmController CreateController(IPEndPoint destination, ushort portAddress, TimeSpan? responseTimeout = null)
    {
        return new RdmController(CreateTransport(destination, portAddress, responseTimeout), RdmId, transactionNumbers);
    }

    /// <summary>
    /// Sends an RDM packet to a node with the client's RDM id as source.
    /// </summary>
    public Task SendRdm(RdmPacket packet, IPEndPoint targetAddress, ushort targetUniverse, UId targetId)
    {
        return SendRdm(packet, targetAddress, targetUniverse, targetId, RdmId);
    }

    /// <summary>
    /// Sends an RDM packet to a node with the provided addresses.
    /// </summary>
    public Task SendRdm(RdmPacket packet, IPEndPoint targetAddress, ushort targetUniverse, UId targetId, UId sourceId)
    {
        if (targetUniverse > MaxPortAddress)
        {
            throw new ArgumentOutOfRangeException(nameof(targetUniverse), targetUniverse, $"The Port-Address must be 0 to {MaxPortAddress}.");
        }

        // Set the transport addresses and sequence number.
        packet.Header.SourceId = sourceId;
        packet.Header.DestinationId = targetId;
        // Every send takes a fresh number from the shared counter, replacing whatever number the
        // packet held.
        packet.Header.TransactionNumber = transactionNumbers.Next();
        // The sub-device is only overwritten for a SubDeviceUId target; otherwise the header keeps
        // its own value.
        if (targetId is SubDeviceUId subDeviceId)
        {
            packet.Header.SubDevice = subDeviceId.SubDeviceId;
        }

        // Checked after the sub-device is set, so a SubDeviceUId carrying 0xFFFF is rejected too.
        if (packet.Header.Command is RdmCommands.GetCommand && packet.Header.SubDevice == AllSubDevices)
        {
            throw new InvalidOperationException("A GET can't be sent to all sub-devices (0xFFFF).");
        }

        var data = RdmPacket.WritePacketData(packet);

        return SendRdmData(data, targetAddress, targetUniverse);
    }

    /// <summary>
    /// Send a request packet and waits for the response.
    /// </summary>
    /// <returns>The response packet.</returns>
    public Task<RdmPacket?> RequestAsync(RdmRequestPacket packet, IPEndPoint targetAddress, ushort targetUniverse, UId targetId, TimeSpan? responseTimeout = null, CancellationToken cancellationToken = default)
    {
        if (targetUniverse > MaxPortAddress)
        {
            throw new ArgumentOutOfRangeException(nameof(targetUniverse), targetUniverse, $"The Port-Address must be 0 to {MaxPortAddress}.");
        }
        
        // A new controller per call; it still shares this client's transaction counter.
        var controller = CreateController(targetAddress, targetUniverse, responseTimeout);

        return controller.RequestAsync(packet, targetId, cancellationToken);
    }

    /// <summary>
    /// Example: Port-Address 4660 (0x1234) gives Address 0x34 and Net 0x12; the callers' range
    /// check keeps Net at 0x7F or below.
    /// </summary>
    internal Task SendRdmData(byte[] rdmData, IPEndPoint targetAddress, ushort portAddress)
    {
        // ArtRdm carries the full 15-bit Port-Address: low byte in Address, high byte in Net.
        var artRdm = new ArtRdmPacket
        {
            Address = (byte) (portAddress & 0xFF),
            Net = (byte) (portAddress >> 8),
            SubStartCode = RdmPacket.SubStartCode,
            RdmData = rdmData,
        };

        return QueuePacketForSending(targetAddress, artRdm, false);
    }

    internal async Task<byte[]?> ExchangeAsync(byte[] rdmData, IPEndPoint targetAddress, ushort portAddress, TimeSpan timeout, CancellationToken cancellationToken)
    {
        // The key is read from the serialized bytes, so it is the value the device echoes back.
        var transactionNumber = rdmData[TransactionNumberOffset];
        var pending = new PendingRequest(rdmData);
        // Registered before sending so a reply that arrives at once still finds its entry.
        pendingRequests[transactionNumber] = pending;

        try
        {
            await SendRdmData(rdmData, targetAddress, portAddress);

            // WaitAsync throws TimeoutException when time runs out, which becomes a null result;
            // cancellation is not caught and reaches the caller.
            return await pending.Response.Task.WaitAsync(timeout, cancellationToken);
        }
        catch (TimeoutException)
        {
            return null;
        }
        finally
        {
            // Removes the entry only if it still holds this request, leaving a newer request with
            // the same number in place.
            pendingRequests.TryRemove(new KeyValuePair<byte, PendingRequest>(transactionNumber, pending));
        }
    }

    protected override void OnPacketReceived(ArtNetPacket packet, IPEndPoint source)
    {
        if (packet is not ArtRdmPacket artRdmPacket || pendingRequests.IsEmpty)
        {
            return;
        }

        var data = artRdmPacket.RdmData;
        // Shorter payloads can't hold the header fields Matches reads, and a bad checksum drops
        // the packet.
        if (data.Length < 24 || !RdmPacket.IsChecksumValid(data))
        {
            return;
        }

        if (!pendingRequests.TryGetValue(data[TransactionNumberOffset], out var pending) || !pending.Matches(data))
        {
            return;
        }

        // TrySetResult ignores a duplicate reply once the request is complete.
        pending.Response.TrySetResult(data);
    }

    private sealed class PendingRequest
    {
        private readonly byte[] request;

        /// <summary>
        /// Continuations run asynchronously, so the awaiting caller doesn't resume on the receive
        /// path.
        /// </summary>
        public TaskCompletionSource<byte[]> Response { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public PendingRequest(byte[] request)
        {
            this.request = request;
        }

        public bool Matches(byte[] data)
        {
            // A reply's command class must be one above the request's, e.g. request 0x20 accepts
            // only 0x21.
            if (data[CommandOffset] != request[CommandOffset] + 1)
            {
                return false;
            }

            var parameterId = ReadUInt16(request, ParameterIdOffset);
            // For a request with parameter id 0x0020, any parameter id in the reply is accepted.
            if (parameterId != 0x0020 && ReadUInt16(data, ParameterIdOffset) != parameterId)
            {
                return false;
            }

            // The reply's destination must be the request's source and its source the request's
            // destination.
            return data.AsSpan(DestinationIdOffset, 6).SequenceEqual(request.AsSpan(SourceIdOffset, 6)) &&
                   data.AsSpan(SourceIdOffset, 6).SequenceEqual(request.AsSpan(DestinationIdOffset, 6));
        }

        private static ushort ReadUInt16(byte[] data, int offset)
        {
            // Big-endian: bytes 0x00 and 0x20 give 0x0020.
            return (ushort) ((data[offset] << 8) | data[offset + 1]);
        }
    }
}
