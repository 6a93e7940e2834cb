/*
 * Relays bytes between a browser WebSocket and a TCP connection to a VNC server. RunAsync
 * connects, then starts two relay loops that share one linked token and waits for the first to
 * end. If the browser side ends first, the token is cancelled at once. If the server side ends
 * first, a close frame goes to the browser and cancellation waits two seconds. The byte counters
 * can be read from other threads while the relay runs.
 */
using System.Net.Sockets;
using System.Net.WebSockets;
using Microsoft.Extensions.Logging;

namespace JalneTec.RalriTia.Vnc;

/// <summary>
/// Relays one browser WebSocket to one TCP connection to a VNC server, bytes unchanged both ways.
/// The viewer in the browser signs in to the VNC server itself.
/// </summary>
public sealed class VncBridge
{
    private readonly WebSocket socket;
    private readonly ILogger log;
    private long bytesToServer;
    private long bytesToClient;

    public VncBridge(WebSocket socket, ILogger log)
    {
        this.socket = socket;
        this.log = log;
    }

    public long BytesToServer => Interlocked.Read(ref bytesToServer);

    public long BytesToClient => Interlocked.Read(ref bytesToClient);

    /// <summary>
    /// Relays until either side closes or the token fires, then closes both.
    /// </summary>
    public async Task RunAsync(string host, int port, string username, string password, CancellationToken cancellationToken)
    {
        // Linked so that both the caller's token and this method's own Cancel or CancelAfter stop
        // the two relay loops.
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        using var server = new TcpClient();
        try
        {
            await server.ConnectAsync(host, port, stop.Token);
        }
        catch (SocketException ex)
        {
            log.LogWarning("Remote screen: the VNC server at {Host}:{Port} can't be reached: {Message}", host, port, ex.Message);
            await CloseAsync(WebSocketCloseStatus.EndpointUnavailable, "VNC server unreachable");
            return;
        }

        var stream = server.GetStream();
        var toServer = RelayToServerAsync(stream, stop.Token);
        var toClient = RelayToClientAsync(stream, stop.Token);

        // toClient finishing first means the server's stream ended or failed. toServer finishing
        // first means the browser sent a close, the socket failed, or the token fired.
        if (await Task.WhenAny(toServer, toClient) == toClient)
        {
            // The server has closed: tell the browser, and give it a moment to answer the close.
            await CloseAsync(WebSocketCloseStatus.NormalClosure, "VNC server closed the connection");
            // CancelAfter instead of Cancel keeps toServer receiving, so the browser's close reply
            // can arrive; after two seconds it is cut off anyway.
            stop.CancelAfter(TimeSpan.FromSeconds(2));
        }
        else
        {
            // Cancels first so toClient stops reading from the server before the close frame goes
            // to the browser.
            stop.Cancel();
            await CloseAsync(WebSocketCloseStatus.NormalClosure, "Closed");
        }

        await Task.WhenAll(toServer, toClient);
    }

    private async Task RelayToServerAsync(NetworkStream stream, CancellationToken cancellationToken)
    {
        var buffer = new byte[64 * 1024];
        try
        {
            while (true)
            {
                var received = await socket.ReceiveAsync(buffer, cancellationToken);
                if (received.MessageType == WebSocketMessageType.Close)
                    return;

                await stream.WriteAsync(buffer.AsMemory(0, received.Count), cancellationToken);
                Interlocked.Add(ref bytesToServer, received.Count);
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or WebSocketException or IOException)
        {
        }
    }

    private async Task RelayToClientAsync(NetworkStream stream, CancellationToken cancellationToken)
    {
        var buffer = new byte[64 * 1024];
        try
        {
            int read;
            while ((read = await stream.ReadAsync(buffer, cancellationToken)) > 0)
            {
                // Each chunk read from the server goes out as one complete binary message, so no
                // message is larger than 64 KiB.
                await socket.SendAsync(buffer.AsMemory(0, read), WebSocketMessageType.Binary, true, cancellationToken);
                Interlocked.Add(ref bytesToClient, read);
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or WebSocketException or IOException)
        {
        }
    }

    private async Task CloseAsync(WebSocketCloseStatus status, string reason)
    {
        if (socket.State is not (WebSocketState.Open or WebSocketState.CloseReceived))
            return;

        try
        {
            // CloseOutputAsync sends the close frame without waiting for the reply.
            // CancellationToken.None keeps the relay's own cancellation from cutting the close
            // short.
            await socket.CloseOutputAsync(status, reason, CancellationToken.None);
        }
        catch (Exception ex) when (ex is WebSocketException or IOException)
        {
        }
    }
}
