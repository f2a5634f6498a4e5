/*
 * Runs the action bar of the heads-up display and exposes targeting, layout and debug state that
 * other HUD views read. InitActionBar wires click, arrow and wheel handlers for six boxes.
 * UpdateActionBar then runs every frame: it rebuilds the box entries and icon textures only when
 * the leader or the bar signature changes, and recomputes each box's slot state, alpha and
 * description text. Clicks, wheel steps and keys go through UseBarEntry and StepBarBox, which
 * share _bar, _barFlash and BarMemory with the per-frame update. Boxes 4 and 5 are the form and
 * behaviour boxes; PresetFormBox seeds their shown entries from the leader.
 */
using System.Text;
using Pelbenia.Core.Game;
using Pelbenia.Core.World;
using Pelbenia.Game.Ui;
using Pelbenia.Game.Ui.Components;
using Pelbenia.Game.World;
using Godot;

namespace Pelbenia.Game.Gui;

/// <summary>The heads-up display.</summary>
public partial class Hud : Node, IHudPadSource
{
    /// <summary>
    /// The leader for which PresetFormBox last ran; together with _menuClosed it makes the preset
    /// run again after a leader change or after a menu closes.
    /// </summary>
    CreatureObject? _formPresetLeader;
    bool _menuClosed;
    /// <summary>
    /// Only sets a flag; the next UpdateActionBar call sees it and presets the form and behaviour
    /// boxes again.
    /// </summary>
    void OnMenuClosed() => _menuClosed = true;

    #region Action bars
    const float FlashSeconds = 0.1f;                   // a used slot dims for a tenth of a second, then lights again

    ActionBarMemory BarMemory => _memory.Bar;

    /// <summary>
    /// Signature from ActionBar.Signature at the last rebuild; with _barLeader it decides when _bar
    /// and _barIcons are rebuilt instead of reused.
    /// </summary>
    int _barKey;
    CreatureObject? _barLeader;
    /// <summary>
    /// Layout rectangles of the description label and its backing, captured when the view size
    /// changes; ShowBarText resizes from these, so repeated resizing does not compound.
    /// </summary>
    Rect2 _descRect;
    Rect2 _descBackRect;
    /// <summary>
    /// View size at the last capture; a different size triggers a new capture of both rectangles.
    /// </summary>
    Vector2 _descViewSize;
    KeyBindings? _keys;
    /// <summary>
    /// Per-box part arrays for BarPartLit, built on first use and not rebuilt afterwards.
    /// </summary>
    GuiControlNode[][]? _barPartNodes;
    PelbeniaHud? _pelbenia;
    CanvasLayer? _uiLayer;
    string? _pressText;
    HudPadSelection _padSelection;
    bool _padStealth;
    const string NoActionIcon = "i_noaction";
    const uint NoActionStrRef = 32236;
    string? _noActionLabel;
    const float K1SwitchWeaponsZoom = 0.85f;
    static (string, Texture2D)? _tslSwitchWeaponsIcon;
    OriginalPadHud? _padHud;
    bool _padLayoutExists;
    string? _padStealthLabel;

    /// <summary>
    /// Selects where hover and description text come from: the Pelbenia view pointer and BarText,
    /// or the original controls drawn through ShowBarText.
    /// </summary>
    public bool UsesPelbeniaView { get; private set; }

    /// <summary>
    /// Box 4 uses the controls numbered 5 and box 5 those numbered 4; boxes 0 to 3 keep their own
    /// number, so box 4's button is "BTN_ACTION5".
    /// </summary>
    static int ControlNumber(int box) => box switch
    {
        4 => 5,
        5 => 4,
        _ => box,
    };

    /// <summary>Whether any shown part of a box is lit.</summary>
    bool BarPartLit(int box)
    {
        // Six boxes are built, matching the box loops elsewhere, so any box index from 0 to 5 can
        // be looked up.
        _barPartNodes ??= [.. Enumerable.Range(0, 6).Select(b => BarParts(b).ToArray())];
        foreach (var node in _barPartNodes[box])
            if (node.Visible && node.Lit)
                return true;
        return false;
    }

