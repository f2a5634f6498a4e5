using System;
using System.Collections.Generic;
using System.Linq;
using Pelbenia.Core.Localization;

namespace Pelbenia.Core.Mods;

/// <summary>
/// One playable part named by a save: a compile entry id
/// <c>Mod/Submod</c> (matching the new game picker), its title, and
/// the capabilities it consumes. Sourced from the save's
/// <c>#save.runes.parts</c>; the mod id is the prefix of the entry id.
/// </summary>
public sealed record NewGamePart(string Part, string Title,
    string Requires = "") {
    /// <summary>The mod id - the prefix of <see cref="Part"/>.</summary>
    public string ModId => Part.Split('/')[0];

    /// <summary>The submod id, or null for whole-mod parts.</summary>
    public string? SubmodId {
        // Only the first slash splits, so "a/b/c" yields submod "b/c".
        get {
            int slash = Part.IndexOf('/');
            // A trailing slash gives an empty submod id, not null.
            return slash < 0 ? null : Part[(slash + 1)..];
        }
    }

    /// <summary>
    /// The capabilities this part consumes, split from the comma-separated
    /// <see cref="Requires"/> payload, in order.
    /// </summary>
    public IEnumerable<string> Capabilities
        => Requires.Split(',', StringSplitOptions.RemoveEmptyEntries
            | StringSplitOptions.TrimEntries);
}

/// <summary>
/// A campaign's saved playable parts as the title screen's load
/// question shows them: every part the save names, each with the
/// title the new game picker gives it. <see cref="Note"/> is the
/// trace line for save logs.
/// </summary>
public sealed record ModsMissing(
    IReadOnlyList<(NewGamePart Part, string Title)> Parts) {

    /// <summary>The heading both the title and in-game copies go by.</summary>
    public const string QuestionHeading
        = "This campaign was started with the following mods, which are not enabled:";

    /// <summary>The closing line - warn, never block.</summary>
    public const string QuestionEnd = "It may not work correctly. Load anyway?";

    /// <summary>The confirm answer.</summary>
    public const string LoadAnswer = "Load";

    /// <summary>
    /// Internal so callers within this assembly can share the wording.
    /// </summary>
    internal const string NotOn = "isn't on";

    /// <summary>
    /// The list shows the part's own Title, while Note uses the paired Title alongside the entry
    /// id.
    /// </summary>
    public string Question => QuestionFor(Parts.Select(p => p.Part.Title).ToList());

    /// <summary>The question text over any title list - the shared wording.</summary>
    public static string QuestionFor(IReadOnlyList<string> titles)
        => $"{QuestionHeading}\n"
            + string.Join("\n", titles)
            + $"\n\n{QuestionEnd}";

    /// <summary>
    /// "started with Mod/Submod (Title), …" - the trace line a save log gets.
    /// </summary>
    public string Note
        => $"save: started with {string.Join(", ", Parts.Select(p => $"{p.Part.Part} ({p.Title})"))}: "
            + $"loads without {(Parts.Count == 1 ? "it" : "them")} if accepted";

    /// <summary>What a capability needs, worded in English.</summary>
    internal static string Needs(string capability)
        => Strings.InEnglish(() => ModRequirements.Needs(capability));
}

/// <summary>
/// One selected submod a belonging save will not play with.
/// </summary>
public sealed record ModPartLeftOut(string Part, string Title);

/// <summary>
/// The campaign-load plan: the play set, plus a read-only book of
/// parts it was started without. Still pure data.
/// </summary>
public sealed record ModLoadPlan(
    IReadOnlyList<Mod> Mods, IReadOnlyList<ModPartLeftOut> LeftOut,
    ModsMissing? Missing = null) {

    /// <summary>The heading the belonging confirmation leads with.</summary>
    public const string WarningHeading
        = "This campaign was started without the following mods, and they will be disabled:";

    /// <summary>The confirmation the load screen shows - one title a line.</summary>
    public string? Warning => WarningFor(LeftOut);

    /// <summary>The confirmation text over any title list - the shared wording.</summary>
    public static string? WarningFor(IReadOnlyList<ModPartLeftOut> leftOut)
        => leftOut.Count == 0 ? null
            : $"{WarningHeading}\n" + string.Join("\n", leftOut.Select(p => p.Title));

    /// <summary>
    /// "started without Mod/Submod, …" - the note that trails the save trace
    /// when the load will switch parts off.
    /// </summary>
    public string? Note
        => LeftOut.Count == 0 ? null
            : $"save: started without {string.Join(", ", LeftOut.Select(p => p.Part))}: left out while it plays";
}
