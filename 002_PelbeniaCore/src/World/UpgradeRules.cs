/*
 * Moves upgradeable items in and out of the party's hands for an upgrade screen and builds the
 * screen's slot preview. UpgradeRules gathers candidate items, which are items equipped on the
 * player and selectable party members or loose in party inventory. It sorts them into upgrade
 * categories and derives per-slot rows, templates, icons and alpha from the upgrade and crystal
 * tables plus the item's installed-upgrade bit mask. UpgradeHold.TakeOut detaches an item, and for
 * two-weapon use its paired hand, and remembers where it came from. Return must be called later on
 * the same hold to put the item back or send it to party inventory.
 */
using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Game;
using Pelbenia.Core.Resources;
using Pelbenia.Core.Ui;

namespace Pelbenia.Core.World;

/// <summary>
/// Where Return left the item: the creature and slot it was equipped into, or a null owner and slot
/// -1 when it went to party inventory.
/// </summary>
public sealed record UpgradeReturn(ItemObject Item, CreatureObject? Owner, int Slot);

/// <summary>
/// Records where an item taken out for upgrading came from, so Return can re-equip it and any
/// paired weapon; a hold with no owner stands for a loose inventory item.
/// </summary>
public sealed class UpgradeHold
{
    private readonly GameWorld _world;
    /// <summary>
    /// Right-hand slot of the weapon set that held the source slot, or -1 when the source had no
    /// owner or was not a weapon slot.
    /// </summary>
    private readonly int _rightSlot;

    private UpgradeHold(GameWorld world, CreatureObject? owner, int ownerSlot,
        ItemObject? partner, int partnerSlot, int rightSlot)
    {
        _world = world;
        Owner = owner;
        OwnerSlot = ownerSlot;
        Partner = partner;
        PartnerSlot = partnerSlot;
        _rightSlot = rightSlot;
    }

    /// <summary>
    /// Cleared by ToInventory once the item has been sent to inventory instead of re-equipped.
    /// </summary>
    public CreatureObject? Owner { get; private set; }

    public int OwnerSlot { get; private set; }

    /// <summary>
    /// Other hand's weapon, detached alongside the item in two-weapon mode, with the slot it came
    /// from; null and -1 otherwise.
    /// </summary>
    public ItemObject? Partner { get; }

    public int PartnerSlot { get; }

    /// <summary>
    /// One right/left pair per weapon set: two pairs when the world has weapon sets enabled, one
    /// otherwise.
    /// </summary>
    public static (int RightHand, int LeftHand)[] WeaponSets(GameWorld world) =>
        world.WeaponSetsEnabled ? [(InventorySlots.RightWeapon, InventorySlots.LeftWeapon), (InventorySlots.RightWeapon2, InventorySlots.LeftWeapon2)] : [(InventorySlots.RightWeapon, InventorySlots.LeftWeapon)];

    public static (ItemObject Item, UpgradeHold Hold) TakeOut(
        GameWorld world, UpgradeSource source, bool twoWeapon)
    {
        ItemObject item = source.Item;
        CreatureObject? owner = source.Owner;
        // No owner means the item sits in party inventory, so one unit is split off a stack and no
        // slot information is kept.
        if (owner == null)
            return (UpgradeRules.TakeOne(world, item),
                new UpgradeHold(world, null, -1, null, -1, -1));

        ItemObject? partner = null;
        int partnerSlot = -1;
        int rightSlot = -1;
        // Finds the weapon set holding the source slot; a non-weapon slot leaves rightSlot at -1
        // and no partner.
        foreach (var (right, left) in WeaponSets(world))
        {
            if (source.Slot != right && source.Slot != left) continue;
            rightSlot = right;
            // A partner is taken only when twoWeapon is set and the set's left hand holds a live
            // item. If the source is the right hand, that left item is the partner; if the source
            // is the left hand, the right item is the partner when it is live.
            if (!twoWeapon || !owner.Equipment.TryGetValue(left, out var other) || other.Destroyed)
                break;
            if (source.Slot == right)
                (partner, partnerSlot) = (other, left);
            else if (owner.Equipment.TryGetValue(right, out var main) && !main.Destroyed)
                (partner, partnerSlot) = (main, right);
            break;
        }

        // Both items are detached, so the upgrade screen works on them outside the creature's
        // equipment.
        ItemRules.Detach(item, world);
        if (partner != null) ItemRules.Detach(partner, world);
        return (item, new UpgradeHold(world, owner, source.Slot, partner, partnerSlot, rightSlot));
    }