    /// <summary>
    /// Requires _view and _world to be set, because the key bindings and every control lookup
    /// depend on them.
    /// </summary>
    void InitActionBar()
    {
        _keys = new KeyBindings(_world.Data);
        foreach (var arrow in ActionArrows) SetVisible(arrow, false);
        SetVisible("LBL_ACTIONDESC", false);
        SetVisible("LBL_ACTIONDESCBG", false);
        // The description label and its backing are made unclickable so they do not take clicks
        // meant for controls beneath them.
        if (_view.Find("LBL_ACTIONDESC") is { } desc) desc.Clickable = false;
        if (_view.Find("LBL_ACTIONDESCBG") is { } backing) backing.Clickable = false;
        {
            // Buttons past the first four stay half faded and do not scroll.
            for (var number = 4; _view.Find(Numbered("BTN_ACTION", number)) is { } spare; number++)
            {
                spare.Modulate = new Color(1, 1, 1, 0.5f);
                SetVisible(Numbered("BTN_ACTIONUP", number), false);
                SetVisible(Numbered("BTN_ACTIONDOWN", number), false);
            }
            for (var box = 0; box < 6; box++)
            {
                // The loop variable is copied because C# for-loop closures share one variable;
                // without the copy every handler would see box 6.
                var slot = box;
                var numbered = ControlNumber(box);
                var use = _view.Find(Numbered("BTN_ACTION", numbered));
                if (use != null)
                {
                    use.ClickSilent = true;
                    // A click uses whichever entry the box currently shows; holding the
                    // alternate-actions binding passes shift through.
                    use.Clicked += _ => UseBarBox(slot, ShiftHeld());
                }
                if (_view.Find(Numbered("LBL_ACTION", numbered)) is { } label)
                {
                    label.ClickSilent = true;
                    label.Clicked += _ => UseBarBox(slot, ShiftHeld());
                }
                if (_view.Find(Numbered("BTN_ACTIONUP", numbered)) is { } up)
                {
                    up.ClickSilent = true;
                    up.Clicked += _ => ScrollBarBox(slot, -1);
                }
                if (_view.Find(Numbered("BTN_ACTIONDOWN", numbered)) is { } down)
                {
                    down.ClickSilent = true;
                    down.Clicked += _ => ScrollBarBox(slot, +1);
                    // Centring the pivot makes the 180-degree turn happen in place instead of
                    // swinging the arrow off its position.
                    down.PivotOffset = down.Size / 2;
                    down.RotationDegrees = 180;   // the down arrow is the same art turned round
                }
                foreach (var part in BarParts(slot))
                {
                    // Parts without a parent control are tied to the box's button, and a wheel
                    // step over any part scrolls that box.
                    if (!ReferenceEquals(part, use) && part.ParentControl == null) part.ParentControl = use;
                    part.Wheel += (_, step) => ScrollBarBox(slot, step);
                }
            }
        }
    }

    /// <summary>Copies the first box's controls one step to the left of it as the form box, where forms exist and the layout has none.</summary>
    void AddK1FormBox()
    {
        // Nothing is added for the TSL layout, when forms are unavailable, or when the layout
        // already has a control numbered for box 4.
        if (TslLayout || !Forms.Available(_world) || _view.Find(Numbered("BTN_ACTION", ControlNumber(4))) != null) return;
        if (_view.Find("BTN_ACTION0") is not { } first || _view.Find("BTN_ACTION1") is not { } second) return;
        // Spacing between the first two boxes, so the copies land one box further left; with box 0
        // at Left 100 and box 1 at Left 160, step is 60 and the copies sit at Left 40.
        var step = second.Definition.Extent.Left - first.Definition.Extent.Left;
        var number = ControlNumber(4);
        foreach (var tag in BarPartTags)
        {
            if (_view.Find(tag + "0") is not { } source) continue;
            var extent = source.Definition.Extent;
            extent = extent with { Left = extent.Left - step };
            // Each copy is named with the number ControlNumber gives box 4, so BarParts(4) and the
            // other lookups find it.
            var copy = _view.AddControl(source.Definition.CopyAs(tag + number, -1, extent, null, null));
            _view.AnchorAs(copy, source);
        }
    }

    /// <summary>
    /// False when the bindings are not built yet, so Shift is never reported before InitActionBar
    /// runs.
    /// </summary>
    bool ShiftHeld() => _keys?.IsHeld("AlternateActions", InputContexts.PC) == true;

