using System;
using System.Collections.Generic;
using System.Linq;
using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Game;
using Pelbenia.Core.Resources;

namespace Pelbenia.Core.World;

/// <summary>
/// Stores and shopping. Per-item values, the store's markup/markdown prices, the confirmation limits,
/// buying/selling units between a store and a customer, and the list filters/sorts the dialogs apply.
/// </summary>
public static class StoreRules
{
    /// <summary>The GIT struct type of a store instance.</summary>
    public const uint StoreListStructId = 11;

    /// <summary>BuySellFlag value of a store that both buys and sells.</summary>
    public const int BuyAndSell = 1 | 2;

    /// <summary>
    /// The same name is both the GFF field read from a template or save and the key in the store's
    /// Scripts map.
    /// </summary>
    public const string OnOpenStore = "OnOpenStore";

    public const int BuyStrRef = 32132;             // "Buy"
    public const int SellStrRef = 32130;            // "Sell"
    public const int ShowSellListStrRef = 41938;    // "Show Sell List"
    public const int ShowBuyListStrRef = 41937;     // "Show Buy List"
    public const int ItemCostStrRef = 41943;        // "Item Cost:"
    public const int ItemValueStrRef = 41945;       // "Item Value:"
    public const int InfiniteStrRef = 41951;        // "Infinite"
    public const int NotEnoughCreditsStrRef = 41950;    // "You don't have enough credits."
    public const int ConfirmBuyStrRef = 42020;          // "Item Cost Exceeds %limit%. Are you sure?"
    public const int ConfirmSellStrRef = 41985;         // "Item Value Exceeds %limit%. Are you sure?"
    public const int BuyItemStrRef = 125552;            // "Buy Item"  (TSL)
    public const int SellItemStrRef = 125553;           // "Sell Item" (TSL)
    public const int CreditsStrRef = 5766;              // "Credits"
    public const int InStockStrRef = 48550;             // "In Stock:" (TSL)
    public const int InInventoryStrRef = 49136;         // "In Inventory:" (TSL)
    public const int ConfirmEquippedSellStrRef = 105896;    // sell-an-equipped-item confirmation (TSL)
    public const int CannotSellEquipmentStrRef = 125628;    // "equipped and can't be removed" (TSL)
    public static readonly uint[] FilterStrRefs = { 48549, 48544, 48545, 48547 };    // "Show: All/Weapon/Armor/Misc" (TSL)
    public const int FilterCaptionStrRef = 48548;       // "Show:" (TSL)
    /// <summary>
    /// Slots 14 to 17 are left out, so items worn there never become equipped sale rows and never
    /// count in EquippedCopies.
    /// </summary>
    public static readonly int[] SellableEquipmentSlots = { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 18, 19 };

    /// <summary>
    /// Equip-slot bits that place an item on the weapon/armor pages: weapons are bits 4|5,
    /// armor 0|1|3|7|8|9|10. Everything else is miscellaneous.
    /// </summary>
    public const int WeaponSlotMask = 1 << 4 | 1 << 5;
    /// <summary>
    /// An item whose only slot bits lie outside both masks, such as bit 2 alone or bit 6, shows
    /// under All only, because Misc needs a mask of 0.
    /// </summary>
    public const int ArmorSlotMask = 1 << 0 | 1 << 1 | 1 << 3
                                   | 1 << 7 | 1 << 8 | 1 << 9 | 1 << 10;

    /// <summary>Whether an item is listed under the given filter - equip-slot bit matching.</summary>
    public static bool PassesFilter(GameData data, ItemObject item, StoreFilter filter)
    {
        if (filter == StoreFilter.All) return true;
        // An out-of-range base item fails every filter but All, and this check runs before
        // SlotBits looks up its baseitems row.
        if (item.BaseItem < 0 || item.BaseItem >= data.Get2DA("baseitems").RowCount) return false;
        int mask = InventoryRules.SlotBits(data, item);
        return filter switch
        {
            StoreFilter.Weapons => (mask & WeaponSlotMask) != 0,
            StoreFilter.Armor => (mask & ArmorSlotMask) != 0,
            StoreFilter.Misc => mask == 0,
            _ => true,
        };
    }

    /// <summary>
    /// Whether two inventory items count as the same item: same base item and the stack rules together.
    /// </summary>
    public static bool Matches(ItemObject a, ItemObject b) =>
        a.BaseItem == b.BaseItem && ItemRules.CanStack(a, b);

