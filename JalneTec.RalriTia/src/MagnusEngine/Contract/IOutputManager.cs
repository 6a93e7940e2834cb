using System.Net;

namespace JalneTec.MagnusEngine.Contract;

public interface IOutputManager
{
    /// <summary>True when the output configuration lists any output.</summary>
    bool HasAnyOutput { get; }

    /// <summary>
    /// Sends an Art-Net packet with the opcode and data to the address, and returns the first
    /// packet from that address with the reply opcode, whole; null when none comes in time.
    /// </summary>
    Task<byte[]?> ArtNetVendorRequestAsync(IPAddress address, ushort opCode, byte[] data, ushort replyOpCode,
        TimeSpan timeout, CancellationToken cancellationToken);
}
