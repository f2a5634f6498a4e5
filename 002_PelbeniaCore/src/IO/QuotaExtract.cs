namespace Pelbenia.Core.IO;

/// <summary>
/// A bound on what an archive may expand to: the number of entries, the bytes of one
/// entry, and the bytes of all entries together.
/// </summary>
public sealed record ExtractLimits(
    int MaxEntries,
    long MaxEntryBytes,
    long MaxTotalBytes,
    // Free space to keep on the destination.
    long KeepFree = 0,
    // Bytes available on the destination drive, or null when it cannot be read.
    Func<string, long?>? FreeSpace = null);

/// <summary>Refusing an archive because writing it would fill the destination.</summary>
public sealed class NotEnoughSpaceException(long needed, string folder)
    : IOException($"{folder} does not have {needed} bytes free.")
{
    /// <summary>
    /// Kept as properties so callers can report the shortfall without parsing the message text.
    /// </summary>
    public long Needed { get; } = needed;
    public string Folder { get; } = folder;
}
