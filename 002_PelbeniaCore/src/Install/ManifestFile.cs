namespace Pelbenia.Core.Install;

/// <summary>One file a manifest names, with its size and SHA-256 hash.</summary>
public sealed record ManifestFile(string Path, long Size, byte[] Sha256)
{
    /// <summary>
    /// Lower-case hex, two characters per byte, so a 32-byte hash gives 64 characters.
    /// </summary>
    public string Sha256Hex => Convert.ToHexString(Sha256).ToLowerInvariant();
}