    IEnumerable<GuiControlNode> BarParts(int box) => new[] { "BTN_ACTION", "LBL_ACTION", "BTN_ACTIONUP", "BTN_ACTIONDOWN" }
            .Select(t => _view.Find(t + ControlNumber(box)))
            .OfType<GuiControlNode>();

    /// <summary>
    /// A negative result means the box shows nothing; callers check index &gt;= 0 before they index
    /// _bar.
    /// </summary>
    int ShownIndex(int box) => BarMemory.ShownIndex(box, _bar[box]);

    void UpdateActionBar(float delta)
    {
        // The message timer runs even while the HUD is down or there is no leader, so a message
        // can still time out.
        _barMessage.Tick(delta);
        if (!_hudUp || _world.Leader is not { } leader) return;
        var key = ActionBar.Signature(_world, leader);
        if (key != _barKey || leader != _barLeader)
        {
            _barKey = key;
            _barLeader = leader;
            for (var box = 0; box < 6; box++)
            {
                _bar[box] = ActionBar.Items(_world, leader, box);
                _barIcons[box].Clear();
                foreach (var entry in _bar[box])
                {
                    // AI-state entries without an icon get a null placeholder, so _barIcons[box]
                    // stays index-aligned with _bar[box].
                    if (entry.AiState is not null && string.IsNullOrEmpty(entry.Icon))
                    {
                        _barIcons[box].Add(null!);
                        continue;
                    }
                    // Items fall back to a generic use-item icon and other entries to a generic
                    // power icon when they name none.
                    var icon = entry.Item is { } item
                        ? ItemRules.Icon(_world, item) ?? "i_useitemm"
                        : string.IsNullOrEmpty(entry.Icon) ? "i_powerm" : entry.Icon;
                    _barIcons[box].Add(_gui.Texture(icon));
                }
            }
            if (_world.Trace)
                ConsoleLog.Print("action bar: " + string.Join(" | ", _bar.Select(b => string.Join(", ", b.Select(e =>
                    $"{e.Item?.TemplateResRef ?? $"spell {e.Spell}"} x{e.Count}{(e.Usable ? "" : $" unusable ({e.Reason})")}")))));
        }
        // The preset runs before the shown indexes are read, so a new leader's form and behaviour
        // show within the same frame.
        PresetFormBox(leader);
        var dead = leader.IsDead;
        string? pointed = null;
        for (var box = 0; box < 6; box++)
        {
            var entries = _bar[box];
            var index = ShownIndex(box);
            var entry = index >= 0 ? entries[index] : null;
            var numbered = ControlNumber(box);
            // The scroll arrows appear only when there is something to scroll to, that is, two or
            // more entries.
            SetVisibleIfChanged(Numbered("BTN_ACTIONUP", numbered), entries.Count > 1);
            SetVisibleIfChanged(Numbered("BTN_ACTIONDOWN", numbered), entries.Count > 1);
            if (_view.Find(Numbered("BTN_ACTION", numbered)) is { } button)
                button.Modulate = new Color(1, 1, 1, entry == null ? 0.5f : 1f);
            if (_barFlash[box] > 0) _barFlash[box] = Math.Max(0f, _barFlash[box] - delta);
            var icon = entry == null ? null : _barIcons[box][index];
            var usable = entry != null && entry.Usable && !dead;
            var alpha = usable ? 1f : 0.25f;
            var flash = _barFlash[box];
            // A use sets flash to 0.2; at 0.15 left alpha is |0.15-0.1|/0.1 = 0.5, at 0.1 it is 0,
            // at 0.05 it is back to 0.5, so the icon dims and relights.
            if (flash > 0) alpha *= Math.Abs(flash - FlashSeconds) / FlashSeconds;
            // The same slot state feeds the pad and Pelbenia views through BarSlot, so every view
            // shows the same icon, alpha and label.
            _barSlots[box] = new HudSlotState(entries.Count, icon, alpha, entry == null ? null : BarLabel(box, entry), usable, 1f, UiColorRole.None);
            if (_view.Find(Numbered("LBL_ACTION", numbered)) is { } label)
            {
                label.Icon = icon;
                label.IconAlpha = alpha;
            }
            // The hovered box label comes from the Pelbenia view pointer when that view is used, and
            // otherwise from whether any visible part of the box is lit.
            if (entry != null && (UsesPelbeniaView ? PointedBarBox == box : BarPartLit(box)))
                pointed = BarLabel(box, entry);
        }
        string text;
        var textAlpha = 1f;
        // A showing bar message takes precedence over the hovered box label and carries its own
        // fading alpha.
        if (_barMessage.Showing)
        {
            text = _barMessage.Text;
            textAlpha = _barMessage.Alpha;
        }
        else
            text = pointed ?? "";
        BarText = text;
        BarTextAlpha = textAlpha;
        // Only the original layout draws the text here; the Pelbenia view reads BarText and
        // BarTextAlpha instead.
        if (!UsesPelbeniaView) ShowBarText(text, textAlpha);
    }

