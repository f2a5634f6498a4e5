using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Pelbenia.Core.Ui;
using Pelbenia.Core.Formats;
using Pelbenia.Core.Formats.Gui;
using Pelbenia.Core.Game;
using Pelbenia.Core.Input;
using Pelbenia.Core.World;
using Pelbenia.Game.Rendering;
using Pelbenia.Game.World;
using Pelbenia.Game.Ui;
using Pelbenia.Game.Ui.Components;
using Pelbenia.Game.Gui.Prompts;
using Pelbenia.Game.Ui.Menu;
using Godot;

namespace Pelbenia.Game.Gui;

/// <summary>
/// The workbench / lab station screen: the item list, description and stats, its tabs, its filters and its prompts,
/// with the upgrade panel on the Upgrade tab.
/// </summary>
public partial class ItemStationScreen : Node, IModalPrompt, IModalPadPrompt, IUpgradeModel
{
    const int GuiInvAdd = 9, GuiInvDrop = 11, GuiUpgrade = 16;
    static readonly ItemStationTabs[] TabOrder = [ItemStationTabs.Upgrade, ItemStationTabs.Create, ItemStationTabs.Breakdown];
    // The tabs' prompts: the bumpers carry no label.
    static readonly Prompt PrevTabPrompt = new("", PadButton.LeftBumper, null, InputContexts.PCGUI, "TAB");
    static readonly Prompt NextTabPrompt = new("", PadButton.RightBumper, null, InputContexts.PCGUI);
    // The filter's prompt steps the active filter.
    static readonly Prompt FilterPrompt = new("", PadButton.North, null, InputContexts.PCGUI);

    Pelbenia.Core.World.GameWorld? _world;
    GuiResources? _gui;
    ConfirmDialog? _confirm;
    CanvasLayer? _layer;
    Func<string, StaticModel>? _buildModel;
    Func<ObjectModel, Creature>? _createBody;
    readonly UiNav _nav = new();
    string[] _upgradeFilters = [];
    string[] _groups = [];
    string[] _breakdownFilters = [];
    string _upgradeItemLabel = "Upgrade Item", _assembleLabel = "Assemble", _cancelLabel = "Cancel", _okLabel = "OK";
    UiRoot? _root;
    UiItemStationScreen? _view;
    PromptGlyphs? _glyphs;
    IReadOnlyDictionary<string, string> _texts = new Dictionary<string, string>();
    ItemStationRequest? _request;
    ItemCreationSession? _creation;
    ItemStationTabs _tab;
    // The station's help, loaded once per opening.
    ItemStationHelpSet? _help;
    bool _helpLoaded;
    ItemStationTabs _filterTab;
    readonly List<UiItemRowData> _rows = [];
    readonly List<Prompt> _prompts = new(5);
    readonly List<Action?> _actions = new(5);
    // The upgrade panes on the Upgrade tab.
    UpgradePages? _pages;
    // The last browsed item's slot previews, kept while its upgrades stay the same.
    ItemObject? _browseItem;
    UpgradeSlotPreview[]? _browseSlots;
    readonly int[] _browseRows = new int[6];

    /// <summary>Whether the window is up.</summary>
    public bool IsOpen => _request != null;
    public ItemStationRequest? Request => _request;
    TslUpgradeScreenState Upgrade => _world!.TslUpgradeScreen;
    // Input is closed while a question is open, or the screen is gone.
    bool Blocked => !IsOpen || (_confirm?.IsOpen ?? false);

    /// <summary>Wires the screen to the world, its artwork and its dialog.</summary>
    public void Initialize(Pelbenia.Core.World.GameWorld world, GuiResources gui, CanvasLayer ui, ConfirmDialog confirm,
        Func<string, StaticModel>? buildModel = null, Func<ObjectModel, Creature>? createBody = null)
    {
        _world = world;
        _gui = gui;
        _layer = ui;
        _confirm = confirm;
        _buildModel = buildModel;
        _createBody = createBody;
    }

    public override void _ExitTree()
    {
        Unsubscribe();
        _request = null;
        ModalPrompts.Closed(this);
        OpenPrompts.Closed(this);
        FreePreviews();
        _pages = null;
        if (_root != null && GodotObject.IsInstanceValid(_root)) _root.QueueFree();
        _root = null;
        _view = null;
        _glyphs?.Dispose();
        _glyphs = null;
    }

    UiItemStationScreen? EnsureView()
    {
        if (_view != null) return _view;
        if (_layer == null) return null;
        _glyphs = new PromptGlyphs(_gui!.Data, InputMode.Instance);
        _root = new UiRoot { Name = "ItemStationPelbenia", Visible = false };
        _layer.AddChild(_root);
        var view = UiItemStationScreen.Create();
        view.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        _root.AddChild(view);
        // Scales the root to fit the view's window.
        _root.FitTo(20f, view.GetNode<Control>("Window"));
        view.Glyphs = _glyphs;
        view.Tabs.ViewPressed += TabPressed;
        view.Filters.ViewPressed += FilterPressed;
        view.Filters.Prompt = FilterPrompt;
        // The panes are told they are blocked whenever the screen is blocked or another tab is
        // active, so they ignore input meant for the creation tabs.
        _pages = new(this, _world!, _gui!, () => Blocked || _tab != ItemStationTabs.Upgrade, Render, Close, _buildModel, _createBody)
        {
            View = view, ClosePressed = ClosePressed, ExtraPrompt = HelpPrompt,
        };
        view.List.RowPressed += RowPressed;
        view.List.RowDoubleClicked += RowDoubleClicked;
        view.SlotHovered += _pages.SlotHovered;
        view.SlotExited += _pages.SlotExited;
        view.SlotPressed += _pages.SlotPressed;
        view.Prompts.PromptPressed += index =>
        {
            // A prompt index outside the action list or a disabled prompt is ignored; both lists
            // are rebuilt together in RenderPrompts so their indexes line up.
            if (!Blocked && index >= 0 && index < _actions.Count && !_prompts[index].Disabled)
                _actions[index]?.Invoke();
        };
        view.Prompts.PromptHovered += _ => GuiControlNode.PlaySound(1);
        // The tab, filter and button labels from the GUI layouts, with English fallbacks.
        _upgradeItemLabel = Backlabel("upgradesel_p", "BTN_UPGRADEITEMS", _upgradeItemLabel);
        _upgradeFilters = ["BTN_ALL", "BTN_LIGHTSABER", "BTN_RANGED", "BTN_MELEE", "BTN_ARMOR"];
        for (int i = 0; i < _upgradeFilters.Length; i++)
            _upgradeFilters[i] = Backlabel("upgradesel_p", _upgradeFilters[i],
                TslUpgradeRules.Filters[i] == UpgradeCategory.None ? "All" : TslUpgradeRules.Filters[i].ToString());
        _assembleLabel = Backlabel("upgrade_p", "BTN_ASSEMBLE", _assembleLabel);
        _cancelLabel = Backlabel("upgrade_p", "BTN_BACK", _cancelLabel);
        _okLabel = Backlabel("upgrade_p", "BTN_OK", _okLabel);
        _breakdownFilters = ItemCreationRules.FilterNames(_world!.Data).ToArray();
        return _view = view;
    }

