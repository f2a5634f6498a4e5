using System.Collections.Generic;
using System.Linq;
using System.Text;
using Pelbenia.Core.Game;
using Pelbenia.Core.Input;
using Pelbenia.Core.Localization;
using Pelbenia.Core.Ui;
using Pelbenia.Core.World;
using Pelbenia.Game.Gui;
using Pelbenia.Game.Ui.Components;
using Godot;

namespace Pelbenia.Game.Ui.Menu;

/// <summary>
/// The inventory screen: the shown leader's items in a filtered list beside a description panel, with the currency
/// counters. The shown leader persists: a change of character rebuilds the same screen.
/// </summary>
public partial class UiInventoryScreen : Control, IUiMenuScreen
{
    public const string ScenePath = "res://Ui/Menu/InventoryScreen.tscn";

    private const int UseItemStrRef = 333;                    // "USE ITEM"
    private const int CreditsStrRef = 5766;                   // "Credits"
    private const int ChemicalsStrRef = 48433;                // "Chemicals"
    private const int ComponentsStrRef = 48374;               // "Components"
    private const int FilterCaptionTsl = 48548;               // "ITEM FILTER" (TSL only)

    // Select (or SPACE) flips every NEW row to seen.
    private static Prompt MarkAllSeenPrompt =>
        new(Strings.T("menu.inventory.mark_all_seen"), PadButton.Select, null, InputContexts.PCGUI, Key: "SPACE");

    private static readonly Prompt FilterPrompt = new("", PadButton.West, null, InputContexts.PCGUI, null);

    // The nodes live in InventoryScreen.tscn.
    private GameWorld _world = null!;
    private GuiResources _gui = null!;
    private PelbeniaMenu? _menu;
    private UiViewSwitch _filter = null!;
    private UiItemList _list = null!;
    private UiDescriptionPanel _description = null!;
    private UiText? _credits, _chemicals, _components;       // the currency counters (one per lower-left slot)
    private int _creditsShown = -1, _chemicalsShown = -1, _componentsShown = -1;  // the displayed counts

    // The inventory is the leader's, shown: the party's leader and its backpack.
    private CreatureObject? Shown => _world.Leader;
    private InventoryScreenState State => _world.InventoryScreen;

    // The item filter: the current selection lives in the campaign, so it outlives the screen; the button shows the
    // current selection.
    private TslInventoryFilter Filter
    {
        // The campaign stores the filter in its remembered form, so every read converts it back
        // and every write converts it in.
        get => InventoryRules.PelbeniaFilter(_world.Campaign.InventoryFilter ?? InventoryFilter.All);
        set => _world.Campaign.InventoryFilter = InventoryRules.Remembered(value);
    }

    private readonly List<UiItemRowData> _rowData = new();                   // the list's display state parallel to _rows
    private readonly List<Prompt> _prompts = new(3);                         // USE, all seen and VIEW — rebuilt on every selection change

    private int _markIndex = -1;                                             // The all-seen prompt's index while it is visible

    // The rows shown now (InventoryRules.Rows for the shown creature and the filter).
    private List<InventoryRow> _rows = [];
    private int _selected = -1;

    public Control Control => this;

    // The orchestrator moves the portrait to the bottom footer while this screen fills the workspace (design).
    public bool FooterPortrait => true;

    internal static UiInventoryScreen Create(GameWorld world, GuiResources gui)
    {
        var screen = GD.Load<PackedScene>(ScenePath).Instantiate<UiInventoryScreen>();
        screen._world = world;
        screen._gui = gui;

        return screen;
    }

