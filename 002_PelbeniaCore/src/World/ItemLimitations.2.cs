/*
 * Decides whether a creature may equip or use an item. It checks the item's installed limitation
 * properties and its baseitems 2DA row against the creature's feats, alignment, classes, race,
 * subrace, gender, tag and ability scores. Most Meets* checks pass when the item carries no
 * matching installed property. CanEquip stops at the first failing check to pick a refusal StrRef,
 * while CanUse also applies a weapon-size gate and, in TSL, a healing-need check. UseRefusalStrRef
 * reruns the checks separately to choose the message a refused use shows.
 */
using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Game;
using Pelbenia.Core.Resources;

namespace Pelbenia.Core.World {
    /// <summary>Item-side limitations against an equipping character.</summary>
    public static class ItemLimitations {
        // Shared across both games.
        public const int ProficiencyAll = 93;
        /// <summary>
        /// These limitation values are itempropdef row numbers; CastSpell here is the same row as
        /// ItemPropertyRows.CastSpell.
        /// </summary>
        public const int AlignmentLimitation = 43;
        public const int ClassLimitation = 44;
        public const int RacialLimitation = 45;
        public const int FeatLimitation = 57;
        public const int CastSpell = 10;

        // K2 only.
        public const int GenderLimitation = 60;
        public const int SubraceLimitation = 61;
        public const int CompanionLimitation = 62;
        public const int AbilityLimitation = 69;
        /// <summary>
        /// The uint StrRefs are looked up in world.Data.Tlk when CanEquip sends a refusal line.
        /// </summary>
        public const uint GenderRefusalStrRef = 47993;
        public const uint AbilityRefusalStrRef = 117590;
        public const uint BaoDurRefusalStrRef = 130591;
        public const int UseRefusedStrRef = 1434;
        public const string BaoDurTag = "baodur";

        // Medical / droid-repair kit item types.
        private const int MedicalItemType = 45;
        private const int DroidRepairItemType = 26;

        /// <summary>CastSpell subtype that exempts an item from the human/droid base-item gate.</summary>
        public const int RecoveryStim = 129;
        public const uint AlignmentRefusalStrRef = 1512;
        public const uint ClassRefusalStrRef = 1513;
        public const uint RaceRefusalStrRef = 1514;
        public const uint FeatRefusalStrRef = 0;
        private const int HumanRace = 6;
        private const int DroidRace = 5;

        // A refusal that sends no feedback line.
        private const uint SilentRefusal = uint.MaxValue;

        /// <summary>Base items Bao-Dur may not equip.</summary>
        public static readonly int[] BaoDurBaseItems = [35, 36, 37, 97, 98, 99, 100, 102];

        /// <summary>Whether the creature has every feat the base item requires; an item with no equip slots is never proficient.</summary>
        public static bool IsProficient(GameWorld world, CreatureObject creature, ItemObject item) {
            TwoDATable baseItems = world.Data.Get2DA("baseitems");
            // An item with no equip slots fails before ProficiencyAll is looked at, so even a
            // creature with that feat is not proficient with it.
            if (EquipableSlots(world, item) == 0) {
                return false;
            }
            if (creature.HasFeat(ProficiencyAll)) {
                return true;
            }
            // Columns reqfeat0 through reqfeat4 are read; a blank cell yields no int and imposes
            // nothing, so an item with no reqfeat entries is proficient for anyone.
            for (int i = 0; i < 5; i++) {
                if (baseItems.GetInt(item.BaseItem, "reqfeat" + i) is int feat && !creature.HasFeat(feat)) {
                    return false;
                }
            }
            return true;
        }

        /// <summary>Alignment group of a good/evil score: 3 through 40, 1 through 59, 2 above that.</summary>
        public static int SimpleAlignment(int goodEvil) {
            // For example, 40 gives 3, 41 and 59 give 1, and 60 gives 2; these groups are what
            // AlignmentMatches compares against subtypes 1 to 3.
            return goodEvil <= 40 ? 3 : goodEvil <= 59 ? 1 : 2;
        }

