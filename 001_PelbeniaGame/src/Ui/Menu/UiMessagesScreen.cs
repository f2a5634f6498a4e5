using System;
using System.Collections.Generic;
using Pelbenia.Core.Game;
using Pelbenia.Core.Input;
using Pelbenia.Core.Ui;
using Pelbenia.Core.World;
using Pelbenia.Game.Gui;
using Pelbenia.Game.Ui.Components;
using Godot;
using static Pelbenia.Core.Localization.Strings;

namespace Pelbenia.Game.Ui.Menu;

/// <summary>The messages window — the recent-messages log, separate windows for non-combat feedback,
/// dialog/information, and combat.</summary>
public partial class UiMessagesScreen : Control, IUiMenuScreen
{
    public const string ScenePath = "res://Ui/Menu/MessagesScreen.tscn";
    private const int DialogStrRef = 371;          // strref371 "Dialog/Information"
    private const int FeedbackStrRef = 42167;      // strref42167 "Non-Combat Feedback"
    private const int TutorialRow = 12;            // "You See 'View' Tabs On The Right"

    private static readonly Prompt SwitchPrompt = new Prompt("", PadButton.West, null, InputContexts.PCGUI);

    private GameWorld? _world;
    private GuiResources? _gui;
    private PelbeniaMenu? _menu;

    private UiViewSwitch _views = null!;
    private UiTextList _feedback = null!;          // non-combat feedback log
    private UiTextList _dialog = null!;            // dialog/information log
    private UiTextList _combat = null!;

    private readonly List<UiTextRowData> _rowData = new();
    private readonly List<Prompt> _prompts = new(1);

    // The messages window shows only the three view tabs; "Combat" comes from the localized strings.
    private static string CombatLabel => T("menu.messages.combat");

    private MessageLog Log => _world!.Messages;

    public Control Control => this;

    private UiTextList Shown => Log.View switch
    {
        MessagesView.Feedback => _feedback,
        MessagesView.Combat => _combat,
        _ => _dialog,
    };

    internal static UiMessagesScreen Create(GameWorld world, GuiResources gui)
    {
        // _world and _gui are set only here, so instances must come from Create; the rest of the
        // class dereferences them with the null-forgiving operator.
        var screen = GD.Load<PackedScene>(ScenePath).Instantiate<UiMessagesScreen>();
        screen._world = world;
        screen._gui = gui;
        return screen;
    }

    public override void _Ready()
    {
        _views = GetNode<UiViewSwitch>("Views");
        _feedback = GetNode<UiTextList>("Log/Feedback");
        _dialog = GetNode<UiTextList>("Log/Dialog");
        _combat = GetNode<UiTextList>("Log/Combat");
        // The log lists are built only in a real run; the editor neither shows them nor inspects this method.
        if (Engine.IsEditorHint())
            return;

        // Segment order here must match the MessagesView values used by ShowView and
        // OnViewPressed, since the tab index and the view are converted by a plain cast.
        _views.SetSegments([_gui!.String(DialogStrRef), _gui.String(FeedbackStrRef), CombatLabel]);

        // Shown in the footer while the log has focus.
        _views.Prompt = SwitchPrompt;

        _views.ViewPressed += OnViewPressed;
        _feedback.RowPressed += row => Press(_feedback, row);
        _dialog.RowPressed += row => Press(_dialog, row);
        _combat.RowPressed += row => Press(_combat, row);
    }

    public void Opened(PelbeniaMenu menu)
    {
        _menu = menu;
        _views.Glyphs = menu.Glyphs;
        menu.Shell.PlaceInHeader(_views);
        var pc = _world!.Leader;
        if (pc is not null) menu.ShowCharacter(pc, true);
        menu.Shell.Footer?.Party?.SetSwapPrompt(PelbeniaMenu.SwapPrompt, menu.Glyphs);

        _prompts.Clear();
        _prompts.Add(new Prompt(_gui!.String(CommonStrRefs.Close), PadButton.Start, "GUI", InputContexts.PCGUI));
        menu.Shell.Prompts?.SetPrompts(_prompts);

        // Fill must run before ShowView, so the lists already hold rows when the chosen one is
        // made visible.
        Fill();
        // The view is restored from the log, so the screen reopens on whichever tab was last
        // shown.
        ShowView(Log.View ?? default);
        _world.ShowTutorial(TutorialRow);
    }

