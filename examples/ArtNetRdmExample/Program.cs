// Reads and changes a device's label over RDM through an Art-Net node.
// Usage: ArtNetRdmExample <node address> <device uid> <new label> [local address]
using System.Net;
using System.Text;
using Haukcode.ArtNet;
using Haukcode.ArtNet.Rdm;
using Haukcode.Rdm;

// The one parameter id that every request in this program targets, for both GET and SET.
const ushort DeviceLabel = 0x0082;

if (args.Length < 3)
{
    Console.Error.WriteLine("Usage: ArtNetRdmExample <node address> <device uid> <new label> [local address]");
    return 2;
}

// Falls back to the loopback address when no local address is given. A malformed address makes
// Parse throw.
var local = IPAddress.Parse(args.Length > 3 ? args[3] : "127.0.0.1");
using var client = new ArtNetRdmClient(local) { RdmId = UId.Parse("7FF0:00000001") };
// Request later passes this endpoint, its Universe and its Id to every call.
var node = new RdmEndPoint(IPAddress.Parse(args[0]), ArtNetClient.DefaultPort, 0) { Id = UId.Parse(args[1]) };

async Task<RdmPacket?> Request(RdmCommands command, byte[]? data = null)
{
    var reply = await client.RequestAsync(new RdmRequestPacket(command, DeviceLabel, data), node, node.Universe, node.Id);
    if (reply is null)
        Console.WriteLine($"{command} DEVICE_LABEL: no reply from {node} ({node.Id})");
    return reply;
}

// Returns false only when no reply came; a NACK still prints its response type and counts as
// answered.
async Task<bool> PrintLabel()
{
    var reply = await Request(RdmCommands.GetCommand);
    if (reply is not null)
        Console.WriteLine($"GET DEVICE_LABEL: {reply.Header.ResponseType} '{Encoding.ASCII.GetString(reply.ParameterData)}'");
    return reply is not null;
}

// Exit codes are 2 for bad usage, 1 for any request left unanswered, and 0 once the final GET is
// answered.
if (!await PrintLabel())
    return 1;

var set = await Request(RdmCommands.SetCommand, Encoding.ASCII.GetBytes(args[2]));
if (set is null)
    return 1;
Console.WriteLine($"SET DEVICE_LABEL '{args[2]}': {set.Header.ResponseType}");

// The label is read again after the SET, so the output shows what the device holds now.
return await PrintLabel() ? 0 : 1;
