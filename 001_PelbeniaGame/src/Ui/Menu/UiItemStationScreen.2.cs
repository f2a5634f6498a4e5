using System;
using System.Collections.Generic;
using Pelbenia.Core.Input;
using Pelbenia.Game.Gui.Prompts;
using Pelbenia.Game.Ui.Components;
using Godot;

namespace Pelbenia.Game.Ui.Menu;

/// <summary>The view shared by every equipment station: the upgrade bench, and the stations that craft and dismantle
/// weapons, armour, and shields.
///
/// <para>It builds no widget: the scene holds the tabs, filters, item list, slots, and prompt footer.</para>
///
/// <para>The upgrade bench shows its six-slot grid and a preview; the crafting stations show no grid, but a stats
/// block and, when crafting, the skill the item requires.</para>
/// </summary>
public partial class UiItemStationScreen : Godot.Control
{
    public const string ScenePath = "res://Ui/Menu/ItemStationScreen.tscn";

    /// <summary>Six slots, never seven.</summary>
    public const int MaxSlots = 6;

    // Slot grid geometry.
    private const float SlotSize = 100f;
    private const float RowGap = 30f;
    private const float ColumnGap = 36f;

    private const float TallHeight = 472f;
    private const float TallOverRowHeight = 400f;

    private Components.UiText _title = null!;
    private Components.UiText _slotName = null!;
    private Components.UiText _count = null!;
    private Components.UiPromptBar _prompts = null!;
    private Components.UiStatTable _skillTable = null!;
    private Components.UiStatTable _stats = null!;
    private Components.UiStatRow _skill = null!;
    private Components.UiStatRow _cost = null!;
    private Components.UiStatRow _total = null!;
    private Components.UiStatRow _stock = null!;
    private Control _slotArea = null!;
    private Control _previewWide = null!;
    private Control _previewTall = null!;

    /// <summary>Which slots are shown, and in what order, as <see cref="SetSlotLayout"/> last set them.</summary>
    private readonly List<int> _order = new(MaxSlots);
    private SlotArrangement _arrangement = SlotArrangement.Yard;
    private bool _slotsLaidOut;

    private readonly UiSlot[] _slots = new UiSlot[MaxSlots];
    private readonly List<Prompt> _shown = new(5);
    private UiHintsFooter _footer = null!;

    /// <summary>The plate the screen carries: <see cref="StationLayout.Upgrade"/> until <see cref="SetLayout"/> says otherwise.</summary>
    private StationLayout _layout = StationLayout.Upgrade;

    public UiViewSwitch Tabs { get; private set; } = null!;
    public UiViewSwitch Filters { get; private set; } = null!;
    public UiItemList List { get; private set; } = null!;
    public UiDescriptionPanel Description { get; private set; } = null!;
    public UiPromptBar Prompts => _prompts;

    /// <summary>Where the wide preview goes, shown at the upgrade bench when its slots sit in the yard's arrangement.</summary>
    public Control PreviewWideHost { get; private set; } = null!;

    /// <summary>Where the tall preview goes, shown at the upgrade bench for the other arrangements.</summary>
    public Control PreviewTallHost { get; private set; } = null!;

    public event Action<int>? SlotHovered;
    public event Action<int>? SlotExited;
    public event Action<int>? SlotPressed;

    /// <summary>Instantiates the scene.</summary>
    public static UiItemStationScreen Create() =>
        GD.Load<PackedScene>(ScenePath).Instantiate<UiItemStationScreen>();

    /// <inheritdoc />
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

        _skillTable = GetNode<UiStatTable>("Window/Skill");
        // These rows start with empty labels; SetSkill and SetStats fill them in later.
        _skill = _skillTable.Add("");
        _stats = GetNode<UiStatTable>("Window/Stats");
        _cost = _stats.Add("");
        _total = _stats.Add("");
        _stock = _stats.Add("");

        _prompts = GetNode<UiPromptBar>("Window/PromptsBox/Prompts");
        // The footer may grow into the stats and the description; the description is placed again whenever it does.
        _footer = UiHintsFooter.Attach(
            GetNode<Control>("Window"),
            GetNode<Control>("Window/PromptsBox"),
            _prompts,
            new Control[] { _stats },
            new Control[] { Description });
        // Footer growth changes the description's height, so each new footer layout places it
        // again.
        _footer.Laid += PlaceDescription;
        // Every row of prompts in this game is clickable.
        _prompts.Clickable = true;

