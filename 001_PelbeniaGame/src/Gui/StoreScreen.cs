/*
 * Runs a merchant's store by driving a StoreSession through one of two front ends: a UiStoreScreen
 * view built once per run on the canvas layer, or the .gui window with separate shop and inventory
 * list boxes. Initialize must run first. Open pauses the world, creates the session and picks a
 * front end for that session. It hooks the session's RowsChanged to ShowMode, so each change the
 * session reports redraws the rows and the item pane. Keyboard keys, pad navigation, list clicks,
 * prompt presses and Automate's text commands all lead into Select, Request, Switch, a filter
 * change or Close, and most of them do nothing while the confirm dialog is open. Close clears the
 * session before it unpauses the world and raises Closed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Pelbenia.Core.Game;
using Pelbenia.Core.Input;
using Pelbenia.Core.Ui;
using Pelbenia.Core.World;
using Pelbenia.Game.Gui.Prompts;
using Pelbenia.Game.Ui;
using Pelbenia.Game.Ui.Components;
using Pelbenia.Game.Ui.Menu;
using Godot;

namespace Pelbenia.Game.Gui;

/// <summary><c>StoreScreen.cs</c>, the store window: buying from a merchant's list or selling from
/// the inventory, with the credits, the price and the stock of the selected item. The rules sit in
/// <see cref="StoreSession"/>. The Pelbenia game (which carries no <c>.gui</c>), and any game that uses
/// the design's store, shows <see cref="UiStoreScreen"/>; otherwise the <c>.gui</c> window with its
/// two lists is shown.</summary>
public partial class StoreScreen : Node, IModalPrompt, IModalPadPrompt
{
    /// <summary>
    /// Index of the accept prompt in _hints. ShowPelbeniaItem adds accept first, so it is 0, and
    /// HintPressed treats any other index as the close prompt.
    /// </summary>
    const int AcceptHint = 0;
    /// <summary>
    /// Turns pad events (PromptPad) and per-frame ticks (_Process) into navigation commands. It is
    /// reset on each open and close, so a direction held in one session does not carry into the
    /// next.
    /// </summary>
    readonly UiNav _nav = new();

    CanvasLayer? _layer;
    UiRoot? _pelbeniaRoot;
    UiStoreScreen? _pelbeniaView;
    PromptGlyphs? _glyphs;
    bool _pelbeniaShown;             // this session's store is the Pelbenia view
    UiTheme? _themeUnder;          // the theme that was current when the store opened
    /// <summary>
    /// Reused buffer that ShowPelbeniaRows clears and refills on every redraw of the view's list.
    /// </summary>
    readonly List<UiItemRowData> _rowData = new();
    /// <summary>
    /// Prompt buffer for the view's footer, rebuilt on each item refresh: accept at index 0, close
    /// at index 1.
    /// </summary>
    readonly List<Prompt> _hints = new(3);
    /// <summary>
    /// English defaults for the view's labels, overwritten once in EnsurePelbenia. _onHandLabel is
    /// set only for TSL and stays null otherwise.
    /// </summary>
    string _creditsLabel = "Credits", _amountLabel = "Amount", _closeLabel = "Close", _equippedText = "Equipped", _onHandLabel;
    /// <summary>
    /// Fixed pixel height of each row in the .gui list boxes.
    /// </summary>
    const int RowHeight = 56;

    /// <summary>
    /// Sound ids passed to GuiControlNode.PlaySound: opening, closing, and completing a buy
    /// (inventory add) or a sale (inventory drop).
    /// </summary>
    const int GuiOpen = 4, GuiClose = 5, GuiInvAdd = 9, GuiInvDrop = 11;

    private GameWorld? _world;
    private GuiResources? _gui;
    /// <summary>
    /// Shared yes/no dialog. While it is open, most handlers return early. When it is null,
    /// ShowMessage answers yes at once.
    /// </summary>
    private ConfirmDialog? _confirm;
    // This session's store is the Pelbenia view, which builds itself at the first store in the run.
    public bool PelbeniaShown => _pelbeniaShown && _session != null;

    /// <summary>
    /// Built once and kept for the rest of the run. The labels are fixed here: the Pelbenia game
    /// takes them from string references, and other games from the .gui's texts, falling back to
    /// the English defaults.
    /// </summary>
    UiStoreScreen? EnsurePelbenia()
    {
        // Later calls return the cached view, so the wiring below runs once per build.
        if (_pelbeniaView != null) return _pelbeniaView;
        // Without a canvas layer nothing can be built, and Open then falls back to the .gui
        // window.
        if (_layer == null) return null;
        // Relies on Initialize having set _gui, _world and _layer.
        _glyphs = new PromptGlyphs(_gui!.Data, InputMode.Instance);
        _pelbeniaRoot = new UiRoot { Name = Name + "Pelbenia", Visible = false };
        _layer.AddChild(_pelbeniaRoot);
        var view = UiStoreScreen.Create();
        view.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        _pelbeniaRoot.AddChild(view);
        _pelbeniaRoot.FitTo(20, view.GetNode<Control>("Window"));
        view.Glyphs = _glyphs;
        // A single press only selects the row. A double click also asks to buy or sell it, through
        // Request with fromButton false.
        view.List.RowPressed += PelbeniaRowPressed;
        view.List.RowDoubleClicked += (index) => Request(index, fromButton: false);
        view.Modes.ViewPressed += ModePressed;
        // Prompts for the buy/sell segments: the triggers on a pad, and Tab for the first one on a
        // keyboard.
        view.Modes.SetPrompts(new Prompt("", PadButton.LeftTrigger, Context: InputContexts.PCGUI, Key: "TAB"),
            new Prompt("", PadButton.RightTrigger, Context: InputContexts.PCGUI));
        view.Prompts.PromptPressed += HintPressed;
        view.Prompts.PromptHovered += (_) => GuiControlNode.PlaySound(1);
        // Reads a .gui label's text by tag and uses the fallback when the tag or its text is
        // missing or empty. It is only called on the non-TSL branches, where _view exists.
        string Text(string tag, string fallback) { var s = _view?.Find(tag)?.Text; return string.IsNullOrEmpty(s) ? fallback : s; }
        // TSL takes every label from string references. Other games read the .gui labels, except
        // for the Equipped text, which always comes from a string reference.
        var tsl = _world!.Data.Install.Game == GameKind.TSL;
        _creditsLabel = tsl ? _gui!.String(StoreRules.CreditsStrRef) : Text("LBL_CREDITS", _creditsLabel);
        _amountLabel = tsl ? _gui!.String(StoreRules.InStockStrRef) : Text("LBL_STOCK", _amountLabel);
        _closeLabel = tsl ? _gui!.String(CommonStrRefs.Close) : Text("BTN_Cancel", _closeLabel);
        _onHandLabel = tsl ? _gui!.String(StoreRules.InInventoryStrRef) : null;
        _equippedText = _gui!.String(CommonStrRefs.Equipped);
        // One filter segment per entry of StoreRules.FilterStrRefs, each resolved through
        // PelbeniaStrings.Get with the GUI string table as its lookup.
        var filters = new string[StoreRules.FilterStrRefs.Length];
        for (var i = 0; i < filters.Length; i++)
            filters[i] = PelbeniaStrings.Get(_world.Data.Install.Game, StoreRules.FilterStrRefs[i], (s) => _gui!.String((int)s));
        view.Filter.SetSegments(filters);
        // Only TSL shows a caption above the filter.
        view.Filter.Caption = tsl ? _gui!.String(StoreRules.FilterCaptionStrRef) : "";
        view.Filter.SetPrompts(new Prompt("", PadButton.LeftBumper, Context: InputContexts.PCGUI, Key: "Q"),
            new Prompt("", PadButton.RightBumper, Context: InputContexts.PCGUI, Key: "E"));
        view.Filter.ViewPressed += FilterPressed;
        // Caches the view, so the next call returns at the first check.
        return _pelbeniaView = view;
    }

    void OpenPelbenia()
    {
        // Does nothing unless EnsurePelbenia has built the view and a session exists.
        if (_pelbeniaRoot == null || _pelbeniaView is not { } view || _session is not { } session) return;
        // Saves the current theme so ClosePelbenia or FreePelbenia can put it back, then applies
        // the store.json variant of it for as long as the store is up.
        _themeUnder = UiStyle.Theme;
        UiStyle.Use(UiThemes.Variant(_themeUnder, "store.json"));
        // Segment 0 is Buy and segment 1 is Sell. ShowPelbeniaMode and ModePressed use the same
        // mapping.
        view.Modes.SetSegments(new[] { _gui!.String(StoreRules.BuyStrRef), _gui!.String(StoreRules.SellStrRef) });
        // The Sell segment is hidden when the session cannot switch lists.
        view.Modes.SetHidden(1, !session.CanSwitch);
        view.Description.ScrollBy(-1e6f);               // each item's description shows its first line
        _nav.Reset();
        _pelbeniaRoot.Visible = true;
        // Moving the root to the last child makes it draw above its siblings on the layer.
        _pelbeniaRoot.GetParent()?.MoveChild(_pelbeniaRoot, -1);
        // Registers this as an open modal prompt. ClosePelbenia and FreePelbenia both call Closed
        // to balance it.
        ModalPrompts.Opened(this);
    }

    void ClosePelbenia()
    {
        // The guard makes a second close a no-op and leaves a .gui session alone, because
        // _pelbeniaShown is false there.
        if (!_pelbeniaShown) return;
        _pelbeniaShown = false;
        if (_pelbeniaRoot != null) _pelbeniaRoot.Visible = false;
        _nav.Reset();
        ModalPrompts.Closed(this);
        RestoreTheme();
    }

    void RestoreTheme()
    {
        // The saved theme is read and then cleared, so a second call leaves the current theme as
        // it is.
        var under = _themeUnder;
        if (under != null) UiStyle.Use(under);
        _themeUnder = null;
    }

    void FreePelbenia()
    {
        // Called from _ExitTree. It unregisters the modal prompt and restores the theme whether or
        // not the view is shown, and nulling the fields lets EnsurePelbenia build a new view
        // later.
        ModalPrompts.Closed(this);
        RestoreTheme();
        // IsInstanceValid skips a root that the tree has already freed.
        if (_pelbeniaRoot != null && GodotObject.IsInstanceValid(_pelbeniaRoot)) _pelbeniaRoot.QueueFree();
        _pelbeniaRoot = null;
        _pelbeniaView = null;
        _glyphs?.Dispose();
        _glyphs = null;
    }

    /// <summary>The design's buy/pawn pane: the mode, the filter, the rows with the equipped ones
    /// marked, and the selected item's stats and description.</summary>
    void ShowPelbeniaMode(StoreSession session)
    {
        if (_pelbeniaView is not { } view) return;
        view.Modes.Current = session.Mode == StoreMode.Buy ? 0 : 1;
        // The filter segment index is the StoreFilter value itself; FilterPressed casts it back.
        view.Filter.Current = (int)session.Filter;
        ShowPelbeniaRows(session);
        ShowPelbeniaItem(session);
    }

    void ShowPelbeniaRows(StoreSession session)
    {
        if (_pelbeniaView is not { } view) return;
        _rowData.Clear();
        for (var i = 0; i < session.Rows.Count; i++)
        {
            var row = session.Rows[i];
            // An item without a name shows the None string.
            var name = row.Name.Length > 0 ? _world!.DisplayText(row.Name) : _gui!.String(CommonStrRefs.None);
            // Equipped rows get a suffix after their trailing spaces are trimmed, for example
            // "Blaster " becomes "Blaster (Equipped)".
            if (session.EquippedSlot(i) >= 0) name = name.TrimEnd() + " (" + _equippedText + ")";
            // Falls back to the "inone" icon. A row is marked CantUse only in buy mode when the
            // customer cannot afford it. Infinite stock shows a count of 1, otherwise the stack
            // size is shown.
            _rowData.Add(new UiItemRowData(_gui!.ItemIcon(ItemRules.Icon(_world!, row) ?? "inone"),
                name, "", Unaffordable(session, row) ? UiItemRowState.CantUse : UiItemRowState.Rest, row.Infinite ? 1 : row.StackSize));
        }
        view.List.SetRows(_rowData);
        // Keeps the list's focus on the session's selection after the rows are replaced.
        view.List.FocusedIndex = session.Selected;
    }

    /// <summary>
    /// Selling never greys out a row; only buy mode checks CanAfford.
    /// </summary>
    static bool Unaffordable(StoreSession session, ItemObject item) => session.Mode == StoreMode.Buy && !session.CanAfford(item, true);

    void ShowPelbeniaItem(StoreSession session)
    {
        if (_pelbeniaView is not { } view) return;
        var item = session.SelectedItem;
        // Price and stock are blank when nothing is selected. The last argument marks the stats as
        // unaffordable.
        view.SetStats(_creditsLabel,
            session.Credits.ToString(CultureInfo.InvariantCulture),
            _gui!.String(session.CostLabelStrRef),
            item == null ? "" : session.Price(item).ToString(CultureInfo.InvariantCulture),
            _amountLabel,
            item == null ? "" : session.Stock(item, _gui!.String),
            item != null && Unaffordable(session, item));
        // For games other than TSL the label is null. A null inventory text becomes an empty
        // string.
        view.SetOnHand(_onHandLabel, session.InInventory(session.Selected, _gui!.String) ?? "");
        view.Description.Title = item == null ? "" : _world!.DisplayText(item.Name);
        view.Description.Text = item == null ? "" : ItemDescription.Shown(_world!, item);
        _hints.Clear();
        var accept = _gui!.String(session.AcceptStrRef);
        // The accept text comes from the session, so it follows buy or sell mode. It is disabled
        // when no item is selected.
        _hints.Add(new Prompt(accept, PadButton.South, Context: InputContexts.PCGUI, Key: "RETURN") { Disabled = item == null });
        _hints.Add(new Prompt(_closeLabel, PadButton.East, Context: InputContexts.PCGUI, Key: "ESC"));
        view.SetPrompts(_hints);
    }

    void PelbeniaRowPressed(int index)
    {
        // Sound and redraw happen only when Select reports that the selection was taken.
        if (_confirm?.IsOpen != true && _session is { } session && session.Select(index)) { GuiControlNode.PlaySound(1); Selected(); }
    }

    void ModePressed(int segment)
    {
        // Pressing the segment of the current mode does nothing. Otherwise Switch toggles the
        // list. PrevTab and NextTab pass fixed segments, so pressing the tab that is already
        // current stays silent.
        if (_confirm?.IsOpen != true && _session is { } session && segment != (session.Mode == StoreMode.Buy ? 0 : 1)) { GuiControlNode.PlaySound(0); Switch(); }
    }

    void FilterPressed(int segment)
    {
        if (_confirm?.IsOpen != true && _session is { } session && segment != (int)session.Filter)
        {
            GuiControlNode.PlaySound(0);
            // The sound is played here, so ChangeFilter is called without one.
            ChangeFilter(() => session.SetFilter((StoreFilter)segment));
        }
    }

    /// <summary>Steps the filter, the list refilling with it.</summary>
    void StepFilter(int step) { if (_confirm?.IsOpen != true && _session is { } session) ChangeFilter(() => session.StepFilter(step, false), 1); }

    void StepRow(int step)
    {
        // Moves to the index that PaneNavigation.Cycle gives from the current selection, step and
        // row count.
        if (_session is { } session) SelectRow(PaneNavigation.Cycle(session.Selected, step, session.Rows.Count));
    }

    void TurnPage(int direction)
    {
        // The view's list works out the row one page away from the selection.
        if (_session is { } session && _pelbeniaView is { } view) SelectRow(view.List.TurnPage(session.Selected, direction));
    }

    void SelectRow(int row)
    {
        // A null session and a refused Select both end here with no sound.
        if (_session?.Select(row) != true) return;
        GuiControlNode.PlaySound(1);
        Selected();
    }

    void ChangeFilter(Func<bool> change, int sound = -1)
    {
        // The change runs only with a session. When it returns false nothing changed, so there is
        // no sound and no log. This method redraws nothing itself.
        if (_session is not { } session || !change()) return;
        if (sound >= 0) GuiControlNode.PlaySound(sound);
        ConsoleLog.Print($"store: filter {session.Filter}, {session.Rows.Count} rows");
    }

    void HintPressed(int index)
    {
        if (_confirm?.IsOpen == true || _session is not { } session) return;
        // Any index other than AcceptHint closes the store. Automate's "cancel" passes
        // int.MaxValue to reach this branch.
        if (index == AcceptHint) { GuiControlNode.PlaySound(0); Request(session.Selected, fromButton: true); }
        else Close();    // the cancel prompt
    }
    bool IModalPrompt.PromptOpen => PelbeniaShown;
    /// <summary>
    /// fromButton is false, so Request plays the accept sound in buy mode.
    /// </summary>
    void IModalPrompt.PromptAccept() { if (_session is { } s) Request(s.Selected, fromButton: false); }
    void IModalPrompt.PromptCancel() => Close();
    /// <summary>
    /// While the Pelbenia view is up, every pad event is consumed, even ones that map to no command,
    /// so none reach the game.
    /// </summary>
    bool IModalPadPrompt.PromptPad(InputEvent e) { if (!PelbeniaShown) return false; var command = _nav.Feed(e); if (command != UiNavCommand.None) Nav(command); return true; }

    public override void _Process(double delta)
    {
        if (!PelbeniaShown) return;
        // Tick gives commands from held input over time. Scroll is scaled by delta times 900 so
        // speed does not depend on frame rate; for example, Scroll 1 at 60 fps moves the
        // description by 15 per frame.
        var command = _nav.Tick(delta);
        if (command != UiNavCommand.None) Nav(command);
        if (_nav.Scroll != 0) _pelbeniaView?.Description.ScrollBy(_nav.Scroll * (float)delta * 900f);
    }

    /// <summary>One cue of the node's navigation (<see cref="UiNav"/>): up/down move the row cursor,
    /// left/right turn a page, accept asks for the row, the member cues step the filter, secondary or
    /// the tabs switch the list, back closes.</summary>
    void Nav(UiNavCommand command)
    {
        if (_session is not { } session || _confirm?.IsOpen == true) return;
        switch (command)
        {
            case UiNavCommand.Up: StepRow(-1); break;
            case UiNavCommand.Down: StepRow(1); break;
            case UiNavCommand.Left: TurnPage(-1); break;
            case UiNavCommand.Right: TurnPage(1); break;
            case UiNavCommand.Accept:
                // Selling outside TSL plays its sound here, because Request plays one only for
                // buys, so Accept clicks in both modes.
                if (session.Mode == StoreMode.Sell && session.Selected >= 0 && !session.Tsl)
                    GuiControlNode.PlaySound(0);
                Request(session.Selected, fromButton: false);
                break;
            case UiNavCommand.PrevMember: StepFilter(-1); break;
            case UiNavCommand.NextMember: StepFilter(1); break;
            // Switches only when the session allows both lists.
            case UiNavCommand.Secondary: if (session.CanSwitch) { GuiControlNode.PlaySound(0); Switch(); } break;
            case UiNavCommand.PrevTab: ModePressed(0); break;
            case UiNavCommand.NextTab: ModePressed(1); break;
            case UiNavCommand.Back: Close(); break;
        }
    }

    /// <summary>
    /// Counts the rows that sit in an equipped slot. It is used only by DescribePelbenia.
    /// </summary>
    static int EquippedRows(StoreSession session)
    {
        var count = 0;
        for (var i = 0; i < session.Rows.Count; i++) if (session.EquippedSlot(i) >= 0) count++;
        return count;
    }

    /// <summary>The design's buy/pawn pane as one line: the mode, the rows, the selection, the stat
    /// cells, the prompts and the input they draw for, the theme, the filter and the description's
    /// scroll.</summary>
    internal string DescribePelbenia()
    {
        // Builds a one-line state report for the console.
        if (_session is not { } session) return "store: shown=0";
        if (!PelbeniaShown || _pelbeniaView is not { } view) return "store: shown=0 (the original's store screen is up)";
        // Newlines are flattened and the text is cut to its first 40 characters.
        var text = view.Description.Text.Replace('\n', ' ');
        if (text.Length > 40) text = text[..40];
        var theme = UiStyle.Theme;
        var (first, last, total) = view.Description.DrawnLines;
        var (topFade, bottomFade) = view.Description.Fades;
        return $"store: shown=1 mode={session.Mode} canswitch={(session.CanSwitch ? 1 : 0)} " +
            $"view={view.Modes.Current} rows={session.Rows.Count} selected={session.Selected} " +
            $"listfocus={view.List.FocusedIndex} " +
            $"row=\"{session.SelectedItem?.Name ?? "-"}\" {view.StatsText} input={_glyphs?.Mode} prompts=\"{view.PromptsText}\" " +
            $"theme=accent:{theme.Accent},panel:{theme.PanelFill} " +
            $"filter={session.Filter} equippedrows={EquippedRows(session)} description=\"{text}\" " +
            $"desclines={first}-{last}/{total} descdown={(view.Description.CanScrollDown ? 1 : 0)} " +
            $"descend={((total == 0 || last == total - 1) ? 1 : 0)} " +
            $"descfadetop={(topFade ? 1 : 0)} descfadebottom={(bottomFade ? 1 : 0)}";
    }
    public BarkBubble? Bark { get; set; }
    /// <summary>
    /// True for the whole session, in either front end.
    /// </summary>
    public bool IsOpen => _session != null;
    public StoreSession? Session => _session;
    public event Action? Closed;

    private GuiView? _view;
    private Control? _root;
    private GuiListBox? _shop, _inventory;
    private StoreSession? _session;
    /// <summary>
    /// True when the world was not already paused as the store opened. Close reads it.
    /// </summary>
    private bool _tookPause;
    private bool _pelbeniaOnly;          // the Pelbenia game, which carries no .gui
    /// <summary>
    /// The inventory list in sell mode; the shop list otherwise, including when there is no
    /// session.
    /// </summary>
    GuiListBox? List => _session?.Mode == StoreMode.Sell ? _inventory : _shop;
    /// <summary>Asked as a store opens; true refuses it.</summary>
    public Func<bool> Refused { get; set; } = () => false;
    /// <summary>
    /// Set once Initialize has a front end. It stays false when the .gui has no "store" view.
    /// </summary>
    internal bool AnswersRequests { get; private set; }

    public void Initialize(GameWorld world, GuiResources gui, CanvasLayer ui, ConfirmDialog confirm)
    {
        _world = world;
        _gui = gui;
        _confirm = confirm;
        _layer = ui;
        // The Pelbenia game has no .gui store, so only the design's view is used and no window is
        // built.
        if (world.Data.Install.Game == GameKind.TSL) { _pelbeniaOnly = true; AnswersRequests = true; return; }
        _view = GuiView.Create(gui, "store");
        // Without the .gui view, AnswersRequests stays false and Open refuses every store.
        if (_view is null) return;
        // The root stops the mouse so clicks do not pass to the world beneath it. The black fade
        // behind the view lets the mouse through to the root.
        _root = new Control { Visible = false, MouseFilter = Control.MouseFilterEnum.Stop };
        _root.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        var fade = new ColorRect { Color = Colors.Black, MouseFilter = Control.MouseFilterEnum.Ignore };
        fade.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        _root.AddChild(fade);
        _root.AddChild(_view);
        ui.AddChild(_root);

        _shop = SetUpList("LB_SHOPITEMS");
        _inventory = SetUpList("LB_INVITEMS");
        // The inventory list stays hidden until ShowMode enters sell mode.
        if (_inventory is not null) _inventory.Visible = false;
        // The accept button and the hint prompts both carry the hotkeys; the focusable button would
        // otherwise accept again on Return.
        foreach (var tag in new[] { "BTN_Accept", "BTN_Examine", "BTN_Cancel" })
            if (_view.Find(tag) is { } b) b.Focusable = false;
        // fromButton true stops Request from playing the buy sound. Without a session the index -1
        // fails Request's range check.
        if (_view.Find("BTN_Accept") is { } accept) accept.Clicked += _ => Request(_session?.Selected ?? -1, fromButton: true);
        if (_view.Find("BTN_Examine") is { } examine) examine.Clicked += _ => Switch();
        if (_view.Find("BTN_Cancel") is { } cancel) cancel.Clicked += _ => Close();
        if (_view.Find("LB_DESCRIPTION") is { } dl) dl.Clickable = false;
        AnswersRequests = true;
    }

    GuiListBox? SetUpList(string tag)
    {
        if (_view?.Find(tag) is not GuiListBox list) return null;
        list.RowFactory = () => new ItemButtonRow();
        list.FixedRowHeight = RowHeight;
        list.RowSetup = (node) => { node.IgnoresHover = true; node.ClickSilent = true; };
        list.RowBound = BindRow;
        // Clicked ignores rows of the list that is not current.
        list.RowClicked += (index) => Clicked(list, index);
        list.RowDoubleClicked += (index) => Request(index, fromButton: false);
        return list;
    }

    public override void _ExitTree()
    {
        // Unregisters the console prompt, then frees the .gui root and the design's view.
        OpenPrompts.Closed(this);
        _root?.QueueFree();
        FreePelbenia();
    }

    public void Open(StoreObject store, CreatureObject? customer)
    {
        // Refused when there is no front end, a session is already open, a conversation has not
        // ended, or the Refused callback says so.
        if ((_view is null && !_pelbeniaOnly) || _session is not null || _world!.Conversation is { Ended: false } || Refused())
        {
            ConsoleLog.Print($"store: {store} refused (conversation, menu or screen up)");
            return;
        }
        // Recorded before pausing, so Close knows whether the world was paused already.
        _tookPause = !_world!.IsPaused;
        _world.Pause(PauseSource.Store, GameWorld.PausedStrRef);
        Bark?.Clear();
        _session = new StoreSession(_world, store, customer);
        // Removed again in Close and in the failure path below, so a dropped session never redraws
        // the screen.
        _session.RowsChanged += ShowMode;
        // The design's view is chosen per session. If EnsurePelbenia cannot build it (no layer), the
        // .gui window is used instead, and if that is missing too the session is undone below.
        _pelbeniaShown = (_pelbeniaOnly || PelbeniaUi.Uses(UiScreen.Store)) && EnsurePelbenia() != null;
        if (_pelbeniaShown) OpenPelbenia();
        else if (_root != null) _root.Visible = true;
        else { _session.RowsChanged -= ShowMode; _session = null; _world.Unpause(PauseSource.Store); return; }
        GuiControlNode.PlaySound(GuiOpen);
        // First draw of the mode, the rows and the item pane.
        ShowMode();
        ConsoleLog.Print($"store: opened {store} for {(customer?.ToString() ?? "nobody")}, {_session.Credits} credits");
        // Console dismiss command: it returns "not open" when there is no session, or null after
        // closing the store.
        OpenPrompts.Opened(this, "store", store.ToString(), "dismiss store", (_) =>
        {
            if (!IsOpen) return "not open";
            Close();
            return null;
        });
    }

    public void Close()
    {
        if (_session is not { } session) return;
        // The session is cleared before anything else, so IsOpen, PelbeniaShown and every input
        // handler read as closed while the rest of the teardown runs and raises events.
        _session = null;
        // Unsubscribed before the screens are hidden, so nothing redraws during the teardown.
        session.RowsChanged -= ShowMode;
        if (_root != null) _root.Visible = false;
        ClosePelbenia();
        OpenPrompts.Closed(this);
        _world!.Unpause(PauseSource.Store);
        // When the world was already paused at open, the Menu pause source is released as well.
        if (!_tookPause) _world.Unpause(PauseSource.Menu);
        GuiControlNode.PlaySound(0);
        GuiControlNode.PlaySound(GuiClose);
        // Raised last, after all state has been torn down.
        Closed?.Invoke();
    }

    public override void _UnhandledInput(InputEvent @event)
    {
        // Only key presses count, and none while the confirm dialog is open.
        if (_session is null || _confirm?.IsOpen == true || @event is not InputEventKey { Pressed: true } key) return;
        // Held keys repeat only the Pelbenia view's arrows.
        if (key.Echo && !(PelbeniaShown && key.Keycode is Key.Up or Key.Down or Key.Left or Key.Right)) return;
        switch (key.Keycode)
        {
            case Key.Escape:
                Close();
                break;
            case Key.Enter or Key.KpEnter:
                Request(_session.Selected, fromButton: false);
                break;
            case Key.Tab when PelbeniaShown && _session.CanSwitch:
                GuiControlNode.PlaySound(0);
                Switch();
                break;
            case Key.Up or Key.Down:
                // The view steps with wrapping through StepRow. The .gui window asks the session
                // to step and then scrolls the list.
                if (PelbeniaShown)
                {
                    StepRow(key.Keycode == Key.Up ? -1 : 1);
                    break;
                }
                if (!_session.Step(key.Keycode == Key.Up ? -1 : 1)) break;
                // Scrolls so the new selection stays in view.
                List?.EnsureVisible(_session.Selected);
                GuiControlNode.PlaySound(1);
                Selected();
                break;
            case Key.E or Key.Q when PelbeniaShown:
                StepFilter(key.Keycode == Key.Q ? -1 : 1);
                break;
            case Key.Left or Key.Right when PelbeniaShown:
                TurnPage(key.Keycode == Key.Left ? -1 : 1);
                break;
            // Unmatched keys return without being marked handled, so they pass on.
            default:
                return;
        }
        GetViewport().SetInputAsHandled();
    }

    void Clicked(GuiListBox list, int index)
    {
        // Negative indexes, clicks on the hidden list, and clicks while the dialog is open are
        // ignored.
        if (index >= 0 && list == List && _confirm?.IsOpen != true && _session is { } session && session.Select(index))
        {
            GuiControlNode.PlaySound(1);
            Selected();
        }
    }

    void Selected()
    {
        // The Pelbenia view only moves its focus and refreshes the item pane. The .gui window
        // rebuilds its rows so that the selected highlight moves.
        if (_pelbeniaShown && _pelbeniaView != null && _session is { } s) { _pelbeniaView.List.FocusedIndex = s.Selected; ShowItem(); }
        else { ShowRows(keepScroll: true); ShowItem(); }
    }

    void Request(int index, bool fromButton)
    {
        // Needs a session, a closed dialog and an index inside the rows.
        if (_session is not { } session || _confirm?.IsOpen == true || index < 0 || index >= session.Rows.Count) return;
        // Selects the requested row first, so the panes show it behind any message.
        if (index != session.Selected && session.Select(index)) Selected();
        if (session.Mode == StoreMode.Buy && !fromButton) GuiControlNode.PlaySound(0);
        // The session decides whether to go ahead, refuse with a message, or ask for a
        // confirmation.
        var check = session.Check(index);
        switch (check.Kind)
        {
            case StoreCheckKind.Proceed:
                Complete(check.Item!);
                break;
            case StoreCheckKind.NotEnoughCredits:
            case StoreCheckKind.CannotSell:
                // A message with only an OK button and no callback.
                ShowMessage(_gui!.String(check.StrRef), withCancel: false, null);
                break;
            case StoreCheckKind.Confirm:
                if (check.StrRef == StoreRules.ConfirmEquippedSellStrRef)
                {
                    // The item is captured before the dialog, so a yes completes that item even if
                    // the selection has changed.
                    var equipped = check.Item!;
                    ShowMessage(_gui!.String(check.StrRef), withCancel: true, (yes) => { if (yes) Complete(equipped); });
                }
                else
                {
                    // Sets the custom token and also fills <CUSTOM0> in the text; a Limit of 5
                    // puts "5" in its place.
                    _world!.Campaign.CustomTokens[0] = check.Limit.ToString();
                    var text = _gui!.String(check.StrRef).Replace("<CUSTOM0>", check.Limit.ToString(), StringComparison.OrdinalIgnoreCase);
                    var item = check.Item!;
                    ShowMessage(text, withCancel: true, (yes) => { if (yes) Complete(item); });
                }
                break;
        }
    }

    void ShowMessage(string text, bool withCancel, Action<bool>? done)
    {
        ConsoleLog.Print($"store: message \"{text}\"");
        // Without a dialog the callback runs at once with true, so a confirmation goes ahead.
        if (_confirm == null) { done?.Invoke(true); return; }
        _confirm.Show(text, withCancel, done);
    }

    void Complete(ItemObject item)
    {
        if (_session is not { } session) return;
        // Mode, price and name are read before session.Complete runs, so the log shows the values
        // from before the deal.
        var mode = session.Mode;
        var price = session.Price(item);
        var name = item.Name;
        GuiControlNode.PlaySound(mode == StoreMode.Buy ? GuiInvAdd : GuiInvDrop);
        var accepted = session.Complete(item);
        ConsoleLog.Print($"store: {(mode == StoreMode.Buy ? "bought" : "sold")} {name} for {price}: {accepted}, credits {session.Credits}");
    }

    void Switch()
    {
        // Logs only when Switch reports that the list changed.
        if (_session?.Switch() == true) ConsoleLog.Print($"store: {_session.Mode} list, {_session.Rows.Count} rows");
    }

    void ShowMode()
    {
        if (_session is not { } session) return;
        if (_pelbeniaShown) { ShowPelbeniaMode(session); return; }
        if (_view is null) return;
        // Shows the shop list for buying and the inventory list for selling.
        var buy = session.Mode == StoreMode.Buy;
        if (_shop is not null) _shop.Visible = buy;
        if (_inventory is not null) _inventory.Visible = !buy;
        SetText("LBL_BUYSELL", _gui!.String(session.ActionStrRef));
        SetText("BTN_Accept", _gui!.String(session.ActionStrRef));
        SetText("BTN_Examine", _gui!.String(session.SwitchStrRef));
        SetText("LBL_COST", _gui!.String(session.CostLabelStrRef));
        SetText("LBL_CREDITS_VALUE", session.Credits.ToString());
        // The switch button is shown only when both lists are allowed.
        if (_view.Find("BTN_Examine") is { } examine) examine.Visible = session.CanSwitch;
        ShowRows(keepScroll: true);
        if (List is { } list)
        {
            // Clamps the scroll to the new row count, then brings the selection into view.
            list.ClampScroll();
            if (session.Selected >= 0) list.EnsureVisible(session.Selected);
        }
        ShowItem();
    }

    void ShowRows(bool keepScroll)
    {
        if (_pelbeniaShown && _session is { } bs) { ShowPelbeniaRows(bs); return; }
        if (_session is not { } session || List is not { } list) return;
        var rows = new List<GuiRow>(session.Rows.Count);
        for (var i = 0; i < session.Rows.Count; i++)
        {
            var item = session.Rows[i];
            rows.Add(new GuiRow(item.Name.Length > 0 ? _world!.DisplayText(item.Name) : _gui!.String(CommonStrRefs.None),
                _gui!.Texture(ItemRules.Icon(_world!, item) ?? "inone"), Selected: i == session.Selected, Data: item));
        }
        list.SetRows(rows, keepScroll);
    }

    void ShowItem()
    {
        if (_session is not { } session) return;
        if (_pelbeniaShown) { ShowPelbeniaItem(session); return; }
        if (_view is null) return;
        var item = session.SelectedItem;
        SetText("LBL_COST_VALUE", item == null ? "" : session.Price(item).ToString());
        SetText("LBL_STOCK_VALUE", item == null ? "" : session.Stock(item, _gui!.String));
        if (_view.Find("LB_DESCRIPTION") is GuiListBox description)
            description.SetRows(item == null ? Array.Empty<GuiRow>() : new[] { new GuiRow(ItemDescription.Shown(_world!, item), null) });
    }

    void SetText(string tag, string text)
    {
        if (_view?.Find(tag) is { } node) node.Text = text;
    }

    static void BindRow(GuiControlNode node, GuiRow row)
    {
        // Binds only item rows that carry an ItemObject.
        if (node is not ItemButtonRow button || row.Data is not ItemObject item) return;
        // The count is 1 for infinite stock, otherwise the stack size.
        button.Bind(EquipRowState.Usable, item.Infinite ? 1 : item.StackSize, 1f, false);
        // A null colour returns a row to its default text colour when it is no longer selected.
        button.TextColor = row.Selected ? SelectedText : null;
        button.Pulse = row.Selected;
    }

    /// <summary>The text colour of the selected row.</summary>
    static readonly Color SelectedText = new(0.98f, 1f, 0f);

    public bool Automate(string action)
    {
        if (_session is not { } session) return false;
        // Commands take the form name=number: "click=3" gives n 3, and "ok" gives n -1.
        var parts = action.Split('=');
        int n = parts.Length > 1 && int.TryParse(parts[1], out var v) ? v : -1;
        // The view's commands are handled first. Names it does not handle, such as "yes" and "no",
        // fall through to the switch below.
        if (PelbeniaShown)
            switch (parts[0].ToLowerInvariant())
            {
                case "hover": return n >= 0 && n < session.Rows.Count;
                case "click":
                    if (n < 0 || n >= session.Rows.Count) return false;
                    PelbeniaRowPressed(n);
                    // Succeeds only when the selection ended on row n.
                    return session.Selected == n;
                case "dclick":
                    if (n < 0 || n >= session.Rows.Count) return false;
                    PelbeniaRowPressed(n);
                    Request(n, false);
                    return true;
                case "ok": HintPressed(AcceptHint); return true;
                case "switch":
                    if (!session.CanSwitch) return false;
                    GuiControlNode.PlaySound(0);
                    Switch();
                    return true;
                case "cancel": HintPressed(int.MaxValue); return true;
                // Filters 0 to 3 are accepted, and the result reports whether the session took the
                // filter.
                case "filter": if (n is < 0 or > 3) return false; FilterPressed(n); return (int)session.Filter == n;
            }
        switch (parts[0].ToLowerInvariant())
        {
            case "hover" or "click" or "dclick":
                // Scrolls row n into view, then finds its visible slot: n 7 with FirstVisible 5
                // gives slot 2.
                if (List is not { } list || n < 0 || n >= session.Rows.Count) return false;
                list.EnsureVisible(n);
                var slot = n - list.FirstVisible;
                if (slot < 0 || slot >= list.Rows.Count || list.Rows[slot] is not { Visible: true } row) return false;
                switch (parts[0].ToLowerInvariant())
                {
                    case "click": row.ClickAt(); break;
                    case "dclick": row.PointAt(); row.DoubleClick(); break;
                    default: row.PointAt(); break;
                }
                return true;
            case "ok":
                _view?.Find("BTN_Accept")?.Click();
                return true;
            case "switch":
                _view?.Find("BTN_Examine")?.Click();
                return true;
            case "no" or "yes":
                // Answers the open dialog. It is true only when the dialog accepted the answer.
                return _confirm?.Answer(parts[0].Equals("yes", StringComparison.OrdinalIgnoreCase)) == true;
            case "cancel":
                _view?.Find("BTN_Cancel")?.Click();
                return true;
            default:
                return false;
        }
    }
}
