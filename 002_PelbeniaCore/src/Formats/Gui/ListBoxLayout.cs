namespace Pelbenia.Core.Formats.Gui;

/// <summary>
/// The pure layout math behind the scrolling list box and multi-line text box: the inner rectangle
/// after the border and scroll bar, the row geometry, and the scroll bar values. Shared so the
/// on-screen and compiled layouts cannot drift apart.
/// </summary>
public static class ListBoxLayout
{
    /// <summary>
    /// The inner rectangle after the border and scroll bar. The border insets by its dimension less
    /// its inner offset (clamped to <c>[0, dimension]</c>) on all four sides, and the dimension falls
    /// back to the corner texture's native width when none is declared but corner and edge
    /// textures are present.
    /// </summary>
    public static GuiRect InnerRect(GuiControl list, int cornerTextureSize = 0)
    {
        GuiRect extent = list.Extent;
        // With no scroll bar its width is taken as 0 and the rectangle loses no width.
        int scrollBarWidth = list.ScrollBar?.Extent.Width ?? 0;
        // No border widget, no inset.
        int dimension = 0;
        int offset = 0;
        if (list.Border is { } border)
        {
            // A declared zero dimension falls back to the corner texture size only when both
            // corner and edge textures are named.
            dimension = border.Dimension != 0 ? border.Dimension
                : border.Corner.Length > 0 && border.Edge.Length > 0 ? cornerTextureSize
                : 0;
            // The inset is the dimension less the offset clamped to [0, dimension].
            offset = Math.Clamp(border.InnerOffset, 0, dimension);
        }

        // Dimension 8 with inner offset 3 insets 5 on every side; an offset above the dimension
        // clamps to it and gives no inset.
        int inset = dimension - offset;
        return new GuiRect(
            (list.LeftScrollBar ? extent.Left + scrollBarWidth : extent.Left) + inset,
            extent.Top + inset,
            extent.Width - scrollBarWidth - 2 * inset,
            extent.Height - 2 * inset);
    }

    /// <summary>
    /// How many items a window of <paramref name="innerHeight"/> shows: the row pitch is the base row
    /// height plus the vertical padding.
    /// </summary>
    public static int VisibleRows(int innerHeight, int rowHeight, int padding)
    {
        // With inner height 100, row height 18 and padding 2 the pitch is 20, so 5 rows; a pitch
        // of zero or less shows none.
        return rowHeight + padding > 0 ? Math.Max(0, innerHeight / (rowHeight + padding)) : 0;
    }

    /// <summary>
    /// The distributed row geometry, so the rows tile the box exactly. The inner height goes to the
    /// visible rows — plus a leftover pixel for every row index below the division's remainder — with
    /// a full vertical padding between.
    /// </summary>
    public static (int Top, int Height) Row(int index, int innerHeight, int rowHeight, int padding, int visible)
    {
        // At least one row is assumed so the division below never divides by zero.
        int count = Math.Max(1, visible);
        // This is the height left after every row and padding plus one trailing padding; it can be
        // negative when the rows overflow.
        int available = innerHeight - count * (rowHeight + padding) - padding;
        int quotient = available / count;
        // Height 107, row 18, padding 2, five rows: available 5, quotient 1, remainder 0, so each
        // row is 19 high.
        int remainder = available - count * quotient;
        int extra = rowHeight + quotient;

        if (remainder < 0)
        {
            // A negative remainder, from a negative available height that does not divide evenly,
            // gives every row one pixel more than the truncated share.
            return (padding + index * (extra + 1 + padding), extra + 1);
        }

        // Rows below the remainder each took one extra pixel, so a row's top moves down by one for
        // each of those before it.
        int dealt = Math.Min(index, remainder);
        return (padding + index * (extra + padding) + dealt, index < remainder ? extra + 1 : extra);
    }
}

/// <summary>
/// A scroll bar's three values: the maximum, the visible count, and the current position. The thumb
/// length is <c>height·visible/(visible + max)</c>, floored and capped at a 4-px minimum.
/// </summary>
public readonly record struct ScrollValues(int Max, int Visible, int Current)
{
    /// <summary>
    /// The values for a row-scrolled area — the list box and text box: a row count, where the
    /// maximum is the number of first-row positions and the current one is clamped into it.
    /// </summary>
    public static ScrollValues ForRows(int count, int rowsInView, int first)
    {
        if (count <= 0)
        {
            // An empty area reports 1, 1, 1 so the bar shows full and callers never see a zero
            // maximum.
            return new ScrollValues(1, 1, 1);
        }

        // 10 rows with 4 in view give 7 first-row positions, max 7, and current is clamped to
        // 0..6.
        int max = Math.Max(1, count - rowsInView + 1);
        return new ScrollValues(max, Math.Min(rowsInView, count), Math.Clamp(first, 0, max - 1));
    }

    /// <summary>The pixel-scrolled ones — a vertical strip scrolled by pixel offset.</summary>
    public static ScrollValues ForPixels(int rowHeight, int listHeight, int offset)
    {
        // The maximum is the count of pixel offsets plus one, never below 1; a strip no taller
        // than the view gives 1 and no scroll.
        int max = Math.Max(1, rowHeight - listHeight + 1);
        return new ScrollValues(max, listHeight, Math.Clamp(offset, 0, max - 1));
    }
}

