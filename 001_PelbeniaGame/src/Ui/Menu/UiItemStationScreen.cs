/*
 * Builds an item-station screen from a packed scene: _Ready looks up child nodes by fixed paths
 * under "Window", hands them to a UiPopupWindow frame, and turns left clicks and hovers on the six
 * slot nodes into index events. Callers choose a StationLayout (Upgrade shows slots and previews,
 * Create adds a skill row above the stats, any other value shows only description and stats). For
 * Upgrade they then call SetSlotLayout, then fill slots, text rows and prompts. Every position is
 * an absolute pixel value; PlaceDescription and CentreMiddle rerun whenever the footer raises
 * Laid, adding the footer's Grow to heights. Several read-only strings report state and window
 * geometry as single lines.
 */
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Text;
using Pelbenia.Core.Input;
using Pelbenia.Game.Gui;
using Pelbenia.Game.Gui.Prompts;
using Pelbenia.Game.Ui.Components;
using Godot;

namespace Pelbenia.Game.Ui.Menu;

/// <summary>
/// The shared item-station screen, laid out as a windowed terminal: a title bar and tab row
/// on the outer frame, the filter row, the item column, the description and preview panels
/// in a horizontal split, cost/total/stock, the prompt bar and the footer.
///
/// This is a manual composition of the existing tight components around the
/// <see cref="UiPopupWindow"/> frame rather than its standard body, which is one stretching
/// container, so every component positions itself absolutely.
/// </summary>
public partial class UiItemStationScreen : Control
{
    /// <summary>
    /// Create instantiates this scene, and _Ready expects every node path it looks up to exist in
    /// it.
    /// </summary>
    public const string ScenePath = "res://Ui/Menu/ItemStationScreen.tscn";
    /// <summary>
    /// Slot nodes Slot0 to Slot5 must exist; SetSlotLayout drops order entries outside
    /// 0..MaxSlots-1.
    /// </summary>
    public const int MaxSlots = 6;
    private const float SlotSize = 100f;
    private const float RowGap = 30f;
    private const float ColumnGap = 36f;
    private const float TallHeight = 472f;
    /// <summary>
    /// Height of the tall preview for SaberRow; every other arrangement uses TallHeight.
    /// </summary>
    private const float TallOverRowHeight = 400f;
    private const float ContentTop = 200f;
    private const float PaneLeft = 1076f;
    private const float PanePadding = 18f;
    private const float PanePaddingTop = 8f;
    private const float WindowWidth = 1600f;
    private const float BandInset = 12f;
    /// <summary>
    /// The middle column spans 556 to 1074, so CentreMiddle aims the slot area's centre at x = 815.
    /// </summary>
    private const float MiddleTop = 200f;
    private const float MiddleLeft = 556f;
    private const float MiddleRight = 1074f;

    private UiText _title;
    private UiText _slotName;
    private UiText _count;
    private UiPromptBar _prompts;
    private UiStatTable _skillTable;
    private UiStatTable _stats;
    private Control _slotArea;
    private Control _previewWide;
    private Control _previewTall;
    private UiStatRow _skill;
    private UiStatRow _cost;
    private UiStatRow _total;
    private UiStatRow _stock;
    private readonly UiSlot[] _slots = new UiSlot[MaxSlots];
    /// <summary>
    /// Slot indices in display order after range filtering; SameOrder compares new orders against
    /// it to skip a relayout.
    /// </summary>
    private readonly List<int> _order = new(MaxSlots);
    private StationLayout _layout;
    private SlotArrangement _arrangement;
    /// <summary>
    /// False until the first SetSlotLayout, so that first call always lays slots out even if it
    /// matches the default arrangement and empty order.
    /// </summary>
    private bool _slotsLaidOut;
    private Control _descriptionSplit;
    public UiViewSwitch Tabs { get; private set; }
    public UiViewSwitch Filters { get; private set; }
    public UiItemList List { get; private set; }
    public UiDescriptionPanel Description { get; private set; }
    public UiPromptBar Prompts => _prompts;
    public Control PreviewWideHost { get; private set; }
    public Control PreviewTallHost { get; private set; }
    private UiHintsFooter _footer;
    private UiPopupWindow _shell;

    public static UiItemStationScreen Create() =>
        GD.Load<PackedScene>(ScenePath).Instantiate<UiItemStationScreen>();

