/*
 * Derives a creature's skill ranks, defense with its breakdown, saving throws, class table values,
 * dueling bonus and character creation defaults from its scores, feats, equipment, active effects
 * and the game's 2DA tables. Defense is built in three layers: EngineDefenseBreakdown, then
 * DefenseBreakdown adds the ModRuleTerms defense term, then SheetDefenseBreakdown adds Battle
 * Precognition. A skill rank combines the trained rank, SkillEffectBonus and the KeyAbility
 * modifier before ModRuleTerms. Many rules branch on IsTsl. The only state the class writes is the
 * per-world key ability cache.
 */
using Pelbenia.Core.Formats;
using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Game;

namespace Pelbenia.Core.World;

/// <summary>Pure rules evaluator for creatures.</summary>
public static class CharacterRules
{
    /// <summary>The number of skills shown on the character sheet.</summary>
    public const int SkillCount = 8;
    /// <summary>Prevents stacked skill effects from exceeding a +30 total.</summary>
    public const int MaxSkillEffect = 30;
    /// <summary>
    /// Most distinct effect sources tracked per side in SkillEffectBonus; once full, effects from
    /// new sources are dropped, though existing sources can still raise their best value.
    /// </summary>
    private const int MaxSkillEffectSources = 36;
    public const int SpellBattlePrecognition = 179;
    /// <summary>
    /// Caps only the upward side of the net group 0 armor class effects, so a net +13 counts as +10
    /// while a net -13 stays -13.
    /// </summary>
    public const int DodgeCap = 10;
    /// <summary>Last class level the class tables are read for; deeper levels contribute nothing.</summary>
    public const int ClassTableMaxLevel = 60;
    /// <summary>
    /// Dueling feat ids; DuelingTier checks them from master down, so only the highest held tier
    /// counts.
    /// </summary>
    public const int FeatDueling = 113;
    public const int FeatAdvancedDueling = 114;
    public const int FeatMasterDueling = 115;
    public enum Save { Fortitude, Reflex, Will }

    /// <summary>floor((score - 10) / 2): -5 at zero.</summary>
    public static int Modifier(int score) => (int)Math.Floor((score - 10) / 2.0);
    /// <summary>
    /// Applies the same rule to the creature's effective score. Flooring rather than truncating
    /// matters below 10: a score of 9 gives -1, where integer division would give 0.
    /// </summary>
    public static int Modifier(CreatureObject creature, Ability ability) => Modifier(creature.EffectiveAbility(ability));

    /// <summary>
    /// Returns 0 for a skill with no rank that the skills table does not mark as usable untrained,
    /// skipping every other term including ModRuleTerms.
    /// </summary>
    public static int SkillRank(GameWorld world, CreatureObject creature, Skill skill, CreatureObject? versus = null)
    {
        int value = creature.Skills[(int)skill];
        // Applies only to Stealth on a creature with known powers when TslRules.Powers allows
        // powers for this data; the same flag later gates the power bonus.
        bool stealthyPage = skill == Skill.Stealth && creature.KnownPowers.Count > 0 && TslRules.Powers(world.Data);
        // Knowing power 156 lifts a zero Stealth rank to 1, so it passes the untrained check
        // below.
        if (stealthyPage && value == 0 && CombatRules.KnowsPower(creature, 156)) value = 1;
        if (value == 0 && world.Data.Get2DA("skills").GetInt((int)skill, "untrained") != 1)
        {
            return 0;
        }

        value += SkillEffectBonus(world, creature, skill, versus);

        Ability ability = KeyAbility(world, skill);
        int keyModifier = Modifier(creature, ability);
        // When debilitated, a Dexterity keyed skill keeps a penalty but loses any positive
        // modifier.
        if (ability == Ability.Dexterity && IsDebilitated(world, creature))
        {
            keyModifier = Math.Min(keyModifier, 0);
        }

        value += keyModifier;
        if (ability is Ability.Strength or Ability.Dexterity && creature.Blind)
        {
            value -= 4;
        }

        (int Half, int Standard, int Epic) = skill switch
        {
            Skill.ComputerUse or Skill.Repair or Skill.Security => (12, 119, 120),
            Skill.Demolitions or Skill.Stealth => (7, 117, 118),
            _ => (10, 121, 122),
        };
        value += creature.HasFeat(Epic) ? 3 : creature.HasFeat(Standard) ? 2 : creature.HasFeat(Half) ? 1 : 0;
        if (stealthyPage)
        {
            // Power 158 takes precedence over 157, giving +8 rather than +4.
            value += CombatRules.KnowsPower(creature, 158) ? 8
                : CombatRules.KnowsPower(creature, 157) ? 4 : 0;
        }

        // Clamped before the mod term sees it, then clamped again, so the result is always within
        // -127..127. Example: rank 4, effects +2, Dex 14 (+2) and the standard feat (+2) give 10
        // before the mod term.
        value = Math.Clamp(value, -127, 127);
        return Math.Clamp(value + ModRuleTerms.Skill(world, creature, skill, versus, value), -127, 127);
    }

