using Pelbenia.Core.Formats.Gui;

namespace Pelbenia.Core.Ui;

/// <summary>
/// The tooltip box's sizing and placement: the text wraps at <see cref="WrapWidth"/>, the column
/// narrows in steps of ten while the height stays the same, and the box sits off the cursor,
/// kept inside the screen.
/// </summary>
public static class TooltipBox
{
    /// <summary>The column's widest wrap, narrowing in steps of ten.</summary>
    public const int WrapWidth = 400;

    /// <summary>Each narrowing's width step off <see cref="WrapWidth"/>.</summary>
    public const int Step = 10;

    /// <summary>
    /// One edge of the box's background around the text.
    /// </summary>
    public const int Border = 4;

    /// <summary>The box's offset from the cursor, both ways.</summary>
    public const int MouseOffset = 15;

    /// <summary>The box's keep-off distance against the screen's edges.</summary>
    public const int EdgeGap = 2;

    /// <summary>
    /// The narrowest column that wraps the text to the same height as the widest, and that
    /// height rounded up.
    /// </summary>
    public static (int width, int height) FitText(Func<int, float> heightAt, float lineHeight)
    {
        // The widest wrap's height is the target the narrower widths must match.
        float height = heightAt(WrapWidth);
        int width = WrapWidth;
        // Narrows while the height is exactly equal, and never below one step. Example: two lines
        // at 400 and 300 but three at 290 gives width 300.
        while (width - Step > 0 && heightAt(width - Step) == height)
        {
            width -= Step;
        }

        // A line under 16 pixels gets one pixel of headroom.
        int ceiling = (int)float.Ceiling(height) + (lineHeight < 16 ? 1 : 0);
        return (width, ceiling);
    }

    /// <summary><see cref="FitText"/> over a font's own measure.</summary>
    public static (int width, int height) FitText(GuiFont font, string text)
    {
        // Each line counts its bottom spacing, so the height is the line count times that sum.
        float line = font.Height + font.SpacingBottom;
        return FitText(w => font.LineCount(text, w) * line, line);
    }

    /// <summary>The background box around a sized text: four pixels an edge (<see cref="Border"/>).</summary>
    public static (int width, int height) BoxSize((int width, int height) text)
        => (text.width + 8, text.height + 8);

    /// <summary>
    /// The tip's top-left on a screen of <paramref name="screenWidth"/>x<paramref name="screenHeight"/>,
    /// offset from the cursor by fifteen pixels both ways and kept off the edges by two pixels,
    /// both scaled by <paramref name="scale"/>.
    /// </summary>
    public static (float x, float y) Place(float mouseX, float mouseY, float width, float height,
        float screenWidth, float screenHeight, float scale = 1f)
    {
        float x = mouseX + MouseOffset * scale;
        float y = mouseY + MouseOffset * scale;
        // Touching the right edge also moves the box. Example at scale 1: screen 800, width 200,
        // mouse 700 gives x = 715, and 915 ≥ 800 moves x to 598.
        if (x + width >= screenWidth)
        {
            x = screenWidth - width - EdgeGap * scale;
        }

        // Same rule as x: the moved box ends EdgeGap scaled above the bottom.
        if (y + height >= screenHeight)
        {
            y = screenHeight - height - EdgeGap * scale;
        }

        return (x, y);
    }
}