    public override void _Ready()
    {
        _filter = GetNode<UiViewSwitch>("Filter");
        _list = GetNode<UiItemList>("List");
        _description = GetNode<UiDescriptionPanel>("Description");
        _credits = GetNodeOrNull<UiText>("Currencies/Credits/Value");
        _chemicals = GetNodeOrNull<UiText>("Currencies/Chemicals/Value");
        _components = GetNodeOrNull<UiText>("Currencies/Components/Value");
        // In the editor only the node references are taken, so no game world is touched and no
        // events are wired.
        if (Engine.IsEditorHint()) return;

        // The menu pauses the game, so without Always the currency counters would stop updating.
        ProcessMode = ProcessModeEnum.Always;  // Runs while the game is paused.
        // Processing stays off until Opened, so RefreshCurrencies does not run while the screen is
        // closed.
        SetProcess(false);
        _list.ScreenFocus = true;
        _list.Interactive = true;
        _list.RowPressed += OnRowPressed;
        _list.RowDoubleClicked += _ => UseRow();   // a double click uses the row
        _filter.SetSegments(InventoryRules.PelbeniaFilters.Select(f
            => InventoryRules.PelbeniaFilterName(f, _world.Data.Install.Game, _gui.String)).ToArray());
        _filter.Caption = _world.Data.Install.Game == GameKind.TSL ? _gui.String(FilterCaptionTsl) : "";
        _filter.Prompt = FilterPrompt;
        _filter.ViewPressed += OnFilterPressed;

        var tsl = _world.Data.Install.Game == GameKind.TSL;
        Caption("Credits", CreditsStrRef, true);               // "Credits": both games
        Caption("Chemicals", ChemicalsStrRef, tsl);            // "Chemicals"/"Components": TSL's extra slots only
        Caption("Components", ComponentsStrRef, tsl);
    }

    // A currency legend's caption and visibility: the whole panel when not shown (K1 has no chemicals/components slots).
    private void Caption(string currency, int strRef, bool shown)
    {
        var node = GetNodeOrNull<Control>($"Currencies/{currency}");
        if (node is null) return;

        node.Visible = shown;

        if (!shown) return;

        var caption = node.GetNodeOrNull<UiText>("Caption");
        if (caption is not null) caption.Text = _gui.String(strRef);
    }

    // Process is idle while the screen is closed; while it is open the shown creature's credits/chemicals/components update as
    // they change.
    public override void _Process(double delta) => RefreshCurrencies();

    private void RefreshCurrencies()
    {
        var shown = Shown;
        if (shown is null) return;

        Show(_credits, ref _creditsShown, _world.GoldOf(shown));
        // In K1 only credits update; the chemicals and components counters keep their hidden nodes
        // untouched.
        if (_world.Data.Install.Game != GameKind.TSL) return;   // K1 has no currency pair (its panel's slots are hidden)

        Show(_chemicals, ref _chemicalsShown, _world.ChemicalsOf(shown));
        Show(_components, ref _componentsShown, _world.ComponentsOf(shown));
    }

    private static void Show(UiText? text, ref int shown, int value)
    {
        // Text is only written when the value changes; the -1 starting counts make the first
        // refresh always write, since counts shown are assumed non-negative.
        if (text is null || value == shown) return;

        shown = value;
        // Invariant culture with "#,0" gives grouping by thousands, for example 12345 shows as
        // 12,345 whatever the system locale.
        text.Text = value.ToString("#,0", System.Globalization.CultureInfo.InvariantCulture);
    }

    public void Opened(PelbeniaMenu menu)
    {
        _menu = menu;
        _description.Glyphs = menu.Glyphs;
        _filter.Glyphs = menu.Glyphs;
        menu.Shell.PlaceInHeader(_filter);

        ShowFilterTexts();   // The header and the applied filter
        ShowCreature();          // The paperdoll, the currencies and the rows for that leader
        _world.ShowTutorial(20);
        SetProcess(true);      // Currencies shown while open are the shown creature's
    }

    // The campaign changed: the shown creature's paperdoll, currencies and rows are rebuilt.
    public void Refresh() => ShowCreature();

    public void Left()
    {
        // Closing hands the seen marks to the state before processing stops.
        State.Closed(_world);    // "NEW" marks left with their screen
        SetProcess(false);
        _filter.Glyphs = null;
    }

    // Keys: the arrows step and page the list, Enter uses the focused row, Space marks every row seen, and ChangeChar
    // changes the leader.
    public bool HandleKey(InputEventKey key, System.Func<string, bool> isAction)
    {
        var held = key.Keycode is Key.Left or Key.Up or Key.Right or Key.Down;
        // Repeated key events are dropped except for the four arrows, so holding Enter or Space
        // never uses or marks twice.
        if (key.Echo && !held) return false;   // Only the arrows repeat while held.

        if (isAction("ChangeChar"))
        {
            ChangeLeader(1, fromKey: true);
            return true;
        }

        switch (key.Keycode)
        {
            case Key.Up: Step(-1); return true;
            case Key.Down: Step(1); return true;
            case Key.Right: TurnPage(+1); return true;
            case Key.Left: TurnPage(-1); return true;
            case Key.Enter or Key.KpEnter: UseRow(); return true;
            // Space only acts while the all-seen prompt is visible; otherwise it falls through to
            // default and returns false.
            case Key.Space when !key.Echo && _markIndex >= 0:
                MarkAllSeen();
                return true;
            default: return false;
        }
    }

