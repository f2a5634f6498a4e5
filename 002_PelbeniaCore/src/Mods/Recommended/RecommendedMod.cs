using Pelbenia.Core.Game;

namespace Pelbenia.Core.Mods.Recommended;

/// <summary>A file that marks something the mod changed.</summary>
public sealed record RecommendedMark(string File, string? Resource = null);

/// <summary>One released build of a mod.</summary>
/// <param name="Version">The version label the author used, e.g. "1.0.2".</param>
/// <param name="TreeHash">The sha256-tree4 at that release.</param>
public sealed record RecommendedRelease(string Version, string TreeHash, string From);

/// <param name="TreeHash">The sha256-tree4 of the patch folder at Commit, which the
/// unpacked content has to match.</param>
public sealed record RecommendedMod(
    string Id,
    GameKind Game,
    string Title,
    string Version,
    string Repo,
    string Commit,
    string ArchiveUrl,
    string TreeHash,
    string Description)
{
    /// <summary>
    /// This is empty rather than null when no page is given.
    /// </summary>
    public string PageUrl { get; init; } = "";

    /// <summary>
    /// This is empty by default, so callers can enumerate it without a null check.
    /// </summary>
    public IReadOnlyList<RecommendedRelease> Releases { get; init; } =
        Array.Empty<RecommendedRelease>();

    /// <summary>Its folder within its repo; the install ignores everything else.</summary>
    public string Folder { get; init; } = "tslpatchdata";

    /// <summary>
    /// This assumes Repo is an "owner/name" path on GitHub.
    /// </summary>
    public string RepositoryUrl => $"https://github.com/{Repo}.git";

    public long? ApproximateBytes { get; init; }

    /// <summary>A known patch id this one duplicates.</summary>
    public string? KnownPatchId { get; init; }

    /// <summary>
    /// This is empty by default, so a mod that declares no marks has nothing to detect.
    /// </summary>
    public IReadOnlyList<RecommendedMark> CurrentMarks { get; init; } =
        Array.Empty<RecommendedMark>();

    /// <summary>Translation folders shipped beside the mod, keyed by dialog language.</summary>
    public IReadOnlyDictionary<int, string> Translations { get; init; } =
        new Dictionary<int, string>();
}
