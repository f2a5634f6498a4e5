using Pelbenia.Core.Game;

namespace Pelbenia.Core.Mods;

// Mods, the game's own "modifications" feature. Each mod is a folder of loadable files under
// <install>/Mods/<id>/ -- see docs/research/mod-loading.md. The game reads the user's choices
// from ModSettings.json (ModSettings.cs).

/// <summary>A mod Pelbenia has packaged or supports (an upstream mod): its identity and title, the
/// fixes it overrides with its own files when installed (so verifying on-disk files knows what to
/// credit, and the uninstaller what to restore), the games it installs under, its requirements and
/// its submods. Seeded on the user's machine from <c>data/mods.json</c> (in the install) and, for
/// upstream mods, the bundled <c>thirdmods.json</c> (ModKnowledge.cs), overlaid by the user's own
/// entries.</summary>
/// <param name="Id">The identifier: the entry name in data/mods.json, and the mod's entry in
/// ModSettings.json.</param>
/// <param name="Games">The games the mod installs under; ordered, first the default.</param>
/// <param name="Version">The version when its folder carries one, empty otherwise; part of its save
/// record (<see cref="RecordName"/>).</param>
/// <param name="Title">The title screen.</param>
/// <param name="Description">The short description the mods window shows when the entry is selected,
/// empty otherwise.</param>
/// <param name="Folder">Where its files live.</param>
/// <param name="Fixes">The fixes, each with its kind; none on an original-content mod.</param>
public sealed record Mod(
    string Id,
    IReadOnlyList<GameKind> Games,
    string Version,
    string Title,
    string Description,
    string Folder,
    IReadOnlyList<ModFix> Fixes)
{
    /// <summary>The folder a setting's option files live under, per submod (docs/research/mod-loading.md):
    /// <c>{Folder}/options/{submod Id}/</c> replaces the mod's own folder.</summary>
    public const string TslOptionsFolder = "options";

    /// <summary>Whether the mod is on by default.</summary>
    public bool DefaultOn { get; init; }

    /// <summary>What must be installed or run before this mod (<see cref="ModRequirement"/>).</summary>
    public IReadOnlyList<ModRequirement> Requires { get; init; } = Array.Empty<ModRequirement>();

    /// <summary>How much the active setting alters the running game: the highest level among the
    /// active fixes and the active submods, <see cref="ModSaveLevel.Any"/> when no fix is active and
    /// no submod claims more.</summary>
    public ModSaveLevel OwnSaveLevel
    {
        get
        {
            // ActiveFixes builds a new list on every read, so it is taken once here rather than
            // read twice.
            var fixes = ActiveFixes;
            // Max throws on an empty sequence, so the count check comes first; with no active fix
            // the level starts at Any, the floor every submod is compared against.
            var level = fixes.Count == 0 ? ModSaveLevel.Any : fixes.Max(static f => f.SaveLevel);
            // Submods can only raise the level, never lower it below what the fixes set. With
            // fixes at Any and one active submod above Any, the result is that submod's level.
            foreach (var submod in ActiveSubmods)
            {
                // The comparison is strict, so a tie keeps the current level; the order of the
                // submods never changes the result, only the highest one counts.
                if (submod.SaveLevel > level)
                    level = submod.SaveLevel;
            }
            // This is recomputed on every read, from the current ChosenSubmods and Fixes.
            return level;
        }
    }

    /// <summary>Whether the mod ships as an app the user installs himself rather than being written
    /// into the user's files; <see cref="WorkshopItem"/> then names the Steam item of that app.</summary>
    public bool Shipped { get; init; }

    /// <summary>The Steam Workshop item id of the app that ships this mod, null when it does not.</summary>
    public string? WorkshopItem { get; init; }

    /// <summary>The cosmetic features this package offers on its own, outside any submod
    /// (pelbenia.py's <c>package['features']</c>).</summary>
    public IReadOnlyList<string> Features { get; init; } = Array.Empty<string>();

    /// <summary>A setting's submods (Submod.cs): loadable files of their own when <see cref="HasTslOptions"/>,
    /// otherwise plain gates over shared files.</summary>
    public IReadOnlyList<ModSubmod> Submods { get; init; } = Array.Empty<ModSubmod>();

    /// <summary>The submod ids the user chose, null when none was chosen -- the ModSettings.json entry
    /// the game reads.</summary>
    public IReadOnlyList<string>? ChosenSubmods { get; init; }

    /// <summary>The submods the active setting gates the mod's files by: chosen ones when a choice was
    /// made, otherwise the defaults (all submods when every one is on by default).</summary>
    public IReadOnlyList<ModSubmod> ActiveSubmods => ChosenSubmods switch
    {
        { } chosen => Submods.Where(s => chosen.Any(s.Answers)).ToList(),
        _ when Submods.All(s => s.DefaultOn) => Submods,
        _ => Submods.Where(static s => s.DefaultOn).ToList(),
    };

    /// <summary>Whether the setting is an option set: several files of its own, one per chosen submod
    /// under <see cref="TslOptionsFolder"/>.</summary>
    public bool HasTslOptions => Submods.Count > 0 && Submods[0].TslNamespace is not null;

    /// <summary>The folder an option's files live in.</summary>
    public string OptionFolder(string submodId) => Path.Combine(Folder, TslOptionsFolder, submodId);

    /// <summary>The folders to index: the setting's own option folders for an option set, otherwise
    /// the mod's folder itself -- one rule, so libraries, catalogues and the workshop file are always
    /// built over what the game reads.</summary>
    public IReadOnlyList<string> ContentFolders => HasTslOptions
        ? ActiveSubmods.Select(s => OptionFolder(s.Id)).ToList()
        : [Folder];

    /// <summary>The submod an id answers; null when no submod does.</summary>
    public ModSubmod? FindSubmod(string id) => Submods.FirstOrDefault(s => s.Answers(id));

    /// <summary>An answer's own id as Submods lists it; the id itself when no submod covers it.</summary>
    public string SubmodIdOf(string id) => FindSubmod(id)?.Id ?? id;

    /// <summary>The fixes the active setting's gates keep: the mod's fixes, minus those of inactive
    /// submods and minus any whose conditions do not hold for the active ones.</summary>
    public IReadOnlyList<ModFix> ActiveFixes
    {
        // This is recomputed on every read; callers that use it more than once should keep the
        // result.
        get
        {
            // Ungated fixes are the common case, and the only one on a mod without submods --
            // no submod list to consult.
            if (Fixes.All(f => f.Submod is null && f.IfSubmods.Count == 0 && f.UnlessSubmods.Count == 0))
                return Fixes;
            // These are canonical Ids as Submods lists them, not the raw chosen answers. A fix's
            // Submod must therefore name a canonical Id, or the fix is dropped even when the user
            // chose it under another answer. When no submod is active the list is empty, and every
            // fix bound to a submod falls away.
            var on = ActiveSubmods.Select(s => s.Id).ToList();
            // A fix survives only when it is unbound or bound to an active submod, and its own
            // conditions also hold for the same active list. Both tests use ordinal,
            // case-sensitive matching, so "Hd" and "hd" are different ids.
            return Fixes
                .Where(f => (f.Submod is null || on.Contains(f.Submod, StringComparer.Ordinal))
                            && f.ConditionsHold(on))
                .ToList();
        }
    }

    /// <summary>The setting's cosmetic features, outside any submod first (pelbenia.py's
    /// <c>install_features</c>): package-level ids ride every install, the active submods'
    /// after them.</summary>
    public IEnumerable<string> ActiveFeatures =>
        Features.Concat(ActiveSubmods.SelectMany(static s => s.Features));

    /// <summary>The line one save-ledger record holds for a chosen configuration (pelbenia.py's
    /// <c>metadata_record_name</c>): the entry's id and version, trailing space trimmed, plus the
    /// bracketed active submods' Ids when the mod has submods.</summary>
    public string RecordName => Submods.Count == 0
        ? (Id + " " + Version).TrimEnd()
        : $"{Id} {Version}".TrimEnd() + " [" + string.Join(", ", ActiveSubmods.Select(s => s.Id)) + "]";

    /// <summary>This mod on one game's machine: <see cref="Fixes"/> narrowed to the fixes for that
    /// game; the mod itself when every fix is for it.</summary>
    public Mod ForGame(GameKind game) =>
        Fixes.All(f => f.IsFor(game))
            ? this
            : this with { Fixes = Fixes.Where(f => f.IsFor(game)).ToList() };
}