    // The same controls from pad events: up/down step, left/right turn a page, Accept uses the row, Secondary cycles the
    // filter, View marks every row seen, and the bumpers change the leader.
    public bool HandleNav(UiNavCommand command)
    {
        switch (command)
        {
            case UiNavCommand.Up: case UiNavCommand.Down:
                Step(command == UiNavCommand.Up ? -1 : +1);
                return true;

            case UiNavCommand.Left: case UiNavCommand.Right:
                TurnPage(command == UiNavCommand.Left ? -1 : +1);
                return true;

            case UiNavCommand.Accept:
                UseRow();
                return true;

            case UiNavCommand.Secondary:
                CycleFilter();
                return true;

            case UiNavCommand.PrevMember:
            case UiNavCommand.NextMember:
                // Without a menu the pad bumpers fall back to member 1.
                ChangeLeader(_menu?.MemberFor(command) ?? 1, fromKey: true);
                return true;

            case UiNavCommand.View:    // All seen
                // View is consumed even when there is nothing to mark, so it does not reach other
                // handlers.
                if (_markIndex >= 0) MarkAllSeen();

                return true;

            default: return false;
        }
    }

    public void Scroll(float referencePixels) => _description.ScrollBy(referencePixels);

    // A party portrait changes the leader.
    public void PartyPressed(int index) => ChangeLeader(index, fromKey: false);
    public string Describe()   // A one-line summary of the screen's state
    {
        // The focused row is range-checked because _selected can be -1 when no row has focus.
        var row = _selected >= 0 && _selected < _rows.Count ? _rows[_selected] : null;
        var description = _description.Text.Replace('\n', ' ');
        // The summary keeps only the first 40 characters of the description, with line breaks
        // turned into spaces.
        if (description.Length > 40) description = description[..40];

        return $"inventory: filter={Filter} shown=\"{Shown?.Name}\" header=\"{_menu?.Shell.Header?.Title}\" "
             + $"button=\"{(_filter.Current >= 0 && _filter.Current < _filter.Labels.Length ? _filter.Labels[_filter.Current] : "-")}\" "
             + $"rows={_rows.Count} focused={_selected} row=\"{(row is null ? "-" : InventoryRules.RowName(row, _gui.String))}\" "
             + $"new={(row?.Item.NewItem ?? false ? 1 : 0)} stack={row?.Item.StackSize ?? 0} use={(InventoryRules.UseButtonLit(row, Shown) ? "lit" : "dark")} "
             + $"seen={State.Seen.Count} newrows={NewRows()} "
             + $"credits=\"{_credits?.Text}\" chemicals=\"{(_chemicals?.IsVisibleInTree() ?? false ? _chemicals.Text : "-")}\" "
             + $"components=\"{(_components?.IsVisibleInTree() ?? false ? _components.Text : "-")}\" "
             + $"hp={Shown?.HitPointsWithTemporary}/{Shown?.MaxHitPoints} prompts=\"{PromptText()}\" description=\"{description}\"";
    }

    private int NewRows()
    {
        var count = 0;

        foreach (var row in _rowData)
            if (row.State == UiItemRowState.New)
                count++;

        return count;
    }

    private string PromptText()
    {
        var text = new StringBuilder();

        foreach (var prompt in _prompts)
            text.Append(text.Length > 0 ? ", " : "").Append(prompt.Label).Append(prompt.Disabled ? " (disabled)" : "");

        return text.ToString();
    }

    private void ShowCreature()
    {
        var shown = Shown;
        if (shown is null) return;

        _menu?.ShowCharacter(shown, true);          // The paperdoll model in the description panel
        RefreshCurrencies();
        Rebuild(restore: false);
    }

    private void ShowFilterTexts()
    {
        var header = _menu?.Shell.Header;
        if (header is not null) header.Title = "";
        // IndexOf gives -1 when the remembered filter is not among PelbeniaFilters, which leaves the
        // button with no segment selected.
        _filter.Current = System.Array.IndexOf(InventoryRules.PelbeniaFilters, Filter);
    }

