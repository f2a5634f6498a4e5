using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Pelbenia.Core.Formats.Gui;
using Pelbenia.Core.Game;
using Pelbenia.Core.Input;
using Pelbenia.Core.Ui;
using Pelbenia.Core.World;
using Pelbenia.Game.Gui.Prompts;
using Pelbenia.Game.Rendering;
using Pelbenia.Game.Ui;
using Pelbenia.Game.Ui.Components;
using Pelbenia.Game.Ui.Menu;
using Pelbenia.Game.World;
using Godot;

namespace Pelbenia.Game.Gui;

/// <summary>The upgrade screens of the workbench: the category selection (upgradesel), the category's
/// item list (upgradeitems) and the slot panel (upgrade), with a crystal list opened from a slot. Shown
/// either as the GUI layouts themselves or in Pelbenia's own item station window.</summary>
public partial class UpgradeScreen : Node, IModalPrompt, IModalPadPrompt, IUpgradeModel
{
    /// <summary>strref 38455 "Add", 38456 "Remove": the slot action's hint.</summary>
    private const int AddStrRef = 38455, RemoveStrRef = 38456;
    /// <summary>The canvas the screens are added to.</summary>
    private CanvasLayer? _layer;
    /// <summary>The Pelbenia window - the root and its view - in place of the GUI screens
    /// <c>_root</c> holds, when <see cref="PelbeniaShown"/>.</summary>
    private UiRoot? _pelbeniaRoot;
    private UiItemStationScreen? _pelbeniaView;
    /// <summary>The pages drawn into the view: the selection, the item list, the sockets, the listing.</summary>
    private UpgradePages? _pages;
    /// <summary>The prompt glyphs' source, following what the player used last.</summary>
    private PromptGlyphs? _glyphs;
    private bool _pelbeniaShown;
    private const int RowHeight = 56;
    private const int GuiUpgrade = 16;
    private const float LabelStripTop = 102f;
    private const float BottomStripTop = 1.5f;
    private const float LabelStripHeight = 22f;
    private const float TextInset = 5f;
    private GameWorld _world = null!;
    private GuiResources _gui = null!;
    private ConfirmDialog? _confirm;
    private Control? _root;
    private TextureRect? _backdrop;
    private GuiView? _selection;
    private GuiView? _items;
    private GuiView? _upgrade;
    private GuiListBox? _itemList;
    private GuiListBox? _itemDescription;
    private GuiListBox? _crystalList;
    private GuiListBox? _description;
    private GuiListBox? _saberDescription;
    private Func<string, StaticModel?>? _buildModel;
    private Func<ObjectModel, Creature?>? _createBody;
    private UpgradePreview? _preview;
    private ItemObject? _previewItem;
    private readonly UiNav _nav = new();
    private readonly List<Prompt> _pelbeniaPrompts = new(4);
    private readonly List<Action> _pelbeniaActions = new(4);
    /// <summary>upgradeitems.gff BTN_UPGRADEITEM's text, or this when the layout has none.</summary>
    private string _upgradeItemLabel = "Upgrade Item";
    /// <summary>upgradesel.gff BTN_BACK's text, or this when the layout has none.</summary>
    private string _closeLabel = "Close";
    /// <summary>upgrade.gff BTN_BACK's text, or this when the layout has none.</summary>
    private string _cancelLabel = "Cancel";
    /// <summary>upgrade.gff BTN_ASSEMBLE's text, or this when the layout has none.</summary>
    private string _assembleLabel = "Assemble";

    /// <summary>The categories in the switch's order.</summary>
    private static readonly UpgradeCategory[] CategoryOrder =
    [
        UpgradeCategory.Lightsaber, UpgradeCategory.Ranged, UpgradeCategory.Melee, UpgradeCategory.Armor,
    ];
    private static readonly Prompt PrevCategory = new("", PadButton.LeftBumper);
    private static readonly Prompt NextCategory = new("", PadButton.RightBumper);
    private static readonly Color Blue = new(0f, 0.66f, 0.98f, 1f);
    private static readonly Color DarkBlue = new(0f, 0.33f, 0.49f, 1f);
    private static readonly Color Yellow = new(0.98f, 1f, 0f, 1f);
    private static readonly string[] NonSaberControls =
        ["3D_MODEL", "LBL_SLOTNAME", "LBL_UPGRADES", "LBL_UPGRADE_COUNT", "LBL_PROPERTY", "LBL_DESCBG"];
    private static readonly string[] SaberControls = ["3D_MODEL_LS", "LBL_LSSLOTNAME", "LBL_DESCBG_LS", "LB_DESC_LS"];

    /// <summary>Is the screen up in Pelbenia's window rather than the GUI layouts?</summary>
    public bool PelbeniaShown => _pelbeniaShown && _world.UpgradeScreen.IsOpen;

    /// <summary>Pelbenia's upgrade window, built once from the item station screen.</summary>
    private UiItemStationScreen? EnsurePelbenia()
    {
        // Built once and reused; later opens only show it again.
        if (_pelbeniaView is not null) return _pelbeniaView;
        // Without the layer or the GUI selection screen there is nothing to host the window, so
        // the caller falls back to the GUI layouts.
        if (_layer is null || _selection is null) return null;
        _glyphs = new PromptGlyphs(_gui.Data, InputMode.Instance);
        _pelbeniaRoot = new UiRoot { Name = "UpgradePelbenia", Visible = false };
        _layer.AddChild(_pelbeniaRoot);
        var view = UiItemStationScreen.Create();
        view.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        _pelbeniaRoot.AddChild(view);
        // The root sizes itself to the view's Window control with a 20 pixel margin.
        _pelbeniaRoot.FitTo(20f, view.GetNode<Control>("Window"));
        view.Glyphs = _glyphs;
        view.SetTabsShown(false);
        view.SetTitle(GuiLabel("upgradesel", "LBL_TITLE", "Upgrade Bench"));
        // The labels are read from the layouts only when the window is first built, so the
        // fallback strings stay in use until then.
        _upgradeItemLabel = GuiLabel("upgradeitems", "BTN_UPGRADEITEM", _upgradeItemLabel);
        _closeLabel = GuiLabel("upgradesel", "BTN_BACK", _closeLabel);
        _cancelLabel = GuiLabel("upgrade", "BTN_BACK", _cancelLabel);
        _assembleLabel = GuiLabel("upgrade", "BTN_ASSEMBLE", _assembleLabel);
        var titles = new string[CategoryOrder.Length];
        var icons = new Godot.Texture2D?[CategoryOrder.Length];
        for (var i = 0; i < CategoryOrder.Length; i++)
        {
            // First throws if a category in CategoryOrder has no entry in CategoryButtons, so the
            // two tables must list the same categories.
            var tag = CategoryButtons.First(c => c.Item3 == CategoryOrder[i]).Item1;
            titles[i] = GuiLabel("upgradesel", tag, CategoryOrder[i].ToString());
            icons[i] = UiWorkbenchArt.CategoryIcon(CategoryOrder[i], _gui);
        }
        view.Filters.SetSegments(titles);
        view.Filters.SetIcons(icons);
        view.Filters.ViewPressed += index => CategoryPressed(index);
        // Blocked is passed as a delegate so the pages read the current state at each input rather
        // than the value at construction.
        _pages = new UpgradePages(this, _world, _gui, () => Blocked, RenderPelbenia, Close,
            _buildModel, _createBody) { View = view, ClosePressed = ClosePelbeniaPressed };
        view.List.RowPressed += _pages.RowPressed;
        view.List.RowDoubleClicked += _pages.RowDoubleClicked;
        view.SlotHovered += _pages.SlotHovered;
        view.SlotExited += _pages.SlotExited;
        view.SlotPressed += _pages.SlotPressed;
        view.Prompts.PromptPressed += index =>
        {
            // The uint cast folds a negative index into the same bound check, so one comparison
            // rejects both ends; prompts and actions are filled pairwise, so the action count
            // bounds both lists.
            if (Blocked || (uint)index >= (uint)_pelbeniaActions.Count) return;
            // A disabled prompt still receives the press; it is dropped here rather than in the
            // prompt bar.
            if (!_pelbeniaPrompts[index].Disabled) _pelbeniaActions[index]();
        };
        view.Prompts.PromptHovered += _ => GuiControlNode.PlaySound(1);
        return _pelbeniaView = view;
    }

    /// <summary>A layout control's text, or <paramref name="fallback"/> when it has none.</summary>
    private string GuiLabel(string gui, string tag, string fallback)
    {
        var text = _gui.Layout(gui)?.Find(tag)?.Text;
        if (text is null) return fallback;
        var label = _gui.Text(text);
        // An empty translation counts as missing, so the fallback is shown instead of a blank
        // label.
        return label is { Length: > 0 } ? label : fallback;
    }

    /// <summary>Puts the item up in Pelbenia's window. Returns whether the item can be upgraded at all.</summary>
    private bool OpenPelbenia(ItemObject? item)
    {
        _nav.Reset();
        _pelbeniaRoot!.Visible = true;
        // Moving the root to the last child draws it above the layer's other screens.
        _pelbeniaRoot.GetParent()?.MoveChild(_pelbeniaRoot, -1);
        ModalPrompts.Opened(this);
        // A large negative scroll puts the description back at its top whatever its length.
        _pelbeniaView?.Description.ScrollBy(-1_000_000);
        // The window is shown and registered before the logic opens, so a refused item still
        // leaves the window up on the selection.
        return _world.UpgradeScreen.Open(_world, item);
    }

    /// <summary>On the selection, opens the first category that has items; then shows the page.</summary>
    private void ShowPelbeniaFirst()
    {
        if (_world.UpgradeScreen.Level == UpgradeLevel.Categories)
        {
            // None as the start with step +1 yields the first available category in order; None
            // back means no category has items.
            var first = _world.UpgradeScreen.NextAvailable(UpgradeCategory.None, +1);
            // When the category cannot open, falls through so the selection page is rendered as it
            // is.
            if (first != UpgradeCategory.None && _world.UpgradeScreen.OpenCategory(first))
            {
                LogItems();
                RenderPelbenia();
                return;
            }
        }
        // Only a session opened directly on an item is logged as a panel.
        if (_world.UpgradeScreen.Session is not null) LogPanel();
        RenderPelbenia();
    }

