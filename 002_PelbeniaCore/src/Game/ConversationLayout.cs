using System;
using Pelbenia.Core.World;

namespace Pelbenia.Core.Game;

/// <summary>
/// The placement of the dialogue bars, kept free of graphics handles so it is
/// unit-testable.
/// </summary>
public static class ConversationLayout
{
    /// <summary>
    /// The column's left and right margin in native units.
    /// </summary>
    public const float Margin = 48f;

    /// <summary>
    /// The top line's inset from the top edge.
    /// </summary>
    public const float TopInset = 36f;

    /// <summary>
    /// The room the top line takes off the bar.
    /// </summary>
    public const float TopLineGap = 41f;

    /// <summary>
    /// The message panel's least height, in native units.
    /// </summary>
    public const float PanelHeight = 100f;

    /// <summary>
    /// The reply list's full height, in native units.
    /// </summary>
    public const float ReplyListHeight = 98f;

    /// <summary>
    /// The most text lines a message can take.
    /// </summary>
    public const int MaxLines = 5;

    /// <summary>
    /// The lines the static window's bar is sized for.
    /// </summary>
    public const int StaticLines = 5;

    /// <summary>
    /// Between the bar's top and the static window's first line.
    /// </summary>
    public const float StaticTopMargin = 8f;

    /// <summary>
    /// From the static window's last line down to its bar's edge.
    /// </summary>
    public const float StaticBottomMargin = 8f;

    /// <summary>
    /// Between a bar's edge and its window.
    /// </summary>
    public const float StaticBarPadding = 5f;

    /// <summary>
    /// The picture band's height for the given width; the band's aspect is fixed.
    /// </summary>
    public static int PictureBand(int width)
        => (int)(width * 0.4285715f);

    /// <summary>
    /// The height of each bar above and below the picture band.
    /// </summary>
    public static int BarHeight(int width, int height)
        => Math.Max(0, (int)((height - PictureBand(width)) * .5f));

    /// <summary>
    /// The frame's column: a narrow one keeps a 4:3 frame centred; a wide one
    /// fills the window.
    /// </summary>
    /// <returns>
    /// <c>Item1</c> the left edge; <c>Item2</c> the column's full width.
    /// </returns>
    public static (float X, float W) Column(int width, int height, float k, bool narrow = true)
    {
        // A narrow column is capped to a 4:3 frame, so at 1920x1080 with k=1 frameWidth is 1440 and x is
        // 240+48=288.
        float frameWidth = narrow ? Math.Min(width, height * 4f / 3f) : width;

        // 96 is Margin taken off both sides; the width floors at zero when k is large against a
        // small window.
        return ((width - frameWidth) / 2f + Margin * k,
                Math.Max(0f, frameWidth - 96f * k));
    }

    /// <summary>
    /// The reply list's height in the given unit, cut down to whole lines; a line
    /// under 16 native units gets one unit of gap.
    /// </summary>
    public static float ReplyHeight(float k, float nativeLineHeight)
    {
        // At k=2 and a 14-unit line, lh is (14+1)*2=30, so the full 196 is cut to 180, which is
        // six whole lines.
        float lh = (nativeLineHeight < 16f ? nativeLineHeight + 1f : nativeLineHeight) * k;
        float full = ReplyListHeight * k;
        // A zero or negative line height skips the modulo and keeps the full list height.
        return lh > 0f ? full - full % lh : full;
    }

    /// <summary>
    /// The content's height in native units, the floor the bars take.
    /// </summary>
    /// <param name="textHeight">The message text's height.</param>
    public static float ContentHeight(float k, float textHeight)
    {

        // The bar must fit the top line plus the text, the panel's least height, the reply list
        // and the text alone, whichever is largest.
        return System.Math.Max(TopLineGap * k + textHeight, System.Math.Max(PanelHeight * k, System.Math.Max(ReplyListHeight * k, textHeight)));
    }

    /// <summary>
    /// The fixed dialog bar height: at least the bar height and room for
    /// <see cref="MaxLines"/> lines.
    /// </summary>
    /// <param name="lineHeight">The line height.</param>
    public static float FixedBarHeight(int width, int height, float k, float lineHeight)
        => Math.Max(BarHeight(width, height), ContentHeight(k, MaxLines * lineHeight));