    // Rebuild(): the rows for the current filter; the screen state picks the row to focus again, or none.
    private void Rebuild(bool restore)
    {
        var shown = Shown;
        if (shown is null) return;

        // The focus is captured before the rows are replaced, so the state can pick a row relative
        // to the old position; Select is then forced to run by resetting _selected to -1, since it
        // ignores an index equal to the current one.
        var focused = _selected;
        _rows = InventoryRules.Rows(_world, shown, Filter);
        var resetTo = State.SelectAfterRebuild(_rows, focused, restore);
        // Without this reset, a rebuild that lands on the same index would skip Select and leave
        // the description and prompts from the old rows.
        _selected = -1;
        ShowRows();

        if (resetTo >= 0)
            Select(resetTo, sound: false);
        else
        {
            _list.FocusedIndex = -1;
            Describe(null);
            UpdatePrompts();
        }
    }

    private void ShowRows()   // one list row per inventory row
    {
        _rowData.Clear();
        // The equipped tag is built once per rebuild and shared by every equipped row.
        var equipped = "(" + _gui.String(CommonStrRefs.Equipped) + ")";

        foreach (var row in _rows)
            _rowData.Add(new UiItemRowData(
                _gui.ItemIcon(ItemRules.Icon(_world, row.Item) ?? ""), _world.DisplayText(EquipRules.ItemName(row.Item)),
                row.Equipped ? equipped : "", row.Item.NewItem ? UiItemRowState.New : UiItemRowState.Rest,
                row.Item.StackSize));

        // _rowData stays parallel to _rows by index; Select and MarkAllSeen write through those
        // shared indices.
        _list.SetRows(_rowData, null);
    }

    // Up/down: the next row along (PaneNavigation.Cycle).
    private void Step(int step)
    {
        // With no rows there is nothing to focus, and Cycle is never called with a zero count.
        if (_rows.Count == 0) return;

        var clamped = PaneNavigation.Cycle(_selected, step, _rows.Count);
        if (clamped != _selected) Select(clamped, sound: true);
    }

    private void TurnPage(int direction)
    {
        // The list's page turn picks the target row; Select ignores it if it equals the focused
        // row or is out of range.
        if (_rows.Count > 0) Select(_list.TurnPage(_selected, direction), sound: true);
    }

    private void OnRowPressed(int index) { if (index != _selected) Select(index, sound: true); }

    // Focuses a row: the old row is left, the new one described and the prompts updated.
    private void Select(int index, bool sound)
    {
        if (index == _selected || index < 0 || index >= _rows.Count) return;

        // A left row that the state reports as seen drops its NEW look.
        if (_selected >= 0 && _selected < _rows.Count && State.Left(_rows[_selected]) && _selected < _rowData.Count)
        {
            _rowData[_selected] = _rowData[_selected] with { State = UiItemRowState.Rest };
            _list.Row(_selected).State = UiItemRowState.Rest;
        }

        _selected = index;
        if (sound) GuiControlNode.PlaySound(1);
        var row = _rows[index];
        State.Selected(row);
        _list.FocusedIndex = index;
        Describe(row);
        UpdatePrompts();
    }

    // The row's name and description into the panel; an empty panel without a row.
    private void Describe(InventoryRow? row)
    {
        _description.Notice = "";
        _description.Title = row is null ? "" : _world.DisplayText(EquipRules.ItemName(row.Item));
        _description.Text = row is null ? "" : ItemDescription.Shown(_world, row.Item);
    }

    // USE (always shown, dim while the focused item can't be used), "All seen" while any row is NEW, then VIEW.
    private void UpdatePrompts()
    {
        if (_menu is null) return;

        var row = _selected >= 0 && _selected < _rows.Count ? _rows[_selected] : null;

        _prompts.Clear();
        _prompts.Add(new Prompt(_gui.String(UseItemStrRef), PadButton.South, null,
            InputContexts.PCGUI, "RETURN") { Disabled = !InventoryRules.UseButtonLit(row, Shown) });
        // The all-seen prompt takes the next slot, so with USE at index 0 it sits at index 1; -1
        // means hidden, and PromptActs and PromptPressed compare against this index.
        _markIndex = Shown is not null && InventoryScreenState.AnyNew(_world, Shown) ? _prompts.Count : -1;
        if (_markIndex >= 0) _prompts.Add(MarkAllSeenPrompt);
        _prompts.Add(new Prompt(_gui.String(CommonStrRefs.Close), PadButton.Start, "GUI", InputContexts.PCGUI, null));
        _menu.Shell.Prompts?.SetPrompts(_prompts);

        // The party footer's swap prompt.
        _menu.Shell.Footer?.Party?.SetSwapPrompt(PelbeniaMenu.SwapPrompt, _menu.Glyphs);
    }

