namespace Pelbenia.Core.Install;

/// <summary>How far hashing an install has got, in bytes, and the file it is on.</summary>
/// <param name="CurrentFile">The path being hashed, relative to the game folder; null when none.</param>
public readonly record struct VerifyProgress(long BytesDone, long BytesTotal, string? CurrentFile)
{
    /// <summary>Done over total, from 0 to 1; 1 when there is nothing to hash.</summary>
    public double Fraction => BytesTotal <= 0 ? 1 : Math.Min(1, (double)BytesDone / BytesTotal);
}
