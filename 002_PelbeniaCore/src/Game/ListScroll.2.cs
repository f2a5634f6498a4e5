using System;

namespace Pelbenia.Core.Game;

/// <summary>The inventory lists' scroll math: rows of varying height measured from the top,
/// scrolling one row per step.</summary>
public static class ListScroll
{
    /// <summary>How many rows the measure fits from <paramref name="first"/> (at least 1).</summary>
    public static int VisibleCount(int first, int count, Func<int, float> height,
        float top, float gap, float inner, float tolerance = 0.5f)
    {
        // Heights accumulate from the top offset; the gap is added only after a row that fits.
        float y = top;
        int n = 0;
        for (int i = Math.Max(0, first); i < count; i++)
        {
            y += height(i);
            // The tolerance lets a row overshoot the inner height by half a pixel, absorbing float
            // rounding.
            if (y > inner + tolerance) break;
            n++;
            y += gap;
        }
        // Always at least one row, so scrolling still advances when a single row is taller than
        // the view.
        return Math.Max(1, n);
    }

    /// <summary>The largest first row whose view still reaches the last row — where scrolling
    /// down stops.</summary>
    public static int MaxFirst(int count, Func<int, int> visibleCount)
    {
        // Starts at the last row and walks back while the earlier start still reaches the end;
        // zero rows gives 0.
        int first = Math.Max(0, count - 1);
        while (first > 0 && first - 1 + visibleCount(first - 1) >= count) first--;
        return first;
    }

    /// <summary>The first row to show so the selected row is visible: it stays put while the
    /// row fits, else the view moves the shortest way.</summary>
    public static int KeepInView(int first, int selected, int count, Func<int, int> visibleCount)
    {
        if (selected < 0 || selected >= count) return first;
        if (selected < first)
            return selected;
        // Advances one row at a time, because row heights vary and each start fits a different
        // count.
        while (first < selected && selected >= first + visibleCount(first))
            first++;
        return first;
    }

    /// <summary>
    /// Clamping to MaxFirst keeps the view from scrolling past the point where the last row is
    /// shown.
    /// </summary>
    public static int Step(int first, int delta, int count, Func<int, int> visibleCount) =>
        Math.Clamp(first + delta, 0, MaxFirst(count, visibleCount));
}
