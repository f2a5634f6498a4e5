using System.Numerics;
using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Formats.Gff;

namespace Pelbenia.Core.World;

/// <summary>
/// A talent — the `TALENT_TYPE` an NWScript talent carries
/// (<c>TalentSpell</c> / <c>TalentFeat</c> / <c>TalentSkill</c>). `Id` is a
/// spell, feat or skill id; `Item` names the casting item's object id, the
/// invalid sentinel when there is none.
/// </summary>
public sealed record Talent(int Type, int Id,
    uint Item = GameWorld.Invalid, int PropertyIndex = -1)
{
    /// <summary>The `TALENT_TYPE_INVALID` default.</summary>
    public const int Invalid = -1;
    public const int Spell = 0;
    public const int Feat = 1;
    public const int Skill = 2;

    public const int NoClassSlot = 255;
    public const int SpecialAbilitySlot = 254;

    /// <summary>
    /// None has id 0 and NotFound id -1; both are invalid, but they are not equal to each other.
    /// </summary>
    public static readonly Talent None = new(Invalid, 0);
    public static readonly Talent NotFound = new(Invalid, Invalid);

    /// <summary>Every type but `TALENT_TYPE_INVALID` is valid.</summary>
    public bool IsValid => Type != Invalid;

    /// <summary>The class slot the talent was learned in:
    /// <see cref="NoClassSlot"/> when none, <see cref="SpecialAbilitySlot"/>
    /// for the special-abilities list. Not part of equality.</summary>
    public int ClassSlot { get; init; } = NoClassSlot;

    /// <summary>The caster level the spell resolves at; unset, it reads 255 rather than 0. Not part of
    /// equality.</summary>
    public int CasterLevel { get; init; } = 255;

    /// <summary>The talent's saved entry, kept for writing it back. Not part
    /// of equality.</summary>
    public GffStruct? Saved { get; init; }

    /// <summary>
    /// Equality and the hash use the same four fields, so talents stay usable as dictionary keys.
    /// </summary>
    public bool Equals(Talent? other)
        => other is not null && Type == other.Type && Id == other.Id
            && Item == other.Item && PropertyIndex == other.PropertyIndex;

    public override int GetHashCode() => HashCode.Combine(Type, Id, Item, PropertyIndex);
}
