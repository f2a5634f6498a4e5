using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Game;
using Pelbenia.Core.Scripting;

namespace Pelbenia.Core.World;

/// <summary>Store filter, stock and price rules.</summary>
public static class StoreRules
{
    /// <summary>The GIT struct type of a store placement.</summary>
    public const uint StoreListStructId = 11;

    /// <summary>The store windows' tabs, in tab order.</summary>
    public static readonly uint[] FilterStrRefs = [48549, 48544, 48545, 48547]; // All, Weapons, Armor, Misc.

    /// <summary>The BuySellFlag value that lets a store both buy and sell.</summary>
    public const int BuyAndSell = 3;

    /// <summary>The script a store opens with, and the <see cref="StoreObject.Scripts"/> key it is stored under.</summary>
    public const string OnOpenStore = "OnOpenStore";

    /// <summary>The store windows' title, per mode.</summary>
    public const int BuyStrRef = 32132, SellStrRef = 32130;
    /// <summary>The mode switch buttons and the cost/value labels.</summary>
    public const int ShowSellListStrRef = 41938, ShowBuyListStrRef = 41937;
    public const int ItemCostStrRef = 41943, ItemValueStrRef = 41945;
    /// <summary>The label shown for an infinite stock.</summary>
    public const int InfiniteStrRef = 41951;
    /// <summary>The confirmation prompts' wording.</summary>
    public const int NotEnoughCreditsStrRef = 41950;
    public const int ConfirmBuyStrRef = 42020, ConfirmSellStrRef = 41985;
    public const int BuyItemStrRef = 125552, SellItemStrRef = 125553;
    public const int CreditsStrRef = 5766;
    /// <summary>The in-stock and in-inventory labels of both store windows.</summary>
    public const int InStockStrRef = 48550, InInventoryStrRef = 49136;
    /// <summary>The prompt for selling a piece of equipment something is wearing.</summary>
    public const int ConfirmEquippedSellStrRef = 105896;
    /// <summary>The refusal for selling worn equipment from a locked slot.</summary>
    public const int CannotSellEquipmentStrRef = 125628;
    /// <summary>The caption above the tab buttons.</summary>
    public const int FilterCaptionStrRef = 48548;

    /// <summary>The slot bits that put an item on the Weapons and the Armor tab.</summary>
    public const int WeaponSlotMask = 0x30, ArmorSlotMask = 0x78B;

    /// <summary>Which tab an item belongs to.</summary>
    public static bool PassesFilter(GameData data, ItemObject item, StoreFilter filter)
    {
        if (filter == StoreFilter.All) return true;
        // A base item outside the baseitems table fits no tab except All.
        if (item.BaseItem < 0 || item.BaseItem >= data.Get2DA("baseitems").RowCount) return false;
        int bits = InventoryRules.SlotBits(data, item);
        return filter switch
        {
            StoreFilter.Weapons => (bits & WeaponSlotMask) != 0,
            StoreFilter.Armor => (bits & ArmorSlotMask) != 0,
            StoreFilter.Misc => bits == 0,
            _ => true,
        };
    }

    /// <summary>Two items count as copies when they share their base item and stack.</summary>
    public static bool Matches(ItemObject a, ItemObject b)
    {
        return a.BaseItem == b.BaseItem && ItemRules.CanStack(a, b);
    }

    /// <summary>
    /// The first matching copy's stack size among <paramref name="items"/>: 0 for none, -1 for an infinite stock.
    /// </summary>
    public static int MatchingStack(IEnumerable<ItemObject> items, ItemObject item)
    {
        foreach (var i in items)
        {
            if (i.Destroyed || !Matches(i, item)) continue;
            // Only the first matching copy counts; copies further down the list add nothing.
            return i.Infinite ? -1 : i.StackSize;
        }
        return 0;
    }

    /// <summary>Copies of <paramref name="item"/> the first three party members are wearing.</summary>
    public static int EquippedCopies(GameWorld world, ItemObject item)
    {
        int n = 0;
        var party = world.PartyMembers;
        // Only the first three party members are checked, and only in their sellable slots.
        for (int p = 0; p < party.Count && p < 3; p++)
            foreach (int slot in SellableEquipmentSlots)
                if (party[p].Equipment.TryGetValue(slot, out var worn) && !worn.Destroyed && Matches(worn, item))
                    n++;
        return n;
    }

