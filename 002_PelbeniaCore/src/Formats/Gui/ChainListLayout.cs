namespace Pelbenia.Core.Formats.Gui;

/// <summary>
/// Layout of a chain list: its rows, the three slots of each row and the two
/// arrows drawn over a row.
/// </summary>
public static class ChainListLayout
{
    /// <summary>Height of a chain list's row.</summary>
    public const int ChainRowHeight = 40;

    /// <summary>Side of a row's arrow.</summary>
    public const int ArrowSize = 32;

    /// <summary>A chain list's inner rect, without a scroll bar.</summary>
    public static GuiRect InnerRect(GuiControl list)
    {
        return ListBoxLayout.InnerRect(list, 0);
    }

    /// <summary>Rows visible in <paramref name="innerHeight"/>, never fewer than one.</summary>
    public static int VisibleRows(int innerHeight, int rowHeight, int padding)
    {
        // One row is shown even when the height fits none.
        return Math.Max(1, ListBoxLayout.VisibleRows(innerHeight, rowHeight, padding));
    }

    /// <summary>The visible rows when unscrolled.</summary>
    public static (int Top, int Side)[] Rows(int innerHeight, int rowHeight, int padding)
    {
        int visible = VisibleRows(innerHeight, rowHeight, padding);
        var rows = new (int Top, int Side)[visible];
        for (int slot = 0; slot < visible; slot++)
        {
            // Rows are laid out knowing how many are visible.
            rows[slot] = ListBoxLayout.Row(slot, innerHeight, rowHeight, padding, visible);
        }

        return rows;
    }

    /// <summary>
    /// A slot's x in its row: the first at the left, the second centred and
    /// the third at the right, each as wide as the row is high.
    /// </summary>
    public static int SlotX(int slot, int width, int height)
    {
        return slot switch
        {
            0 => 0,
            1 => (width - height) / 2,
            _ => width - height
        };
    }

    /// <summary>An arrow's draw offset from its row: the first between the first two slots, the second between the last two.</summary>
    public static (int X, int Y) ArrowOffset(int arrow, int width, int height)
    {
        // Each arrow centres in the gap between two slots, less half its 32 side; e.g. width 200,
        // height 40 puts them at 44 and 124, and vertically at 4.
        return (arrow == 0 ? (width + height) / 4 - 16 : (3 * width - height) / 4 - 16, (height - ArrowSize) / 2);
    }

    /// <summary>
    /// The slot under a point local to a row, searching the slots in order
    /// while they are filled; -1 when none is hit.
    /// </summary>
    public static int HitSlot(float x, float y, int width, int height, Func<int, bool> filled)
    {
        // Searching stops at the first empty slot, so later slots are never hit even if filled.
        for (int slot = 0; slot < 3 && filled(slot); slot++)
        {
            int origin = SlotX(slot, width, height);
            // Both slot edges are inclusive, so a point on a shared border picks the earlier slot.
            if (x >= origin && x <= origin + height && y >= 0f && y <= height)
            {
                return slot;
            }
        }

        // A miss yields -1, which no slot has, so callers can tell it from a hit on the first slot.
        return -1;
    }
}