    public void Refresh() { }
    public void Left() { }

    public bool HandleKey(InputEventKey key, Func<string, bool> isAction)
    {
        // The change-character action moves the leader to the next party member.
        if (!key.Echo && isAction("ChangeChar"))
        {
            _menu?.ChangeLeader(+1, false);
            return true;
        }
        switch (key.Keycode)
        {
            case Key.Up:
            case Key.Down:
                Step(key.Keycode == Key.Up ? -1 : +1);
                return true;
            case Key.Pageup:
            case Key.Pagedown:
                // Page Up / Page Down scroll by 80% of the visible list height, so one fifth of
                // the previous page stays on screen; a 500-pixel-tall list moves by 400 pixels.
                Shown.ScrollBy((key.Keycode == Key.Pagedown ? +1 : -1) * Shown.Size.Y * 0.8f);
                return true;
            case Key.Home:
            case Key.End:
                if (key.Keycode == Key.Home) Shown.ScrollToTop();
                else Shown.ScrollToEnd();
                return true;
            // Left / Right are unbound — consumed so they don't leak.
            case Key.Left:
            case Key.Right:
                return true;
            default:
                return false;
        }
    }

    public bool HandleNav(UiNavCommand command)
    {
        switch (command)
        {
            case UiNavCommand.Up:
            case UiNavCommand.Down:
                Step(command == UiNavCommand.Up ? -1 : +1);
                return true;
            case UiNavCommand.Left:
            case UiNavCommand.Right:
            // Accept is consumed with no effect, since rows have no action beyond focus.
            case UiNavCommand.Accept:
                return true;
            case UiNavCommand.Secondary:
                Switch();
                return true;
            case UiNavCommand.PrevMember:
            case UiNavCommand.NextMember:
                // Leader changes from the keyboard, pad and party bar all pass false, except the
                // party-bar click, which passes true.
                _menu?.ChangeLeader(_menu.MemberFor(command), false);
                return true;
            default:
                return false;
        }
    }

    public void Scroll(float referencePixels)
    {
        Shown.ScrollBy(referencePixels);
    }

    public void PartyPressed(int index)
    {
        _menu?.ChangeLeader(index, true);
    }

    public string Describe()
    {
        UiTextList list = Shown;
        MessagesView view = Log.View ?? default;
        int rows = list.Count;
        // FocusedIndex is -1 on an empty list after Fill, so the range check guards the log
        // lookup; a row index is assumed to match the same position in the log collection the list
        // was filled from.
        string focused = list.FocusedIndex >= 0 && list.FocusedIndex < rows
            ? view switch
            {
                MessagesView.Feedback => Log.NonCombatFeedback[list.FocusedIndex].Text,
                MessagesView.Combat => Log.Combat[list.FocusedIndex].Text,
                _ => Log.Dialog[list.FocusedIndex].RowText,
            } : "-";
        // The row text is cut to 60 characters, and newlines become spaces, so the summary stays
        // on one line.
        if (focused.Length > 60) focused = focused[..60];
        return $"messages: view={view.ToString().ToLowerInvariant()} rows={rows} selected={list.FocusedIndex} " +
               $"row=\"{focused.Replace("\n", " ")}\" " +
               $"feedback={Log.NonCombatFeedback.Count} dialog={Log.Dialog.Count} combat={Log.Combat.Count} " +
               $"scrollup={(list.CanScrollUp ? 1 : 0)} scrolldown={(list.CanScrollDown ? 1 : 0)} " +
               $"header=\"{_menu?.Shell.Header?.Title}\"";
    }

    // --- focus / hover ---------------------------------------------------------------------------

