using System;
using System.Collections.Generic;
using System.Linq;
using Pelbenia.Core.Game;
using Pelbenia.Core.Ui;

namespace Pelbenia.Core.World;

/// <summary>
/// The party-inventory screen: its filters, what it lists, and what the item-use button is allowed to do.
/// </summary>
/// <remarks>
/// The Use button lights for K1 as well, and K1 has its own nobody's-injured message. So the rules
/// are per game, and every string goes through the game's own string table.
/// </remarks>
public static class InventoryRules
{
    public static int NobodyInjuredStrRef(GameKind game) =>
        game == GameKind.TSL ? NobodyInjuredTslStrRef : NobodyInjuredK1StrRef;

    /// <summary>The filter the `show` button moves to; past the last it starts over.</summary>
    public static InventoryFilter Next(InventoryFilter filter) => (InventoryFilter)(((int)filter + 1) % FilterNames.Length);

    /// <summary>A remembered filter on the original screen: a TSL page maps back to its own kind, anything else to All.</summary>
    public static InventoryFilter OriginalFilter(InventoryFilter remembered)
    {
        // A remembered TSL page is cast straight into InventoryFilter, so its number can clash
        // with an unrelated K1 filter. These two are checked before the range test so they keep
        // their meaning.
        if (remembered == Remembered(TslInventoryFilter.Useable)) return InventoryFilter.Useable;
        if (remembered == Remembered(TslInventoryFilter.Quests)) return InventoryFilter.Quest;
        // Anything outside All..Datapads would index past FilterNames, so it falls back to All.
        return remembered is >= InventoryFilter.All and <= InventoryFilter.Datapads ? remembered : InventoryFilter.All;
    }

    /// <summary>A remembered filter on the TSL screen: Quest and Useable carry over, anything it does not list becomes All.</summary>
    public static TslInventoryFilter PelbeniaFilter(InventoryFilter remembered) => remembered switch
    {
        InventoryFilter.Quest => TslInventoryFilter.Quests,
        InventoryFilter.Useable => TslInventoryFilter.Useable,
        _ when Array.IndexOf(PelbeniaFilters, (TslInventoryFilter)remembered) >= 0 => (TslInventoryFilter)remembered,
        _ => TslInventoryFilter.All
    };

    /// <summary>
    /// This is a plain numeric cast and keeps no meaning across the two enums. OriginalFilter and
    /// PelbeniaFilter undo it.
    /// </summary>
    public static InventoryFilter Remembered(TslInventoryFilter filter) => (InventoryFilter)filter;

    public static int FilterNameStrRef(InventoryFilter filter) => FilterNames[(int)filter];

    /// <summary>
    /// Datapads goes through PelbeniaStrings with the game kind because its label comes from each
    /// game's own table. The other filters read the K1 strref directly.
    /// </summary>
    public static string FilterName(InventoryFilter filter, GameKind game, Func<int, string> strings) =>
        filter == InventoryFilter.Datapads ? PelbeniaStrings.Get(game, 48543u, s => strings((int)s))
            : strings(FilterNameStrRef(filter));

    public static string Title(InventoryFilter filter, GameKind game, Func<int, string> strings) =>
        strings(PartyInventoryStrRef) + " - " + FilterName(filter, game, strings);

    public static string ShowButton(InventoryFilter filter, GameKind game, Func<int, string> strings) =>
        strings(ShowStrRef) + " " + FilterName(Next(filter), game, strings);

    /// <summary>What the party owns: its repository, less what is destroyed.</summary>
    public static List<ItemObject> PartyItems(GameWorld world)
    {
        var list = new List<ItemObject>();
        foreach (var item in world.PartyRepository.Items)
        {
            if (!item.Destroyed) list.Add(item);
        }

        return list;
    }

    /// <summary>The pool a member draws from, less what is destroyed.</summary>
    public static List<ItemObject> RepositoryItems(GameWorld world, CreatureObject creature)
    {
        var list = new List<ItemObject>();
        foreach (var item in world.RepositoryOf(creature))
        {
            if (!item.Destroyed) list.Add(item);
        }

        return list;
    }

    /// <summary>
    /// What a member can show: what it wears, then its share of the pool, both filtered.
    /// </summary>
    public static List<InventoryRow> Rows(GameWorld world, CreatureObject creature, InventoryFilter filter)
    {
        var rows = new List<InventoryRow>();
        for (var slot = 0; slot < ListedSlots; slot++)
        {
            // Empty slots and destroyed worn items are skipped, so a row never shows a destroyed
            // item.
            if (creature.Equipment.GetValueOrDefault(slot) is not { Destroyed: false } item
                || !Accepts(world, creature, item, filter))
            {
                continue;
            }

            rows.Add(Row(world, creature, item, true));
        }

        foreach (var item in RepositoryItems(world, creature))
        {
            if (Accepts(world, creature, item, filter)) rows.Add(Row(world, creature, item, false));
        }

        return rows;
    }