    /// <summary>
    /// Re-equips the item where it came from when the owner can still wield it, otherwise sends it
    /// to party inventory; a detached partner is always put back, either equipped or in inventory.
    /// </summary>
    public UpgradeReturn Return(ItemObject item)
    {
        CreatureObject? owner = Owner;
        if (owner == null)
        {
            UpgradeRules.GiveBack(_world, item);
            return new UpgradeReturn(item, null, -1);
        }

        // The equip check goes through HandOf, so a second-set slot is tested 14 lower.
        bool own = EquipRules.CanEquipItem(_world, owner, item, HandOf(OwnerSlot));
        ItemObject? partner = Partner;
        if (partner != null)
        {
            // The item came from the right hand. If it can no longer be equipped, its left-hand
            // partner moves into the right hand instead; otherwise both return to their own slots,
            // right hand first.
            if (OwnerSlot == _rightSlot)
            {
                if (!own)
                {
                    Equip(owner, partner, _rightSlot);
                    return ToInventory(item);
                }
                Equip(owner, item, _rightSlot);
                Equip(owner, partner, PartnerSlot);
                return new UpgradeReturn(item, owner, OwnerSlot);
            }
            // The item came from the left hand, so its right-hand partner goes back first and the
            // item then tries its old left slot below.
            Equip(owner, partner, _rightSlot);
        }

        // If the owner cannot use the item or Place refuses the slot, the item goes to inventory
        // and the hold forgets the owner.
        if (own && Place(owner, item, OwnerSlot))
            return new UpgradeReturn(item, owner, OwnerSlot);
        return ToInventory(item);
    }

    private static bool SecondSet(int slot) => slot is >= InventorySlots.RightWeapon2 and <= InventorySlots.LeftWeapon2;

    /// <summary>
    /// Second-set slots are shifted down by 14 for the equip and allowed-slot checks; any other
    /// slot is returned unchanged.
    /// </summary>
    private static int HandOf(int slot) => SecondSet(slot) ? slot - 14 : slot;

    /// <summary>
    /// First-set slots go through the normal equip rules. Second-set slots are filled directly: the
    /// item must be equippable, allowed in the shifted slot, and the target slot must be empty. The
    /// item is then detached, stored, given the owner's id and area, and the owner's
    /// equipment-changed event fires.
    /// </summary>
    private bool Place(CreatureObject owner, ItemObject item, int slot)
    {
        if (!SecondSet(slot))
            return ItemRules.Equip(_world, owner, item, slot);
        if (item.NonEquippable || !ItemRules.AllowedSlots(_world, item).Contains(HandOf(slot))
            || owner.Equipment.ContainsKey(slot))
            return false;
        ItemRules.Detach(item, _world);
        owner.Equipment[slot] = item;
        item.Possessor = owner.Id;
        item.AreaId = owner.AreaId;
        owner.RaiseEquipmentChanged();
        return true;
    }

    private void Equip(CreatureObject owner, ItemObject item, int slot)
    {
        // A piece that cannot be placed is handed to party inventory instead.
        if (!Place(owner, item, slot)) UpgradeRules.GiveBack(_world, item);
    }

    private UpgradeReturn ToInventory(ItemObject item)
    {
        // Clearing Owner and OwnerSlot makes the hold reflect that the item now sits in inventory.
        Owner = null;
        OwnerSlot = -1;
        UpgradeRules.GiveBack(_world, item);
        return new UpgradeReturn(item, null, -1);
    }
}

public static class UpgradeRules
{
    /// <summary>
    /// Talk-table string references used for screen text and the tooltip lines built below.
    /// </summary>
    public const int UpgradesStrRef = 42026;
    public const int FeatWarningStrRef = 42489;
    public const int SpecialPropertiesStrRef = 1545;
    public const int AttackStrRef = 375;

    public const int DoubleSaberItemType = 39;
    public const int ShortSaberItemType = 40;
    public const int LongSaberItemType = 41;

    /// <summary>
    /// Equipment slots scanned per creature when weapon sets are off; with them on, Sources scans
    /// 20.
    /// </summary>
    public const int EquipSlots = 18;

    /// <summary>
    /// Property id that UpgradeText writes as a paired attack and damage bonus instead of the
    /// generic name and values.
    /// </summary>
    private const int EnhancementProperty = 5;

    public static UpgradeCategory CategoryOfType(int upgradeType) => upgradeType switch
    {
        0 => UpgradeCategory.Lightsaber,
        >= 1 and <= 3 => UpgradeCategory.Melee,
        >= 4 and <= 7 => UpgradeCategory.Ranged,
        8 or 9 => UpgradeCategory.Armor,
        _ => UpgradeCategory.None,
    };