    /// <summary>Whether the wearer's appearance locks the given equipment slot.</summary>
    public static bool SlotLocked(GameData data, CreatureObject wearer, int slot)
    {
        return (EquipRules.AppearanceLockMask(data, wearer.AppearanceType) & (1 << slot)) != 0;
    }

    /// <summary>Cost multiplier times cost, truncated; 0 and 1 read as 1, plot items are worth nothing.</summary>
    public static int Value(GameData data, ItemObject item) => Value(data, item.BaseItem, item.AddCost, item.Plot);

    public static int Value(GameData data, int baseItem, int addCost, bool plot)
    {
        if (plot) return 0;
        // The cost is cast to uint first, so a negative AddCost counts as a large positive number
        // instead of lowering the value.
        long raw = (long)Math.Truncate((double)data.CostMultiplier(baseItem) * (uint)addCost);
        // A raw 0 or 1 reads as 1, so a non-plot item is never free. For example, a multiplier of
        // 1.5 on a cost of 1 truncates to 1, and on a cost of 3 gives 4.
        return (uint)raw <= 1 ? 1 : (int)raw;
    }

    /// <summary>The value scaled by the store's markup or markdown plus its bonus, in percent.</summary>
    public static uint BuyPrice(GameData data, StoreObject store, ItemObject item) => Percent(Value(data, item), store.MarkUp + store.BonusMarkUp);
    public static uint SellPrice(GameData data, StoreObject store, ItemObject item) => Percent(Value(data, item), store.MarkDown + store.BonusMarkDown);

    /// <summary>
    /// <see cref="BuyPrice(GameData, StoreObject, ItemObject)"/> behind the <c>StoreBuyPrice</c> rule: a hooked handler
    /// may change the price; <c>$customer</c> is the store's customer, 0x7F000000 when there is none.
    /// </summary>
    public static uint BuyPrice(GameWorld world, StoreObject store, ItemObject item, CreatureObject? customer)
    {
        uint pelbenia = BuyPrice(world.Data, store, item);
        if (!world.RuleHooked("StoreBuyPrice")) return pelbenia;
        return HookedPrice(world, "StoreBuyPrice", store, item, customer, "markup", store.MarkUp + store.BonusMarkUp, pelbenia);
    }

    /// <summary>
    /// <see cref="SellPrice(GameData, StoreObject, ItemObject)"/> behind the <c>StoreSellPrice</c> rule: a hooked
    /// handler may change the payment; <c>$customer</c> is the store's customer, 0x7F000000 when there is none.
    /// </summary>
    public static uint SellPrice(GameWorld world, StoreObject store, ItemObject item, CreatureObject? customer)
    {
        uint pelbenia = SellPrice(world.Data, store, item);
        if (!world.RuleHooked("StoreSellPrice")) return pelbenia;
        return HookedPrice(world, "StoreSellPrice", store, item, customer, "markdown", store.MarkDown + store.BonusMarkDown, pelbenia);
    }

    private static uint HookedPrice(GameWorld world, string rule, StoreObject store, ItemObject item,
        CreatureObject? customer, string percentName, int percent, uint price)
    {
        // The handler gets the unhooked price as its default. Its int result is cast back to uint,
        // so a negative return becomes a very large price.
        return (uint)world.RunRuleHook(rule,
            new RuleInputs()
                .Object("item", item.Id).Object("store", store.Id).Object("customer", customer?.Id ?? GameWorld.Invalid)
                .Int("value", Value(world.Data, item)).Int(percentName, percent).Int("stack", item.StackSize),
            (int)price);
    }

    /// <summary>
    /// The product is taken in int and then cast to uint before dividing. For example, a value of
    /// 200 at 150 percent gives 300. A negative percent wraps to a large unsigned price.
    /// </summary>
    private static uint Percent(int value, int percent) => (uint)(value * percent) / 100;