    public static int SkillEffectBonus(GameWorld world, CreatureObject creature, Skill skill,
        CreatureObject? versus = null)
    {
        bool authored = false;
        // Skips all filtering when the creature carries no skill increase or decrease effects.
        foreach (Effect e in creature.Effects) if (e.Type is EffectTypes.SkillIncrease or EffectTypes.SkillDecrease) { authored = true; break; }
        if (!authored) return 0;

        // An effect whose race field equals NumRaces applies to any race; with no opponent only
        // those effects match.
        int anyRace = world.NumRaces;
        int race = versus?.Race ?? anyRace;
        // With no opponent the group is -1, so any effect restricted to an alignment group never
        // matches.
        int group = versus == null ? -1 : AlignmentRules.AlignmentGroup(versus);

        int Side(int type)
        {
            // A tiny linear dedup set: faster than a Dictionary for a handful of effects, and
            // no allocation.
            Span<long> creators = stackalloc long[MaxSkillEffectSources];
            Span<int> bests = stackalloc int[MaxSkillEffectSources];
            int count = 0;
            foreach (Effect e in creature.Effects)
            {
                if (e.Type != type) continue;
                // A skill field of 255 applies the effect to every skill.
                if (e.Ints[0] != (int)skill && e.Ints[0] != 255) continue;
                if (e.Ints[2] != anyRace && e.Ints[2] != race) continue;
                if (e.Ints[4] != 0 && e.Ints[4] != group) continue;
                // Effects from the same item share a key, as do effects of the same spell; spell
                // keys sit at 1 << 40 plus the spell id. Effects with neither get long.MinValue
                // and are never merged.
                long key = world.Get<ItemObject>(e.Creator) != null ? e.Creator
                   : e.SpellId == -1 ? long.MinValue : ((1L << 40) + e.SpellId);
                int slot = -1;
                if (key != long.MinValue)
                {
                    for (int i = 0; i < count; i++) if (creators[i] == key) { slot = i; break; }
                }
                if (slot >= 0)
                {
                    // Same source: only its largest amount counts. Example: an item granting +3
                    // and +5 contributes 5; another spell adding +4 makes the side 9.
                    bests[slot] = Math.Max(bests[slot], e.Ints[1]);
                    continue;
                }
                if (count < MaxSkillEffectSources)
                {
                    creators[count] = key;
                    bests[count++] = e.Ints[1];
                }
            }
            int total = 0;
            for (int i = 0; i < count; i++) total += bests[i];
            // Each side is capped separately at MaxSkillEffect before the decrease side is
            // subtracted.
            return Math.Min(total, MaxSkillEffect);
        }
        return Side(EffectTypes.SkillIncrease) - Side(EffectTypes.SkillDecrease);
    }

    /// <summary>
    /// Stealth also counts as available when GameWorld.HasTslCloak holds for the creature, even
    /// with no rank.
    /// </summary>
    public static bool HasSkill(GameWorld world, CreatureObject creature, Skill skill) =>
        creature.Skills[(int)skill] > 0
        || world.Data.Get2DA("skills").GetInt((int)skill, "untrained") == 1
        || skill == Skill.Stealth && GameWorld.HasTslCloak(world, creature);

