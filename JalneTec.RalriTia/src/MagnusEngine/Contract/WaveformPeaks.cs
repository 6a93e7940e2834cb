namespace JalneTec.MagnusEngine.Contract;

/// <summary>
/// Waveform peaks of a sound: a minimum and a maximum byte per bucket.
/// </summary>
public class WaveformPeaks
{
    public int ContentType { get; set; }
    public int BucketsPerSecond { get; set; }
    public byte[] MinMax { get; set; } = [];

    /// <summary>Two bytes a bucket.</summary>
    public int BucketCount => MinMax.Length / 2;
}