    /// <summary>The price above which a transaction asks for confirmation, in the vanilla mode.</summary>
    public static int BuyLimit(CreatureObject player) => BuyLimit(player, StoreConfirmMode.Vanilla)!.Value;
    public static int SellLimit(CreatureObject player) => SellLimit(player, StoreConfirmMode.Vanilla)!.Value;

    /// <summary>Level times the mode's amount per level; null with <see cref="StoreConfirmMode.Never"/>.
    /// The sell limit is further capped at five levels' worth.</summary>
    public static int? BuyLimit(CreatureObject? player, StoreConfirmMode mode)
        => mode == StoreConfirmMode.Never ? null : (player == null ? 1 : (byte)LevelRules.TotalLevel(player)) * ConfirmPerLevel(mode);
    public static int? SellLimit(CreatureObject? player, StoreConfirmMode mode)
    {
        if (BuyLimit(player, mode) is not { } buy) return null;
        // The cap is five levels' worth: 250 in vanilla mode and 750 in expensive mode.
        int tsl = 5 * ConfirmPerLevel(mode);
        // With no player the cap is used on its own. Otherwise the smaller value wins, so level 3
        // in vanilla mode sells up to 150 and level 8 up to 250.
        return player == null ? tsl : Math.Min(buy, tsl);
    }
    private static int ConfirmPerLevel(StoreConfirmMode mode) => mode == StoreConfirmMode.Expensive ? 150 : 50;

    /// <summary>The bonus never goes below -100 or above 100.</summary>
    public static int ClampBonus(int bonus) => Math.Clamp(bonus, -100, 100);

    /// <summary>The base item's StorePanelSort, missing as 0, read as an unsigned byte.</summary>
    public static int PanelSort(GameData data, ItemObject item) => (byte)(item.BaseInt(data, "storepanelsort") ?? 0);

    /// <summary>The UTM behind a GIT store placement, or null when it doesn't reference one.</summary>
    public static StoreObject? FromGit(GameWorld world, GitObject instance)
        => instance.Data.StructType == StoreListStructId && instance.Data.Contains("ResRef")
            ? Load(world, instance.Data.GetString("ResRef", "")) : null;

    /// <summary>A store rebuilt from its save struct.</summary>
    public static StoreObject FromSave(GameWorld world, GffStruct saved, string templateResRef)
    {
        var store = world.Add(id => new StoreObject(id, saved.GetString("Tag", ""))
        {
            Name = saved.GetLocString("LocName")?.Resolve(world.Data.Tlk, 0, false) ?? "",
            TemplateResRef = templateResRef,
            MarkUp = saved.GetInt("MarkUp", 0),
            MarkDown = saved.GetInt("MarkDown", 0),
            BuySellFlag = saved.Contains("BuySellFlag") ? saved.GetInt("BuySellFlag", 0) : BuyAndSell,
        });
        store.Scripts[OnOpenStore] = saved.GetString(OnOpenStore, "");
        AddLoaded(world, store, saved.GetList("ItemList").Select(entry => ItemRules.FromInstance(world, entry)));
        return store;
    }

    /// <summary>A store created from its UTM template, or null when the template doesn't exist.</summary>
    public static StoreObject? Load(GameWorld world, string resRef)
    {
        var utm = world.Data.TryReadGff(resRef, Resources.ResourceType.Utm);
        if (utm == null) { world.Log("Store template " + resRef + " doesn't exist."); return null; }
        var root = utm.Root;
        var store = world.Add(id => new StoreObject(id, root.GetString("Tag", ""))
        {
            Name = root.GetLocString("LocName")?.Resolve(world.Data.Tlk, 0, false) ?? "",
            TemplateResRef = resRef.ToLowerInvariant(),
            MarkUp = root.GetInt("MarkUp", 0),
            MarkDown = root.GetInt("MarkDown", 0),
            BuySellFlag = root.Contains("BuySellFlag") ? root.GetInt("BuySellFlag", 0) : BuyAndSell,
        });
        store.Scripts[OnOpenStore] = root.GetString(OnOpenStore, "");
        LoadItems(world, store, root);
        return store;
    }