    private static Ability KeyAbility(GameWorld world, Skill skill)
    {
        // The key ability is read from the skills table once per skill and kept on the world, so
        // later table changes for that skill are not seen.
        Ability? cached = world.SkillKeyAbilities[(int)skill];
        if (cached is Ability remembered) return remembered;
        string? key = world.Data.Get2DA("skills").GetString((int)skill, "keyability")?.ToUpperInvariant();
        Ability parsed = key switch
        {
            "STR" => Ability.Strength,
            "DEX" => Ability.Dexterity,
            "CON" => Ability.Constitution,
            "INT" => Ability.Intelligence,
            "CHA" => Ability.Charisma,
            _ => Ability.Wisdom,
        };
        world.SkillKeyAbilities[(int)skill] = parsed;
        return parsed;
    }

    /// <summary>
    /// Lazy: the tables are read only when the sequence is enumerated. Yields every feat row whose
    /// column named by the class feat table plus _granted holds a level from 1 to the given level.
    /// </summary>
    public static IEnumerable<int> GrantedFeats(GameWorld world, int classId, int level)
    {
        TwoDATable feats = world.Data.Get2DA("feat");
        string table = world.Data.Get2DA("classes").GetString(classId, "featstable")?.ToLowerInvariant() ?? "";
        if (table.Length == 0) yield break;
        for (int row = 0; row < feats.RowCount; row++)
        {
            int granted = feats.GetInt(row, $"{table}_granted") ?? 0;
            if (granted >= 1 && granted <= level) yield return row;
        }
    }

    /// <summary>
    /// Spends the level 1 skill points from the class skillpointbase (0 if missing) and the
    /// Intelligence score through CharacterCreation, returning SkillCount ranks.
    /// </summary>
    public static int[] RecommendedSkills(GameWorld world, int classId, int intelligence)
    {
        var skills = new int[SkillCount];
        int remaining = CharacterCreation.SkillPoints(world.Data,
            world.Data.Get2DA("classes").GetInt(classId, "skillpointbase") ?? 0, intelligence, 1);
        CharacterCreation.SpendRecommendedSkills(world.Data, classId, skills, remaining, 1);
        return skills;
    }

    public static int Defense(GameWorld world, CreatureObject creature)
    {
        return DefenseBreakdown(world, creature).Total;
    }

    public static DefenseParts DefenseBreakdown(GameWorld world, CreatureObject creature, CreatureObject? attacker = null)
    {
        // The mod term is given the engine total and the optional attacker; it is stored only when
        // nonzero.
        DefenseParts parts = EngineDefenseBreakdown(world, creature);
        int mods = ModRuleTerms.Defense(world, creature, parts.Total, attacker);
        return mods == 0 ? parts : parts with { Mods = mods };
    }

    public static int SheetDefense(GameWorld world, CreatureObject creature)
    {
        return SheetDefenseBreakdown(world, creature).Total;
    }

    /// <summary>
    /// Sheet defense is the engine defense plus Battle Precognition, which is folded into
    /// FeatsAndEffects.
    /// </summary>
    public static DefenseParts SheetDefenseBreakdown(GameWorld world, CreatureObject creature, CreatureObject? attacker = null)
    {
        DefenseParts parts = DefenseBreakdown(world, creature, attacker);
        int precognition = BattlePrecognitionBonus(world, creature);
        return precognition == 0 ? parts : parts with { FeatsAndEffects = parts.FeatsAndEffects + precognition };
    }

    public static int BattlePrecognitionBonus(GameWorld world, CreatureObject creature)
    {
        // The bonus needs TSL rules and the power, and is lost by wearing body armor with a
        // nonzero base armor class; armor with base 0 still allows it.
        if (!world.IsTsl || !CombatRules.KnowsPower(creature, SpellBattlePrecognition)
            || creature.Equipment.TryGetValue(InventorySlots.Body, out ItemObject? armor)
                && (armor.BaseInt(world.Data, "baseac") ?? 0) != 0)
        {
            return 0;
        }

        int bonus = Modifier(creature, Ability.Wisdom);
        // Only a positive Wisdom modifier is granted; a negative one gives 0, never a penalty.
        return bonus > 0 ? bonus : 0;
    }

