/*
 * Runs the level-up powers step: a PowerStep holds the rules and the picks, and this screen
 * mirrors it into the GUI view and its feat list, turning clicks, keys and pad commands into calls
 * on the step. Open stores the step and the completion callback, shows the view and refreshes.
 * Highlight, Act and Recommend each call Refresh afterwards so the list rows, counters,
 * description and select button follow the step. Finish hides the view, drops the step and hands
 * the callback its outcome. With no view or no list box, most calls quietly do nothing.
 */
using Pelbenia.Core.World;
using Pelbenia.Core.Formats.Gui;
using Pelbenia.Game.Ui;
using Godot;

namespace Pelbenia.Game.Gui.CharGen;

/// <summary>The Powers step of a level up: a scrolling list of power feats to pick from; the rule behind it is `Pelbenia.Core.World.PowerStep`.</summary>
public sealed class PowersScreen
{
    private readonly CharGenContext _context;
    private readonly GuiView _view;
    private readonly FeatChainList _list;
    private PowerStep _step;
    private Action<bool> _done;

    public PowersScreen(CharGenContext context)
    {
        _context = context;
        _view = context.View("pwrlvlup", stretch: true);
        // When the view is missing or LB_POWERS is not a list box, _list stays null, and every use
        // of it below is null-guarded.
        if (_view?.Find("LB_POWERS") is GuiListBox list)
        {
            _list = FeatChainList.Over(list, context.Gui);
            // Highlighting a power shows its name and description; activating it acts on it.
            _list.SlotHighlighted += power =>
            {
                if (_step != null) _step.Highlighted = power;
                Refresh();
            };
            _list.SlotActivated += _ => Act();
        }
        CharGenContext.OnClick(_view, "SELECT_BTN", Act);
        CharGenContext.OnClick(_view, "RECOMMENDED_BTN", Recommend);
        CharGenContext.OnClick(_view, "ACCEPT_BTN", Accept);
        CharGenContext.OnClick(_view, "BACK_BTN", () => Finish(false));
    }

    public bool IsOpen => _view?.Visible ?? false;

    internal GuiView View => _view;

    /// <summary>The buttons the pad reaches, the powers step's footer.</summary>
    internal static string PadButtonTag(UiNavCommand command) => command switch
    {
        UiNavCommand.Secondary => "SELECT_BTN",
        UiNavCommand.Accept => "ACCEPT_BTN",
        UiNavCommand.Tertiary => "RECOMMENDED_BTN",
        UiNavCommand.Back => "BACK_BTN",
        _ => null,
    };

    /// <summary>
    /// A highlighted power 7 gives "power:7"; with no open step or a highlight below zero the pad
    /// gets null.
    /// </summary>
    internal string PadSelected => _step is { Highlighted: >= 0 } step ? "power:" + step.Highlighted : null;

    /// <summary>Escape backs out, Enter accepts the step, other keys move through the power list.</summary>
    public bool HandleKey(InputEventKey key)
    {
        if (!IsOpen) return false;
        switch (key.Keycode)
        {
            case Key.Escape:
                GuiControlNode.PlaySound(GuiSound.Click);
                Finish(false);
                return true;
            case Key.Enter or Key.KpEnter:
                GuiControlNode.PlaySound(GuiSound.Click);
                Accept();
                return true;
        }
        // Any other key goes to the list, and false comes back when there is no list or it does
        // not take the key, leaving the key to other handlers.
        return _list?.Navigate(key.Keycode) ?? false;
    }

    /// <summary>Presses the power at a visible row; a double click presses it once more as such.</summary>
    public void Press(int power, bool doubleClick)
    {
        // SlotCentre yields no position for a power whose row is not visible, and then nothing is
        // pressed.
        if (_list?.SlotCentre(power) is Vector2 at)
        {
            // A double click is replayed as a plain press followed by a double-click press, the
            // order a real double click arrives in.
            _list.Press(at, doubleClick: false);
            if (doubleClick) _list.Press(at, doubleClick: true);
        }
    }

    /// <summary>The selection as level-up will commit it.</summary>
    public PowerSelection Selection => _step?.Selection;

    /// <summary>Runs at an existing character's level up.</summary>
    public void Open(LevelUpSession session, Action<bool> done)
        => Open(PowerStep.ForLevelUp(session), done);