    /// <summary>An item's properties with the passive ones first, then the active ones.</summary>
    public static IEnumerable<ItemProperty> PassiveThenActive(ItemObject item) =>
        item.Properties.Where(p => ItemPropertyRows.IsPassive(p.Property))
            .Concat(item.Properties.Where(p => !ItemPropertyRows.IsPassive(p.Property)));

    /// <summary>
    /// Each property's UpgradeType indexes the upgrade table, and negative, 255 or out-of-range
    /// indices are ignored. The last property with a known category wins, so active properties,
    /// visited after passive ones, override them; an item with none returns None.
    /// </summary>
    public static UpgradeCategory Category(GameData data, ItemObject item)
    {
        IReadOnlyList<UpgradeRow> upgrades = UpgradeTables.Of(data).Upgrades;
        UpgradeCategory found = UpgradeCategory.None;
        foreach (ItemProperty p in PassiveThenActive(item))
        {
            if (p.UpgradeType is < 0 or 255
                || p.UpgradeType >= upgrades.Count) continue;
            UpgradeCategory category = CategoryOfType(upgrades[p.UpgradeType].UpgradeType);
            if (category != UpgradeCategory.None) found = category;
        }
        return found;
    }

    /// <summary>Display slots a category actually uses.</summary>
    public static int[] UsedSlots(UpgradeCategory category) => category switch
    {
        UpgradeCategory.Lightsaber or UpgradeCategory.Melee => [0, 1, 2],
        UpgradeCategory.Ranged => [0, 1, 2, 3],
        UpgradeCategory.Armor => [1, 2],
        _ => [],
    };

    /// <summary>
    /// Lightsaber and melee use prefix 3 and all others 4, followed by the one-based slot; for
    /// example, Ranged slot 2 gives "43" and Melee slot 0 gives "31".
    /// </summary>
    public static string SlotSuffix(UpgradeCategory category, int slot) =>
        (category is UpgradeCategory.Lightsaber or UpgradeCategory.Melee ? "3" : "4") + (slot + 1);

    /// <summary>Every upgrade-bearing item the party could offer: equipped items of
    /// the player and every selectable party member, plus every loose item in the shared
    /// party inventory. The sources' items are the live objects, so a takeout mutates them
    /// in place wherever they are.</summary>
    public static List<UpgradeSource> Sources(GameWorld world)
    {
        var sources = new List<UpgradeSource>();
        // Two more slots are scanned when weapon sets are enabled.
        int slots = world.WeaponSetsEnabled ? 20 : EquipSlots;
        CreatureObject? player = world.Player;
        if (player != null) AddEquipped(sources, player, slots);
        // Party member indices 0 to 31 are checked, and only selectable ones count; the player's
        // own creature is skipped so its equipment is not listed twice.
        for (int npc = 0; npc < 32; npc++)
            if (world.Party.Available.TryGetValue(npc, out PartyNpc? state) && state.Selectable)
            {
                CreatureObject? creature = world.NpcObject(npc);
                if (creature != null && creature != world.Player) AddEquipped(sources, creature, slots);
            }
        // Loose items carry no owner and slot -1, which TakeOut treats as inventory items.
        foreach (ItemObject item in InventoryRules.PartyItems(world))
            sources.Add(new UpgradeSource(item, null, -1));
        return sources;
    }

    private static void AddEquipped(List<UpgradeSource> sources, CreatureObject creature, int slots)
    {
        for (int slot = 0; slot < slots; slot++)
            if (creature.Equipment.TryGetValue(slot, out ItemObject? item) && !item.Destroyed)
                sources.Add(new UpgradeSource(item, creature, slot));
    }

    /// <summary>
    /// Rebuilds the full source list and classifies every item on each call.
    /// </summary>
    public static List<UpgradeSource> ItemsFor(GameWorld world, UpgradeCategory category) =>
        Sources(world).Where(s => Category(world.Data, s.Item) == category).ToList();

    /// <summary>Which categories some upgradeable item actually exists for, indexed by the
    /// category's value - the picker greys the rest, so a button shown at all has items
    /// behind it.</summary>
    public static bool[] AvailableCategories(GameWorld world)
    {
        // Sized 5 and indexed by category value; None is forced false at the end because
        // uncategorised items also set it.
        var available = new bool[5];
        foreach (UpgradeSource source in Sources(world))
            available[(int)Category(world.Data, source.Item)] = true;
        available[(int)UpgradeCategory.None] = false;
        return available;
    }

    /// <summary>
    /// Returns -1 when the base item has no itemtype value.
    /// </summary>
    public static int ItemType(GameData data, ItemObject item) => item.BaseInt(data, "itemtype") ?? -1;

