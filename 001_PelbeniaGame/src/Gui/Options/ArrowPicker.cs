using System.Collections.Generic;
using System.Linq;

namespace Pelbenia.Game.Gui.Options;

/// <summary>
/// A KOTOR II value picker: a LBL_* keeper with L/R arrow buttons, found by
/// the shared tag convention (LBL_WAGERVAL, LBL_SABACARD, ...: the keeper, +
/// LEFT/RIGHT). Absent tags stay null; every method tolerates that.
/// </summary>
internal sealed class ArrowPicker(GuiView view, string tag)
{
    /// <summary>The keeper (LBL_*), where the value panel holds the value.</summary>
    public GuiControlNode Value { get; } = view.Find(tag);

    /// <summary>The left arrow (LBL_*LEFT).</summary>
    public GuiControlNode Left { get; } = view.Find(tag + "LEFT");

    /// <summary>The right arrow (LBL_*RIGHT).</summary>
    public GuiControlNode Right { get; } = view.Find(tag + "RIGHT");

    /// <summary>
    /// OfType drops the absent (null) controls.
    /// </summary>
    public IEnumerable<GuiControlNode> Controls => new[] { Value, Left, Right }.OfType<GuiControlNode>();

    // From KOTOR I's la_sabacard: a disabled arrow greys instead of vanishing.
    private static readonly Godot.Color Faded = new(1f, 1f, 1f, 0.35f);

    /// <summary>Text (null leaves it), arrows per side and whether any can act.</summary>
    public void Show(string text, bool canLeft, bool canRight, bool enabled = true, bool greyed = false)
    {
        // Greyed overrides both arrows, whatever the caller passed.
        if (greyed)
        {
            canLeft = canRight = false;
        }

        var value = Value;
        if (value != null)
        {
            if (text != null)
            {
                value.Text = text;
            }

            // With enabled false both arrows turn off too, while the value stays unfaded unless
            // greyed.
            value.Disabled = !enabled;
            value.Modulate = greyed ? Faded : Godot.Colors.White;
        }

        SetArrow(Left, enabled && canLeft);
        SetArrow(Right, enabled && canRight);
    }

    private static void SetArrow(GuiControlNode arrow, bool on)
    {
        if (arrow == null)
        {
            return;
        }

        arrow.Disabled = !on;
        // Disabled arrows stay visible but faded, keeping the layout fixed.
        arrow.Modulate = on ? Godot.Colors.White : Faded;
    }

    /// <summary>Whether the node is this picker's own keeper control.</summary>
    public bool Owns(GuiControlNode node) => node == Value;
}
