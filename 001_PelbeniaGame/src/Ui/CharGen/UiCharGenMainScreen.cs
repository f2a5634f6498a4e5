/*
 * Drives the character generator's main screen from a CharGenSession. _Ready must run first to
 * find the child nodes, then Build fills the labels and creates the 3D preview, and Open then
 * redraws everything from the session through Refresh. On the Quick/Custom panel, focus is held as
 * an index (-1, 0 or 1) plus a flag marking pointer-given focus; hovering, keys, nav commands and
 * _Process all route through SetQuickOrCustomFocus. Step buttons are cloned on demand from a
 * hidden template. Choices leave the screen only through the QuickChosen, CustomChosen and
 * StepChosen events, and Describe renders the current state as text with on-screen rectangles.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Pelbenia.Core.Localization;
using Pelbenia.Core.Ui;
using Pelbenia.Core.World;
using Pelbenia.Game.Gui;
using Pelbenia.Game.Gui.CharGen;
using Pelbenia.Game.Ui.Components;
using Godot;
using GameWords = Pelbenia.Core.Ui.GameWords;

namespace Pelbenia.Game.Ui.CharGen;

/// <summary>The character generator's main screen: portrait, name, the six abilities
/// and the saving throws, vitality and defense down the side, and either Quick/Custom
/// or the step buttons (see CharGenMainScreen.tscn).</summary>
public partial class UiCharGenMainScreen : Control
{
    public const string ScenePath = "res://Ui/CharGen/CharGenMainScreen.tscn";

    /// <summary>Whether HelpText drops the leading "Quick/Custom Help Text:" label.</summary>
    public static readonly bool StripHelpTextLabel = true;
    static readonly string[] HelpTextLabels = { "Quick Help Text:", "Custom Help Text:" };

    /// <summary>
    /// Maps each display row to its Ability value and its layout tag prefix; Refresh indexes the
    /// ability array by the enum value, so the row order here need not match the enum order.
    /// </summary>
    static readonly (Ability, string)[] AbilityTags =
        { (Ability.Strength, "STR"), (Ability.Dexterity, "DEX"), (Ability.Constitution, "CON"),
          (Ability.Intelligence, "INT"), (Ability.Wisdom, "WIS"), (Ability.Charisma, "CHA") };

    /// <summary>
    /// Loads the packed scene and instantiates it; the scene's root node must carry this script for
    /// the cast to succeed.
    /// </summary>
    public static UiCharGenMainScreen Create() => GD.Load<PackedScene>(ScenePath).Instantiate<UiCharGenMainScreen>();

    UiPortraitFrame _portrait;
    UiText _name;
    /// <summary>
    /// Filled in AbilityTags order by _Ready, so _abilities[0] is Strength, which Describe reports
    /// as str.
    /// </summary>
    readonly UiStatRow[] _abilities = new UiStatRow[6];
    UiStatRow _vitality, _defense, _fortitude, _reflex, _will;
    Control _quickOrCustom, _steps;
    UiButton _quick, _custom, _stepTemplate;
    readonly List<UiButton> _stepButtons = [];
    UiDescriptionPanel _help;
    UiFramedView _view;
    /// <summary>
    /// Starts at -2 so the first Refresh with any appearance other than -2 loads the preview model.
    /// </summary>
    int _shownAppearance = -2;
    /// <summary>
    /// -1 means neither Quick nor Custom has focus; 0 is Quick and 1 is Custom, matching the index
    /// passed to PressQuickOrCustom.
    /// </summary>
    int _quickOrCustomFocus = -1;
    /// <summary>
    /// Set only by HoverQuickOrCustom, and cleared again inside SetQuickOrCustomFocus, so it marks focus that the
    /// pointer gave and that _Process may take away.
    /// </summary>
    bool _quickOrCustomFocusByPointer;
    bool _pad;
    CharGenContext _context;
    CharGenSession _session;
    /// <summary>
    /// Empty until Build runs, so RefreshSteps creates no buttons before then.
    /// </summary>
    string[] _quickNames = [], _customNames = [];

    public event Action QuickChosen;
    public event Action CustomChosen;
    public event Action<int> StepChosen;

    public override void _Ready()
    {
        _portrait = GetNode<UiPortraitFrame>("Portrait");
        _name = GetNode<UiText>("Name");
        _name.Text = "";
        var stats = GetNode<UiStatTable>("Stats");
        // Rows appear in the order they are added: the six abilities, then the three saves, then
        // vitality and defense.
        for (int i = 0; i < 6; i++)
            _abilities[i] = stats.Add("");
        _fortitude = stats.Add("", true);
        _reflex = stats.Add("");
        _will = stats.Add("");
        _vitality = stats.Add("", true);
        _defense = stats.Add("");
        _quickOrCustom = GetNode<Control>("Side/QuickOrCustom");
        _quick = GetNode<UiButton>("Side/QuickOrCustom/Quick");
        _custom = GetNode<UiButton>("Side/QuickOrCustom/Custom");
        _help = GetNode<UiDescriptionPanel>("Side/QuickOrCustom/Help");
        _steps = GetNode<Control>("Side/Steps");
        _stepTemplate = GetNode<UiButton>("Side/Steps/Step");
        // The template is only a source for the copies made in RefreshSteps and is never shown
        // itself.
        _stepTemplate.Visible = false;
        // Pointer presses play the press sound; hovers go through HoverQuickOrCustom, which does
        // nothing in pad mode.
        _quick.Pressed += _ => PressQuickOrCustom(0, true);
        _custom.Pressed += _ => PressQuickOrCustom(1, true);
        _quick.Hovered += _ => HoverQuickOrCustom(0);
        _custom.Hovered += _ => HoverQuickOrCustom(1);
    }

    internal void Build(CharGenContext context, CharGenSession session)
    {
        _context = context;
        _session = session;
        var gui = context.Gui;

        // The layout's text label, falling back to the given string when it is missing or empty.
        string Text(string layout, string tag, string fallback)
        {
            // A missing layout or a missing tag yields null through the conditional chain, instead
            // of throwing.
            var text = gui.GameLayout(layout)?.Find(tag)?.Text;
            var value = text is null ? null : gui.Text(text);
            // For example, if the layout has a QUICK_CHAR_BTN tag but its text resolves to "", the
            // button shows the "Quick Character" game string instead.
            return value is null or "" ? fallback : value;
        }

        _quick.Label = Text("qorcpnl", "QUICK_CHAR_BTN", GameStrings.Get(new GameStrRef(239, "Quick Character")));
        _custom.Label = Text("qorcpnl", "CUST_CHAR_BTN", GameStrings.Get(new GameStrRef(240, "Custom Character")));
        for (int i = 0; i < 6; i++)
            // STR_LBL, DEX_LBL, ... on the maincg layout.
            _abilities[i].Label = Text("maincg", AbilityTags[i].Item2 + "_LBL", CharGenText.AbilityName(AbilityTags[i].Item1));
        _fortitude.Label = Text("maincg", "LBL_FORTITUDE", GameStrings.Get(GameWords.Fortitude));
        _reflex.Label = Text("maincg", "LBL_REFLEX", GameStrings.Get(GameWords.Reflex));
        _will.Label = Text("maincg", "LBL_WILL", GameStrings.Get(GameWords.Will));
        _vitality.Label = context.String(CommonStrRefs.Vitality);
        _defense.Label = context.String(CommonStrRefs.Defense);

        // BTN_STEPNAME1..n text tags, falling back to a localized "Step n".
        _quickNames = StepNames("quickpnl", CharGenSession.QuickSteps.Length, Text);
        _customNames = StepNames("custpnl", CharGenSession.CustomSteps.Length, Text);

        // The preview is added under the Preview node and then stretched to fill it.
        _view = new UiFramedView(context.Models.BuildModel("charrec_light"), 36f, 14f)
        {
            Name = "View",
        };
        GetNode<Control>("Preview").AddChild(_view);
        _view.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
    }

    static string[] StepNames(string layout, int count, Func<string, string, string, string> text)
    {
        var names = new string[count];
        for (int i = 0; i < count; i++)
            names[i] = text(layout, $"BTN_STEPNAME{i + 1}", Strings.T("chargen.main.step", i + 1));
        return names;
    }

    internal void Open()
    {
        // Refresh reads _session and _context, so Build must have run before Open.
        Visible = true;
        Refresh();
    }

    /// <summary>In pad mode the buttons ignore the pointer and Quick takes the focus.</summary>
    internal void SetPadMode(bool pad)
    {
        _pad = pad;
        _quick.MouseFilter = _custom.MouseFilter = pad ? MouseFilterEnum.Ignore : MouseFilterEnum.Stop;
        foreach (var button in _stepButtons)
            button.MouseFilter = pad ? MouseFilterEnum.Ignore : button.MouseFilter;
        if (_session?.Panel == CharGenPanel.QuickOrCustom)
        {
            // Entering pad mode with nothing focused gives Quick the focus; leaving it drops focus
            // that the pointer gave once the pointer is no longer over that button.
            if (pad && _quickOrCustomFocus < 0)
                SetQuickOrCustomFocus(0, false);
            else if (!pad && _quickOrCustomFocusByPointer && _quickOrCustomFocus >= 0 && !(_quickOrCustomFocus == 0 ? _quick : _custom).IsHovered)
                SetQuickOrCustomFocus(-1, false);
        }
        // RefreshSteps recomputes every step button's mouse filter, which gives the current step
        // back its pointer input when pad mode ends.
        if (_session is not null) RefreshSteps();
    }

    void Refresh()
    {
        var character = _session.Character;
        // Without a character, nothing is updated, including which panel is visible.
        if (character is null) return;
        _name.Text = character.Name;
        _portrait.Portrait = _context.Portrait(character.Portrait);
        bool shown = _session.StatsShown;
        // The stat boxes stay blank, not 0, until the stats are shown.
        string Value(int value) => shown ? value.ToString() : "";
        for (int i = 0; i < 6; i++)
            _abilities[i].Value = Value(character.Abilities[(int)AbilityTags[i].Item1]);
        _vitality.Value = Value(character.MaxHitPoints);
        _defense.Value = Value(character.Defense);
        _fortitude.Value = Value(character.SavingThrow(CharacterRules.Save.Fortitude));
        _reflex.Value = Value(character.SavingThrow(CharacterRules.Save.Reflex));
        _will.Value = Value(character.SavingThrow(CharacterRules.Save.Will));

        // The model is rebuilt only when the appearance differs from the one last shown, so
        // repeated Refreshes keep the current preview.
        if (_view is not null && character.Appearance != _shownAppearance)
        {
            _shownAppearance = character.Appearance;
            _view.Preview.Show(_context.Body(character.Appearance, character.ClassId), MainCgScreen.Stance,
                CharacterScreen.SceneAnimationFor(50), "camerahook");
        }

        // Exactly one of the two side panels is visible at a time.
        bool onQuickOrCustom = _session.Panel == CharGenPanel.QuickOrCustom;
        _quickOrCustom.Visible = onQuickOrCustom;
        _steps.Visible = !onQuickOrCustom;
        if (onQuickOrCustom)
        {
            _help.Text = "";
            // The focus goes to Quick in pad mode; otherwise both are cleared.
            _quickOrCustomFocusByPointer = false;
            _quickOrCustomFocus = -1;
            // SetQuickOrCustomFocus with -1 clears both buttons and leaves the help text empty.
            SetQuickOrCustomFocus(_pad ? 0 : -1, false);
        }
        else
        {
            RefreshSteps();
        }
    }

    // One button per `quickpnl` / `custpnl` step, duplicated from the template
    // and stacked below it; only the current step can be pressed.
    void RefreshSteps()
    {
        // The Quick/Custom panel has no step buttons, so there is nothing to lay out.
        if (_session.Panel == CharGenPanel.QuickOrCustom) return;
        var names = _session.Panel == CharGenPanel.Quick ? _quickNames : _customNames;
        // Buttons are only ever added, never removed. After a five-step list and then a three-step
        // one, five buttons exist and the last two are hidden below.
        while (_stepButtons.Count < names.Length)
        {
            // Copied to a local variable so that each button's handler keeps its own step number.
            int index = _stepButtons.Count;
            var button = (UiButton)_stepTemplate.Duplicate((int)(DuplicateFlags.Groups | DuplicateFlags.Scripts));
            button.Name = $"Step{index + 1}";
            // Each copy sits one button height plus 12 below the previous one. With a height of
            // 40, index 2 lands 104 below the template.
            button.Position = _stepTemplate.Position + new Vector2(0, index * (_stepTemplate.Size.Y + 12));
            button.Pressed += _ =>
            {
                // Only the current step reacts to a press; earlier and later steps do nothing.
                if (index != _session.Progress.Step) return;
                GuiControlNode.PlaySound(0);
                StepChosen?.Invoke(index);
            };
            _steps.AddChild(button);
            _stepButtons.Add(button);
        }

        int current = _session.Progress.Step;
        for (int i = 0; i < _stepButtons.Count; i++)
        {
            var button = _stepButtons[i];
            button.Visible = i < names.Length;
            if (i >= names.Length) continue;
            // "n    Name", spaced rather than tabbed.
            button.Label = $"{i + 1}    {names[i]}";
            // Earlier steps stay enabled but ignore the pointer, and later steps are disabled;
            // Describe reports these as done and locked.
            button.Focused = i == current;
            button.Disabled = i > current;
            button.MouseFilter = i == current && !_pad ? MouseFilterEnum.Stop : MouseFilterEnum.Ignore;
        }
    }

    void HoverQuickOrCustom(int index)
    {
        if (_pad) return;
        // Read before the call, because SetQuickOrCustomFocus overwrites _quickOrCustomFocus.
        bool moved = _quickOrCustomFocus != index;
        // SetQuickOrCustomFocus clears _quickOrCustomFocusByPointer, so the flag has to be set after the call or the
        // hover focus would never be dropped when the pointer leaves.
        SetQuickOrCustomFocus(index, false);
        _quickOrCustomFocusByPointer = true;
        // The move sound plays only when the hover switches buttons, so repeated hover events on
        // one button are silent.
        if (moved) GuiControlNode.PlaySound(1);
    }

    void SetQuickOrCustomFocus(int index, bool sound)
    {
        _quickOrCustomFocus = index;
        _quickOrCustomFocusByPointer = false;
        _quick.Focused = index == 0;
        _custom.Focused = index == 1;
        // Game string 241 supplies the Quick help and 242 the Custom help. For -1 the help text is
        // left as it was.
        if (index >= 0) _help.Text = HelpText(_context.String(index == 0 ? 241 : 242));
        if (sound && index >= 0) GuiControlNode.PlaySound(1);
    }

    internal static string HelpText(string text)
    {
        if (!StripHelpTextLabel)
            return text;
        foreach (var label in HelpTextLabels)
        {
            // Matches case-insensitively and also trims the spaces after the label: "Quick Help
            // Text:  Roll..." becomes "Roll...". Text starting with neither label comes back
            // unchanged.
            if (text.StartsWith(label, StringComparison.OrdinalIgnoreCase))
                return text[label.Length..].TrimStart();
        }
        return text;
    }

    void PressQuickOrCustom(int index, bool sound)
    {
        if (sound) GuiControlNode.PlaySound(0);
        // Any index other than 0 raises CustomChosen.
        if (index == 0) QuickChosen?.Invoke();
        else CustomChosen?.Invoke();
    }

    /// <summary>Focus set by the pointer is cleared as soon as the pointer leaves
    /// the hovered Quick/Custom button.</summary>
    public override void _Process(double delta)
    {
        // Checked every frame, so hover focus ends on the first frame after the pointer leaves the
        // button.
        if (_quickOrCustomFocusByPointer && _quickOrCustomFocus >= 0 && !_pad
            && !(_quickOrCustomFocus == 0 ? _quick : _custom).IsHovered)
            SetQuickOrCustomFocus(-1, false);
    }

    /// <summary>Enter (and Space on Quick/Custom) presses, arrows move; a repeated
    /// press is ignored. Returns whether it consumed the key.</summary>
    internal bool HandleKey(InputEventKey key)
    {
        if (_session.Panel == CharGenPanel.QuickOrCustom)
        {
            switch (key.Keycode)
            {
                // The guard covers all three keys, so a repeated Space or Enter matches no case
                // and the method returns false without consuming it.
                case Key.Space or Key.Enter or Key.KpEnter when !key.Echo:
                    // With nothing focused, the first press only focuses Quick; a second press
                    // chooses it.
                    if (_quickOrCustomFocus < 0) SetQuickOrCustomFocus(0, true);
                    else PressQuickOrCustom(_quickOrCustomFocus, true);
                    return true;
                case Key.Up or Key.Down:
                    // Up and Down both toggle between the two buttons, starting at Quick when
                    // neither has focus; key repeats are accepted here.
                    SetQuickOrCustomFocus(_quickOrCustomFocus < 0 ? 0 : 1 - _quickOrCustomFocus, true);
                    return true;
            }
            return false;
        }
        switch (key.Keycode)
        {
            // On the step panels, Space is not handled, and repeated Enter is left unconsumed.
            case Key.Enter or Key.KpEnter when !key.Echo:
                PressCurrentStep();
                return true;
            case Key.Left or Key.Up or Key.Right or Key.Down:
                return true; // consumed, but they do nothing on this screen
        }
        return false;
    }

    internal bool HandleNav(UiNavCommand command)
    {
        if (_session.Panel == CharGenPanel.QuickOrCustom)
        {
            switch (command)
            {
                // Mirrors the key handling for navigation commands, with Accept standing in for
                // Space and Enter.
                case UiNavCommand.Accept:
                    if (_quickOrCustomFocus < 0) SetQuickOrCustomFocus(0, true);
                    else PressQuickOrCustom(_quickOrCustomFocus, true);
                    return true;
                case UiNavCommand.Up or UiNavCommand.Down:
                    SetQuickOrCustomFocus(_quickOrCustomFocus < 0 ? 0 : 1 - _quickOrCustomFocus, true);
                    return true;
            }
            return false;
        }
        if (command == UiNavCommand.Accept)
        {
            PressCurrentStep();
            return true;
        }
        // Directional commands are consumed without effect; any other command is left for the
        // caller.
        return command is UiNavCommand.Left or UiNavCommand.Right or UiNavCommand.Up or UiNavCommand.Down;
    }

    internal void PressCurrentStep()
    {
        // Always chooses the session's current step, which is the only step a button press would
        // accept anyway.
        int step = _session.Progress.Step;
        GuiControlNode.PlaySound(0);
        StepChosen?.Invoke(step);
    }

    /// <summary>
    /// Produces a header line followed by one line per visible button. The stat values are the
    /// displayed strings, so they are empty until the stats are shown.
    /// </summary>
    internal string Describe()
    {
        var output = new StringBuilder();
        var character = _session.Character;
        output.Append("main: panel=").Append(_session.Panel).Append(" step=").Append(_session.Progress.Step)
            .Append(" stats=").Append(_session.StatsShown ? 1 : 0)
            .Append(" name=\"").Append(character?.Name).Append("\" class=\"")
            .Append(character is null ? "" : _context.ClassName(character.ClassId)).Append("\" portrait=").Append(character?.Portrait ?? -1)
            .Append(" str=").Append(_abilities[0].Value).Append(" vit=").Append(_vitality.Value)
            .Append(" will=").Append(_will.Value);
        if (_session.Panel == CharGenPanel.QuickOrCustom)
        {
            output.Append(" focus=").Append(_quickOrCustomFocus switch { 0 => "Quick", 1 => "Custom", _ => "-" })
                .Append(" help=\"").Append(_help.Text.Length > 40 ? _help.Text[..40] : _help.Text).Append('"');
            foreach (var (button, key) in new (UiButton, string)[] { (_quick, "quick"), (_custom, "custom") })
                output.Append('\n').Append(key).Append('=').Append(Rect(button));
        }
        else
        {
            // Stops at the first hidden button; hidden buttons come only after the current list's
            // length, so exactly the current panel's steps are listed.
            for (int i = 0; i < _stepButtons.Count && _stepButtons[i].Visible; i++)
            {
                var button = _stepButtons[i];
                output.Append('\n').Append("step.").Append(i + 1).Append("=\"").Append(button.Label).Append('"')
                    .Append(button.Focused ? " current" : button.Disabled ? " locked" : " done").Append(' ').Append(Rect(button));
            }
        }
        return output.ToString();
    }

    static string Rect(Control control)
    {
        // Maps the control's local space into canvas coordinates, and its image of the local zero
        // point is the top-left corner.
        var transform = control.GetGlobalTransformWithCanvas();
        var origin = transform * Vector2.Zero;
        // Only the transform's scale is applied to the size. An origin of (100,50) and a size of
        // (200,40) give centre=200,70.
        var size = transform.Scale * control.Size;
        // Invariant formatting with :0 rounds every value to a whole number and keeps the output
        // the same in any culture.
        return FormattableString.Invariant($"rect={origin.X:0},{origin.Y:0},{size.X:0},{size.Y:0} centre={origin.X + size.X / 2:0},{origin.Y + size.Y / 2:0}");
    }
}
