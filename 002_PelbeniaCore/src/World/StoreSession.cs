using System;
using System.Collections.Generic;
using System.Linq;
using Pelbenia.Core.Game;
using static Pelbenia.Core.World.StoreRules;

namespace Pelbenia.Core.World;

/// <summary>Buy sells the store's own inventory to the player; Sell buys the player's items.</summary>
public enum StoreMode { Buy, Sell }
/// <summary>Store2.gff's Filter cycle - Show: All -> Weapon -> Armor -> Misc.</summary>
public enum StoreFilter { All, Weapons, Armor, Misc }

/// <summary>
/// One open shop's transaction state - the store form's data model (plus the limit-and-confirm flow).
/// Buys draw from the leader's gold, sells pay out to it. Switching is possible only when the store
/// both buys and sells; Check runs first and asks for confirmation when a limit is exceeded.
/// </summary>
public sealed class StoreSession
{
    private readonly GameWorld _world;
    /// <summary>
    /// This runs parallel to Rows: one entry per row, the worn slot or -1. It is rebuilt on every
    /// Show.
    /// </summary>
    private readonly List<int> _rowSlots = new();

    public StoreSession(GameWorld world, StoreObject store, CreatureObject customer)
    {
        _world = world;
        Store = store;
        Customer = customer;
        // The budget is read once at open: the customer's gold, else the leader's, else 0.
        Credits = customer != null ? world.GoldOf(customer) : world.Leader is { } leader ? world.GoldOf(leader) : 0;
        // The session always opens on the buy list with row 0 selected.
        Show(StoreMode.Buy, false);
    }

    public StoreObject Store { get; }
    /// <summary>The customer, or null when the party leader shops.</summary>
    public CreatureObject Customer { get; }
    /// <summary>The gold shown and tracked against party gold - the buy/sell budget.</summary>
    public int Credits { get; private set; }
    public StoreMode Mode { get; private set; }
    public IReadOnlyList<ItemObject> Rows { get; private set; } = Array.Empty<ItemObject>();

    /// <summary>The row's worn slot for a sale row that is currently equipped, or -1 for ordinary rows.</summary>
    public int EquippedSlot(int index) => index < 0 || index >= _rowSlots.Count ? -1 : _rowSlots[index];
    /// <summary>-1 when no row is selected - nothing to buy or sell.</summary>
    public int Selected { get; private set; } = -1;
    /// <summary>The selected row's item, or null when nothing is selected.</summary>
    public ItemObject SelectedItem => Selected < 0 || Selected >= Rows.Count ? null : Rows[Selected];
    public event Action RowsChanged;

    /// <summary>Whether the store both buys and sells.</summary>
    public bool CanSwitch => Store.BuySellFlag == BuyAndSell;
    /// <summary>Buy/Sell, or Buy Item/Sell Item on TSL.</summary>
    public bool Tsl => _world.IsTsl;
    /// <summary>The Show: filter, All by default.</summary>
    public StoreFilter Filter { get; private set; } = StoreFilter.All;

    /// <summary>Narrows the sell and buy lists to an item type.</summary>
    public bool SetFilter(StoreFilter filter)
    {
        // Choosing the current filter returns false without a refresh. Casts outside 0 to 3 are
        // rejected.
        if (filter == Filter || (int)filter is < 0 or > 3) return false;
        Filter = filter;
        Show(Mode, false);
        return true;
    }

    /// <summary>The filter's previous/next step - clamped at the ends, or wrapping.</summary>
    public bool StepFilter(int step, bool wrap = false) =>
        SetFilter((StoreFilter)(wrap ? ((int)Filter + step) & 3 : Math.Clamp((int)Filter + step, 0, 3)));
    public int ActionStrRef => Mode == StoreMode.Buy ? BuyStrRef : SellStrRef;
    public int AcceptStrRef => Tsl ? (Mode == StoreMode.Buy ? BuyItemStrRef : SellItemStrRef) : ActionStrRef;
    public int SwitchStrRef => Mode == StoreMode.Buy ? ShowSellListStrRef : ShowBuyListStrRef;
    /// <summary>"Item Cost:" in Buy, "Item Value:" in Sell - the value line switches with the mode.</summary>
    public int CostLabelStrRef => Mode == StoreMode.Buy ? ItemCostStrRef : ItemValueStrRef;
    /// <summary>
    /// With no customer and no leader, the hook receives the invalid object id.
    /// </summary>
    public uint Price(ItemObject item) => Mode == StoreMode.Buy
        ? StoreRules.BuyPrice(_world, Store, item, Customer ?? _world.Leader)
        : StoreRules.SellPrice(_world, Store, item, Customer ?? _world.Leader);
    /// <summary>The stock column: against the store's inventory in Sell mode on TSL (or Pelbenia's view); the row's own count or Infinite otherwise.</summary>
    public string Stock(ItemObject item, Func<int, string> strings, bool pelbeniaView = false)
    {
        // On TSL, Sell shows how many the store already holds, not the party's count.
        if ((Tsl || pelbeniaView) && Mode == StoreMode.Sell) return Count(StoreRules.MatchingStack(Store.Inventory, item), strings);
        return item.Infinite ? strings(InfiniteStrRef) : item.StackSize.ToString();
    }