/// <summary>
/// Pure geometry for <see cref="GuiScrollBar"/>: the border inset and the thumb math. Exposed static
/// so every caller shares one layout.
/// </summary>
public static class ScrollBarGeometry
{
    /// <summary>The minimum thumb length, clamped after the scaling.</summary>
    public const int MinThumb = 4;

    /// <summary>
    /// The hover pulse half-period in seconds — the pulse fades over this and back over it.
    /// </summary>
    public const double PulseHalf = 0.75;

    /// <summary>
    /// The inner rectangle after the border's offset: the declared dimension plus the inset clipped to
    /// <c>[0, dimension]</c>, <c>{d + min(d, max(0, offset))}</c>.
    /// </summary>
    public static int Inset(int dimension, int innerOffset) => Math.Max(0, dimension) + Math.Clamp(innerOffset, 0, Math.Max(0, dimension));

    /// <summary>
    /// The thumb along the inner track, positions and lengths in pixels:
    /// length <c>height·visible/(visible + max)</c>, floored and capped at <see cref="MinThumb"/>,
    /// travel <c>height − length</c>, position <c>(height − length)·current/(max − 1)</c>. A non-scroll
    /// (<c>Max ≤ 1</c>) bar fills the track.
    /// </summary>
    public static (int Top, int Length) Thumb(int innerTop, int innerHeight, ScrollValues values)
    {
        if (innerHeight <= 0)
        {
            return (innerTop, 0);
        }

        if (values.Max <= 1)
        {
            return (innerTop, innerHeight);
        }

        long visible = Math.Max(0, values.Visible);
        // The product is taken in long so a large height times visible does not overflow before
        // the divide.
        int length = (int)(innerHeight * visible / (visible + values.Max));
        length = Math.Min(innerHeight, Math.Max(MinThumb, length));

        int current = Math.Clamp(values.Current, 0, values.Max - 1);
        // Current is clamped first so the thumb stays on the track; with max 2 it sits only at the
        // top or at the bottom.
        int top = innerTop + (int)((long)(innerHeight - length) * current / (values.Max - 1));
        return (top, length);
    }

    /// <summary>
    /// Which arrows a mode-1 (<c>2007old</c>) vertical bar draws: the <b>up</b> arrow when the bar
    /// can scroll (<c>max &gt; visible</c>) and is not at the top; the <b>down</b> arrow while rows
    /// remain below the window, with one row of slack when fewer than two rows are visible, unless
    /// the position is at the maximum or <paramref name="flag200"/> is set.
    /// </summary>
    public static (bool Up, bool Down) Mode1Arrows(ScrollValues values, bool flag200 = false)
    {
        (int max, int visible, int current) = values;
        bool up = max > visible && current >= 1;
        // The one-row slack applies only when under two rows show and the position is not already
        // at the maximum.
        int pad = visible >= 2 || current == max || flag200 ? 0 : 1;
        bool down = visible < max && current + visible + pad < max;
        return (up, down);
    }

    /// <summary>
    /// The single run of fully opaque (<c>A ≥ 0xe0</c>) rows in an alpha cell, where every other row
    /// is fully clear (<c>A ≤ 0x1f</c>); <c>null</c> otherwise. A half-transparent row vetoes, and a
    /// gap in the opaque run declines.
    /// </summary>
    public static (int Start, int Length)? EdgeLine(ReadOnlySpan<byte> alpha, int width, int height)
    {
        if (width <= 0 || height <= 0 || alpha.Length < width * height)
        {
            return null;
        }

        var runStart = -1;
        var runEnd = -1;
        for (var y = 0; y < height; y++)
        {
            var allOpaque = true;
            var allClear = true;
            // Each row's alpha is the width bytes starting at y times width, so the data is
            // row-major with no padding.
            ReadOnlySpan<byte> row = alpha.Slice(y * width, width);
            foreach (byte a in row)
            {
                allOpaque &= a >= 0xe0;
                // A row neither fully opaque nor fully clear ends the search at once, before any
                // later rows are checked.
                allClear &= a <= 0x1f;
            }

            if (allOpaque)
            {
                if (runStart < 0)
                {
                    runStart = y;
                }
                else if (runEnd != y)
                {
                    return null;                          // interior gap: the engine's veto
                }

                // runEnd is one past the last opaque row, so a following opaque row must start
                // exactly there to extend the run.
                runEnd = y + 1;
            }
            else if (!allClear)
            {
                return null;                              // half-transparent texel: the engine's veto
            }
        }

        return runStart < 0 ? null : (runStart, runEnd - runStart);
    }