    private static DefenseParts EngineDefenseBreakdown(GameWorld world, CreatureObject creature)
    {
        int dexterity = DexterityModifier(world, creature, armorCap: true);
        int armor = creature.Equipment.TryGetValue(InventorySlots.Body, out ItemObject? item)
            ? item.BaseInt(world.Data, "baseac") ?? 0 : 0;
        (int natural, int featsAndEffects, int classArmor, int dodge, int shieldTotal) = EffectArmorClassBuckets(world, creature);
        int classTable = ClassArmorBonus(world.Data, creature) + Autobalance.ArmorTerm(world.Data, creature);
        return new DefenseParts(Armor: armor + featsAndEffects, Dexterity: dexterity, Class: classTable,
            Natural: creature.NaturalArmor + natural, FeatsAndEffects: shieldTotal + dodge,
            Dueling: DuelingBonus(world, creature),
            Debilitated: IsDebilitated(world, creature) ? -4 : 0, Shield: classArmor);
    }

    public static int DexterityModifier(GameWorld world, CreatureObject creature, bool armorCap)
    {
        int dexterity = Modifier(creature, Ability.Dexterity);
        bool tsl = world.IsTsl;
        if (IsDebilitated(world, creature))
        {
            dexterity = Math.Min(dexterity, 0);
            // Under TSL a debilitated creature returns here, so no armor cap is applied.
            if (tsl) return dexterity;
        }
        if (armorCap && creature.Equipment.TryGetValue(InventorySlots.Body, out ItemObject? item))
        {
            TwoDATable baseItems = world.Data.Get2DA("baseitems");
            if (baseItems.GetInt(item.BaseItem, "modeltype") == 1 && (baseItems.GetInt(item.BaseItem, "baseac") ?? 0) > 0
                && baseItems.GetInt(item.BaseItem, "dexbonus") is int itemCap)
            {
                // Under TSL the item's DexBonusMax raises the table cap, and a negative combined
                // cap is ignored. Example: Dex modifier +4 with a table cap of 2 gives 2.
                int cap = itemCap + (tsl ? item.DexBonusMax : 0);
                if (!tsl || cap >= 0) dexterity = Math.Min(dexterity, cap);
            }
        }
        return dexterity;
    }

    public static int EffectArmorClass(GameWorld world, CreatureObject creature)
    {
        var (natural, featOrEffect, shieldBase, featOrEffect2, dodge) = EffectArmorClassBuckets(world, creature);
        return natural + featOrEffect + shieldBase + featOrEffect2 + dodge;
    }

    /// <summary>
    /// Only armor class effects whose race field is NumRaces and whose fourth and fifth fields are
    /// 0 count. For groups 1..4 the largest increase minus the largest decrease fills the first
    /// four slots; the fifth holds the summed group 0 net, capped at DodgeCap.
    /// </summary>
    public static (int Natural, int FeatsAndEffects, int ShieldBase, int FeatsAndEffects2, int Dodge) EffectArmorClassBuckets(GameWorld world, CreatureObject creature)
    {
        List<Effect> effects = creature.Effects;
        if (effects.Count == 0) return default;
        int race = -1, dodgeBonus = 0;
        Span<int> shieldBase = stackalloc int[5], plainNatural = stackalloc int[5];
        shieldBase.Clear(); plainNatural.Clear();
        for (int i = 0; i < effects.Count; i++)
        {
            Effect effect = effects[i];
            if (effect.Type is not (EffectTypes.ACIncrease or EffectTypes.ACDecrease)) continue;
            if (race < 0) race = world.NumRaces;
            if (effect.Ints[2] != race || effect.Ints[3] != 0 || effect.Ints[4] != 0) continue;
            int group = effect.Ints[0], amount = effect.Ints[1];
            bool untyped = effect.Type == EffectTypes.ACIncrease;
            // Group 0 effects stack, unlike groups 1..4. Example: +6 and +7 minus 2 gives 11,
            // capped to 10.
            if (group == 0) dodgeBonus += untyped ? amount : -amount;
            else if (group is >= 1 and <= 4) { Span<int> s = untyped ? shieldBase : plainNatural; s[group] = Math.Max(s[group], amount); }
        }
        int FeatsAndEffects = shieldBase[1] - plainNatural[1];
        int ShieldBase = shieldBase[2] - plainNatural[2];
        int FeatsAndEffects2 = shieldBase[3] - plainNatural[3];
        int Dodge = shieldBase[4] - plainNatural[4];
        int effectDodgeBonus = Math.Min(dodgeBonus, DodgeCap);
        return (FeatsAndEffects, ShieldBase, FeatsAndEffects2, Dodge, effectDodgeBonus);
    }