    /// <summary>The page's rows, logged when it opens or the category switches.</summary>
    private void LogItems()
        => ConsoleLog.Print($"upgrade: {_world.UpgradeScreen.Category}, {_world.UpgradeScreen.Rows.Count} items: {string.Join("; ", _world.UpgradeScreen.Rows.Select(RowName))}");

    /// <summary>The open upgrade panel and its slots.</summary>
    private void LogPanel()
    {
        var session = _world.UpgradeScreen.Session;
        if (session is null) return;
        ConsoleLog.Print($"upgrade: panel on {session.Item} ({session.Category}{(session.Owner is null ? "" : $", equipped on {session.Owner} slot {session.OwnerSlot}")}), slots {SlotsSummary()}");
    }

    /// <summary>Hides Pelbenia's window when the screen closes.</summary>
    private void ClosePelbenia()
    {
        // Guarded so closing with the GUI layouts up does not report the modal prompt closed
        // twice.
        if (!_pelbeniaShown) return;
        _pelbeniaShown = false;
        if (_pelbeniaRoot is not null) _pelbeniaRoot.Visible = false;
        _pages?.FreePreviews();
        // Dropping the cached slot previews makes the next open rebuild them for whatever item it
        // shows.
        _browseSlots = null;
        _browseSlotsItem = null;
        _nav.Reset();
        ModalPrompts.Closed(this);
    }

    /// <summary>Takes the window down with the screen.</summary>
    private void FreePelbenia()
    {
        // Unlike ClosePelbenia this runs unconditionally, since it is the teardown on leaving the
        // tree.
        ModalPrompts.Closed(this);
        _pages?.FreePreviews();
        _pages = null;
        // The node may already be freed with its parent layer, so it is only queued when still
        // valid.
        if (_pelbeniaRoot is not null && GodotObject.IsInstanceValid(_pelbeniaRoot)) _pelbeniaRoot.QueueFree();
        _pelbeniaRoot = null;
        _pelbeniaView = null;
        _glyphs?.Dispose();
        _glyphs = null;
        _pelbeniaShown = false;
    }

    /// <summary>Is input to the window held - the window not shown, or a confirmation up?</summary>
    private bool Blocked => !PelbeniaShown || (_confirm?.IsOpen ?? false);

    /// <summary>Brings the window up to date with the logic.</summary>
    private void RenderPelbenia()
    {
        var view = _pelbeniaView;
        if (view is null || _pages is null || !PelbeniaShown) return;
        var state = _world.UpgradeScreen;
        var category = state.Session?.Category ?? state.Category;
        // The category switch is hidden only while a session opened directly on an item is up.
        view.Filters.Visible = !state.Direct || state.Session is null;
        // IndexOf gives -1 for None, which leaves no segment current.
        view.Filters.Current = Array.IndexOf(CategoryOrder, category);
        for (var i = 0; i < CategoryOrder.Length; i++) view.Filters.SetDisabled(i, !state.Available(CategoryOrder[i]));
        view.Filters.SetPrompts(PrevCategory, NextCategory);
        _pages.Render(view);
        // Prompts and actions are cleared and refilled together so index i in one always matches
        // index i in the other.
        _pelbeniaPrompts.Clear();
        _pelbeniaActions.Clear();
        _pages.AddPrompts((prompt, action) => { _pelbeniaPrompts.Add(prompt); _pelbeniaActions.Add(action); });
        view.SetPrompts(_pelbeniaPrompts);
    }

    /// <summary>A category segment's press.</summary>
    private void CategoryPressed(int index)
    {
        // Same unsigned bound check as the prompt handler: negative and too-large indices both
        // return.
        if (Blocked || (uint)index >= (uint)CategoryOrder.Length) return;
        SwitchCategoryPelbenia(CategoryOrder[index], 0);
    }

    /// <summary>Steps to the next category that has items, from the item list.</summary>
    private void StepCategoryPelbenia(int step)
    {
        // A screen opened directly on an item never switches category.
        if (Blocked || _world.UpgradeScreen.Direct) return;
        // An open session must apply first; if the apply is refused or there are no pages, the
        // switch does not happen.
        if (_world.UpgradeScreen.Session is not null && _pages?.Apply() != true) return;
        // The apply may close the screen or leave it on another level, so the level is checked
        // after it.
        if (_world.UpgradeScreen.Level != UpgradeLevel.Items) return;
        SwitchCategoryPelbenia(_world.UpgradeScreen.NextAvailable(_world.UpgradeScreen.Category, step), 1);
    }

    /// <summary>Switches to <paramref name="category"/>'s list if it has any items, else leaves the page
    /// be.</summary>
    private void SwitchCategoryPelbenia(UpgradeCategory category, int sound)
    {
        // Sound 0 is used by a segment press, 1 by a step, so the two kinds of switch sound
        // different.
        if (category == UpgradeCategory.None || category == _world.UpgradeScreen.Category || _world.UpgradeScreen.Direct) return;
        if (_world.UpgradeScreen.Session is not null && _pages?.Apply() != true) return;
        // A refused switch still re-renders so the segments redraw with the unchanged category.
        if (!_world.UpgradeScreen.SwitchCategory(category)) { RenderPelbenia(); return; }
        GuiControlNode.PlaySound(sound);
        _pelbeniaView?.Description.ScrollBy(-1_000_000);
        LogItems();
        RenderPelbenia();
    }

    /// <summary>Close: closes the screen, whichever page it is on.</summary>
    private void ClosePelbeniaPressed()
    {
        // Close is held while the session waits on a confirmation answer.
        if (Blocked || _world.UpgradeScreen.Session?.ConfirmPending == true) return;
        GuiControlNode.PlaySound(0);
        Close();
    }

    /// <summary>Back: one page back, or closes the screen when there is none.</summary>
    private void BackPelbenia()
    {
        if (Blocked || _pages is null) return;
        // Back returns false when there is no page to go back to, which closes the screen.
        if (!_pages.Back(click: true)) Close();
    }

    /// <summary>Keys the window listens to: Q/E switch the category, the arrows move over the page and
    /// PageUp/PageDown scroll the description.</summary>
    private bool PelbeniaKey(InputEventKey key)
    {
        if (Blocked || _pages is null) return false;
        switch (key.Keycode)
        {
            case Key.Q: StepCategoryPelbenia(-1); return true;
            case Key.E: StepCategoryPelbenia(+1); return true;
            case Key.Up: _pages.StepVertical(-1); return true;
            case Key.Down: _pages.StepVertical(+1); return true;
            case Key.Left: _pages.StepHorizontal(-1); return true;
            case Key.Right: _pages.StepHorizontal(+1); return true;
            case Key.Pageup: case Key.Pagedown:
                // PageUp and PageDown scroll by 200 pixels, unlike the GUI description box's one
                // row.
                _pelbeniaView?.Description.ScrollBy(key.Keycode == Key.Pageup ? -200 : +200); return true;
        }
        return false;
    }

    bool IModalPrompt.PromptOpen => PelbeniaShown;
    void IModalPrompt.PromptAccept() => _pages?.Accept();
    void IModalPrompt.PromptCancel() => BackPelbenia();
    bool IModalPadPrompt.PromptPad(InputEvent e)
    {
        if (!PelbeniaShown) return false;
        // The pad event is always reported handled while the window is up, even when it maps to no
        // command.
        var action = _nav.Feed(e);
        if (action != UiNavCommand.None) Nav(action);
        return true;
    }

    public override void _Process(double delta)
    {
        if (!PelbeniaShown) return;
        var action = _nav.Tick(delta);
        if (action != UiNavCommand.None) Nav(action);
        // The stick scroll is scaled by the frame time: full tilt for a 1/60 s frame scrolls 15
        // pixels.
        if (_nav.Scroll != 0f && !Blocked) _pelbeniaView?.Description.ScrollBy(_nav.Scroll * (float)delta * 900f);
    }

    private void Nav(UiNavCommand command)
    {
        if (Blocked || _pages is null) return;
        switch (command)
        {
            case UiNavCommand.Up: _pages.StepVertical(-1); break;
            case UiNavCommand.Down: _pages.StepVertical(+1); break;
            case UiNavCommand.Left: _pages.StepHorizontal(-1); break;
            case UiNavCommand.Right: _pages.StepHorizontal(+1); break;
            case UiNavCommand.Accept: _pages.Accept(); break;
            case UiNavCommand.Secondary: _pages.Assemble(); break;
            case UiNavCommand.Back: BackPelbenia(); break;
            case UiNavCommand.Start: ClosePelbeniaPressed(); break;
            case UiNavCommand.PrevMember: StepCategoryPelbenia(-1); break;
            case UiNavCommand.NextMember: StepCategoryPelbenia(+1); break;
        }
    }

    /// <summary>The actions `--automate` types at the screen, on one of the window's pages.</summary>
    private bool AutomatePelbenia(string verb, string arg, int n)
    {
        if (_pages is null) return false;
        switch (verb)
        {
            // Both verbs press the segment; the window has no double-click on a category.
            case "cat" or "dcat": // cat=lightsaber|ranged|melee|armor
                var index = Array.FindIndex(CategoryOrder, c => c.ToString().Equals(arg, StringComparison.OrdinalIgnoreCase));
                if (index < 0) return false;
                CategoryPressed(index);
                return true;
            case "open" or "upgrade": _pages.OpenRow(_world.UpgradeScreen.SelectedRow); return true;
            case "row": _pages.RowPressed(n); return true;
            // The row is pressed before the double click so the selection matches the row being
            // opened.
            case "dclick": _pages.RowPressed(n); _pages.RowDoubleClicked(n); return true;
            case "hover": _pages.SlotHovered(n); return true;
            case "slot": _pages.SlotPressed(n); return true;
            // On the window, hovering a crystal choice is the same row press as selecting it.
            case "hoverpick": _pages.RowPressed(n); return true;
            case "pick": _pages.Pick(n, false, true); return true;
            case "yes" or "no": return _confirm?.Answer(verb == "yes") ?? false;
            // assemble here applies the session rather than pressing a button.
            case "assemble": _pages.Apply(); return true;
            case "back" or "cancel": BackPelbenia(); return true;
            default: return false;
        }
    }

