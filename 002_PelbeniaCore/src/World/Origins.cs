using System;
using Pelbenia.Core;

namespace Pelbenia.Core.World;

/// <summary>
/// The outcome of rebuilding a character's archetype. A refusal explains why
/// the rebuild was turned down; otherwise the starting feats are granted.
/// </summary>
public sealed record ArchetypeRebuild(string? Refusal,
    System.Collections.Generic.IReadOnlyList<int> StartingFeats, int Wanted)
{
    /// <summary>
    /// A rebuild counts as done exactly when it carries no refusal reason.
    /// </summary>
    public bool Done => Refusal == null;

    /// <summary>
    /// A refusal carries no feats and a Wanted of zero, so nothing can be granted from it.
    /// </summary>
    internal static ArchetypeRebuild Refused(string why) => new(why, System.Array.Empty<int>(), 0);
}

/// <summary>
/// A request to pick an archetype for a companion's slot, offering the
/// companion's menu of choices.
/// </summary>
public sealed record ArchetypeChoiceRequest(int Slot, CompanionArchetypeSet Companion)
{
    /// <summary>
    /// Reads the companion's menu on every access rather than storing its own.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<ArchetypeChoice> Menu
        => Companion.Menu;
}

public sealed record ArchetypeCard(string Id, string Name, string Description,
    int? Class, System.Collections.Generic.IReadOnlyList<int> Scores,
    System.Collections.Generic.IReadOnlyList<int> Anchor,
    System.Collections.Generic.IReadOnlyList<int> StartingFeats, bool Suggested,
    // MainStat is the card's own stat. SecondStat is an optional second
    // stat, null otherwise.
    Ability MainStat, Ability? SecondStat = null);