    /// <summary>Fills a store from a UTM's own item list, its <c>Infinite</c> flags honored.</summary>
    public static void LoadItems(GameWorld world, StoreObject store, GffStruct utm)
    {
        var items = new List<ItemObject>();
        foreach (var entry in utm.GetList("ItemList"))
        {
            var item = ItemRules.Create(world, entry.GetString("InventoryRes", ""), 0);
            if (item == null) continue;
            item.Infinite = entry.GetInt("Infinite", 0) != 0;
            items.Add(item);
        }
        AddLoaded(world, store, items);
    }

    /// <summary>Items in by descending value, each through <see cref="AddSorted"/>, cheapest first.</summary>
    public static void AddLoaded(GameWorld world, StoreObject store, IEnumerable<ItemObject> items)
    {
        var entered = new List<(ItemObject item, int value)>();
        foreach (var item in items)
        {
            int value = Value(world.Data, item);
            // The list is kept in descending value; a new item goes before the first cheaper one,
            // so equal values keep arrival order.
            int at = entered.FindIndex(e => e.value < value);
            entered.Insert(at < 0 ? entered.Count : at, (item, value));
        }
        // Walking the descending list backwards feeds AddSorted cheapest first, so each later,
        // pricier item reaches AddItem's front insert or lands before a row worth more.
        for (int i = entered.Count - 1; i >= 0; i--) AddSorted(world, store, entered[i].item);
    }

    /// <summary>
    /// Adds an item in value order: at least as valuable as the first row goes through <see cref="AddItem"/>,
    /// otherwise it is placed before the last row worth more; an item already in the store stays put.
    /// </summary>
    public static void AddSorted(GameWorld world, StoreObject store, ItemObject item)
    {
        var items = store.Inventory;
        int value = Value(world.Data, item);
        // An empty store, or an item worth at least the first row, takes the front path through
        // AddItem, which also merges stacks; only cheaper items are slotted in further down.
        if (items.Count == 0 || value >= Value(world.Data, items[0])) { AddItem(world, store, item); return; }
        // Scanning from the end, the item is inserted before the last row still worth more than
        // it. If no row is worth more, nothing is inserted and the item stays where it was.
        for (int i = items.Count - 1; i >= 0; i--)
        {
            // An item already in the list is found before any insert, so it is never listed twice.
            if (items[i] == item) return;
            if (Value(world.Data, items[i]) <= value) continue;
            // Detach comes before Insert so the item leaves its old owner before it joins this
            // list.
            ItemRules.Detach(item, world);
            items.Insert(i, item);
            Possess(store, item);
            break;
        }
    }

    /// <summary>
    /// Stacks the item onto matching rows up to the base item's stacking limit, and places the leftover
    /// at the front.
    /// </summary>
    public static void AddItem(GameWorld world, StoreObject store, ItemObject item)
    {
        ItemRules.Detach(item, world);
        var items = store.Inventory;
        // With no stacking entry the limit is 1, so such items only merge when CanStack and a
        // total of 1 allow it.
        int box = item.BaseInt(world.Data, "stacking") ?? 1;
        foreach (var existing in items)
        {
            if (existing.Destroyed || !ItemRules.CanStack(existing, item)) continue;
            // The whole stack fits on this row, so it is merged in and the incoming item is
            // destroyed.
            if (existing.StackSize + item.StackSize <= box)
            {
                existing.StackSize += item.StackSize;
                world.Destroy(item);
                return;
            }
            // If it only partly fits, this row is filled up to the limit and the rest moves on to
            // later rows or becomes a new front row.
            if (existing.StackSize < box)
            {
                item.StackSize -= box - existing.StackSize;
                existing.StackSize = box;
            }
        }
        items.Insert(0, item);
        Possess(store, item);
    }

    /// <summary>An added item belongs to its store.</summary>
    private static void Possess(StoreObject store, ItemObject item)
    {
        item.Possessor = store.Id;
        item.AreaId = store.AreaId;
    }