    /// <summary>
    /// Finds the crystal row whose saber tag for this item's type matches the item's tag, ignoring
    /// case; empty or missing saber entries never match, and no match gives -1.
    /// </summary>
    public static int ColourRow(GameData data, ItemObject item)
    {
        int type = ItemType(data, item);
        foreach (CrystalRow crystal in UpgradeTables.Of(data).Crystals)
        {
            string? saber = crystal.SaberFor(type);
            if (saber != null && saber.Length > 0
                && string.Equals(saber, item.Tag, StringComparison.OrdinalIgnoreCase))
                return crystal.Row;
        }
        return -1;
    }

    public static bool CanOpen(GameData data, ItemObject item, UpgradeCategory category)
    {
        // Outside the Lightsaber to Armor range the screen cannot open, and a lightsaber also
        // needs a known colour crystal row.
        if (category < UpgradeCategory.Lightsaber || category > UpgradeCategory.Armor) return false;
        return category != UpgradeCategory.Lightsaber || ColourRow(data, item) >= 0;
    }

    /// <summary>A fitted upgrade's "Special properties" line with its resolved value, the
    /// way the tooltip writes an item's own properties.</summary>
    public static string UpgradeText(GameData data, ItemObject item, int row)
    {
        string S(int strRef) => data.Tlk.GetString((uint)strRef);
        var lines = new List<string>();
        foreach (ItemProperty p in PassiveThenActive(item))
        {
            // Only properties tagged with this upgrade row belong to the fitted upgrade.
            if (p.UpgradeType != row) continue;
            // Enhancement is written as matching attack and damage bonuses from its cost value;
            // for example, cost 2 gives the attack text +2 and the damage text +2.
            if (p.Property == EnhancementProperty)
            {
                lines.Add($"{S(AttackStrRef)} +{p.CostValue}, {S(CommonStrRefs.Damage)} +{p.CostValue}");
                continue;
            }
            string name = ItemDescription.PropertyName(data, p);
            string subtype = ItemDescription.PropertySubtypeName(data, p);
            string cost = ItemDescription.PropertyCostName(data, p);
            // Empty subtype or cost names are dropped, so the line reads name: subtype cost,
            // param, shrinking to just the name when all of these are empty.
            string detail = string.Join(" ",
                new[] { subtype, cost }.Where(s => s.Length > 0));
            string param = ItemDescription.PropertyParamName(data, p);
            string line = detail.Length > 0 ? name + ": " + detail : name;
            if (param.Length > 0) line += ", " + param;
            lines.Add(line);
        }
        // When no property matches, the result is an empty string rather than a bare heading.
        return lines.Count == 0 ? "" : S(SpecialPropertiesStrRef) + ":\n" + string.Join("\n", lines);
    }

    /// <summary>
    /// Always returns four previews; slots the category does not use keep row -1 and an empty
    /// template.
    /// </summary>
    public static UpgradeSlotPreview[] PreviewSlots(GameData data, ItemObject item, UpgradeCategory? category = null)
    {
        UpgradeCategory cat = category ?? Category(data, item);
        UpgradeTables tables = UpgradeTables.Of(data);
        var slots = new UpgradeSlotPreview[4];
        for (int s = 0; s < 4; s++)
            slots[s] = new UpgradeSlotPreview(s, UpgradeTables.Slot(cat, s), -1, null, null, "");
        if (cat == UpgradeCategory.None) return slots;

        // A lightsaber's colour fills display slot 1 from its crystal row, not from the
        // installed-upgrade mask.
        if (cat == UpgradeCategory.Lightsaber)
        {
            int colourRow = ColourRow(data, item);
            if (colourRow >= 0)
                slots[1] = Filled(slots[1], colourRow, tables.Crystals[colourRow].Template);
        }

        int[] used = UsedSlots(cat);
        // Each upgrade row lands in the first used slot not yet filled whose definition has the
        // same upgrade type. A row that is not installed only records its number, so a later row
        // of that type can still take the slot.
        foreach (UpgradeRow upgrade in tables.Upgrades)
        {
            int target = -1;
            foreach (int s in used)
                if (!slots[s].Filled && slots[s].Def.UpgradeType is >= 0
                    && slots[s].Def.UpgradeType == upgrade.UpgradeType)
                { target = s; break; }
            if (target < 0) continue;
            // Installed rows are bits in the item's Upgrades mask, so only rows 0 to 31 can be
            // installed; for example, row 3 is installed when bit value 8 is set.
            bool installed = upgrade.Row is >= 0 and < 32
                && (item.Upgrades & (1 << upgrade.Row)) != 0;
            slots[target] = installed
                ? Filled(slots[target], upgrade.Row, upgrade.Template)
                : slots[target] with { Row = upgrade.Row };
        }
        return slots;

        // Reads the upgrade's UTI, and if it cannot be read the slot keeps only the row. Otherwise
        // the slot gets the lower-cased template, an icon from the base item and variation values,
        // and the localized name resolved through the talk table.
        UpgradeSlotPreview Filled(UpgradeSlotPreview slot, int row, string template)
        {
            GffFile? uti = data.TryReadGff(template, ResourceType.Uti);
            if (uti == null) return slot with { Row = row };
            GffStruct root = uti.Root;
            int variation = root.GetInt("ModelVariation", 0);
            return slot with
            {
                Row = row, Template = template.ToLowerInvariant(),
                Icon = ItemRules.Icon(data, root.GetInt("BaseItem", 0),
                    variation, root.GetInt("TextureVar", 0)),
                Name = GameText.Display(data.Install.Game,
                    root.GetLocString("LocalizedName")?.Resolve(data.Tlk) ?? ""),
            };
        }
    }