    /// <summary>
    /// The same run of fully opaque rows, with any other rows tolerated; a gap in the opaque run
    /// still declines.
    /// </summary>
    public static (int Start, int Length)? OpaqueBand(ReadOnlySpan<byte> alpha, int width, int height)
    {
        if (width <= 0 || height <= 0 || alpha.Length < width * height)
        {
            return null;
        }

        var runStart = -1;
        var runEnd = -1;
        for (var y = 0; y < height; y++)
        {
            var allOpaque = true;
            ReadOnlySpan<byte> row = alpha.Slice(y * width, width);
            foreach (byte a in row)
            {
                allOpaque &= a >= 0xe0;
            }

            if (allOpaque)
            {
                if (runStart < 0)
                {
                    runStart = y;
                }
                else if (runEnd != y)
                {
                    return null;                          // interior gap: the engine's veto
                }

                runEnd = y + 1;
            }
        }

        return runStart < 0 ? null : (runStart, runEnd - runStart);
    }

    /// <summary>
    /// The texture-run→cell mapping: the start is the brightest sampled cell row scaled by
    /// <paramref name="scale"/>, and the length is the run's texel length converted to pixels at
    /// <c>dimension·scale/textureHeight</c>, floored at 1. Returned as whole pixels so both backends
    /// draw the same frame.
    /// </summary>
    public static (int Start, int Length) LinePixels(int start, int length, int textureHeight, int dimension, float scale)
    {
        int Whole(float x) => (int)MathF.Round(x, MidpointRounding.AwayFromZero);

        // Dimension 16, scale 1 and texture height 32 give half a pixel per texel; a 3-texel run
        // rounds 1.5 up to 2.
        float pixelsPerTexel = dimension * scale / textureHeight;
        return (Whole(BrightestPixel(start, length, textureHeight, dimension).Row * scale),
            Math.Max(1, Whole(length * pixelsPerTexel)));
    }

    /// <summary>
    /// The peak sampled alpha of the run across a cell of <paramref name="dimension"/> rows.
    /// </summary>
    public static float LineAlpha(int start, int length, int textureHeight, int dimension)
    {
        return BrightestPixel(start, length, textureHeight, dimension).Alpha;
    }

    /// <summary>
    /// Samples the run at each of the cell's rows, linearly between texture rows, returning the
    /// earliest strictly brightest row and its alpha.
    /// </summary>
    private static (int Row, float Alpha) BrightestPixel(int start, int length, int textureHeight, int dimension)
    {
        // The run is modeled as alpha 1 inside it and 0 outside, so the sample is pure
        // interpolation.
        float Texel(int row) => row >= start && row < start + length ? 1f : 0f;

        if (dimension <= 0 || textureHeight <= 0 || length <= 0)
        {
            // A degenerate cell or run reports row 0 at full alpha so callers still draw
            // something.
            return (0, 1f);
        }

        var best = (Row: 0, Alpha: 0f);
        for (var p = 0; p < dimension; p++)
        {
            // Pixel centers map to texel centers: with 4 rows over an 8-texel texture, pixel 0
            // samples texel position 1.5.
            float sample = (p + 0.5f) * textureHeight / dimension - 0.5f;
            int lower = (int)MathF.Floor(sample);
            float blend = sample - lower;
            float alpha = Texel(Math.Clamp(lower, 0, textureHeight - 1)) * (1 - blend)
                + Texel(Math.Clamp(lower + 1, 0, textureHeight - 1)) * blend;
            // The strict compare keeps the earliest row among equal peaks.
            if (alpha > best.Alpha)
            {
                best = (p, alpha);
            }
        }

        return best;
    }

    /// <summary>
    /// The hover arrow pulse: over a 1.5 s cycle the arrow's alpha falls from 1.0 to 0.20 and
    /// rises back.
    /// </summary>
    public static float ArrowAlpha(double seconds)
    {
        double phase = seconds % (PulseHalf * 2);        // 1.5 s cycles: 0.75 down, 0.75 back
        // The C# remainder keeps the dividend's sign, so a negative time is moved into 0..1.5.
        if (phase < 0)
        {
            phase += PulseHalf * 2;
        }

        // t rises 0 to 1 over the first half and falls back over the second; at 0.375 s t is 0.5
        // and alpha 0.6.
        double t = phase < PulseHalf ? phase / PulseHalf : 2 - phase / PulseHalf;

        // 1.0 at the cycle's ends, 0.20 at its middle.
        return (float)(1 - 0.80 * t);
    }

    /// <summary>
    /// The frame-border pulse across the same cycle: 1.0 at the cycle's ends, 0.40 at its middle.
    /// </summary>
    public static float FramePulseAlpha(double seconds)
    {
        double phase = seconds % (PulseHalf * 2);
        if (phase < 0)
        {
            phase += PulseHalf * 2;
        }

        double t = phase < PulseHalf ? phase / PulseHalf : 2 - phase / PulseHalf;
        return (float)(1 - 0.60 * t);
    }
}
