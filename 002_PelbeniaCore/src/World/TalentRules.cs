using Pelbenia.Core.Formats;
using Pelbenia.Core.Formats.TwoDA;

namespace Pelbenia.Core.World;

/// <summary>
/// Picks a talent — a spell, power, item power or feat — for a creature to use, and tells
/// whether the creature has one.
/// </summary>
public static class TalentRules
{
    private const int NoCr = -100;
    private const int AskedRangedFeats = 4481;
    private const int RangedFeats = 4369;
    private const uint NoObject = 0x7F000000;
    private const int SpecialAbilitySlot = 254;

    /// <summary>
    /// The category column of the talent's spells.2da or feat.2da row; 0 when empty or for any
    /// other kind of talent.
    /// </summary>
    public static int Category(GameWorld world, Talent talent) => talent.Type switch
    {
        Talent.Spell => world.Data.Get2DA("spells").GetInt(talent.Id, "category") ?? 0,
        Talent.Feat => world.Data.Get2DA("feat").GetInt(talent.Id, "category") ?? 0,
        _ => 0
    };

    /// <summary>
    /// Whether a category matches the asked one, nibble by nibble over the low 16 bits; an asked
    /// nibble of 15 matches anything.
    /// </summary>
    public static bool CategoryMatches(int asked, int category)
    {
        // Four nibbles cover bits 0-15; higher bits of either value are never compared. Example:
        // asked 0x0F12 matches category 0x0312 but not 0x0313.
        for (int shift = 0; shift < 16; shift += 4)
        {
            int part = asked >> shift & 15;
            if (part != 15 && part != (category >> shift & 15))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Whether the creature has the spell, feat or skill.
    /// </summary>
    public static bool CreatureHasTalent(GameWorld world, CreatureObject creature, Talent talent)
    {
        // A type or id of -1 marks an empty talent; a creature out of action has no talents at
        // all.
        if (talent.Type == -1 || talent.Id == -1 || OutOfAction(world, creature))
        {
            return false;
        }

        switch (talent.Type)
        {
            case Talent.Spell:
                TwoDATable spells = world.Data.Get2DA("spells");
                // The unsigned cast rejects negative ids and ids past the table in one comparison;
                // a creature with no classes has no spell talents.
                if ((uint)talent.Id >= (uint)spells.RowCount || creature.Classes.Count == 0)
                {
                    return false;
                }

                bool knowsPower = ForcePowers.HasSpell(world, creature, talent.Id);
                bool has = false;
                // Only the first class is ever decisive: either it passes and the loop breaks, or
                // every class gets the same checks, so the class id matters only through the Jedi
                // test.
                foreach ((int classId, _) in creature.Classes)
                {
                    if (!knowsPower)
                    {
                        // Without the power known, a Jedi class cannot supply the spell; a
                        // non-Jedi class needs a ready special ability or an item carrying the
                        // spell.
                        if (LevelRules.IsJediClass(world.Data, classId))
                        {
                            continue;
                        }

                        if (!SpecialAbilityRules.HasReady(creature, talent.Id)
                            && ItemSpells.FindItemWithSpell(world, creature, talent.Id) == null)
                        {
                            continue;
                        }
                    }

                    has = true;
                    break;
                }

                if (!has)
                {
                    return false;
                }

                // Even with the spell available, the creature only has it as a talent while bit 8
                // of its AI mask is set.
                return (creature.AiMask & 8) != 0;
            case Talent.Feat:
                return HasFeatWithUses(world, creature, talent.Id);
            case Talent.Skill:
                // Skill ids 0-7 only; the unsigned cast also rejects negatives.
                return (uint)talent.Id < 8u
                    && (CharacterRules.SkillRank(world, creature, (Skill)talent.Id) > 0
                        || UsableUntrained(world, talent.Id));
            default:
                return false;
        }
    }

    /// <summary>Whether the creature is dead or so reduced it cannot act for itself.</summary>
    public static bool OutOfAction(GameWorld world, CreatureObject creature)
    {
        // With both AI mask bits 2 and 4 set, death is ignored; independently, a party member at
        // zero or fewer hit points is out of action.
        return (creature.AiMask & 6) != 6
            && (creature.IsDead || creature.DeathApplied)
            || creature.CurrentHitPoints < 1 && world.IsPartyMember(creature);
    }

    /// <summary>Whether the creature has the feat, for the talent system.</summary>
    private static bool HasFeatWithUses(GameWorld world, CreatureObject creature, int feat)
    {
        return (uint)feat < (uint)world.Data.Get2DA("feat").RowCount && creature.HasFeat(feat);
    }

    private static bool UsableUntrained(GameWorld world, int skill)
        => world.Data.Get2DA("skills").GetInt(skill, "untrained") == 1;

    /// <summary>Picks a talent for the creature in the named category.</summary>
    public static Talent FindTalent(
        GameWorld world, CreatureObject creature, int category, int crMax, int excludeType = -1, int excludeId = -1)
    {
        Talent found = Search(world, creature, category, crMax, excludeType, excludeId);
        // The ranged-feat fallback only runs when the plain search found nothing for that one
        // asked category, and keeps the feat exclusion only when the excluded type was a feat.
        if (found == Talent.NotFound && category == AskedRangedFeats && MeansRangedFeats(world, creature))
        {
            Talent? companion = Feats(world, creature, RangedFeats, crMax != -1, excludeType == 1 ? excludeId : -1);
            if (companion != null)
            {
                return companion;
            }
        }

        return found;
    }

    private static bool MeansRangedFeats(GameWorld world, CreatureObject creature)
    {
        return !world.IsTsl
            && world.Data.Features.RangedCompanionFeats
            && world.IsPartyMember(creature)
            && CombatRules.IsRanged(world, creature);
    }

    private static Talent Search(
        GameWorld world, CreatureObject creature, int category, int crMax, int excludeType, int excludeId)
    {
        // A crMax of -1 means any CR; any other value switches to keeping only the highest-CR
        // candidates, and its value is not otherwise used.
        bool best = crMax != -1;
        bool triedMagic = false;
        bool triedFeats = false;
        while (!triedMagic || !triedFeats)
        {
            // A coin flip decides whether spells, powers and items or feats are tried first; misses go to the
            // other kind.
            int first = world.Random.Next(2);
            // A draw for a kind already tried does nothing and loops again, so the loop always
            // ends once both kinds have been tried.
            if (first == 0 && !triedMagic)
            {
                int excluded = excludeType == 0 ? excludeId : -1;
                Talent? found = SpecialAbilities(world, creature, category, best)
                    ?? JediPowers(world, creature, category, best, excluded)
                    ?? Items(world, creature, category, best);
                if (found != null)
                {
                    return found;
                }

                triedMagic = true;
            }
            else if (first == 1 && !triedFeats)
            {
                int excluded = excludeType == 1 ? excludeId : -1;
                // Excluding type 1 with no id marks magic as tried, so only feats are searched
                // when feats come up first; magic can still run if it is drawn before feats.
                if (excludeType == 1 && excludeId == -1)
                {
                    triedMagic = true;
                }

                Talent? found = Feats(world, creature, category, best, excluded);
                if (found != null)
                {
                    return found;
                }

                triedFeats = true;
            }
        }

        return Talent.NotFound;
    }

    /// <summary>Picks one candidate at random, or none when there are none.</summary>
    private static T? Pick<T>(GameWorld world, List<T> candidates) where T : class
        => candidates.Count == 0 ? null : candidates[world.Random.Next(candidates.Count)];

    /// <summary>When looking for the best, only candidates matching the largest CR found are kept.</summary>
    private static void Join<T>(List<T> candidates, T candidate, bool best, int cr, ref int bestCr)
    {
        // Example with best set: CRs 3, 5, 5, 2 leave the two 5s; without best every candidate is
        // kept.
        if (best)
        {
            if (cr < bestCr)
            {
                return;
            }

            if (cr > bestCr)
            {
                candidates.Clear();
                bestCr = cr;
            }
        }

        candidates.Add(candidate);
    }

    private static bool InArea(GameWorld world, CreatureObject creature)
    {
        GameObject? area = world.Get(creature.AreaId);
        return area != null && area.Kind == ObjectKind.Area;
    }

    /// <summary>Whether the row is in spells.2da.</summary>
    private static bool SpellExists(GameWorld world, int spell)
        => (uint)spell < (uint)world.Data.Get2DA("spells").RowCount;

    private static bool Excluded(GameWorld world, int spell)
        => world.Data.Get2DA("spells").GetInt(spell, "exclusion") is not null and not 0;

    /// <summary>
    /// The row's "maxcr", or 0 when empty.
    /// </summary>
    private static int SpellCr(GameWorld world, int spell)
        => world.Data.Get2DA("spells").GetInt(spell, "maxcr") ?? 0;

    private static bool SpellCategoryMatches(GameWorld world, int asked, int spell)
    {
        int category = world.Data.Get2DA("spells").GetInt(spell, "category") ?? 0;
        return CategoryMatches(asked, category);
    }

    /// <summary>
    /// Picks a searchable special ability the creature has, as a spell talent cast at the
    /// entry's caster level. The category filter applies only while the creature is in an area.
    /// </summary>
    private static Talent? SpecialAbilities(GameWorld world, CreatureObject creature, int category, bool best)
    {
        if (creature.SpecialAbilities.Count == 0)
        {
            return null;
        }

        var candidates = new List<SpecialAbility>();
        // NoCr sits below any real CR, so the first candidate always sets the bar.
        int bestCr = NoCr;
        bool filter = InArea(world, creature);
        foreach (SpecialAbility ability in creature.SpecialAbilities)
        {
            int spell = ability.Spell;
            if (ability.Searchable && spell != -1 && SpellExists(world, spell)
                && CreatureHasTalent(world, creature, new Talent(Talent.Spell, spell, NoObject, -1)))
            {
                // Outside an area the asked category is ignored entirely.
                if (!filter || SpellCategoryMatches(world, category, spell))
                {
                    if (!Excluded(world, spell))
                    {
                        Join(candidates, ability, best, SpellCr(world, spell), ref bestCr);
                    }
                }
            }
        }

        SpecialAbility? found = Pick(world, candidates);
        if (found == null)
        {
            return null;
        }

        // Slot 254 marks the talent as cast from the special-ability list rather than a class,
        // carrying the entry's own caster level.
        return new Talent(Talent.Spell, found.Spell, NoObject, -1)
        {
            ClassSlot = SpecialAbilitySlot,
            CasterLevel = found.CasterLevel,
        };
    }

    /// <summary>
    /// Picks a known Jedi power the creature can afford, from the first Jedi class that has one.
    /// </summary>
    private static Talent? JediPowers(GameWorld world, CreatureObject creature, int category, bool best, int excluded)
    {
        if (creature.KnownPowers.Count == 0)
        {
            return null;
        }

        bool filter = InArea(world, creature);
        bool partyMember = world.IsPartyMember(creature);
        // Classes are tried in order and the first Jedi class with any candidate wins; later
        // classes are not pooled in, and best CR is compared within one class only.
        for (int slot = 0; slot < creature.Classes.Count; slot++)
        {
            int classId = creature.Classes[slot].Class;
            if (!LevelRules.IsJediClass(world.Data, classId) || !creature.KnownPowers.TryGetValue(classId, out List<int>? powers))
            {
                continue;
            }

            var candidates = new List<int>();
            int bestCr = NoCr;
            foreach (int power in powers)
            {
                // The cost is worked out with the party-member flag, and a power the creature
                // cannot afford is skipped before any category check.
                if (!SpellExists(world, power) || Forms.Dormant(world.Data, power) || !ForcePowers.HasSpellAffords(world, creature, ForcePowers.ForceCost(world, creature, power, partyMember))
                    || power == excluded || !CreatureHasTalent(world, creature, new Talent(Talent.Spell, power, NoObject, -1)))
                {
                    continue;
                }

                if (filter && !SpellCategoryMatches(world, category, power))
                {
                    continue;
                }

                Join(candidates, power, best, SpellCr(world, power), ref bestCr);
            }

            if (candidates.Count > 0)
            {
                return new Talent(Talent.Spell, candidates[world.Random.Next(candidates.Count)], NoObject, -1)
                {
                    ClassSlot = slot,
                };
            }
        }

        return null;
    }

    /// <summary>
    /// Picks a usable cast-spell power from an equipped item, or from a carried item that no
    /// slot can hold.
    /// </summary>
    private static Talent? Items(GameWorld world, CreatureObject creature, int category, bool best)
    {
        var candidates = new List<ItemCandidate>();
        int bestCr = NoCr;
        bool filter = InArea(world, creature);
        // Equipment slots 0-17 are scanned; an empty or destroyed slot is skipped.
        for (int slot = 0; slot < ItemSpells.EquipmentSlots; slot++)
        {
            ItemObject? item = creature.Equipment.GetValueOrDefault(slot);
            if (item == null || item.Destroyed)
            {
                continue;
            }

            for (int p = 0; p < item.Properties.Count; p++)
            {
                ItemProperty property = item.Properties[p];
                int spell = property.Subtype;
                // Property 10 is a cast-spell power; equipped items need it usable, installed, a
                // valid spell and the creature to have the spell as a talent.
                if (property.Property != ItemPropertyRows.CastSpell || !property.Useable || !item.IsInstalled(property)
                    || !SpellExists(world, spell) || !CreatureHasTalent(world, creature, new Talent(Talent.Spell, spell, NoObject, -1)))
                {
                    continue;
                }

                if (filter && !SpellCategoryMatches(world, category, spell))
                {
                    continue;
                }

                // An item's power whose spell is excluded from the rotation.
                if (Excluded(world, spell))
                {
                    continue;
                }

                Join(candidates, new ItemCandidate(item, p, spell), best, SpellCr(world, spell), ref bestCr);
            }
        }

        // Carried items are only considered when no slot can hold them, so equippable items count
        // only while equipped.
        foreach (ItemObject item in world.RepositoryOf(creature))
        {
            if (item.Destroyed || !HasCastSpell(item) || ItemRules.AllowedSlots(world, item).Any())
            {
                continue;
            }

            for (int p = 0; p < item.Properties.Count; p++)
            {
                ItemProperty property = item.Properties[p];
                int spell = property.Subtype;
                // Unlike the equipped pass, a carried power passes while it has charges even when
                // not usable, and its category is checked even outside an area; the talent and
                // exclusion checks are not applied here.
                if (property.Property != ItemPropertyRows.CastSpell || (!property.Useable && item.Charges <= 0)
                    || !item.IsInstalled(property) || !SpellExists(world, spell) || !SpellCategoryMatches(world, category, spell))
                {
                    continue;
                }

                Join(candidates, new ItemCandidate(item, p, spell), best, SpellCr(world, spell), ref bestCr);
            }
        }

        ItemCandidate? found = Pick(world, candidates);
        if (found == null)
        {
            return null;
        }

        // The talent names the item and the power.
        return new Talent(Talent.Spell, found.Spell, found.Item.Id, found.Property);
    }

    /// <summary>Whether the item has a cast-spell power, installed or not.</summary>
    private static bool HasCastSpell(ItemObject item)
    {
        foreach (ItemProperty property in item.Properties)
        {
            if (property.Property == ItemPropertyRows.CastSpell)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Picks a feat of the creature in the named category that is not excluded, keeping only
    /// those with the largest "maxcr" when looking for the best.
    /// </summary>
    private static Talent? Feats(GameWorld world, CreatureObject creature, int category, bool best, int excluded)
    {
        if (creature.Feats.Count == 0 || OutOfAction(world, creature))
        {
            return null;
        }

        TwoDATable feats = world.Data.Get2DA("feat");
        var candidates = new List<Talent>();
        int bestCr = NoCr;
        foreach (int feat in creature.Feats)
        {
            // The category is always checked here, whether or not the creature is in an area.
            if ((uint)feat >= (uint)feats.RowCount || !CategoryMatches(category, feats.GetInt(feat, "category") ?? 0)
                || feats.GetInt(feat, "exclusion") is not null and not 0 || feat == excluded || !HasFeatWithUses(world, creature, feat))
            {
                continue;
            }

            Join(candidates, new Talent(Talent.Feat, feat, NoObject, -1), best, feats.GetInt(feat, "maxcr") ?? 0, ref bestCr);
        }

        return Pick(world, candidates);
    }

    /// <summary>A usable item power and the spell it names.</summary>
    private sealed record ItemCandidate(ItemObject Item, int Property, int Spell);
}