    /// <summary>Where an automation target sits on the window: row:N, slot:N, seg:N, hint:N.</summary>
    internal Vector2? PelbeniaPoint(string target)
    {
        if (!PelbeniaShown || _pelbeniaView is not { } view) return null;
        var parts = target.Split(':');
        // The target is "kind:index" with a non-negative integer index; anything else gives no
        // point.
        if (parts.Length != 2 || !int.TryParse(parts[1], out var index) || index < 0) return null;
        Rect2 rect;
        switch (parts[0].ToLowerInvariant())
        {
            case "row" when index < view.List.Count: rect = UiItemStationScreen.WindowRect(view.List.Row(index)); break;
            // The window has six sockets; a hidden socket gives no point.
            case "slot" when index < 6 && view.Slot(index).IsVisibleInTree():
                rect = UiItemStationScreen.WindowRect(view.Slot(index)); break;
            case "seg" when index < view.Filters.Count && view.Filters.Visible:
                var to = view.Filters.GetGlobalTransformWithCanvas();
                var segment = view.Filters.Segment(index);
                // The segment rect is local to the switch, so it is mapped through the switch's
                // canvas transform; only position is transformed, size is scaled.
                rect = new Rect2(to * segment.Position, to.Scale * segment.Size);
                break;
            case "hint":
                var entry = view.Prompts.EntryRect(index);
                // An empty entry rect means the prompt at that index is not shown.
                if (entry.Size.X <= 0) return null;
                var t = view.Prompts.GetGlobalTransformWithCanvas();
                rect = new Rect2(t * entry.Position, t.Scale * entry.Size);
                break;
            default:
                return null;
        }
        // The point is the target's centre.
        return rect.Position + rect.Size / 2f;
    }

    /// <summary>The automation snapshot's upgrade line: the level, the category switch, the list, the
    /// slots and the window, built from the widgets.</summary>
    internal string DescribePelbenia()
    {
        if (!PelbeniaShown || _pelbeniaView is not { } view || _pages is null)
            return IsOpen ? "upgrade: shown=0 (the original's screens are up)" : "upgrade: shown=0";
        var state = _world.UpgradeScreen;
        var text = new StringBuilder()
            .Append($"upgrade: shown=1 level={state.Level} direct={(state.Direct ? 1 : 0)} category={state.Session?.Category ?? state.Category} ")
            .Append($"available={string.Join(",", CategoryOrder.Where(state.Available))} switch={(view.Filters.Visible ? CategoryOrder[Math.Max(0, view.Filters.Current)].ToString() : "hidden")} ")
            .Append($"locked={(state.Session is null ? 0 : 1)} list={(state.ListMode ? 1 : 0)} rows={view.List.Count} focusedrow={view.List.FocusedIndex} selectedrow={view.List.SelectedIndex} ")
            .Append($"interactive={(view.List.Interactive ? 1 : 0)} slot={state.SelectedSlot} listslot={state.ListSlot} choice={state.SelectedChoice} ")
            .Append($"item={state.Session?.Item.TemplateResRef ?? state.SelectedSource?.Item.TemplateResRef ?? "none"} upgrades=0x{(state.Session?.Item ?? state.SelectedSource?.Item)?.Upgrades ?? 0:x} ")
            .Append($"slots={string.Join(",", view.SlotOrder)} arrangement={view.Arrangement} ")
            .Append($"preview={_pages.PreviewItem?.TemplateResRef ?? "none"} input={_glyphs?.Mode} confirm={(_confirm?.IsOpen ?? false ? 1 : 0)} ")
            .Append($"{view.DescribeWindow()} desctitle=\"{view.Description.Title}\"");
        for (var i = 0; i < CategoryOrder.Length; i++)
            text.Append($"\nseg.{i}={CategoryOrder[i]}{(view.Filters.IsDisabled(i) ? " greyed" : "")}{(i == view.Filters.Current ? " current" : "")}");
        for (var i = 0; i < view.List.Count; i++)
        {
            var row = view.List.Row(i);
            text.Append($"\nrow.{i}=\"{row.ItemName}\"{(row.Detail.Length > 0 ? $" {row.Detail}" : "")}{(row.State == UiItemRowState.CantUse ? " grey" : "")}{(i == view.List.FocusedIndex ? " focused" : "")}{(i == view.List.SelectedIndex ? " selected" : "")}");
        }
        foreach (var slot in view.SlotOrder)
        {
            var socket = view.Slot(slot);
            text.Append(FormattableString.Invariant($"\nslot.{slot}={socket.State} alpha={socket.PictureAlpha:0.##} picture={(socket.Picture is null ? "none" : _pages.Picture(slot))} centre={UiItemStationScreen.Centre(UiItemStationScreen.WindowRect(socket))}"));
        }
        return text.ToString();
    }

    /// <summary>The world's upgrade state, which both views share.</summary>
    private UpgradeScreenState State => _world.UpgradeScreen;
    /// <summary>
    /// These members read straight through to the world's state, so both views always see the same
    /// level, session and list mode.
    /// </summary>
    private UpgradeLevel Level => State.Level;
    private UpgradeSession? _session => State.Session;
    private bool _listMode => State.ListMode;

    /// <summary>Is the screen up? False before <see cref="Initialize"/>.</summary>
    public bool IsOpen => _root is not null && (_root.Visible || _pelbeniaShown) && _world.UpgradeScreen.IsOpen;

    /// <summary>The open upgrade session, if any.</summary>
    public UpgradeSession? Session => _world.UpgradeScreen.Session;
    /// <summary>Fires when the screen closes.</summary>
    public event Action? Closed;
    /// <summary>Has the screen been set up to answer requests?</summary>
    internal bool AnswersRequests { get; private set; }

    /// <summary>Builds the three GUI screens and wires them up.</summary>
    public void Initialize(GameWorld world, GuiResources gui, CanvasLayer ui, ConfirmDialog confirm,
        Func<string, StaticModel?>? buildModel = null, Func<ObjectModel, Creature?>? createBody = null)
    {
        _world = world;
        _buildModel = buildModel;
        _createBody = createBody;
        _gui = gui;
        _confirm = confirm;
        _layer = ui;
        _selection = GuiView.Create(gui, "upgradesel");
        _items = GuiView.Create(gui, "upgradeitems");
        _upgrade = GuiView.Create(gui, "upgrade");
        // If any layout is missing, _root stays null, so IsOpen stays false and Open does nothing.
        if (_selection is null || _items is null || _upgrade is null) return;
        // The root stops the mouse so clicks do not reach screens under the upgrade screen.
        _root = new Control { Name = "Upgrade", Visible = false, MouseFilter = Control.MouseFilterEnum.Stop };
        _root.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        // A black field under the backdrop picture.
        var black = new ColorRect { Color = Colors.Black, MouseFilter = Control.MouseFilterEnum.Ignore };
        black.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        _root.AddChild(black);
        // The backdrop picture, stretched over the whole screen.
        _backdrop = new TextureRect { MouseFilter = Control.MouseFilterEnum.Ignore,
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.Scale };
        _backdrop.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        _root.AddChild(_backdrop);
        foreach (var page in new[] { _selection, _items, _upgrade })
        {
            page.Visible = false;
            _root.AddChild(page);
        }
        // The root is added before the pages are wired, so controls are in the tree when found.
        ui.AddChild(_root);
        SetUpSelection();
        SetUpItems();
        SetUpUpgrade();
        // Set only after a full set-up, so requests are not answered by a half-built screen.
        AnswersRequests = true;
    }

    public override void _ExitTree()
    {
        // The prompt registration is closed before the nodes are freed.
        OpenPrompts.Closed(this);
        _root?.QueueFree();
        FreePelbenia();
    }

    /// <summary>The backdrop picture's name for the window size: the loading screen's name with
    /// "load" as "back".</summary>
    public static string BackdropName(Godot.Vector2I size) => LoadingScreen.BackdropName(size).Replace("load", "back");

    /// <summary>Opens the upgrade screen on the item, or on the bench's selection with no item. Nothing
    /// if the screen is already up.</summary>
    public void Open(ItemObject? item)
    {
        // Opening over an open screen, or without the GUI root, still tells the world the screen
        // closed so a waiting caller is not left pending.
        if (_root is null || IsOpen)
        {
            _world.UpgradeScreenClosed();
            return;
        }
        // The world is paused under the dialog source until Close unpauses it.
        _world.Pause(PauseSource.Menu, GameWorld.PausedStrRef);
        // The window is used only when it is chosen for this screen and could be built; otherwise
        // the GUI layouts are.
        _pelbeniaShown = PelbeniaUi.Uses(UiScreen.Upgrade) && EnsurePelbenia() is not null;
        bool open;
        if (_pelbeniaShown)
        {
            open = OpenPelbenia(item);
        }
        else
        {
            // Falls back to the 800x600 backdrop when none matches the window size.
            _backdrop!.Texture = _gui.Texture(BackdropName(_root.GetWindow().Size)) ?? _gui.Texture("800x600back");
            _root.Visible = true;
            _root.GetParent()?.MoveChild(_root, -1);
            open = _world.UpgradeScreen.Open(_world, item);
            ShowSelection();
            // With an item the panel opens at once; a refused item stays on the selection.
            if (item is not null && open) ShowUpgrade();
        }
        if (item is not null && !open) ConsoleLog.Print($"upgrade: {item} can't be upgraded (category {UpgradeRules.Category(_world.Data, item)}, colour row {UpgradeRules.ColourRow(_world.Data, item)})");
        // Categories 1 to 4 are the four category values; a value that is not a defined category
        // would print as a number.
        ConsoleLog.Print($"upgrade: opened{(item is null ? "" : $" on {item}")}, categories {string.Join(",", Enumerable.Range(1, 4).Select(i => (UpgradeCategory)i).Where(_world.UpgradeScreen.Available))}");
        // Runs after the logic opened, since it depends on the level and session that Open set.
        if (_pelbeniaShown) ShowPelbeniaFirst();
        OpenPrompts.Opened(this, "upgrade", item?.ToString() ?? "workbench", "dismiss upgrade",
            _ => { if (!IsOpen) return "not open"; Close(); return null; });
    }

