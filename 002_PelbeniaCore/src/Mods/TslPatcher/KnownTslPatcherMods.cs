using System.Text.RegularExpressions;
using Pelbenia.Core.Game;

namespace Pelbenia.Core.Mods.TslPatcher;

/// <summary>
/// Well-known TSLPatcher mods, recognised by their captions or download names.
/// </summary>
public static partial class KnownTslPatcherMods
{
    public const string K1Restoration = "k1-restoration";

    /// <summary>
    /// The id, caption pattern and game of each mod known by its caption.
    /// </summary>
    private static readonly (string Id, Regex Caption, GameKind Game)[] Captions =
    {
        ("k1-community-patch", K1CommunityPatch(), GameKind.K1),
        ("k2-community-patch", K2CommunityPatch(), GameKind.TSL),
        ("tslrcm", RestoredContent(), GameKind.TSL),
        (K1Restoration, K1RestorationCaption(), GameKind.K1),
    };

    public const string RcK1cp = "rc-k1cp";

    private static readonly (string Id, Regex Name, string Title)[] Downloads =
    {
        (RcK1cp, RcK1cpDownload(), "Restored Content for K1CP"),
    };

    /// <summary>
    /// With no match, FirstOrDefault yields a default tuple whose Id is null, which is returned as
    /// "unknown".
    /// </summary>
    public static string? IdOfDownload(string downloadName) =>
        Downloads.FirstOrDefault(d => d.Name.IsMatch(downloadName)).Id;

    /// <summary>
    /// An unknown id gives a default tuple, so the result is null.
    /// </summary>
    public static string? TitleOfDownloadMod(string id) =>
        Downloads.FirstOrDefault(d => d.Id == id).Title;

    /// <summary>
    /// The version a download is labelled with, read off its name — <see langword="null"/> where it carries none.
    /// </summary>
    public static string? VersionInDownload(string downloadName) =>
        DownloadVersion().Match(downloadName) is { Success: true } m ? m.Groups[1].Value : null;

    /// <summary>The file name of the <c>dialog.tlk</c> a mod bundles, if it bundles one.</summary>
    public static string? BundledTlkOf(string modId) => BundledTlks.GetValueOrDefault(modId);

    /// <summary>The id of the known mod a caption names, if any.</summary>
    public static string? IdOf(string caption)
    {
        // Order matters: the first pattern that matches decides, so a caption matching several
        // patterns takes the earliest id.
        foreach (var (id, regex, _) in Captions)
            if (regex.IsMatch(caption))
                return id;
        return null;
    }

    /// <summary>The game a captioned mod belongs to — when that mod is known at all.</summary>
    public static GameKind? GameOf(string caption)
    {
        // This checks the same patterns in the same order as IdOf, so the game reported always
        // belongs to the id IdOf would return.
        foreach (var (_, regex, game) in Captions)
            if (regex.IsMatch(caption))
                return game;
        return null;
    }

    public static bool IsKnown(string id) =>
        Captions.Any(c => c.Id == id) || Downloads.Any(d => d.Id == id);

    /// <summary>
    /// For each mod, the options each of its options needs alongside it.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, string[]>> OptionNeeds = new(StringComparer.Ordinal)
    {
        [K1Restoration] = new(StringComparer.OrdinalIgnoreCase)
        {
            ["Iriaz"] = new[] { "Main" },
            ["Manaan_Airlock"] = new[] { "Main" },
            ["Vulkars"] = new[] { "Main" },
            ["Juh_Jol_Clothes"] = new[] { "Main" },
        },
    };

    private static readonly Dictionary<string, string> BundledTlks = new(StringComparer.Ordinal)
    {
        [K1Restoration] = "dialog.tlk",
    };

    /// <summary>
    /// An unknown mod or option gives an empty list rather than null.
    /// </summary>
    public static IReadOnlyList<string> NeedsOf(string modId, string optionKey)
    {
        return OptionNeeds.TryGetValue(modId, out var options) && options.TryGetValue(optionKey, out var needed)
            ? needed
            : Array.Empty<string>();
    }

    [GeneratedRegex(@"\b(KOTOR\s*1|K1)\s*Community\s*Patch\b|\bK1CP\b", RegexOptions.IgnoreCase)]
    private static partial Regex K1CommunityPatch();

    [GeneratedRegex(@"\b(KOTOR\s*(2|II)|K2|TSL)\s*Community\s*Patch\b|\bK2CP\b", RegexOptions.IgnoreCase)]
    private static partial Regex K2CommunityPatch();

    [GeneratedRegex(@"Restored\s+Content\s+Mod|\bTSLRCM\b", RegexOptions.IgnoreCase)]
    private static partial Regex RestoredContent();

    [GeneratedRegex(@"\b(KOTOR\s*1|K1)\s*Restoration\b|\bK1R\b", RegexOptions.IgnoreCase)]
    private static partial Regex K1RestorationCaption();

    /// <summary>
    /// The "RC" form must start the name (after optional whitespace), so "RC" appearing elsewhere
    /// in a download name does not count.
    /// </summary>
    [GeneratedRegex(@"^\s*RC[\s_-]*K1CP\b|\bRestored\s+Content\s+for\s+K1CP\b", RegexOptions.IgnoreCase)]
    private static partial Regex RcK1cpDownload();

    /// <summary>
    /// The `$` anchor only matches at the end, allowing trailing whitespace.
    /// </summary>
    [GeneratedRegex(@"\bv?(\d+(?:\.\d+)+)\s*$", RegexOptions.IgnoreCase)]
    private static partial Regex DownloadVersion();
}
