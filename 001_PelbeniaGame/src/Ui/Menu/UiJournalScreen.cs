/*
 * Runs the journal menu screen. It wraps a JournalScreenModel built from the world's journal and
 * draws the model's shown list into a text list, a description panel, two segment switches and the
 * footer prompts. Create must fill the world and GUI fields before the node enters the tree,
 * because _Ready reads them. Opened subscribes to journal changes and Left or _ExitTree
 * unsubscribes. Each input path (keys, nav commands, row presses, segment presses and prompt
 * presses) changes the model and then calls ShowAll to redraw everything from the model.
 */
using System;
using Pelbenia.Core.Formats.Gui;
using Pelbenia.Core.Game;
using Pelbenia.Core.Input;
using Pelbenia.Core.Localization;
using Pelbenia.Core.Ui;
using Pelbenia.Core.World;
using Pelbenia.Game.Gui;
using Pelbenia.Game.Ui.Components;
using Godot;

namespace Pelbenia.Game.Ui.Menu;

/// <summary>Journal screen. Two lists on one screen: active quests and the quests already completed, switched by the Views control. Sorting re-orders the shown list.</summary>
public partial class UiJournalScreen : Godot.Control, IUiMenuScreen
{
    public const string ScenePath = "res://Ui/Menu/JournalScreen.tscn";
    /// <summary>
    /// Swap and sort prompts carry no label text; they are handed to the Views and Sort switches at
    /// _Ready, not to the footer list.
    /// </summary>
    private static readonly Prompt SwapPrompt = new("", PadButton.Select, null, InputContexts.PCGUI);
    private static readonly Prompt SortPrompt = new("", PadButton.West, null, InputContexts.PCGUI);
    /// <summary>Mark all read adds the keyboard Space and controller Right stick press beside the common prompts.</summary>
    private static Prompt MarkAllReadPrompt => new(Strings.T("menu.journal.mark_all_read"), PadButton.RightStick, null, InputContexts.PCGUI, Key: "SPACE");

    private GameWorld _world = null!;
    private GuiResources _gui = null!;
    private JournalScreenModel _model = null!;
    private PelbeniaMenu? _menu;

    private UiViewSwitch _views = null!;
    private UiViewSwitch _sort = null!;
    private UiTextList _list = null!;
    private UiDescriptionPanel _description = null!;
    /// <summary>
    /// Reused row buffer, cleared and refilled on every ShowAll before being passed to the list.
    /// </summary>
    private readonly System.Collections.Generic.List<UiTextRowData> _rowData = new();
    private Action? _journalChanged;
    private readonly System.Collections.Generic.List<Prompt> _prompts = new(3);
    /// <summary>
    /// Footer position of the Mark All Read prompt: 1 when it is shown, -1 when it is not. Opened
    /// stores -2, which neither computed value equals, so the next UpdatePrompts always rebuilds.
    /// </summary>
    private int _markIndex = -1;
    /// <summary>
    /// Quest items label, resolved once and then reused for the life of the screen.
    /// </summary>
    private string? _questItemsLabel;
    /// <summary>
    /// True exactly while _journalChanged is attached to the journal's Changed event, so attach and
    /// detach happen once each.
    /// </summary>
    private bool _shown;
    /// <summary>
    /// Set around model calls the screen makes itself, so a journal change raised during them is
    /// ignored and does not trigger a second refill.
    /// </summary>
    private bool _changing;

    public Godot.Control Control => this;

    internal static UiJournalScreen Create(GameWorld world, GuiResources gui)
    {
        // The scene's root node must be a UiJournalScreen, or Instantiate fails.
        var screen = Godot.GD.Load<Godot.PackedScene>(ScenePath).Instantiate<UiJournalScreen>();
        screen._world = world;
        screen._gui = gui;
        screen._model = new JournalScreenModel(world.Journal);
        return screen;
    }