    /// <summary>Moves the focus −1/+1 (Up / Down). Clamps at the ends, no wrap; plays the Mouseover
    /// sound on a move.</summary>
    private void Step(int step)
    {
        UiTextList list = Shown;
        if (list.Count == 0)
            return;

        // No wrapping: Up on the first row or Down on the last clamps to the same index and
        // returns before any sound plays. From -1, Down lands on row 0.
        int target = Math.Clamp(list.FocusedIndex + step, 0, list.Count - 1);
        if (target == list.FocusedIndex)
            return;

        GuiControlNode.PlaySound(GuiSound.Mouseover);
        list.FocusedIndex = target;
    }

    /// <summary>A row click focuses that row and plays the Mouseover sound.
    /// A press on the already-focused row plays nothing and moves nothing.</summary>
    private void Press(UiTextList list, int row)
    {
        // Re-pressing the focused row is ignored, so no sound is repeated.
        if (row == list.FocusedIndex)
            return;
        GuiControlNode.PlaySound(GuiSound.Mouseover);
        list.FocusedIndex = row;
    }

    // --- views -----------------------------------------------------------------------------------

    /// <summary>A header view-segment click switches to that log view, playing the ready sound twice.
    /// Clicking the active tab, or an out-of-range segment, does nothing.</summary>
    private void OnViewPressed(int segment)
    {
        // The segment index is cast straight to MessagesView, so segments 0–2 must stay in the
        // same order as the enum values; anything outside 0–2 would give a view with no list
        // behind it.
        if (segment == (int)Log.View || segment < 0 || segment > 2)
            return;

        GuiControlNode.PlaySound(GuiSound.ButtonReady);
        GuiControlNode.PlaySound(GuiSound.ButtonReady);
        ShowView((MessagesView)segment);
    }

    /// <summary>Cycles the view 0 → 1 → 2 → 0; plays the ready sound once.</summary>
    private void Switch()
    {
        GuiControlNode.PlaySound(GuiSound.ButtonReady);
        // Switch always advances, even from an unrecognised view, which falls into the default arm
        // and goes to Feedback.
        MessagesView next = Log.View switch
        {
            MessagesView.Feedback => MessagesView.Combat,
            MessagesView.Combat => MessagesView.Dialog,
            _ => MessagesView.Feedback,
        };
        ShowView(next);
    }

    private void ShowView(MessagesView view)
    {
        // The view is written back to the message log, so the choice outlives this screen
        // instance.
        Log.View = view;
        _feedback.Visible = view == MessagesView.Feedback;
        _combat.Visible = view == MessagesView.Combat;
        _dialog.Visible = view == MessagesView.Dialog;
        _views.Current = (int)view;
        // The header title is blank — the mode sits in the View Switch tabs.
        if (_menu?.Shell.Header is { } header) header.Title = "";
    }

    // --- fill ------------------------------------------------------------------------------------

    private void Fill()
    {
        FillList(_feedback, Log.NonCombatFeedback);
        FillList(_combat, Log.Combat);

        // _rowData is a shared buffer reused for every list, so it is cleared before each fill.
        _rowData.Clear();
        foreach (DialogMessage message in Log.Dialog)
        {
            // Dialog is body text.
            _rowData.Add(new UiTextRowData(message.RowText, UiColorRole.BodyText));
        }
        _dialog.SetRows(_rowData);
        // Focus goes to the last, newest row; on an empty log this sets -1, which Step and
        // Describe treat as no selection.
        _dialog.FocusedIndex = _dialog.Count - 1;
        _dialog.ScrollToEnd();
    }

    private void FillList(UiTextList list, IReadOnlyList<FeedbackMessage> messages)
    {
        _rowData.Clear();
        foreach (FeedbackMessage message in messages)
        {
            // Feedback and combat lines are red.
            _rowData.Add(new UiTextRowData(message.Text, message.Red ? UiColorRole.Combat : UiColorRole.Accent));
        }
        list.SetRows(_rowData);
        // Same as the dialog list: newest row focused and scrolled into view, or -1 when the log
        // is empty.
        list.FocusedIndex = list.Count - 1;
        list.ScrollToEnd();
    }
}
