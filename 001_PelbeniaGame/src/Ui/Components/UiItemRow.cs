using System;
using System.Collections.Generic;
using System.Globalization;
using Godot;

namespace Pelbenia.Game.Ui.Components;

/// The shared list row (`ItemRow.tscn`). Icon, two text columns, and an optional
/// cost chain or stepper pair; colors follow row state.
[Tool]
[GlobalClass]
public partial class UiItemRow : UiControl, IUiProbeParts
{
    public const string ScenePath = "res://Ui/Components/ItemRow.tscn";
    private static PackedScene? _scene;

    /// Fired on a left-click or an accept press.
    public event Action<UiItemRow>? Pressed;

    /// Fired when the mouse enters the row; a heading ignores it.
    public event Action<UiItemRow>? Hovered;

    /// Fired when a chain slot is clicked; the index is the slot.
    public event Action<UiItemRow, int>? ChainSlotPressed;

    /// Fired on a double left-click.
    public event Action<UiItemRow>? DoubleClicked;

    /// Fired on a click of a stepper pair: +1 raise, -1 lower.
    public event Action<UiItemRow, int>? StepPressed;

    /// The pair part under a local position: the raise half, the lower half, or none.
    public int StepAt(Vector2 local)
    {
        // Returns -1 for the lower arrow, 1 for the raise arrow, and 0 when there is no pair, the
        // point is outside the band, or the arrow on that side is hidden.
        if (_stepper is not { } pair || local.Y < 0 || local.Y > Size.Y)
            return 0;
        // The pair's right edge stops at the scroll inset, so the arrows never sit under the
        // window's reserved strip.
        float right = Size.X - _scrollInset;
        float left = right - StepperWidth;
        if (pair.CanLower && local.X >= left && local.X < left + StepperArrowWidth)
            return -1;
        if (pair.CanRaise && local.X >= right - StepperArrowWidth && local.X <= right)
            return 1;
        return 0;
    }

    /// <summary>
    /// A chain row reports chain slots and gaps, a stepper row reports its two arrows, and any
    /// other row reports no parts.
    /// </summary>
    public string ProbeParts => _chain != null ? "slot:0-2 gap:0-1" : _stepper != null ? "lower raise" : "";

    public (Control, Rect2)? ProbePart(string kind, int index)
    {
        if (kind == "slot" || kind == "gap")
        {
            // A chain with a hidden node has no parts to report.
            if (_chain is not { } cost || _chainNode is not { Visible: true } chain)
                return null;
            return ((IUiProbeParts)chain).ProbePart(kind, index);
        }
        if (kind != "lower" && kind != "raise")
            return null;
        if (_stepper is not { } pair)
            return null;
        float right = Size.X - _scrollInset;
        float left = right - StepperWidth;
        // The lower rect starts at the pair's left edge and the raise rect ends at its right edge;
        // both span the full row height.
        return (this, new Rect2(kind == "lower" ? left : right - StepperArrowWidth, 0, StepperArrowWidth, Size.Y));
    }

    /// <summary>
    /// The pair is a lower arrow, a 72-wide price cell and a raise arrow: 48 + 72 + 48 = 168.
    /// </summary>
    public const float StepperWidth = 96 + 72;
    public const float StepperArrowWidth = 48;

    /// Clickable width reserved at the window's right edge, laid out by the containing window.
    public float ScrollInset
    {
        get => _scrollInset;
        set
        {
            // Setting the same inset again skips the relayout and redraw.
            if (_scrollInset == value)
                return;
            _scrollInset = value;
            LayoutChain();
            QueueRedraw();
        }
    }

    private string _name = "";
    private string _detail = "";
    private Texture2D? _icon;
    private int _count = 1;
    private string _value = "";
    private UiItemRowState _state = UiItemRowState.Rest;
    private UiColorRole _restText = UiColorRole.TitleText;
    private UiColorRole _iconTint = UiColorRole.TitleText;
    private UiChainData? _chain;
    private UiChain? _chainNode;
    private UiStepperData? _stepper;
    private float _scrollInset;
    private bool _focused;
    private bool _selected;
    private UiTableLook _look;
    private bool _dividerAbove;
    private bool _heading;
    private IReadOnlyList<string>? _lines;

    /// Second-column lines; each missing line keeps its height empty. Null keeps Detail
    /// as the only second column.
    public IReadOnlyList<string>? Lines { get => _lines; }

    /// Class indent and top divider; both are set once, before the window is loaded.
    public UiTableLook Look { get => _look; set => this.Change(ref _look, value, false); }