    void PresetFormBox(CreatureObject leader)
    {
        // Runs once per leader, unless a menu has closed since the last run.
        if (leader == _formPresetLeader && !_menuClosed) return;
        _formPresetLeader = leader;
        _menuClosed = false;
        if (Forms.Available(_world)) BarMemory.PresetForm(leader.CurrentForm);
        // Box 5 is set to the entry matching the leader's AI style when behaviours are shown and a
        // preset key exists for that style.
        if (AiBehaviours.Shown(_world) && AiBehaviours.PresetKey(_world.Data, leader.AiStyle) is { } preset)
            BarMemory.Choose(5, preset);
    }

    /// <summary>
    /// The caption is cached per box and taken again only when the entry or its count changes.
    /// </summary>
    string BarLabel(int box, ActionBarEntry entry)
    {
        var count = entry.Count;
        if (_barLabels[box] == null || _barLabelEntries[box] != entry || _barLabelCounts[box] != count)
        {
            _barLabelEntries[box] = entry;
            _barLabelCounts[box] = count;
            _barLabels[box] = entry.Caption;
        }
        return _barLabels[box];
    }

    void ShowBarText(string text, float alpha)
    {
        if (_view.Find("LBL_ACTIONDESC") is not { } desc || _view.Find("LBL_ACTIONDESCBG") is not { } backing) return;
        if (_view.Size != _descViewSize)
        {
            _descViewSize = _view.Size;
            _descRect = new Rect2(desc.Position, desc.Size);
            _descBackRect = new Rect2(backing.Position, backing.Size);
            // A marker that no caption uses, so the next text counts as changed and is laid out
            // against the new rectangles.
            _descText = "\0";
        }
        var shown = text.Length > 0;
        SetVisibleIfChanged("LBL_ACTIONDESC", shown);
        SetVisibleIfChanged("LBL_ACTIONDESCBG", shown);
        desc.Modulate = new Color(1, 1, 1, alpha);
        // Unchanged text skips the relayout; visibility and alpha are still updated every call.
        if (!shown || text == _descText) return;
        _descText = text;
        desc.Text = text;
        // Height is capped at half the view height and the labels are bottom-anchored, so text
        // grows upward: bottom 600 and height 40 put the top at 560.
        var height = Math.Min(desc.TextHeight(text, _descRect.Size.X), _descViewSize.Y / 2);
        desc.Size = new Vector2(_descRect.Size.X, height);
        desc.Position = new Vector2(_descRect.Position.X, _descRect.End.Y - height);
        backing.Size = new Vector2(_descBackRect.Size.X, height);
        backing.Position = new Vector2(_descBackRect.Position.X, _descBackRect.End.Y - height);
        desc.QueueRedraw();
        backing.QueueRedraw();
    }

    void UseBarBox(int box, bool shift) => UseBarEntry(box, ShownIndex(box), shift);