    /// <summary>Closes the screen. In Pelbenia's window an open session is applied first; if that closes
    /// the screen already, nothing more is done.</summary>
    public void Close()
    {
        if (!IsOpen) return;
        // A pending confirmation skips the apply so its answer is not overtaken.
        if (PelbeniaShown && _world.UpgradeScreen.Session is { ConfirmPending: false } && _pages is not null)
        {
            _pages.Apply();
            // Apply can close the screen itself; closing again would unpause and fire Closed
            // twice.
            if (!IsOpen) return;
        }
        // The logic closes before the preview and window go, and the world is unpaused before
        // listeners hear of the close.
        _world.UpgradeScreen.Close();
        FreePreview();
        ClosePelbenia();
        if (_root is not null) _root.Visible = false;
        _world.Unpause(PauseSource.Menu);
        _world.UpgradeScreenClosed();
        ConsoleLog.Print("upgrade: closed");
        OpenPrompts.Closed(this);
        Closed?.Invoke();
    }

    /// <summary>Shows the GUI screen of the logic's level.</summary>
    private void ShowLevel()
    {
        _selection!.Visible = Level == UpgradeLevel.Categories;
        _items!.Visible = Level == UpgradeLevel.Items;
        _upgrade!.Visible = Level == UpgradeLevel.Slots;
    }

    /// <summary>The categories, each with its button and label.</summary>
    private static readonly (string Button, string Label, UpgradeCategory Category)[] CategoryButtons =
    [
        ("BTN_LIGHTSABER", "LBL_LSABER", UpgradeCategory.Lightsaber),
        ("BTN_RANGED", "LBL_RANGED", UpgradeCategory.Ranged),
        ("BTN_MELEE", "LBL_MELEE", UpgradeCategory.Melee),
        ("BTN_ARMOR", "LBL_ARMOR", UpgradeCategory.Armor),
    ];

    private void SetUpSelection()
    {
        var page = _selection!;
        foreach (var (button, label, category) in CategoryButtons)
        if (page.Find(button) is { } swatch)
        {
            swatch.IgnoresHover = true;
            swatch.Clicked += c => CategoryClicked(category, c.DoubleClicked);
            var band = swatch.Definition.Extent;
            // A button in the upper part of the layout, top under 200, takes its label strip low
            // at 102; one lower down takes it at its top.
            swatch.TextArea = band.Top < 200 ? new Rect2(0, LabelStripTop, band.Width, LabelStripHeight)
                : new Rect2(0, BottomStripTop, band.Width, LabelStripHeight);
            // Text alignment flag as the layouts use it for these labels.
            swatch.TextAlignment = 0x12;
            if (page.Find(label) is { } caption) caption.IgnoresHover = true;
        }
        Unfocusable(page, "BTN_UPGRADEITEMS", "BTN_BACK");
        if (page.Find("BTN_UPGRADEITEMS") is { } open)
            open.Clicked += _ => OpenCategory(_world.UpgradeScreen.Remembered);
        // The back button is silent because Back plays its own sound.
        if (page.Find("BTN_BACK") is { } back) { back.ClickSilent = true; back.Clicked += _ => Back(); }
    }

    /// <summary>Greys the categories without items, shows the labels of those with, and draws the
    /// focus.</summary>
    private void ShowSelection()
    {
        foreach (var (button, label, category) in CategoryButtons)
        {
            if (_selection!.Find(button) is { } swatch) swatch.Disabled = !_world.UpgradeScreen.Available(category);
            if (_selection!.Find(label) is { } text) text.Visible = _world.UpgradeScreen.Available(category);
        }
        DrawFocus();
        ShowLevel();
    }

    /// <summary>Highlights the focused category's button in yellow, and colours the item-list button by
    /// whether the focused category has items.</summary>
    private void DrawFocus()
    {
        var focus = _world.UpgradeScreen.Focused;
        foreach (var (button, label, category) in CategoryButtons)
        {
            if (_selection!.Find(button) is not { } swatch) continue;
            // A focused category without items is drawn unfocused.
            var current = category == focus && _world.UpgradeScreen.Available(category);
            swatch.ForceHilight = current;
            swatch.TextColor = current ? Yellow : Blue;
            swatch.FrameTint = current ? Yellow : Blue;
        }
        if (_selection!.Find("BTN_UPGRADEITEMS") is { } open) open.TextColor = _world.UpgradeScreen.Available(focus) ? Blue : DarkBlue;
    }

    /// <summary>A category button's press: focuses it, and opens its item list when the logic says so.</summary>
    private void CategoryClicked(UpgradeCategory category, bool twice)
    {
        if (!_world.UpgradeScreen.Available(category)) return;
        // The logic decides whether a click opens the list, a double click or a second click on
        // the focused one.
        var open = _world.UpgradeScreen.ClickCategory(category, twice);
        DrawFocus();
        if (open) ShowItems();
    }

    /// <summary>Opens the category's item list if it has any items.</summary>
    private void OpenCategory(UpgradeCategory category)
    {
        if (_world.UpgradeScreen.OpenCategory(category)) ShowItems();
    }

    /// <summary>Fills the item list and shows the page.</summary>
    private void ShowItems()
    {
        ShowItemRows();
        ShowLevel();
        ConsoleLog.Print($"upgrade: {_world.UpgradeScreen.Category}, {_world.UpgradeScreen.Rows.Count} items: {string.Join("; ", _world.UpgradeScreen.Rows.Select(RowName))}");
    }

    private void SetUpItems()
    {
        var page = _items!;
        _itemList = page.Find("LB_ITEMS") as GuiListBox;
        if (_itemList is not null)
        {
            ItemRows(_itemList);
            // Rows are silent since SelectRow plays the sound itself, and hover is ignored so only
            // the selection highlights.
            _itemList.RowSetup = row => { row.IgnoresHover = true; row.ClickSilent = true; };
            _itemList.RowClicked += index => SelectRow(index, sound: true);
            _itemList.RowDoubleClicked += OpenRow;
        }
        _itemDescription = page.Find("LB_DESCRIPTION") as GuiListBox;
        if (_itemDescription is not null) _itemDescription.Clickable = false;
        Unfocusable(page, "BTN_UPGRADEITEM", "BTN_BACK");
        if (page.Find("BTN_UPGRADEITEM") is { } open) open.Clicked += _ => OpenRow(_world.UpgradeScreen.SelectedRow);
        if (page.Find("BTN_BACK") is { } back) { back.ClickSilent = true; back.Clicked += _ => Back(); }
    }

    /// <summary>A list's rows: item buttons of a fixed height.</summary>
    private void ItemRows(GuiListBox list)
    {
        list.RowFactory = () => new ItemButtonRow();
        list.FixedRowHeight = RowHeight;
        list.RowBound = BindRow;
    }

    /// <summary>Renders the item list and description from the logic.</summary>
    private void ShowItemRows()
    {
        ShowRows(keepScroll: false);
        // A negative row means nothing is selected and nothing is scrolled to.
        if (_world.UpgradeScreen.SelectedRow >= 0) _itemList?.EnsureVisible(_world.UpgradeScreen.SelectedRow);
        ShowRowDescription();
    }

    /// <summary>The name an item's row wears: its own name (strref 363 when it has none), with the
    /// equipped text after it when it is equipped.</summary>
    private string RowName(UpgradeSource row)
    {
        var name = row.Item.Name.Length > 0 ? row.Item.Name : _gui.String(CommonStrRefs.None);
        return row.Equipped ? name + " (" + _gui.String(CommonStrRefs.Equipped) + ")" : name;
    }

    /// <summary>Rebuilds the item list's rows from the logic.</summary>
    private void ShowRows(bool keepScroll)
    {
        if (_itemList is null) return;
        var sources = _world.UpgradeScreen.Rows;
        var rows = new List<GuiRow>(sources.Count);
        for (var i = 0; i < sources.Count; i++)
            rows.Add(new GuiRow(RowName(sources[i]), _gui.Texture(ItemRules.Icon(_world, sources[i].Item) ?? "inone"),
                Selected: i == _world.UpgradeScreen.SelectedRow, Data: sources[i].Item));
        _itemList.SetRows(rows, keepScroll);
    }

    /// <summary>Selects a list row, redrawing the list and the description.</summary>
    private void SelectRow(int index, bool sound)
    {
        if (!_world.UpgradeScreen.SelectRow(index)) return;
        RowSelected(sound);
    }

    /// <summary>Brings the list and the description up to date with the logic.</summary>
    private void RowSelected(bool sound)
    {
        if (sound) GuiControlNode.PlaySound(1);
        ShowRows(keepScroll: true);
        ShowRowDescription();
    }

    /// <summary>LB_DESCRIPTION: the selected item's description, or nothing.</summary>
    private void ShowRowDescription()
    {
        if (_itemDescription is null) return;
        _itemDescription.SetRows(_world.UpgradeScreen.SelectedSource is { } source
            ? [new GuiRow(ItemDescription.Shown(_world, source.Item))] : Array.Empty<GuiRow>());
    }

