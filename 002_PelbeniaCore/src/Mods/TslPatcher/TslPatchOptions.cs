using Pelbenia.Core.Formats.Tlk;

namespace Pelbenia.Core.Mods.TslPatcher;

/// <summary>
/// EarlierOverlays stays null when not given, and record equality compares it and EarlierMods by
/// reference, so equal contents in different lists make two options unequal.
/// </summary>
public sealed record TslPatchOptions(string Source = "", IReadOnlyList<TlkOverlay>? EarlierOverlays = null)
{
    /// <summary>
    /// The installation as it was before any mod of this load order ran. Empty if the state is not
    /// known.
    /// </summary>
    public string InstallFingerprint { get; init; } = "";

    /// <summary>
    /// The mods installed before this one.
    /// </summary>
    public IReadOnlyList<TslBasisMod> EarlierMods { get; init; } = [];

    public string SourceHash { get; init; } = "";
    public Action<string>? OnStep { get; init; }

    /// <summary>
    /// How the mod's tables are merged.
    /// </summary>
    public TslTableMerge TableMerge { get; init; }

    /// <summary>
    /// The resource namespace the mod installs into.
    /// </summary>
    public string Namespace { get; init; }

    /// <summary>
    /// The <c>[TLKList]</c> file the mod's TLK lines are appended to.
    /// </summary>
    public string TalkTable { get; init; }
}