    [Export]
    public bool DividerAbove { get => _dividerAbove; set => this.Change(ref _dividerAbove, value, false); }
    /// The row's band height.
    public float Band { get; set; } = 72;
    /// <summary>
    /// The scene loads once and is cached for every later row.
    /// </summary>
    public static UiItemRow Create() => (_scene ??= GD.Load<PackedScene>(ScenePath)).Instantiate<UiItemRow>();

    [Export]
    public UiItemRowState State { get => _state; set { this.Change(ref _state, value, false); Refresh(); } }

    [Export]
    public bool Focused { get => _focused; set { this.Change(ref _focused, value, false); Refresh(); } }

    [Export]
    public bool Selected { get => _selected; set => this.Change(ref _selected, value, false); }

    public UiVisualState VisualState => UiStyle.State(_focused || (IsInsideTree() && HasFocus()), _selected,
        _state == UiItemRowState.CantUse, _state == UiItemRowState.New);

    [Export]
    public string ItemName { get => _name; set { _name = value ?? ""; Refresh(); } }

    [Export]
    public string Detail { get => _detail; set { _detail = value ?? ""; Refresh(); } }

    [Export]
    public Texture2D? Icon { get => _icon; set { _icon = value; Refresh(); } }

    [Export]
    public int Count { get => _count; set { _count = value; Refresh(); } }

    /// Fills the row from an authored spec.
    public void Show(UiItemRowData data)
    {
        _icon = data.Icon;
        _name = data.Name;
        _detail = data.Detail;
        _count = data.Count;
        _value = data.Value;
        _chain = data.Chain;
        _stepper = data.Stepper;
        _restText = data.RestText;
        _iconTint = data.IconTint;
        // An empty list is stored as null, so an empty Lines never replaces Detail.
        _lines = data.Lines is { Count: > 0 } ? data.Lines : null;
        _state = data.State;
        _heading = data.Heading;
        // The fields are set directly and refreshed once, so the row does not redraw once per
        // field.
        Refresh();
    }

    /// True for a group heading (a divider above an owner): no row emboss, emphasized
    /// text, and the row never takes focus like a choice.
    public bool IsHeading => _heading;

    /// The text color the current state calls for, based on the resting color role.
    private Color TextColor =>
        UiTable.TextColor(VisualState, _restText == UiColorRole.None ? UiColorRole.TitleText : _restText);

    // Redraw every frame while the row has focus and shows no chain.
    private void UpdatePulse() =>
        SetProcess(!Engine.IsEditorHint() && _chain == null && (VisualState & UiVisualState.Focused) != 0);

    public override void _Ready()
    {
        if (!Engine.IsEditorHint())
        {
            // Only at run time; in the editor the row stays unfocusable and fires no events.
            FocusMode = FocusModeEnum.All;
            MouseFilter = MouseFilterEnum.Pass;
            MouseEntered += () =>
            {
                // A heading takes no hover focus and raises no Hovered event.
                if (_heading)
                    return;
                // When FocusMode has been set to None, hovering still raises Hovered but does not
                // move focus.
                if (FocusMode != FocusModeEnum.None)
                    GrabFocus();
                Hovered?.Invoke(this);
            };
            // Focus changes the visual state, so both colors and the pulse must be recomputed.
            FocusEntered += Refresh;
            FocusExited += Refresh;
        }
        Refresh();
    }

    public override void _Notification(int what)
    {
        base._Notification(what);
        // The chain's size depends on the row's size, so every resize lays it out again.
        if (what == NotificationResized)
            LayoutChain();
    }

    public override void _Process(double delta)
    {
        // The focus pulse only redraws while the row can be seen.
        if (IsVisibleInTree())
            QueueRedraw();
    }

    public override void _GuiInput(InputEvent e)
    {
        if (_heading)
            return;
        // A left mouse press or the accept action counts as a press; the other mouse buttons and
        // releases pass through.
        if ((e is InputEventMouseButton b && b.Pressed && b.ButtonIndex == MouseButton.Left) ||
            e.IsActionPressed("ui_accept"))
        {
            // Only a mouse press carries a position, so an accept press never steps.
            if (e is InputEventMouseButton { } sp)
            {
                int step = StepAt(sp.Position);
                if (step != 0)
                    StepPressed?.Invoke(this, step);
            }
            if (e is InputEventMouseButton cb && _chain is not null && _chainNode is { Visible: true } chain)
                ChainSlotPressed?.Invoke(this, chain.SlotAt(cb.Position - chain.Position));
            // Pressed fires after any step or slot event, so listeners see the detail event first.
            Pressed?.Invoke(this);
            // A double click fires Pressed and then DoubleClicked, so both handlers run.
            if (e is InputEventMouseButton { DoubleClick: true })
                DoubleClicked?.Invoke(this);
            // The event is consumed so that it does not travel on to parent controls.
            AcceptEvent();
        }
    }