    /// <summary>The buy window's rows: undestroyed, non-plot, filtered and in panel order. Outside TSL, the
    /// unfiltered list is padded with the last panel group's rows up to the live row count.</summary>
    public static List<ItemObject> BuyList(GameWorld world, StoreObject store, StoreFilter filter = StoreFilter.All)
    {
        var live = store.Inventory.Where(i => !i.Destroyed).ToList();
        var visible = live.Where(i => !i.Plot && PassesFilter(world.Data, i, filter)).ToList();
        var rows = ByPanelSort(world.Data, visible);
        // Outside TSL the unfiltered list is padded back up to the live count by repeating the
        // last panel group's rows, so hidden plot rows are filled in by repeats.
        if (!world.IsTsl && filter == StoreFilter.All && rows.Count > 0 && rows.Count < live.Count)
        {
            int last = PanelSort(world.Data, rows[^1]);
            var tied = visible.Where(i => PanelSort(world.Data, i) == last).ToList();
            // The inner check stops partway through a pass, so the exact count is reached even
            // when the group does not divide evenly.
            while (rows.Count < live.Count)
                foreach (var i in tied)
                    if (rows.Count < live.Count) rows.Add(i);
        }
        return rows;
    }
    /// <summary>The sell window's rows: the given <paramref name="customer"/>'s items - the party by default.</summary>
    public static List<ItemObject> SellList(GameWorld world, CreatureObject? customer = null,
        StoreFilter filter = StoreFilter.All)
        => ByPanelSort(world.Data, (customer == null ? InventoryRules.PartyItems(world) : InventoryRules.RepositoryItems(world, customer))
            .Where(i => !i.Plot && PassesFilter(world.Data, i, filter)).ToList());

    /// <summary>TSL only: the leader's worn, non-plot items in the sellable slots, with their slots.</summary>
    public static List<(ItemObject item, int slot)> EquippedSellRows(GameWorld world, StoreFilter filter = StoreFilter.All)
    {
        var rows = new List<(ItemObject item, int slot)>();
        if (!world.IsTsl) return rows;
        var member = world.Leader;
        if (member == null) return rows;
        foreach (int slot in SellableEquipmentSlots)
            if (member.Equipment.TryGetValue(slot, out var worn) && !worn.Destroyed && !worn.Plot
                && PassesFilter(world.Data, worn, filter))
                rows.Add((worn, slot));
        return rows;
    }

    /// <summary>Stable sort by <see cref="PanelSort"/>.</summary>
    private static List<ItemObject> ByPanelSort(GameData data, List<ItemObject> items)
        => items.Select((item, index) => (item, index, sort: PanelSort(data, item)))
            .OrderBy(e => e.sort).ThenBy(e => e.index)
            .Select(e => e.item).ToList();

    /// <summary>The equipment slots whose worn items may be sold.</summary>
    public static readonly int[] SellableEquipmentSlots = [0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 18, 19];

    /// <summary>One buyable copy: a fresh copy of an infinite row, one split off a stack, or the last copy
    /// itself, taken out of the store.</summary>
    public static ItemObject GiveUnit(GameWorld world, StoreObject store, ItemObject item)
    {
        // An infinite row is never taken out of stock; each sale hands over a fresh single copy.
        if (item.Infinite) return ItemRules.Copy(world, item, 1);
        if (item.StackSize > 1) return ItemRules.Split(world, item, 1);
        store.Inventory.Remove(item);
        // The last copy leaves the store with no possessor set, so the buyer's inventory can take
        // it.
        item.Possessor = GameWorld.Invalid;
        return item;
    }

    /// <summary>
    /// Takes one sold unit into a store's inventory: a same-tag row it stacks with absorbs it (an infinite
    /// row without growing), anything else goes through <see cref="AddSorted"/> and then fires the module's
    /// item-lost event. Plot units are refused.
    /// </summary>
    public static void Acquire(GameWorld world, StoreObject store, ItemObject unit, CreatureObject? seller)
    {
        if (unit.Destroyed || unit.Plot) return;
        unit.Identified = true;
        ItemRules.Detach(unit, world);
        var items = store.Inventory;
        // Only the first undestroyed row with the same tag (compared ordinally) is tried. If that
        // row can't stack, the unit is added as a new row even when a later row could take it.
        var row = items.FirstOrDefault(i => !i.Destroyed && string.Equals(i.Tag, unit.Tag, StringComparison.Ordinal));
        if (row != null && ItemRules.CanStack(row, unit))
        {
            // An infinite row absorbs the unit without its count changing.
            if (!row.Infinite) row.StackSize += unit.StackSize;
            world.Destroy(unit);
            return;
        }
        AddSorted(world, store, unit);
        // The item-lost event is deferred, so it fires after the sale has finished, and only for a
        // unit that became its own row.
        world.Defer(() => world.FireEvent(world.Module, "Mod_OnUnAqreItem",
            new EventContext { ItemLost = unit.Id, ItemLostBy = seller?.Id ?? GameWorld.Invalid }));
    }
}