    /// <summary>A control's label from a GUI layout, or the fallback where it has none.</summary>
    string Backlabel(string gui, string tag, string fallback)
    {
        GuiText? text = _gui!.Layout(gui)?.Find(tag)?.Text;
        // An empty label from the layout counts as missing and falls back as well.
        if (text != null && _gui.Text(text) is { Length: > 0 } label) return label;
        return fallback;
    }

    /// <summary>Adds a prompt and its action to the screen's prompt bar.</summary>
    void Prompt(Prompt prompt, Action action)
    {
        _prompts.Add(prompt);
        _actions.Add(action);
    }

    /// <summary>Opens the window for a station request; the request names the station and its first tab.</summary>
    public void Open(ItemStationRequest request)
    {
        // A second request while the window is up is refused and handed back to the world, so a
        // request the window does not take is always closed rather than left pending.
        if (_request != null || EnsureView() is not { } view)
        {
            // Already up, or no window to build.
            ConsoleLog.Print($"station: refused {request} (the window is {(_request == null ? "not built" : "up")})");
            // The world gets the refused request back so that its own open-station state matches
            // the window.
            _world?.CloseItemStation(request);
            return;
        }
        _request = request;
        _creation = request.Creation;
        // The world stays paused under this source until Close unpauses the same source.
        _world!.Pause(PauseSource.Upgrade, GameWorld.PausedStrRef);
        _texts = ItemCreationRules.GuiTexts(_world.Data, request.Kind);
        _groups = ItemCreationRules.GroupNames(_world.Data, request.Kind).ToArray();
        // The help is read afresh for each station.
        _helpLoaded = false;
        _help = null;
        // Resetting to default (None, which is never the first tab) makes Render rebuild the filter
        // segments on the first draw.
        _filterTab = default;
        if (request.Offers(ItemStationTabs.Upgrade))
        {
            // The upgrade panel for the request's item; a refused item is logged.
            if (!Upgrade.Open(_world, request.Item, request.Character) && request.Item is { } refused)
                ConsoleLog.Print($"station: {refused} can't be upgraded (category {TslUpgradeRules.Category(_world.Data, refused)}): an empty list");
        }
        if (_creation is { } creation)
        {
            creation.RowsChanged += OnRowsChanged;
            creation.Performed += OnPerformed;
        }
        _tab = request.FirstTab;
        // The creation session's mode is only set for Create or Break; on the Upgrade tab it keeps
        // whatever mode it had.
        if (_tab != ItemStationTabs.Upgrade)
            _creation?.SetMode(_tab == ItemStationTabs.Breakdown ? ItemCreationMode.Breakdown : ItemCreationMode.Create);
        view.SetTitle(_texts.GetValueOrDefault("LBL_TITLE2", request.Kind == ItemStationKind.Lab ? "Lab Station" : "Workbench"));
        view.Tabs.SetSegments(ItemStationTabNames.Verbs([.. TabOrder.Select(TabLabel)]));
        // The large negative amount scrolls the description to its top whatever its length.
        view.Description.ScrollBy(-1000000);
        _nav.Reset();
        _root!.Visible = true;
        // Moving the root to the end of its parent draws it above the layer's other children.
        _root.GetParent()?.MoveChild(_root, -1);
        ModalPrompts.Opened(this);
        ConsoleLog.Print($"station: opened {request}, tab {_tab}");
        if (Upgrade.Session is { } session)
            ConsoleLog.Print($"station: upgrade panel on {session.Item} ({session.Category}), slots {SlotsSummary(session)}");
        // The callback lets an outside caller dismiss the station; it returns a reason string when
        // nothing was done, and null on success.
        OpenPrompts.Opened(this, "station", request.Kind.ToString(), "dismiss station", who =>
        {
            if (!IsOpen) return "not open";
            Close();
            return null;
        });
        Render();
    }

    /// <summary>Puts the window away and lets the world run again; a no-op when it isn't open.</summary>
    public void Close()
    {
        // An upgrade panel still in flight is committed first.
        if (_request != null && Upgrade.Session != null)
            _pages?.Apply();
        if (_request is not { } request) return;
        // The upgrade state is closed before the world closes the station, so the world never sees
        // a half-open panel.
        if (Upgrade.IsOpen) Upgrade.Close();
        // The subscriptions are dropped while _creation still names the session; clearing
        // _creation first would leave the handlers attached.
        Unsubscribe();
        _request = null;
        _creation = null;
        _world!.CloseItemStation(request);
        FreePreviews();
        if (_root != null) _root.Visible = false;
        _nav.Reset();
        ModalPrompts.Closed(this);
        // Unpausing comes after the window is hidden and the modal prompt is released, so the
        // world resumes with the screen already out of the way.
        _world.Unpause(PauseSource.Upgrade);
        ConsoleLog.Print("station: closed");
        OpenPrompts.Closed(this);
        // Closed is raised last, once every piece of state has been reset, so a listener may
        // reopen the station at once.
        Closed?.Invoke();
    }

    public event Action? Closed;

    /// <summary>Drops the creation session's subscriptions.</summary>
    void Unsubscribe()
    {
        if (_creation is { } creation)
        {
            creation.RowsChanged -= OnRowsChanged;
            creation.Performed -= OnPerformed;
        }
    }

    /// <summary>Re-renders the creation tabs when the session's rows change.</summary>
    void OnRowsChanged()
    {
        // Row changes that arrive while the Upgrade tab is showing are ignored, since the creation
        // list is not on screen; switching back calls Refresh or SetMode, which rebuilds it.
        if (IsOpen && _tab != ItemStationTabs.Upgrade) Render();
    }

    void OnPerformed(ItemCreationResult result)
    {
        // Only the "gui_invdrop" sound gets the drop effect; any other name, including none, plays
        // the add sound.
        GuiControlNode.PlaySound(result.Sound == "gui_invdrop" ? GuiInvDrop : GuiInvAdd);
        var performed = result.Mode == ItemCreationMode.Create ? $"created {result.Created?.Tag}" : $"broke down {result.BrokenDown?.Tag}";
        // The format shows the counter change with its sign, for example +3 or -2, and a plain 0
        // for no change.
        ConsoleLog.Print($"station: {performed} ({result.CounterChange:+0;-0;0}), counter {_creation?.Counter}");
        Render();
    }

    /// <summary>The tabs' labels.</summary>
    string TabLabel(ItemStationTabs tab) => tab switch
    {
        ItemStationTabs.Upgrade => _upgradeItemLabel,
        ItemStationTabs.Create => _gui!.String(ItemCreationRules.CreateItemStrRef),
        _ => _gui!.String(ItemCreationRules.BreakdownItemStrRef),
    };

    /// <summary>The upgrade panel is open on the Upgrade tab.</summary>
    bool Locked => _tab == ItemStationTabs.Upgrade && Upgrade.Session != null;

    void TabPressed(int index)
    {
        if (Blocked || index < 0 || index >= TabOrder.Length) return;
        SwitchTab(TabOrder[index]);
    }

