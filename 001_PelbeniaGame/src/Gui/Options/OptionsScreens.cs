/*
 * Three option panels tie GUI controls to game options. Each Build looks controls up by tag,
 * registers their descriptions and click or slider handlers, and Refresh copies the current option
 * values back into the controls. The gameplay and mouse panels write straight into Options.Game.
 * The autopause panel instead edits a draft copied from Options.Autopause and commits it only when
 * Back runs. The gameplay panel also steps a difficulty held in a ValuePicker and opens the mouse
 * and key-mapping panels with Host.Push.
 */
using System;
using System.Collections.Generic;
using Pelbenia.Core.Game;
using Godot;

namespace Pelbenia.Game.Gui.Options;

/// <summary>DLB_GAMEPLAY (GUI 2051): option checkboxes, difficulty picker, and
/// pushdowns to mouse/keymap.</summary>
public sealed class GameplayOptionsPanel : OptionsPanel
{
    private static IReadOnlyList<(string Tag, OptionKey Key, int StrRef)> Checks => OptionsScreenRows.GameplayChecks;

    protected override string GuiName => "optgameplay";
    protected override GuiControlNode? InitialSelection => Find("BTN_DIFFICULTY");

    private ValuePicker _difficulty = null!;

    protected override void Build()
    {
        foreach ((string tag, OptionKey key, int strRef) in Checks)
        {
            GuiControlNode? box = Find(tag);
            if (box is null) continue;
            box.OptionsCheckBox = true;
            Describe(box, strRef);
            box.Clicked += _ =>
            {
                // The toggle flips the stored option rather than box.Checked, then reads it back,
                // so the box always shows what Set actually kept.
                Options.Game.Set(key, !Options.Game.Get(key));
                box.Checked = Options.Game.Get(key);
            };
        }
        Describe(Find("BTN_DIFFICULTY"), 42265);
        OnClick("BTN_DIFFLEFT", () => StepDifficulty(-1));
        OnClick("BTN_DIFFRIGHT", () => StepDifficulty(1));
        OnClick("BTN_MOUSE", () => Host.Push(new MouseOptionsPanel()));
        OnClick("BTN_KEYMAP", () => Host.Push(new KeyMappingOptionsPanel()));

        // The picker's range is the row count of the difficultyopt table, seeded with the current
        // difficulty; Refresh dereferences _difficulty, so Build must have run before any Refresh.
        _difficulty = ValuePicker.Difficulty(Data.Get2DA("difficultyopt").RowCount, Options.Game.Difficulty);
    }

    public override void Refresh()
    {
        foreach ((string tag, OptionKey key, _) in Checks)
        {
            GuiControlNode? box = Find(tag);
            if (box is not null) box.Checked = Options.Game.Get(key);
        }
        // Re-seeds the picker because Default, or anything else writing Options.Game.Difficulty,
        // can change the value after Build.
        _difficulty.Set(Options.Game.Difficulty);
        ShowDifficulty();
    }

    protected override void Default() => Options.Game.SetGameplayDefaults();

    private void StepDifficulty(int delta)
    {
        // When Step reports false, nothing is written, no sound plays and the display is left as
        // it was.
        if (!_difficulty.Step(delta)) return;
        Options.Game.Difficulty = _difficulty.Value;
        GuiControlNode.PlaySound(1);
        ShowDifficulty();
    }

    private void ShowDifficulty()
    {
        GuiControlNode? value = Find("BTN_DIFFICULTY");
        // The row's name column holds a string reference into the GUI strings; if the lookup gives
        // null, the button keeps its previous text.
        if (value is not null && Data.Get2DA("difficultyopt").GetInt(_difficulty.Value, "name") is { } name)
            value.Text = Gui.String(name);
        GuiControlNode? left = Find("BTN_DIFFLEFT"), right = Find("BTN_DIFFRIGHT");
        // The arrow buttons are shown or hidden from the picker's ShowsLeft and ShowsRight, so
        // each arrow appears only where the picker allows it.
        if (left is not null) left.Visible = _difficulty.ShowsLeft;
        if (right is not null) right.Visible = _difficulty.ShowsRight;
    }

    // The combo's Ctrl PButton left/right fires directly (FUN_00569fd0
    // kSuffix=1 branch).
    protected override bool LeftRight(GuiControlNode node, int direction)
    {
        // Only the difficulty combo is intercepted; other nodes go to the base slider stepping,
        // whose false result lets the key move focus to a neighbour instead.
        if (node.Definition.Tag != "BTN_DIFFICULTY") return base.LeftRight(node, direction);
        StepDifficulty(direction);
        return true;
    }