    /// <summary>
    /// An index outside the entries gives a null entry, which is still passed to UseQuickSlot with
    /// the shift flag.
    /// </summary>
    void UseBarEntry(int box, int index, bool shift)
    {
        if (_world.Leader is not { } leader || !_hudUp) return;
        var entries = _bar[box];
        var entry = index >= 0 && index < entries.Count ? entries[index] : null;
        // Parsed as (entry present, goes ahead and leader not in combat mode) or shift; either
        // case cancels the leader's current orders first.
        if (entry != null && ActionBar.GoesAhead(_world, leader, entry) && !leader.CombatMode || shift)
            _interaction()?.CancelOrders();
        var result = _world.UseQuickSlot(leader, entry, shift, PowerTutorial);
        // When the use disengages the leader, sound 0 plays and any bar message is hidden before
        // the outcome is handled.
        if (result.Disengaged)
        {
            GuiControlNode.PlaySound(0);
            _barMessage.Hide();
        }
        switch (result.Outcome)
        {
            case QuickSlotOutcome.Unusable:
                // A result message is shown for five seconds; without one, an unusable entry whose
                // reason allows it restarts the last message.
                if (result.MessageStrRef != 0)
                    _barMessage.Show(_world.Data.Tlk.GetString((uint)result.MessageStrRef), 5);
                else if (entry != null && !entry.Usable && ActionBar.RestartsLastMessage(entry.Reason))
                    _barMessage.Restart(5);
                GuiControlNode.PlaySound(2);
                break;
            case QuickSlotOutcome.UsedOutOfCombat:
                GuiControlNode.PlaySound(6);
                // Twice FlashSeconds, so the flash runs down from full through zero and back to
                // full, as traced in UpdateActionBar.
                _barFlash[box] = 2 * FlashSeconds;
                ShowUseMessage(box, result);
                break;
            case QuickSlotOutcome.UsedInCombat:
                _barFlash[box] = 2 * FlashSeconds;
                ShowUseMessage(box, result);
                break;
        }
    }

    void ShowUseMessage(int box, QuickSlotResult result)
    {
        // Nothing is shown when the result carries no message.
        if (result.MessageStrRef == 0) return;
        var text = GameText.Display(_world.Data.Install.Game, _world.Data.Tlk.GetString((uint)result.MessageStrRef)).TrimEnd();
        _barMessage.Show(text, NotificationSeconds);
        if (_world.Trace)
            ConsoleLog.Print((box == 5 ? "behaviour" : "form") + " message: " + text.Replace('\n', '/'));
    }

    void ScrollBarBox(int box, int direction)
    {
        // Clicks and wheel steps also fire the action-menu auto-pause and tutorial 5; the
        // Shift-key step calls StepBarBox directly without them.
        _world.TriggerAutoPause(AutoPauseTrigger.ActionMenu);
        _world.ShowTutorial(5);
        StepBarBox(box, direction);
    }

    void StepBarBox(int box, int direction)
    {
        // The step sound plays only when BarMemory reports that the shown entry moved.
        if (!BarMemory.Step(box, _bar[box], direction)) return;
        GuiControlNode.PlaySound(7);
    }

    public override void _UnhandledInput(InputEvent @event)
    {
        // Only fresh key presses count; releases and key repeats are ignored.
        if (@event is not InputEventKey key || !key.Pressed || key.Echo) return;
        // Keys are ignored until the bar is initialised, while the HUD is down, or when the
        // interaction controller is missing or blocks input.
        if (_keys == null || _view == null || !_hudUp || _interaction() is not { InputBlocked: false }) return;
        var shift = ShiftHeld();
        // Bar key i maps to box i: Shift steps the box forward by one, otherwise the shown entry
        // is used.
        for (var i = 0; i < BarKeys.Length; i++)
        {
            if (!_keys.Is(key, BarKeys[i], InputContexts.PC) && !_keys.Is(key, BarKeys[i], InputContexts.PC)) continue;
            if (shift) StepBarBox(i, 1);
            else UseBarBox(i, false);
            GetViewport().SetInputAsHandled();
            return;
        }
        for (var i = 0; i < TargetKeys.Length; i++)
        {
            if (!_keys.Is(key, TargetKeys[i], InputContexts.PC) && !_keys.Is(key, TargetKeys[i], InputContexts.PC)) continue;
            TargetBoxKey(i, shift);
            GetViewport().SetInputAsHandled();
            return;
        }
        // A swap is requested by the switch-weapons binding, or by the Pelbenia swap key when
        // weapon sets are enabled.
        if (_keys.Is(key, "SwitchWeaps", InputContexts.PC)
            || _world.WeaponSetsEnabled && ControlTooltips.PelbeniaSwapWeaponsKey(_world.Data) is { } swapKey && _keys.IsKey(key, swapKey))
        {
            RequestWeaponSwap();
            GetViewport().SetInputAsHandled();
        }
    }

    internal void RequestWeaponSwap()
    {
        var request = _world.RequestWeaponSwap(_world.Leader, _world.RealClockMs(), false);
        if (_world.Trace) ConsoleLog.Print($"weapon swap: {request}");
    }

    internal int BarBoxCount => ActionBar.BoxCount(_world);

    internal bool BarBoxShown(int box) => ActionBar.BoxShown(_world, box);