    /// <summary>One step along the tabs the request offers, wrapping or stopping at the ends.</summary>
    void StepTab(int step, bool wrap)
    {
        if (Blocked || _request is not { } request) return;
        int at = Array.IndexOf(TabOrder, _tab);
        // The loop tries at most Length - 1 further tabs and skips those the request does not
        // offer, so an unoffered tab in between is stepped over rather than chosen.
        for (int i = 1; i < TabOrder.Length; i++)
        {
            int next = at + step * i;
            // Adding the length before the second modulo keeps a negative step in range: from
            // index 0 a step of -1 gives (-1 % 3 + 3) % 3 = 2, the last tab.
            if (wrap) next = (next % TabOrder.Length + TabOrder.Length) % TabOrder.Length;
            else if (next < 0 || next >= TabOrder.Length) return;
            if (!request.Offers(TabOrder[next])) continue;
            SwitchTab(TabOrder[next]);
            return;
        }
    }

    /// <summary>Switches to another offered tab.</summary>
    void SwitchTab(ItemStationTabs tab)
    {
        // In direct mode with a session open the tab cannot change at all, because the panel was
        // opened for one item and has no list to return to.
        if (_request is not { } request || !request.Offers(tab) || tab == _tab || Upgrade.Direct && Upgrade.Session != null) return;
        // Leaving an open upgrade panel commits it first.
        if (Locked && _pages?.Apply() != true) return;
        GuiControlNode.PlaySound(0);
        _tab = tab;
        if (tab == ItemStationTabs.Upgrade)
        {
            // Back on the category level, the filter's rows are rebuilt.
            if (Upgrade.Level == UpgradeLevel.Categories && !Upgrade.Direct) Upgrade.SetFilter(Upgrade.Filter);
        }
        else
        {
            if (_creation is { } creation)
            {
                var mode = tab == ItemStationTabs.Breakdown ? ItemCreationMode.Breakdown : ItemCreationMode.Create;
                if (creation.Mode != mode) creation.SetMode(mode);
                else creation.Refresh();
            }
        }
        // A new list starts at its top.
        _view?.Description.ScrollBy(-1000000);
        ConsoleLog.Print($"station: tab {tab}");
        Render();
    }

    /// <summary>The active tab's filter labels and current index, or null where the tab has none.</summary>
    (string[] Labels, int Current)? FilterOf() => _tab switch
    {
        ItemStationTabs.Upgrade => (!Upgrade.Direct || Upgrade.Session == null)
            ? (_upgradeFilters, Array.IndexOf(TslUpgradeRules.Filters, Upgrade.Filter)) : null,
        ItemStationTabs.Create when _creation is { } creation => (_groups, creation.Group),
        ItemStationTabs.Breakdown when _creation is { } creation => creation.Kind == ItemStationKind.Lab ? null : (_breakdownFilters, (int)creation.Filter),
        _ => null,
    };

    void FilterPressed(int index)
    {
        // Pressing the segment that is already current does nothing, and an index outside the
        // labels is ignored.
        if (Blocked || FilterOf() is not { Labels: var labels, Current: var current } || index == current || index < 0 || index >= labels.Length) return;
        // A commit that fails leaves the filter unchanged.
        if (Locked && _pages?.Apply() != true) return;      // an open panel commits first
        GuiControlNode.PlaySound(0);
        SetFilter(index);
    }

    /// <summary>One step along the active filter's segments, wrapping.</summary>
    void StepFilter(int step)
    {
        if (Blocked || FilterOf() == null) return;
        if (Locked && _pages?.Apply() != true) return;      // an open panel commits first
        // The filter is read again here because committing the panel above may change the level or
        // the session, and with it whether a filter exists.
        if (FilterOf() is not { Labels.Length: > 0 and var count } current) return;
        GuiControlNode.PlaySound(1);
        // The filter index wraps the same way as the tabs: with five segments, stepping +1 from 4
        // gives 0 and stepping -1 from 0 gives 4.
        SetFilter(((current.Current + step) % count + count) % count);
    }

    void SetFilter(int index)
    {
        if (_tab == ItemStationTabs.Upgrade)
        {
            // The index is used directly in TslUpgradeRules.Filters, which relies on the filter
            // labels and that array sharing one order.
            Upgrade.SetFilter(TslUpgradeRules.Filters[index]);
        }
        else if (_tab == ItemStationTabs.Create) _creation?.SetGroup(index);
        else _creation?.SetFilter((BreakdownFilter)index);
        _view?.Description.ScrollBy(-1000000);
        // The label is read after the filter is applied; on a tab without a filter this is null.
        ConsoleLog.Print($"station: {_tab} filter {FilterOf()?.Labels[index]}, {RowCount()} rows");
        Render();
    }

    /// <summary>The active tab's row count.</summary>
    int RowCount() => _tab == ItemStationTabs.Upgrade ? Upgrade.Rows.Count : _creation?.Rows.Count ?? 0;

    /// <summary>The display name an item row shows: the item's name, or the blank label's for a nameless item.</summary>
    string ItemName(ItemObject? item, int noneStrRef = 363)
        => item is { Name.Length: > 0 } ? _world!.DisplayText(item.Name) : _gui!.String(noneStrRef);

    /// <summary>An icon's texture by ResRef, or null for an empty one.</summary>
    Texture2D? Icon(string? resRef) => resRef is { Length: > 0 } ? _gui!.ItemIcon(resRef) : null;

    /// <summary>The item's icon, or the blank one's.</summary>
    Texture2D? ItemIcon(ItemObject? item) => Icon(item is { } held ? ItemRules.Icon(_world!, held) ?? "inone" : "inone");

    /// <summary>A tab's panes now: the view's rows and description and stats, or the upgrade panel's slots and lists.</summary>
    void Render()
    {
        if (_view is not { } view || _request is not { } request) return;
        int at = Array.IndexOf(TabOrder, _tab);
        int offered = 0;
        for (int i = 0; i < TabOrder.Length; i++)
        {
            bool on = request.Offers(TabOrder[i]);
            offered += on ? 1 : 0;
            view.Tabs.SetHidden(i, !on);
            view.Tabs.SetDisabled(i, false);
        }
        view.Tabs.Current = at;
        // The tab strip is only shown when at least two tabs are offered, and the bumper prompts
        // are bound under the same condition.
        view.SetTabsShown(offered > 1);
        if (offered >= 2) view.Tabs.SetPrompts(PrevTabPrompt, NextTabPrompt);
        else view.Tabs.SetPrompts(null, null);
        if (FilterOf() is { } filter)
        {
            view.Filters.Visible = true;
            // Segments and icons are rebuilt only when the tab changes, not on every render; the
            // current index and disabled flags are refreshed each time.
            if (_filterTab != _tab)
            {
                _filterTab = _tab;
                view.Filters.SetSegments(filter.Labels);
                var icons = new Texture2D?[filter.Labels.Length];
                // Only the Upgrade tab's segments carry icons; the other tabs get an array of
                // nulls of the same length.
                if (_tab == ItemStationTabs.Upgrade)
                    for (int i = 0; i < icons.Length && i < TslUpgradeRules.Filters.Length; i++)
                        icons[i] = UiWorkbenchArt.CategoryIcon(TslUpgradeRules.Filters[i], null);
                view.Filters.SetIcons(icons);
            }
            view.Filters.Current = filter.Current;
            for (int i = 0; i < filter.Labels.Length; i++) view.Filters.SetDisabled(i, false);
            view.Filters.Prompt = FilterPrompt;
        }
        else view.Filters.Visible = false;
        if (_tab == ItemStationTabs.Upgrade)
            _pages?.Render(view);
        else RenderCreation(view);
        RenderPrompts(view);
    }