    /// <summary>Stock of a store row against owned items: -1 = infinite, 0 = none, else the matched stack's size.</summary>
    public static int MatchingStack(IEnumerable<ItemObject> items, ItemObject item)
    {
        // The first live match decides. An infinite row reports -1 whatever its StackSize.
        foreach (var owned in items)
            if (!owned.Destroyed && Matches(owned, item))
                return owned.Infinite ? -1 : owned.StackSize;
        return 0;
    }

    /// <summary>
    /// Copies of an item worn in the sellable slots by the first three party members.
    /// </summary>
    public static int EquippedCopies(GameWorld world, ItemObject item)
    {
        int copies = 0;
        var party = world.PartyMembers;
        // Only party members 0 to 2 are counted, however large the party is.
        for (int c = 0; c < party.Count && c < 3; c++)
            foreach (int slot in SellableEquipmentSlots)
                if (party[c].Equipment.TryGetValue(slot, out var worn) && !worn.Destroyed && Matches(worn, item))
                    copies++;
        return copies;
    }

    /// <summary>
    /// Whether a wearer's appearance keeps an equip slot locked shut.
    /// </summary>
    public static bool SlotLocked(GameData data, CreatureObject wearer, int slot) =>
        (EquipRules.AppearanceLockMask(data, wearer.AppearanceType) & (1 << slot)) != 0;

    /// <summary>
    /// An item's value: the base item's cost multiplier * AddCost, truncated to int; a result of 0 or 1
    /// counts as 1, and every plot item is worth nothing.
    /// </summary>
    public static int Value(GameData data, ItemObject item) => Value(data, item.BaseItem, item.AddCost, item.Plot);
    public static int Value(GameData data, int baseItem, int addCost, bool plot)
    {
        // Plot returns before the minimum-of-1 rule, so a plot item is worth exactly 0.
        if (plot) return 0;
        // Example: a multiplier of 1.5 and an AddCost of 10 give 15, and 2.9 truncates to 2.
        // AddCost is read as unsigned before the multiply.
        int price = (int)(long)Math.Truncate((double)data.CostMultiplier(baseItem) * (uint)addCost);
        // A negative price is huge as a uint, so it is returned unchanged. Only 0 and 1 are raised
        // to 1.
        return (uint)price <= 1 ? 1 : price;
    }

    /// <summary>
    /// What a customer pays for a store item - value*(markup+bonus)/100 - and is paid for their own -
    /// value*(markdown+bonus)/100. Both truncate per unit.
    /// </summary>
    public static uint BuyPrice(GameData data, StoreObject store, ItemObject item) =>
        Percent(Value(data, item), store.MarkUp + store.BonusMarkUp);
    /// <summary>
    /// The price is per unit; StackSize never enters it.
    /// </summary>
    public static uint SellPrice(GameData data, StoreObject store, ItemObject item) =>
        Percent(Value(data, item), store.MarkDown + store.BonusMarkDown);

    /// <summary>The world-aware prices - a "StoreBuyPrice"/"StoreSellPrice" rule hook may override them.</summary>
    public static uint BuyPrice(GameWorld world, StoreObject store, ItemObject item, CreatureObject customer)
    {
        uint price = BuyPrice(world.Data, store, item);
        // The hook gets the combined markup, the item value, the stack size and this computed
        // price as its default.
        return world.RuleHooked("StoreBuyPrice") ? HookedPrice(world, "StoreBuyPrice", store, item, customer, "markup", store.MarkUp + store.BonusMarkUp, price) : price;
    }
    public static uint SellPrice(GameWorld world, StoreObject store, ItemObject item, CreatureObject customer)
    {
        uint price = SellPrice(world.Data, store, item);
        return world.RuleHooked("StoreSellPrice") ? HookedPrice(world, "StoreSellPrice", store, item, customer, "markdown", store.MarkDown + store.BonusMarkDown, price) : price;
    }

    /// <summary>
    /// A null customer is passed as 0x7F000000, the same id GiveUnit uses for the invalid object.
    /// </summary>
    private static uint HookedPrice(GameWorld world, string rule, StoreObject store, ItemObject item, CreatureObject customer, string percentName, int percent, uint price) =>
        (uint)world.RunRuleHook(rule, new RuleInputs()
            .Object("item", item.Id).Object("store", store.Id).Object("customer", customer?.Id ?? 0x7F000000u)
            .Int("value", Value(world.Data, item)).Int(percentName, percent).Int("stack", item.StackSize), (int)price);

    /// <summary>
    /// The product is taken in int before the unsigned division. Example: value 15 at 150 percent
    /// gives 2250 / 100 = 22.
    /// </summary>
    private static uint Percent(int value, int percent) => (uint)(value * percent) / 100;