/// <summary>
/// The store window's state: the mode, the lists, the selection, the credits, the acceptance checks and
/// the transactions themselves.
/// </summary>
public sealed class StoreSession
{
    private readonly GameWorld _world;

    public StoreSession(GameWorld world, StoreObject store, CreatureObject? customer)
    {
        _world = world;
        Store = store;
        Customer = customer;
        // With no customer, the leader's gold is the wallet; with neither, it starts at 0.
        Credits = customer == null ? (world.Leader is { } p ? world.GoldOf(p) : 0) : world.GoldOf(customer);
        Show(StoreMode.Buy, false);
    }

    public StoreObject Store { get; }
    /// <summary>The member whose inventory the sell window shows; null for the party.</summary>
    public CreatureObject? Customer { get; }
    /// <summary>The transactions' wallet.</summary>
    public int Credits { get; private set; }
    public StoreMode Mode { get; private set; }

    public bool Tsl => _world.IsTsl;

    /// <summary>Which tab the lists show.</summary>
    public StoreFilter Filter { get; private set; }

    /// <summary>Sets the filter and re-lists. Returns whether the filter changed.</summary>
    public bool SetFilter(StoreFilter filter)
    {
        // Only tabs 0 to 3 are valid, matching the four FilterStrRefs.
        if (filter == Filter || (int)filter < 0 || (int)filter > 3) return false;
        Filter = filter;
        Show(Mode, false);
        return true;
    }

    /// <summary>Moves the filter by <paramref name="step"/> tabs, wrapping or clamped.</summary>
    public bool StepFilter(int step, bool wrap = false)
        => SetFilter((StoreFilter)(wrap ? ((int)Filter + step) & 3 : Math.Clamp((int)Filter + step, 0, 3)));

    /// <summary>The equipment slot a sell row is a currently-worn item from, else -1.</summary>
    public int EquippedSlot(int index) => index >= 0 && index < _rowSlots.Count ? _rowSlots[index] : -1;
    private readonly List<int> _rowSlots = new();

    public IReadOnlyList<ItemObject> Rows { get; private set; } = Array.Empty<ItemObject>();
    public int Selected { get; private set; } = -1;
    public ItemObject? SelectedItem => Selected < 0 || Selected >= Rows.Count ? null : Rows[Selected];

    /// <summary>Raised whenever the window re-lists.</summary>
    public event Action? RowsChanged;

    public int ActionStrRef => Mode == StoreMode.Buy ? StoreRules.BuyStrRef : StoreRules.SellStrRef;
    public int AcceptStrRef => _world.IsTsl ? (Mode == StoreMode.Buy ? StoreRules.BuyItemStrRef : StoreRules.SellItemStrRef) : ActionStrRef;
    public int SwitchStrRef => Mode == StoreMode.Buy ? StoreRules.ShowSellListStrRef : StoreRules.ShowBuyListStrRef;
    public int CostLabelStrRef => Mode == StoreMode.Buy ? StoreRules.ItemCostStrRef : StoreRules.ItemValueStrRef;

    /// <summary>Price for one item under the current mode.</summary>
    public uint Price(ItemObject item) => Mode == StoreMode.Buy ? StoreRules.BuyPrice(_world, Store, item, Customer ?? _world.Leader) : StoreRules.SellPrice(_world, Store, item, Customer ?? _world.Leader);

    /// <summary>The stock label: in TSL's sell mode, the store's matching copies.</summary>
    public string Stock(ItemObject item, Func<int, string> strings)
        => _world.IsTsl && Mode == StoreMode.Sell ? Count(StoreRules.MatchingStack(Store.Inventory, item), strings)
        : item.Infinite ? strings(StoreRules.InfiniteStrRef) : item.StackSize.ToString();