    /// <summary>Sets the description's title and text, each only where it changes.</summary>
    static void SetDescription(UiItemStationScreen view, string title, string text)
    {
        if (view.Description.Title != title) view.Description.Title = title;
        if (view.Description.Text != text) view.Description.Text = text;
    }

    /// <summary>On the Create and Break tabs: the rows, the skill line on Create, the stats and the selected row's
    /// description.</summary>
    void RenderCreation(UiItemStationScreen view)
    {
        if (_creation is not { } creation) return;
        bool craft = _tab == ItemStationTabs.Create;
        view.SetLayout(craft ? StationLayout.Create : StationLayout.Break);
        _rows.Clear();
        foreach (var row in creation.Rows)
            _rows.Add(new(ItemIcon(row.Item), ItemName(row.Item), "", row.Enabled ? UiItemRowState.Rest : UiItemRowState.CantUse,
                row.Item.Infinite ? 1 : row.Item.StackSize));
        view.List.Interactive = true;
        view.List.SetRows(_rows);
        // Nothing is drawn as selected on these tabs; only focus follows the session's selection.
        view.List.SelectedIndex = -1;
        view.List.FocusedIndex = creation.Selected;
        // A negative selection means no row is chosen, and focus is not moved.
        if (creation.Selected >= 0)
            view.List.SetFocus(creation.Selected);
        var selected = creation.SelectedRow;
        if (craft)
        {
            // The skill line: the entry's skill and its value.
            var skill = selected == null ? null : creation.CurrentSkill(selected);
            view.SetSkill(_texts.GetValueOrDefault("LBL_BAR3", "Current Skill:"), skill is { } current
                ? string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{current.Name} ({current.Rank})") : "",
                skill?.Enabled ?? true);
        }
        view.SetStats(_gui!.String(creation.CostLabelStrRef),
            selected == null ? "" : creation.Cost(selected).ToString(System.Globalization.CultureInfo.InvariantCulture),
            _texts.GetValueOrDefault("LBL_CREDITS", creation.Kind == ItemStationKind.Lab ? "Total Chemicals" : "Total Components"),
            creation.Counter.ToString(System.Globalization.CultureInfo.InvariantCulture),
            _texts.GetValueOrDefault("LBL_STOCK", "In Inventory"),
            selected == null ? "" : creation.Stock(selected, _gui.String));
        SetDescription(view, selected == null ? "" : ItemName(selected.Item), selected == null ? "" : creation.Description(selected));
    }

    /// <summary>The screen's prompts: the upgrade panes' own on the Upgrade tab, otherwise accept, help and cancel.</summary>
    void RenderPrompts(UiItemStationScreen view)
    {
        _prompts.Clear();
        _actions.Clear();
        if (_tab == ItemStationTabs.Upgrade)
        {
            _pages?.AddPrompts(Prompt);
        }
        else
        {
            if (_creation is { } creation)
                Prompt(new(_gui!.String(creation.AcceptStrRef), PadButton.South, null, InputContexts.PCGUI, "RETURN")
                {
                    Disabled = creation.SelectedRow == null,
                }, () => RequestRow(creation.Selected, true));
            if (HelpPrompt() is { } helpPrompt) Prompt(helpPrompt.Prompt, helpPrompt.Action);
            Prompt(new(_gui!.String(CommonStrRefs.Close), PadButton.East, null, InputContexts.PCGUI, "ESC"), () => Back(true));
        }
        view.SetPrompts(_prompts);
    }

    /// <summary>
    /// The HELP prompt on the active tab, or null where the tab has no help or the upgrade list is open.
    /// </summary>
    (Prompt Prompt, Action Action)? HelpPrompt()
    {
        if (HelpTopic() is not { } topic) return null;
        // Help is not offered while the upgrade candidate list is open, so X is left to the list.
        if (_tab == ItemStationTabs.Upgrade && Upgrade.ListMode) return null;
        return (new(HelpLabel(topic), PadButton.West, null, InputContexts.PCGUI, null, MouseInput.Left), ShowHelp);
    }

    /// <summary>Frees the upgrade panes' previews.</summary>
    void FreePreviews() => _pages?.FreePreviews();

    /// <summary>A row's click: the upgrade panes' on the Upgrade tab, otherwise it selects the creation row.</summary>
    void RowPressed(int index)
    {
        if (Blocked) return;
        if (_tab == ItemStationTabs.Upgrade) { _pages?.RowPressed(index); return; }
        // A select the session refuses plays no sound and skips the render.
        if (_creation?.Select(index) != true) return;
        GuiControlNode.PlaySound(1);
        Render();
    }

    /// <summary>A row's double-click: requests the creation row, or goes to the upgrade panes.</summary>
    void RowDoubleClicked(int index)
    {
        if (Blocked) return;
        // On the creation tabs a double-click requests the row at once, without asking the session
        // to select it first.
        if (_tab != ItemStationTabs.Upgrade) { RequestRow(index, false); return; }
        _pages?.RowDoubleClicked(index);
    }

    // Up/Down step the creation rows, or the upgrade panes' selection.
    void StepVertical(int step)
    {
        if (Blocked) return;
        if (_tab == ItemStationTabs.Upgrade) { _pages?.StepVertical(step); return; }
        if (_creation is { } creation) SelectCreationRow(PaneNavigation.Cycle(creation.Selected, step, creation.Rows.Count));
    }

    /// <summary>Left/Right turn the creation list's page, or step the upgrade panes.</summary>
    void StepHorizontal(int step)
    {
        if (Blocked) return;
        if (_tab == ItemStationTabs.Upgrade) { _pages?.StepHorizontal(step); return; }
        if (_creation is { } creation && _view is { } view)
            SelectCreationRow(view.List.TurnPage(creation.Selected, step));
    }

    void SelectCreationRow(int row)
    {
        if (_creation?.Select(row) != true) return;
        GuiControlNode.PlaySound(1);
        Render();
    }

    /// <summary>The log's summary of a session's slots: each slot's item, dimmed slots flagged.</summary>
    static string SlotsSummary(TslUpgradeSession session) =>
        string.Join(" ", session.Slots.Select(s => $"[{s.Index}: {s.Item?.TemplateResRef ?? "empty"}{(s.PictureAlpha < 1f ? " dim" : "")}]"));

