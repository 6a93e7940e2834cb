/*
 * Tests DmxKingApiClient.ReadConfigAsync against a UdpClient that AnswerAsync uses to answer one
 * request. It checks the request's opcode and version bytes, echoes the six bytes at offset 30,
 * and fills the per-output arrays of a 206-byte reply, which a test can alter before it is sent.
 */
using System.Net;
using System.Net.Sockets;
using JalneTec.RalriTia.Services;

namespace JalneTec.RalriTia.Tests;

/// <summary>
/// A UdpClient on a loopback address of its own, port 6454, plays the DMXking mapper.
/// </summary>
public sealed class DmxKingApiClientTests : IDisposable
{
    private static readonly IPAddress Mapper = IPAddress.Parse("127.0.0.31");
    private static readonly byte[] Mac = [0x00, 0x1A, 0x2B, 0x3C, 0x4D, 0x5E];

    private readonly UdpClient mapper = new(new IPEndPoint(Mapper, 6454));
    private readonly TestApp app = new();

    public void Dispose()
    {
        app.Dispose();
        mapper.Dispose();
    }

    /// <summary>Answers one request with the reply the test shapes from a full one.</summary>
    private async Task AnswerAsync(Func<byte[], byte[]> shape)
    {
        var request = await mapper.ReceiveAsync();
        Assert.Equal((0xF0, 0xFA, 14), (request.Buffer[8], request.Buffer[9], request.Buffer[11]));
        var reply = new byte[206];
        "Art-Net\0"u8.CopyTo(reply);
        (reply[8], reply[9]) = (0xF0, 0xFB);
        // Bytes 30 to 35 carry the MAC: copying them makes the reply match the request, and
        // flipping byte 35 makes it another unit's.
        request.Buffer.AsSpan(30, 6).CopyTo(reply.AsSpan(30));
        // For output i, the reply holds output type i % 3 at 94+i and pixel length 256+i as a
        // big-endian pair at 110+2i. Colour order 2 sits at 158+i and start universe i+16 at
        // 175+2i, so output 15 ends at byte 205, the last one.
        for (var i = 0; i < 16; i++)
            (reply[94 + i], reply[110 + i * 2], reply[111 + i * 2], reply[158 + i], reply[175 + i * 2]) = ((byte)(i % 3), 1, (byte)i, 2, (byte)(i + 16));
        await mapper.SendAsync(shape(reply), request.RemoteEndPoint);
    }

    [Fact]
    public async Task The_mappers_sixteen_arrays_are_read()
    {
        // Answering runs alongside the read, which waits for the reply before it returns.
        var answered = AnswerAsync(reply => reply);

        var config = await app.Get<DmxKingApiClient>().ReadConfigAsync(Mapper, Mac);
        await answered;

        Assert.NotNull(config);
        Assert.Equal([0, 1, 2, 0, 1, 2, 0, 1, 2, 0, 1, 2, 0, 1, 2, 0], config.OutputType);
        Assert.Equal(Enumerable.Range(256, 16), config.LengthPixels);
        Assert.All(config.ColorOrder, x => Assert.Equal(2, x));
        Assert.Equal(Enumerable.Range(16, 16), config.StartUniverseWire);
    }

    [Fact]
    public async Task A_reply_for_another_mac_or_cut_short_and_no_reply_give_nothing()
    {
        var client = app.Get<DmxKingApiClient>();

        var otherMac = AnswerAsync(reply => { reply[35] ^= 0xFF; return reply; });
        Assert.Null(await client.ReadConfigAsync(Mapper, Mac));
        await otherMac;

        // Cutting to 205 bytes drops the last start universe byte, so the reply is too short and
        // gives null.
        var cutShort = AnswerAsync(reply => reply[..205]);
        Assert.Null(await client.ReadConfigAsync(Mapper, Mac));
        await cutShort;

        // A five-byte MAC gives null without sending anything. The node socket then holds only the
        // next call's request, which goes unanswered, so that call gives null after its wait.
        Assert.Null(await client.ReadConfigAsync(Mapper, Mac[..5]));
        Assert.Null(await client.ReadConfigAsync(Mapper, Mac));
        var unanswered = await mapper.ReceiveAsync();
        // Byte 35 is the MAC's last byte, 0x5E, and Available 0 shows that no other request
        // arrived.
        Assert.Equal(0x5E, unanswered.Buffer[35]);
        Assert.Equal(0, mapper.Available);
    }
}
