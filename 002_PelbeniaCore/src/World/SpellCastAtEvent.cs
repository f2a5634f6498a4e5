using Pelbenia.Core.Formats.Gff;

namespace Pelbenia.Core.World;

/// <summary>The payload of an EVENT_SPELL_CAST_AT — carried by a
/// `NwType.Event` value: the caster, the spell, and whether it was
/// harmful.</summary>
public sealed record SpellCastAtEvent(uint Caster, int Spell, bool Harmful)
{
    /// <summary>A saved structure carried with the event; equality ignores
    /// it.</summary>
    public GffStruct? Saved { get; init; }

    /// <summary>
    /// Saved is left out of equality and of the hash, so two events with the same caster, spell and
    /// harm flag match whatever they carry.
    /// </summary>
    public bool Equals(SpellCastAtEvent? other)
        => other is not null && Caster == other.Caster && Spell == other.Spell && Harmful == other.Harmful;

    public override int GetHashCode() => HashCode.Combine(Caster, Spell, Harmful);
}
