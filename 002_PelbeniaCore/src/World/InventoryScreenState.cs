namespace Pelbenia.Core.World;

/// <summary>The use entry point's outcome.</summary>
public readonly record struct InventoryUseResult(int? Message, bool Used);

/// <summary>
/// Shell state for KOTOR 1 and TSL inventory.
/// <para>
/// New items are marked seen without being removed or resorted during the menu; the marks are
/// handed to the party repository when the menu closes.
/// </para>
/// </summary>
public sealed class InventoryScreenState
{
    /// <summary>
    /// Keyed by item instance, so the same item marked twice is held once.
    /// </summary>
    private readonly HashSet<ItemObject> _seen = [];

    /// <summary>The items marked seen while the menu is open.</summary>
    public IReadOnlyCollection<ItemObject> Seen => _seen;

    /// <summary>Whether the party repository holds a new item not yet seen.</summary>
    public bool AnyUnseen(GameWorld world)
    {
        foreach (var item in world.PartyRepository.Items)
            if (!item.Destroyed && item.NewItem && !_seen.Contains(item)) return true;
        return false;
    }

    /// <summary>Whether any of the creature's equipped or carried items is new.</summary>
    public static bool AnyNew(GameWorld world, CreatureObject creature)
    {
        // Slots 0 to 13 are scanned. A missing slot gives null from GetValueOrDefault and fails
        // the pattern.
        for (int slot = 0; slot < 14; slot++)
            if (creature.Equipment.GetValueOrDefault(slot) is { Destroyed: false, NewItem: true }) return true;
        foreach (var item in world.RepositoryOf(creature))
            if (!item.Destroyed && item.NewItem) return true;
        return false;
    }

    /// <summary>Marks a single creature's live equipment and backpack flags seen.</summary>
    public int MarkAllSeen(GameWorld world, CreatureObject creature)
    {
        int flushed = 0;
        for (int slot = 0; slot < 14; slot++)
            if (creature.Equipment.GetValueOrDefault(slot) is { Destroyed: false, NewItem: true } item) flushed += Mark(item);
        foreach (var item in world.RepositoryOf(creature))
            if (!item.Destroyed && item.NewItem) flushed += Mark(item);
        return flushed;
    }

    /// <summary>
    /// This always returns 1, so MarkAllSeen's total is the number of items whose flag was cleared.
    /// </summary>
    private int Mark(ItemObject item)
    {
        _seen.Add(item);
        item.NewItem = false;
        return 1;
    }

    /// <summary>The item the last successful Use used; SelectAfterRebuild selects its row once.</summary>
    public ItemObject? LastUsed { get; private set; }

    /// <summary>Selecting a new item marks it seen.</summary>
    public void Selected(InventoryRow row)
    {
        // Only the seen set is updated here. The flag itself stays set until Left or MarkAllSeen
        // clears it, so the row keeps its look while selected.
        if (row.Item.NewItem) _seen.Add(row.Item);
    }

    /// <summary>Leaving a row clears its new flag; True when it was set.</summary>
    public bool Left(InventoryRow row)
    {
        // Returns false for an item already cleared, which lets the caller redraw only on a real
        // change.
        if (!row.Item.NewItem) return false;
        row.Item.NewItem = false;
        return true;
    }

    /// <summary>Chooses the row the rebuilt ListBox would select after previous/last-used state.</summary>
    public int SelectAfterRebuild(IReadOnlyList<InventoryRow> rows, int previous, bool restore)
    {
        if (rows.Count == 0) return -1;
        // Restoring clamps the old index to the new list. A previous of 7 over 5 rows selects row
        // 4, and -1 selects row 0.
        if (restore) return Math.Clamp(previous, 0, rows.Count - 1);
        var item = LastUsed;
        // The last-used item is matched by reference and forgotten after its one match. If it is
        // absent from the rows, it is kept for a later rebuild.
        if (item is not null)
            for (int i = 0; i < rows.Count; i++)
                if (ReferenceEquals(rows[i].Item, item)) { LastUsed = null; return i; }
        return 0;
    }

    /// <summary>The Use button's behavior.</summary>
    public InventoryUseResult Use(GameWorld world, CreatureObject leader, InventoryRow row) => row.Use switch
    {
        InventoryUseRule.Message => new(row.Message, false),
        InventoryUseRule.None => new(null, false),
        _ => world.UseItemFromInventory(leader, row.Item) is { } message ? new(message, false) : LastUse(row.Item),
    };

    private InventoryUseResult LastUse(ItemObject item)
    {
        LastUsed = item;
        return new(null, true);
    }

    /// <summary>Hands the seen marks to the party repository when the menu closes.</summary>
    public void Closed(GameWorld world)
    {
        // The repository gets the marks before the set is emptied. Reversing these two lines would
        // hand it nothing.
        world.PartyRepository.ClearSeen(_seen);
        _seen.Clear();
    }
}