    internal bool PadColumnShown(int column) => HudPadSelection.ColumnShown(column, PadForms, PadBehaviours);

    internal int PadColumnCount => HudPadSelection.ShownColumns(PadForms, PadBehaviours);

    bool PadForms => Forms.Available(_world);

    bool PadBehaviours => AiBehaviours.Shown(_world);

    internal string? PadIconName(int column)
    {
        // Null unless the pad's shown column comes from an own bar box and its box and index are
        // inside the current entries.
        if (PadSelection.Shown(column) is not { Source: HudPadSource.SelfBox } shown
            || shown.Box >= _bar.Length || shown.Index >= _bar[shown.Box].Count)
            return null;
        return _bar[shown.Box][shown.Index].Icon;
    }

    internal (int, int) FormState
    {
        get
        {
            // Form 0 when there is no leader; the second value is the spell of the shown form-box
            // entry, or -1 when nothing is shown.
            var form = _world.Leader?.CurrentForm ?? 0;
            var shown = ShownIndex(4);
            return (form, shown >= 0 ? _bar[4][shown].Spell : -1);
        }
    }

    internal (int, int) BehaviourState
    {
        get
        {
            // Style -1 when there is no leader; an entry without an AI state also reports -1.
            int style = _world.Leader?.AiStyle ?? -1;
            var shown = ShownIndex(5);
            return (style, shown >= 0 ? _bar[5][shown].AiState ?? -1 : -1);
        }
    }

    internal HudSlotState BarSlot(int box) => _barSlots[box];

    internal bool BarMessageShowing => _barMessage.Showing;
    #endregion

    #region Targeting
    const uint SelfStrRef = 38005;
    BoxKey _boxKey = default;
    Interactable? _boxTarget;
    HudTargetKind _boxTargetKind = HudTargetKind.None;
    const float BoxFlashSeconds = 0.1f;

    const int QueueSlots = 4;

    const int DeadReason = 6;

    const int Slots = 3;

    bool _tslSlots;

    /// <summary>
    /// Hidden target boxes report a default slot state, so callers need no separate visibility
    /// check.
    /// </summary>
    internal HudSlotState TargetSlot(int box) => TargetBoxesShown ? _targetSlots[box] : default;

    internal Interactable? TargetShown { get; private set; }
    internal string? TargetTemporaryName { get; private set; }
    internal string? TargetActionText { get; private set; }
    internal string? TargetBoxText { get; private set; }
    internal bool TargetBoxesShown { get; private set; }
    #endregion

    #region Layout
    const float NameAboveReticle = 64;

    GameWorld _world = null!;
    GuiResources _gui = null!;
    GuiView _view = null!;
    bool _undrawn;
    HudTopRow _topRow;
    MinimapView _minimap = null!;
    OriginalCombatBand _band;
    Func<int, string>? _lineText;
    bool _wasCombat;
    RgbColor _lineColor;
    GodotObject? _lineLabel;
    GameMenu? _menu;
    GuiControlNode? _soloToggle;
    GuiControlNode? _stealthToggle;
    internal const string CornerFrameTag = "LBL_XINDICATE";
    internal const string CornerNameTag = "LBL_XNAME";
    internal const string CornerHealthTag = "PB_XHEALTH";
    GuiControlNode[]? _cornerPanel;
    GuiControlNode[][]? _boxPartNodes;
    GuiControlNode[]? _namePanelNodes;
    GuiControlNode[]? _actionBoxNodes;
    bool _wasCombatMode;
    float _combatZoom;
    bool _combatReticle;
    ulong _holdGroupUntil;
    Interactable? _heldTarget;
    TextureRect? _focusReticle, _hoverReticle;
    TextureRect? _focusArrow;
    const float ArrowSize = 32;
    public const float NotificationSeconds = 4;

    /// <summary>
    /// Six empty lists, one per box index used by the bar loops.
    /// </summary>
    static List<T>[] NewLists<T>()
    {
        var lists = new List<T>[6];
        for (var i = 0; i < lists.Length; i++) lists[i] = [];
        return lists;
    }

    internal int QueueCount { get; private set; }
    internal bool QueueActive { get; private set; }

