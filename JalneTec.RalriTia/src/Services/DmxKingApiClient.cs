using System.Buffers;
using System.Net;
using System.Text;
using JalneTec.MagnusEngine.Contract;
using Microsoft.Extensions.Logging;

namespace JalneTec.RalriTia.Services;

/// <summary>Reads a DMXking pixel controller's port configuration through Art-Net vendor requests.</summary>
/// <remarks>
/// The request rides <see cref="IOutputManager.ArtNetVendorRequestAsync"/>. An unreachable mapper, or
/// one that answers differently, is answered with null.
/// </remarks>
public class DmxKingApiClient
{
	private const int ArtNetPort = 6454;
	private const ushort OpReqPortConfig = 0xFAF0;
	private const ushort OpReplyPortConfig = 0xFBF0;
	private const int OffOutputType = 94;
	private const int OffLengthPixels = 110;
	private const int OffColorOrder = 158;
	private const int OffStartUniverse = 174;
	private const int ArrayCount = 16;
	private const int MinReplyLen = 206;

	private readonly ILogger<DmxKingApiClient> log;
	private readonly IOutputManager outputManager;

	public DmxKingApiClient(ILogger<DmxKingApiClient> log, IOutputManager outputManager)
	{
		this.log = log;
		this.outputManager = outputManager;
	}

	/// <summary>The configuration reads are implemented.</summary>
	public bool IsImplemented => true;

	/// <summary>
	/// Reads a mapper's port configuration by its 48-bit MAC. Null when the mapper does not answer or
	/// answers differently.
	/// </summary>
	public async Task<DmxKingPortConfig?> ReadConfigAsync(IPAddress address, byte[] macAddress, CancellationToken cancellationToken = default)
	{
		// Anything but exactly six MAC bytes returns null before a request is sent.
		if (macAddress == null || macAddress.Length != 6)
		{
			return null;
		}

		try
		{
			// The header is added by the output manager, so only what follows it is sent.
			var request = BuildRequest(macAddress).AsSpan(PixelHeaderLength).ToArray();

			var reply = await outputManager.ArtNetVendorRequestAsync(
				address,
				OpReqPortConfig,
				request,
				OpReplyPortConfig,
				ReceiveTimeout,
				cancellationToken);

			// A null reply is logged as a time-out and is not retried.
			if (reply == null)
			{
				log.LogDebug("DMXking config read timed out for {IP}", address);
				return null;
			}

			var config = TryParseReply(reply, macAddress);
			if (config == null)
			{
				log.LogDebug("DMXking config reply from {IP} did not match (opcode/MAC/length)", address);
			}
			return config;
		}
		catch (Exception ex)
		{
			// Every failure reaches the caller as null, whether thrown or not.
			log.LogDebug(ex, "DMXking config read failed for {IP}: {Message}", address, ex.Message);
			return null;
		}
	}

	/// <summary>Art-Net header, request opcode, protocol version 14 and the MAC at bytes 30..35.</summary>
	private static byte[] BuildRequest(byte[] mac)
	{
		// Bytes not set here stay zero.
		var bytes = new byte[286];
		Array.Copy(ArtNetId, 0, bytes, 0, 8);
		// OpCode, little-endian.
		bytes[8] = 0xF0;
		bytes[9] = 0xFA;
		// Protocol version 14, big-endian.
		bytes[10] = 0;
		bytes[11] = 14;
		Array.Copy(mac, 0, bytes, 30, 6);
		return bytes;
	}

	/// <summary>Length of the Art-Net header: ID, opcode and protocol version.</summary>
	private const int PixelHeaderLength = 12;

	private DmxKingPortConfig? TryParseReply(byte[] b, byte[] expectedMac)
	{
		// Big-endian, so bytes 0x01, 0x2C give 300.
		int Be16(int off) => b[off] << 8 | b[off + 1];

		// 206 is where the last field read ends: start universes at 174 plus 16 × 2 bytes. A
		// shorter reply is refused before any offset is read.
		if (b.Length < MinReplyLen)
		{
			return null;
		}
		for (var i = 0; i < 8; i++)
		{
			if (b[i] != ArtNetId[i])
			{
				return null;
			}
		}
		// OpCode is little-endian (byte 8 low, byte 9 high).
		if ((ushort)(b[8] | b[9] << 8) != OpReplyPortConfig)
		{
			return null;
		}
		// MAC echo: bytes 30..35.
		for (var i = 0; i < 6; i++)
		{
			// A reply carrying another mapper's MAC is rejected.
			if (b[30 + i] != expectedMac[i])
			{
				return null;
			}
		}

		var config = new DmxKingPortConfig();
		for (var i = 0; i < ArrayCount; i++)
		{
			// The one-byte fields take one byte per array, at 94 and 158. The 16-bit fields take
			// two, at 110 and 174, so array 15's pixel count is bytes 140–141.
			config.OutputType[i] = b[OffOutputType + i];
			config.ColorOrder[i] = b[OffColorOrder + i];
			config.LengthPixels[i] = Be16(OffLengthPixels + i * 2);
			// Stored as carried, with no conversion.
			config.StartUniverseWire[i] = Be16(OffStartUniverse + i * 2);
		}
		return config;
	}

	/// <summary>Art-Net's identification header ("Art-Net\0"), so answers that are not ours can be ignored.</summary>
	private static readonly byte[] ArtNetId = Encoding.ASCII.GetBytes("Art-Net\0");

	/// <summary>How long a port-configuration read waits for its answer.</summary>
	private static readonly TimeSpan ReceiveTimeout = TimeSpan.FromSeconds(2);

}

/// <summary>The sixteen per-array values of a DMXking port configuration — parallel arrays, as the reply carries them.</summary>
public class DmxKingPortConfig
{
	/// <summary>Output type per array.</summary>
	public byte[] OutputType { get; } = new byte[16];
	/// <summary>Pixel count per array.</summary>
	public int[] LengthPixels { get; } = new int[16];
	/// <summary>Color order per array.</summary>
	public byte[] ColorOrder { get; } = new byte[16];
	/// <summary>Start universe per array, as carried in the reply.</summary>
	public int[] StartUniverseWire { get; } = new int[16];
}
