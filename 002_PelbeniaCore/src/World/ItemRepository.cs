/*
 * Holds a list of items and keeps NewCount, a running tally of NewItem flags, in step as items are
 * removed or marked seen. CountFlagged instead recounts the flag over undestroyed items.
 */
namespace Pelbenia.Core.World;
/// <summary>
/// An inventory or a placeable's container.
/// </summary>
public sealed class ItemRepository
{
    /// <summary>
    /// Owner value every repository starts with until a caller assigns one.
    /// </summary>
    private const uint InvalidOwner = 2130706432;
    public ItemRepository(bool sorted)
    {
        Items = [];
        Sorted = sorted;
        Owner = InvalidOwner;
    }
    public List<ItemObject> Items { get; }
    public bool Sorted { get; }
    public uint Owner { get; set; }
    /// <summary>
    /// This class only lowers or resets it; raising it when a new item arrives is left to callers.
    /// </summary>
    public int NewCount { get; set; }
    public bool Contains(ItemObject item)
    {
        return Items.Contains(item);
    }
    /// <summary>
    /// Clears the item's NewItem flag on removal so the tally drops once; an absent item returns
    /// false with nothing changed.
    /// </summary>
    public bool Remove(ItemObject item)
    {
        if (!Items.Remove(item))
        {
            return false;
        }
        if (item.NewItem)
        {
            item.NewItem = false;
            NewCount--;
        }
        return true;
    }
    public void Reset()
    {
        Items.Clear();
        NewCount = 0;
    }
    /// <summary>
    /// Case-insensitive tag match that skips destroyed items; the first match in list order wins.
    /// </summary>
    public ItemObject? FindByTag(string tag)
    {
        foreach (var item in Items)
        {
            if (!item.Destroyed && item.Tag.Equals(tag, StringComparison.OrdinalIgnoreCase))
            {
                return item;
            }
        }
        return null;
    }
    /// <summary>
    /// Each flagged item lowers NewCount once, because its flag is cleared as it is counted.
    /// </summary>
    public void ClearSeen(IEnumerable<ItemObject> seen)
    {
        foreach (var item in seen)
        {
            if (item.NewItem)
            {
                item.NewItem = false;
                NewCount--;
            }
        }
    }
    public int CountFlagged()
    {
        var count = 0;
        foreach (var item in Items)
        {
            if (!item.Destroyed && item.NewItem)
            {
                count++;
            }
        }
        return count;
    }
}
