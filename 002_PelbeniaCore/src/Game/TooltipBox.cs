using System;
using Pelbenia.Core.Formats.Gui;

namespace Pelbenia.Core.Game;

/// <summary>The pop tip's sizing and placement: the text wraps at no more than 400 px, the box
/// narrows in 10 px steps while the text keeps its height, a 4 px border frames it, and it sits
/// 15 px right of and below the cursor, clamped on screen.</summary>
public static class TooltipBox
{
    /// <summary>The widest the text wraps at.</summary>
    public const int WrapWidth = 400;

    /// <summary>One wrap step: the box narrows 10 px at a time.</summary>
    public const int Step = 10;

    /// <summary>The frame thickness above, below, left and right of the lines.</summary>
    public const int Border = 4;

    /// <summary>The cursor offset on both axes.</summary>
    public const int MouseOffset = 15;

    /// <summary>The gap kept between a clamped box and the screen edge.</summary>
    public const int EdgeGap = 2;

    /// <summary>The text's size: with <paramref name="heightAt"/> the rendered height of the text
    /// at a width, the narrowest 10 px step down from the 400 px cap whose height still matches
    /// the cap's, and that height rounded up — one pixel more for lines under 16 px.</summary>
    public static (int Width, int Height) FitText(Func<int, float> heightAt, float lineHeight)
    {
        // The full-width height is the reference each narrower step must match.
        float height = heightAt(WrapWidth);
        int width = WrapWidth;
        // With 400 and 10, widths tried are 390 down to 10; a step that adds a line stops the
        // shrink.
        while (width - Step > 0 && heightAt(width - Step) == height)
            width -= Step;
        // A height of 31.2 with a 14px line gives 32 + 1 = 33.
        int textHeight = (int)MathF.Ceiling(height) + (lineHeight < 16 ? 1 : 0);
        return (width, textHeight);
    }

    /// <summary>The same fit over a loaded font.</summary>
    public static (int W, int H) FitText(GuiFont font, string text)
    {
        // A line's advance includes the font's bottom spacing.
        float line = font.Height + font.SpacingBottom;
        return FitText(w =>
        {
            var lines = font.Wrap(text, w);
            foreach (var l in lines)
                if (font.Measure(l) > w) return float.MaxValue; // won't fit: never the step back
            return lines.Count * line;
        }, line);
    }

    /// <summary>The framed box around the fitted text.</summary>
    public static (int W, int H) BoxSize((int W, int H) text) => (text.W + 2 * Border, text.H + 2 * Border);

    /// <summary>The box's top-left corner: the cursor plus the offset, pulled back on screen
    /// with the edge gap where it would run past the right or bottom, all scaled.</summary>
    public static (float X, float Y) Place(float mouseX, float mouseY, float width, float height,
        float screenWidth, float screenHeight, float scale = 1f)
    {
        float x = mouseX + MouseOffset * scale, y = mouseY + MouseOffset * scale;
        // Pulled back by the width plus the gap, so the box may land left of the cursor.
        if (x + width >= screenWidth) x = screenWidth - width - EdgeGap * scale;
        if (y + height >= screenHeight) y = screenHeight - height - EdgeGap * scale;
        return (x, y);
    }
}