    public override void _Ready()
    {
        _views = GetNode<UiViewSwitch>("Views");
        _sort = GetNode<UiViewSwitch>("Sort");
        _list = GetNode<UiTextList>("List");
        _description = GetNode<UiDescriptionPanel>("Description");
        // In the editor only the node lookups run; _gui is unset there, so every string lookup
        // below must stay after this return.
        if (Godot.Engine.IsEditorHint()) return;
        // Segment 0 is the active list and segment 1 the completed list; OnViewPressed and ShowAll
        // rely on that order.
        _views.SetSegments([_gui.String(JournalScreenModel.ActiveQuestsStrRef), _gui.String(JournalScreenModel.CompletedQuestsStrRef)]);
        _views.Prompt = SwapPrompt;
        _views.ViewPressed += OnViewPressed;
        string[] names = new string[JournalScreenModel.SortNameStrRefs.Length];
        // Sort names are placed by index, so segment i names sort mode i, matching the int cast of
        // Shown.Mode used in ShowAll and OnSortPressed.
        for (int i = 0; i < names.Length; i++) names[i] = _gui.String(JournalScreenModel.SortNameStrRefs[i]);
        _sort.SetSegments(names);
        _sort.Caption = _gui.String(JournalScreenModel.SortStrRef);
        _sort.Prompt = SortPrompt;
        _sort.ViewPressed += OnSortPressed;
        _list.HoverLight = false;
        _list.RowPressed += OnRowPressed;
    }

    public override void _ExitTree() => Unsubscribe();

    public void Opened(PelbeniaMenu menu)
    {
        _menu = menu;
        _description.Glyphs = menu.Glyphs;
        _views.Glyphs = menu.Glyphs;
        _sort.Glyphs = menu.Glyphs;
        menu.Shell.PlaceInHeader(_views);
        menu.Shell.PlaceInHeader(_sort);
        if (!_shown)
        {
            // The delegate is created only once and kept, so the -= in Unsubscribe removes the
            // same instance that was added.
            _journalChanged ??= OnJournalChanged;
            _world.Journal.Changed += _journalChanged;
            _shown = true;
        }
        _changing = true;
        _model.Open();
        _changing = false;

        Pelbenia.Core.World.CreatureObject? leader = _world.Leader;
        // With no leader, no character is shown.
        if (leader is not null) menu.ShowCharacter(leader, true);
        menu.Shell.Footer?.Party?.SetSwapPrompt(PelbeniaMenu.SwapPrompt, menu.Glyphs);
        _markIndex = -2;
        ShowAll(true);
    }

    /// <summary>
    /// Example: with an unread entry the footer is [quest items, mark all read, close] and
    /// _markIndex is 1; with none it is [quest items, close] and -1. When _menu is null, _markIndex
    /// keeps its old value.
    /// </summary>
    private void UpdatePrompts()
    {
        // Mark All Read is offered only while an unread entry exists; the remaining prompts keep a fixed order.
        int mark = _model.AnyUnread ? 1 : -1;
        if (_menu is null || mark == _markIndex) return;
        _markIndex = mark;
        _prompts.Clear();
        _prompts.Add(new Prompt(QuestItemsLabel(), PadButton.South, null, InputContexts.PCGUI, Key: "RETURN"));
        if (_markIndex >= 0) _prompts.Add(MarkAllReadPrompt);
        _prompts.Add(new Prompt(_gui.String(CommonStrRefs.Close), PadButton.Start, "GUI", InputContexts.PCGUI));
        _menu.Shell.Prompts?.SetPrompts(_prompts);
    }

    /// <summary>
    /// Refresh keeps the scroll position, while view, sort and journal changes scroll back to the
    /// top.
    /// </summary>
    public void Refresh() => ShowAll(false);

    /// <summary>
    /// Closes the model before dropping the journal subscription.
    /// </summary>
    public void Left()
    {
        _model.Close();
        Unsubscribe();
    }

    private void Unsubscribe()
    {
        if (!_shown) return;
        if (_journalChanged != null) _world.Journal.Changed -= _journalChanged;
        _shown = false;
    }

    public bool HandleKey(Godot.InputEventKey key, Func<string, bool> isAction)
    {
        // The ChangeChar action is checked before the key switch, so it wins over any key it is
        // bound to; held-key repeats are ignored.
        if (!key.Echo && isAction("ChangeChar"))
        {
            _menu?.ChangeLeader(1, false);
            return true;
        }
        switch (key.Keycode)
        {
            case Godot.Key.Space:
                // Returning false on a repeat, or when no mark prompt is shown, leaves the key
                // unhandled.
                if (key.Echo || _markIndex < 0) return false;
                MarkAllRead();
                return true;
            case Godot.Key.Up:
            case Godot.Key.Down:
                // Arrow keys repeat while held, unlike Space and Enter.
                Step(key.Keycode == Godot.Key.Up ? -1 : 1);
                return true;
            case Godot.Key.Left:
            case Godot.Key.Right:
                TurnPage(key.Keycode == Godot.Key.Left ? -1 : 1);
                return true;
            case Godot.Key.Enter:
            case Godot.Key.KpEnter:
                if (key.Echo) return false;
                OpenQuestItems();
                return true;
            default: return false;
        }
    }

