// Stand-in for the Haukcode.ArtNet package (not served by any registry): Art-Net packets as the
// RDM library and the node stand-in use them.
using System.Buffers.Binary;

namespace Haukcode.ArtNet
{
    /// <summary>
    /// An Art-Net packet: the "Art-Net" id, the opcode (little-endian) and protocol version 14.
    /// </summary>
    public abstract class ArtNetPacket
    {
        public static ReadOnlySpan<byte> Id => "Art-Net\0"u8;

        public const int HeaderLength = 12;

        public const ushort ProtocolVersion = 14;

        protected ArtNetPacket(ushort opCode)
        {
            OpCode = opCode;
        }

        public ushort OpCode { get; }

        public byte[] ToArray()
        {
            var data = new byte[HeaderLength + BodyLength];
            Id.CopyTo(data);
            BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(8), OpCode);
            BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(10), ProtocolVersion);
            WriteBody(data.AsSpan(HeaderLength));
            return data;
        }

        protected abstract int BodyLength { get; }

        protected abstract void WriteBody(Span<byte> body);

        /// <summary>The opcode of an Art-Net packet, null when the data is not one.</summary>
        public static ushort? ReadOpCode(ReadOnlySpan<byte> data) =>
            data.Length >= HeaderLength && data[..8].SequenceEqual(Id) ? BinaryPrimitives.ReadUInt16LittleEndian(data[8..]) : null;

        /// <summary>The packets this library knows, null for any other data.</summary>
        public static ArtNetPacket? Parse(ReadOnlySpan<byte> data) => ReadOpCode(data) switch
        {
            Packets.ArtRdmPacket.OpRdm => Packets.ArtRdmPacket.Read(data),
            _ => null,
        };
    }
}

namespace Haukcode.ArtNet.Packets
{
    /// <summary>
    /// ArtRdm: an RDM message to or from a Port-Address. On the wire the sub-start code is followed
    /// by <see cref="RdmData"/>, the message without its start code and sub-start code.
    /// </summary>
    public class ArtRdmPacket : ArtNetPacket
    {
        public const ushort OpRdm = 0x8300;

        /// <summary>RdmVer, Filler, seven spares, Net, Command, Address and the sub-start code.</summary>
        private const int FixedLength = 13;

        public ArtRdmPacket() : base(OpRdm)
        {
        }

        public byte Net { get; set; }

        public byte Address { get; set; }

        public byte SubStartCode { get; set; } = 0x01;

        public byte[] RdmData { get; set; } = [];

        protected override int BodyLength => FixedLength + RdmData.Length;

        protected override void WriteBody(Span<byte> body)
        {
            // RDM standard version 1.0.
            body[0] = 0x01;
            body[9] = Net;
            // Command 0: ArProcess.
            body[11] = Address;
            body[12] = SubStartCode;
            RdmData.CopyTo(body[FixedLength..]);
        }

        internal static ArtRdmPacket? Read(ReadOnlySpan<byte> data)
        {
            if (data.Length < HeaderLength + FixedLength)
                return null;

            var body = data[HeaderLength..];
            return new ArtRdmPacket
            {
                Net = body[9],
                Address = body[11],
                SubStartCode = body[12],
                RdmData = body[FixedLength..].ToArray(),
            };
        }
    }
}

namespace Haukcode.ArtNet.Internal
{
    using System.Net;

    /// <summary>DMX data received in an ArtDmx packet.</summary>
    public sealed record ReceiveDataPacket(IPEndPoint Source, ushort PortAddress, byte Sequence, byte[] Data)
    {
        public const ushort OpOutput = 0x5000;

        /// <summary>
        /// Sequence, Physical, SubUni and Net, then the data length (big-endian) and the data.
        /// </summary>
        internal static ReceiveDataPacket? Read(ReadOnlySpan<byte> data, IPEndPoint source)
        {
            if (data.Length < ArtNetPacket.HeaderLength + 6)
                return null;

            var body = data[ArtNetPacket.HeaderLength..];
            var length = Math.Min(BinaryPrimitives.ReadUInt16BigEndian(body[4..]), body.Length - 6);
            return new ReceiveDataPacket(source, (ushort)(body[2] | body[3] << 8), body[0], body.Slice(6, length).ToArray());
        }
    }
}