        List.ScreenFocus = true;

        for (var i = 0; i < MaxSlots; i++)
        {
            var slot = _slots[i] = GetNode<UiSlot>($"Window/Slots/Slot{i}");
            // Stop is needed for the slot to receive mouse enter, exit and button events itself.
            slot.MouseFilter = MouseFilterEnum.Stop;
            slot.HoverHighlight = true;

            var index = i; // the lambdas outlive the loop
            slot.MouseEntered += () => SlotHovered?.Invoke(index);
            slot.MouseExited += () => SlotExited?.Invoke(index);

            slot.GuiInput += e =>
            {
                if (e is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left })
                {
                    // Accepting the event keeps the click from reaching controls behind the slot,
                    // so one press raises SlotPressed once.
                    slot.AcceptEvent();
                    SlotPressed?.Invoke(index);
                }
            };
        }

        // Until a station picks its layout, the scene opens as the upgrade bench's.
        SetLayout(StationLayout.Upgrade);
    }

    /// <inheritdoc />
    public override void _ExitTree()
    {
        // MenuState hands the screen its glyphs; let go rather than hold them past the object.
        Glyphs = null;
    }

    internal PromptGlyphs? Glyphs
    {
        set
        {
            // Every child that draws input glyphs takes the same set. Assigning null clears all
            // four.
            _prompts.Glyphs = value;
            Description.Glyphs = value;
            Tabs.Glyphs = value;
            Filters.Glyphs = value;
        }
    }

    /// <summary>The room's title: the yard, or whichever forge this is.</summary>
    internal void SetTitle(string title) => _title.Text = title;

    /// <summary>The tab bar under the title, with which the forges page between crafting and dismantling. The
    /// filters take its place's line, so they sit up when it is down.</summary>
    internal void SetTabsShown(bool shown)
    {
        Tabs.Visible = shown;
        // With the tabs hidden, the filters move up 27, from 138 to 111, into the line the tabs
        // held.
        Filters.Position = new Vector2(Filters.Position.X, shown ? 138 : 111);
    }

    internal string Title => _title.Text;

    /// <summary>Which plate the screen carries: the upgrade bench's slot grid, or a craft room's stats.</summary>
    internal void SetLayout(StationLayout layout)
    {
        _layout = layout;

        var upgrade = layout == StationLayout.Upgrade;
        _slotArea.Visible = upgrade;
        _slotName.Visible = upgrade;
        _count.Visible = upgrade;
        _skillTable.Visible = layout == StationLayout.Create;
        // Both crafting and dismantling show the stats block, but only crafting shows the skill
        // requirement.
        _stats.Visible = layout != StationLayout.Upgrade;

        // SetSlotLayout shows a preview only at the upgrade bench; any other layout hides both.
        if (!upgrade)
        {
            // SetSlotLayout is the only place that shows a preview. Hiding both here keeps any
            // non-upgrade layout free of one, even if a slot layout was set earlier.
            _previewWide.Visible = false;
            _previewTall.Visible = false;
        }

        PlaceDescription();
    }

    // At the upgrade bench the description sits at 1086,200, 478 wide and 600 high. Elsewhere it spans 968 wide from
    // 596, starting at 272 at a crafting station and at 200 otherwise, down to 640. Either grows by what the footer
    // overflows.
    private void PlaceDescription()
    {
        var upgrade = _layout == StationLayout.Upgrade;
        var top = _layout switch
        {
            StationLayout.Create => 272f,
            _ => 200f,
        };
        // The footer is not attached yet on the first call.
        var grow = _footer?.Grow ?? 0f;
        Description.Position = upgrade ? new Vector2(1086, 200) : new Vector2(596, top);
        // At a crafting station the description is 640 - 272 = 368 high before any growth; in the
        // other non-upgrade layouts it is 440.
        Description.Size = upgrade ? new Vector2(478, 600 + grow) : new Vector2(968, (640 - top) + grow);
    }

    internal StationLayout Layout => _layout;

    /// <summary>Picks which slots this station has, and how they are laid out.</summary>
    internal void SetSlotLayout(IReadOnlyList<int> order, SlotArrangement arrangement)
    {
        var tall = arrangement != SlotArrangement.Yard;
        // Preview visibility is set before the early return below. That way a call with an
        // unchanged order still follows a change made by SetLayout.
        _previewWide.Visible = _layout == StationLayout.Upgrade && !tall;
        _previewTall.Visible = _layout == StationLayout.Upgrade && tall;

        // Lay the slots out again only when the order or the arrangement changed.
        if (_slotsLaidOut && arrangement == _arrangement && SameOrder(order))
            return;

        // From here on the early return can apply, so the first call always lays the slots out.
        _slotsLaidOut = true;
        _arrangement = arrangement;

        _order.Clear();
        for (var i = 0; i < order.Count; i++)
        {
            var slot = order[i];
            // A slot outside the grid is skipped.
            if (slot >= 0 && slot < MaxSlots)
                _order.Add(order[i]);
        }

        for (var i = 0; i < MaxSlots; i++)
            _slots[i].Visible = _order.Contains(i);

        // SaberRow leaves the tall preview 400 high, so that it clears the row of slots beneath
        // it; the other arrangements use 472.
        _previewTall.Size = new Vector2(_previewTall.Size.X, arrangement == SlotArrangement.SaberRow ? TallOverRowHeight : TallHeight);

        var area = _slotArea.Size;
        var nameTop = 688f;

        if (arrangement == SlotArrangement.SaberColumns)
        {
            const float halfStack = 372f;
            // Three slots and two gaps make a stack 372 high (3 × 100 + 2 × 36). This centres that
            // stack vertically within the slot area.
            var top = (area.Y - halfStack) / 2;
            foreach (var slot in _order)
                _slots[slot].Position = new Vector2(slot < 3 ? 0 : area.X - SlotSize, top + ((slot % 3) * (SlotSize + ColumnGap)));
        }
        else
        {
            // SaberRow drops the row 44 lower, beneath the shorter tall preview set above.
            var top = arrangement == SlotArrangement.SaberRow ? 372f + 44f : 372f;
            // The gap between slots is at most RowGap, and it shrinks when the slots would not
            // otherwise fit across the area. For example, with an area 600 wide and four slots,
            // (600 - 400) / 3 is about 66.7, so the gap stays at 30 and the row is 490 wide. With
            // six slots, (600 - 600) / 5 gives a gap of 0.
            var gap = _order.Count > 1 ? MathF.Min(RowGap, (area.X - (_order.Count * SlotSize)) / (_order.Count - 1)) : 0f;
            var width = (_order.Count * SlotSize) + (Math.Max(0, _order.Count - 1) * gap);
            var left = (area.X - width) / 2;
            for (var i = 0; i < _order.Count; i++)
                _slots[_order[i]].Position = new Vector2(left + (i * (SlotSize + gap)), top);

            // The name line goes 16 below the row. Adding the area's Y converts it into the same
            // coordinates as _slotName. In the column arrangement it stays at 688.
            nameTop = _slotArea.Position.Y + top + SlotSize + 16f;
        }

        _slotName.Position = new Vector2(_slotName.Position.X, nameTop);
        _count.Position = new Vector2(_count.Position.X, nameTop + ColumnGap);
    }

    private bool SameOrder(IReadOnlyList<int> order)
    {
        if (order.Count != _order.Count) return false;
        for (var i = 0; i < order.Count; i++)
            if (order[i] != _order[i]) return false;
        return true;
    }

    /// <summary>Shows one slot: its icon, its tone, its state.</summary>
    internal void ShowSlot(int index, Texture2D? picture, float alpha, UiSlotState state, bool art = false)
    {
        // The index goes straight into the six-slot array; values outside 0 to 5 throw.
        var slot = _slots[index];

        slot.Picture = picture;
        // Art takes the foreground tone at half or full alpha; an icon keeps the alpha it is given.
        slot.PictureRole = art ? UiColorRole.ForegroundSelectable : UiColorRole.BackgroundSelectable;
        // Art snaps to exactly 0.5 or 1: any alpha below 1 gives half.
        slot.PictureAlpha = art ? (alpha < 1f ? 0.5f : 1f) : alpha;
        slot.State = state;
    }

    internal UiSlot Slot(int index) => _slots[index];

    internal IReadOnlyList<int> SlotOrder => _order;

    /// <summary>How the slots are laid out.</summary>
    internal SlotArrangement Arrangement => _arrangement;

    /// <summary>Under the six: whichever slot is highlighted, and how many there are of it.</summary>
    internal void SetSlotLine(string name, string count = "")
    {
        _slotName.Text = name;
        _count.Text = count;
    }

    /// <summary>The labelled requirement above the stats block: its name and its value, toned by whether it is met.</summary>
    internal void SetSkill(string label, string value, bool met)
    {
        _skill.Label = label;
        _skill.Value = value;
        _skill.ValueRole = met ? UiColorRole.BodyEmphasis : UiColorRole.Health;
    }

    /// <summary>The stats block's three rows: cost, total, and stock.</summary>
    internal void SetStats(string costLabel, string cost, string totalLabel, string total, string stockLabel, string stock)
    {
        _cost.Label = costLabel;
        _cost.Value = cost;
        _total.Label = totalLabel;
        _total.Value = total;
        _stock.Label = stockLabel;
        _stock.Value = stock;
    }

    internal string StatsText => !_stats.Visible
        ? "stats=hidden"
        : $"{_cost.Label.Replace(' ', '_')}={_cost.Value} {_total.Label.Replace(' ', '_')}={_total.Value} {_stock.Label.Replace(' ', '_')}={_stock.Value}";
    internal string SkillText => !_skillTable.Visible
        ? "skill=hidden"
        : $"skill=\"{_skill.Value}\" skillmet={(_skill.ValueRole == UiColorRole.Health ? 0 : 1)}";

    /// <summary>Replaces the row of prompts.</summary>
    internal void SetPrompts(IEnumerable<Prompt> prompts)
    {
        // The prompts are copied, so the sequence passed in is enumerated only once, and
        // PromptsText reads back exactly what was handed to the bar.
        _shown.Clear();
        _shown.AddRange(prompts);

        _prompts.SetPrompts(_shown);
    }

    internal string PromptsText
    {
        get
        {
            var result = new System.Text.StringBuilder();
            foreach (var prompt in _shown)
            {
                if (result.Length > 0) result.Append(", ");
                // A disabled prompt is marked by "(greyed)" straight after its label, and entries
                // are joined by ", ".
                result.Append(prompt.Label).Append(prompt.Disabled ? "(greyed)" : "");
            }
            return result.ToString();
        }
    }

    /// <summary>A control's global rectangle: position, size, and the stretch between viewport and canvas.</summary>
    internal static Rect2 WindowRect(Control c)
    {
        var t = c.GetGlobalTransformWithCanvas();
        // The transform applied to the origin gives the global top-left; multiplying the size by
        // its scale accounts for canvas stretching.
        return new Rect2(t * Vector2.Zero, t.Scale * c.Size);
    }

    /// <summary>
    /// The centre is rounded to whole units and formatted with the invariant culture, so the
    /// decimal separator does not depend on the machine's locale.
    /// </summary>
    internal static string Centre(Rect2 r) => FormattableString.Invariant($"{r.Position.X + (r.Size.X / 2):0},{r.Position.Y + (r.Size.Y / 2):0}");

    internal string DescribeWindow()
    {
        var window = WindowRect(GetNode<Control>("Window"));

        // The preview shown, if any.
        var preview = _previewTall.Visible ? _previewTall : _previewWide.Visible ? _previewWide : null;
        var previewRect = preview is null ? "none" : Rect(WindowRect(preview));

        return $"title=\"{_title.Text}\" layout={_layout} slotname=\"{_slotName.Text}\" count=\"{_count.Text}\" prompts=\"{PromptsText}\" window={Rect(window)} " +
            $"preview={previewRect} description={Rect(WindowRect(Description))}";
    }

    /// <summary>
    /// Position and size are given as four whole numbers, also formatted with the invariant
    /// culture.
    /// </summary>
    private static string Rect(Rect2 r) => FormattableString.Invariant($"{r.Position.X:0},{r.Position.Y:0},{r.Size.X:0},{r.Size.Y:0}");
}