    /// <summary>
    /// The amount over which a transaction asks for confirmation: buying asks over 50 per total level
    /// (150 in Expensive mode), selling over the lower of that and 5 times the per-level rate; Never asks nothing.
    /// </summary>
    public static int BuyLimit(CreatureObject player) => BuyLimit(player, StoreConfirmMode.Vanilla).Value;
    public static int SellLimit(CreatureObject player) => SellLimit(player, StoreConfirmMode.Vanilla).Value;
    /// <summary>
    /// A null player counts as level 1, and the total level is cut to a byte. Example: level 8
    /// gives 400 in Vanilla and 1200 in Expensive.
    /// </summary>
    public static int? BuyLimit(CreatureObject player, StoreConfirmMode mode) =>
        mode == StoreConfirmMode.Never ? null : (player != null ? (byte)LevelRules.TotalLevel(player) : 1) * ConfirmPerLevel(mode);
    public static int? SellLimit(CreatureObject player, StoreConfirmMode mode)
    {
        if (BuyLimit(player, mode) is not int buy) return null;
        // Example in Vanilla: level 8 gives min(400, 250) = 250, and level 3 gives min(150, 250) =
        // 150.
        int sell = 5 * ConfirmPerLevel(mode);
        // With no player the sell limit is the flat 5 times the rate, not the min against the
        // level-1 buy limit.
        return player == null ? sell : Math.Min(buy, sell);
    }
    private static int ConfirmPerLevel(StoreConfirmMode mode) => mode == StoreConfirmMode.Expensive ? 150 : 50;

    /// <summary>The markup/markdown bonuses, clamped to -100..100.</summary>
    public static int ClampBonus(int bonus) => Math.Clamp(bonus, -100, 100);

    /// <summary>
    /// The store panel sort key of an item - baseitems' storepanelsort column.
    /// </summary>
    public static int PanelSort(GameData data, ItemObject item) => (byte)(item.BaseInt(data, "storepanelsort") ?? 0);

    /// <summary>
    /// A store instance from a GIT store struct - loaded from the UTM template named by its ResRef.
    /// </summary>
    public static StoreObject FromGit(GameWorld world, GitObject instance) =>
        instance.Data.StructType == StoreListStructId && instance.Data.Contains("ResRef")
            ? Load(world, instance.Data.GetString("ResRef", ""))
            : null;

    /// <summary>A store from a save's store struct - its own ItemList and markups.</summary>
    public static StoreObject FromSave(GameWorld world, GffStruct saved, string templateResRef)
    {
        // Unlike Load, the template resref is stored as given, without lowercasing. A missing
        // BuySellFlag means the store both buys and sells.
        var store = world.Add(id => new StoreObject(id, saved.GetString("Tag", ""))
        {
            Name = saved.GetLocString("LocName")?.Resolve(world.Data.Tlk) ?? "",
            TemplateResRef = templateResRef,
            MarkUp = saved.GetInt("MarkUp", 0),
            MarkDown = saved.GetInt("MarkDown", 0),
            BuySellFlag = saved.Contains("BuySellFlag") ? saved.GetInt("BuySellFlag", 0) : BuyAndSell,
        });
        store.Scripts[OnOpenStore] = saved.GetString(OnOpenStore, "");
        // Saved ItemList entries are full item instances and go through the same value-ordered
        // insertion as template items.
        AddLoaded(world, store, saved.GetList("ItemList").Select(entry => ItemRules.FromInstance(world, entry)));
        return store;
    }

    /// <summary>A store from its UTM template; each ItemList entry instantiates a copy.</summary>
    public static StoreObject Load(GameWorld world, string resRef)
    {
        var utm = world.Data.TryReadGff(resRef, ResourceType.Utm);
        // Callers, FromGit among them, get null for a missing template.
        if (utm is null) { world.Log($"Store template {resRef} doesn't exist."); return null; }
        var root = utm.Root;
        var store = world.Add(id => new StoreObject(id, root.GetString("Tag", ""))
        {
            Name = root.GetLocString("LocName")?.Resolve(world.Data.Tlk) ?? "",
            TemplateResRef = resRef.ToLowerInvariant(),
            MarkUp = root.GetInt("MarkUp", 0),
            MarkDown = root.GetInt("MarkDown", 0),
            BuySellFlag = root.Contains("BuySellFlag") ? root.GetInt("BuySellFlag", 0) : BuyAndSell,
        });
        store.Scripts[OnOpenStore] = root.GetString(OnOpenStore, "");
        LoadItems(world, store, root);
        return store;
    }