    /// <summary>
    /// Both bars and either the message panel or the top line and reply list.
    /// </summary>
    public static ConversationFrame Frame(int width, int height, float k, float lineHeight, float textHeight,
        bool choosing, float listHeight, bool narrow = true)
    {
        var (x, w) = Column(width, height, k, narrow);
        // The bar grows past the fixed height only when the current text needs more room than
        // MaxLines lines.
        float bar = Math.Max(FixedBarHeight(width, height, k, lineHeight), ContentHeight(k, textHeight));
        var top = new ScreenRect(0, 0, width, bar);
        var bottom = new ScreenRect(0, height - bar, width, bar);

        // Only one of Message or the TopLine and Replies pair is set; the frame leaves the other
        // part null.
        if (!choosing)
        {
            // The panel starts at the bottom bar's top edge and grows with the text beyond
            // PanelHeight.
            float panel = System.Math.Max(PanelHeight * k, textHeight);

            return new ConversationFrame(top, bottom,
                new ScreenRect(x, height - bar, w, panel), null, null);
        }

        // A list: the top line below the top inset, the reply list in the bottom bar.
        float gap = TopInset * k;

        // The top line is shortened by TopLineGap so it ends inside the top bar.
        return new ConversationFrame(top, bottom, null,
            new ScreenRect(x, gap, w, bar - TopLineGap * k),
            new ScreenRect(x, height - bar, w, listHeight));
    }

    /// <summary>
    /// The static window's bar height: at least the bar height and room for
    /// <see cref="StaticLines"/> lines, rounded.
    /// </summary>
    /// <param name="lineHeight100">The line pitch.</param>
    public static float StaticBarHeight(int width, int height, float k, float lineHeight100)
    {
        // The 13 native units are room on top of the line pitch; the message rectangle below takes
        // the same amount off the bar.
        float ch = 13f * k;

        // Rounding to whole units keeps both bars on pixel rows.
        return MathF.Round(Math.Max(BarHeight(width, height),
            ch + StaticLines * lineHeight100));
    }

    /// <summary>
    /// The static window's frame: both bars and either the message or the top
    /// line and reply list, padded in by <see cref="StaticBarPadding"/>.
    /// </summary>
    /// <param name="bar">The bar height.</param>
    /// <param name="choosing">The window holds the option list.</param>
    /// <param name="narrow">See <see cref="Column"/>.</param>
    public static ConversationFrame StaticFrame(int width, int height, float k, float bar,
        bool choosing, float listHeight, bool narrow)
    {
        var (x, w) = Column(width, height, k, narrow);
        var top = new ScreenRect(0, 0, width, bar);
        var bottom = new ScreenRect(0, height - bar, width, bar);
        // The band is the bottom bar's top edge; the panel starts StaticBarPadding below it.
        float band = height - bar;
        float panel = band + StaticBarPadding * k;

        if (!choosing)
        {
            return new ConversationFrame(top, bottom,
                new ScreenRect(x, panel, w, Math.Max(0f, bar - 13f * k)), null, null);
        }

        // The choosing layout's top line starts StaticTopMargin down and stops StaticBarPadding
        // short of the bar's edge.
        float gap = StaticTopMargin * k;

        return new ConversationFrame(top, bottom, null,
            new ScreenRect(x, gap, w, Math.Max(0f, bar - StaticBarPadding * k - gap)),
            new ScreenRect(x, panel, w, listHeight));
    }

    /// <summary>
    /// A bar sliding in toward <paramref name="target"/>, stepping once per
    /// frame-grid tick.
    /// </summary>
    /// <param name="target">The height slid to.</param>
    /// <param name="elapsed">Seconds since the slide began.</param>
    /// <returns>The current height and whether the slide is done.</returns>
    public static (float, bool) Slide(float target, double elapsed)
    {
        // A zero or negative target is done at once and returns height zero.
        if (target <= 0f)
        {
            return (0f, true);
        }

        // The step is about a fifteenth of the target and at least one unit, so a 300-unit bar
        // moves 20 per tick over 15 ticks.
        int step = Math.Max(1, (int)(2f * target / 30f));
        // The tick count rounds up so the last partial step still reaches the target.
        long ticks = (long)Math.Ceiling((double)(target / step));
        long now = ReferenceFrameGrid.TicksSince(0d, elapsed);
        // The height snaps to the exact target only once the tick count has passed ticks, so the
        // last step never overshoots.
        if (now > ticks)
        {
            return (target, true);
        }

        return (now * step, false);
    }
}