    /// <summary>The "In Inventory:" count for a row, shown on TSL or in Pelbenia's view.</summary>
    public string InInventory(int index, Func<int, string> strings, bool pelbeniaView = false)
    {
        if (!(Tsl || pelbeniaView) || index < 0 || index >= Rows.Count) return null;
        var row = Rows[index];
        var party = InventoryRules.PartyItems(_world);
        int worn = StoreRules.EquippedCopies(_world, row);
        if (Mode == StoreMode.Buy)
        {
            int owned = StoreRules.MatchingStack(party, row);
            return owned < 0 ? strings(InfiniteStrRef) : (owned + worn).ToString();
        }
        if (row.Infinite) return strings(InfiniteStrRef);
        int total = worn + row.StackSize;
        // For an equipped row, StackSize counts the worn item that worn already includes, so 1 is
        // taken off and the matching party stack added. Example: worn 1, stack 1, party stack 3
        // gives 4.
        if (EquippedSlot(index) >= 0) total += -1 + StoreRules.MatchingStack(party, row);
        return total.ToString();
    }

    /// <summary>The shared stock count for a matching item, or the localized Infinite string when negative.</summary>
    private static string Count(int match, Func<int, string> strings) =>
        match < 0 ? strings(InfiniteStrRef) : match.ToString();
    /// <summary>Toggles between the buy and sell lists when the store does both.</summary>
    public bool Switch()
    {
        if (!CanSwitch) return false;
        Show(Mode == StoreMode.Buy ? StoreMode.Sell : StoreMode.Buy, false);
        return true;
    }

    private void Show(StoreMode mode, bool keepIndex)
    {
        int previous = Selected;
        Mode = mode;
        _rowSlots.Clear();
        if (mode == StoreMode.Buy)
            Rows = StoreRules.BuyList(_world, Store, Filter);
        else
        {
            var sales = new List<ItemObject>();
            // Equipped rows come first. Repository items that are the same object are then
            // skipped, so each item appears once.
            foreach (var (worn, slot) in StoreRules.EquippedSellRows(_world, Filter))
            {
                sales.Add(worn);
                _rowSlots.Add(slot);
            }
            foreach (var repository in StoreRules.SellList(_world, Customer, Filter))
            {
                if (sales.Contains(repository)) continue;
                sales.Add(repository);
                _rowSlots.Add(-1);
            }
            Rows = sales;
        }
        // With keepIndex, a previous selection of -1 becomes 0, and 5 with 3 rows becomes 2.
        Selected = Rows.Count == 0 ? -1 : keepIndex ? Math.Clamp(previous, 0, Rows.Count - 1) : 0;
        RowsChanged?.Invoke();
    }

    public bool Select(int index)
    {
        // Selecting the current row reports false, and RowsChanged is not raised for selection.
        if (index < 0 || index >= Rows.Count || index == Selected) return false;
        Selected = index;
        return true;
    }

    /// <summary>The Pelbenia amount-confirm mode.</summary>
    public StoreConfirmMode Confirmations => _world.Data.Options.Pelbenia.StoreConfirmations;

    /// <summary>The arrow buttons - stops at the ends. False when there was nowhere to go.</summary>
    public bool Step(int direction) => Rows.Count > 0 && Select(Math.Clamp(Selected + direction, 0, Rows.Count - 1));