    /// <summary>Requests a create or break of a row, asking or telling the player where the session says so.</summary>
    void RequestRow(int index, bool click)
    {
        // Requests are only made on the creation tabs; on the Upgrade tab this does nothing.
        if (Blocked || _creation is not { } creation || _tab == ItemStationTabs.Upgrade) return;
        // A click always plays the sound; the keyboard or pad only plays it in Create mode.
        if (click || creation.Mode == ItemCreationMode.Create) GuiControlNode.PlaySound(0);
        var check = creation.Request(index);
        if (check.Kind == ItemCreationCheckKind.Confirm)
        {
            // The limit goes into the campaign's first custom token, presumably for the question's
            // text, before that text is built.
            _world!.Campaign.CustomTokens[0] = check.Limit.ToString(System.Globalization.CultureInfo.InvariantCulture);
            ShowMessage(creation.MessageText(check), true, yes =>
            {
                ConsoleLog.Print($"station: question answered {(yes ? "yes" : "no")}");
                creation.Answer(yes);
                Render();
            });
        }
        else if (check.Kind is not (ItemCreationCheckKind.None or ItemCreationCheckKind.Proceed))
            ShowMessage(creation.MessageText(check), false, null);
        Render();
    }

    /// <summary>Opens the shared question/message dialog: with its cancel, as the message boxes show, or OK.</summary>
    void ShowMessage(string text, bool withCancel, Action<bool>? done)
    {
        ConsoleLog.Print($"station: message \"{text}\"");
        // With no dialog to ask, the answer counts as yes and the callback runs at once.
        if (_confirm == null) { done?.Invoke(true); return; }
        _confirm.Show(text, withCancel, done);
    }

    /// <summary>
    /// The active tab's help topic, or null where it has none; the station's help is loaded on first use.
    /// </summary>
    ItemStationHelpTopic? HelpTopic()
    {
        if (_request is not { } request) return null;
        if (!_helpLoaded)
        {
            // The flag is set before loading, so a load that returns null is not retried for the
            // rest of this opening.
            _helpLoaded = true;
            _help = ItemStationHelp.Load(_world!, request.HelpTerminal);
        }
        return _help?.Tabs.GetValueOrDefault(_tab);
    }

    /// <summary>The HELP prompt's label: the topic's title without brackets or a trailing period.</summary>
    static string HelpLabel(ItemStationHelpTopic topic)
    {
        // For example "[Upgrade Help.]" becomes "Upgrade Help".
        return topic.Title.Trim().TrimStart('[').TrimEnd(']').TrimEnd('.').Trim();
    }

    /// <summary>
    /// Shows the tab's help in the dialog: the intro paragraphs, then the topic's pages and its subtopics, each under a
    /// heading of its own.
    /// </summary>
    void ShowHelp()
    {
        if (Blocked || HelpTopic() is not { } topic) return;
        GuiControlNode.PlaySound(0);
        var text = new System.Text.StringBuilder();
        foreach (var page in _help!.Intro) Paragraph(text, page.Text);
        AppendTopic(text, topic, false);
        ConsoleLog.Print($"station: help for {_tab} ({_help.Terminal}), {text.Length} characters");
        _confirm?.Show(text.ToString().TrimEnd(), false, null, title: HelpLabel(topic));
    }

    static void AppendTopic(System.Text.StringBuilder text, ItemStationHelpTopic topic, bool heading)
    {
        // Only subtopics get a heading; the topic's own title is the dialog's title instead.
        if (heading) Paragraph(text, HelpLabel(topic).ToUpperInvariant());
        foreach (var page in topic.Pages) Paragraph(text, page.Text);
        foreach (var subtopic in topic.Subtopics) AppendTopic(text, subtopic, true);
    }

    static void Paragraph(System.Text.StringBuilder text, string paragraph)
    {
        // Blank paragraphs are skipped, so no run of empty lines appears between the pieces.
        if (paragraph.Trim().Length == 0) return;
        // Paragraphs are separated by one blank line, with none before the first.
        if (text.Length > 0) text.Append("\n\n");
        text.Append(paragraph.Trim());
    }

    /// <summary>Back steps the upgrade panel back a level, or puts the screen away.</summary>
    void Back(bool click)
    {
        if (Blocked) return;
        // The panes step back a level first; the screen closes only when they have no level left
        // to leave.
        if (_tab == ItemStationTabs.Upgrade && _pages is { } pages) { if (!pages.Back(click)) Close(); return; }
        if (click) GuiControlNode.PlaySound(0);
        Close();
    }

    /// <summary>The window's close button: puts the screen away.</summary>
    void ClosePressed()
    {
        if (Blocked) return;
        GuiControlNode.PlaySound(0);
        Close();
    }

    /// <summary>Accept: requests the selected creation row, or the upgrade panes' accept.</summary>
    void Accept()
    {
        if (Blocked) return;
        if (_tab != ItemStationTabs.Upgrade) { RequestRow(_creation?.Selected ?? -1, false); return; }
        _pages?.Accept();
    }

    /// <summary>The secondary button: assembles an open upgrade panel, otherwise shows the help.</summary>
    void Secondary()
    {
        // While the candidate list is open the secondary button does nothing.
        if (_tab == ItemStationTabs.Upgrade && Upgrade.ListMode) return;
        if (Locked) { _pages?.Assemble(); return; }
        ShowHelp();
    }

    // Keys: TAB steps the tabs, PageUp/PageDown scroll the description, the arrow keys step the rows and pages.
    public override void _UnhandledInput(InputEvent @event)
    {
        if (Blocked || @event is not InputEventKey { Pressed: true } key) return;
        bool handled = true;
        switch (key.Keycode)
        {
            // Holding Tab does not repeat, so one press moves one tab; Shift+Tab steps back, and
            // both wrap.
            case Key.Tab when !key.Echo: StepTab(key.ShiftPressed ? -1 : 1, true); break;
            case Key.Pageup or Key.Pagedown: _view?.Description.ScrollBy(key.Keycode == Key.Pageup ? -200 : 200); break;
            case Key.Up: StepVertical(-1); break;
            case Key.Down: StepVertical(1); break;
            case Key.Left: StepHorizontal(-1); break;
            case Key.Right: StepHorizontal(1); break;
            default: handled = false; break;
        }
        // Only the keys handled above are marked as handled, so any other key passes on down the
        // tree.
        if (handled) GetViewport().SetInputAsHandled();
    }

    /// <summary>The modal prompt hooks: open while the station window is up.</summary>
    bool IModalPrompt.PromptOpen => IsOpen;
    void IModalPrompt.PromptAccept() => Accept();
    void IModalPrompt.PromptCancel() => Back(false);

    /// <summary>Pad input: taken only while the station window is open.</summary>
    bool IModalPadPrompt.PromptPad(InputEvent e)
    {
        if (!IsOpen) return false;
        Nav(_nav.Feed(e));
        // Pad events are always taken while the window is open, even when Blocked then makes Nav
        // ignore them.
        return true;
    }

    public override void _Process(double delta)
    {
        if (!IsOpen) return;
        // The station the window was opened for going away closes it.
        if (_world!.OpenWorkbench != _request && _world.OpenLab != _request) { Close(); return; }
        Nav(_nav.Tick(delta));
        // The scroll speed is 900 units per second at full deflection, scaled by the frame time.
        if (_nav.Scroll != 0 && !Blocked) _view?.Description.ScrollBy(_nav.Scroll * (float)delta * 900f);
    }