    public bool HandleNav(UiNavCommand command)
    {
        switch (command)
        {
            case UiNavCommand.Up:
            case UiNavCommand.Down:
                Step(command == UiNavCommand.Up ? -1 : 1);
                return true;
            case UiNavCommand.Left:
            case UiNavCommand.Right:
                TurnPage(command == UiNavCommand.Left ? -1 : 1);
                return true;
            case UiNavCommand.Accept:
                OpenQuestItems();
                return true;
            // Tertiary and View both swap between the active and completed lists.
            case UiNavCommand.Tertiary: Swap(); return true;
            case UiNavCommand.RightStickPress:
                // The right stick press marks all read only while that prompt is offered. It is
                // consumed either way.
                if (_markIndex >= 0) MarkAllRead();
                return true;
            case UiNavCommand.PrevMember:
            case UiNavCommand.NextMember:
                _menu?.ChangeLeader(_menu.MemberFor(command), false);
                return true;
            case UiNavCommand.Secondary:
                GuiControlNode.PlaySound(1);
                Sort();
                return true;
            case UiNavCommand.View: Swap(); return true;
            default: return false;
        }
    }

    public void Scroll(float referencePixels) => _description.ScrollBy(referencePixels);

    public void PartyPressed(int index) => _menu?.ChangeLeader(index, true);

    /// <summary>
    /// Builds a one-line state summary: view, sort mode, counts, selected row, read rows, header
    /// title and prompt labels.
    /// </summary>
    public string Describe()
    {
        JournalList shown = _model.Shown;
        int unread = 0;
        for (int i = 0; i < shown.Count; i++) if (shown[i].Unread) unread++;
        // Selected may be -1 or past the end, so both the name and the unread flag fall back when
        // it is out of range.
        string row = _model.Selected >= 0 && _model.Selected < shown.Count ? shown[_model.Selected].Name : "-";
        bool rowUnread = _model.Selected >= 0 && _model.Selected < shown.Count && shown[_model.Selected].Unread;
        return $"journal: view={(_model.ShowingCompleted ? "completed" : "active")} sort={shown.Mode} rows={shown.Count} selected={_model.Selected} " +
            $"row=\"{row}\" rowunread={(rowUnread ? 1 : 0)} unread={unread} read={_model.ReadRows.Count} header=\"{_menu?.Shell.Header?.Title}\" " +
            $"prompts=\"{string.Join(", ", System.Linq.Enumerable.Select(_prompts, p => p.Label))}\"";
    }

    private string QuestItemsLabel()
    {
        // The journal layout's button text is used when it resolves to a non-empty string;
        // otherwise the label is the name of the quest inventory filter.
        return _questItemsLabel ??=
            _gui.Layout("journal")?.Find("BTN_QUESTITEMS")?.Text is { } text && _gui.Text(text) is { Length: > 0 } resolved
            ? resolved
            : _gui.String(InventoryRules.FilterNameStrRef(InventoryFilter.Quest));
    }

    /// <summary>
    /// Index 0 is quest items. The close prompt is at index 1 or 2 and never matches, because when
    /// the mark prompt exists it holds 1 and pushes close to 2.
    /// </summary>
    public bool PromptActs(int index) => index == 0 || (index == _markIndex && _markIndex >= 0);

    /// <summary>
    /// Any acting index other than the mark prompt's opens quest items.
    /// </summary>
    public void PromptPressed(int index)
    {
        if (index == _markIndex && _markIndex >= 0)
        {
            MarkAllRead();
            return;
        }
        GuiControlNode.PlaySound(0);
        OpenQuestItems();
    }

    private void MarkAllRead()
    {
        GuiControlNode.PlaySound(0);
        _model.MarkAllRead();
        ShowAll(false);
    }

