namespace Pelbenia.Core.Game;

/// <summary>
/// A dialog list's scroll arithmetic: which entries are visible, how far the list can scroll,
/// where a list dealt from the bottom's first row lands, and keeping the selection in view.
/// </summary>
public static class ListScroll
{
    /// <summary>The unit conversions' tolerance.</summary>
    private const float Tolerance = 0.5f;

    /// <summary>
    /// How many entries fit from <paramref name="first"/> down to <paramref name="count"/>,
    /// stopping at the first one past the bottom. Always at least one, so a list too tall to fit
    /// still draws its first row.
    /// </summary>
    public static int VisibleCount(int first, int count, Func<int, float> height, float top, float gap,
        float inner, float tolerance = Tolerance)
    {
        float y = top;
        int visible = 0;
        // A negative first starts the walk at row 0.
        for (int i = Math.Max(0, first); i < count; i++)
        {
            // The row's height is added before the test, so a row counts only when its bottom
            // fits. The gap is added after, so a trailing gap never pushes the last row out.
            y += height(i);
            // The 0.5 tolerance lets a bottom at inner + 0.4 still count as fitting.
            if (y > inner + tolerance)
            {
                break;
            }

            visible++;
            y += gap;
        }

        // Also 1 when first is at or past count.
        return Math.Max(1, visible);
    }

    /// <summary>
    /// The largest scroll position from which the rows to the end still fill the frame: zero
    /// while they all fit. The callback is the view's own visible-count arithmetic.
    /// </summary>
    public static int MaxFirst(int count, Func<int, int> visibleCount)
    {
        int max = Math.Max(0, count - 1);
        // Example: 10 rows with 4 visible from any row. The loop goes 9 to 8 to 7 to 6 and stops,
        // because 5 + 4 < 10. Rows 6 to 9 then fill the frame.
        while (max > 0 && max - 1 + visibleCount(max - 1) >= count)
        {
            max--;
        }

        return max;
    }

    /// <summary>
    /// A list dealt from the bottom: rows are placed from the last one up, and the walk stops
    /// before a row whose top would pass <paramref name="floor"/>.
    /// </summary>
    public static (int first, float top) FromBottom(int last, Func<int, float> height,
        float bottom, float gap, float floor)
    {
        // The last row's bottom sits on bottom, and it is always placed even if its top passes
        // floor.
        float top = bottom - height(last);
        int first = last;
        while (first > 0)
        {
            float up = top - gap - height(first - 1);
            // The row that would cross floor is left out, and the rows above it are never tried.
            if (up < floor)
            {
                break;
            }

            top = up;
            first--;
        }

        return (first, top);
    }

    /// <summary>
    /// The scroll position that keeps a selection in view on a list dealt from the top: back up
    /// to it, forward while it hangs past the frame's bottom; a visible selection answers with
    /// the first row unchanged.
    /// </summary>
    public static int KeepInView(int first, int selected, int count, Func<int, int> visibleCount)
    {
        if (selected < 0 || selected >= count)
        {
            return first;
        }

        if (selected < first)
        {
            // A selection above the frame becomes the first row.
            return selected;
        }

        // The first < selected bound ends the walk at the selection itself, whatever visibleCount
        // returns.
        while (first < selected && selected >= first + visibleCount(first))
        {
            first++;
        }

        return first;
    }

    /// <summary>
    /// One scroll step, clamped to the same end bounds the wheel scrolls within.
    /// </summary>
    public static int Step(int first, int delta, int count, Func<int, int> visibleCount)
        => Math.Clamp(first + delta, 0, MaxFirst(count, visibleCount));
}