    /// <summary>
    /// The same under a TSL filter; a worn item that can be used now also lists on the Useable page.
    /// </summary>
    public static List<InventoryRow> Rows(GameWorld world, CreatureObject creature, TslInventoryFilter filter)
    {
        var rows = new List<InventoryRow>();
        for (var slot = 0; slot < ListedSlots; slot++)
        {
            // Only worn items get the UsableNow extra. On the Useable page a pooled item is listed
            // by base item alone.
            if (creature.Equipment.GetValueOrDefault(slot) is not { Destroyed: false } item
                || !(AcceptsTsl(world.Data, item, filter) || filter == TslInventoryFilter.Useable && UsableNow(world, creature, item)))
            {
                continue;
            }

            rows.Add(Row(world, creature, item, true));
        }

        foreach (var item in RepositoryItems(world, creature))
        {
            if (AcceptsTsl(world.Data, item, filter)) rows.Add(Row(world, creature, item, false));
        }

        return rows;
    }

    private static InventoryRow Row(GameWorld world, CreatureObject creature, ItemObject item, bool equipped)
    {
        // The use rule is worked out when the row is built. A row kept after the party's health
        // changes still carries the old rule and message.
        var (rule, strRef) = UseRule(world, creature, item);
        return new InventoryRow(item, equipped, rule, strRef);
    }

    public static string RowName(InventoryRow row, Func<int, string> strings)
    {
        // An item with no name shows its tag, so a row is never blank.
        var name = string.IsNullOrEmpty(row.Item.Name) ? row.Item.Tag : row.Item.Name;
        return row.Equipped ? name + " (" + strings(CommonStrRefs.Equipped) + ")" : name;
    }

    public static bool Accepts(GameWorld world, CreatureObject creature, ItemObject item, InventoryFilter filter) =>
        filter switch
        {
            InventoryFilter.New => item.NewItem,
            InventoryFilter.Quest => item.Plot,
            InventoryFilter.Equippable => HasSlots(world, item),
            InventoryFilter.Utility => !item.Plot && !HasSlots(world, item) && !DatapadRules.IsDatapad(world.Data, item),
            InventoryFilter.Useable => UsableNow(world, creature, item),
            InventoryFilter.Datapads => DatapadRules.IsDatapad(world.Data, item),
            _ => true
        };

    public static bool AcceptsTsl(Pelbenia.Core.Game.GameData data, ItemObject item, TslInventoryFilter filter)
    {
        var bits = SlotBits(data, item);
        // An arm-slot item with droidorhuman 2 counts as a droid weapon. The Weapons page lists it
        // and the Armor page leaves it out, even though it has armor slot bits.
        var droid = (bits & ArmSlotBits) != 0 && item.BaseInt(data, "droidorhuman") == 2;
        // Base items 53 to 56 make up the TSL Useable page. Misc leaves them out so no item shows
        // on both pages.
        var usable = item.BaseItem is >= 53 and <= 56;
        return filter switch
        {
            TslInventoryFilter.Datapads => DatapadRules.IsDatapad(data, item),
            TslInventoryFilter.Weapons => (bits & WeaponSlotBits) != 0 || droid,
            TslInventoryFilter.Armor => (bits & ArmorSlotBits) != 0 && !droid,
            TslInventoryFilter.Useable => usable,
            TslInventoryFilter.Quests => item.Plot,
            TslInventoryFilter.Misc => !DatapadRules.IsDatapad(data, item) && bits == 0 && !usable,
            _ => true
        };
    }

