/*
 * Drives ArtNetRdmClient against a UdpClient that stands in for an Art-Net node. Each test sends
 * through the client and reads the ArtRdm datagram on the node socket with ReceiveAsync. Where a
 * reply is needed, ReplyAsync builds one and sends it back to the endpoint the request came from.
 * The tests cover port-address and UID addressing, which replies complete a pending request,
 * timeouts and cancellation, sub-device and range checks, and what the transport refuses or does
 * not wait for.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Haukcode.ArtNet;
using Haukcode.ArtNet.Packets;
using Haukcode.ArtNet.Rdm;
using Haukcode.Rdm;

namespace Haukcode.ArtNet.Rdm.Tests;

/// <summary>
/// A UdpClient on a loopback address of its own plays the node, so nothing binds 0.0.0.0:6454.
/// </summary>
public sealed class ArtNetRdmClientTests : IDisposable
{
    private const ushort DeviceLabel = 0x0082;
    private static readonly UId Device = UId.Parse("7FF0:00000002");
    private static readonly TimeSpan Short = TimeSpan.FromMilliseconds(300);

    private readonly UdpClient node = new(new IPEndPoint(IPAddress.Parse("127.0.0.21"), ArtNetClient.DefaultPort));
    private readonly ArtNetRdmClient client = new(IPAddress.Loopback, 0) { RdmId = UId.Parse("7FF0:00000001") };
    /// <summary>
    /// Every request is addressed to the node, so this reads the node's endpoint back from its
    /// bound socket.
    /// </summary>
    private IPEndPoint NodeEndPoint => (IPEndPoint)node.Client.LocalEndPoint!;

    public void Dispose()
    {
        client.Dispose();
        node.Dispose();
    }

    private async Task<(ArtRdmPacket ArtRdm, RdmPacket Rdm, IPEndPoint From)> ReceiveAsync()
    {
        // WaitAsync ends a wait for a datagram that never comes after five seconds instead of
        // hanging the test. The checksum is asserted before the RDM bytes are parsed.
        var received = await node.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(5));
        var artRdm = Assert.IsType<ArtRdmPacket>(ArtNetPacket.Parse(received.Buffer));
        Assert.True(RdmPacket.IsChecksumValid(artRdm.RdmData));
        return (artRdm, RdmPacket.ReadPacket(artRdm.RdmData), received.RemoteEndPoint);
    }

    /// <summary>
    /// Builds a response the way a device would. The source is the addressed device unless from
    /// overrides it, the destination and transaction number come from the request, and the command
    /// is the request's plus one, so a GET becomes a GET response. Overriding from or parameterId
    /// gives a reply the client should ignore.
    /// </summary>
    private Task ReplyAsync(RdmPacket request, IPEndPoint to, string label, UId? from = null, ushort? parameterId = null)
    {
        var reply = new RdmPacket { ParameterData = Encoding.ASCII.GetBytes(label) };
        reply.Header.SourceId = from ?? request.Header.DestinationId;
        reply.Header.DestinationId = request.Header.SourceId;
        reply.Header.TransactionNumber = request.Header.TransactionNumber;
        reply.Header.Command = request.Header.Command + 1;
        reply.Header.ParameterId = parameterId ?? request.Header.ParameterId;
        return node.SendAsync(new ArtRdmPacket { RdmData = RdmPacket.WritePacketData(reply) }.ToArray(), to).AsTask();
    }

    [Fact]
    public async Task A_get_is_answered_through_the_nodes_port_address()
    {
        var pending = client.RequestAsync(new RdmRequestPacket(RdmCommands.GetCommand, DeviceLabel), NodeEndPoint, 0x1234, Device);

        var (artRdm, request, from) = await ReceiveAsync();
        // Port address 0x1234 is split into Net 0x12 and Address 0x34, and the sub start code is
        // 0x01, the RDM one.
        Assert.Equal((0x12, 0x34, 0x01), (artRdm.Net, artRdm.Address, artRdm.SubStartCode));
        Assert.Equal((client.RdmId, Device), (request.Header.SourceId, request.Header.DestinationId));
        await ReplyAsync(request, from, "Stage left");

        var reply = await pending;
        Assert.NotNull(reply);
        Assert.Equal(RdmCommands.GetCommandResponse, reply.Header.Command);
        Assert.Equal("Stage left", Encoding.ASCII.GetString(reply.ParameterData));
    }

    [Fact]
    public async Task Only_a_reply_from_the_device_with_the_same_parameter_completes_the_request()
    {
        var controller = client.CreateController(NodeEndPoint, 1, TimeSpan.FromSeconds(5));
        var pending = controller.RequestAsync(new RdmRequestPacket(RdmCommands.SetCommand, DeviceLabel, "X"u8.ToArray()), Device, default);

        var (_, request, from) = await ReceiveAsync();
        await ReplyAsync(request, from, "other unit", from: UId.Parse("7FF0:00000099"));
        await ReplyAsync(request, from, "other pid", parameterId: 0x0080);
        // The two mismatched replies get 100 ms to arrive and be dropped. The request must still
        // be pending before the matching reply is sent.
        await Task.Delay(100);
        Assert.False(pending.IsCompleted);
        await ReplyAsync(request, from, "it");

        Assert.Equal("it", Encoding.ASCII.GetString((await pending)!.ParameterData));
    }

    [Fact]
    public async Task No_reply_gives_null_and_a_cancelled_request_throws()
    {
        // With a 300 ms timeout and no reply, the request completes with null rather than
        // throwing.
        Assert.Null(await client.RequestAsync(new RdmRequestPacket(RdmCommands.GetCommand, DeviceLabel), NodeEndPoint, 1, Device, Short));

        using var cancel = new CancellationTokenSource(Short);
        // Here the timeout is ten seconds, so only the token, cancelled after 300 ms, can end the
        // call. ThrowsAnyAsync also accepts TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            client.RequestAsync(new RdmRequestPacket(RdmCommands.GetCommand, DeviceLabel), NodeEndPoint, 1, Device, TimeSpan.FromSeconds(10), cancel.Token));
    }

    [Fact]
    public async Task SendRdm_addresses_the_sub_device_and_refuses_what_rdm_or_art_net_cannot_carry()
    {
        await client.SendRdm(new RdmRequestPacket(RdmCommands.SetCommand, DeviceLabel), NodeEndPoint, 1, new SubDeviceUId(0x7FF0, 2, 5));
        await client.SendRdm(new RdmRequestPacket(RdmCommands.GetCommand, DeviceLabel), NodeEndPoint, 1, Device);

        var first = (await ReceiveAsync()).Rdm.Header;
        var second = (await ReceiveAsync()).Rdm.Header;
        Assert.Equal((client.RdmId, (ushort)5), (first.SourceId, first.SubDevice));
        // Transaction numbers go up by one per packet, and the byte cast keeps the expectation
        // right when 255 wraps to 0.
        Assert.Equal((byte)(first.TransactionNumber + 1), second.TransactionNumber);

        var allSubDevices = new SubDeviceUId(0x7FF0, 2, ArtNetRdmClient.AllSubDevices);
        // A GET to all sub-devices is refused, while a SET to all of them goes out carrying that
        // sub-device number.
        await Assert.ThrowsAsync<InvalidOperationException>(() => client.SendRdm(new RdmRequestPacket(RdmCommands.GetCommand, DeviceLabel), NodeEndPoint, 1, allSubDevices));
        await client.SendRdm(new RdmRequestPacket(RdmCommands.SetCommand, DeviceLabel), NodeEndPoint, 1, allSubDevices);
        Assert.Equal(ArtNetRdmClient.AllSubDevices, (await ReceiveAsync()).Rdm.Header.SubDevice);

        // Port address 32768 is one past the 15-bit Art-Net range. Assert.Throws is synchronous,
        // so these checks must throw when the call is made, not inside the returned task.
        Assert.Throws<ArgumentOutOfRangeException>(() => { _ = client.SendRdm(new RdmRequestPacket(RdmCommands.SetCommand, DeviceLabel), NodeEndPoint, 32768, Device); });
        Assert.Throws<ArgumentOutOfRangeException>(() => { _ = client.RequestAsync(new RdmRequestPacket(RdmCommands.GetCommand, DeviceLabel), NodeEndPoint, 32768, Device); });
        Assert.Throws<ArgumentOutOfRangeException>(() => client.CreateTransport(NodeEndPoint, 32768));
    }

    [Fact]
    public async Task The_transport_sends_no_discovery_and_does_not_wait_on_broadcasts()
    {
        var transport = client.CreateTransport(NodeEndPoint, 1, TimeSpan.FromSeconds(10));
        RdmPacket Request(RdmCommands command, UId to)
        {
            var packet = new RdmRequestPacket(command, DeviceLabel);
            packet.Header.DestinationId = to;
            return packet;
        }

        // Discovery comes back as a result with no packet and a reason, and it is not sent: the
        // first datagram the node then receives is the broadcast one.
        var discovery = await transport.SendAsync(RdmPacket.WithStartCodes(RdmPacket.WritePacketData(Request(RdmCommands.DiscoveryCommand, Device))), false, default);
        Assert.Null(discovery.Packet);
        Assert.NotNull(discovery.Reason);

        // Device id 0xFFFFFFFF addresses every device of the manufacturer. The transport returns
        // the shared Sent result rather than waiting out the ten-second timeout for a response.
        var broadcast = await transport.SendAsync(RdmPacket.WithStartCodes(RdmPacket.WritePacketData(Request(RdmCommands.GetCommand, new UId(0x7FF0, 0xFFFFFFFF)))), false, default);
        Assert.Same(RdmTransportResult.Sent, broadcast);
        Assert.Equal(0xFFFFFFFF, (await ReceiveAsync()).Rdm.Header.DestinationId.DeviceId);
        // Nothing else reached the node after the broadcast.
        Assert.Equal(0, node.Available);
    }
}
