// Stand-in for the Haukcode.ArtNet package (not served by any registry): an Art-Net socket with a
// receive loop.
using System.Net;
using System.Net.Sockets;
using Haukcode.ArtNet.Internal;
using Haukcode.Rdm;

namespace Haukcode.ArtNet;

/// <summary>
/// An Art-Net endpoint on one local address and UDP port. ArtDmx goes to the data handler; every
/// other packet it knows goes to <see cref="OnPacketReceived"/>.
/// </summary>
public class ArtNetClient : IDisposable
{
    public const int DefaultPort = 6454;

    private readonly Socket socket;
    private readonly Func<ReceiveDataPacket, Task> dataHandler;
    private readonly CancellationTokenSource stopping = new();
    private readonly Task receiveLoop;

    public ArtNetClient(IPAddress localAddress, int port, Func<ReceiveDataPacket, Task> dataHandler)
    {
        this.dataHandler = dataHandler;
        socket = new Socket(localAddress.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
        socket.Bind(new IPEndPoint(localAddress, port));
        receiveLoop = Task.Run(ReceiveAsync);
    }

    /// <summary>The controller's own RDM UID.</summary>
    public UId RdmId { get; set; } = UId.Empty;

    /// <summary>The address and port the socket is bound to.</summary>
    public IPEndPoint LocalEndPoint => (IPEndPoint)socket.LocalEndPoint!;

    protected virtual void OnPacketReceived(ArtNetPacket packet, IPEndPoint source)
    {
    }

    /// <summary>Serializes the packet and sends it; a broadcast enables broadcasting first.</summary>
    protected async Task QueuePacketForSending(IPEndPoint destination, ArtNetPacket packet, bool broadcast)
    {
        if (broadcast)
            socket.EnableBroadcast = true;

        await socket.SendToAsync(packet.ToArray(), SocketFlags.None, destination, stopping.Token);
    }

    private async Task ReceiveAsync()
    {
        var buffer = new byte[1500];
        EndPoint any = new IPEndPoint(socket.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);
        while (!stopping.IsCancellationRequested)
        {
            try
            {
                var received = await socket.ReceiveFromAsync(buffer, SocketFlags.None, any, stopping.Token);
                var source = (IPEndPoint)received.RemoteEndPoint;
                var data = buffer.AsSpan(0, received.ReceivedBytes);
                if (ArtNetPacket.ReadOpCode(data) == ReceiveDataPacket.OpOutput)
                {
                    if (ReceiveDataPacket.Read(data, source) is { } dmx)
                        await dataHandler(dmx);
                }
                else if (ArtNetPacket.Parse(data) is { } packet)
                {
                    OnPacketReceived(packet, source);
                }
            }
            catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException)
            {
                break;
            }
            catch (SocketException)
            {
                // An ICMP port-unreachable from an earlier send ends one receive, not the loop.
            }
        }
    }

    public void Dispose()
    {
        stopping.Cancel();
        socket.Dispose();
        try
        {
            receiveLoop.Wait(TimeSpan.FromSeconds(1));
        }
        catch (AggregateException)
        {
        }
        stopping.Dispose();
        GC.SuppressFinalize(this);
    }
}
