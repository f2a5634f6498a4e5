/*
 * An immutable record that bundles one fix's identity, save level, edits and many optional content
 * lists. The lists default to empty, so consumers can iterate them without null checks. IsFor and
 * ConditionsHold decide whether the fix applies to a given game and set of enabled submods.
 */
using Pelbenia.Core.Game;
using Pelbenia.Core.World;

namespace Pelbenia.Core.Mods;

public sealed record ModFix(
    string Id,
    string Title,
    string Description,
    ModSaveLevel SaveLevel,
    IReadOnlyList<ModEdit> Edits)
{
    public IReadOnlyList<ModHook> Hooks { get; init; } = [];

    public IReadOnlyList<ModRuleHook> RuleHooks { get; init; } = [];

    public IReadOnlyList<ModFeatCredential> FeatCredentials { get; init; } = [];

    public IReadOnlyList<ModTargetFeat> TargetFeats { get; init; } = [];

    public IReadOnlyList<ModFeatUse> FeatUses { get; init; } = [];

    public IReadOnlyList<ModActionEntry> ActionEntries { get; init; } = [];

    public IReadOnlyList<ModFeatGroup> FeatGroups { get; init; } = [];

    public int? LevelCap { get; init; }

    public ArchetypeDataEdit? CompanionArchetypes { get; init; }

    public IReadOnlyList<ModDrop> Drops { get; init; } = [];

    public IReadOnlyList<ModCode> Codes { get; init; } = [];

    public IReadOnlyList<ModTableEdit> Rows { get; init; } = [];

    public IReadOnlyList<ModCopy> Copies { get; init; } = [];

    public IReadOnlyList<ModClipKeys> ClipKeys { get; init; } = [];

    public IReadOnlyList<ModClipsFrom> ClipsFrom { get; init; } = [];

    public IReadOnlyList<uint> TslStrings { get; init; } = [];

    public IReadOnlyList<ModTextEdit> TslStringEdits { get; init; } = [];

    public IReadOnlyList<GameKind> Games { get; init; } = [];

    public string? Submod { get; init; }

    public IReadOnlyList<string> IfSubmods { get; init; } = [];

    public IReadOnlyList<string> UnlessSubmods { get; init; } = [];

    /// <summary>
    /// True only when every IfSubmods name is in on and no UnlessSubmods name is, compared
    /// case-sensitively; empty lists impose nothing. Example: If [a] and Unless [b] give true for
    /// on {a}, and false for on {a, b}.
    /// </summary>
    public bool ConditionsHold(IReadOnlyCollection<string> on)
        => IfSubmods.All(s => on.Contains(s, StringComparer.Ordinal))
           && !UnlessSubmods.Any(s => on.Contains(s, StringComparer.Ordinal));

    /// <summary>
    /// An empty Games list means the fix applies to every game.
    /// </summary>
    public bool IsFor(GameKind game) => Games.Count == 0 || Games.Contains(game);
}
