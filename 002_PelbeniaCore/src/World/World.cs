/*
 * Immutable records that carry archetype and companion edit data, with value equality and no
 * behaviour of their own.
 */
using System.Collections.Generic;

namespace Pelbenia.Core.World;

/// <summary>
/// Jedi is nullable, so a feat has a third, unset state besides true and false.
/// </summary>
public sealed record ArchetypeFeatName(string Feat, bool? Jedi, bool ClassList);

public sealed record ArchetypeMenuEntry(string Archetype, IReadOnlyList<int> Scores, string Class);

/// <summary>
/// HasSecondStat and SecondStat default to false and null, so callers may omit both.
/// </summary>
public sealed record ArchetypeEdit(
    string Id, string Name, bool HasDescription, string DescriptionText, int? DescriptionStrRef, string MainStat,
    bool HasJedi, string Jedi, IReadOnlyList<string> Skills, IReadOnlyList<ArchetypeFeatName> Feats,
    IReadOnlyList<string> LightPowers, IReadOnlyList<string> DarkPowers, bool HasSecondStat = false, string? SecondStat = null);

/// <summary>
/// Only the last three parameters are optional, each defaulting to null.
/// </summary>
public sealed record CompanionEdit(
    string Template,
    IReadOnlyList<(Ability Stat, int Value)> Anchor,
    IReadOnlyList<string> Signatures,
    IReadOnlyList<ArchetypeMenuEntry> Menu,
    IReadOnlyList<ArchetypeMenuEntry> AddToMenu,
    IReadOnlyList<string> RemoveFromMenu,
    IReadOnlyList<string>? NotOfferedIn = null,
    int? Slot = null,
    IReadOnlyList<string>? Withheld = null);