    /// <summary>Opens an item's slot panel; a refused item is logged and the list stays.</summary>
    private void OpenRow(int index)
    {
        // Only on the item list, and only for an index within the rows.
        if (Level != UpgradeLevel.Items || (uint)index >= (uint)_world.UpgradeScreen.Rows.Count) return;
        var source = _world.UpgradeScreen.Rows[index];
        switch (_world.UpgradeScreen.OpenRow(index))
        {
            case UpgradeRowOpen.Refused:
                ConsoleLog.Print($"upgrade: {source.Item} refused (no upcrystals colour row for its tag {source.Item.Tag})");
                break;
            case UpgradeRowOpen.Opened: ShowUpgrade(); break;
        }
    }

    /// <summary>Binds a list row: the item's stack size, and yellow pulsing text when selected.</summary>
    private static void BindRow(GuiControlNode node, GuiRow row)
    {
        if (node is not ItemButtonRow button) return;
        // Data that is not an item shows a stack of 1.
        button.Bind(EquipRowState.Usable, row.Data is ItemObject item ? item.StackSize : 1, 1f, false, GameKind.K1);
        button.TextColor = row.Selected ? Yellow : null;
        button.Pulse = row.Selected;
    }

    /// <summary>upgrade.gff: the slot buttons, the crystal list, the description boxes and the bench
    /// buttons.</summary>
    private void SetUpUpgrade()
    {
        var page = _upgrade!;
        for (var slot = 0; slot < 4; slot++)
        {
            var index = slot;
            // The layout has two sets of slot buttons, 3x and 4x; both are wired, and the category
            // decides which are shown.
            foreach (var tens in new[] { "3", "4" })
            if (page.Find($"BTN_UPGRADE{tens}{slot + 1}") is { } socket)
            {
                // Pointing at a slot focuses it; clicking acts on it.
                socket.Pointed += _ => SelectSlot(index);
                socket.Clicked += _ => SlotClicked(index);
            }
        }
        _crystalList = page.Find("LB_ITEMS") as GuiListBox;
        if (_crystalList is not null)
        {
            ItemRows(_crystalList);
            // A negative index is the pointer leaving the list, which keeps the current choice.
            _crystalList.RowHovered += index => { if (index >= 0) SelectChoice(index); };
            _crystalList.RowClicked += PickChoice;
        }
        _saberDescription = page.Find("LB_DESC_LS") as GuiListBox;
        if (_saberDescription is not null) _saberDescription.Clickable = false;
        _description = DescriptionList(page);

        foreach (var tag in new[] { "LBL_PROPERTY", "LBL_UPGRADES" })
        if (page.Find(tag) is { } label)
        {
            var r = label.Definition.Extent;
            // LBL_PROPERTY is inset on all four sides, LBL_UPGRADES only left and right; at width
            // 200 both get a 190 wide text area.
            var inset = tag == "LBL_PROPERTY" ? TextInset : 0f;
            label.TextArea = new Rect2(TextInset, inset, r.Width - 2 * TextInset, r.Height - 2 * inset);
        }
        Unfocusable(page, "BTN_ASSEMBLE", "BTN_BACK");
        if (page.Find("BTN_ASSEMBLE") is { } assemble)
        { assemble.ClickSilent = true; assemble.Clicked += _ => Assemble(); }
        if (page.Find("BTN_BACK") is { } back) { back.ClickSilent = true; back.Clicked += _ => Back(); }
    }

    /// <summary>The panel's description box. LB_DESC itself when it has a row prototype of its own (or
    /// neither it nor LB_DESC_LS has one); otherwise LB_DESC is hidden and a copy of it, named
    /// LB_DESC_ROWS, is built with LB_DESC_LS's row prototype fitted inside LB_DESC's extent.</summary>
    private static GuiListBox? DescriptionList(GuiView view)
    {
        if (view.Find("LB_DESC") is not GuiListBox host) return null;
        // When LB_DESC has no row prototype of its own, it borrows LB_DESC_LS's; if neither has
        // one, LB_DESC is used unchanged.
        if (host.Definition.ProtoItem is not null || view.Find("LB_DESC_LS")?.Definition.ProtoItem is not { } protoItem)
        { host.Clickable = false; return host; }
        var hostDef = host.Definition;
        // The borrowed row is inset 4 from the host's corner and 24 narrower, leaving room for the
        // scroll bar, with its own height.
        var copy = protoItem.CopyAs("PROTOITEM", -1, new GuiRect(hostDef.Extent.Left + 4,
            hostDef.Extent.Top + 4, hostDef.Extent.Width - 24, protoItem.Extent.Height));
        var def = new GuiControl { Type = hostDef.Type, Tag = "LB_DESC_ROWS", Id = hostDef.Id, Extent = hostDef.Extent,
            Border = hostDef.Border, Hilight = hostDef.Hilight, Selected = hostDef.Selected,
            Padding = hostDef.Padding, LeftScrollBar = hostDef.LeftScrollBar, ProtoItem = copy,
            ScrollBar = hostDef.ScrollBar };
        // The host is hidden so only the copy is drawn in its place.
        host.Visible = false;
        var built = view.AddControl(def) as GuiListBox;
        if (built is not null) built.Clickable = false;
        return built;
    }

    /// <summary>Takes the named controls out of keyboard focus.</summary>
    private static void Unfocusable(GuiView view, params string[] tags)
    {
        foreach (var tag in tags)
            if (view.Find(tag) is { } control) control.Focusable = false;
    }

    /// <summary>A slot's button on the panel.</summary>
    private GuiControlNode? SlotButton(int slot)
        => _session is null ? null : _upgrade!.Find("BTN_UPGRADE" + UpgradeRules.SlotSuffix(_session.Category, slot));

    private GuiControlNode? SlotPicture(int slot)
        => _session is null ? null : _upgrade!.Find("LBL_UPGRADE" + UpgradeRules.SlotSuffix(_session.Category, slot));

    /// <summary>Shows the slot panel of the open session.</summary>
    private void ShowUpgrade()
    {
        if (_session is null) return;
        ShowSlotsView();
        DrawSlotSelection();
        Refresh();
        ShowLevel();
        ConsoleLog.Print($"upgrade: panel on {_session.Item} ({_session.Category}{(_session.Owner is null ? "" : $", equipped on {_session.Owner} slot {_session.OwnerSlot}")}), slots {SlotsSummary()}");
    }

    /// <summary>The panel's slots and their crystals, for the log.</summary>
    private string SlotsSummary()
        => _session is null ? "" : string.Join(" ", _session.UsedSlots.Select(s =>
            $"[{s.Index}: row {s.Row} {s.Item?.TemplateResRef ?? "empty"}{(s.Alpha < 1f ? " dim" : "")}]"));

    /// <summary>Shows the slots view: the lightsaber's or the other categories' controls, the used slots'
    /// buttons and pictures, and no crystal list.</summary>
    private void ShowSlotsView()
    {
        if (_session is null) return;
        var upgrade = _upgrade!;
        var saber = _session.IsLightsaber;
        SetVisible(upgrade, NonSaberControls, !saber);
        if (_description is not null) _description.Visible = !saber; // no description panel for saber slots
        SetVisible(upgrade, SaberControls, saber);
        SetVisible(upgrade, new[] { "BTN_ASSEMBLE" }, true);
        // The slots a category uses decide which of the eight buttons and pictures show; the rest
        // are hidden.
        var used = UpgradeRules.UsedSlots(_session.Category).Select(s => UpgradeRules.SlotSuffix(_session.Category, s)).ToHashSet();
        foreach (var tens in new[] { "3", "4" })
        for (var i = 1; i <= 4; i++)
        {
            var present = used.Contains(tens + i);
            SetVisible(upgrade, new[] { $"BTN_UPGRADE{tens}{i}", $"LBL_UPGRADE{tens}{i}" }, present);
        }
        // The crystal list is hidden whenever the slots come back.
        if (_crystalList is not null) _crystalList.Visible = false;
    }

    /// <summary>The crystal list: the slots' views and the bench buttons leave the board.</summary>
    private void ShowListView()
    {
        var upgrade = _upgrade!;
        foreach (var tens in new[] { "3", "4" })
        for (var i = 1; i <= 4; i++)
        SetVisible(upgrade, new[] { $"BTN_UPGRADE{tens}{i}", $"LBL_UPGRADE{tens}{i}" }, false);
        // LBL_DESCBG and the description boxes are not in this list, so they stay as they were.
        SetVisible(upgrade, new[] { "3D_MODEL", "3D_MODEL_LS", "LBL_SLOTNAME", "LBL_LSSLOTNAME", "LBL_UPGRADES", "LBL_UPGRADE_COUNT", "LBL_PROPERTY", "BTN_ASSEMBLE" }, false);
        if (_crystalList is not null) _crystalList.Visible = true;
    }

    /// <summary>Shows or hides the named controls that exist on the page.</summary>
    private static void SetVisible(GuiView view, IEnumerable<string> tags, bool visible)
    {
        foreach (var tag in tags)
            if (view.Find(tag) is { } control) control.Visible = visible;
    }

    /// <summary>Focuses a slot if the logic accepts it.</summary>
    private void SelectSlot(int slot, bool sound = false)
    {
        if (!_world.UpgradeScreen.SelectSlot(slot)) return;
        SlotSelected(sound);
    }

    /// <summary>Brings the screen up to date with the focused slot.</summary>
    private void SlotSelected(bool sound)
    {
        DrawSlotSelection();
        if (sound) GuiControlNode.PlaySound(1);
        ShowSlotText();
    }

    /// <summary>Draws the logic's focused slot on the slot buttons.</summary>
    private void DrawSlotSelection()
    {
        foreach (var slot in _world.UpgradeScreen.UsedSlots)
            if (SlotButton(slot) is { } button) button.ForceHilight = slot == _world.UpgradeScreen.SelectedSlot;
    }

