namespace Pelbenia.Core.Ui;

/// <summary>
/// Where a pane sits: <see cref="Scroll"/> in pixels down its layout, and
/// <see cref="Row"/> the index of the focused row, or <c>-1</c> where the pane has no
/// rows at all.
/// </summary>
public readonly record struct PanePage(float Scroll, int Row);

/// <summary>
/// How a pane's rows are stepped through and paged.
/// </summary>
public static class PaneNavigation
{
    /// <summary>
    /// Half a pixel of tolerance, so floating-point rounding in row positions does not count a row
    /// flush with the edge as cut off.
    /// </summary>
    private const float Epsilon = 0.5f;

    /// <summary>
    /// One step through <paramref name="count"/> rows, wrapping round at either end.  An
    /// index out of range starts at the first or the last row; no rows gives <c>-1</c>.
    /// </summary>
    public static int Cycle(int current, int step, int count)
    {
        if (count <= 0)
        {
            return -1;
        }

        if (current < 0 || current >= count)
        {
            // Starts at the end matching the direction of travel: forward gives the first row,
            // backward the last.
            return step >= 0 ? 0 : count - 1;
        }

        // The extra + count keeps a negative remainder positive, so 0 stepped by -1 gives count -
        // 1.
        return ((current + step) % count + count) % count;
    }

    /// <summary>
    /// The next page along, one step of <paramref name="direction"/>.  Forward, the page
    /// starts at the first row not wholly shown below the view; backward, it ends at the
    /// first row not wholly shown above it.  Where there is no further page the pane
    /// settles at its end, with the last or first row focused.  Otherwise the focus keeps
    /// its height in the view as nearly as the new page's rows allow.
    /// </summary>
    public static PanePage Turn(ReadOnlySpan<float> tops, ReadOnlySpan<float> heights, float scroll, float view, int focused, int direction)
    {
        var n = tops.Length;

        if (n == 0)
        {
            return new PanePage(scroll, -1);
        }

        // The furthest the pane can scroll.  Zero when all the rows fit in the view.
        var max = MathF.Max(0f, tops[n - 1] + heights[n - 1] - view);
        (var top, var bottom) = WhollyShown(tops, heights, scroll, view);

        // Backward, the new scroll puts the bottom of the row just above the view at the view's
        // bottom edge.
        var next = direction > 0
            ? bottom + 1 < n ? tops[bottom + 1] : float.PositiveInfinity
            : top > 0 ? tops[top - 1] + heights[top - 1] - view : float.NegativeInfinity;

        // Past either end, or no movement at all: settle at the end in that direction.
        if (next > max + Epsilon || next < -Epsilon || MathF.Abs(next - scroll) < Epsilon)
        {
            return new PanePage(direction > 0 ? max : 0f, direction > 0 ? n - 1 : 0);
        }

        // Where the focused row's centre sits in the view, to keep it there.
        var at = focused >= 0 && focused < n
            ? Math.Clamp(tops[focused] + heights[focused] / 2f - scroll, 0f, view)
            : 0f;

        (top, bottom) = WhollyShown(tops, heights, next, view);

        var row = top;

        // Steps down to the first row reaching below the focus's old height; a row ending exactly
        // there is passed.  Never past the last wholly shown row.
        while (row < bottom && tops[row] + heights[row] <= next + at)
        {
            row++;
        }

        return new PanePage(next, row);
    }

    /// <summary>
    /// The rows standing wholly between <paramref name="scroll"/> and <paramref name="scroll"/> + <paramref name="view"/>,
    /// a row standing straddled at either edge counted out.
    /// </summary>
    private static (int Top, int Bottom) WhollyShown(ReadOnlySpan<float> tops, ReadOnlySpan<float> heights, float scroll, float view)
    {
        var n = tops.Length;
        var top = 0;

        // The first row whose top is at or below the view's top.
        while (top < n - 1 && tops[top] < scroll - Epsilon)
        {
            top++;
        }

        var bottom = top;

        while (bottom + 1 < n && tops[bottom + 1] + heights[bottom + 1] <= scroll + view + Epsilon)
        {
            bottom++;
        }

        // A row taller than the view shows neither edge; the row above it is used instead, as long
        // as it exists and the tall row starts below the view's top.
        if (tops[top] + heights[top] > scroll + view + Epsilon && top > 0 && tops[top] > scroll + Epsilon)
        {
            bottom = top = top - 1;
        }

        return (top, bottom);
    }
}