    private void Open(PowerStep step, Action<bool> done)
    {
        _done = done;
        _step = step;
        if (_view != null) _view.Visible = true;
        CharGenContext.SetText(_view, "MAIN_TITLE_LBL", _context.String(LevelRules.LevelUpTitle));
        // The list takes the step's starting highlight, and keepScroll false lets it lay out
        // afresh for the new step.
        if (_list != null) _list.Highlighted = step.Highlighted;
        Refresh(keepScroll: false);
        if (step.NewlyGranted.Count > 0)
        {
            // The granted powers are copied here so the list shown after the tutorial is the one
            // present at opening.
            var granted = step.NewlyGranted.ToList();
            // The granted-powers list waits for tutorial 19 to close; the tutorial helpers run the
            // callback at once when the popup is not shown.
            _context.Tutorials.Show(19, () => _context.ShowPowers(LevelRules.PowersGrantedAtLevel, granted));
        }
        else
            _context.Tutorials.Show(19);
    }

    /// <summary>Presses a power on the list.</summary>
    public void Pick(int power)
    {
        Highlight(power);
        Act();
    }

    public void Highlight(int power)
    {
        if (_step != null) _step.Highlighted = power;
        if (_list != null) _list.Highlighted = power;
        Refresh();
    }

    /// <summary>Acts on the highlighted power, telling why where the step refuses.</summary>
    private void Act()
    {
        // Nothing happens without an open step and a highlighted power.
        if (_step is not { Highlighted: >= 0 } step) return;
        if (step.Act() is { } refusal) _context.Tell(refusal);
        Refresh();
    }

    public void Recommend()
    {
        if (_step == null) return;
        // The step picks recommended powers itself; the screen refreshes and then lists what was
        // picked.
        var picked = _step.Recommend();
        Refresh();
        _context.ShowPowers(42257, picked);
    }

    public void Accept()
    {
        if (_step == null) return;
        // Only a refusal keeps the screen open, with the step's reason told if it gave one; every
        // other result finishes as accepted.
        switch (_step.Accept())
        {
            case ChainAcceptResult.Refused:
                if (_step.LastRefusal is { } refusal) _context.Tell(refusal);
                return;
        }
        Finish(true);
    }

    private void Finish(bool accepted)
    {
        if (_view != null) _view.Visible = false;
        _step = null;
        // The callback is cleared before it runs, so it fires once and an Open called from inside
        // it keeps its new callback.
        Action<bool> done = _done;
        _done = null;
        done?.Invoke(accepted);
    }

    private string PowerName(int power) => _context.PowerName(power);

    private Texture2D PowerIcon(int power)
        => _context.Gui.Texture(AbilityText.PowerIcon(_context.Data, power) ?? "");

    private void Refresh(bool keepScroll = true)
    {
        PowerStep step = _step;
        if (step == null || _view == null) return;

        // Refreshes after a highlight or pick keep the list's scroll position by default.
        _list?.SetRows(step.Rows, step.State, PowerIcon, keepScroll);
        int highlighted = step.Highlighted;
        CharGenContext.SetText(_view, "REMAINING_SELECTIONS_LBL", step.Remaining.ToString());
        CharGenContext.SetText(_view, "LBL_POWER", highlighted >= 0 ? PowerName(highlighted) : "");
        CharGenContext.SetDescription(_view, "LB_DESC", highlighted >= 0 ? AbilityText.PowerDescription(_context.Data, highlighted) : "");
        if (_view.Find("SELECT_BTN") is { } selectNode)
        {
            // The button reads remove or add plus the power word, as the step labels the
            // highlighted power.
            selectNode.Text = _context.String(highlighted >= 0 && step.RemoveLabel(highlighted)
                ? CharacterCreation.RemoveFeat : CharacterCreation.AddFeat) + " " + _context.String(LevelRules.PowerWord);
            // With nothing highlighted, or a power the step does not light, the select button is
            // drawn as disabled.
            selectNode.LooksDisabled = highlighted < 0 || !step.SelectLit(highlighted);
            // A button that reads disabled is drawn in dark blue.
            selectNode.TextColor = selectNode.LooksDisabled ? CharGenContext.DarkBlue : null;
        }
    }
}