    /// <summary>Per-slot display alpha for the mod preview: full strength everywhere except
    /// a slot whose matching upgrade is not installed and not held by the party, which is
    /// faded to a quarter.</summary>
    public static float[] PreviewAlpha(GameWorld world, ItemObject item, UpgradeCategory? category = null)
    {
        GameData data = world.Data;
        UpgradeCategory cat = category ?? Category(data, item);
        var alpha = new float[] { 1f, 1f, 1f, 1f };
        // Lightsaber and uncategorised previews are never faded.
        if (cat == UpgradeCategory.None || cat == UpgradeCategory.Lightsaber) return alpha;

        UpgradeTables tables = UpgradeTables.Of(data);
        var claimed = new bool[4];
        // Slot matching mirrors PreviewSlots, with claimed in place of filled: a slot is claimed
        // only when its installed upgrade's UTI can be read. Each row that lands on a slot resets
        // its alpha, so the last row to land there decides the fade.
        foreach (UpgradeRow upgrade in tables.Upgrades)
        {
            int target = -1;
            foreach (int s in UsedSlots(cat))
            {
                UpgradeSlotDef def = UpgradeTables.Slot(cat, s);
                if (!claimed[s] && def.UpgradeType is >= 0 && def.UpgradeType == upgrade.UpgradeType)
                { target = s; break; }
            }
            if (target < 0) continue;
            alpha[target] = 1f;
            bool installed = upgrade.Row is >= 0 and < 32
                && (item.Upgrades & (1 << upgrade.Row)) != 0;
            if (installed)
                claimed[target] = data.TryReadGff(upgrade.Template, ResourceType.Uti) != null;
            else if (FindPartyItem(world, upgrade.Template) == null)
                alpha[target] = 0.25f;
        }
        return alpha;
    }

    public static ItemObject? FindPartyItem(GameWorld world, string tag)
    {
        foreach (ItemObject item in InventoryRules.PartyItems(world))
            if (string.Equals(item.Tag, tag, StringComparison.OrdinalIgnoreCase))
                return item;
        return null;
    }

    /// <summary>One unit split off a stack, the rest staying where it was; a single item
    /// leaves whole.</summary>
    public static ItemObject TakeOne(GameWorld world, ItemObject item)
    {
        // Stacks of two or more give up a one-unit split and the rest stays in place; a single
        // item is detached whole and its NewItem flag cleared.
        if (item.StackSize >= 2) return ItemRules.Split(world, item, 1);
        ItemRules.Detach(item, world);
        item.NewItem = false;
        return item;
    }

    public static void GiveBack(GameWorld world, ItemObject item)
    {
        // The item is detached before being added to party inventory, whatever currently holds it.
        ItemRules.Detach(item, world);
        ItemRules.AddToParty(world, item, null, false, false, true);
    }
}

/// <summary>
/// Mutable state of one upgrade slot on the screen: Row -1 and an empty Template mean nothing is
/// fitted, and Alpha starts at full strength. Setters are internal, so only this assembly updates
/// it.
/// </summary>
public sealed class UpgradeSlot(int index, UpgradeSlotDef def)
{
    public int Index { get; } = index;

    public UpgradeSlotDef Def { get; } = def;

    public ItemObject? Item { get; internal set; }

    public int Row { get; internal set; } = -1;

    public string Template { get; internal set; } = "";

    public float Alpha { get; internal set; } = 1f;
}
