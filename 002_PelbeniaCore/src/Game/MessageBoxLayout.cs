using Pelbenia.Core.Formats.Gui;

namespace Pelbenia.Core.Game;

/// <summary>
/// Lays out modal message boxes: where the panel, the message area, the icon and the
/// Ok / Cancel buttons go, how wide the buttons are, and whether the message still overflows
/// its area and has to scroll. Callers pass each widget's top-left slot (<see cref="Base"/>),
/// a line-count function and the line height, and get back the measured rectangles
/// (<see cref="Result"/>).
/// </summary>
public static class MessageBoxLayout
{
    /// <summary>The message icon's side length.</summary>
    public const int IconSize = 32;

    /// <summary>The icon's top.</summary>
    public const int IconTop = 10;

    /// <summary>The panel only starts widening once its height runs past this.</summary>
    public const int WidenOver = 160;

    /// <summary>Horizontal growth per widening step.</summary>
    public const int WidenStep = 40;

    /// <summary>The widest the panel grows.</summary>
    public const int MaxWidth = 440;

    /// <summary>The tallest the panel grows; what doesn't fit after that must scroll.</summary>
    public const int MaxHeight = 280;

    /// <summary>Gap between the message area's bottom and the Ok button's top.</summary>
    public const int ButtonGap = 4;

    /// <summary>Gap between Ok's bottom and Cancel's top (the buttons are stacked vertically).</summary>
    public const int CancelGap = 2;

    /// <summary>The shortest button width the single-line search starts from.</summary>
    public const int ButtonBaseWidth = 100;

    /// <summary>Candidate width increment while looking for the single-line fit.</summary>
    public const int ButtonWidenStep = 10;

    /// <summary>The pad variant's side insets.</summary>
    public const int PadInset = 12;

    /// <summary>The pad variant's gap between the message area and the button row.</summary>
    public const int PadGap = 10;

    /// <summary>The pad variant's fixed button-row height.</summary>
    public const int PadRow = 20;

    /// <summary>The pad variant's bottom inset when there are no buttons.</summary>
    public const int PadBottom = 10;

    /// <summary>
    /// The narrowest button width, from <see cref="ButtonBaseWidth"/> in <see cref="ButtonWidenStep"/>
    /// steps up to 640, whose label fits on one line, plus <paramref name="dimension"/> on each side.
    /// </summary>
    public static int ButtonWidth(int dimension, Func<int, bool> fitsOneLine)
    {
        // Starts at the narrowest candidate; 640 caps the search, so a label that never fits on
        // one line stops at a width of 640 before padding.
        var buttonWidth = ButtonBaseWidth;
        while (buttonWidth < 640 && !fitsOneLine(buttonWidth))
        {
            buttonWidth += ButtonWidenStep;
        }
        // Padding is added after the search: with a dimension of 6 and a label that first fits at
        // 120, the result is 120 + 12 = 132.
        return buttonWidth + 2 * dimension;
    }

