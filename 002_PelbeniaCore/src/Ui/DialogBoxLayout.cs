using System;
using System.Runtime.CompilerServices;

namespace Pelbenia.Core.Ui;

/// <summary>Lays out a dialog window: icon, title, text, content and, below, the buttons.</summary>
/// <remarks>
/// The window is wide enough for its content, widened in steps and then made taller while the
/// wrapped text has more lines than its box holds; a dialog that still does not fit scrolls.
/// The text is given as a function of the available width rather than as a string.
/// </remarks>
public static class DialogBoxLayout
{
    public const float Scale = 2.25f;

    public const int BaseWidth = 652;

    public const int WidenOver = 360;

    public const int WidenStep = 90;

    public const int MaxWidth = 990;

    public const int MaxHeight = 630;

    public const int Padding = 36;
    public const int Gap = 18;
    public const int ButtonGap = 10;

    /// <summary>The bottom padding used instead of <see cref="Padding"/> when hints stand below the buttons.</summary>
    public const int HintsBottomPadding = 18;

    public readonly record struct Box(float X, float Y, float Width, float Height);

    public readonly record struct Result(
        float Width, float Height,
        Box Icon, Box Title, Box Text,
        Box Content, Box[] Buttons,
        bool Scrolls);


    public readonly record struct Parts(
        int IconSize, int TitleHeight,
        int LineHeight, bool HasText,
        int ContentWidth, int ContentHeight,
        int Buttons, int ButtonHeight, int ButtonWidth,
        int FitWidth = 0, bool HintsBottom = false);


    public static Result Lay(Parts parts, Func<float, int> lineCount)
    {
        float y;
        // Line height is at least 1 so the lines-per-box division never divides by zero.
        int line = Math.Max(1, parts.LineHeight);
        int rows = Math.Max(0, parts.Buttons);
        int btnW = parts.ButtonWidth;
        int baseWidth = parts.FitWidth > 0
            ? Math.Min(parts.FitWidth, MaxWidth)
            : BaseWidth;
        float width = Math.Max(baseWidth,
            Math.Max(parts.ContentWidth, btnW) + Padding * 2);
        // The width is capped at MaxWidth unless the content alone needs more, so wide content is
        // never clipped by the cap.
        width = Math.Min(width, Math.Max(MaxWidth, parts.ContentWidth + Padding * 2));

        float textHeight = parts.HasText ? line : 0f;
        float fixedHeight()
        {
            float h = Padding + (parts.HintsBottom ? HintsBottomPadding : Padding);
            int count = 0;
            void Add(float part) { if (part > 0) { h += part; count++; } }
            Add(parts.IconSize); Add(parts.TitleHeight); Add(textHeight); Add(parts.ContentHeight);
            if (rows > 0) Add(rows * parts.ButtonHeight + (rows - 1) * ButtonGap);
            return h + Math.Max(0, count - 1) * Gap;
        }
        float textWidth() => width - Padding * 2;
        // The text fits when the line count at the current text width is at most the lines the
        // text box holds; with no text it always fits.
        bool fits() => !parts.HasText || lineCount(textWidth()) <= Math.Max(1, (int)(textHeight / line));
        Box Next(float outer, float innerWidth)
        {
            // A missing part takes no space and no gap; it gets an empty box at the centre of the
            // current row.
            if (outer <= 0) return new Box(width / 2f, y, 0, 0);
            var box = new Box((width - innerWidth) / 2f, y, innerWidth, outer);
            y += outer + Gap;
            return box;
        }

        // Height excludes text beyond its first line, and gaps are counted only between parts that
        // are present.
        float height = fixedHeight();
        while (!fits())
        {
            // At full width and height nothing can grow, so the loop stops and the dialog scrolls.
            if (width >= MaxWidth && height >= MaxHeight) break;
            // Only a dialog taller than WidenOver is widened first; a shorter one grows a line at
            // a time.
            if (height > WidenOver && width < MaxWidth)
            {
                width = Math.Min(width + WidenStep, MaxWidth);
                if (fits()) break;
            }
            // Each pass adds one line of text height, so a dialog at MaxHeight grows only by
            // widening.
            if (height < MaxHeight)
            {
                textHeight += line;
                height = fixedHeight();
            }
        }
        bool scrolls = !fits();

        y = Padding;
        float innerWidth = width - Padding * 2;
        var icon = Next(parts.IconSize, parts.IconSize);
        var title = Next(parts.TitleHeight, innerWidth);
        var text = Next(textHeight, innerWidth);
        var content = Next(parts.ContentHeight, innerWidth);
        var buttons = new Box[rows];
        for (int i = 0; i < rows; i++)
        {
            // Buttons stack one per row at full inner width, ButtonGap apart.
            buttons[i] = new Box(Padding, y, innerWidth, parts.ButtonHeight);
            y += parts.ButtonHeight + ButtonGap;
        }

        return new Result(width, height, icon, title, text, content, buttons, scrolls);
    }
}
