namespace Pelbenia.Core.World;

/// <summary>A grouping of held items, directly enumerable and searchable by tag.</summary>
public sealed class ItemRepository
{
    public ItemRepository(bool sorted) {
        Items = [];
        Sorted = sorted;
        // A new repository starts with this fixed owner id until Owner is set.
        Owner = 0x7F000000u;
    }

    /// <summary>The owning object's id.</summary>
    public uint Owner { get; set; }

    /// <summary>The held items in their order.</summary>
    public List<ItemObject> Items { get; }

    public bool Sorted { get; }

    /// <summary>Count of held items flagged new.</summary>
    public int NewCount { get; set; }

    public bool Contains(ItemObject item) => Items.Contains(item);

    public bool Remove(ItemObject item) {
        if (!Items.Remove(item)) {
            return false;
        }
        if (item.NewItem) {
            item.NewItem = false;
            // NewCount is adjusted only when an item held here is removed while still flagged new,
            // which keeps it in step with the flags.
            NewCount--;
        }
        return true;
    }

    public void Reset() {
        Items.Clear();
        // Clearing the items does not reset their NewItem flags; only the count is zeroed.
        NewCount = 0;
    }

    /// <summary>Case-insensitive tag search, skipping destroyed items.</summary>
    public ItemObject? FindByTag(string tag) => Items.FirstOrDefault(
        i => !i.Destroyed && string.Equals(i.Tag, tag, StringComparison.OrdinalIgnoreCase));

    /// <summary>Counts live items flagged new.</summary>
    public int CountFlagged() => Items.Count(i => !i.Destroyed && i.NewItem);

    /// <summary>Clears the new flag of each item given.</summary>
    public void ClearSeen(IEnumerable<ItemObject> seen) {
        foreach (ItemObject item in seen) {
            // The items given are not checked for membership, so clearing an item held elsewhere
            // still lowers NewCount, which can then go below zero.
            if (item.NewItem) {
                item.NewItem = false;
                NewCount--;
            }
        }
    }
}
