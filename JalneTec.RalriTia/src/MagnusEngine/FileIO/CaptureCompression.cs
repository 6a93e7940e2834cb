using System.IO.Compression;
using System.Security.Cryptography;

namespace JalneTec.MagnusEngine.FileIO;

/// <summary>
/// Cue items are stored GZip-compressed; these read them as streams, never whole.
/// </summary>
public static class CaptureCompression
{
    /// <summary>SHA-256 over the decompressed bytes.</summary>
    public static byte[] CalculateContentHash(string filename)
    {
        using var stream = OpenPlain(filename);
        return SHA256.HashData(stream);
    }

    /// <summary>The decompressed length.</summary>
    public static long GetPlainContentLength(string filename)
    {
        using var stream = OpenPlain(filename);
        var buffer = new byte[81920];
        long length = 0;
        int read;
        while ((read = stream.Read(buffer)) > 0)
            length += read;
        return length;
    }

    private static GZipStream OpenPlain(string filename) =>
        new(File.OpenRead(filename), CompressionMode.Decompress);
}
