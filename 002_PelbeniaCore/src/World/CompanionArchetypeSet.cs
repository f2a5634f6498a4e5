/*
 * Holds a template's companion archetype menu and the point-budget rules for them, with
 * case-insensitive lookup by archetype name and a module check.
 */
namespace Pelbenia.Core.World;

public sealed record CompanionArchetypeSet(
    string Template,
    string Tag,
    IReadOnlyList<int> Anchor,
    IReadOnlyList<int> Signatures,
    IReadOnlyList<ArchetypeChoice> Menu,
    IReadOnlyList<string> NotOfferedIn,
    int? Slot = null,
    IReadOnlyList<int>? Withheld = null)
{
    /// <summary>
    /// Returns the first menu entry whose archetype matches ignoring case, or null when none does.
    /// </summary>
    public ArchetypeChoice? Choice(string archetype) =>
        Menu.FirstOrDefault(c => c.Archetype.Equals(archetype, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A null or empty module counts as offered.
    /// </summary>
    public bool OfferedIn(string? module) =>
        module is not { Length: > 0 } m || !NotOfferedIn.Contains(m, StringComparer.OrdinalIgnoreCase);
}

public sealed record ArchetypeBudget(
    int Base,
    int PerLevels,
    int Floor,
    int Cap,
    int CostStep)
{
    /// <summary>
    /// Example: Base 10, PerLevels 4, level 9 gives 10 + 2 = 12; a PerLevels of zero or less adds
    /// nothing.
    /// </summary>
    public int For(int templateLevel) => Base + (PerLevels > 0 ? templateLevel / PerLevels : 0);

    // 1 per point up to the step, 2 per point past it
    public int Cost(int score) => Math.Max(0, Math.Min(score, CostStep) - Floor)
                                + 2 * Math.Max(0, score - CostStep);
}
