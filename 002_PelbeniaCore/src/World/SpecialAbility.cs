using Pelbenia.Core.Formats.Gff;

namespace Pelbenia.Core.World;

/// <summary>
/// One entry of a creature's special-ability list: a cast ability the creature can use a limited
/// number of times per encounter, rather than from a spell slot.
/// </summary>
public sealed record SpecialAbility(int Spell, int Flags, int CasterLevel)
{
    /// <summary>Reads one entry of a "SpecialAbs" list.</summary>
    public static SpecialAbility Read(GffStruct entry) => new(
        entry.GetInt("Spell", 0),
        entry.GetInt("SpellFlags", 0),
        entry.GetInt("SpellCasterLevel", 0));

    /// <summary>Writes the entry back as a struct.</summary>
    public GffStruct Write(uint structType) => new GffStruct(structType)
        .Set("Spell", GffFieldType.Word, (ushort)Spell)
        .Set("SpellFlags", GffFieldType.Byte, (byte)Flags)
        .Set("SpellCasterLevel", GffFieldType.Byte, (byte)CasterLevel);

    /// <summary>Whether the entry takes part in the talent search: any flag is set.</summary>
    public bool Searchable => Flags != 0;

    /// <summary>Whether the entry still has a use left in the current encounter.</summary>
    public bool Ready => Flags == 1;
}

/// <summary>Whether a ready special ability exists, and what caster level it is cast at.</summary>
public static class SpecialAbilityRules
{
    /// <summary>Whether the creature carries a ready entry for a spell.</summary>
    /// <remarks>
    /// The entry's caster level does not factor in here.
    /// </remarks>
    public static bool HasReady(CreatureObject creature, int spell)
    {
        // Only an entry whose flags are exactly 1 counts; a searchable entry with other flag
        // values does not make the spell ready.
        foreach (SpecialAbility ability in creature.SpecialAbilities)
        {
            if (ability.Spell == spell && ability.Ready)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>The caster level a spell is cast at from a special ability, or 255 when none has one.</summary>
    public static int CasterLevel(CreatureObject creature, int spell)
    {
        // The first entry for the spell with a use left wins, so spent duplicates at other
        // caster levels are skipped.
        foreach (SpecialAbility ability in creature.SpecialAbilities)
        {
            if (ability.Spell == spell && ability.Ready)
            {
                return ability.CasterLevel;
            }
        }

        // 255 is the value returned when no entry names the spell; callers cannot tell it from a
        // stored level of 255.
        return 255;
    }

    /// <summary>Spends one use of an entry matching the named spell and caster level.</summary>
    /// <returns>Whether an entry with uses yet to spend was found.</returns>
    public static bool MarkUsed(CreatureObject creature, int spell, int casterLevel)
    {
        List<SpecialAbility> abilities = creature.SpecialAbilities;
        for (int i = 0; i < abilities.Count; i++)
        {
            // Both spell and caster level must match, so two entries for one spell at different
            // levels are spent separately; an entry with any non-zero flags counts as unspent.
            if (abilities[i].Spell == spell && abilities[i].CasterLevel == casterLevel
                && abilities[i].Flags != 0)
            {
                // Records are immutable, so the list slot is replaced with a copy whose flags are
                // cleared, which makes the entry neither ready nor searchable.
                abilities[i] = abilities[i] with { Flags = 0 };
                return true;
            }
        }

        return false;
    }
}
