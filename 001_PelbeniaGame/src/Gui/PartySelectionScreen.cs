/*
 * Runs the party selection screen: it opens a world selection for a request, shows it in one of
 * two views, and hands the chosen slots back to the world. Open picks either the window built by
 * EnsurePelbenia or the full-screen layout loaded in Initialize, then fills the nine slots. Mouse
 * clicks, keys, pad commands and the window's prompts all reach the same handlers: SlotClicked,
 * Toggle, Ok and Cancel. Every path ends in Finish, which clears _selection first, hides both
 * views, undoes any pause and menu cover, then reports the result. Refresh and ShowFocused redraw
 * whichever view is up from the PartySelection's state after each change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pelbenia.Core.Formats.Gui;
using Pelbenia.Core.Input;
using Pelbenia.Core.Ui;
using Pelbenia.Game.Gui.Prompts;
using Pelbenia.Game.Ui;
using Pelbenia.Game.Ui.Components;
using Pelbenia.Game.Ui.Menu;
using Pelbenia.Core.World;
using Godot;
using Key = Godot.Key;

namespace Pelbenia.Game.Gui;

/// <summary>
/// Choose the active party. The original's screen shows, or a Pelbenia window where the UI uses
/// one for this screen.
/// </summary>
public partial class PartySelectionScreen : Node, IModalPrompt, IModalPadPrompt, IOriginalPadHost
{
    /// <summary>
    /// Turns pad events and held directions into navigation commands for the window; it is reset on
    /// each open and close so a held direction does not carry over.
    /// </summary>
    private readonly UiNav _nav = new();

    // The prompt window, built on first use.
    private CanvasLayer? _layer;
    /// <summary>
    /// The window's nodes, the picker presenter and the glyphs; all are made together in
    /// EnsurePelbenia and dropped together in FreePelbenia.
    /// </summary>
    private UiRoot? _pelbeniaRoot;
    private Ui.Menu.UiPartySelectionScreen? _pelbeniaView;
    private PartyPickerPresenter? _picker;
    private PromptGlyphs? _glyphs;
    /// <summary>
    /// True only while the current selection is shown in the window rather than the layout screen;
    /// set in Open and cleared in ClosePelbenia.
    /// </summary>
    private bool _pelbeniaShown;

    /// <summary>
    /// Labels for the window, replaced in EnsurePelbenia by the layout's own texts where those are
    /// not empty.
    /// </summary>
    private string _availableLabel = "";
    private string _doneLabel = "OK";
    private string _backLabel = "Cancel";

    /// <summary>
    /// Slot count of the 3 by 3 grid; slot index = row * 3 + column, so slot 5 is row 1, column 2.
    /// </summary>
    private const int Slots = 9;

    // Dimmed portraits fade to 25%.
    private const float DimmedAlpha = 0.25f;

    /// <summary>
    /// Frame and text tints used by Refresh: yellow for the focused slot, green for a chosen one,
    /// dark blue text and a grey frame for a button that only looks disabled.
    /// </summary>
    private static readonly Color Yellow = new(0.98f, 1.0f, 0.0f, 1.0f);
    private static readonly Color Green = new(0.28f, 0.92f, 0.11f, 1.0f);
    private static readonly Color DarkBlue = new(0.0f, 0.33f, 0.49f, 1.0f);
    private static readonly Color Grey = new(0.35f, 0.35f, 0.35f, 1.0f);

    private GameWorld? _world;
    private GuiResources? _gui;
    private ConfirmDialog? _confirm;
    private Control? _root;
    private GuiView? _view;
    /// <summary>
    /// The open selection; null whenever no selection is showing, and most handlers return early on
    /// null.
    /// </summary>
    private PartySelection? _selection;
    /// <summary>
    /// Whether this screen paused the world for a script-opened request, so that Finish unpauses
    /// only what it paused.
    /// </summary>
    private bool _paused;

    /// <summary>
    /// Per-slot controls of the layout screen, indexed by slot; entries stay null where the layout
    /// has no matching control.
    /// </summary>
    private readonly GuiControlNode?[] _buttons = new GuiControlNode?[Slots];
    private readonly GuiControlNode?[] _portraits = new GuiControlNode?[Slots];
    private readonly GuiControlNode?[] _silhouettes = new GuiControlNode?[Slots];
    /// <summary>
    /// Character details per slot, filled in Open only for available slots and read by
    /// FocusedDetails.
    /// </summary>
    private readonly PartySelectionNpc?[] _npcs = new PartySelectionNpc?[Slots];
    private GuiControlNode? _accept;
    private GuiControlNode? _back;
    private GuiControlNode? _large;
    private GuiControlNode? _name;
    private GuiControlNode? _level;
    private GuiControlNode? _count;

    private const int Columns = 3;
    private const int Rows = 3;
    private const int AcceptStrRef = 1073;

    /// <summary>
    /// Pad state for the layout screen: the Done button, found lazily; the column to return to when
    /// leaving it; and whether the pad focus sits on Done instead of on a slot.
    /// </summary>
    private GuiControlNode? _done;
    private int _doneColumn = 1;
    private bool _padOnDone;
    private readonly OriginalPadInput _originalPad = new();

    /// <summary>
    /// Requires an open selection as well as the flag, so it turns false as soon as Finish clears
    /// _selection.
    /// </summary>
    public bool PelbeniaShown => _pelbeniaShown && _selection != null;

    /// <summary>Whether the selection is on screen in either view.</summary>
    public bool SelectionShown => PelbeniaShown || OriginalShown;

    /// <summary>
    /// Builds the prompt window on first use; null where there is no layer or menu to build it for.
    /// </summary>
    private Ui.Menu.UiPartySelectionScreen? EnsurePelbenia()
    {
        // Built once per node; later calls reuse the same view until FreePelbenia drops it.
        if (_pelbeniaView != null) return _pelbeniaView;
        // Without a layer from Initialize or a Menu to create creatures and models there is
        // nothing to build, and Open falls back to the layout screen.
        if (_layer is not { } layer || Menu is not { } menu) return null;
        _glyphs = new PromptGlyphs(_gui!.Data, InputMode.Instance);
        _pelbeniaRoot = new UiRoot { Name = Name + "Pelbenia", Visible = false };
        layer.AddChild(_pelbeniaRoot);
        var view = Ui.Menu.UiPartySelectionScreen.Create();
        view.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        _pelbeniaRoot.AddChild(view);
        _pelbeniaRoot.FitTo(20f, view.GetNode<Control>("Window"));
        view.Glyphs = _glyphs;
        _picker = new PartyPickerPresenter(_world!, _gui!, view.Picker, menu.CreateCreature,
            menu.BuildModel);

        // Clicks on the picker's slots come back through the same handler as the original's.
        view.Picker.SlotClicked += SlotClicked;
        // The indexes follow the order in which RefreshPelbenia passes its prompts: accept, done,
        // back.
        view.Prompts.PromptPressed += index =>
        {
            switch (index) { case 0: AcceptPressed(); break; case 1: DonePressed(); break; case 2: BackPressed(); break; }
        };
        view.Prompts.PromptHovered += _ => GuiControlNode.PlaySound(1);

        // The labels are the layout's own, with fallbacks.
        var layout = PartyPickerPresenter.Layout(_gui!);
        // Looks up a tag in the layout and resolves its text through the GUI resources; a missing
        // tag, missing text or empty string gives the fallback.
        string Tag(string tag, string fallback)
        {
            string? text = layout?.Find(tag)?.Text is { } t ? _gui!.Text(t) : null;
            return text is { Length: > 0 } ? text : fallback;
        }
        _availableLabel = Tag("LBL_AVAILABLE", "Available Slots");
        _doneLabel = Tag("BTN_DONE", "OK");
        _backLabel = Tag("BTN_BACK", "Cancel");
        // The title's fallback is empty, so without a layout title the window shows none.
        view.SetTitle(Tag("LBL_TITLE", ""));
        return _pelbeniaView = view;
    }

    private void OpenPelbenia(PartySelection selection)
    {
        // Does nothing unless EnsurePelbenia has built the view, the picker and the root.
        if (_pelbeniaView == null || _picker == null || _pelbeniaRoot == null) return;
        // Focuses the selection's first focusable slot before filling, so the picker opens with a
        // focused slot.
        selection.Focus(selection.FirstToFocus());
        _picker.Fill(selection);
        _nav.Reset();
        _pelbeniaRoot.Visible = true;

        // On top of the parent's other children.
        _pelbeniaRoot.GetParent()?.MoveChild(_pelbeniaRoot, -1);
        // Registers the window as the open modal prompt; the layout screen registers itself in
        // Open instead.
        ModalPrompts.Opened(this);
    }

    private void ClosePelbenia()
    {
        // Returns early when the window was not up, so Finish can call it on either path.
        if (!_pelbeniaShown) return;
        _pelbeniaShown = false;
        if (_pelbeniaRoot != null) _pelbeniaRoot.Visible = false;
        _picker?.Release();
        _nav.Reset();
        ModalPrompts.Closed(this);
    }

    /// <summary>Drops the prompt window, the picker with it.</summary>
    private void FreePelbenia()
    {
        _picker?.Release();
        _picker = null;
        // The root may already be freed with its layer, so it is queued for freeing only while it
        // is still a valid instance.
        if (_pelbeniaRoot != null && GodotObject.IsInstanceValid(_pelbeniaRoot)) _pelbeniaRoot.QueueFree();
        _pelbeniaRoot = null;
        _pelbeniaView = null;
        _glyphs?.Dispose();
        _glyphs = null;
    }

    private void ShowPelbeniaFocused()
    {
        var selection = _selection;
        if (selection != null) _picker?.ShowFocused(selection);
    }

    private void RefreshPelbenia(PartySelection selection)
    {
        var view = _pelbeniaView;
        if (view == null || _picker == null) return;
        // Redraws the picker, then the count text and the three prompts; the back prompt is left
        // out while Back looks disabled.
        _picker.Refresh(selection);
        view.SetCount(_availableLabel + ": " + selection.SlotsLeft);
        view.SetPrompts(
            new Prompt(_gui!.String(selection.AcceptStrRef), PadButton.South, null,
                Pelbenia.Core.Game.InputContexts.PCGUI, "RETURN")
                { Disabled = selection.AcceptLooksDisabled },
            new Prompt(_doneLabel, PadButton.Start, null, Pelbenia.Core.Game.InputContexts.PCGUI,
                null, MouseInput.Left),
            selection.BackLooksDisabled ? null : new Prompt(_backLabel, PadButton.East, null,
                Pelbenia.Core.Game.InputContexts.PCGUI, "ESC"));
    }

    /// <summary>Moves the window's focus one step across its grid.</summary>
    private void MovePelbeniaFocus(int dx, int dy)
    {
        var selection = _selection;
        // A zero step or no open selection changes nothing.
        if (selection == null || (dx == 0 && dy == 0)) return;
        int next;
        // With the window built, its own arrangement decides the neighbour; otherwise the
        // selection's 3-column grid does.
        if (_pelbeniaView != null)
            next = _pelbeniaView.Picker.Arrangement.Neighbour(selection, selection.Focused, dx, dy);
        else
            next = selection.Neighbour(selection.Focused, dx, dy, 3, true);
        // Stops without sound or redraw when there is no neighbour, the step lands on the same
        // slot, or the selection refuses the focus.
        if (next < 0 || next == selection.Focused || !selection.Focus(next)) return;
        GuiControlNode.PlaySound(1);
        ShowFocused();
        Refresh();
    }

    private void AcceptPressed()
    {
        var selection = _selection;
        if (selection == null) return;
        // The focused slot is toggled and its PartyToggle result goes to Toggle, which reports a
        // refusal and redraws.
        GuiControlNode.PlaySound(0);
        Toggle(selection.ToggleFocused());
    }

    private void DonePressed()
    {
        GuiControlNode.PlaySound(0);
        Ok();
    }

    private void BackPressed()
    {
        GuiControlNode.PlaySound(0);
        Cancel();
    }

    // === Pad and keyboard ==================================================================

    /// <summary>Up while either screen shows.</summary>
    bool IModalPrompt.PromptOpen => PelbeniaShown || OriginalShown;

    /// <summary>Toggles the focused slot; does nothing while no slot has the focus.</summary>
    void IModalPrompt.PromptAccept()
    {
        // Accept with no focused slot does nothing here, so Enter on the Accept button cannot
        // toggle a slot that is not there.
        if (_selection is { Focused: >= 0 }) AcceptPressed();
    }

    void IModalPrompt.PromptCancel() => BackPressed();

    bool IModalPadPrompt.PromptPad(InputEvent e)
    {
        // The layout screen's pad events go to the shared pad input with this object as host.
        if (OriginalShown) return _originalPad.Feed(e, this);
        if (!PelbeniaShown) return false;
        UiNavCommand command = _nav.Feed(e);
        if (command != UiNavCommand.None) Nav(command);
        // While the window is up every event is reported as handled, even one that gives no
        // command.
        return true;
    }

    public override void _Process(double delta)
    {
        if (PelbeniaShown)
        {
            // Held directions repeat through Tick, so a direction keeps stepping while the window
            // shows.
            UiNavCommand command = _nav.Tick(delta);
            if (command != UiNavCommand.None) Nav(command);
        }
        // PadTick returns at once unless the layout screen is up.
        PadTick(delta);
    }

    private void Nav(UiNavCommand command)
    {
        switch (command)
        {
            // Up and down step rows (dy), left and right step columns (dx).
            case UiNavCommand.Up: MovePelbeniaFocus(0, -1); break;
            case UiNavCommand.Down: MovePelbeniaFocus(0, 1); break;
            case UiNavCommand.Left: MovePelbeniaFocus(-1, 0); break;
            case UiNavCommand.Right: MovePelbeniaFocus(1, 0); break;
            case UiNavCommand.Accept: AcceptPressed(); break;
            case UiNavCommand.Start: DonePressed(); break;
            case UiNavCommand.Back: BackPressed(); break;
        }
    }

    /// <summary>
    /// The window's state on one line: who opened it, what the picker holds, and where the
    /// focus stands.
    /// </summary>
    internal string DescribePelbenia()
    {
        var view = _pelbeniaView;
        var selection = _selection;
        // When the window is not up this still reports whether a selection is open in the layout
        // screen.
        if (!PelbeniaShown || view == null || selection == null || _picker == null) return _selection == null
            ? "party: shown=0" : "party: shown=0 (the original's screen is up)";
        // One line such as "party: shown=1 view=window opener=map forced=0 focused=4 chosen=0,4
        // left=2 ..." followed by the window's and the picker's own descriptions.
        return $"party: shown=1 view=window opener={(selection.FromScript ? "script" : "map")} forced={(selection.ForcedMode ? 1 : 0)} " +
               $"focused={selection.Focused} chosen={string.Join(",", selection.Chosen())} left={selection.SlotsLeft} " +
               $"input={_glyphs?.Mode} {view.DescribeWindow()} {_picker.Describe()}";
    }

    public bool IsSelecting => _selection != null;

    public bool AutoAccept { get; set; }
    public GameMenu? Menu { get; set; }

    /// <summary>
    /// Must run before Open; it keeps the world, GUI resources, confirm dialog and layer that every
    /// later step uses.
    /// </summary>
    public void Initialize(GameWorld world, GuiResources gui, CanvasLayer ui, ConfirmDialog confirm)
    {
        _world = world;
        _gui = gui;
        _confirm = confirm;
        _layer = ui;
        _view = GuiView.Create(gui, "partyselection");
        // Without the layout there is no layout screen; Open then uses the window or finishes at
        // once.
        if (_view == null) return;

        // The root stops mouse input from reaching what lies underneath it, while the black cover
        // ignores the mouse so clicks pass through to the view.
        _root = new Control { Visible = false, MouseFilter = Control.MouseFilterEnum.Stop };
        _root.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        var cover = new ColorRect { Color = Colors.Black, MouseFilter = Control.MouseFilterEnum.Ignore };
        cover.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        _root.AddChild(cover);
        _view.StretchBackground = true;
        _root.AddChild(_view);
        ui.AddChild(_root);

        // On top of the layer's other children.
        ui.MoveChild(_root, ui.GetChildCount() - 1);

        for (int i = 0; i < Slots; i++)
        {
            // A fresh copy per pass; a closure capturing the loop variable itself would see its
            // final value, 9, in every handler.
            int slot = i;
            // Slot controls are found by name with the slot index appended, for example BTN_NPC4,
            // LBL_CHAR4 and LBL_NA4.
            GuiControlNode? button = _view.Find($"BTN_NPC{i}");
            if (button != null)
            {
                // The slots neither light on hover nor click aloud; SlotClicked plays the sound.
                button.IgnoresHover = true;
                button.ClickSilent = true;
                button.Clicked += b => SlotClicked(slot, b.DoubleClicked);
                _buttons[i] = button;
            }
            _portraits[i] = _view.Find($"LBL_CHAR{i}");
            _silhouettes[i] = _view.Find($"LBL_NA{i}");
        }

        _accept = _view.Find("BTN_ACCEPT");
        // With no selection open ToggleFocused is not called and Toggle gets null, which it
        // ignores.
        if (_accept != null) _accept.Clicked += _ => Toggle(_selection?.ToggleFocused());
        var done = _view.Find("BTN_DONE");
        if (done != null) done.Clicked += _ => Ok();
        _back = _view.Find("BTN_BACK");
        if (_back != null) _back.Clicked += _ => Cancel();
        _large = _view.Find("LBL_3D");
        _name = _view.Find("LBL_NPC_NAME");
        _level = _view.Find("LBL_NPC_LEVEL");
        _count = _view.Find("LBL_COUNT");
    }

    public override void _ExitTree()
    {
        OpenPrompts.Closed(this);
        ModalPrompts.Closed(this);
        _root?.QueueFree();
        FreePelbenia();
    }

    /// <summary>
    /// Opens the selection for a request. With AutoAccept, or with no screen to show, it
    /// finishes at once with the selection's own choice.
    /// </summary>
    internal void Open(PartySelectionRequest request)
    {
        // Only one selection at a time; a second request while one is open is dropped.
        if (_selection != null) return;

        // The window where the UI uses one for this screen, else the original's screen.
        _pelbeniaShown = !AutoAccept && PelbeniaUi.Uses(Pelbenia.Core.Ui.UiScreen.PartySelection)
            && EnsurePelbenia() != null;
        // The window path opens the selection without a slot count; the layout path passes Slots.
        _selection = _pelbeniaShown
            ? _world!.OpenPartySelection(request)
            : _world!.OpenPartySelection(request, Slots);
        // Only script-opened requests pause the world.
        _paused = request.FromScript;
        if (_paused) _world!.Pause(PauseSource.Menu, GameWorld.PausedStrRef);

        // Finish is deferred, so it runs after Open has returned, not inside the caller's stack.
        if (AutoAccept || (_view == null && !_pelbeniaShown))
        {
            Callable.From(() => Finish(_selection!.Chosen())).CallDeferred();
            return;
        }

        // Only a menu-opened selection covers the menu. No one leads while the party is chosen.
        if (!request.FromScript && Menu != null) Menu.Covered = true;
        // Clears the party leader while the party is chosen, if one is set.
        if (_world!.Party.LeaderSlot != -1) _world.SetPartyLeader(-1);

        for (int i = 0; i < Slots; i++)
        {
            // Unavailable slots get no details and show the silhouette in place of the portrait.
            bool available = _selection.IsAvailable(i);
            _npcs[i] = available ? _world.PartySelectionInfo(i) : null;
            if (_portraits[i] is { } portrait)
            {
                portrait.Visible = available;
                portrait.FillOverride = _npcs[i]?.Portrait ?? "";
                // Dimmed portraits keep their place but draw their frame at DimmedAlpha.
                portrait.FrameOpacity = _selection.IsDimmed(i) ? DimmedAlpha : 1.0f;
            }
            if (_silhouettes[i] is { } silhouette) silhouette.Visible = !available;
        }
        // The window handles its own focus; the layout screen resets its pad state and, with a pad
        // in use, focuses the first slot.
        if (_pelbeniaShown) OpenPelbenia(_selection);
        else PadOpened();
        ShowFocused();
        Refresh();
        // Only one view is visible: the layout root hides while the window is shown.
        if (_root != null) _root.Visible = !_pelbeniaShown;
        if (!_pelbeniaShown) ModalPrompts.Opened(this);
        _world.ShowTutorial(41);

        // A test can dismiss the screen, keeping the choice or the party as it was.
        OpenPrompts.Opened(this, "party-select",
            $"chosen slots {string.Join(",", _selection.Chosen())}; forced {string.Join(",", request.Forced)}; {(request.FromScript ? "script" : "map")}",
            "dismiss party-select [ok|cancel]", arg =>
            {
                // Returns "not open" when nothing is selecting, null after finishing.
                var selection = _selection;
                if (selection == null) return "not open";
                if (OpenPrompts.Yes(arg)) Finish(selection.Chosen());
                else Finish(_world!.Party.Members.ToList());
                return null;
            });
    }

    private void SlotClicked(int slot, bool doubleClick)
    {
        var selection = _selection;
        // Clicks on unavailable slots are ignored without sound.
        if (selection == null || !selection.IsAvailable(slot)) return;
        GuiControlNode.PlaySound(0);
        // A double click toggles through the selection's own DoubleClick rule and skips the focus
        // step below.
        if (doubleClick)
        {
            Toggle(selection.DoubleClick(slot));
            ShowFocused();
            return;
        }
        // A single click only focuses the slot; toggling needs Accept or a double click.
        if (selection.Focused != slot)
        {
            selection.Focus(slot);
            ShowFocused();
        }
        Refresh();
    }

    private void Toggle(PartyToggle? result)
    {
        var selection = _selection;
        if (selection == null || result == null) return;
        // A refused toggle shows the selection's last message in the confirm dialog; any other
        // result only redraws.
        if (result.Value == PartyToggle.Refused)
        {
            GuiControlNode.PlaySound(15);
            _confirm!.Show(_gui!.String(selection.LastMessage), false);
        }
        Refresh();
    }

    private void Ok()
    {
        var selection = _selection;
        if (selection == null) return;
        // Ok either applies at once or returns a string reference for the question to ask first.
        var ok = selection.Ok();
        if (ok.Apply)
        {
            Finish(selection.Chosen());
            return;
        }
        GuiControlNode.PlaySound(15);
        _confirm!.Show(_gui!.String(ok.ConfirmStrRef), true, yes =>
        {
            // The answer counts only if the same selection is still open, so a late answer after
            // another close or reopen does nothing.
            if (yes && _selection == selection) Finish(selection.Chosen());
        });
    }

    private void Cancel()
    {
        var selection = _selection;
        if (selection == null) return;
        // Cancel returning true finishes with whatever the selection reports as chosen afterwards;
        // false shows the cannot-cancel message.
        if (selection.Cancel())
        {
            Finish(selection.Chosen());
            return;
        }
        GuiControlNode.PlaySound(15);
        _confirm!.Show(_gui!.String(PartySelection.CannotCancelStrRef), false);
    }

    /// <summary>
    /// Closes the screen, then hands the party on to whatever opened the selection.
    /// </summary>
    private void Finish(List<int> chosen)
    {
        var selection = _selection;
        if (selection == null) return;
        // Cleared before anything else so that repeated calls, from the test hook or a confirm
        // answer, return at the check above.
        _selection = null;
        if (_root != null) _root.Visible = false;
        ClosePelbenia();
        PadClosed();
        ModalPrompts.Closed(this);
        OpenPrompts.Closed(this);
        // Unpauses only if Open paused for this selection.
        if (_paused)
        {
            _paused = false;
            GuiControlNode.PlaySound(5);
            _world!.Unpause(PauseSource.Menu);
        }
        if (Menu != null) Menu.Covered = false;
        // The world gets the request and the chosen slots last, after the screen has fully closed.
        _world!.CompletePartySelection(selection.Request, chosen);
    }

    private void ShowFocused()
    {
        // A selection with no focus, or none open, gives -1 and so empty texts and no large
        // portrait.
        var (name, level, portrait) = FocusedDetails(_selection?.Focused ?? -1);
        SetText(_name, name);
        SetText(_level, level);
        // The large portrait hides when the focused slot has none.
        if (_large != null)
        {
            _large.FillOverride = portrait;
            _large.Visible = portrait != null;
        }
        if (_pelbeniaShown) ShowPelbeniaFocused();
    }

    // A focused slot with no character data reads as broken.
    private (string Name, string Level, string? Portrait) FocusedDetails(int slot)
    {
        // Slots past the table, as well as -1, read as nothing focused.
        if (slot >= _npcs.Length) return ("", "", null);
        var npc = slot >= 0 ? _npcs[slot] : null;
        if (slot >= 0 && npc == null) return ("I am broken", "So very very broken", null);
        if (npc == null) return ("", "", null);
        // The class name is left out when LastClass is negative.
        string className = npc is { LastClass: >= 0 }
            ? Pelbenia.Core.World.AbilityText.ClassName(_world!.Data, npc.LastClass) : "";
        // For portrait "P", a GoodEvil below 50 uses "P3e" when that texture exists; otherwise
        // "P3".
        string? portrait = null;
        if (npc.Portrait is { } p)
            portrait = npc.GoodEvil < 50 && _gui!.Texture(p + "3e") != null
                ? p + "3e" : p + "3"; // the evil portrait where one is drawn
        // The level line joins the level string, the level and the class name with spaces, such as
        // "<level text> 7 <class name>".
        return (npc.Name, _gui!.String(CommonStrRefs.Level) + " " + npc.Level + " " + className, portrait);
    }

    private void Refresh()
    {
        var selection = _selection;
        if (selection == null) return;
        for (int i = 0; i < Slots; i++)
        {
            // Slots with no button in the layout are skipped.
            if (_buttons[i] is not { } button) continue;
            bool chosen = selection.IsChosen(i);
            // While the pad rests on Done no slot shows as focused.
            bool focused = selection.Focused == i && !_padOnDone;

            // No checkmark: the frame shows instead, green on the chosen, yellow on the focused.
            button.Checked = false;
            button.ForceHilight = focused;
            button.PulseFrame = focused;
            // The frame is hidden on slots that are neither chosen nor focused; a chosen slot
            // stays green even when focused.
            button.FrameOpacity = chosen || focused ? 1.0f : 0.0f;
            button.FrameTint = chosen ? Green : Yellow;
        }
        // The layout's count shows the number of free slots alone; the window's adds its label in
        // RefreshPelbenia.
        SetText(_count, selection.SlotsLeft.ToString());
        if (_accept != null)
        {
            _accept.Text = _gui!.String(selection.AcceptStrRef);
            // Accept is highlighted when no slot has the focus.
            _accept.ForceHilight = selection.Focused < 0;

            // Looks disabled without being disabled: dark blue text on a grey frame.
            bool disabled = selection.AcceptLooksDisabled;
            _accept.TextColor = disabled ? DarkBlue : null;
            // With the pad on Done, Accept does not look disabled even if the selection says it
            // should.
            _accept.LooksDisabled = disabled && !_padOnDone;
            _accept.FrameTint = disabled ? Grey : null;
        }
        if (_back != null)
        {
            bool disabled = selection.BackLooksDisabled;
            _back.TextColor = disabled ? DarkBlue : null;
            _back.LooksDisabled = disabled;
            _back.FrameTint = disabled ? Grey : null;
        }
        // The window is redrawn from the same state after the layout's controls.
        if (_pelbeniaShown) RefreshPelbenia(selection);
    }

    // === Keyboard ======================================================================

    public override void _UnhandledInput(InputEvent @event)
    {
        // Only fresh key presses count, not repeats, and only while a selection is open and the
        // confirm dialog is closed.
        if (_selection == null || @event is not InputEventKey key || !key.Pressed || key.Echo ||
            _confirm!.IsOpen) return;
        switch (key.Keycode)
        {
            case Key.Left or Key.Right or Key.Up or Key.Down: MoveFocus(key.Keycode); break;
            default: return;
        }
        // Only the arrow keys are marked handled; other keys return above and stay unhandled.
        GetViewport().SetInputAsHandled();
    }

    /// <summary>Follows the original's moveto map, past slots that take no focus; with the
    /// window up, steps its grid instead.</summary>
    private void MoveFocus(Key direction)
    {
        var selection = _selection;
        if (selection == null) return;
        // With the window up, the arrow becomes a one-step move, such as Right to (1, 0).
        if (PelbeniaShown)
        {
            MovePelbeniaFocus(direction == Key.Right ? 1 : direction == Key.Left ? -1 : 0,
                direction == Key.Down ? 1 : direction == Key.Up ? -1 : 0);
            return;
        }

        // Starting point: the focused slot's button, or the Accept button when no slot has the
        // focus.
        var current = selection.Focused >= 0 ? _buttons[selection.Focused] : _accept;
        // Follows at most nine MoveTo links, stepping past slots the selection will not focus.
        for (int guard = 0; guard < Slots; guard++)
        {
            if (current?.Definition.MoveTo is not { } move) break;
            int target = direction switch
            {
                Key.Left => move.Left,
                Key.Right => move.Right,
                Key.Up => move.Up,
                _ => move.Down,
            };
            // The target is a control id; it maps to a slot only if some slot button has that id,
            // so a link to a non-slot control ends the move.
            int slot = target < 0 ? -1 : Array.FindIndex(_buttons, b => b?.Definition.Id == target);
            if (slot < 0) return;
            // The first slot that takes the focus ends the move; a refused one becomes the next
            // starting point.
            if (selection.Focus(slot))
            {
                GuiControlNode.PlaySound(1);
                ShowFocused();
                Refresh();
                return;
            }
            current = _buttons[slot];
        }
    }

    private static void SetText(GuiControlNode? node, string? text)
    {
        if (node != null) node.Text = text;
    }

    // === Pad =================================================================================
    // Drives the original's screen through its own buttons.

    /// <summary>The original's screen is up, not the window.</summary>
    private bool OriginalShown => _selection != null && !_pelbeniaShown && (_root?.Visible ?? false);

    /// <summary>
    /// Only while the layout screen is up does the pad host expose its view; this screen has no
    /// scroll list.
    /// </summary>
    GuiView? IOriginalPadHost.PadView => OriginalShown ? _view : null;
    GuiListBox? IOriginalPadHost.PadScrollList => null;

    bool IOriginalPadHost.PadKey(InputEventKey key)
    {
        // With no selection the key is left unhandled.
        var selection = _selection;
        if (selection == null) return false;
        switch (key.Keycode)
        {
            case Key.Escape: BackPressed(); return true;
            case Key.Enter or Key.KpEnter:
                // Enter is consumed even with no focused slot, but then toggles nothing.
                if (selection.Focused >= 0) AcceptPressed();
                return true;
            case Key.Left or Key.Right or Key.Up or Key.Down:
                MoveFocus(key.Keycode);
                return true;
            default:
                return false;
        }
    }

    bool IOriginalPadHost.PadCommand(UiNavCommand command)
    {
        var selection = _selection;
        // Commands are consumed even with no selection open.
        if (selection == null) return true;
        switch (command)
        {
            case UiNavCommand.Up:
            case UiNavCommand.Down:
            case UiNavCommand.Left:
            case UiNavCommand.Right:
                PadMoveFocus(command);
                break;
            case UiNavCommand.Accept:
                // Accept presses Done while the pad is on it, toggles a focused slot, and with no
                // focus moves onto the first focusable slot.
                if (_padOnDone) _done?.Click();
                else if (selection.Focused >= 0) AcceptPressed();
                else PadFocusFirst();
                break;
            case UiNavCommand.Back:
                BackPressed();
                break;
            case UiNavCommand.Start: // presses Done wherever the pad is
                _done?.Click();
                break;
        }
        return true;
    }

    /// <summary>
    /// Hints are drawn on the Accept and Back buttons only.
    /// </summary>
    string? IOriginalPadHost.PadHint(UiNavCommand command) => command switch
    {
        UiNavCommand.Accept => "BTN_ACCEPT",
        UiNavCommand.Back => "BTN_BACK",
        _ => null,
    };

    /// <summary>
    /// The Back hint drops its label only while Back looks disabled.
    /// </summary>
    bool IOriginalPadHost.PadHintLabelled(UiNavCommand command) =>
        command != UiNavCommand.Back || _selection is not { BackLooksDisabled: true };

    /// <summary>
    /// With the pad on Done the Accept hint shows the text of AcceptStrRef; -1 leaves the default.
    /// </summary>
    int IOriginalPadHost.PadHintStrRef(UiNavCommand command) =>
        command == UiNavCommand.Accept && _padOnDone ? AcceptStrRef : -1;

    (string Previous, string Next)? IOriginalPadHost.PadMove => ("BTN_DONE", "BTN_ACCEPT");

    private void PadTick(double delta)
    {
        // Runs only while the layout screen is up.
        if (!OriginalShown) return;
        // Once the pad is no longer in use, the Done focus is dropped so the slot highlight comes
        // back.
        if (_padOnDone && !InputMode.PadInUse) LeaveDone();
        // When another modal prompt is on top, pad state is reset and only the hints are updated.
        if (ModalPrompts.Top != this) { _originalPad.Reset(); OriginalPadInput.UpdateHints(this); return; }
        // Dividing by the time scale turns the scaled frame time back into real time, so pad
        // repeat keeps its pace; at scale 0.5 a 0.008 s delta becomes 0.016 s. The floor avoids
        // dividing by zero.
        _originalPad.Tick(delta / Math.Max(Engine.TimeScale, 0.000001), this);
    }

    private void PadOpened()
    {
        // Done is looked up once and kept.
        _done ??= _view?.Find("BTN_DONE");
        // Each opening starts with the pad off Done and the middle column remembered.
        _padOnDone = false;
        _doneColumn = 1;
        if (_done != null) _done.ForceHilight = false;
        _originalPad.Reset();

        // With a pad in use, the focus starts on the first slot that takes it.
        if (InputMode.PadInUse && _selection is { Focused: < 0 } selection)
        {
            int first = selection.FirstToFocus();
            if (first >= 0) selection.Focus(first);
        }
        // Updates the hints drawn on the layout's buttons for this host.
        if (_view != null) OriginalPadHints.For(_view).Update(this);
    }

    private void PadClosed()
    {
        // Leaves Done first so its highlight is cleared, then drops held pad state.
        LeaveDone();
        _originalPad.Reset();
    }

    /// <summary>Focuses the first slot that takes the focus, or Done where none does.</summary>
    private void PadFocusFirst()
    {
        if (_selection is not { } selection) return;
        // With no slot to focus, the pad moves straight to Done.
        int first = selection.FirstToFocus();
        if (first >= 0) FocusSlot(first);
        else EnterDone();
    }

    /// <summary>
    /// One pad step: across the slots, or off the top or bottom of a column onto Done, and
    /// from Done back into the nearest column that has an available slot.
    /// </summary>
    private void PadMoveFocus(UiNavCommand direction)
    {
        if (_selection is not { } selection) return;
        if (_padOnDone)
        {
            // From Done only Up or Down leaves it: Up enters the remembered column from the
            // bottom, Down from the top; with no available slot it stays on Done.
            if (direction is UiNavCommand.Up or UiNavCommand.Down
                && ColumnSlot(_doneColumn, direction == UiNavCommand.Up) is { } slot && slot >= 0)
            {
                LeaveDone();
                FocusSlot(slot);
            }
            return;
        }
        // With nothing focused, any direction first focuses the first slot.
        if (selection.Focused < 0)
        {
            PadFocusFirst();
            return;
        }
        if (direction is UiNavCommand.Left or UiNavCommand.Right)
        {
            int step = direction == UiNavCommand.Left ? -1 : 1;
            // Left and right move only when the grid gives a different valid slot; otherwise the
            // focus stays.
            if (selection.Neighbour(selection.Focused, step, 0, 3, true) is { } across and >= 0
                && across != selection.Focused)
                FocusSlot(across);
            return;
        }
        // A vertical step that finds no slot falls through to Done.
        if (selection.Neighbour(selection.Focused, 0, direction == UiNavCommand.Down ? 1 : -1, 3, false)
            is { } onward and >= 0)
        {
            FocusSlot(onward);
            return;
        }
        // Remembers the column left from, so focus 7 (row 2, column 1) moving Down onto Done
        // records column 1.
        _doneColumn = selection.Focused % 3;
        EnterDone();
    }

    /// <summary>
    /// The first available slot in a column, else in the nearest column to either side; -1
    /// when none is. fromBottom searches from the bottom row up, else from the top down.
    /// </summary>
    private int ColumnSlot(int column, bool fromBottom)
    {
        if (_selection is not { } selection) return -1;
        // Searches the given column first, then one column to each side, then two.
        for (int distance = 0; distance < 3; distance++)
        {
            // At distance 0 both entries are the column itself; beyond that the left neighbour is
            // tried before the right.
            ReadOnlySpan<int> columns = [column - distance, column + distance];
            foreach (int search in columns)
            {
                if (search < 0 || search >= 3) continue;
                // The original column is not searched again after distance 0.
                if (distance > 0 && search == column) continue;
                for (int row = 0; row < 3; row++)
                {
                    // Column 1 from the bottom checks 7, 4, 1, then column 0 (6, 3, 0), then
                    // column 2 (8, 5, 2).
                    int slot = (fromBottom ? 2 - row : row) * 3 + search;
                    if (selection.IsAvailable(slot)) return slot;
                }
            }
        }
        return -1;
    }

    private void FocusSlot(int slot)
    {
        var selection = _selection;
        if (selection == null || !selection.Focus(slot)) return;
        GuiControlNode.PlaySound(1);
        ShowFocused();
        Refresh();
    }

    private void EnterDone()
    {
        // Done cannot take the pad focus when it is missing or hidden.
        if (_done == null || !_done.Visible) return;
        _padOnDone = true;
        _done.ForceHilight = true;
        GuiControlNode.PlaySound(1);
        Refresh();
    }

    private void LeaveDone()
    {
        // Does nothing when the pad is not on Done, so callers can use it freely.
        if (!_padOnDone) return;
        _padOnDone = false;
        if (_done != null) _done.ForceHilight = false;
        Refresh();
    }

    /// <summary>
    /// Null unless the layout screen is up; names Done when the pad is on it and the focused slot's
    /// button, such as BTN_NPC4.
    /// </summary>
    internal string? PadDescribe() => OriginalShown
        ? OriginalPadInput.Describe("party", _view, _padOnDone ? _done : null,
            _selection is { Focused: >= 0 } s ? "BTN_NPC" + s.Focused : null)
        : null;
}