    // The combo is a Custom button whose base class carries the pulse
    // highlight (FUN_00563440 / FUN_00563240).
    protected override void Highlighted(GuiControlNode node)
    {
        // Pulse is cleared again in Unhighlighted, which Select calls on the old node before
        // highlighting a new one.
        if (node.Definition.Tag == "BTN_DIFFICULTY") node.Pulse = true;
    }

    protected override void Unhighlighted(GuiControlNode node)
    {
        if (node.Definition.Tag == "BTN_DIFFICULTY") node.Pulse = false;
    }
}

/// <summary>DLB_MOUSE (GUI 1100): mouse sensitivity and reversed buttons.</summary>
public sealed class MouseOptionsPanel : OptionsPanel
{
    protected override string GuiName => "optmouse";
    protected override GuiControlNode? InitialSelection => Find("SLI_MOUSESEN");

    protected override void Build()
    {
        GuiControlNode? slider = Find("SLI_MOUSESEN");
        if (slider is not null)
        {
            Describe(slider, 48013);
            // Slider moves write the option immediately; this panel has no draft or commit step.
            slider.SliderChanged += (_, value) => Options.Game.MouseSensitivity = value;
        }
        GuiControlNode? label = Find("LBL_MOUSESEN");
        if (label is not null) label.Clickable = false;
        GuiControlNode? reverse = Find("CB_REVBUTTONS");
        if (reverse is not null)
        {
            reverse.OptionsCheckBox = true;
            Describe(reverse, 48450);
            reverse.Clicked += _ =>
            {
                // Like the gameplay checks, the box shows the value read back after the write, not
                // the value the click assumed.
                Options.Game.WriteReverseMouseButtons(!Options.Game.ReverseMouseButtons);
                reverse.Checked = Options.Game.ReverseMouseButtons;
            };
        }
    }

    public override void Refresh()
    {
        GuiControlNode? slider = Find("SLI_MOUSESEN");
        if (slider is not null) slider.SliderValue = Options.Game.MouseSensitivity;
        GuiControlNode? reverse = Find("CB_REVBUTTONS");
        if (reverse is not null) reverse.Checked = Options.Game.ReverseMouseButtons;
    }

    protected override void Default() => Options.Game.SetMouseDefaults();
}

/// <summary>DLB_AUTOPAUSE (GUI 2007): check boxes edited on a draft that is
/// committed when the panel goes back.</summary>
public sealed class AutopauseOptionsPanel : OptionsPanel
{
    private static IReadOnlyList<(string Tag, OptionKey Key, int StrRef)> Checks => OptionsScreenRows.AutopauseChecks;

    protected override string GuiName => "optautopause";
    protected override string DescriptionTag => "LB_DETAILS";
    protected override GuiControlNode? InitialSelection => Find("CB_ENDROUND");

    private AutopauseDraft _draft = null!;

    protected override void Build()
    {
        // The draft is created once, in Build; Refresh reads from the draft, so uncommitted
        // toggles survive a Refresh or a return from another panel.
        _draft = new AutopauseDraft(Options.Autopause);
        foreach ((string tag, OptionKey key, int strRef) in Checks)
        {
            GuiControlNode? box = Find(tag);
            if (box is null) continue;
            box.OptionsCheckBox = true;
            Describe(box, strRef);
            // The box's Checked state at the time Clicked fires goes into the draft only;
            // Options.Autopause is not touched until Back.
            box.Clicked += _ => _draft[key] = box.Checked;
        }
    }

    public override void Refresh()
    {
        foreach ((string tag, OptionKey key, _) in Checks)
        {
            GuiControlNode? box = Find(tag);
            if (box is not null) box.Checked = _draft[key];
        }
    }

    /// <summary>
    /// Resets just the draft; the Default button handler set up in Attach then calls Refresh, which
    /// shows the draft values, and they reach the options only through Commit.
    /// </summary>
    protected override void Default() => _draft.Default();

    // Apply the draft on close.
    public override void Back()
    {
        // Commit runs before base.Back pops the panel and raises the save point, so the save sees
        // the new values; Escape and the back button both go through Back and commit too.
        _draft.Commit();
        base.Back();
    }
}
