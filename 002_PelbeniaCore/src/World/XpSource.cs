using Pelbenia.Core.Scripting;

namespace Pelbenia.Core.World;

/// <summary>One decision in the ledger — what the reference read from its table or a
/// .lua file (ground/xp.md:52–66).</summary>
public sealed record XpSource(
    string Tag,
    string Caption,
    int InitialDefault,
    IReadOnlyList<int> Base,
    IReadOnlyList<(double Cents, string Label)> Adjustments);

/// <summary>The enum of promotable XP decisions — a rawfiles-extras set whose tags join
/// the closed world (ground/xp.md:57).</summary>
public static class XpSources
{
    /// <summary>
    /// The extras flag lets the rawfiles add their own XP sources to this enum.
    /// </summary>
    public static readonly HookEnum Enum = HookEnum.Of<XpSource>("xp-sources", "XP sources", extras: true);
}