    /// <summary>The pad's menu commands: Up/Down step the rows, Left/Right turn the pages, A accepts, B backs out,
    /// the shoulders page the tabs and the tertiary button steps the active filter. Ignored while a message box
    /// holds the screen.</summary>
    void Nav(UiNavCommand command)
    {
        if (Blocked) return;
        switch (command)
        {
            case UiNavCommand.Up: StepVertical(-1); break;
            case UiNavCommand.Down: StepVertical(1); break;
            case UiNavCommand.Left: StepHorizontal(-1); break;
            case UiNavCommand.Right: StepHorizontal(1); break;
            case UiNavCommand.Accept: Accept(); break;
            case UiNavCommand.Secondary: Secondary(); break;
            case UiNavCommand.Tertiary: StepFilter(1); break;
            case UiNavCommand.Back: Back(false); break;
            // Start closes an open upgrade panel.
            case UiNavCommand.Start when _tab == ItemStationTabs.Upgrade && Upgrade.Session != null && !Upgrade.Direct: ClosePressed(); break;
            case UiNavCommand.PrevMember: StepTab(-1, false); break;
            case UiNavCommand.NextMember: StepTab(1, false); break;
        }
    }

    /// <summary>Drives the screen from an automation action; returns whether the action took.</summary>
    public bool Automate(string action)
    {
        if (!IsOpen)
            return false;
        // The action's format is verb=argument; an argument that is not a number gives index -1,
        // which the handlers reject.
        string[] parts = action.Split('=');
        string verb = parts[0].ToLowerInvariant();
        string arg = parts.Length > 1 ? parts[1] : "";
        int index = int.TryParse(arg, out int value) ? value : -1;
        switch (verb)
        {
            case "tab":                                     // tab=Create|Upgrade|Break
                int tabIndex = Array.FindIndex(TabOrder, tab => tab.ToString().Equals(arg, StringComparison.OrdinalIgnoreCase));
                if (tabIndex < 0) return false;
                TabPressed(tabIndex);
                // The action counts as taken only if the tab really changed, since the switch can
                // be refused.
                return TabOrder[tabIndex] == _tab;
            case "prevtab" or "nexttab":                    // prevtab / nexttab
                StepTab(verb == "prevtab" ? -1 : 1, false);
                return true;
            case "filter":                                  // filter=<n>: the active tab's segments
                FilterPressed(index);
                // The filter action counts as taken only when the requested segment is now
                // current.
                return FilterOf() is { Current: var current } && current == index;
            case "y":                                       // y: steps the filter
                Nav(UiNavCommand.Tertiary);
                return true;
            case "click":
                RowPressed(index);
                return true;
            case "dclick":                                  // a row's double-click
                // A double-click is preceded by a single click, as the mouse delivers it.
                RowPressed(index);
                RowDoubleClicked(index);
                return true;
            case "accept":
                Accept();
                return true;
            case "x":                                       // x: the secondary button
                Nav(UiNavCommand.Secondary);
                return true;
            case "back":
                Back(false);
                return true;
            case "start":
                Nav(UiNavCommand.Start);
                return true;
            case "hover":                                   // the pane's hover, before a pick or act
                _pages?.SlotHovered(index);
                return true;
            case "slot":                                    // a click on a slot's box
                _pages?.Act(index, true);
                // A slot click counts as taken when it opened the candidate list.
                return Upgrade.ListMode;
            case "ok":                                      // the footer's OK on the selected candidate
                _pages?.Pick(Upgrade.SelectedCandidate, true, true);
                return true;
            case "help":                                    // the tab's help
                ShowHelp();
                return _confirm?.IsOpen ?? false;
            case "yes" or "no":                             // the confirm dialog's buttons
                return _confirm?.Answer(verb == "yes") ?? false;
        }
        return false;
    }

    /// <summary>
    /// An automation target's point in the screen's viewport coordinates: "row:<i>" a list row centre,
    /// "slot:<i>" a slot's box centre, "tab:<i>" a view-switch segment, "filter:<i>" a filter segment, and
    /// "hint:<i>" a prompt centre. Null where no window is up, the index holds nothing, or the control is
    /// not on screen.
    /// </summary>
    internal Vector2? Point(string target)
    {
        if (!IsOpen || _view is not { } view) return null;
        string[] parts = target.Split(':');
        Rect2 rect;
        // A target needs exactly one colon and a non-negative index.
        if (parts.Length != 2 || !int.TryParse(parts[1], out int index) || index < 0) return null;
        switch (parts[0].ToLowerInvariant())
        {
            case "row" when index < view.List.Count: rect = UiItemStationScreen.WindowRect(view.List.Row(index)); break;
            // The bound of 6 matches the six slots the screen keeps.
            case "slot" when index < 6 && view.Slot(index).IsVisibleInTree(): rect = UiItemStationScreen.WindowRect(view.Slot(index)); break;
            case "tab" when index < view.Tabs.Count && view.Tabs.Visible: rect = SwitchRect(view.Tabs, index); break;
            case "filter" when index < view.Filters.Count && view.Filters.Visible: rect = SwitchRect(view.Filters, index); break;
            case "hint" when view.Prompts.EntryRect(index) is { Size.X: > 0 } hint
                && view.Prompts.GetGlobalTransformWithCanvas() is { } t: rect = new Rect2(t * hint.Position, t.Scale * hint.Size); break;
            default: return null;
        }
        // A zero or negative width counts as not on screen.
        return rect.Size.X <= 0 ? null : rect.Position + rect.Size / 2f;
    }

    /// <summary>A view-switch segment's screen rect.</summary>
    static Rect2 SwitchRect(UiViewSwitch view, int index)
    {
        var t = view.GetGlobalTransformWithCanvas();
        var seg = view.Segment(index);
        return new Rect2(t * seg.Position, t.Scale * seg.Size);
    }