    /// <summary>The focused slot's name, uses and property line.</summary>
    private void ShowSlotText()
    {
        // A negative selected slot means no slot is focused, and the text is left as it was.
        if (_session is null || _world.UpgradeScreen.SelectedSlot < 0) return;
        var slot = _session.Slots[_world.UpgradeScreen.SelectedSlot];
        if (_session.IsLightsaber)
            SetText("LBL_LSSLOTNAME", slot.Item?.Name ?? _gui.String(slot.Def.NameStrRef));
        else
        {
            SetText("LBL_SLOTNAME", _gui.String(slot.Def.NameStrRef));
            SetText("LBL_UPGRADES", _gui.String(UpgradeRules.UpgradesStrRef)); // "Uses:"
            SetText("LBL_UPGRADE_COUNT", _session.Count(slot).ToString());
            SetText("LBL_PROPERTY", _session.SlotText(slot));
        }
    }

    private void SetText(string tag, string text)
    {
        if (_upgrade?.Find(tag) is { } label) label.Text = text;
    }

    /// <summary>Brings the panel up to date with the session: slot pictures, description, slot text and
    /// the preview.</summary>
    private void Refresh()
    {
        if (_session is null) return;
        foreach (var slot in _session.UsedSlots)
            if (SlotPicture(slot.Index) is { } picture)
            {
                // the slot's crystal icon, or the slot type's own empty icon
                picture.Icon = (slot.Item is not null ? ItemRules.Icon(_world, slot.Item) : slot.Def.EmptyIcon) is { } icon ? _gui.Texture(icon) : null;
                // Saber slots always draw at full opacity; other slots take the session's alpha.
                picture.IconAlpha = _session.IsLightsaber ? 1f : slot.Alpha;
            }
        ShowDescription(ItemDescription.Shown(_world, _session.Item));
        ShowSlotText();
        // The preview is rebuilt only when the session's item changes.
        if (ReferenceEquals(_session.Item, _previewItem)) return;
        ShowPreview(_session);
    }

    /// <summary>The preview room's model name.</summary>
    internal const string PreviewScene = "upgitem_light";
    /// <summary>The appearance the armour preview's body uses.</summary>
    private const int PreviewArmorAppearance = 137;

    private void ShowPreview(UpgradeSession session)
    {
        _previewItem = session.Item;
        var model = _upgrade!.Find(session.IsLightsaber ? "3D_MODEL_LS" : "3D_MODEL");
        // Without the model control or a builder the item is still recorded, so it is not retried
        // on every refresh.
        if (model is null || _buildModel is null) return;
        if (_preview is null)
        {
            var scene = _buildModel(PreviewScene);
            if (scene is null) return;
            _preview = new UpgradePreview { Name = "Preview", Scene = scene };
        }
        // The one preview node moves between the saber and the other model control as the category
        // changes.
        if (_preview.GetParent() != model) { _preview.GetParent()?.RemoveChild(_preview); model.AddChild(_preview); }
        var item = session.Item;
        var shown = PreviewModel(item, session.Category);
        // An item with no model clears the preview rather than keeping the last one.
        if (shown is null) { _preview.Clear(); return; }
        var suffix = PreviewHookSuffix(item);
        _preview.Show(shown, suffix, PreviewCentring.None);
        ConsoleLog.Print("upgrade: preview of " + item.TemplateResRef + " from camerahook" + suffix);
    }

    private Node3D? PreviewModel(ItemObject item, UpgradeCategory category)
        => BuildPreviewModel(_world, item, category == UpgradeCategory.Armor, _buildModel, _createBody);

    /// <summary>The model the preview shows for an item: for armour a body of the preview appearance
    /// wearing the item's variations, otherwise the item's weapon model in its powered pose.</summary>
    internal static Node3D? BuildPreviewModel(GameWorld world, ItemObject item, bool armour,
        Func<string, StaticModel?>? buildModel, Func<ObjectModel, Creature?>? createBody)
    {
        if (buildModel is null) return null;
        if (armour)
        {
            var look = ObjectAppearance.ForCreatureBody(world.Data, PreviewArmorAppearance, item.BodyVariation, item.TextureVariation);
            // A null appearance or body gives no preview.
            if (look is not null && createBody?.Invoke(look) is { } body)
            {
                body.Play("neutral", true, false);
                return body.Visual;
            }
            return null;
        }
        var weapon = ItemRules.WeaponModel(world, item);
        // The weapon is posed at the start of "powered".
        if (weapon is not null && buildModel(weapon) is { } pose) { pose.PoseAt("powered", 0f); return pose.Root; }
        return null;
    }

    /// <summary>The camera hook suffix in Pelbenia's window for a panel hook suffix: 41, 40 and 39 map to
    /// 2, 1 and 0.</summary>
    internal static string PelbeniaHookSuffix(string suffix) => suffix switch { "41" => "2", "40" => "1", "39" => "0", _ => suffix };

    /// <summary>The camera hook suffix for an item: its upgrade item type, with "a" for type 0 on base
    /// item 1 and type 4 on base item 20.</summary>
    private string PreviewHookSuffix(ItemObject item)
    {
        var weapon = UpgradeRules.ItemType(_world.Data, item);
        var suffix = weapon.ToString();
        // Type 0 on base item 1 and type 4 on base item 20 get their own hook; type 0 on base item
        // 1 gives "0a".
        if ((weapon == 0 && item.BaseItem == 1) || (weapon == 4 && item.BaseItem == 20)) suffix += "a";
        return suffix;
    }

    private void FreePreview()
    {
        _previewItem = null;
        if (_preview is null) return;
        _preview.Clear();
        // Detached before the free so it is not drawn under its old parent until the queue runs.
        _preview.GetParent()?.RemoveChild(_preview);
        _preview.QueueFree();
        _preview = null;
    }

    /// <summary>Fills the visible panel's description box.</summary>
    private void ShowDescription(string text)
    {
        GuiListBox? list = _session?.IsLightsaber == true ? _saberDescription : _description;
        if (list is null) return;
        list.SetRows(text.Length > 0 ? [new GuiRow(text)] : Array.Empty<GuiRow>());
    }

    /// <summary>A slot button's press: opens the crystal list or toggles the slot; a toggle that needs
    /// the feat question asks it first. Ignored while a confirmation is up.</summary>
    private void SlotClicked(int slot)
    {
        var session = _session;
        // Slot clicks are ignored while a confirmation is up.
        if (session is null || (_confirm?.IsOpen ?? false)) return;
        var act = _world.UpgradeScreen.ClickSlot(slot);
        if (act == UpgradeSlotClick.Ignored) return;
        // The slot is drawn focused before the list opens or the toggle is reported.
        SlotSelected(sound: false);
        if (act == UpgradeSlotClick.CrystalList) { ShowCrystalList(); return; }
        var toggle = _world.UpgradeScreen.LastToggle;
        ConsoleLog.Print($"upgrade: slot {slot} {toggle}, Upgrades 0x{session.Item.Upgrades:x}");
        if (toggle == UpgradeToggle.ConfirmFeat)
        {
            var text = _gui.String(UpgradeRules.FeatWarningStrRef);
            ConsoleLog.Print($"upgrade: message \"{text}\"");
            // With no dialog the feat question counts as answered yes.
            if (_confirm is null) session.ConfirmFeat(true);
            else
            {
                // The answer arrives later, so the panel refreshes in the callback; the return
                // skips the refresh below.
                _confirm.Show(text, true, yes =>
                {
                    var done = session.ConfirmFeat(yes);
                    ConsoleLog.Print("upgrade: feat question answered " + (yes ? "yes" : "no") + ": " + (done ? "installed" : "not installed"));
                    Refresh();
                });
                return;
            }
        }
        Refresh();
    }

    /// <summary>Opens the panel's crystal list.</summary>
    private void ShowCrystalList()
    {
        ShowListView();
        ShowChoices(keepScroll: false);
        ShowDescription("");
        ConsoleLog.Print($"upgrade: crystal list for slot {_world.UpgradeScreen.ListSlot}: {string.Join("; ", _world.UpgradeScreen.Choices.Select(ChoiceName))}");
    }

    /// <summary>A crystal choice's name; strref 363 for an empty choice.</summary>
    private string ChoiceName(CrystalChoice choice) => choice.Item?.Name ?? _gui.String(CommonStrRefs.None);

    /// <summary>Builds the panel's crystal list from the logic's choices.</summary>
    private void ShowChoices(bool keepScroll)
    {
        if (_crystalList is null) return;
        var sources = _world.UpgradeScreen.Choices;
        var rows = new List<GuiRow>(sources.Count);
        for (var i = 0; i < sources.Count; i++)
        {
            var crystal = sources[i].Item;
            rows.Add(new GuiRow(ChoiceName(sources[i]), _gui.Texture(crystal is not null ? ItemRules.Icon(_world, crystal) ?? "inone" : "inone"),
                Selected: i == _world.UpgradeScreen.SelectedChoice, Data: crystal));
        }
        _crystalList.SetRows(rows, keepScroll);
    }

    /// <summary>Selects a crystal row if the logic accepts it.</summary>
    private void SelectChoice(int index)
    {
        if (!_world.UpgradeScreen.SelectChoice(index)) return;
        ChoiceSelected();
    }

    /// <summary>Brings the crystal list and its description up to date with the logic.</summary>
    private void ChoiceSelected()
    {
        ShowChoices(keepScroll: true);
        ShowDescription(_world.UpgradeScreen.ChoiceDescription(_gui.String(CommonStrRefs.NoDescription)));
    }

    /// <summary>A crystal row's press: the logic picks, and the slots come back.</summary>
    private void PickChoice(int index)
    {
        // Picks only in list mode with a session and a valid index; the name and slot are read
        // before the pick changes them.
        if (!_listMode || _session is null || (uint)index >= (uint)_world.UpgradeScreen.Choices.Count) return;
        var name = ChoiceName(_world.UpgradeScreen.Choices[index]);
        var slot = _world.UpgradeScreen.ListSlot;
        // A null result from the pick counts as no change.
        var installed = _world.UpgradeScreen.PickChoice(index) == true;
        ConsoleLog.Print($"upgrade: picked {name} for slot {slot}: {(installed ? "changed" : "no change")}, item {_session.Item.TemplateResRef}, Upgrades 0x{_session.Item.Upgrades:x}");
        CrystalListClosed();
    }

