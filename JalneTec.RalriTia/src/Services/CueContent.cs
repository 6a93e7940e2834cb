using JalneTec.MagnusEngine.FileIO;

namespace JalneTec.RalriTia.Services;

/// <summary>
/// How a cue item looks from disk - one place for the convention the cue workspace assumes:
/// the item's name is its content hash, and a stored hash is always lowercase hex.
/// </summary>
public static class CueContent
{
  /// <summary>The content hash of the item at <paramref name="filename"/>, lowercase hex.</summary>
  public static string CalculateContentHash(string filename) =>
    Convert.ToHexStringLower(CaptureCompression.CalculateContentHash(filename));

  /// <summary>The decompressed length of the item at <paramref name="filename"/>.</summary>
  public static long GetPlainLength(string filename) =>
    CaptureCompression.GetPlainContentLength(filename);

  /// <summary>The stored (compressed) length of the item at <paramref name="filename"/>.</summary>
  public static long GetStoredLength(string filename) =>
    new FileInfo(filename).Length;
}