    public override void _Ready()
    {
        _title = GetNode<UiText>("Window/Title");
        Tabs = GetNode<UiViewSwitch>("Window/Tabs");
        Filters = GetNode<UiViewSwitch>("Window/Filters");
        List = GetNode<UiItemList>("Window/List");
        _previewWide = GetNode<Control>("Window/PreviewWide");
        _previewTall = GetNode<Control>("Window/PreviewTall");
        PreviewWideHost = GetNode<Control>("Window/PreviewWide/Mask/View");
        PreviewTallHost = GetNode<Control>("Window/PreviewTall/Mask/View");
        _slotArea = GetNode<Control>("Window/Slots");
        _slotName = GetNode<UiText>("Window/SlotName");
        _count = GetNode<UiText>("Window/SlotCount");
        Description = GetNode<UiDescriptionPanel>("Window/Description");
        // Captured before PlaceDescription overwrites the padding, so switching away from Upgrade
        // can restore the scene's framed values.
        _framedPadding = (Description.Padding, Description.PaddingTop);
        // Optional node; PlaceDescription skips it when the scene has none.
        _descriptionSplit = GetNodeOrNull<Control>("Window/DescriptionSplit");
        _skillTable = GetNode<UiStatTable>("Window/Skill");
        // Rows are created once with blank labels; SetSkill and SetStats fill them later, and the
        // stats rows keep this cost, total, stock order.
        _skill = _skillTable.Add("");
        _stats = GetNode<UiStatTable>("Window/Stats");
        _cost = _stats.Add("");
        _total = _stats.Add("");
        _stock = _stats.Add("");
        _prompts = GetNode<UiPromptBar>("Window/PromptsBox/Prompts");

        // The footer argument is null, and the frame's footer is read back from _shell.Footer on
        // the next line.
        _shell = UiPopupWindow.Attach(GetNode<UiPanel>("Window"), _title,
            /*titleAction*/ Tabs, /*legend*/ Filters, ContentTop, /*prompts*/ GetNode<Control>("Window/PromptsBox"), _prompts,
            /*footer loads from the scene*/ null, new Control[] { Description, _stats });
        _footer = _shell.Footer;
        _footer.Laid += PlaceDescription;
        // Scene positions are stored before CentreMiddle moves anything; CentreMiddle always adds
        // its shift to these bases, so repeated calls do not pile up.
        _wideBase = _previewWide.Position;
        _tallBase = _previewTall.Position;
        _areaBase = _slotArea.Position;
        _nameX = _slotName.Position.X;
        _countX = _count.Position.X;
        _footer.Laid += CentreMiddle;
        // First centring uses the default _lineTop of 688, which equals the plain-row result in
        // SetSlotLayout.
        CentreMiddle();

        _prompts.Clickable = true;
        List.ScreenFocus = true;
        for (var i = 0; i < MaxSlots; i++)
        {
            var slot = _slots[i] = GetNode<UiSlot>($"Window/Slots/Slot{i}");
            slot.MouseFilter = MouseFilterEnum.Stop;
            slot.HoverHighlight = true;
            // A per-iteration copy; the lambdas would otherwise share the loop variable and all
            // report its final value.
            var index = i;
            slot.MouseEntered += () => SlotHovered?.Invoke(index);
            slot.MouseExited += () => SlotExited?.Invoke(index);
            slot.GuiInput += e =>
            {
                if (e is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left })
                {
                    // Marks the click handled so it goes no further up the GUI tree once the press
                    // is reported.
                    slot.AcceptEvent();
                    SlotPressed?.Invoke(index);
                }
            };
        }
        // Starts as Upgrade; the preview visibility stays as the scene has it until SetSlotLayout
        // runs.
        SetLayout(StationLayout.Upgrade);
    }

    /// <summary>
    /// Clearing pushes null into all four widgets that receive glyphs.
    /// </summary>
    public override void _ExitTree() => Glyphs = null;

    /// <summary>
    /// Write-only; one glyph set is fanned out to the prompt bar, the description and both view
    /// switches.
    /// </summary>
    internal PromptGlyphs Glyphs
    {
        set
        {
            _prompts.Glyphs = value;
            Description.Glyphs = value;
            Tabs.Glyphs = value;
            Filters.Glyphs = value;
        }
    }

    /// <summary>The station's title.</summary>
    internal void SetTitle(string title) => _title.Text = title;

    /// <summary>The scene starts with both tab widgets showing their placeholder names, so a
    /// station with no second mode hides its row.</summary>
    internal void SetTabsShown(bool shown) => Tabs.Visible = shown;

    internal string Title => _title.Text;

    internal void SetLayout(StationLayout layout)
    {
        _layout = layout;
        var slottedStation = layout == StationLayout.Upgrade;
        _slotArea.Visible = slottedStation;
        _slotName.Visible = slottedStation;
        _count.Visible = slottedStation;
        _skillTable.Visible = layout == StationLayout.Create;
        _stats.Visible = !slottedStation;
        // For Upgrade, previews are left alone here because SetSlotLayout picks the wide or the
        // tall one.
        if (!slottedStation)
        {
            _previewWide.Visible = false;
            _previewTall.Visible = false;
        }
        PlaceDescription();
    }

    /// <summary>
    /// The description column: an unframed pane beside the slots for a slotted station, and
    /// one framed panel for the other stations, starting at 272 under the skill band for a
    /// creation station, with the stats under it. The footer's growth stretches both.
    /// </summary>
    private void PlaceDescription()
    {
        var slottedStation = _layout == StationLayout.Upgrade;
        // Create starts the description lower, under the skill band. With grow 0, Create gives
        // position (596, 284) and height 628 - 272 - 12 = 344; other layouts give (596, 212) and
        // height 416. Both end at y 628, 16 above the stats at 644.
        float descriptionEdge = _layout == StationLayout.Create ? 272 : 200;
        // Zero when there is no footer, so the layout falls back to the scene heights.
        var grow = _footer?.Grow ?? 0f;
        if (_descriptionSplit != null) _descriptionSplit.Visible = slottedStation;
        Description.Framed = !slottedStation;
        Description.Padding = slottedStation ? PanePadding : _framedPadding.Padding;
        Description.PaddingTop = slottedStation ? PanePaddingTop : _framedPadding.PaddingTop;
        Description.Position = slottedStation
            ? new Vector2(PaneLeft, 202f)
            : new Vector2(596f, descriptionEdge + BandInset);
        // The slotted pane spans 202 to 798 plus grow, the same band CentreMiddle centres the
        // slots against.
        Description.Size = slottedStation
            ? new Vector2(524f, 596f + grow)
            : new Vector2(968f, 628f - descriptionEdge - BandInset + grow);
        // Stats are placed even when hidden, so they are already in place when a layout shows
        // them.
        _stats.Position = new Vector2(596f, 656f + grow - BandInset);
        _stats.Size = new Vector2(968f, 144);
    }

    /// <summary>The resolved layout.</summary>
    internal StationLayout Layout => _layout;

    /// <summary>
    /// The top of the slot name line; the preview, slot area and name line are centred on
    /// the middle column from their scene positions.
    /// </summary>
    private float _lineTop = 688f;
    private Vector2 _wideBase;
    private Vector2 _tallBase;
    private Vector2 _areaBase;
    private float _nameX;
    private float _countX;
    private (float Padding, float PaddingTop) _framedPadding;

    internal void SetSlotLayout(IReadOnlyList<int> order, SlotArrangement arrangement)
    {
        // A plain row shows the wide preview, any other arrangement the tall one.
        var art = arrangement != SlotArrangement.Row;
        _previewWide.Visible = _layout == StationLayout.Upgrade && !art;
        _previewTall.Visible = _layout == StationLayout.Upgrade && art;
        // The early return comes after the preview visibility update, so a changed layout still
        // switches previews when the slots themselves are unchanged.
        if (_slotsLaidOut && arrangement == _arrangement && SameOrder(order)) return;
        _slotsLaidOut = true;
        _arrangement = arrangement;
        _order.Clear();
        for (var i = 0; i < order.Count; i++)
            if (order[i] >= 0 && order[i] < MaxSlots) _order.Add(order[i]);
        for (var i = 0; i < MaxSlots; i++)
            _slots[i].Visible = _order.Contains(i);
        _previewTall.Size = new Vector2(_previewTall.Size.X,
            arrangement == SlotArrangement.SaberRow ? TallOverRowHeight : TallHeight);
        var arrangementSize = _slotArea.Size;
        var lineTop = 688f;
        // Indices 0-2 sit on the left edge and 3-5 on the right edge at width - 100. With area
        // height 500, colY = 64 and the rows sit at 64, 200 and 336, ending at 436 = 64 + 372.
        if (arrangement == SlotArrangement.SaberColumns)
        {
            // The columns are centred as a 372-tall block; 136-pitch steps.
            const float colHeight = 372f;
            var colY = (arrangementSize.Y - colHeight) / 2f;
            foreach (var i in _order)
                _slots[i].Position = new Vector2(i < 3 ? 0 : arrangementSize.X - SlotSize,
                    colY + i % 3 * 136);
        }
        else
        {
            // Slots RowGap apart, closer when the area is too narrow for that.
            var top = arrangement == SlotArrangement.SaberRow ? 200 + 216 : 200 + 172;
            // Six slots in a 700-wide area give (700 - 600) / 5 = 20, below RowGap, so rowWidth is
            // 700 and x0 is 0. Four slots give 100, capped at 30, so rowWidth is 490 and x0 is
            // 105. One slot gets no gap and is centred.
            var gap = _order.Count > 1
                ? Mathf.Min(RowGap, (arrangementSize.X - _order.Count * SlotSize) / (_order.Count - 1))
                : 0;
            float rowWidth = _order.Count * SlotSize + Mathf.Max(0, _order.Count - 1) * gap;
            var x0 = (arrangementSize.X - rowWidth) / 2;
            for (var col = 0; col < _order.Count; col++)
                _slots[_order[col]].Position = new Vector2(x0 + col * (SlotSize + gap), top);
            // Row gives 200 + 372 + 100 + 16 = 688 and SaberRow gives 732; SaberColumns keeps 688.
            lineTop = 200f + top + SlotSize + 16;
        }
        _lineTop = lineTop;
        CentreMiddle();
    }

    private void CentreMiddle()
    {
        // Returns before _Ready has looked up the nodes, since the bases below are not yet
        // captured.
        if (_previewWide == null) return;
        const float bandsTop = MiddleTop;
        var bandsBottom = _lineTop - 16;
        const float descriptionTop = 202f;
        var descriptionBottom = 798f + (_footer?.Grow ?? 0);
        // Centres the band from 200 to _lineTop - 16 on the description pane. For Row with grow 0,
        // (202 + 798) / 2 = 500 and (200 + 672) / 2 = 436, so everything moves down 64; a grow of
        // 40 makes it 84.
        var verticalShift = Mathf.Round((descriptionTop + descriptionBottom) / 2 - (bandsTop + bandsBottom) / 2);
        // The slot area is centred horizontally on the middle column.
        const float rowCentre = (MiddleLeft + MiddleRight) / 2;
        // Moves the slot area so its centre, from the stored base X plus half its width, lands on
        // 815, rounded to whole pixels.
        var horizontalShift = Mathf.Round(rowCentre - (_areaBase.X + _slotArea.Size.X / 2));
        var shift = new Vector2(horizontalShift, verticalShift);
        _previewWide.Position = _wideBase + shift;
        _previewTall.Position = _tallBase + shift;
        _slotArea.Position = _areaBase + shift;
        _slotName.Position = new Vector2(_nameX + horizontalShift, _lineTop + verticalShift);
        _count.Position = new Vector2(_countX + horizontalShift, _lineTop + 36 + verticalShift);
    }

    private bool SameOrder(IReadOnlyList<int> order)
    {
        // Compares against the filtered list, so an order that had entries dropped differs in
        // count and is laid out again.
        if (order.Count != _order.Count) return false;
        for (var i = 0; i < order.Count; i++)
            if (order[i] != _order[i]) return false;
        return true;
    }

    internal void ShowSlot(int index, Texture2D picture, float alpha, UiSlotState state,
        bool art = false)
    {
        // The index is not range-checked here; values outside 0..5 throw from the array access.
        var slot = _slots[index];
        slot.Picture = picture;
        // Art takes the graphics role and dims to half whenever it sits below full.
        slot.PictureRole = art ? UiColorRole.Accent : UiColorRole.None;
        // Art alpha snaps to 0.5 for anything below 1 (0.7 gives 0.5, 1 gives 1); non-art alpha is
        // passed through unchanged.
        slot.PictureAlpha = art ? alpha < 1f ? 0.5f : 1f : alpha;
        slot.State = state;
    }

    internal UiSlot Slot(int index) => _slots[index];
    internal IReadOnlyList<int> SlotOrder => _order;
    internal SlotArrangement Arrangement => _arrangement;

    internal void SetSlotLine(string name, string count = "")
    {
        _slotName.Text = name;
        _count.Text = count;
    }

    internal void SetSkill(string label, string value, bool met)
    {
        _skill.Label = label;
        _skill.Value = value;
        // SkillText later reads this role back, reporting met only when it is Health.
        _skill.ValueRole = met ? UiColorRole.Health : UiColorRole.Combat;
    }

    internal void SetStats(
        string costLabel, string cost,
        string totalLabel, string total,
        string stockLabel, string stock)
    {
        _cost.Label = costLabel; _cost.Value = cost;
        _total.Label = totalLabel; _total.Value = total;
        _stock.Label = stockLabel; _stock.Value = stock;
    }

    /// <summary>Cost/Total/In stock as one line for the test dump (spaces as underscores).</summary>
    internal string StatsText => _stats.Visible
        ? $"{_cost.Label.Replace(' ', '_')}={_cost.Value} {_total.Label.Replace(' ', '_')}={_total.Value} "
          + $"{_stock.Label.Replace(' ', '_')}={_stock.Value}"
        : "stats=hidden";

    /// <summary>The skill row's mirror: value text plus whether the requirement is met.</summary>
    internal string SkillText => _skillTable.Visible
        ? $"skill=\"{_skill.Value}\" skillmet={(_skill.ValueRole == UiColorRole.Health ? 1 : 0)}"
        : "skill=hidden";

    public event System.Action<int> SlotHovered;
    public event System.Action<int> SlotExited;
    public event System.Action<int> SlotPressed;

    /// <summary>
    /// A copy of the last prompts passed in, kept so PromptsText can list them after the caller's
    /// sequence is gone.
    /// </summary>
    private readonly List<Prompt> _shown = new(5);
    internal void SetPrompts(System.Collections.Generic.IEnumerable<Prompt> prompts, int trailing = 0)
    {
        _shown.Clear();
        // The sequence is enumerated once, here, and the copy is what the frame receives.
        _shown.AddRange(prompts);
        _shell.SetPrompts(_shown, trailing);
    }

    /// <summary>The shown hints as "Confirm, Back(greyed)" — the test dump's prompts mirror.</summary>
    internal string PromptsText
    {
        get
        {
            var text = new StringBuilder();
            foreach (var p in _shown)
                text.Append(text.Length > 0 ? ", " : "").Append(p.Label).Append(p.Disabled ? "(greyed)" : "");
            return text.ToString();
        }
    }

    /// <summary>
    /// Applies the canvas transform's scale to the control's size, giving its origin and size in
    /// canvas coordinates.
    /// </summary>
    internal static Rect2 WindowRect(Control c)
    {
        var t = c.GetGlobalTransformWithCanvas();
        return new Rect2(t.Origin, t.Scale * c.Size);
    }
    internal static string Centre(Rect2 r) =>
        System.FormattableString.Invariant($"{r.Position.X + r.Size.X / 2:0},{r.Position.Y + r.Size.Y / 2:0}");

    internal string DescribeWindow()
    {
        var window = WindowRect(GetNode<Control>("Window"));
        // If both previews were visible, the tall one would be reported; neither gives "none".
        var art = _previewTall.Visible ? _previewTall : _previewWide.Visible ? _previewWide : null;
        var previewRect = art == null ? "none" : Rect(WindowRect(art));
        return $"title=\"{Title}\" layout={_layout} slotname=\"{_slotName.Text}\" count=\"{_count.Text}\" prompts=\"{PromptsText}\" window={Rect(window)} "
               + $"preview={previewRect} description={Rect(WindowRect(Description))}";
    }

    /// <summary>
    /// Position then size as "x,y,w,h", rounded, in invariant culture.
    /// </summary>
    private static string Rect(Rect2 r) =>
        System.FormattableString.Invariant($"{r.Position.X:0},{r.Position.Y:0},{r.Size.X:0},{r.Size.Y:0}");
}