    /// <summary>The slots come back with the pick drawn.</summary>
    private void CrystalListClosed()
    {
        ShowSlotsView();
        SlotSelected(sound: false);
        Refresh();
    }

    /// <summary>BTN_ASSEMBLE: writes the slots back to the item.</summary>
    private void Assemble()
    {
        // Held in list mode and while a confirmation is up.
        if (_session is null || _listMode || (_confirm?.IsOpen ?? false)) return;
        GuiControlNode.PlaySound(GuiUpgrade);
        // A null result means the assembly neither closed nor returned, so the panel stays.
        if (_world.UpgradeScreen.Assemble() is { } close) Returned(close, "assembled");
    }

    /// <summary>Leaves the session: logs where the item went, then closes or goes back to the list.</summary>
    private void Returned(bool close, string how)
    {
        FreePreview();
        if (_world.UpgradeScreen.LastReturn is { } back)
            ConsoleLog.Print($"upgrade: {how} {back.Item} (Upgrades 0x{back.Item.Upgrades:x}), {(back.Owner is not null ? $"equipped on {back.Owner} slot {back.Slot}" : "in the party inventory")}");
        // Otherwise the session returns to the item list, whose rows are rebuilt for the changed
        // item.
        if (close) Close();
        else
        {
            ShowItemRows();
            ShowLevel();
        }
    }

    /// <summary>Backs off one page, or closes from the selection.</summary>
    public void Back()
    {
        if (!IsOpen || (_confirm?.IsOpen ?? false)) return;
        GuiControlNode.PlaySound(0);
        switch (_world.UpgradeScreen.Back())
        {
            // Any other result leaves the page unchanged.
            default: return;
            case UpgradeBack.Close: Close(); break;
            case UpgradeBack.Categories: ShowLevel(); break;
            case UpgradeBack.ListClosed: CrystalListClosed(); break;
            // A screen opened directly on an item closes on cancel; otherwise it returns to the
            // list.
            case UpgradeBack.Cancelled: Returned(_world.UpgradeScreen.Direct, "cancelled"); break;
        }
    }

    /// <summary>Keys on the GUI screens: Escape backs off, Enter opens or picks what is focused, the
    /// arrows step through the list, the crystal list or the slots, and PageUp/PageDown scroll the
    /// description. In Pelbenia's window the keys go to <see cref="PelbeniaKey"/>.</summary>
    public override void _UnhandledInput(InputEvent @event)
    {
        if (!IsOpen || (_confirm?.IsOpen ?? false) || @event is not InputEventKey { Pressed: true } key) return;
        // Held-key repeats are dropped except the arrows in the window.
        if (key.Echo && (!_pelbeniaShown || key.Keycode is not (Key.Down or Key.Up or Key.Left or Key.Right))) return; // held arrows repeat in the window only
        // In the window, keys it does not take are left for other handlers.
        if (_pelbeniaShown) { if (PelbeniaKey(key)) GetViewport().SetInputAsHandled(); return; }
        switch (key.Keycode)
        {
            case Key.Escape: Back(); break;
            case Key.Enter: case Key.KpEnter:
                if (Level == UpgradeLevel.Categories) OpenCategory(_world.UpgradeScreen.Remembered);
                else if (Level == UpgradeLevel.Items) OpenRow(_world.UpgradeScreen.SelectedRow);
                else if (_listMode) PickChoice(_world.UpgradeScreen.SelectedChoice);
                else SlotClicked(_world.UpgradeScreen.SelectedSlot);
                break;
            case Key.Up: case Key.Down:
                var step = key.Keycode == Key.Up ? -1 : +1;
                // An empty list ignores the step.
                if (Level == UpgradeLevel.Items && _world.UpgradeScreen.Rows.Count > 0)
                {
                    if (_world.UpgradeScreen.StepRow(step)) RowSelected(sound: true);
                    // Scrolled into view even when the step was refused at the end of the list.
                    _itemList?.EnsureVisible(_world.UpgradeScreen.SelectedRow);
                }
                else if (Level == UpgradeLevel.Slots && _listMode && _world.UpgradeScreen.Choices.Count > 0)
                {
                    if (_world.UpgradeScreen.StepChoice(step)) ChoiceSelected();
                    _crystalList?.EnsureVisible(_world.UpgradeScreen.SelectedChoice);
                }
                break;
            case Key.Left: case Key.Right:
                // Left and Right act only on the slots; elsewhere the key is left unhandled.
                if (Level != UpgradeLevel.Slots || _listMode || _session is null) return;
                if (_world.UpgradeScreen.StepSlot(key.Keycode == Key.Left)) SlotSelected(sound: true);
                break;
            case Key.Pageup: case Key.Pagedown:
                var box = Level == UpgradeLevel.Items ? _itemDescription : _session?.IsLightsaber == true ? _saberDescription : _description;
                // The GUI boxes scroll by one row per key.
                box?.ScrollBy(key.Keycode == Key.Pageup ? -1 : +1);
                break;
            default: return;
        }
        GetViewport().SetInputAsHandled();
    }

    /// <summary>The automation protocol's actions on the screen ("verb" or "verb=arg"). Returns whether
    /// the action applied.</summary>
    public bool Automate(string action)
    {
        if (!IsOpen) return false;
        var parts = action.Split('=');
        var verb = parts[0].ToLowerInvariant();
        var arg = parts.Length > 1 ? parts[1] : "";
        // A non-numeric argument becomes -1, which every index check rejects.
        var n = int.TryParse(arg, out var parsed) ? parsed : -1;
        if (_pelbeniaShown) return AutomatePelbenia(verb, arg, n);
        switch (verb)
        {
            // cat clicks the category's button once, dcat double-clicks it
            case "cat" or "dcat":
                var swatch = CategoryButtons.FirstOrDefault(c => c.Category.ToString().Equals(arg, StringComparison.OrdinalIgnoreCase));
                // cat only works on the selection page and for a category named in the table.
                if (swatch.Button is null || Level != UpgradeLevel.Categories || _selection!.Find(swatch.Button) is not { } category) return false;
                if (verb == "dcat") category.DoubleClick(); else category.ClickAt();
                return true;
            case "open":
                _selection?.Find("BTN_UPGRADEITEMS")?.Click();
                return true;
            case "row" or "dclick":
                // On other levels the count is 0, so any row index is refused.
                return ClickRow(_itemList, Level == UpgradeLevel.Items ? _world.UpgradeScreen.Rows.Count : 0, n, twice: verb == "dclick");
            case "upgrade":
                _items?.Find("BTN_UPGRADEITEM")?.Click();
                return true;
            case "slot" or "hover":
                if (Level != UpgradeLevel.Slots || SlotButton(n) is not { } slot || !slot.Visible) return false;
                if (verb == "hover") slot.PointAt(); else slot.ClickAt();
                return true;
            case "pick" or "hoverpick":
                if (!_listMode || _crystalList is null || n < 0 || n >= _world.UpgradeScreen.Choices.Count) return false;
                _crystalList.EnsureVisible(n);
                // Rows hold only the visible part of the list, so the choice index is turned into
                // a row position after scrolling.
                var at = n - _crystalList.FirstVisible;
                if (at < 0 || at >= _crystalList.Rows.Count || _crystalList.Rows[at] is not { } row || !row.Visible) return false;
                if (verb == "pick") row.ClickAt(); else row.PointAt();
                return true;
            case "yes" or "no":
                return _confirm?.Answer(verb == "yes") ?? false;
            case "assemble":
                _upgrade?.Find("BTN_ASSEMBLE")?.Click();
                return true;
            case "cancel":
                _upgrade?.Find("BTN_BACK")?.Click();
                return true;
            case "back":
                Back();
                return true;
            default:
                return false;
        }
    }

    /// <summary>Clicks a list row, scrolling it into view first; <paramref name="twice"/> points at it
    /// and double-clicks.</summary>
    private static bool ClickRow(GuiListBox? list, int count, int index, bool twice)
    {
        if (list is null || index < 0 || index >= count) return false;
        list.EnsureVisible(index);
        var at = index - list.FirstVisible;
        // A row still out of view or hidden after scrolling is not clicked.
        if (at < 0 || at >= list.Rows.Count || list.Rows[at]?.Visible != true) return false;
        if (twice) { list.Rows[at]!.PointAt(); list.Rows[at]!.DoubleClick(); }
        else list.Rows[at]!.ClickAt();
        return true;
    }

    /// <summary>An item's name, or strref 363 when it has none.</summary>
    private string ChoiceName(ItemObject? item) => item is { Name.Length: > 0 } ? item.Name : _gui.String(CommonStrRefs.None);

    string IUpgradeModel.LogTag => "upgrade";

    UpgradeLevel IUpgradeModel.Level => _world.UpgradeScreen.Level;
    bool IUpgradeModel.Direct => _world.UpgradeScreen.Direct;
    bool IUpgradeModel.ListMode => _world.UpgradeScreen.ListMode;
    ItemObject? IUpgradeModel.SessionItem => _world.UpgradeScreen.Session?.Item;
    bool IUpgradeModel.ConfirmPending => _world.UpgradeScreen.Session?.ConfirmPending == true;

    IReadOnlyList<UpgradeSource> IUpgradeModel.Rows => _world.UpgradeScreen.Rows;
    int IUpgradeModel.SelectedRow => _world.UpgradeScreen.SelectedRow;
    UpgradeSource? IUpgradeModel.SelectedSource => _world.UpgradeScreen.SelectedSource;
    bool IUpgradeModel.SelectRow(int index) => _world.UpgradeScreen.SelectRow(index);

