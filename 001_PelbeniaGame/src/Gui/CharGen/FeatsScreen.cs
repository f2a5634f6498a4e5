/*
 * Runs the feat-choosing step of character creation and level-up on one view. The constructor
 * finds the view and its feat list and routes list events, buttons and keys to Act, Recommend,
 * Accept and Finish. Open stores a FeatStep with a callback that is called once when the step
 * ends. Each action changes the step, and Refresh then redraws the rows, count, name, description
 * and select button from it. Accept either stays open on a refusal, reopens on the step's bonus
 * pass with the same callback, or finishes.
 */
using Pelbenia.Core.World;
using Pelbenia.Game.Ui;
using Godot;

namespace Pelbenia.Game.Gui.CharGen;

/// <summary>The character generator's feat selection step, shown on the ftchrgen view.</summary>
public sealed class FeatsScreen
{
    private readonly CharGenContext _context;
    private readonly GuiView? _view;
    private readonly FeatChainList? _list;
    /// <summary>
    /// Null while the screen is closed. Refresh and Act then do nothing.
    /// </summary>
    private FeatStep? _step;
    private Action<bool>? _done;

    public FeatsScreen(CharGenContext context)
    {
        _context = context;
        _view = context.View("ftchrgen");
        // The list exists only when the view has an LB_FEATS list box, so every later use allows
        // it to be null.
        if (_view?.Find("LB_FEATS") is GuiListBox labels)
        {
            _list = FeatChainList.Over(labels, context.Gui);
            // Copies the list's highlight into the step so that a later Act or Refresh works on
            // the same feat.
            _list.SlotHighlighted += feat =>
            {
                if (_step != null)
                {
                    _step.Highlighted = feat;
                }

                Refresh(keepScroll: true);
            };
            // Activation ignores the slot argument and acts on whatever the step has highlighted.
            _list.SlotActivated += _ => Act();
        }

        CharGenContext.OnClick(_view, "BTN_SELECT", Act);
        CharGenContext.OnClick(_view, "BTN_RECOMMENDED", Recommend);
        CharGenContext.OnClick(_view, "BTN_ACCEPT", Accept);
        CharGenContext.OnClick(_view, "BTN_BACK", () => Finish(false));
    }

    public bool IsOpen => _view?.Visible ?? false;

    /// <summary>The view this screen is presented on.</summary>
    internal GuiView? View => _view;

    /// <summary>The action-button tag each pad button drives, if any.</summary>
    internal static string? PadButtonTag(UiNavCommand command) => command switch
    {
        UiNavCommand.Secondary => "BTN_SELECT",
        UiNavCommand.Accept => "BTN_ACCEPT",
        UiNavCommand.Tertiary => "BTN_RECOMMENDED",
        UiNavCommand.Back => "BTN_BACK",
        _ => null,
    };

    /// <summary>Names the highlighted feat slot for a pad activation.</summary>
    internal string? PadSelected => _step is { Highlighted: >= 0 and var feat } ? "feat:" + feat : null;

    public bool HandleKey(InputEventKey key)
    {
        if (!IsOpen)
        {
            return false;
        }

        // Escape backs out like BTN_BACK and Enter acts like BTN_SELECT. Other keys go to list
        // navigation, and the method returns false when there is no list so the caller can still
        // handle them.
        switch (key.Keycode)
        {
            case Key.Escape:
                GuiControlNode.PlaySound(GuiControlNode.GuiSoundClicked);
                Finish(false);
                return true;
            case Key.Enter:
            case Key.KpEnter:
                GuiControlNode.PlaySound(GuiControlNode.GuiSoundClicked);
                Act();
                return true;
            default:
                return _list?.Navigate(key.Keycode) ?? false;
        }
    }

    /// <summary>Presses a feat slot, which is how a double click acts on one.</summary>
    public void Press(int feat, bool doubleClick)
    {
        // With no list, or a feat that has no visible slot, the press is dropped.
        if (_list?.SlotCentre(feat) is not { } slot)
        {
            return;
        }

        // A double click is sent as a plain press followed by a double-click press, so the list
        // sees both.
        _list.Press(slot, false);
        if (doubleClick)
        {
            _list.Press(slot, true);
        }
    }

    public FeatSelection? Selection => _step?.Selection;

    /// <summary>Opens the step for a new character.</summary>
    public void Open(NewCharacter character, Action<bool> done) => Open(FeatStep.ForCreation(character), done);

    /// <summary>Opens the step for a character gaining a level.</summary>
    public void OpenLevelUp(LevelUpSession session, Action<bool> done) => Open(FeatStep.ForLevelUp(session), done);