    /// <summary>
    /// An item icon takes precedence; otherwise only the switch-weapons entry gets art, at size 64.
    /// </summary>
    internal Texture2D? QueueIcon(int i)
    {
        if (_queueItemIcons[i] is { } icon) return icon;
        return _queueIcons[i] is { Kind: CombatQueueKind.SwitchWeapons } ? UiArt.Get("icons", "switch_weapons", 64) : null;
    }

    internal Texture2D QueueTexture(int i) => _queueTextures[i];

    internal HudMessageLine CombatLine => _line;

    internal bool MinimapShown { get; private set; }
    internal float MinimapHeading { get; private set; }

    internal GameWorld World => _world;
    internal GuiResources Gui => _gui;
    internal Camera3D Camera => _camera();
    internal InteractionController Interaction => _interaction();

    internal CreatureObject? SlotMember(int slot) => MemberAt(slot);

    internal int SlotStatus(int slot) => _slotStatus[slot];

    internal Texture2D? SlotPortrait(int slot)
    {
        var portrait = _portraitShown[slot];
        // An empty portrait name gives no texture instead of a lookup.
        return string.IsNullOrEmpty(portrait) ? null : _gui.Texture(portrait);
    }

    internal float NotificationLeft(int index) => _iconLeft[index];

    public bool PelbeniaViewShown => UsesPelbeniaView && _hudUp;

    /// <summary>
    /// Drawn means shown and not marked undrawn; PelbeniaTopRowBump and PelbeniaPoint report
    /// nothing otherwise.
    /// </summary>
    bool PelbeniaViewDrawn => PelbeniaViewShown && !_undrawn;

    public float PelbeniaTopRowBump => PelbeniaViewDrawn && _pelbenia is { } pelbenia ? pelbenia.TopRowBump : 0;

    internal string DescribePelbenia()
    {
        // With no Pelbenia view, or when it is neither drawn nor pause-only, a fixed "not shown"
        // line is returned.
        if (_pelbenia is not { } pelbenia || !PelbeniaViewDrawn && !pelbenia.PauseOnly) return "hud: shown=0";
        return pelbenia.Describe();
    }

    /// <summary>
    /// Gives, for example, targetboxes: box0="A|B" box1="", with names in each box joined by bars.
    /// </summary>
    internal string DescribeTargetBoxes()
    {
        var text = new StringBuilder("targetboxes:");
        for (var box = 0; box < _boxes.Length; box++)
            text.Append(" box").Append(box).Append("=\"").Append(string.Join("|", _boxes[box].Select(e => e.Name))).Append('"');
        return text.ToString();
    }

    internal string DescribeBarBoxes()
    {
        // Same form as the target boxes, with a trailing * on the caption of each unusable entry.
        var text = new StringBuilder("barboxes:");
        for (var box = 0; box < _bar.Length; box++)
            text.Append(" bar").Append(box).Append("=\"").Append(string.Join("|", _bar[box].Select(e => e.Usable ? e.Caption : e.Caption + "*"))).Append('"');
        return text.ToString();
    }

    /// <summary>
    /// Each flag is written as 1 or 0; original counts only a visible view and pad only a shown pad
    /// HUD.
    /// </summary>
    internal string DescribeDrawn(bool floating, bool pauseGui) =>
        $"huddrawn: up={(_hudUp ? 1 : 0)} undrawn={(_undrawn ? 1 : 0)} original={(_view is { Visible: true } ? 1 : 0)} pad={(_padHud is { Shown: true } ? 1 : 0)} " +
        $"pelbenia={(_pelbenia is { Visible: true, PauseOnly: false } ? 1 : 0)} pauseonly={(_pelbenia is { Visible: true, PauseOnly: true } ? 1 : 0)} " +
        $"pausegui={(pauseGui ? 1 : 0)} floating={(floating ? 1 : 0)}";

    internal Vector2? PelbeniaPoint(string spec) => PelbeniaViewDrawn && _pelbenia is { } pelbenia ? pelbenia.Point(spec) : null;

    internal (Texture2D?, Texture2D?, Texture2D?, Texture2D?) ToggleIcons(string tag)
    {
        // A missing control or definition gives four nulls; otherwise the order is border,
        // highlight, selected, highlight-selected.
        if (_view.Find(tag)?.Definition is not { } definition) return default;
        return (FrameTexture(definition.Border), FrameTexture(definition.Hilight), FrameTexture(definition.Selected), FrameTexture(definition.HilightSelected));
    }
    #endregion

}