        public static bool MeetsAlignment(CreatureObject creature, ItemObject item) {
            // With no installed alignment limitation, or with ProficiencyAll, the item passes;
            // otherwise one matching installed limitation is enough.
            if (!HasInstalled(item, AlignmentLimitation) || creature.HasFeat(ProficiencyAll)) {
                return true;
            }
            foreach (ItemProperty p in item.Properties) {
                if (p.Property == AlignmentLimitation && item.IsInstalled(p) && AlignmentMatches(p.Subtype, creature.GoodEvil)) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Subtype 0 accepts any score, 1 to 3 compare against SimpleAlignment's group, and 4 and 5
        /// demand exactly 0 or 100. For example, score 75 with subtype 2 matches because
        /// SimpleAlignment(75) is 2.
        /// </summary>
        private static bool AlignmentMatches(int subtype, int goodEvil) {
            switch (subtype) {
                case 0:
                    return true;
                case 1:
                case 2:
                case 3:
                    return SimpleAlignment(goodEvil) == subtype;
                case 4:
                    return goodEvil == 0; // Dark Side
                case 5:
                    return goodEvil == 100; // Light Side
                default:
                    return false;
            }
        }

        public static bool MeetsClass(CreatureObject creature, ItemObject item) {
            if (!HasInstalled(item, ClassLimitation) || creature.HasFeat(ProficiencyAll)) {
                return true;
            }
            foreach (ItemProperty p in item.Properties) {
                if (p.Property != ClassLimitation || !item.IsInstalled(p)) {
                    continue;
                }
                // Passes when any installed class limitation's subtype equals any class the
                // creature has; the second element of each Classes entry is ignored.
                foreach ((int cls, _) in creature.Classes) {
                    if (cls == p.Subtype) {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <remarks>
        ///     An item granting CastSpell:RecoveryStim skips the base item's human/droid gate; in TSL a
        ///     non-strict check lets that gate pass.
        /// </remarks>
        public static bool MeetsRace(GameWorld world, CreatureObject creature, ItemObject item, bool strict = true) {
            bool tsl = world.IsTsl;
            TwoDATable baseItems = world.Data.Get2DA("baseitems");
            bool grantsRecoveryStim = item.Properties.Exists(p => p.Property == CastSpell && p.Subtype == RecoveryStim
                && item.IsInstalled(p));
            if (!grantsRecoveryStim) {
                // droidorhuman 1 requires HumanRace and 2 requires DroidRace; other values or a
                // blank cell apply no gate. A failed gate returns true only in TSL with strict
                // off, and then skips the subrace and property checks entirely.
                switch (baseItems.GetInt(item.BaseItem, "droidorhuman")) {
                    case 1 when creature.Race != HumanRace: // humansonly
                    case 2 when creature.Race != DroidRace: // droidonly
                        return tsl && !strict;
                }
            }
            // denysubrace is a bitmask where bit n denies subrace n; a value of 6 refuses subraces
            // 1 and 2. A blank cell becomes 0 and denies nothing. The 0 to 31 guard matters
            // because C# masks shift counts to five bits, so 1 << 32 would test bit 0 again.
            int deny = baseItems.GetInt(item.BaseItem, "denysubrace").GetValueOrDefault();
            if (creature.SubRace is >= 0 and < 32 && (deny & (1 << creature.SubRace)) != 0) {
                return false;
            }
            // A property must match only when the item has an installed racial limitation, or in
            // TSL an installed subrace limitation; otherwise the item passes here.
            if (!HasInstalled(item, RacialLimitation) && !(tsl && HasInstalled(item, SubraceLimitation))) {
                return true;
            }
            foreach (ItemProperty p in item.Properties) {
                if (!item.IsInstalled(p)) {
                    continue;
                }
                if (p.Property == RacialLimitation && p.Subtype == creature.Race) {
                    return true;
                }
                // Subrace limitations count only in TSL and never for a droid; one match of either
                // kind is enough.
                if (tsl && p.Property == SubraceLimitation && creature.Race != DroidRace && p.Subtype == creature.SubRace) {
                    return true;
                }
            }
            return false;
        }

        /// <remarks>Every feat limitation's feat is required, not any.</remarks>
        public static bool MeetsFeat(CreatureObject creature, ItemObject item) {
            // ProficiencyAll bypasses feat limitations, as it does alignment and class.
            if (!HasInstalled(item, FeatLimitation) || creature.HasFeat(ProficiencyAll)) {
                return true;
            }
            foreach (ItemProperty p in item.Properties) {
                if (p.Property == FeatLimitation && item.IsInstalled(p) && !creature.HasFeat(p.Subtype)) {
                    return false;
                }
            }
            return true;
        }

        /// <remarks>A creature of gender 2 also passes a limitation of gender 0 or 1.</remarks>
        public static bool MeetsGender(CreatureObject creature, ItemObject item) {
            // No pre-check is needed, because with no installed gender limitation the loop finds
            // nothing and returns true; every installed gender limitation must be satisfied.
            foreach (ItemProperty p in item.Properties) {
                if (p.Property != GenderLimitation || !item.IsInstalled(p)) {
                    continue;
                }
                // A gender 2 creature passes subtypes 0, 1 and 2, while a gender 0 creature passes
                // only subtype 0.
                bool exempt = p.Subtype == creature.Gender || (p.Subtype is 0 or 1 && creature.Gender == 2);
                if (!exempt) {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Any one matching installed companion limitation is enough. Subtype 0 accepts the main
        /// character as LevelRules.IsMainCharacter judges it; other subtypes compare iprp_pc's
        /// expectedtag at that row with the creature's tag, ignoring case.
        /// </summary>
        public static bool MeetsCompanion(GameWorld world, CreatureObject creature, ItemObject item) {
            if (!HasInstalled(item, CompanionLimitation)) {
                return true;
            }
            foreach (ItemProperty p in item.Properties) {
                if (p.Property != CompanionLimitation || !item.IsInstalled(p)) {
                    continue;
                }
                if (p.Subtype == 0) {
                    if (LevelRules.IsMainCharacter(creature)) {
                        return true;
                    }
                    continue;
                }
                // If iprp_pc is not among the resources, or the cell is empty, this limitation
                // matches nothing.
                string expected = Table(world.Data, "iprp_pc")?.GetString(p.Subtype, "expectedtag");
                if (!string.IsNullOrEmpty(expected) && string.Equals(expected, creature.Tag, StringComparison.OrdinalIgnoreCase)) {
                    return true;
                }
            }
            return false;
        }

        public static bool MeetsAbility(GameWorld world, CreatureObject creature, ItemObject item) {
            foreach (ItemProperty p in item.Properties) {
                if (p.Property != AbilityLimitation || !item.IsInstalled(p)) {
                    continue;
                }
                // Subtypes map to indices into creature.Abilities; 2 and 3 both map to index 2,
                // and subtypes outside 0 to 5 are skipped.
                int ability = p.Subtype switch {
                    0 => 0,
                    1 => 1,
                    2 or 3 => 2,
                    4 => 4,
                    5 => 5,
                    _ => -1,
                };
                // A limitation whose minimum cannot be resolved is skipped rather than failed;
                // every resolved minimum must be met.
                if (ability < 0 || MinimumAbility(world.Data, p) is not int minimum) {
                    continue;
                }
                if (creature.Abilities[ability] < minimum) {
                    return false;
                }
            }
            return true;
        }

        /// <summary>The character's ability must reach this; absent, the property names no ability limitation.</summary>
        public static int? MinimumAbility(Game.GameData data, ItemProperty p) {
            // itempropdef's costtableresref for the property indexes iprp_costtable, whose name
            // column names another 2DA; row CostValue of that table holds the minimum in its value
            // column. A blank at any step, or a named table absent from the resources, yields
            // null.
            if (data.Get2DA("itempropdef").GetInt(p.Property, "costtableresref") is not int costTable) {
                return null;
            }
            return Table(data, data.Get2DA("iprp_costtable").GetString(costTable, "name"))?.GetInt(p.CostValue, "value");
        }

        /// <summary>Bao-Dur may not equip the base items in <see cref="BaoDurBaseItems"/>.</summary>
        public static bool MeetsBaoDur(CreatureObject creature, ItemObject item) {
            // A creature whose tag is not baodur, ignoring case, always passes; that tag fails
            // only on the listed base items.
            return !string.Equals(creature.Tag, BaoDurTag, StringComparison.OrdinalIgnoreCase)
                || !Array.Exists(BaoDurBaseItems, b => b == item.BaseItem);
        }

        private static TwoDATable? Table(Game.GameData data, string? name) {
            // Existence is checked before loading, so an empty or absent table name gives null
            // instead of reaching Get2DA.
            if (string.IsNullOrEmpty(name) || !data.Resources.Contains(new ResourceId(name!, ResourceType.TwoDA))) {
                return null;
            }
            return data.Get2DA(name!);
        }

        /// <summary>
        ///     Whether the item may be worn or wielded; with <paramref name="feedback"/>, a refusal sends its
        ///     message to the creature unless it is silent.
        /// </summary>
        public static bool CanEquip(GameWorld world, CreatureObject creature, ItemObject item, bool feedback = false) {
            // A proficiency failure returns without any message, even when feedback is requested.
            if (!IsProficient(world, creature, item)) {
                return false;
            }
            bool tsl = world.Data.Install.Game == GameKind.TSL;
            // The first failing check decides the StrRef and later checks do not run. Gender,
            // companion and Bao-Dur checks apply only in TSL, while the ability check depends on
            // TslRules.AbilityLimits. A companion refusal is SilentRefusal, so no line is sent.
            uint? refusal =
                !MeetsAlignment(creature, item) ? AlignmentRefusalStrRef
                : !MeetsClass(creature, item) ? ClassRefusalStrRef
                : !MeetsRace(world, creature, item) ? RaceRefusalStrRef
                : !MeetsFeat(creature, item) ? FeatRefusalStrRef
                : tsl && !MeetsGender(creature, item) ? GenderRefusalStrRef
                : tsl && !MeetsCompanion(world, creature, item) ? SilentRefusal
                : TslRules.AbilityLimits(world.Data) && !MeetsAbility(world, creature, item) ? AbilityRefusal(world.Data)
                : tsl && !MeetsBaoDur(creature, item) ? BaoDurRefusalStrRef
                : null;
            if (refusal == null) {
                return true;
            }
            if (feedback && refusal != SilentRefusal) {
                world.SendFeedbackLine(creature, world.Data.Tlk.GetString(refusal.Value));
            }
            return false;
        }

        /// <summary>
        ///     Whether the item may be used: the limitations, the weapon-size gate and proficiency.
        ///     <paramref name="strict"/> in TSL also refuses a healing kit the creature does not need and keeps
        ///     the human/droid gate closed.
        /// </summary>
        public static bool CanUse(GameWorld world, CreatureObject creature, ItemObject item, bool strict = true) {
            GameKind game = world.Data.Install.Game;
            // strict is passed on to MeetsRace, so a non-strict call in TSL passes the human/droid
            // gate.
            if (!MeetsAlignment(creature, item) || !MeetsClass(creature, item) || !MeetsRace(world, creature, item, strict)) {
                return false;
            }
            TwoDATable baseItems = world.Data.Get2DA("baseitems");
            if (game == GameKind.TSL) {
                // The healing-need check runs only in TSL with strict set, before the other TSL
                // checks.
                if (strict && NoHealingNeeded(world, creature, item)) {
                    return false;
                }
                if (!MeetsFeat(creature, item) || !MeetsGender(creature, item) || !MeetsCompanion(world, creature, item)
                    || !MeetsAbility(world, creature, item) || !MeetsBaoDur(creature, item)) {
                    return false;
                }
            } else if (!MeetsFeat(creature, item) || (TslRules.AbilityLimits(world.Data) && !MeetsAbility(world, creature, item))) {
                return false;
            }
            int weaponType = baseItems.GetInt(item.BaseItem, "weapontype").GetValueOrDefault();
            // The weapon-size gate applies to items with a nonzero weapontype whose weaponwield is
            // not 8; a blank weaponwield compares unequal to 8. The item fails when its weaponsize
            // exceeds the creature's size by more than one: size 4 against 2 fails, 4 against 3
            // passes.
            if (weaponType != 0 && baseItems.GetInt(item.BaseItem, "weaponwield") != 8
                && baseItems.GetInt(item.BaseItem, "weaponsize").GetValueOrDefault() - CharacterSheet.CreatureSize(world, creature) > 1) {
                return false;
            }
            // An item with no equip slots skips proficiency here, whereas CanEquip would refuse it
            // through IsProficient.
            return EquipableSlots(world, item) == 0 || IsProficient(world, creature, item);
        }

        /// <summary>A medical or droid-repair kit is of no use to a creature at full health and not poisoned.</summary>
        private static bool NoHealingNeeded(GameWorld world, CreatureObject creature, ItemObject item) {
            // The kit counts as unneeded only when hit points including temporary equal the
            // maximum and the creature is not poisoned.
            return item.BaseInt(world.Data, "itemtype") is MedicalItemType or DroidRepairItemType
                && creature.HitPointsWithTemporary == creature.MaxHitPoints && !creature.Poisoned;
        }

        /// <summary>
        ///     The message a refused use speaks: an unneeded healing kit gives the action bar's reason, a failed
        ///     ability limitation the ability refusal, anything else the generic refusal.
        /// </summary>
        public static int UseRefusalStrRef(GameWorld world, CreatureObject creature, ItemObject item) {
            // The first failing group decides the message; MeetsRace runs with its default strict.
            if (!MeetsAlignment(creature, item) || !MeetsClass(creature, item) || !MeetsRace(world, creature, item)) {
                return UseRefusedStrRef;
            }
            // Unlike in CanUse, this healing-need check does not depend on the game or on strict.
            if (NoHealingNeeded(world, creature, item)) {
                return ActionBar.ReasonStrRef(5);
            }
            if (!MeetsFeat(creature, item) || !MeetsGender(creature, item) || !MeetsCompanion(world, creature, item)
                || MeetsAbility(world, creature, item)) {
                return UseRefusedStrRef;
            }
            return (int)AbilityRefusal(world.Data);
        }

        /// <summary>The ability refusal's StrRef, falling back to the generic refusal.</summary>
        private static uint AbilityRefusal(Game.GameData data) {
            // When OtherGameStrRef gives null, the generic use refusal is returned instead.
            return data.OtherGameStrRef(AbilityRefusalStrRef) ?? UseRefusedStrRef;
        }

        private static bool HasInstalled(ItemObject item, int property) {
            // All property loops in this class likewise ignore properties that item.IsInstalled
            // rejects.
            return item.Properties.Exists(p => p.Property == property && item.IsInstalled(p));
        }

        private static int EquipableSlots(GameWorld world, ItemObject item) {
            // A blank equipableslots cell counts as 0, meaning the item fits no slot.
            return item.BaseInt(world.Data, "equipableslots").GetValueOrDefault();
        }
    }
}
