// Stand-in Art-Net node (a device, not rebuilt): listens on one address and port with one RDM
// responder, answers ArtRdm GET and SET of DEVICE_LABEL and NACKs every other parameter.
// Usage: ArtNetNode <address>[:port] <uid> [label]
using System.Net;
using System.Net.Sockets;
using System.Text;
using Haukcode.ArtNet;
using Haukcode.ArtNet.Packets;
using Haukcode.Rdm;

const ushort DeviceLabel = 0x0082;

if (args.Length < 2)
{
    Console.Error.WriteLine("Usage: ArtNetNode <address>[:port] <uid> [label]");
    return 2;
}

var endPoint = IPEndPoint.Parse(args[0]);
if (endPoint.Port == 0)
    endPoint.Port = ArtNetClient.DefaultPort;
var uid = UId.Parse(args[1]);
var label = args.Length > 2 ? args[2] : "Art-Net node";

using var udp = new UdpClient(endPoint);
Console.WriteLine($"Art-Net node on {endPoint}, RDM responder {uid}, label '{label}'");

while (true)
{
    var received = await udp.ReceiveAsync();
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