    /// <summary>The log's shape of the screen: the active tab and panes, a tab's filter or level, each row's
    /// state, a slot's state and centre, and the stats and description texts.</summary>
    internal string Describe()
    {
        if (_request is not { } request || _view is not { } view)
            return "station: shown=0 terminals=" + (_world?.SkipStationTerminals == true ? "skipped" : "shown");
        var session = Upgrade;
        var log = new System.Text.StringBuilder();
        string description;
        log.Append(string.Create(System.Globalization.CultureInfo.InvariantCulture, $"station: shown=1 kind={request.Kind} tabs={string.Join(",", TabOrder.Where(request.Offers))} tab={_tab} origin={request.Origin} terminal={(request.Terminal.Length > 0 ? request.Terminal : "-")} table={_creation?.Table ?? "-"} locked={(Locked ? 1 : 0)} tabswitch={(view.Tabs.Visible ? 1 : 0)} "));
        log.Append(string.Create(System.Globalization.CultureInfo.InvariantCulture, $"filters={(view.Filters.Visible ? string.Join(",", view.Filters.Labels) : "hidden")} filter={(view.Filters.Visible ? view.Filters.Current : -1)} "));
        log.Append(string.Create(System.Globalization.CultureInfo.InvariantCulture, $"rows={view.List.Count} focusedrow={view.List.FocusedIndex} selectedrow={view.List.SelectedIndex} interactive={(view.List.Interactive ? 1 : 0)} "));
        if (_tab == ItemStationTabs.Upgrade)
        {
            log.Append(string.Create(System.Globalization.CultureInfo.InvariantCulture, $"level={session.Level} direct={(session.Direct ? 1 : 0)} item={(session.Session?.Item ?? session.SelectedSource?.Item)?.TemplateResRef ?? "none"} "));
            log.Append(string.Create(System.Globalization.CultureInfo.InvariantCulture, $"slot={session.SelectedSlot} list={(session.ListMode ? 1 : 0)} listslot={session.ListSlot} candidate={session.SelectedCandidate} "));
            log.Append(string.Create(System.Globalization.CultureInfo.InvariantCulture, $"slots={view.SlotOrder.Count}"))
                .Append(view.Arrangement == SlotArrangement.SaberColumns ? " saber" : "")
                .Append(" preview=").Append(_pages?.PreviewItem?.TemplateResRef ?? "none").Append(' ');
        }
        else if (_creation is { } creation)
        {
            log.Append(string.Create(System.Globalization.CultureInfo.InvariantCulture, $"mode={creation.Mode} group={creation.Group} breakfilter={creation.Filter} selected={creation.Selected} counter={creation.Counter} factor={creation.Factor:0.00} "))
                .Append(view.SkillText).Append(' ').Append(view.StatsText).Append(' ');
        }
        description = view.Description.Text.Replace('\n', ' ');
        // The description is cut to its first 60 characters to keep the log line short.
        if (description.Length > 60) description = description[..60];
        log.Append(string.Create(System.Globalization.CultureInfo.InvariantCulture, $"input={_glyphs?.Mode} confirm={((_confirm?.IsOpen ?? false) ? 1 : 0)} ")).Append(view.DescribeWindow())
            .Append(string.Create(System.Globalization.CultureInfo.InvariantCulture, $" desctitle=\"{view.Description.Title}\" description=\"{description}\""));
        for (int t = 0; t < TabOrder.Length; t++)
            if (request.Offers(TabOrder[t])) log.Append(string.Create(System.Globalization.CultureInfo.InvariantCulture, $"\ntab.{t}={TabOrder[t]} \"{view.Tabs.Labels[t]}\"{(view.Tabs.IsDisabled(t) ? " greyed" : "")}{(t == view.Tabs.Current ? " current" : "")}"));
        for (int i = 0; i < view.List.Count; i++)
        {
            var row = view.List.Row(i);
            log.Append(string.Create(System.Globalization.CultureInfo.InvariantCulture, $"\nrow.{i}=\"{row.ItemName}\"{(row.Detail.Length > 0 ? $" {row.Detail}" : "")}{(row.State == UiItemRowState.CantUse ? " grey" : "")}{(i == view.List.FocusedIndex ? " focused" : "")}{(i == view.List.SelectedIndex ? " selected" : "")}"));
        }
        if (view.Layout == StationLayout.Upgrade)
            foreach (int slot in view.SlotOrder)
            {
                var entry = view.Slot(slot);
                log.Append(string.Create(System.Globalization.CultureInfo.InvariantCulture, $"\nslot.{slot}={entry.State} alpha={entry.PictureAlpha:0.##} picture={(entry.Picture == null ? "none" : _pages?.Picture(slot))} centre={UiItemStationScreen.Centre(UiItemStationScreen.WindowRect(entry))}"));
            }
        return log.ToString();
    }