    /// <summary>Builds a store's ItemList - instances from inventory resrefs, added in ascending value order.</summary>
    public static void LoadItems(GameWorld world, StoreObject store, GffStruct utm)
    {
        // Unknown-resref rows are skipped.
        var loaded = new List<ItemObject>();
        // Entries whose InventoryRes cannot be created are dropped, and the remaining entries keep
        // their relative order.
        foreach (var entry in utm.GetList("ItemList"))
        {
            var item = ItemRules.Create(world, entry.GetString("InventoryRes", ""), 0);
            if (item is null) continue;
            item.Infinite = entry.GetInt("Infinite", 0) != 0;
            loaded.Add(item);
        }
        AddLoaded(world, store, loaded);
    }

    /// <summary>Adds loaded items in ascending value order.</summary>
    public static void AddLoaded(GameWorld world, StoreObject store, IEnumerable<ItemObject> items)
    {
        // This builds a descending-value list. A new item goes before the first entry worth less,
        // so equal values keep arrival order. Example: 5, 20, 5 gives [20, 5, 5].
        var list = new List<(ItemObject item, int value)>();
        foreach (var item in items)
        {
            int value = Value(world.Data, item);
            int i = list.FindIndex(entry => entry.value < value);
            list.Insert(i < 0 ? list.Count : i, (item, value));
        }
        // Adding from the cheapest item up means each item is usually at least as valuable as the
        // store's front row, so it goes through AddItem and can stack. A non-null result is the
        // row it merged into.
        for (int i = list.Count - 1; i >= 0; i--)
            if (AddSorted(world, store, list[i].item) is { } stacked)
                world.LoadMergeAcquired(stacked, store);
    }

    /// <summary>
    /// Adds an item into the store's descending-value list. An item at least as valuable as the first
    /// entry goes through AddItem and may stack there.
    /// </summary>
    public static ItemObject AddSorted(GameWorld world, StoreObject store, ItemObject item)
    {
        var inventory = store.Inventory;
        int value = Value(world.Data, item);
        // Ties at the front go through AddItem, so equal-valued items are stacked or placed at
        // index 0.
        if (inventory.Count == 0 || value >= Value(world.Data, inventory[0])) return AddItem(world, store, item);
        // The scan runs from the cheapest end and inserts right after the last entry worth more,
        // ahead of equal-valued entries. Example: [50, 30, 20, 10] plus a 20 inserts at index 2.
        // This path never stacks.
        for (int i = inventory.Count - 1; i >= 0; i--)
        {
            // If the item is already in the list at or past its place, it is left where it is.
            if (ReferenceEquals(inventory[i], item)) return null;   // the item itself
            if (Value(world.Data, inventory[i]) > value)
            {
                ItemRules.Detach(item, world);
                inventory.Insert(i + 1, item);
                Possess(store, item);
                return null;
            }
        }
        return null; // unreachable - the first entry bounds the empty/<= cases
    }

    /// <summary>Adds an item - stacks into a matching row up to its stacking limit, overflow continues into a new row.</summary>
    public static ItemObject AddItem(GameWorld world, StoreObject store, ItemObject item)
    {
        // The item leaves its previous owner before any stack counts change.
        ItemRules.Detach(item, world);
        // A base item with no stacking value stacks to 1.
        int stacking = item.BaseInt(world.Data, "stacking") ?? 1;
        foreach (var owned in store.Inventory)
        {
            if (owned.Destroyed || !ItemRules.CanStack(owned, item)) continue;
            // The whole stack fits, so the incoming item is destroyed and the receiving row is
            // returned.
            if (owned.StackSize + item.StackSize <= stacking)
            {
                owned.StackSize += item.StackSize;
                world.Destroy(item);
                return owned;
            }
            // Partial fill: the incoming item keeps the remainder and the loop goes on to later
            // rows. Example: a limit of 10, a row of 7 and 5 incoming give a row of 10 and 2 left
            // over.
            if (owned.StackSize < stacking)
            {
                item.StackSize -= stacking - owned.StackSize;
                owned.StackSize = stacking;
            }
        }
        // The remainder becomes a new front row. That keeps the descending order when the caller
        // is AddSorted, since it only gets here with an item worth at least inventory[0].
        store.Inventory.Insert(0, item);
        Possess(store, item);
        return null;
    }

    private static void Possess(StoreObject store, ItemObject item)
    {
        item.Possessor = store.Id;
        item.AreaId = store.AreaId;
    }

