// Stand-in Art-Net node (a device, not rebuilt): listens on one address and port with one RDM
// responder, answers ArtRdm GET and SET of DEVICE_LABEL and NACKs every other parameter. Given a
// MAC, it also answers a DMXking port-configuration request for that MAC with its sixteen arrays.
// Usage: ArtNetNode <address>[:port] <uid> [label] [--mac 00:1A:2B:3C:4D:5E]
using System.Net;
using System.Net.Sockets;
using System.Text;
using Haukcode.ArtNet;
using Haukcode.ArtNet.Packets;
using Haukcode.Rdm;

const ushort DeviceLabel = 0x0082;
const ushort OpReqPortConfig = 0xFAF0;
const ushort OpReplyPortConfig = 0xFBF0;

var macAt = Array.IndexOf(args, "--mac");
var mac = macAt >= 0 && macAt + 1 < args.Length ? Convert.FromHexString(args[macAt + 1].Replace(":", "")) : null;
if (macAt >= 0)
    args = args.Where((_, i) => i != macAt && i != macAt + 1).ToArray();

if (args.Length < 2)
{
    Console.Error.WriteLine("Usage: ArtNetNode <address>[:port] <uid> [label] [--mac 00:1A:2B:3C:4D:5E]");
    return 2;
}

var endPoint = IPEndPoint.Parse(args[0]);
if (endPoint.Port == 0)
    endPoint.Port = ArtNetClient.DefaultPort;
var uid = UId.Parse(args[1]);
var label = args.Length > 2 ? args[2] : "Art-Net node";

using var udp = new UdpClient(endPoint);
Console.WriteLine($"Art-Net node on {endPoint}, RDM responder {uid}, label '{label}'{(mac is null ? "" : $", MAC {Convert.ToHexString(mac)}")}");

while (true)
{
    var received = await udp.ReceiveAsync();
    if (mac is not null && ArtNetPacket.ReadOpCode(received.Buffer) == OpReqPortConfig
        && received.Buffer.Length >= 36 && received.Buffer.AsSpan(30, 6).SequenceEqual(mac))
    {
        await udp.SendAsync(PortConfigReply(mac), received.RemoteEndPoint);
        Console.WriteLine($"Port configuration for {received.RemoteEndPoint}");
        continue;
    }

    if (ArtNetPacket.Parse(received.Buffer) is not ArtRdmPacket artRdm || !RdmPacket.IsChecksumValid(artRdm.RdmData))
        continue;

    var request = RdmPacket.ReadPacket(artRdm.RdmData);
    if (request.IsResponse || request.Header.DestinationId != uid)
        continue;

    var reply = new RdmPacket();
    reply.Header.DestinationId = request.Header.SourceId;
    reply.Header.SourceId = uid;
    reply.Header.TransactionNumber = request.Header.TransactionNumber;
    reply.Header.SubDevice = request.Header.SubDevice;
    reply.Header.Command = request.Header.Command + 1;
    reply.Header.ParameterId = request.Header.ParameterId;

    if (request.Header.ParameterId == DeviceLabel && request.Header.Command == RdmCommands.GetCommand)
    {
        reply.ParameterData = Encoding.ASCII.GetBytes(label);
    }
    else if (request.Header.ParameterId == DeviceLabel && request.Header.Command == RdmCommands.SetCommand)
    {
        label = Encoding.ASCII.GetString(request.ParameterData);
    }
    else
    {
        // NR_UNKNOWN_PID.
        reply.Header.ResponseType = RdmResponseTypes.NackReason;
        reply.ParameterData = [0x00, 0x00];
    }

    Console.WriteLine($"{request.Header.Command} 0x{request.Header.ParameterId:X4} from {request.Header.SourceId} at {received.RemoteEndPoint}: {reply.Header.ResponseType}, label '{label}'");
    var answer = new ArtRdmPacket { Net = artRdm.Net, Address = artRdm.Address, RdmData = RdmPacket.WritePacketData(reply) };
    await udp.SendAsync(answer.ToArray(), received.RemoteEndPoint);
}

// The MAC at 30, then per array: output type at 94, pixel count at 110 (big-endian), colour order at
// 158 and start universe at 174 (big-endian). Array i drives 170 RGB pixels from universe i.
static byte[] PortConfigReply(byte[] mac)
{
    var reply = new byte[206];
    "Art-Net\0"u8.CopyTo(reply);
    reply[8] = OpReplyPortConfig & 0xFF;
    reply[9] = OpReplyPortConfig >> 8;
    reply[11] = 14;
    mac.CopyTo(reply, 30);
    for (var i = 0; i < 16; i++)
    {
        reply[94 + i] = 1;
        reply[111 + i * 2] = 170;
        reply[158 + i] = 0;
        reply[175 + i * 2] = (byte)i;
    }
    return reply;
}