    /// <summary>baseitems.2da equipableslots, written either in hex or in decimal.</summary>
    internal static int SlotBits(Pelbenia.Core.Game.GameData data, ItemObject item)
    {
        // A base item with no equipableslots value has no slots. So does an unparsable decimal,
        // which gives 0.
        var value = data.Get2DA("baseitems").GetString(item.BaseItem, "equipableslots");
        if (value is null) return 0;
        if (value.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
        {
            var hex = value;
            // The "0x" prefix is cut off before parsing. For example, "0x00C" parses as 12. A
            // malformed hex value throws here rather than giving 0.
            return Convert.ToInt32(hex.Substring(2, hex.Length - 2), 16);
        }

        return int.TryParse(value, out var dec) ? dec : 0;
    }

    private static bool HasSlots(GameWorld world, ItemObject item) => ItemRules.AllowedSlots(world, item).Any();
    private static int ItemType(GameWorld world, ItemObject item) => item.BaseInt(world.Data, "itemtype") ?? 0;

    // flags names the groups checked: medical items, trap kits, and items with a targeted effect.
    // Outside restrict mode a medical item needs no unusable effect property; on TSL it also needs
    // a party member of the race it treats, on K1 it must pass the item limitations.
    public static bool IsItemUsable(GameWorld world, CreatureObject creature, ItemObject item,
        int flags = AllFlags)
    {
        var type = ItemType(world, item);
        if (!item.Plot)
        {
            // A non-plot item is never usable in restrict mode. Plot items skip this check and go
            // on to the effect test below.
            if (world.InRestrictMode) return false;
            if ((flags & MedicalFlag) != 0
                && type is StimItemType or DroidRepairItemType or MedpacItemType or SquadKitItemType)
            {
                // Property 10 is the targeted-effect property. A medical item carrying it as not
                // useable is refused before any race or limitation check.
                if (item.Properties.Exists(p => p.Property == ItemPropertyRows.CastSpell && !p.Useable)) return false;
                // On TSL, race 5 is looked for when the item is a droid repair kit, and race 6 for
                // every other medical type.
                return world.IsTsl ? PartyHasMemberOfRace(world, type == DroidRepairItemType ? 5 : 6)
                    : CanUseItem(world, creature, item, true);
            }
        }

        if ((flags & TrapKitFlag) != 0 && type == TrapKitItemType)
        {
            if (item.Properties.Exists(p => p.Property == TrapProperty && !p.Useable)) return false;
            // A useable trap property needs at least one rank in skill 1. A rank of zero or less
            // refuses the kit.
            if (item.Properties.Exists(p => p.Property == TrapProperty && p.Useable) && creature.Skills[DemolitionsSkill] <= 0) return false;
            return CanUseItem(world, creature, item, true);
        }

        var plot = item.Plot;
        // A non-plot item's effect must be marked useable; a plot item's need not be. Either way
        // the effect has to be installed.
        var effect = item.Properties.Find(p => p.Property == ItemPropertyRows.CastSpell && (plot || p.Useable) && item.IsInstalled(p));
        if (effect is null || (flags & OtherFlag) == 0) return false;
        // These droid and forearm types are only usable while worn.
        if (type is DroidUtilityItemType or DroidShieldItemType or ForearmBandsItemType
            && !creature.Equipment.ContainsValue(item)) return false;
        var spells = world.Data.Get2DA("spells");
        // A subtype outside the spells table is refused before the row lookup. The spell must also
        // have itemtargeting 1.
        if (effect.Subtype < 0 || effect.Subtype >= spells.RowCount
            || spells.GetInt(effect.Subtype, "itemtargeting") != 1) return false;
        return CanUseItem(world, creature, item, true);
    }

    public static bool PartyHasMemberOfRace(GameWorld world, int race)
    {
        var members = world.PartyMembers;
        for (var i = 0; i < members.Count; i++)
        {
            if (members[i].Race == race) return true;
        }

        return false;
    }

    public static bool UsableNow(GameWorld world, CreatureObject creature, ItemObject item) =>
        IsItemUsable(world, creature, item, AllFlags) && CanUseItem(world, creature, item, true);

    /// <summary>itemskill limitations - ItemLimitations.CanUse.</summary>
    public static bool CanUseItem(GameWorld world, CreatureObject creature, ItemObject item, bool strict = true) =>
        ItemLimitations.CanUse(world, creature, item, strict);

    /// <summary>
    /// What a Use press on the item does, with the string its message shows (0 where there is none).
    /// A Medpac treats only a non-droid and a Droid Repair Kit only a droid, each short of full
    /// health or poisoned; a Squad Kit asks that one of the leading three be hurt, except for a
    /// TSL droid.
    /// </summary>
    public static (InventoryUseRule Rule, int StrRef) UseRule(GameWorld world, CreatureObject creature, ItemObject item)
    {
        if (!IsItemUsable(world, creature, item, AllFlags))
        {
            // An item with equipment slots points the player to the equip screen. Anything else
            // just reads as not usable.
            return (InventoryUseRule.Message, HasSlots(world, item) ? EquipFromEquipScreenStrRef : NotUsableStrRef);
        }

        var tsl = world.IsTsl;
        var droid = EquipRules.IsDroid(creature);
        var type = ItemType(world, item);
        if (type == SquadKitItemType)
        {
            // On TSL a droid may always use a squad kit, with no hurt check.
            if (tsl && droid) return (InventoryUseRule.Use, 0);
            var party = world.PartyMembers;
            // Only the creature itself and party members at index 1 and 2 are checked. Any members
            // past the third are ignored.
            var hurt = ActionBar.Hurt(creature)
                || party.Count > 1 && ActionBar.Hurt(party[1])
                || party.Count > 2 && ActionBar.Hurt(party[2]);
            return hurt ? (InventoryUseRule.Use, 0)
                : (InventoryUseRule.Message, NobodyInjuredStrRef(world.Data.Install.Game));
        }

        if (type is not (MedpacItemType or DroidRepairItemType)) return (InventoryUseRule.Use, 0);
        // A medical item is refused with the full-health message unless the creature is below max
        // hit points, counting temporary ones, or is poisoned.
        if (!(creature.HitPointsWithTemporary < creature.MaxHitPoints || creature.Poisoned))
        {
            return (InventoryUseRule.Message, FullHealthStrRef);
        }

        // The kit must match the patient. A droid takes only the repair kit and a non-droid only
        // the medpac.
        return droid == (type == DroidRepairItemType) ? (InventoryUseRule.Use, 0) : (InventoryUseRule.Message, NotUsableStrRef);
    }

    /// <summary>The Use button lights for a usable row while the leader's item-use timer has run out.</summary>
    public static bool UseButtonLit(InventoryRow selected, CreatureObject leader) =>
        selected is not null && selected.Usable && leader is not null && leader.ItemUseTimerMs <= 0f;

    // The K1 inventory movie's own filter names, in its `show` order.
    private static readonly int[] FilterNames =
    {
        41822, /*All*/ 42165, /*New*/ 41818, /*Quest*/ 41821, /*Equippable*/ 41819, /*Utility*/ 41820, /*Useable*/ 48543 /*Datapads*/
    };
    public const int PartyInventoryStrRef = 32171;
    public const int ShowStrRef = 42359;
    public const int EquipFromEquipScreenStrRef = 42485;
    public const int NotUsableStrRef = 42486;
    public const int FullHealthStrRef = 42499;
    public const int NobodyInjuredK1StrRef = 48494;
    public const int NobodyInjuredTslStrRef = 48731;
    public const int OneItemPerRoundStrRef = 42409;
    public const int OpenTutorialRow = 20;
    public const float ItemUseTimerMs = 3000f;

    // baseitems.2da itemtype.
    public const int MedpacItemType = 45;
    public const int DroidRepairItemType = 26;
    public const int SquadKitItemType = 47;
    public const int StimItemType = 25;
    public const int TrapKitItemType = 28;
    public const int DroidUtilityItemType = 12;
    public const int DroidShieldItemType = 13;
    public const int ForearmBandsItemType = 20;

    // The TSL screen's filters, in its `show` order.
    public static readonly TslInventoryFilter[] PelbeniaFilters =
    {
        TslInventoryFilter.All, TslInventoryFilter.Datapads, TslInventoryFilter.Weapons,
        TslInventoryFilter.Armor, TslInventoryFilter.Useable, TslInventoryFilter.Quests,
        TslInventoryFilter.Misc
    };

    /// <summary>Steps through the TSL filters; past Misc the cycle starts over.</summary>
    public static TslInventoryFilter NextPelbenia(TslInventoryFilter filter, int step = 1)
    {
        // An unknown filter gives index -1, so Max starts it from All. The double modulo keeps a
        // negative step in range: from All with step -1, (0 - 1) % 7 is -1, plus 7 and mod 7 gives
        // 6, which is Misc.
        var index = Math.Max(0, Array.IndexOf(PelbeniaFilters, filter));
        var count = PelbeniaFilters.Length;
        return PelbeniaFilters[((index + step) % count + count) % count];
    }

    /// <summary>A label off the game's own table.</summary>
    public static string PelbeniaFilterName(TslInventoryFilter filter, GameKind game, Func<int, string> strings)
    {
        var strRef = filter switch
        {
            TslInventoryFilter.Datapads => 48543u,
            TslInventoryFilter.Weapons => 48544u,
            TslInventoryFilter.Armor => 48545u,
            TslInventoryFilter.Useable => 48546u,
            TslInventoryFilter.Quests => 48783u,
            TslInventoryFilter.Misc => 48547u,
            _ => 48549u
        };
        return PelbeniaStrings.Get(game, strRef, s => strings((int)s));
    }

    private const int TrapProperty = 46;
    private const int DemolitionsSkill = 1;

    // The equipment slots listed, and the equipableslots masks the TSL filters read.
    public const int ListedSlots = 14;
    private const int WeaponSlotBits = 16 | 32;
    private const int ArmSlotBits = 128 /*ARM_L*/ | 256 /*ARM_R*/;
    private const int ArmorSlotBits = 1 | 2 | 8 | 128 | 256 | 512 | 1024;

    // IsItemUsable's groups.
    public const int MedicalFlag = 1;
    public const int TrapKitFlag = 2;
    public const int OtherFlag = 4;
    public const int AllFlags = 255;
}
