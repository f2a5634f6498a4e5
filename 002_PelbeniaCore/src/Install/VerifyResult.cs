namespace Pelbenia.Core.Install;

/// <summary>What hashing an install's files against its release found.</summary>
/// <param name="Differing">The release's files present with other contents, as the release spells them.</param>
/// <param name="Missing">The release's files not present.</param>
/// <param name="FilesHashed">Files read and hashed.</param>
/// <param name="FilesFromCache">Files whose hash the cache already held.</param>
public sealed record VerifyResult(
    IReadOnlyList<string> Differing,
    IReadOnlyList<string> Missing,
    int FilesHashed,
    int FilesFromCache,
    TimeSpan Elapsed)
{
    /// <summary>Every file of the release is present with the release's contents.</summary>
    public bool Verified => Differing.Count == 0 && Missing.Count == 0;
}