    /// <summary>
    /// Only USE at index 0 and the all-seen prompt react to a click; VIEW does not.
    /// </summary>
    public bool PromptActs(int index) => index == 0 || (index == _markIndex && _markIndex >= 0);

    // The mouse clicks a prompt's label.
    public void PromptPressed(int index)
    {
        // Any other acting prompt index is USE, which plays its sound before the use.
        if (index == _markIndex && _markIndex >= 0) MarkAllSeen();
        else
        {
            GuiControlNode.PlaySound(0);
            Use();
        }
    }

    private void MarkAllSeen()   // every NEW row becomes seen
    {
        var shown = Shown;
        if (shown is null) return;

        GuiControlNode.PlaySound(0);
        State.MarkAllSeen(_world, shown);

        // The shown rows drop their NEW look right away.
        for (var index = 0; index < _rowData.Count && index < _rows.Count; index++)
            if (_rowData[index].State == UiItemRowState.New) { _rowData[index] = _rowData[index] with { State = UiItemRowState.Rest }; _list.Row(index).State = UiItemRowState.Rest; }

        UpdatePrompts();
    }

    // The USE button / double click / RETURN.
    private void UseRow()
    {
        // A use without a focused row stays silent, and Use then returns without acting.
        if (_selected >= 0 && _selected < _rows.Count) GuiControlNode.PlaySound(0);  // sounds only with a focused row

        Use();
    }

    // Uses the focused row's item; the use's message, if any, shows in the confirm box, and a use refreshes the
    // currencies, the paperdoll and the rows.
    private void Use()
    {
        if (_selected < 0 || _selected >= _rows.Count) return;

        var shown = Shown;
        if (shown is null) return;

        var result = State.Use(_world, shown, _rows[_selected]);
        if (result.Message is { } message)
            _menu?.Owner.Confirm?.Show(_gui.String(message), false);

        // An item that was not used leaves the currencies, paperdoll and rows as they are, though
        // its message was still shown.
        if (!result.Used) return;

        RefreshCurrencies();
        _menu?.ShowCharacter(shown, true);
        // restore: true lets the state keep the focus near the used item after its row may have
        // vanished or its stack shrunk.
        Rebuild(restore: true);
    }

    // The filter button: the same view with the chosen filter, rebuilt with the rows.
    private void OnFilterPressed(int segment)
    {
        // An out-of-range segment or the already applied filter returns before any sound or
        // rebuild.
        if (segment < 0 || segment >= InventoryRules.PelbeniaFilters.Length || InventoryRules.PelbeniaFilters[segment] == Filter) return;  // the current filter again does nothing

        GuiControlNode.PlaySound(0);
        Filter = InventoryRules.PelbeniaFilters[segment];
        ShowFilterTexts();
        GuiControlNode.PlaySound(1);
        Rebuild(restore: false);
    }

    private void CycleFilter()
    {
        Filter = InventoryRules.NextPelbenia(Filter, +1);
        ShowFilterTexts();
        GuiControlNode.PlaySound(1);
        Rebuild(restore: false);
    }

    // The shared party swap: a key sounds first; a portrait in the party hub only rebuilds the rows.
    private void ChangeLeader(int member, bool fromKey)
    {
        if (fromKey) GuiControlNode.PlaySound(1);
        else if (_world.IsPartyHubModule) { Rebuild(restore: false); return; }

        // A key has already sounded, so the change itself is silent; a portrait press sounds only
        // after the change succeeds.
        if (!_world.ChangeLeaderFromMenu(member, picked: !fromKey)) return;
        if (!fromKey)
            GuiControlNode.PlaySound(1);
        ShowCreature();
    }
}