    /// <summary>TSL only: the window's in-inventory count for a row, worn copies included.</summary>
    public string? InInventory(int index, Func<int, string> strings)
    {
        if (!_world.IsTsl || index < 0 || index >= Rows.Count) return null;
        var item = Rows[index];
        var carried = InventoryRules.PartyItems(_world);
        int equipped = StoreRules.EquippedCopies(_world, item);
        if (Mode == StoreMode.Buy)
        {
            int copies = StoreRules.MatchingStack(carried, item);
            return copies < 0 ? strings(StoreRules.InfiniteStrRef) : (copies + equipped).ToString();
        }
        if (item.Infinite) return strings(StoreRules.InfiniteStrRef);
        // The sell count adds the row's own stack to the worn copies. For a worn row, the carried
        // matching stack is added minus 1, since the row is itself one of the worn copies.
        int afterSale = equipped + item.StackSize;
        if (EquippedSlot(index) >= 0) afterSale += StoreRules.MatchingStack(carried, item) - 1;
        return afterSale.ToString();
    }

    private static string Count(int match, Func<int, string> strings) => match < 0 ? strings(StoreRules.InfiniteStrRef) : match.ToString();

    /// <summary>The mode switch, allowed only when the store both buys and sells.</summary>
    public bool CanSwitch => Store.BuySellFlag == StoreRules.BuyAndSell;
    public bool Switch()
    {
        if (!CanSwitch) return false;
        Show(Mode == StoreMode.Buy ? StoreMode.Sell : StoreMode.Buy, false);
        return true;
    }

    /// <summary>
    /// Mode change, the lists rebuilt, and the selection on the first row or kept in range.
    /// </summary>
    private void Show(StoreMode mode, bool keepIndex)
    {
        int before = Selected;
        Mode = mode;
        _rowSlots.Clear();
        if (mode == StoreMode.Buy) Rows = StoreRules.BuyList(_world, Store, Filter);
        else
        {
            var rows = new List<ItemObject>();
            // Worn rows come first, and _rowSlots runs parallel to Rows, so an index maps to its
            // worn slot.
            foreach (var (worn, slot) in StoreRules.EquippedSellRows(_world, Filter)) { rows.Add(worn); _rowSlots.Add(slot); }
            foreach (var item in StoreRules.SellList(_world, Customer, Filter))
                if (!rows.Contains(item)) { rows.Add(item); _rowSlots.Add(-1); }
            Rows = rows;
        }
        Selected = Rows.Count == 0 ? -1 : keepIndex ? Math.Clamp(before, 0, Rows.Count - 1) : 0;
        RowsChanged?.Invoke();
    }

    public bool Select(int index)
    {
        if (index < 0 || index >= Rows.Count || index == Selected) return false;
        Selected = index;
        return true;
    }

    /// <summary>The confirmation mode, read at each check.</summary>
    public StoreConfirmMode Confirmations => _world.Data.Options.Pelbenia.StoreConfirmations;

    /// <summary>Moves the selection by <paramref name="direction"/> rows, clamped.</summary>
    public bool Step(int direction) => Rows.Count > 0 && Select(Math.Clamp(Selected + direction, 0, Rows.Count - 1));