    /// <summary>
    /// The mouse variant: makes room for the icon, drops the button rows that aren't used, widens
    /// the panel to the widest button, then grows the panel until the message fits or the caps are hit.
    /// </summary>
    /// <param name="lineCount">How many lines the message wraps to at a given width.</param>
    public static Result Lay(Base layout, bool hasIcon, MessageBoxButtons buttons, int lineHeight,
                                           Func<int, int> lineCount, (int OkWidth, int CancelWidth)? buttonWidths = null)
    {
        // A zero or negative line height would break the lines-per-area division in Fits, so it is
        // clamped to 1.
        lineHeight = Math.Max(1, lineHeight);
        int width = layout.Panel.Width, height = layout.Panel.Height;
        var message = layout.Message;

        // An area shorter than one line still counts as holding one line, so a one-line message
        // fits even in a squat area.
        bool Fits() => lineCount(message.Width) <= Math.Max(1, message.Height / lineHeight);

        // The icon sits above the message, so the panel grows by the icon's side and the message
        // area moves down by the same amount.
        if (hasIcon)
        {
            height += IconSize;
            message = message with { Top = message.Top + IconSize };
        }
        // Without buttons, the Ok row's height comes off the panel; the Ok gap is kept.
        if (buttons == MessageBoxButtons.None)
        {
            height -= layout.Ok.Height;
        }
        else if (buttons == MessageBoxButtons.OkOnly)
        {
            // With only Ok, the stacked Cancel row and its gap come off, e.g. 22 + 2 = 24 with the
            // confirm art.
            height -= layout.Cancel.Height + CancelGap;
        }

        // Measured widths from ButtonWidth take precedence over the art's slot widths.
        var okWidth = buttonWidths?.OkWidth ?? layout.Ok.Width;
        var cancelWidth = buttonWidths?.CancelWidth ?? layout.Cancel.Width;
        switch (buttons)
        {
            case MessageBoxButtons.None: break;
            case MessageBoxButtons.OkCancel:
            {
                var buttonTotal = Math.Max(okWidth, cancelWidth);  // stacked buttons: the panel follows the wider one
                // The panel only widens, never shrinks, and the message area gains exactly what
                // the panel gained, so its side margins stay the same.
                var widened = Math.Max(width, buttonTotal - 2);
                message = message with { Width = message.Width + widened - width };
                width = widened;
                break;
            }
            default:
            {
                var widened = Math.Max(width, okWidth - 2);
                message = message with { Width = message.Width + widened - width };
                width = widened;
                break;
            }
        }

        // Each pass first widens by one step once the panel is taller than WidenOver, then adds
        // one line of height; both stop at their caps, and the loop ends when both caps are
        // reached.
        while (!Fits())
        {
            // Both caps reached: no step can make more room, so without this break the loop would
            // never end.
            if (width >= MaxWidth && height >= MaxHeight)
            {
                break;  // the last resort — the Scrolls flag tells the caller to scroll
            }
            if (height > WidenOver && width < MaxWidth)
            {
                width += WidenStep;
                message = message with { Width = message.Width + WidenStep };
                // Widening alone may be enough; stopping here avoids adding a line the text no
                // longer needs.
                if (Fits())
                {
                    break;
                }
            }
            if (height < MaxHeight)
            {
                height += lineHeight;
                message = message with { Height = message.Height + lineHeight };
            }
        }

        // Checked again because the loop can also end by reaching the caps.
        var scrolls = !Fits();

        // The icon, Ok and Cancel are centered on the panel's width using integer halves; the
        // icon's top is fixed and the buttons follow the message area's final bottom.
        var iconRect = new GuiRect(width / 2 - IconSize / 2, IconTop, IconSize, IconSize);
        var okRect = new GuiRect(width / 2 - okWidth / 2, message.Top + message.Height + ButtonGap, okWidth, layout.Ok.Height);
        // Cancel stacks beneath Ok.
        var cancelRect = new GuiRect(width / 2 - cancelWidth / 2, okRect.Top + okRect.Height + CancelGap, cancelWidth, layout.Cancel.Height);
        // The panel is centered on a 640×480 screen; with the confirm art's width of 290, its left
        // edge is (640 - 290) / 2 = 175.
        return new Result(new GuiRect((640 - width) / 2, (480 - height) / 2, width, height), message, iconRect, okRect, cancelRect, scrolls);
    }