    // The upgrade panes' model: this screen's upgrade state and its callbacks.
    string IUpgradeModel.LogTag => "station";
    UpgradeLevel IUpgradeModel.Level => Upgrade.Level;
    bool IUpgradeModel.Direct => Upgrade.Direct;
    bool IUpgradeModel.ListMode => Upgrade.ListMode;
    ItemObject? IUpgradeModel.SessionItem => Upgrade.Session?.Item;
    /// <summary>
    /// This screen never holds a confirmation of its own for the panes.
    /// </summary>
    bool IUpgradeModel.ConfirmPending => false;
    IReadOnlyList<UpgradeSource> IUpgradeModel.Rows => Upgrade.Rows;
    int IUpgradeModel.SelectedRow => Upgrade.SelectedRow;
    UpgradeSource? IUpgradeModel.SelectedSource => Upgrade.SelectedSource;
    bool IUpgradeModel.SelectRow(int index) => Upgrade.SelectRow(index);
    /// <summary>
    /// An open session's category wins over the item's; with neither, the category is None.
    /// </summary>
    UpgradeCategory IUpgradeModel.CategoryOf(ItemObject? item) => Upgrade.Session?.Category
        ?? (item != null ? TslUpgradeRules.Category(_world!.Data, item) : UpgradeCategory.None);
    /// <summary>
    /// A three-slot category lists its slots in the order 0, 2, 1, so slot 2 sits between the other
    /// two; every other count keeps its natural order, for example four slots give 0, 1, 2, 3.
    /// </summary>
    int[] IUpgradeModel.SlotOrder(UpgradeCategory category) =>
        TslUpgradeRules.SlotCount(category) is 3 ? [0, 2, 1] : Enumerable.Range(0, TslUpgradeRules.SlotCount(category)).ToArray();
    SlotArrangement IUpgradeModel.Arrangement(UpgradeCategory category) =>
        category == UpgradeCategory.Lightsaber ? SlotArrangement.SaberColumns : SlotArrangement.Row;
    int IUpgradeModel.SelectedSlot => Upgrade.SelectedSlot;
    int IUpgradeModel.ListSlot => Upgrade.ListSlot;
    bool IUpgradeModel.SelectSlot(int slot) => Upgrade.SelectSlot(slot);
    UpgradeSlotPreview[]? IUpgradeModel.BrowseSlots(ItemObject item, UpgradeCategory category)
    {
        // The cached previews are rebuilt when the item reference changes or when any of its six
        // upgrade slot values differ from the copy in _browseRows; comparing the reference alone
        // would miss an item upgraded in place.
        if (!ReferenceEquals(item, _browseItem) || _browseSlots == null || !item.UpgradeSlots.AsSpan().SequenceEqual(_browseRows))
        {
            _browseItem = item;
            // The slot values are copied rather than referenced, so that a later change to the
            // item's own array still shows as a difference on the next call.
            item.UpgradeSlots.AsSpan().CopyTo(_browseRows);
            _browseSlots = TslUpgradeRules.PreviewSlots(_world!.Data, item);
        }
        return _browseSlots;
    }
    float[] IUpgradeModel.BrowseAlpha(ItemObject item, UpgradeCategory category) =>
        TslUpgradeRules.PreviewAlpha(_world!, item);
    string? IUpgradeModel.EmptyIcon(UpgradeCategory category, int slot) => TslUpgradeRules.Slot(category, slot).EmptyIcon;
    string? IUpgradeModel.EmptyArt(UpgradeCategory category, int slot) => UiWorkbenchArt.TslName(category, slot);
    (string Icon, float Alpha, bool Empty) IUpgradeModel.SessionSlot(int slot)
    {
        var session = Upgrade.Session!;
        var entry = session.Slots[slot];
        // A slot counts as blank when it holds no item, whatever its picture.
        return (session.SlotPicture(slot), entry.PictureAlpha, entry.Item == null);
    }
    (string, string) IUpgradeModel.SlotLine()
    {
        var s = Upgrade;
        if (s.Session is not { } session) return ("", "");
        // In the list, the listed slot's name; otherwise the selected slot's.
        if (s.ListMode && s.ListSlot >= 0) return (_gui!.String(session.Slots[s.ListSlot].Def.NameStrRef), "");
        return (s.SelectedSlot >= 0 ? _world!.DisplayText(s.SlotName) : "", "");
    }
    (string, string) IUpgradeModel.SlotLineFor(int slot) =>
        Upgrade.Session is { } session && slot >= 0 && slot < session.Slots.Length
            ? (_world!.DisplayText(session.SlotName(slot)), "") : ("", "");
    string IUpgradeModel.ItemName(ItemObject? item) => ItemName(item);
    string IUpgradeModel.EquippedText => $"({_gui!.String(CommonStrRefs.Equipped)})";
    bool IUpgradeModel.SessionEquipped => Upgrade.Session?.Owner != null;
    string IUpgradeModel.ListDescription() => Upgrade.Description;
    string IUpgradeModel.SessionDescription()
    {
        var items = Upgrade.Description;
        var slot = Upgrade.SlotText;
        // The slot text, when there is one, comes before the item description with a blank line
        // between them.
        return slot is { Length: > 0 } ? slot.TrimEnd() + "\n\n" + items : items;
    }
    string IUpgradeModel.RowDescription() => Upgrade.RowDescription;
    int IUpgradeModel.CandidateCount => Upgrade.Candidates.Count;
    UpgradeCandidateRow IUpgradeModel.Candidate(int index) { var c = Upgrade.Candidates[index]; return new(c.Item, c.Current, c.Incompatible); }
    int IUpgradeModel.SelectedCandidate => Upgrade.SelectedCandidate;
    bool IUpgradeModel.SelectCandidate(int index) => Upgrade.SelectCandidate(index);
    UpgradeRowOpen IUpgradeModel.OpenRow(int index)
    {
        var source = Upgrade.Rows[index];
        var done = Upgrade.OpenRow(index);
        if (done == UpgradeRowOpen.Refused) ConsoleLog.Print($"station: {source.Item} refused (no upgrade category)");
        return done;
    }
    void IUpgradeModel.LogPanel()
    {
        if (Upgrade.Session is { } session)
            ConsoleLog.Print($"station: upgrade panel on {session.Item} ({session.Category}" +
                $"{(session.Owner is { } owner ? $", equipped on {owner} slot {session.OwnerSlot}" : "")}), slots {SlotsSummary(session)}");
    }
    /// <summary>
    /// A slot click the state refuses is reported as ignored; any accepted click opens the list.
    /// </summary>
    UpgradeSlotAct IUpgradeModel.Act(int slot) => !Upgrade.ClickSlot(slot) ? UpgradeSlotAct.Ignored : UpgradeSlotAct.List;
    void IUpgradeModel.LogList()
    {
        ConsoleLog.Print($"station: candidates for slot {Upgrade.ListSlot}: " +
            string.Join("; ", Upgrade.Candidates.Select(c => $"{ItemName(c.Item)}{(c.Current ? " (current)" : "")}{(c.Incompatible ? " (grey)" : "")}")));
    }
    void IUpgradeModel.Pick(int index, bool viaOk)
    {
        var session = Upgrade.Session!;
        string name = ItemName(Upgrade.Candidates[index].Item);
        int slot = Upgrade.ListSlot;
        var outcome = viaOk ? Upgrade.PickSelected() : Upgrade.PickCandidate(index);
        ConsoleLog.Print($"station: picked {name} for slot {slot}{(viaOk ? " (OK)" : "")}: {outcome}, item {session.Item.TemplateResRef}, slots {string.Join(",", session.Item.UpgradeSlots)}");
        // A message from the pick is kept until the player dismisses the dialog, then the screen
        // redraws.
        if (Upgrade.MessageStrRef is >= 0) ShowMessage(_gui!.String(Upgrade.MessageStrRef), false, _ => { Upgrade.DismissMessage(); Render(); });
    }
    void IUpgradeModel.CloseList() => Upgrade.Back();
    bool? IUpgradeModel.Assemble() => Upgrade.Assemble();
    void IUpgradeModel.LogReturned(string how)
    {
        if (Upgrade.LastReturn is { } done)
            ConsoleLog.Print($"station: {how} {done.Item} (slots {string.Join(",", done.Item.UpgradeSlots)}), " +
                $"{(done.Owner is { } owner ? $"equipped on {owner} slot {done.Slot}" : "in the party inventory")}");
    }
    string IUpgradeModel.UpgradesKey(ItemObject item) => string.Join(",", item.UpgradeSlots);
    string IUpgradeModel.OkLabel => _okLabel;
    string IUpgradeModel.CancelLabel => _cancelLabel;
    string IUpgradeModel.AssembleLabel => _assembleLabel;
    string IUpgradeModel.UpgradeItemLabel => _upgradeItemLabel;
    string IUpgradeModel.CloseLabel => _gui!.String(CommonStrRefs.Close);
    (string, bool) IUpgradeModel.ActHint() => (_gui!.String(CommonStrRefs.Select), Upgrade.SelectedSlot >= 0);

    // The preview's hook model suffix for the item's type: types 36 to 38 share "31", two type/base item pairs take an
    // "a" variant, and the tall preview swaps "39" for "41".
    string? IUpgradeModel.HookSuffix(ItemObject item, bool tall)
    {
        int type = UpgradeRules.ItemType(_world!.Data, item);
        // Types 36, 37 and 38 all map to "31"; any other type keeps its own number, and the pairs
        // (type 0, base item 1) and (type 4, base item 20) add "a", so type 4 with base item 20
        // gives "4a".
        string hooked = type is >= 36 and <= 38
            ? "31"
            : type.ToString(System.Globalization.CultureInfo.InvariantCulture) + ((type, item.BaseItem) is (0, 1) or (4, 20) ? "a" : "");
        // The short preview runs the suffix through the shared upgrade screen's mapping instead of
        // using it as it is.
        if (!tall) return UpgradeScreen.PelbeniaHookSuffix(hooked);
        // Only the tall preview swaps "39" for "41"; every other suffix, including the "a"
        // variants, passes through unchanged.
        return hooked == "39" ? "41" : hooked;
    }

    // The preview centres armour horizontally and everything else fully.
    PreviewCentring IUpgradeModel.Centring(UpgradeCategory category, bool tall) =>
        category == UpgradeCategory.Armor ? PreviewCentring.Horizontal : PreviewCentring.Full;
}