    private void OpenQuestItems()
    {
        if (_menu == null) return;
        GuiControlNode.PlaySound(0);
        // Opens the inventory with the Quest filter remembered.
        _world.Campaign.InventoryFilter = InventoryRules.Remembered(TslInventoryFilter.Quests);
        // Switching to the inventory tab happens after the filter is stored, so the inventory
        // opens already filtered.
        _menu.Owner.Open(MenuTabId.Inventory);
    }

    private void Step(int step)
    {
        int count = _model.Shown.Count;
        // An empty list returns early, so Cycle is never called with a count of zero.
        if (count == 0) return;
        int next = PaneNavigation.Cycle(_model.Selected, step, count);
        if (next != _model.Selected) Select(next);
    }

    private void TurnPage(int direction)
    {
        // The list works out the row a page away; selection changes only when that row differs.
        int target = _list.TurnPage(_model.Selected, direction);
        if (target != _model.Selected) Select(target);
    }

    private void OnRowPressed(int row) { if (row != _model.Selected) Select(row); }

    private void Select(int row)
    {
        // Out-of-range rows, including any the list reports after the rows shrank, are dropped
        // without sound.
        if (row < 0 || row >= _model.Shown.Count) return;
        GuiControlNode.PlaySound(1);
        _model.Select(row);
        ShowAll(false);
    }

    private void OnViewPressed(int segment)
    {
        if ((segment == 1) == _model.ShowingCompleted) return; // the other half is already shown
        GuiControlNode.PlaySound(0);
        Swap();
    }

    private void OnSortPressed(int segment)
    {
        // Only segments 0 to 3 are accepted, and clicking the current mode does nothing.
        if (segment < 0 || segment >= 4 || (int)_model.Shown.Mode == segment) return;
        // The cycle only moves one step, so reaching the clicked segment from the current one is at most three advances.
        GuiControlNode.PlaySound(0);
        GuiControlNode.PlaySound(1);
        _changing = true;
        // The loop ends as soon as the mode matches or after four Sort calls, so a mode the model
        // never reaches cannot loop forever.
        for (int i = 0; i < 4 && (int)_model.Shown.Mode != segment; i++) _model.Sort();
        _changing = false;
        ShowAll(true);
    }

    private void Swap()
    {
        GuiControlNode.PlaySound(0);
        _changing = true;
        _model.Swap();
        _changing = false;
        ShowAll(true);
    }

    private void Sort()
    {
        _changing = true;
        _model.Sort();
        _changing = false;
        ShowAll(true);
    }

    /// <summary>
    /// Outside changes while the screen is shown rebuild the model from the journal and redraw from
    /// the top.
    /// </summary>
    private void OnJournalChanged()
    {
        if (_changing || !_shown) return;
        _model.Fill();
        ShowAll(true);
    }

    private void ShowAll(bool scrollTop)
    {
        _model.ClearReadNow();
        JournalList shown = _model.Shown;
        _rowData.Clear();
        for (int i = 0; i < shown.Count; i++)
            _rowData.Add(new UiTextRowData(_world.DisplayText(shown[i].Name), shown[i].Unread ? UiColorRole.NewText : UiColorRole.BodyText, ""));
        _list.SetRows(_rowData);
        if (scrollTop) _list.ScrollToTop();
        // Focus is set after SetRows so the index refers to the rows just built.
        _list.FocusedIndex = _model.Selected;
        _views.Current = _model.ShowingCompleted ? 1 : 0;
        _sort.Current = (int)shown.Mode;

        // The shared header's title is cleared while this screen is drawn.
        if (_menu?.Shell.Header is { } header)
            header.Title = "";
        ShowDescription();
        // Prompts are updated last, so Mark All Read follows AnyUnread after whatever model change
        // caused this redraw.
        UpdatePrompts();
    }

    private void ShowDescription()
    {
        JournalList shown = _model.Shown;
        // With no valid selection, as on an empty list, both panel fields are blanked.
        if (_model.Selected < 0 || _model.Selected >= shown.Count)
        {
            _description.Title = "";
            _description.Text = "";
            return;
        }
        JournalEntry entry = shown[_model.Selected];
        _description.Title = _world.DisplayText(entry.Name);
        _description.Text = _world.DisplayText(JournalScreenModel.Description(_world.Data, entry));
    }
}