    private void Open(FeatStep step, Action<bool> done)
    {
        // The callback and step are stored before Accept, which reads both and may finish straight
        // away.
        _done = done;
        _step = step;
        // A step that accepts at once never shows the view.
        if (step.AcceptsAtOnce)
        {
            Accept();
            return;
        }

        if (_view is not null)
        {
            _view.Visible = true;
        }

        // The main title appears only for level-up. Otherwise it is cleared with null.
        CharGenContext.SetText(_view, "MAIN_TITLE_LBL", step.LevelUp ? _context.String(LevelRules.LevelUpTitle) : null);
        // A group caption wins over the bonus-feats caption.
        CharGenContext.SetText(_view, "SUB_TITLE_LBL",
            step.GroupCaption ?? (step.BonusMode ? _context.String(CharacterCreation.BonusFeats) : null));
        if (_list is not null)
        {
            _list.Highlighted = step.Highlighted;
        }

        // A fresh open resets the scroll, unlike later refreshes.
        Refresh(keepScroll: false);
        if (step.NewlyGranted.Count > 0)
        {
            // The granted feats are copied now, so the tutorial callback shows them as they were
            // at open.
            int[] granted = [.. step.NewlyGranted];
            _context.Tutorials.Show(18, () => _context.ShowFeats(CharacterCreation.FeatsGranted, granted));
        }
    }

    public void Pick(int feat)
    {
        Highlight(feat);
        Act();
    }

    /// <summary>Highlights a feat the way hovering over its label would, without taking it yet.</summary>
    public void Highlight(int feat)
    {
        if (_step != null)
        {
            _step.Highlighted = feat;
        }

        if (_list != null)
        {
            _list.Highlighted = feat;
        }

        Refresh(keepScroll: true);
    }

    /// <summary>Takes or removes the highlighted feat, voicing the reason when the chain refuses it.</summary>
    private void Act()
    {
        // A negative highlight means nothing is selected, so there is nothing to take or remove.
        if (_step is not { Highlighted: >= 0 } step)
        {
            return;
        }

        // A refusal only tells its reason. The redraw happens either way.
        if (step.Act() is { } error)
        {
            _context.Tell(error);
        }
        Refresh(keepScroll: true);
    }

    /// <summary>Fills the remaining selections with recommended feats and shows what was chosen.</summary>
    private void Recommend()
    {
        if (_step == null)
        {
            return;
        }

        IReadOnlyList<int> chosen = _step.Recommend();
        Refresh(keepScroll: true);
        _context.ShowFeats(CharacterCreation.FeatsRecommended, chosen);
    }

    private void Accept()
    {
        if (_step is not { } step)
        {
            return;
        }

        // On Refused the step stays open. On BonusPass the screen reopens on the bonus step with
        // the same callback. With no bonus step or no callback, control falls through to
        // Finish(true).
        switch (step.Accept())
        {
            case ChainAcceptResult.Refused:
                if (step.LastRefusal is { } error)
                {
                    _context.Tell(error);
                }

                return;
            case ChainAcceptResult.BonusPass:
                if (step.BonusPass is { } bonus && _done != null)
                {
                    Open(bonus, _done);
                    return;
                }

                break;
        }

        Finish(true);
    }

    private void Finish(bool accepted)
    {
        if (_view is not null)
        {
            _view.Visible = false;
        }

        // The callback is cleared before it is invoked. If it reopens this screen, the new
        // callback survives, and a second Finish cannot call the old one again.
        _step = null;
        var done = _done;
        _done = null;
        done?.Invoke(accepted);
    }

    private string FeatName(int feat) => _context.FeatName(feat);

    private Texture2D? FeatIcon(int feat) =>
        _context.Gui.Texture(AbilityText.FeatIcon(_context.Data, feat) ?? "");

    public void PressAccept() => Accept();

    public void PressRecommended() => Recommend();

    private void Refresh(bool keepScroll)
    {
        if (_step is not { } step || _view is null)
        {
            return;
        }

        _list?.SetRows(step.Rows, step.State, FeatIcon, keepScroll);
        int highlighted = step.Highlighted;
        CharGenContext.SetText(_view, "STD_REMAINING_SELECTIONS_LBL", step.Remaining.ToString());
        CharGenContext.SetText(_view, "LBL_NAME", highlighted >= 0 ? FeatName(highlighted) : "");
        CharGenContext.SetDescription(_view, "LB_DESC",
            highlighted >= 0 ? AbilityText.FeatDescription(_context.Data, highlighted) : "");
        if (_view.Find("BTN_SELECT") is { } select)
        {
            // The button reads remove or add for the highlighted feat. It looks disabled when
            // nothing is highlighted or the step says the feat can't be selected, and only then is
            // it dark blue.
            bool remove = highlighted >= 0 && step.RemoveLabel(highlighted);
            select.Text = $"{_context.String(remove ? CharacterCreation.RemoveFeat : CharacterCreation.AddFeat)} {_context.String(CharacterCreation.FeatWord)}";
            select.LooksDisabled = highlighted < 0 || !step.SelectLit(highlighted);
            select.TextColor = select.LooksDisabled ? CharGenContext.DarkBlue : null;
        }
    }
}
