/*
 * Decides whether a creature may equip or use an item by checking the item's installed properties
 * and its base-item 2DA row against the creature's feats, classes, race, subrace, gender, tag and
 * ability scores. Most Meets* predicates test one kind of item property and pass when the item
 * carries no installed property of that kind. CanEquip runs IsProficient and then the predicates
 * in a fixed order, mapping the first failure to a talk-table string reference that it can send as
 * feedback. CanUse runs a similar chain with different TSL gating and adds a weapon-size check.
 * UseRefusalStrRef chooses the string to show when use is refused.
 */
using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Game;
using Pelbenia.Core.Resources;
namespace Pelbenia.Core.World;
public static class ItemLimitations
{
    /// <summary>
    /// Feat id. A creature with it passes the proficiency, alignment, class, feat and
    /// replaced-requirement checks.
    /// </summary>
    public const int ProficiencyAll = 93;
    /// <summary>
    /// Item property ids, compared with ItemProperty.Property. A CastSpell property's subtype is
    /// compared with RecoveryStim.
    /// </summary>
    public const int AlignmentLimitation = 43;
    public const int ClassLimitation = 44;
    public const int RacialLimitation = 45;
    public const int FeatLimitation = 57;
    public const int CastSpell = 10;
    public const int GenderLimitation = 60;
    public const int SubraceLimitation = 61;
    public const int CompanionLimitation = 62;
    public const int AbilityLimitation = 69;
    public const uint GenderRefusalStrRef = 47993;
    public const uint AbilityRefusalStrRef = 117590;
    public const uint BaoDurRefusalStrRef = 130591;
    public const int UseRefusedStrRef = 1434;
    public const string BaoDurTag = "baodur";
    /// <summary>
    /// Base item rows that a creature whose tag matches BaoDurTag is refused, in TSL only.
    /// </summary>
    public static readonly int[] BaoDurBaseItems =
    {
        35, 36, 37, 97, 98, 99, 100, 102,
    };
    /// <summary>
    /// itemtype values that NoHealingNeeded treats as healing items.
    /// </summary>
    private const int MedicalItemType = 45;
    private const int DroidRepairItemType = 26;
    public const int RecoveryStim = 129;
    public const uint AlignmentRefusalStrRef = 1512;
    public const uint ClassRefusalStrRef = 1513;
    public const uint RaceRefusalStrRef = 1514;
    public const uint FeatRefusalStrRef = 0;
    /// <summary>
    /// Race values compared with creature.Race when the droidorhuman column holds 1 (human
    /// required) or 2 (droid required).
    /// </summary>
    private const int HumanRace = 6;
    private const int DroidRace = 5;
    public const int RepeatingBlaster = 23;
    public const int HeavyRepeatingBlaster = 24;
    public const int Implant1 = 48;
    public const int Implant2 = 49;
    public const int Implant3 = 50;
    public const int HeavyWeaponsFeat = 42;
    public const int ImplantLevel1Feat = 14;
    public const int ImplantLevel2Feat = 15;
    public const int ImplantLevel3Feat = 16;
    /// <summary>
    /// In non-TSL data with TslFeatRules enabled, holding the paired feat for one of these base
    /// items satisfies both IsProficient and MeetsAbility.
    /// </summary>
    private static readonly (int BaseItem, int Feat)[] ReplacedK1Requirements =
    {
        (RepeatingBlaster, HeavyWeaponsFeat),
        (HeavyRepeatingBlaster, HeavyWeaponsFeat),
        (Implant1, ImplantLevel1Feat),
        (Implant2, ImplantLevel2Feat),
        (Implant3, ImplantLevel3Feat),
    };
    /// <summary>
    /// Sentinel refusal: CanEquip recognises it and returns false without sending a feedback line.
    /// </summary>
    private const uint SilentRefusal = uint.MaxValue;
    public static bool IsProficient(GameWorld world, CreatureObject creature, ItemObject item)
    {
        var baseItems = world.Data.Get2DA("baseitems");
        // An item with no equipable slots fails here, before any feat check, so even
        // ProficiencyAll cannot make it proficient.
        if (EquipableSlots(world, item) == 0)
        {
            return false;
        }
        if (creature.HasFeat(ProficiencyAll) || HoldsReplacedK1Requirement(world.Data, creature, item.BaseItem))
        {
            return true;
        }
        // Checks columns reqfeat0 through reqfeat4. A null cell is skipped, and every non-null one
        // must name a feat the creature holds.
        for (int slot = 0; slot < 5; slot++)
        {
            if (baseItems.GetInt(item.BaseItem, "reqfeat" + slot) is { } feat && !creature.HasFeat(feat))
            {
                return false;
            }
        }
        return true;
    }
    /// <summary>
    /// Splits the 0–100 good/evil value into three bands: 40 or less gives 3, 41–59 gives 1, and 60
    /// or more gives 2. For example, 50 gives 1 and 75 gives 2.
    /// </summary>
    public static int SimpleAlignment(int goodEvil)
    {
        return goodEvil <= 40 ? 3 : goodEvil <= 59 ? 1 : 2;
    }
    public static bool MeetsAlignment(CreatureObject creature, ItemObject item)
    {
        if (!HasInstalled(item, AlignmentLimitation) || creature.HasFeat(ProficiencyAll))
        {
            return true;
        }
        // Any single matching installed alignment property is enough, unlike MeetsFeat, where
        // every feat property must be held.
        foreach (var property in item.Properties)
        {
            if (property.Property == AlignmentLimitation && item.IsInstalled(property)
                && AlignmentMatches(property.Subtype, creature.GoodEvil))
            {
                return true;
            }
        }
        return false;
    }
    /// <summary>
    /// Subtype 0 matches anyone, subtypes 1–3 compare bands, and 4 and 5 need the exact extremes 0
    /// and 100. Any other subtype never matches. For example, subtype 2 with goodEvil 70 gives band
    /// 2, so it matches.
    /// </summary>
    private static bool AlignmentMatches(int subtype, int goodEvil)
    {
        return subtype switch
        {
            0 => true,
            1 or 2 or 3 => SimpleAlignment(goodEvil) == subtype,
            4 => goodEvil == 0,
            5 => goodEvil == 100,
            _ => false,
        };
    }
    public static bool MeetsClass(CreatureObject creature, ItemObject item)
    {
        if (!HasInstalled(item, ClassLimitation) || creature.HasFeat(ProficiencyAll))
        {
            return true;
        }
        // Passes as soon as any installed class property's subtype equals any of the creature's
        // class ids.
        foreach (var property in item.Properties)
        {
            if (property.Property == ClassLimitation && item.IsInstalled(property))
            {
                foreach (var characterClass in creature.Classes)
                {
                    if (characterClass.Class == property.Subtype)
                    {
                        return true;
                    }
                }
            }
        }
        return false;
    }
    public static bool MeetsRace(GameWorld world, CreatureObject creature, ItemObject item, bool strict = true)
    {
        var isTsl = world.IsTsl;
        var baseItems = world.Data.Get2DA("baseitems");
        // An installed CastSpell property with the RecoveryStim subtype exempts the item from the
        // droidorhuman restriction. A missing cell counts as 0, meaning no restriction.
        if (!item.Properties.Exists(p => p.Property == CastSpell && p.Subtype == RecoveryStim && item.IsInstalled(p)))
        {
            var restriction = baseItems.GetInt(item.BaseItem, "droidorhuman") ?? 0;
            var forbidden = restriction == 1 && creature.Race != HumanRace
                || restriction == 2 && creature.Race != DroidRace;
            if (forbidden)
            {
                // In TSL with strict off, a forbidden race returns true at once, skipping the
                // subrace bitmask and property checks below.
                return isTsl && !strict;
            }
        }
        var denySubrace = baseItems.GetInt(item.BaseItem, "denysubrace") ?? 0;
        // denysubrace is a bitmask indexed by subrace, and the range check keeps the shift within
        // an int. For example, SubRace 3 with denysubrace 8 gives 8 & (1 << 3) = 8, so the
        // creature is refused.
        if (creature.SubRace is >= 0 and < 32 && (denySubrace & (1 << creature.SubRace)) != 0)
        {
            return false;
        }
        // Outside TSL, only racial properties matter. In TSL, subrace properties also trigger the
        // matching loop.
        if (!HasInstalled(item, RacialLimitation) && !(isTsl && HasInstalled(item, SubraceLimitation)))
        {
            return true;
        }
        foreach (var property in item.Properties)
        {
            if (!item.IsInstalled(property))
            {
                continue;
            }
            if (property.Property == RacialLimitation && property.Subtype == creature.Race)
            {
                return true;
            }
            // Subrace properties count only in TSL and never for droid-race creatures.
            if (isTsl && property.Property == SubraceLimitation && creature.Race != DroidRace
                && property.Subtype == creature.SubRace)
            {
                return true;
            }
        }
        return false;
    }
    public static bool MeetsFeat(CreatureObject creature, ItemObject item)
    {
        if (!HasInstalled(item, FeatLimitation) || creature.HasFeat(ProficiencyAll))
        {
            return true;
        }
        foreach (var property in item.Properties)
        {
            if (property.Property == FeatLimitation && item.IsInstalled(property)
                && !creature.HasFeat(property.Subtype))
            {
                return false;
            }
        }
        return true;
    }
    public static bool MeetsGender(CreatureObject creature, ItemObject item)
    {
        foreach (var property in item.Properties)
        {
            // With no early exit, the creature is refused by any installed gender property whose
            // subtype differs from its gender. The exception is gender 2, which accepts subtypes 0
            // and 1. For example, subtype 1 with gender 0 is refused, and subtype 0 with gender 2
            // is allowed.
            var forbidden = property.Property == GenderLimitation && item.IsInstalled(property)
                && property.Subtype != creature.Gender
                && !(property.Subtype is 0 or 1 && creature.Gender == 2);
            if (forbidden)
            {
                return false;
            }
        }
        return true;
    }
    public static bool MeetsCompanion(GameWorld world, CreatureObject creature, ItemObject item)
    {
        if (!HasInstalled(item, CompanionLimitation))
        {
            return true;
        }
        foreach (var property in item.Properties)
        {
            if (property.Property != CompanionLimitation || !item.IsInstalled(property))
            {
                continue;
            }
            // Subtype 0 admits player-created creatures. The continue lets other companion
            // properties still match a creature that is not player-created.
            if (property.Subtype == 0)
            {
                if (LevelRules.IsPlayerCreated(creature))
                {
                    return true;
                }
                continue;
            }
            // Other subtypes look up expectedtag in the iprp_pc row. If that table is absent or
            // the cell is empty, this property cannot match.
            var expectedTag = Table(world.Data, "iprp_pc")?.GetString(property.Subtype, "expectedtag");
            if (expectedTag is { Length: > 0 }
                && string.Equals(expectedTag, creature.Tag, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }
    public static bool MeetsAbility(GameWorld world, CreatureObject creature, ItemObject item)
    {
        if (HoldsReplacedK1Requirement(world.Data, creature, item.BaseItem))
        {
            return true;
        }
        foreach (var property in item.Properties)
        {
            if (property.Property != AbilityLimitation || !item.IsInstalled(property))
            {
                continue;
            }
            // Subtypes 2 and 3 both map to ability index 2. Subtypes outside 0–5 are ignored, so
            // index 3 is never checked.
            var ability = property.Subtype switch
            {
                0 => 0,
                1 => 1,
                2 or 3 => 2,
                4 => 4,
                5 => 5,
                _ => -1,
            };
            // A null minimum skips the property. For example, subtype 3 with a minimum of 14 and
            // Abilities[2] at 12 refuses the creature.
            if (ability >= 0 && MinimumAbility(world.Data, property) is { } minimum
                && creature.Abilities[ability] < minimum)
            {
                return false;
            }
        }
        return true;
    }
    public static bool HoldsReplacedK1Requirement(GameData data, CreatureObject creature, int baseItem)
    {
        // Returns false, meaning no override rather than a refusal, for TSL data or when
        // TslFeatRules is off.
        if (data.IsTsl || !data.Features.TslFeatRules)
        {
            return false;
        }
        foreach (var (replacedBaseItem, feat) in ReplacedK1Requirements)
        {
            if (replacedBaseItem == baseItem)
            {
                return creature.HasFeat(feat) || creature.HasFeat(ProficiencyAll);
            }
        }
        return false;
    }
    /// <summary>
    /// Follows a chain: the itempropdef row gives costtableresref, that row of iprp_costtable gives
    /// a table name, and that table's row at CostValue gives "value". It yields null when any link
    /// is missing.
    /// </summary>
    public static int? MinimumAbility(GameData data, ItemProperty p)
    {
        if (!(data.Get2DA("itempropdef").GetInt(p.Property, "costtableresref") is { } costTable))
        {
            return null;
        }
        var column = data.Get2DA("iprp_costtable").GetString(costTable, "name");
        var table = Table(data, column);
        return table?.GetInt(p.CostValue, "value");
    }
    public static bool MeetsBaoDur(CreatureObject creature, ItemObject item)
    {
        // Refuses only when the tag matches case-insensitively and the base item is listed.
        return !string.Equals(creature.Tag, BaoDurTag, StringComparison.OrdinalIgnoreCase)
            || Array.IndexOf(BaoDurBaseItems, item.BaseItem) < 0;
    }
    private static TwoDATable? Table(GameData data, string? name)
    {
        // Returns null instead of calling Get2DA when the name is empty or no such 2DA resource
        // exists.
        return name is { Length: > 0 } && data.Resources.Contains(new ResourceId(name, ResourceType.TwoDA))
            ? data.Get2DA(name)
            : null;
    }
    public static bool CanEquip(GameWorld world, CreatureObject creature, ItemObject item, bool feedback = false)
    {
        // A proficiency failure refuses without any feedback line.
        if (!IsProficient(world, creature, item))
        {
            return false;
        }
        var isTsl = world.Data.Install.Game == GameKind.TSL;
        uint? refusal = null;
        // The first failing check decides the message. Gender, companion and BaoDur checks run
        // only in TSL, and the ability check runs only when TslRules.AbilityLimits allows it.
        if (!MeetsAlignment(creature, item))
        {
            refusal = AlignmentRefusalStrRef;
        }
        else if (!MeetsClass(creature, item))
        {
            refusal = ClassRefusalStrRef;
        }
        else if (!MeetsRace(world, creature, item))
        {
            refusal = RaceRefusalStrRef;
        }
        else if (!MeetsFeat(creature, item))
        {
            refusal = FeatRefusalStrRef;
        }
        else if (isTsl && !MeetsGender(creature, item))
        {
            refusal = GenderRefusalStrRef;
        }
        else if (isTsl && !MeetsCompanion(world, creature, item))
        {
            refusal = SilentRefusal;
        }
        else if (TslRules.AbilityLimits(world.Data) && !MeetsAbility(world, creature, item))
        {
            refusal = AbilityRefusal(world.Data);
        }
        else if (isTsl && !MeetsBaoDur(creature, item))
        {
            refusal = BaoDurRefusalStrRef;
        }
        if (refusal is not { } strRef)
        {
            return true;
        }
        // Feedback is opt-in, and the companion refusal stays silent even when it is requested.
        if (feedback && strRef != SilentRefusal)
        {
            world.SendFeedbackLine(creature, world.Data.Tlk.GetString(strRef));
        }
        return false;
    }
    public static bool CanUse(GameWorld world, CreatureObject creature, ItemObject item, bool strict = true)
    {
        var isTsl = world.Data.Install.Game == GameKind.TSL;
        // strict is passed only to MeetsRace, where turning it off relaxes the droidorhuman
        // restriction in TSL.
        if (!MeetsAlignment(creature, item) || !MeetsClass(creature, item) || !MeetsRace(world, creature, item, strict))
        {
            return false;
        }
        var baseItems = world.Data.Get2DA("baseitems");
        if (isTsl)
        {
            // In TSL, strict use of a medical or droid-repair item is refused while the creature
            // needs no healing.
            if (strict && NoHealingNeeded(world, creature, item))
            {
                return false;
            }
            if (!MeetsFeat(creature, item) || !MeetsGender(creature, item) || !MeetsCompanion(world, creature, item)
                || !MeetsAbility(world, creature, item) || !MeetsBaoDur(creature, item))
            {
                return false;
            }
        }
        else if (!MeetsFeat(creature, item) || (TslRules.AbilityLimits(world.Data) && !MeetsAbility(world, creature, item)))
        {
            return false;
        }
        // For items with a nonzero weapontype whose weaponwield is not 8, refuses when weaponsize
        // exceeds creature size by more than 1. For example, weaponsize 4 with size 2 is refused,
        // and with size 3 it is allowed.
        if ((baseItems.GetInt(item.BaseItem, "weapontype") ?? 0) != 0
            && baseItems.GetInt(item.BaseItem, "weaponwield") != 8
            && (baseItems.GetInt(item.BaseItem, "weaponsize") ?? 0) - CharacterSheet.CreatureSize(world, creature) > 1)
        {
            return false;
        }
        // Items with no equipable slots are usable regardless of proficiency.
        return EquipableSlots(world, item) == 0 || IsProficient(world, creature, item);
    }
    private static bool NoHealingNeeded(GameWorld world, CreatureObject creature, ItemObject item)
    {
        // Counts temporary hit points toward full health. A poisoned creature or a missing
        // itemtype makes this false.
        return item.BaseInt(world.Data, "itemtype") is { } itemType
            && (itemType == DroidRepairItemType || itemType == MedicalItemType)
            && creature.HitPointsWithTemporary == creature.MaxHitPoints
            && !creature.Poisoned;
    }
    public static int UseRefusalStrRef(GameWorld world, CreatureObject creature, ItemObject item)
    {
        // Alignment, class or race failure gives the generic refusal. A creature needing no
        // healing gets the full-health reason from ActionBar. Otherwise the result is either the
        // generic refusal or the ability refusal.
        return !MeetsAlignment(creature, item) || !MeetsClass(creature, item) || !MeetsRace(world, creature, item)
            ? UseRefusedStrRef
            : NoHealingNeeded(world, creature, item)
            ? ActionBar.ReasonStrRef(ActionBar.FullHealthReason)
            : !MeetsFeat(creature, item) || !MeetsGender(creature, item) || !MeetsCompanion(world, creature, item) || MeetsAbility(world, creature, item)
            ? UseRefusedStrRef
            : (int)AbilityRefusal(world.Data);
    }
    private static uint AbilityRefusal(GameData data)
    {
        // Falls back to the generic use refusal when OtherGameStrRef returns null.
        return data.OtherGameStrRef(AbilityRefusalStrRef) ?? UseRefusedStrRef;
    }
    private static bool HasInstalled(ItemObject item, int property)
    {
        // Uninstalled properties are ignored here and in every per-property loop.
        return item.Properties.Exists(p => p.Property == property && item.IsInstalled(p));
    }
    private static int EquipableSlots(GameWorld world, ItemObject item)
    {
        // A missing equipableslots value counts as 0, meaning the item cannot be equipped.
        return item.BaseInt(world.Data, "equipableslots") ?? 0;
    }
}