    /// <summary>
    /// The pad variant: the message area spans the panel inside <see cref="PadInset"/>, the panel's
    /// height follows the message, and the buttons share one <see cref="PadRow"/>-high row — with two
    /// buttons, Ok sits left of the center and Cancel right of it. The widening loop and the
    /// <see cref="MaxWidth"/> / <see cref="MaxHeight"/> caps are the mouse variant's.
    /// </summary>
    public static Result LayPad(Base layout, bool hasIcon, MessageBoxButtons buttons, int lineHeight,
                                           Func<int, int> lineCount)
    {
        lineHeight = Math.Max(1, lineHeight);
        int width = layout.Panel.Width, height = layout.Panel.Height;
        // The message area spans the panel minus PadInset on each side and keeps the art's height,
        // shifted down by the icon's side when there is an icon.
        var message = new GuiRect(PadInset,
                                  layout.Message.Top + (hasIcon ? IconSize : 0),
                                  width - 2 * PadInset,
                                  layout.Message.Height);

        // Room below the message: the button row, or just the bottom inset without buttons.
        int Below() => buttons == MessageBoxButtons.None ? PadBottom : 40;

        bool Fits() => lineCount(message.Width) <= Math.Max(1, message.Height / lineHeight);

        // The art's panel height is replaced: the panel height is rebuilt from the message's
        // bottom plus the space below it.
        height = message.Top + message.Height + Below();

        while (!Fits())
        {
            if (width >= MaxWidth && height >= MaxHeight)
            {
                break;  // the last resort — the Scrolls flag tells the caller to scroll
            }
            if (height > WidenOver && width < MaxWidth)
            {
                width += WidenStep;
                message = message with { Width = message.Width + WidenStep };
                if (Fits())
                {
                    break;
                }
            }
            if (height < MaxHeight)
            {
                height += lineHeight;
                message = message with { Height = message.Height + lineHeight };
            }
        }

        var scrolls = !Fits();

        var iconRect = new GuiRect(width / 2 - IconSize / 2, IconTop, IconSize, IconSize);
        var buttonTop = message.Top + message.Height + PadGap;
        // Clamped to half the panel minus the inset so that two buttons placed side by side around
        // the center stay inside the panel.
        var buttonWidth = Math.Min(layout.Ok.Width, width / 2 - PadInset);  // never wider than half the panel minus the inset
        var okRect = buttons == MessageBoxButtons.OkCancel
            ? new GuiRect(width / 2 - buttonWidth, buttonTop, buttonWidth, PadRow)  // two buttons: Ok hugs the center, Cancel mirrors it
            : new GuiRect(width / 2 - buttonWidth / 2, buttonTop, buttonWidth, PadRow);
        // Cancel always starts at the center, even when it isn't shown; callers decide from the
        // buttons whether to draw it.
        var cancelRect = new GuiRect(width / 2, buttonTop, buttonWidth, PadRow);
        return new Result(new GuiRect((640 - width) / 2, (480 - height) / 2, width, height), message, iconRect, okRect, cancelRect, scrolls);
    }

    /// <summary>
    /// The datapad variant: the panel keeps the art's size while the text fits; otherwise it widens
    /// and grows like <see cref="Lay"/> up to the caps. Ok is centered and keeps its offset from the
    /// panel's bottom edge; Cancel keeps its slot, and there is no icon.
    /// </summary>
    public static Result LayDatapad(Base layout, int lineHeight, Func<int, int> lineCount)
    {
        lineHeight = Math.Max(1, lineHeight);
        int width = layout.Panel.Width, height = layout.Panel.Height;
        var message = layout.Message;

        bool Fits() => lineCount(message.Width) <= Math.Max(1, message.Height / lineHeight);

        // Unlike the other variants, widening doesn't wait for WidenOver, and the loop condition
        // ends it once both caps are reached.
        while (!Fits() && (width < MaxWidth || height < MaxHeight))
        {
            if (width < MaxWidth)
            {
                width += WidenStep;
                message = message with { Width = message.Width + WidenStep };
                if (Fits())
                {
                    break;
                }
            }
            if (height < MaxHeight)
            {
                height += lineHeight;
                message = message with { Height = message.Height + lineHeight };
            }
        }

        var scrolls = !Fits();

        // Ok is centered and keeps the art's offset from the bottom edge.
        var okRect = layout.Ok with { Left = width / 2 - layout.Ok.Width / 2, Top = layout.Ok.Top + height - layout.Panel.Height };
        // No icon is laid out, so the icon slot is the default rect; Cancel is passed through at
        // the art's slot unmoved.
        return new Result(new GuiRect((640 - width) / 2, (480 - height) / 2, width, height), message, default, okRect, layout.Cancel, scrolls);
    }

    /// <summary>
    /// The art a message-box surface lays out against: the panel's slot rect, the message area's,
    /// and the Ok and Cancel button slots (all top-left coordinates).
    /// </summary>
    public readonly record struct Base(GuiRect Panel, GuiRect Message, GuiRect Ok, GuiRect Cancel)
    {
        /// <summary>
        /// The standard confirm box: panel 174,210 + 290×87, message 6,10 + 278×20,
        /// Ok 94,34 + 100×22, Cancel 94,58 + 100×22.
        /// </summary>
        public static Base Confirm => new(
            new GuiRect(174, 210, 290, 87), new GuiRect(6, 10, 278, 20),
            new GuiRect(94, 34, 100, 22), new GuiRect(94, 58, 100, 22));
    }

    /// <summary>The rule's verdict: where everything goes, and whether the message still overflows its final height.</summary>
    public readonly record struct Result(GuiRect Panel, GuiRect Message, GuiRect Icon, GuiRect Ok, GuiRect Cancel, bool Scrolls);
}