    private void Refresh()
    {
        // Whether to pulse depends on the chain and the focus, so it is recomputed on every
        // refresh.
        UpdatePulse();
        if (_chain is { } cost)
        {
            // The chain node is created once, on first use, and only hidden afterwards.
            if (_chainNode == null)
            {
                _chainNode = new UiChain();
                // As an internal child it stays apart from the scene's ordinary children.
                AddChild(_chainNode, @internal: InternalMode.Front);
            }
            _chainNode.Visible = true;
            _chainNode.Show(cost);
        }
        else if (_chainNode != null)
            _chainNode.Visible = false;
        LayoutChain();
        QueueRedraw();
    }

    // Vertical inset of the chain inside the row.
    private const float ChainInset = 10;

    private void LayoutChain()
    {
        if (_chain is not { } cost || _chainNode is null)
            return;
        // The chain height is the row minus 10 above and 10 below, never negative; for example a
        // 72 band gives 52.
        float inset = MathF.Max(0, Size.Y - 2 * ChainInset);
        const float left = 16;  // chain glyph inset from the row's left edge
        _chainNode.Position = new Vector2(left, ChainInset);
        // The chain fills the row's width between the insets, but never gets narrower than its
        // content needs.
        _chainNode.Size = new Vector2(MathF.Max(_chainNode.WidthFor(inset), Size.X - 2 * left - _scrollInset), inset);
    }

    public override void _Draw()
    {
        UiDraw dc = UiDraw.Begin(this);
        if (_heading)
        {
            // A divider, then the text emphasized at its accent color, no row emboss.
            if (_dividerAbove)
                UiTable.Divider(dc, 0, 0, Size.X, true, _look);
            // The heading text is centered in the row with 22 left clear on each side and the
            // scroll inset kept free.
            dc.Text(dc.Rect(new Rect2(22, 0, MathF.Max(0, Size.X - 44 - _scrollInset), Size.Y)), _name, UiFonts.Title, dc.FontPx(28),
                UiStyle.Color(UiColorRole.Accent), HorizontalAlignment.Center, false, default, 0);
            return;
        }
        if (_dividerAbove)
            UiTable.Divider(dc, 0, 0, Size.X, false, _look);
        // The chain node draws the whole body itself, so the row draws nothing more after the
        // divider.
        if (_chain != null)
            return;
        Color baseColor = TextColor;
        Color iconColor = _iconTint == UiColorRole.None ? Colors.White : UiStyle.Color(_iconTint);
        // An unusable item's icon fades to 45% of its alpha.
        if (_state == UiItemRowState.CantUse)
            iconColor.A *= 0.45f;
        var rect = new Rect2(Vector2.Zero, Size);
        // An explicit value wins over the count; a count of 1 or less shows nothing.
        string price = _value.Length > 0 ? _value : _count > 1 ? _count.ToString(CultureInfo.InvariantCulture) : "";
        if (_stepper is not { } pair)
        {
            UiTable.DrawRow(dc, rect,
                new UiTableCells(_name, baseColor, price, baseColor, "", default, _icon, iconColor, _detail, _lines, Band),
                new UiTableColumns(22, 26, 26, 0, 0, _scrollInset, HorizontalAlignment.Right));
            return;
        }
        // Name and detail stop before the pair; the price sits centered between the arrows.
        float right = Size.X - _scrollInset;
        UiTable.DrawRow(dc, rect,
            new UiTableCells(_name, baseColor, "", default, "", default, _icon, iconColor, _detail, null, 0),
            new UiTableColumns(22, 26, 26, 0, 0, 154 + _scrollInset, HorizontalAlignment.Right));
        if (price.Length > 0)
            dc.Text(dc.Rect(new Rect2(right - StepperWidth + StepperArrowWidth, 0, 72, Size.Y)), price, UiFonts.Title, dc.FontPx(26), baseColor,
                HorizontalAlignment.Center, false, default, 0);
        const float width = 13, half = 24;
        float cy = Size.Y / 2f;
        if (pair.CanLower)
            dc.Chevron(dc.Point(new Vector2(right - StepperWidth + (StepperArrowWidth - width) / 2, cy)), UiArrowDirection.Left, dc.Px(half), dc.Px(width), baseColor, 0.42f);
        if (pair.CanRaise)
            dc.Chevron(dc.Point(new Vector2(right - (StepperArrowWidth - width) / 2, cy)), UiArrowDirection.Right, dc.Px(half), dc.Px(width), baseColor, 0.42f);
    }
}