    /// <summary>
    /// The buy dialog's rows: the store's own inventory, plot items hidden, narrowed by the Show: filter,
    /// and ordered by StorePanel ascending, list order within a panel.
    /// </summary>
    public static List<ItemObject> BuyList(GameWorld world, StoreObject store, StoreFilter filter = StoreFilter.All)
        => ByPanelSort(world.Data, store.Inventory.Where(i => !i.Destroyed && !i.Plot && PassesFilter(world.Data, i, filter)).ToList());

    /// <summary>
    /// The sell dialog's rows: every owned item that isn't plot - across the party inventories, or the
    /// customer's repository items - narrowed by the same filter, sorted like the buy list.
    /// </summary>
    public static List<ItemObject> SellList(GameWorld world, CreatureObject customer = null, StoreFilter filter = StoreFilter.All)
        => ByPanelSort(world.Data, (customer == null ? InventoryRules.PartyItems(world) : InventoryRules.RepositoryItems(world, customer))
            .Where(i => !i.Plot && PassesFilter(world.Data, i, filter)).ToList());

    /// <summary>
    /// TSL-only sell candidates: the leader's equipped, non-plot items in the sellable slots, with their slots.
    /// </summary>
    public static List<(ItemObject item, int slot)> EquippedSellRows(GameWorld world, StoreFilter filter = StoreFilter.All)
    {
        var rows = new List<(ItemObject, int)>();
        // Equipped sale rows exist only on TSL and only when there is a leader; otherwise the list
        // is empty.
        if (!world.IsTsl || world.Leader is not { } leader) return rows;
        foreach (int slot in SellableEquipmentSlots)
        {
            if (leader.Equipment.TryGetValue(slot, out var worn) && !worn.Destroyed && !worn.Plot
                && PassesFilter(world.Data, worn, filter)) rows.Add((worn, slot));
        }
        return rows;
    }

    /// <summary>Store-form row order - sorts by StorePanel ascending, then list order.</summary>
    private static List<ItemObject> ByPanelSort(GameData data, List<ItemObject> items)
        => items.Select((item, index) => (item, index, panel: PanelSort(data, item)))
            .OrderBy(e => e.panel).ThenBy(e => e.index)
            .Select(e => e.item).ToList();

    /// <summary>
    /// Takes one unit out of a store item: an infinite row is copied and stays, a stack splits one off,
    /// and a single item leaves the inventory with its possessor set to the invalid object.
    /// </summary>
    public static ItemObject GiveUnit(GameWorld world, StoreObject store, ItemObject item)
    {
        // An infinite row is never reduced; the buyer gets a one-unit copy.
        if (item.Infinite) return ItemRules.Copy(world, item, 1);
        if (item.StackSize > 1) return ItemRules.Split(world, item, 1);
        store.Inventory.Remove(item);
        // The unit is removed but not destroyed; the caller hands it on.
        item.Possessor = 0x7F000000u;     // the invalid object id
        return item;
    }

    /// <summary>
    /// Puts a unit received from a customer into the store: marked identified, detached from its owner,
    /// the module's unacquire event fired for the seller, then stacked onto a row with the same tag or
    /// added in value order.
    /// </summary>
    public static void Acquire(GameWorld world, StoreObject store, ItemObject unit, CreatureObject seller)
    {
        // This returns before any change is made to the unit.
        if (unit.Destroyed || unit.Plot) return;    // plot units are not taken
        unit.Identified = true;
        ItemRules.Detach(unit, world);
        // The module's unacquire event runs deferred.
        if (seller != null)
        {
            // The id is captured now, because the event runs later.
            uint lost = unit.Id;
            world.Defer(() => world.FireEvent(world.Module, "Mod_OnUnAqreItem", new EventContext { ItemLost = lost, ItemLostBy = seller.Id }));
        }
        // A row with the same tag that can stack takes the unit instead of a second copy.
        if (store.Inventory.FirstOrDefault(i => !i.Destroyed && string.Equals(i.Tag, unit.Tag, StringComparison.Ordinal)) is { } owned && ItemRules.CanStack(owned, unit))
        {
            // Only the first same-tag row is tried; a later same-tag row that could stack is never
            // reached. An infinite row absorbs the unit without changing its count. Tags compare
            // case-sensitively.
            if (!owned.Infinite) owned.StackSize += unit.StackSize;
            world.Destroy(unit);
            return;
        }
        // The unit may still stack here through AddItem when it is at least as valuable as the
        // front row.
        AddSorted(world, store, unit);
    }
}