    /// <summary>
    /// The item argument is not used; the session's category, or else the list's, is returned.
    /// </summary>
    UpgradeCategory IUpgradeModel.CategoryOf(ItemObject item) => _world.UpgradeScreen.Session?.Category ?? _world.UpgradeScreen.Category;
    int[] IUpgradeModel.SlotOrder(UpgradeCategory category) => category == UpgradeCategory.None ? [] : UpgradeRules.UsedSlots(category);
    SlotArrangement IUpgradeModel.Arrangement(UpgradeCategory category) => category switch
    {
        UpgradeCategory.Lightsaber => SlotArrangement.SaberRow,
        _ => SlotArrangement.Row,
    };
    int IUpgradeModel.SelectedSlot => _world.UpgradeScreen.SelectedSlot;
    int IUpgradeModel.ListSlot => _world.UpgradeScreen.ListSlot;
    bool IUpgradeModel.SelectSlot(int slot) => _world.UpgradeScreen.SelectSlot(slot);

    // Slot previews for an item and category, kept until the item, its upgrades or the category change.
    private UpgradeSlotPreview[]? _browseSlots;
    private ItemObject? _browseSlotsItem;
    private int _browseSlotsUpgrades;
    private UpgradeCategory _browseSlotsCategory;

    UpgradeSlotPreview[] IUpgradeModel.BrowseSlots(ItemObject item, UpgradeCategory category)
    {
        // The cache is keyed on the item reference, its upgrade bits and the category; any change
        // rebuilds the previews.
        if (!ReferenceEquals(item, _browseSlotsItem) || item.Upgrades != _browseSlotsUpgrades
            || category != _browseSlotsCategory || _browseSlots is null)
        {
            _browseSlotsItem = item;
            _browseSlotsUpgrades = item.Upgrades;
            _browseSlotsCategory = category;
            _browseSlots = UpgradeRules.PreviewSlots(_world.Data, item, category);
        }
        return _browseSlots;
    }

    float[] IUpgradeModel.BrowseAlpha(ItemObject item, UpgradeCategory category) => UpgradeRules.PreviewAlpha(_world, item, category);
    string? IUpgradeModel.EmptyIcon(UpgradeCategory category, int slot) => UpgradeTables.Slot(category, slot).EmptyIcon;
    string? IUpgradeModel.EmptyArt(UpgradeCategory category, int slot) => UiWorkbenchArt.K1Name(category, slot);

    (string Icon, float Alpha, bool Empty) IUpgradeModel.SessionSlot(int slot)
    {
        // Callers must only ask while a session is open.
        var session = _world.UpgradeScreen.Session!;
        var source = session.Slots[slot];
        return ((source.Item is not null ? ItemRules.Icon(_world, source.Item) : source.Def.EmptyIcon) ?? "",
            session.IsLightsaber ? 1f : source.Alpha, source.Item is null);
    }

    (string Title, string Detail) IUpgradeModel.SlotLine()
    {
        var state = _world.UpgradeScreen;
        var session = state.Session;
        if (session is null) return ("", "");
        // In list mode the title is the listed slot's name with no detail.
        if (state.ListMode && state.ListSlot >= 0) return (_gui.String(session.Slots[state.ListSlot].Def.NameStrRef), "");
        return ((IUpgradeModel)this).SlotLineFor(state.SelectedSlot);
    }

    (string Title, string Detail) IUpgradeModel.SlotLineFor(int index)
    {
        var session = State.Session;
        // Out-of-range or negative slot indices give an empty line.
        if (session is null || (uint)index >= (uint)session.Slots.Length) return ("", "");
        var source = session.Slots[index];
        // a lightsaber slot's title is its chosen crystal's name, and it has no uses line
        var title = session.IsLightsaber ? source.Item?.Name ?? _gui.String(source.Def.NameStrRef) : _gui.String(source.Def.NameStrRef);
        return (title, session.IsLightsaber ? "" : $"{_gui.String(UpgradeRules.UpgradesStrRef)} {session.Count(source)}"); // "Uses:"
    }

    string IUpgradeModel.ItemName(ItemObject item) => ChoiceName(item);
    string IUpgradeModel.EquippedText => "(" + _gui.String(CommonStrRefs.Equipped) + ")";
    bool IUpgradeModel.SessionEquipped => _world.UpgradeScreen.Session?.Owner is not null;
    string IUpgradeModel.ListDescription() => _world.UpgradeScreen.ChoiceDescription(_gui.String(CommonStrRefs.NoDescription));

    string IUpgradeModel.SessionDescription()
    {
        var state = _world.UpgradeScreen;
        var session = state.Session!;
        var text = ItemDescription.Shown(_world, session.Item);
        if (!session.IsLightsaber && state.SelectedSlot >= 0)
            if (session.SlotText(session.Slots[state.SelectedSlot]) is { Length: > 0 } slotText) text = slotText + "\n\n" + text;
        return text;
    }

    string IUpgradeModel.RowDescription() => _world.UpgradeScreen.SelectedSource is { } source
        ? ItemDescription.Shown(_world, source.Item) : "";
    int IUpgradeModel.CandidateCount => _world.UpgradeScreen.Choices.Count;
    UpgradeCandidateRow IUpgradeModel.Candidate(int index)
    {
        var choice = _world.UpgradeScreen.Choices[index];
        return new UpgradeCandidateRow(choice.Item, choice.Current, false);
    }

    int IUpgradeModel.SelectedCandidate => _world.UpgradeScreen.SelectedChoice;
    bool IUpgradeModel.SelectCandidate(int index) => _world.UpgradeScreen.SelectChoice(index);

    UpgradeRowOpen IUpgradeModel.OpenRow(int index)
    {
        var source = _world.UpgradeScreen.Rows[index];
        var opened = _world.UpgradeScreen.OpenRow(index);
        if (opened == UpgradeRowOpen.Refused)
            ConsoleLog.Print($"upgrade: {source.Item} refused (no upcrystals colour row for its tag {source.Item.Tag})");
        return opened;
    }

    void IUpgradeModel.LogPanel() => LogPanel();

    UpgradeSlotAct IUpgradeModel.Act(int slot)
    {
        var session = _world.UpgradeScreen.Session;
        if (session is null) return UpgradeSlotAct.Ignored;
        var act = _world.UpgradeScreen.ClickSlot(slot);
        if (act == UpgradeSlotClick.Ignored) return UpgradeSlotAct.Ignored;
        if (act == UpgradeSlotClick.CrystalList) return UpgradeSlotAct.List;
        var toggle = _world.UpgradeScreen.LastToggle;
        ConsoleLog.Print($"upgrade: slot {slot} {toggle}, Upgrades 0x{session.Item.Upgrades:x}");
        if (toggle == UpgradeToggle.ConfirmFeat)
        {
            var text = _gui.String(UpgradeRules.FeatWarningStrRef);
            ConsoleLog.Print($"upgrade: message \"{text}\"");
            if (_confirm is null) session.ConfirmFeat(true);
            else _confirm.Show(text, true, yes =>
            {
                var done = session.ConfirmFeat(yes);
                ConsoleLog.Print("upgrade: feat question answered " + (yes ? "yes" : "no") + ": " + (done ? "installed" : "not installed"));
                RenderPelbenia();
            });
        }
        return UpgradeSlotAct.Toggled;
    }

    void IUpgradeModel.LogList() => ConsoleLog.Print($"upgrade: crystal list for slot {_world.UpgradeScreen.ListSlot}: {string.Join("; ", _world.UpgradeScreen.Choices.Select(ChoiceName))}");

    void IUpgradeModel.Pick(int index, bool viaOk)
    {
        // Callers must only pick while a session is open and index is within the choices.
        var session = _world.UpgradeScreen.Session!;
        var name = ChoiceName(_world.UpgradeScreen.Choices[index]);
        var slot = _world.UpgradeScreen.ListSlot;
        var installed = _world.UpgradeScreen.PickChoice(index) == true;
        ConsoleLog.Print($"upgrade: picked {name} for slot {slot}: {(installed ? "changed" : "no change")}, item {session.Item.TemplateResRef}, Upgrades 0x{session.Item.Upgrades:x}");
    }

    void IUpgradeModel.CloseList() => State.Back();
    bool? IUpgradeModel.Assemble() => State.Assemble();

    void IUpgradeModel.LogReturned(string how)
    {
        if (_world.UpgradeScreen.LastReturn is { } back)
            ConsoleLog.Print($"upgrade: {how} {back.Item} (Upgrades 0x{back.Item.Upgrades:x}), {(back.Owner is not null ? $"equipped on {back.Owner} slot {back.Slot}" : "in the party inventory")}");
    }

    string IUpgradeModel.UpgradesKey(ItemObject item) => item.Upgrades.ToString(CultureInfo.InvariantCulture);

    string IUpgradeModel.OkLabel => _gui.String(CommonStrRefs.Ok);
    string IUpgradeModel.CancelLabel => _cancelLabel;
    string IUpgradeModel.AssembleLabel => _assembleLabel;
    string IUpgradeModel.UpgradeItemLabel => _upgradeItemLabel;
    string IUpgradeModel.CloseLabel => _closeLabel;

    (string Label, bool Active) IUpgradeModel.ActHint()
    {
        var state = _world.UpgradeScreen;
        var session = state.Session;
        if (session is null) return ("", false);
        var slot = state.SelectedSlot >= 0 ? session.Slots[state.SelectedSlot] : null;
        return (session.IsLightsaber ? _gui.String(CommonStrRefs.Select) : _gui.String(slot?.Item is not null ? RemoveStrRef : AddStrRef),
            slot is not null && (session.IsLightsaber || slot.Item is not null || session.Count(slot) > 0));
    }

    string IUpgradeModel.HookSuffix(ItemObject item, bool tall)
    {
        var suffix = PreviewHookSuffix(item);
        // The short window maps suffixes through PelbeniaHookSuffix; the tall window turns only
        // "39" into "41".
        if (!tall) return PelbeniaHookSuffix(suffix);
        return suffix == "39" ? "41" : suffix;
    }

    PreviewCentring IUpgradeModel.Centring(UpgradeCategory category, bool tall)
    {
        // The tall window always centres fully; the short one centres armour horizontally only.
        if (tall) return PreviewCentring.Full;
        return category == UpgradeCategory.Armor ? PreviewCentring.Horizontal : PreviewCentring.None;
    }
}
