/*
 * Gzips 300,000 seeded random bytes into a temporary file. It checks that CueContent hashes and
 * measures the decompressed bytes (lowercase hex SHA-256 and 300,000), while the stored length is
 * the size on disk.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using JalneTec.RalriTia.Services;

namespace JalneTec.RalriTia.Tests;

public class CueContentTests
{
    [Fact]
    public void A_stored_item_is_hashed_and_measured_decompressed()
    {
        var plain = new byte[300_000];
        new Random(7).NextBytes(plain);
        var file = Path.GetTempFileName();
        using (var gzip = new GZipStream(File.Create(file), CompressionLevel.Fastest))
            gzip.Write(plain);

        try
        {
            Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(plain)), CueContent.CalculateContentHash(file));
            Assert.Equal(plain.Length, CueContent.GetPlainLength(file));
            Assert.Equal(new FileInfo(file).Length, CueContent.GetStoredLength(file));
        }
        finally
        {
            File.Delete(file);
        }
    }
}