    /// <summary>
    /// The acceptance checks: not enough credits, a worn item that can't or needs a prompt to be sold, and
    /// the confirmation above the buy or sell limit.
    /// </summary>
    public StoreCheck Check(int index)
    {
        if (index < 0 || index >= Rows.Count) return new(StoreCheckKind.None, null, 0, 0);
        var item = Rows[index];
        uint price = Price(item);
        // The limits are worked from the leader even when the sell window shows another member.
        var customer = _world.Leader;
        if (Mode == StoreMode.Buy)
        {
            if (!CanAfford(item)) return new(StoreCheckKind.NotEnoughCredits, item, StoreRules.NotEnoughCreditsStrRef, 0);
            // The limit is compared unsigned against the price. Mode Never gives null, so no
            // confirmation is asked.
            if (StoreRules.BuyLimit(customer, Confirmations) is { } buyLimit && price > (uint)buyLimit)
                return new(StoreCheckKind.Confirm, item, StoreRules.ConfirmBuyStrRef, buyLimit);
            return new(StoreCheckKind.Proceed, item, 0, 0);
        }
        int slot = EquippedSlot(index);
        if (slot >= 0)
        {
            // A worn item in a slot the appearance locks can't be sold at all. Any other worn item
            // always asks for confirmation, whatever its price.
            if (_world.Leader is { } wearer && StoreRules.SlotLocked(_world.Data, wearer, slot))
                return new(StoreCheckKind.CannotSell, item, StoreRules.CannotSellEquipmentStrRef, 0);
            return new(StoreCheckKind.Confirm, item, StoreRules.ConfirmEquippedSellStrRef, 0);
        }
        if (StoreRules.SellLimit(customer, Confirmations) is { } sellLimit && price > (uint)sellLimit)
            return new(StoreCheckKind.Confirm, item, StoreRules.ConfirmSellStrRef, sellLimit);
        return new(StoreCheckKind.Proceed, item, 0, 0);
    }

    /// <summary>Whether the credits cover the item's price, compared unsigned.</summary>
    public bool CanAfford(ItemObject item, bool negativeAffordsNothing = false)
        => Price(item) <= (uint)(negativeAffordsNothing ? Math.Max(0, Credits) : Credits);

    /// <summary>
    /// The accepted transaction: a worn item is unequipped first, the credits change hands, the item moves
    /// and the lists are rebuilt. False on a destroyed or unlisted row, or a worn item that won't come off.
    /// </summary>
    public bool Complete(ItemObject item)
    {
        var customer = _world.Leader;
        if (customer == null || item.Destroyed || !Rows.Contains(item)) return false;
        bool unequipped = false;
        if (Mode == StoreMode.Sell && _world.IsTsl)
        {
            int wornRow = -1;
            for (int i = 0; i < Rows.Count; i++)
                if (Rows[i] == item && EquippedSlot(i) >= 0) wornRow = i;
            if (wornRow >= 0)
            {
                if (!customer.Equipment.ContainsValue(item)) return false;
                _world.RunUnequip(customer, item, false, false);
                // If the item is still worn after unequipping, the sale stops before any credits
                // change.
                if (customer.Equipment.ContainsValue(item)) return false;
                unequipped = true;
            }
        }
        // The price is worked out after unequipping, so a hook sees the item as it will be sold.
        uint price = Price(item);
        if (Mode == StoreMode.Buy)
        {
            Credits -= (int)price;
            _world.SetGold(Customer ?? customer, Credits);
            Buy(_world, Store, item, customer);
        }
        else
        {
            Credits += (int)price;
            _world.SetGold(Customer ?? customer, Credits);
            Sell(_world, Store, item);
        }
        // After unequipping, the rows shift, so the selection goes back to the first row instead
        // of keeping its index.
        Show(Mode, !unequipped);
        return true;
    }

    /// <summary>
    /// One copy changes hands and goes into the buyer's inventory.
    /// </summary>
    public static void Buy(GameWorld world, StoreObject store, ItemObject item, CreatureObject buyer)
    {
        var unit = StoreRules.GiveUnit(world, store, item);
        ItemRules.AddToInventory(unit, buyer, true, true, true, true, store);
        if (!world.UsesPartyRepository(buyer))
            world.ItemAcquired(unit, store);
    }

    /// <summary>
    /// One unit goes to the store through <see cref="StoreRules.Acquire"/>, split off a stack when there
    /// are several.
    /// </summary>
    public static void Sell(GameWorld world, StoreObject store, ItemObject item)
    {
        // The seller is read before the split or detach, while the item still has its possessor.
        var seller = world.Get<CreatureObject>(item.Possessor);
        if (!item.Plot) world.ItemLostFeedback(item);
        ItemObject unit;
        if (item.StackSize >= 2)
        {
            unit = ItemRules.Split(world, item, 1);
        }
        else
        {
            ItemRules.Detach(item, world);
            // The single unit itself is sold, so its new-item mark is cleared before the store
            // takes it.
            item.NewItem = false;
            unit = item;
        }
        StoreRules.Acquire(world, store, unit, seller);
    }
}