    /// <summary>
    /// The checks before any transaction runs. Buy checks affordability before the limit; a buy under
    /// its limit, or any sell within its own, proceeds unconfirmed.
    /// </summary>
    public StoreCheck Check(int index)
    {
        if (index < 0 || index >= Rows.Count) return new StoreCheck(StoreCheckKind.None);
        var item = Rows[index];
        uint price = Price(item);
        var player = _world.Leader;
        if (Mode == StoreMode.Buy)
        {
            // Affordability is checked first, so an item that is both unaffordable and over the
            // limit reports NotEnoughCredits.
            if (!CanAfford(item)) return new StoreCheck(StoreCheckKind.NotEnoughCredits, item, NotEnoughCreditsStrRef);
            if (StoreRules.BuyLimit(player, Confirmations) is { } buyLimit && price > buyLimit)
                return new StoreCheck(StoreCheckKind.Confirm, item, ConfirmBuyStrRef, buyLimit);
        }
        else
        {
            // The wearer's appearance lock wins: a locked slot has no remove path.
            int worn = EquippedSlot(index);
            // With no leader the lock check is skipped.
            if (worn >= 0 && player is not null && StoreRules.SlotLocked(_world.Data, player, worn))
                return new StoreCheck(StoreCheckKind.CannotSell, item, CannotSellEquipmentStrRef);
            // Equipped rows always ask, even in Never mode and at any price, and the sell limit is
            // not consulted.
            if (worn >= 0)
                return new StoreCheck(StoreCheckKind.Confirm, item, ConfirmEquippedSellStrRef);
            if (StoreRules.SellLimit(player, Confirmations) is { } sellLimit && price > sellLimit)
                return new StoreCheck(StoreCheckKind.Confirm, item, ConfirmSellStrRef, sellLimit);
        }
        return new StoreCheck(StoreCheckKind.Proceed, item);
    }

    /// <summary>Whether the credits cover the item's price; with negativeAffordsNothing, negative credits count as 0.</summary>
    public bool CanAfford(ItemObject item, bool negativeAffordsNothing = false)
        => Price(item) <= (uint)(negativeAffordsNothing ? Math.Max(0, Credits) : Credits);

    /// <summary>
    /// The Buy/Sell click (and Pelbenia's amount-confirm OK): an equipped TSL sale row is unequipped first,
    /// credits and gold update, the transaction runs, and the rows refresh.
    /// </summary>
    public bool Complete(ItemObject item)
    {
        var player = _world.Leader;
        // The item must be in the current rows, so a stale reference after a refresh is refused.
        if (player is null || item.Destroyed || !Rows.Contains(item)) return false;
        bool unequipped = false;
        if (Mode == StoreMode.Sell && Tsl)
        {
            // An equipped row is unequipped before it can be sold.
            int slot = -1;
            // This finds the item's equipped row, if any; the last such row wins.
            for (int i = 0; i < Rows.Count; i++) if (ReferenceEquals(Rows[i], item) && EquippedSlot(i) >= 0) slot = i;
            if (slot >= 0)
            {
                if (!player.Equipment.ContainsValue(item)) return false;
                _world.RunUnequip(player, item, false, false);
                // If the unequip was refused, this aborts before any gold changes.
                if (player.Equipment.ContainsValue(item)) return false;
                unequipped = true;
            }
        }
        // The price is taken before the unit leaves the store or the seller.
        uint price = Price(item);
        // Credits is the source of truth and is written back whole to the gold it was read from.
        var payer = Customer ?? player;
        if (Mode == StoreMode.Buy) { Credits -= (int)price; _world.SetGold(payer, Credits); Buy(_world, Store, item, player); }
        else { Credits += (int)price; _world.SetGold(payer, Credits); Sell(_world, Store, item); }
        // After an unequip the rows shift, so the selection goes back to row 0 instead of keeping
        // its index.
        Show(Mode, !unequipped);
        return true;
    }

    /// <summary>
    /// The buy flow: the store gives one unit and the buyer receives that exact unit; the acquire
    /// handling runs here unless the buyer uses the party repository.
    /// </summary>
    public static void Buy(GameWorld world, StoreObject store, ItemObject item, CreatureObject buyer)
    {
        // Events raised during the transfer are held until this scope ends.
        using var hold = world.HoldEvents();
        var unit = StoreRules.GiveUnit(world, store, item);
        ItemRules.AddToInventory(unit, buyer, true, true, true, true, null);
        if (!world.UsesPartyRepository(buyer)) world.ItemAcquired(unit, buyer);
    }

    /// <summary>
    /// The order after a successful sell: the seller's loss feedback for a real item - but never for a
    /// plot item - then one unit acquired by the store.
    /// </summary>
    public static void Sell(GameWorld world, StoreObject store, ItemObject item)
    {
        using var hold = world.HoldEvents();
        // The seller is looked up before the split or detach can change the possessor.
        var seller = world.Get<CreatureObject>(item.Possessor);
        if (!item.Plot) world.ItemLostFeedback(item);
        // A stack of 2 or more gives up one unit; a single item is itself detached and handed
        // over.
        var unit = item.StackSize >= 2 ? ItemRules.Split(world, item, 1) : Detach(world, item);
        StoreRules.Acquire(world, store, unit, seller);
    }

    private static ItemObject Detach(GameWorld world, ItemObject item)
    {
        ItemRules.Detach(item, world);
        item.NewItem = false;
        return item;
    }
}
