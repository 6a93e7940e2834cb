// Stand-in for the Haukcode.Rdm package (not served by any registry): RDM messages as E1.20 lays
// them out.
using System.Buffers.Binary;

namespace Haukcode.Rdm;

public enum RdmCommands : byte
{
    DiscoveryCommand = 0x10,
    DiscoveryCommandResponse = 0x11,
    GetCommand = 0x20,
    GetCommandResponse = 0x21,
    SetCommand = 0x30,
    SetCommandResponse = 0x31,
}

public enum RdmResponseTypes : byte
{
    Ack = 0x00,
    AckTimer = 0x01,
    NackReason = 0x02,
    AckOverflow = 0x03,
}

public class RdmHeader
{
    public UId DestinationId { get; set; } = UId.Empty;

    public UId SourceId { get; set; } = UId.Empty;

    public byte TransactionNumber { get; set; }

    /// <summary>The port of a request; a response carries its response type in this place.</summary>
    public byte PortId { get; set; } = 1;

    public RdmResponseTypes ResponseType { get; set; }

    public ushort SubDevice { get; set; }

    public RdmCommands Command { get; set; }

    public ushort ParameterId { get; set; }
}

/// <summary>
/// An RDM message. The data forms used here leave off the start code (0xCC) and sub-start code
/// (0x01): the message length comes first, and the checksum at the end still counts both codes.
/// </summary>
public class RdmPacket
{
    public const byte StartCode = 0xCC;

    public const byte SubStartCode = 0x01;

    /// <summary>The bytes before the parameter data, without the two start codes.</summary>
    private const int HeaderLength = 22;

    public RdmHeader Header { get; } = new();

    public byte[] ParameterData { get; set; } = [];

    public bool IsResponse => ((byte)Header.Command & 1) == 1;

    /// <summary>The message without start codes, with its checksum.</summary>
    public static byte[] WritePacketData(RdmPacket packet)
    {
        var header = packet.Header;
        var data = new byte[HeaderLength + packet.ParameterData.Length + 2];
        // The message length counts the two start codes and leaves out the checksum.
        data[0] = (byte)(HeaderLength + 2 + packet.ParameterData.Length);
        header.DestinationId.Write(data.AsSpan(1));
        header.SourceId.Write(data.AsSpan(7));
        data[13] = header.TransactionNumber;
        data[14] = packet.IsResponse ? (byte)header.ResponseType : header.PortId;
        BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(16), header.SubDevice);
        data[18] = (byte)header.Command;
        BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(19), header.ParameterId);
        data[21] = (byte)packet.ParameterData.Length;
        packet.ParameterData.CopyTo(data.AsSpan(HeaderLength));
        BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(data.Length - 2), Checksum(data.AsSpan(0, data.Length - 2)));
        return data;
    }

    /// <summary>A full message with its start codes, as the data form without them.</summary>
    public static ReadOnlySpan<byte> GetPacketData(ReadOnlySpan<byte> packet)
    {
        if (packet.Length < 2 || packet[0] != StartCode || packet[1] != SubStartCode)
            throw new ArgumentException("An RDM message starts with 0xCC 0x01.", nameof(packet));

        return packet[2..];
    }

    /// <summary>The data form with the two start codes put in front.</summary>
    public static byte[] WithStartCodes(ReadOnlySpan<byte> data) => [StartCode, SubStartCode, .. data];

    public static bool IsChecksumValid(byte[] data) =>
        data.Length >= HeaderLength + 2
        && Checksum(data.AsSpan(0, data.Length - 2)) == BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(data.Length - 2));

    /// <summary>Reads the data form back; the parameter data length comes from the message.</summary>
    public static RdmPacket ReadPacket(ReadOnlySpan<byte> data)
    {
        if (data.Length < HeaderLength + 2 || data.Length < HeaderLength + data[21] + 2)
            throw new ArgumentException("The RDM message is shorter than its header says.", nameof(data));

        var packet = new RdmPacket { ParameterData = data.Slice(HeaderLength, data[21]).ToArray() };
        var header = packet.Header;
        header.DestinationId = UId.Read(data[1..]);
        header.SourceId = UId.Read(data[7..]);
        header.TransactionNumber = data[13];
        header.SubDevice = BinaryPrimitives.ReadUInt16BigEndian(data[16..]);
        header.Command = (RdmCommands)data[18];
        header.ParameterId = BinaryPrimitives.ReadUInt16BigEndian(data[19..]);
        if (packet.IsResponse)
            header.ResponseType = (RdmResponseTypes)data[14];
        else
            header.PortId = data[14];
        return packet;
    }

    private static ushort Checksum(ReadOnlySpan<byte> data)
    {
        var sum = StartCode + SubStartCode;
        foreach (var value in data)
            sum += value;
        return (ushort)sum;
    }
}

/// <summary>A GET, SET or discovery request.</summary>
public class RdmRequestPacket : RdmPacket
{
    public RdmRequestPacket(RdmCommands command, ushort parameterId, byte[]? parameterData = null)
    {
        Header.Command = command;
        Header.ParameterId = parameterId;
        ParameterData = parameterData ?? [];
    }
}
