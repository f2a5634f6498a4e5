/*
 * Drives the gameplay options page, which holds a set of option checkboxes and a difficulty
 * picker. Build wires each checkbox from OptionsScreenRows.GameplayChecks to toggle its own option
 * key in Options.Game. It routes the arrow buttons and keyboard left/right through StepDifficulty,
 * which moves a ValuePicker sized by the difficultyopt table's row count. Refresh copies the
 * stored options back into the checkboxes and the picker, and ShowDifficulty then draws the picked
 * row's name and shows or hides the arrows. Refresh relies on Build having run first, because
 * _difficulty is only assigned there.
 */
using System;
using System.Collections.Generic;
using Pelbenia.Core.Game;

namespace Pelbenia.Game.Gui.Options;

/// <summary>
/// The Gameplay panel (optgameplay) — the difficulty picker and the option
/// checkboxes; each check tag carries its own option key and help row.
/// </summary>
public sealed class GameplayOptionsPanel : OptionsPanel
{
    static IReadOnlyList<(string Tag, OptionKey Key, int HelpRef)> Checks =>
        OptionsScreenRows.GameplayChecks;

    private ValuePicker _difficulty = null!;

    protected override string GuiName => "optgameplay";
    protected override GuiControlNode? InitialSelection => Find("BTN_DIFFICULTY");

    protected override void Build()
    {
        foreach (var (tag, key, helpRef) in Checks)
        {
            var box = Find(tag);
            if (box is null) continue;
            box.OptionsCheckBox = true;
            Describe(box, helpRef);
            // The click reads the stored value back instead of flipping Checked, so the box always
            // shows what Options.Game holds after Set.
            box.Clicked += _ => { Options.Game.Set(key, !Options.Game.Get(key)); 
                box.Checked = Options.Game.Get(key); };
        }
        Describe(Find("BTN_DIFFICULTY"), 42265);                // x_combat

        OnClick("BTN_DIFFLEFT", () => StepDifficulty(-1));
        OnClick("BTN_DIFFRIGHT", () => StepDifficulty(1));
        OnClick("BTN_MOUSE", () => Host.Push(new MouseOptionsPanel(), null));
        OnClick("BTN_KEYMAP", () =>
            Host.Push(new KeyMappingOptionsPanel(), null));

        // The picker's range is the table's row count, and it starts at the saved difficulty.
        _difficulty = ValuePicker.Difficulty(
            Data.Get2DA("difficultyopt").RowCount, Options.Game.Difficulty);
    }

    public override void Refresh()
    {
        foreach (var (tag, key, _) in Checks)
        {
            var box = Find(tag);
            if (box is not null) box.Checked = Options.Game.Get(key);
        }
        _difficulty.Set(Options.Game.Difficulty);
        ShowDifficulty();
    }

    /// <summary>
    /// Only the stored values are reset here; the base panel's default-button handler calls Refresh
    /// right after, which redraws the boxes and the picker.
    /// </summary>
    protected override void Default() => Options.Game.SetGameplayDefaults();

    private void StepDifficulty(int delta)
    {
        // A step the picker refuses plays no sound and leaves the stored difficulty unchanged.
        if (!_difficulty.Step(delta)) return;
        Options.Game.Difficulty = _difficulty.Value;
        GuiControlNode.PlaySound(Sound.MenuMove);
        ShowDifficulty();
    }

    private void ShowDifficulty()
    {
        var node = Find("BTN_DIFFICULTY");
        // The caption is replaced only when the row's name column yields a value; otherwise the
        // previous text stays.
        if (node is not null
            && Data.Get2DA("difficultyopt").GetInt(_difficulty.Value, "name") is { } strRef)
            node.Text = Gui.String(strRef);
        var left = Find("BTN_DIFFLEFT");
        if (left is not null) left.Visible = _difficulty.ShowsLeft;
        var right = Find("BTN_DIFFRIGHT");
        if (right is not null) right.Visible = _difficulty.ShowsRight;
    }
    protected override bool LeftRight(GuiControlNode node, int direction)
    {
        // Returning true makes the base HandleKey arm key repeat, so a held arrow keeps calling
        // back into StepDifficulty.
        if (node.Definition.Tag != "BTN_DIFFICULTY") return base.LeftRight(node, direction);
        StepDifficulty(direction);
        return true;
    }

    // The highlighted difficulty picker pulses while it holds the highlight.
    protected override void Highlighted(GuiControlNode node)
    {
        if (node.Definition.Tag == "BTN_DIFFICULTY")
        {
            node.Pulse = true;
        }
    }

    protected override void Unhighlighted(GuiControlNode node)
    {
        if (node.Definition.Tag == "BTN_DIFFICULTY")
        {
            node.Pulse = false;
        }
    }
}
