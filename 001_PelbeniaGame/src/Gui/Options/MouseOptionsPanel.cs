/*
 * Runs the mouse options panel, binding the sensitivity slider and the reverse-buttons checkbox
 * straight to Options.Game. Build wires them once, and Refresh copies the saved values back into
 * them when the panel opens and after Default. Any of these controls missing from the GUI is
 * skipped.
 */
using Pelbenia.Core.Game;

namespace Pelbenia.Game.Gui.Options;

/// <summary>
/// The Mouse panel (optmouse) — sensitivity and button layout. The
/// sensitivity starts at the saved value.
/// </summary>
public sealed class MouseOptionsPanel : OptionsPanel
{
    protected override string GuiName => "optmouse";

    protected override GuiControlNode? InitialSelection => Find("SLI_MOUSESEN");

    protected override void Build()
    {
        var slider = Find("SLI_MOUSESEN");
        if (slider is not null)
        {
            Describe(slider, 48013);                            // x_mouse
            // Every slider move is written immediately, with no confirm step.
            slider.SliderChanged += (_, value) => Options.Game.MouseSensitivity = value;
        }
        // The sensitivity caption label takes no clicks.
        var caption = Find("LBL_MOUSESEN");
        if (caption is not null) caption.Clickable = false;
        var reverse = Find("CB_REVBUTTONS");
        if (reverse is not null)
        {
            reverse.OptionsCheckBox = true;
            Describe(reverse, 48450);                           // x_options_mboufc
            reverse.Clicked += _ =>
            {
                // The box reads the property back after the write, so it shows the stored state.
                Options.Game.WriteReverseMouseButtons(!Options.Game.ReverseMouseButtons);
                reverse.Checked = Options.Game.ReverseMouseButtons;
            };
        }
    }

    public override void Refresh()
    {
        var slider = Find("SLI_MOUSESEN");
        if (slider is not null) slider.SliderValue = Options.Game.MouseSensitivity;
        var reverse = Find("CB_REVBUTTONS");
        if (reverse is not null) reverse.Checked = Options.Game.ReverseMouseButtons;
    }

    protected override void Default() => Options.Game.SetMouseDefaults();
}
