/*
 * Stores waveform peaks as a fixed 16-byte header followed by the raw min/max bytes, and reads
 * them back with checks on magic, version and length. Write and Read must agree on field order and
 * widths, and both use little-endian integers.
 */
using System.IO;
using System.Linq;
using JalneTec.MagnusEngine.Contract;

namespace JalneTec.RalriTia.Services
{
    /// <summary>
    /// Precomputed waveform peaks as a small self-describing sidecar file, so the Wave Form Viewer never decodes a whole WAV.
    /// </summary>
    public static class WaveformPeaksFile
    {
        /// <summary>
        /// These four bytes open every file, and Read rejects anything else before parsing the
        /// header.
        /// </summary>
        private static readonly byte[] Magic = System.Text.Encoding.ASCII.GetBytes("WVF1");

        private const ushort CurrentVersion = 1;

        /// <summary>
        /// Writes peaks to a file, overwriting any previous one.
        /// </summary>
        public static void Write(string filename, WaveformPeaks peaks)
        {
            // The whole file is written under a temporary sibling name and only then moved over
            // the target, so the target name only refers to a fully written file.
            string tempFile = filename + ".tmp";
            using (var stream = File.Create(tempFile))
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write(Magic);
                // After the magic come the version and content type as 16 bits, then buckets per
                // second and bucket count as 32 bits.
                writer.Write(CurrentVersion);
                writer.Write((ushort)peaks.ContentType);
                writer.Write((uint)peaks.BucketsPerSecond);
                writer.Write((uint)peaks.BucketCount);
                writer.Write(peaks.MinMax);
            }

            File.Move(tempFile, filename, overwrite: true);
        }

        /// <summary>
        /// Reads peaks from a file.
        /// </summary>
        public static WaveformPeaks Read(string filename)
        {
            using (var stream = File.OpenRead(filename))
            using (var reader = new BinaryReader(stream))
            {
                if (!reader.ReadBytes(Magic.Length).SequenceEqual(Magic))
                    throw new InvalidDataException("Invalid waveform peaks file magic");

                ushort version = reader.ReadUInt16();
                if (version != CurrentVersion)
                    throw new InvalidDataException($"Unsupported waveform peaks file version: {version}");

                int contentType = reader.ReadUInt16();
                int bucketsPerSecond = (int)reader.ReadUInt32();
                int bucketCount = (int)reader.ReadUInt32();

                // Each bucket takes two bytes, a min and a max. ReadBytes returns fewer at end of
                // stream, so a header claiming 3 buckets over 4 remaining bytes yields 4 bytes
                // instead of 6 and is rejected.
                byte[] minMax = reader.ReadBytes(bucketCount * 2);
                if (minMax.Length != bucketCount * 2)
                    throw new InvalidDataException("Truncated waveform peaks file");

                return new WaveformPeaks
                {
                    ContentType = contentType,
                    BucketsPerSecond = bucketsPerSecond,
                    MinMax = minMax,
                };
            }
        }
    }
}