    public static int ClassArmorBonus(GameData data, CreatureObject creature)
    {
        int value = 0;
        foreach ((int classId, int classLevel) in creature.Classes)
            value += ClassAc(data, classId, classLevel);
        return value;
    }

    /// <summary>
    /// Levels above 60, or below the minimum level (1 for TSL, 0 otherwise), give 0. The acbonus
    /// row is the class level itself, while the attack and save tables use level - 1.
    /// </summary>
    public static int ClassAc(GameData data, int classId, int classLevel)
    {
        if (classLevel > ClassTableMaxLevel || classLevel < (data.IsTsl ? 1 : 0))
            return 0;

        string column = data.Get2DA("classes").GetString(classId, "armorclasscolumn");
        // A blank or "****" column name means the class has no armor class progression.
        return column is { Length: > 0 } && column != "****"
            ? data.Get2DA("acbonus").GetInt(classLevel, column) ?? 0 : 0;
    }

    /// <summary>Base attack bonus for a class level, read from the class's attack bonus table
    /// at row level - 1; levels outside 1..60 and classes without a table contribute nothing.</summary>
    public static int ClassBab(GameData data, int classId, int classLevel)
    {
        if (classLevel <= 0 || classLevel > ClassTableMaxLevel) return 0;
        string table = data.Get2DA("classes").GetString(classId, "attackbonustable");
        return table is { Length: > 0 } ? data.Get2DA(table.ToLowerInvariant()).GetInt(classLevel - 1, "bab") ?? 0 : 0;
    }

    public static int ClassSave(GameData data, int classId, int classLevel, Save save)
    {
        string column = save switch
        {
            Save.Fortitude => "fortsave",
            Save.Reflex => "refsave",
            _ => "willsave"
        };
        string table = data.Get2DA("classes").GetString(classId, "savingthrowtable");
        // Saves read row level - 1 of the class table, so level 1 is row 0; missing cells count as
        // 0.
        return table is { Length: > 0 } && classLevel > 0 && classLevel <= ClassTableMaxLevel
            ? data.Get2DA(table).GetInt(classLevel - 1, column) ?? 0 : 0;
    }

    public static int DuelingBonus(GameWorld world, CreatureObject creature)
    {
        // Any weapon returned with the true argument removes the bonus outright.
        if (CombatRules.Weapon(creature, true) is not null) return 0;
        ItemObject? weapon = CombatRules.Weapon(creature, false);
        if (weapon is not null)
        {
            var wield = weapon.BaseInt(world.Data, "weaponwield");
            // A main weapon keeps the bonus only when its weaponwield is 2 or 4; with no weapon,
            // only TSL rules grant it.
            if (wield is not (2 or 4)) return 0;
        }
        else if (!world.IsTsl) return 0;
        return DuelingTier(creature.AllFeats).Bonus;
    }

    /// <summary>
    /// Returns the highest dueling feat held with its bonus of 3, 2 or 1, or (0, 0) with none.
    /// </summary>
    public static (int Feat, int Bonus) DuelingTier(CreatureFeats feats) => feats switch
    {
        var f when f.Contains(FeatMasterDueling) => (FeatMasterDueling, 3),
        var f when f.Contains(FeatAdvancedDueling) => (FeatAdvancedDueling, 2),
        var f when f.Contains(FeatDueling) => (FeatDueling, 1),
        _ => default,
    };

