/*
 * Tests WaveformPeaksFile: written peaks read back unchanged, and damaged or foreign files are
 * refused with an InvalidDataException that names the fault.
 */
using JalneTec.MagnusEngine.Contract;
using JalneTec.RalriTia.Services;

namespace JalneTec.RalriTia.Tests;

public class WaveformPeaksFileTests : IDisposable
{
    /// <summary>
    /// GetTempFileName creates an empty file, and Dispose deletes it.
    /// </summary>
    private readonly string file = Path.GetTempFileName();

    public void Dispose() => File.Delete(file);

    [Fact]
    public void Peaks_read_back_as_written_with_their_bucket_count()
    {
        WaveformPeaksFile.Write(file, new WaveformPeaks { ContentType = 2, BucketsPerSecond = 50, MinMax = [1, 200, 3, 180, 5, 160] });

        var peaks = WaveformPeaksFile.Read(file);

        Assert.Equal(2, peaks.ContentType);
        Assert.Equal(50, peaks.BucketsPerSecond);
        // Six MinMax values form three min/max pairs, so BucketCount is 3.
        Assert.Equal(3, peaks.BucketCount);
        Assert.Equal([1, 200, 3, 180, 5, 160], peaks.MinMax);
    }

    [Fact]
    public void A_truncated_or_foreign_file_is_refused()
    {
        WaveformPeaksFile.Write(file, new WaveformPeaks { MinMax = [1, 2, 3, 4] });
        var bytes = File.ReadAllBytes(file);

        // Dropping the last byte must be reported as truncation.
        File.WriteAllBytes(file, bytes[..^1]);
        Assert.Contains("Truncated", Assert.Throws<InvalidDataException>(() => WaveformPeaksFile.Read(file)).Message);

        // The full bytes are written back, with only the byte at offset 4 set to 2, which must be
        // refused as an unsupported version.
        bytes[4] = 2;
        File.WriteAllBytes(file, bytes);
        Assert.Contains("version", Assert.Throws<InvalidDataException>(() => WaveformPeaksFile.Read(file)).Message);

        // Eight bytes with a different start must fail on the magic check, not as truncated.
        File.WriteAllBytes(file, "RIFF0000"u8.ToArray());
        Assert.Contains("magic", Assert.Throws<InvalidDataException>(() => WaveformPeaksFile.Read(file)).Message);
    }
}