    /// <summary>
    /// Sums every class's table save, the Autobalance term, ConditioningBonus, the matching ability
    /// modifier (Constitution, Dexterity or Wisdom) and the creature's own per-save bonus.
    /// </summary>
    public static int SavingThrow(GameWorld world, CreatureObject creature, Save save)
    {
        int value = 0;
        foreach ((int classId, int classLevel) in creature.Classes)
            value += ClassSave(world.Data, classId, classLevel, save);
        value += Autobalance.SaveTerm(world.Data, creature);
        value += ConditioningBonus(creature);
        Ability ability = save switch
        {
            Save.Fortitude => Ability.Constitution,
            Save.Reflex => Ability.Dexterity,
            _ => Ability.Wisdom
        };
        int modifier = Modifier(creature, ability);
        // When debilitated, Reflex keeps a Dexterity penalty but loses any positive modifier,
        // mirroring DexterityModifier.
        if (save == Save.Reflex && IsDebilitated(world, creature))
            modifier = Math.Min(modifier, 0);
        (int fortBonus, int refBonus, int willBonus) = creature.SaveBonuses;
        return value + modifier + save switch
        {
            Save.Fortitude => fortBonus,
            Save.Reflex => refBonus,
            _ => willBonus
        };
    }

    /// <summary>
    /// Highest feat wins: 22 gives 3, 21 gives 2, 13 gives 1; they do not stack.
    /// </summary>
    public static int ConditioningBonus(CreatureObject creature) => creature.HasFeat(22) ? 3
        : creature.HasFeat(21) ? 2 : creature.HasFeat(13) ? 1 : 0;

    public static bool IsDebilitated(GameWorld world, CreatureObject creature)
    {
        int condition = creature.HighestState;
        // Under TSL states 0, 1 and 16 are not debilitating; otherwise any nonzero state is. A
        // party member at or below 0 hit points also counts.
        bool stateCondition = world.IsTsl ? condition is not (0 or 1 or 16)
            : condition != 0;
        return stateCondition
            || creature.CurrentHitPoints < 1 && world.IsPartyMember(creature);
    }

    public static int? ExperienceForNextLevel(GameWorld world, CreatureObject creature)
    {
        uint amount = LevelRules.ExperienceNeeded(world.Data, creature.HitDice);
        // uint.MaxValue from LevelRules marks that no further level exists, reported as null.
        return amount == uint.MaxValue ? null : (int)amount;
    }

    public static int[] RecommendedAbilities(GameWorld world, int classId)
    {
        TwoDATable classes = world.Data.Get2DA("classes");
        // Ability scores in the order str, dex, con, int, wis, cha, each defaulting to 10 when the
        // class row has no value.
        return new[] { "str", "dex", "con", "int", "wis", "cha" }
            .Select(column => classes.GetInt(classId, column) ?? 10).ToArray();
    }

    /// <summary>
    /// Hit die (8 if missing) plus the Constitution modifier, never below 1. Example: hit die 4
    /// with Constitution 1 gives 4 - 5 = -1, raised to 1.
    /// </summary>
    public static int FirstLevelHitPoints(GameData data, int classId, int constitution) =>
        Math.Max(1, (data.Get2DA("classes").GetInt(classId, "hitdie") ?? 8) + Modifier(constitution));

    /// <summary>
    /// Keeps each defense term separate for display; Mods holds the ModRuleTerms result and
    /// defaults to 0, and Total sums every field.
    /// </summary>
    public sealed record DefenseParts(int Armor, int Dexterity, int Class, int Natural, int FeatsAndEffects,
        int Dueling, int Debilitated, int Shield, int Mods = 0)
    {
        /// <summary>
        /// The 10 added here is the base defense.
        /// </summary>
        public int Total => 10 + Armor + Dexterity + Class + Natural + FeatsAndEffects + Dueling + Debilitated + Shield + Mods;
    }
}
