namespace Pelbenia.Game.Gui;

using Pelbenia.Core.Formats.Gui;
using Pelbenia.Game.Ui.Components;
using Godot;

/// <summary>
/// A <c>list_box</c> / <c>quest_box</c>: a clipped stack of prototype-sized rows sharing
/// a child vertical scrollbar.
/// </summary>
public partial class GuiListBox : GuiControlNode, IUiProbeParts
{
    private bool _allIconRows;
    private GuiScrollBar? _scrollBar;
    private int _first;
    private int _pixelOffset;
    private bool _pixelMode;
    private int _pixelMax;
    private int? _pendingVisible;
    private readonly List<GuiControlNode> _rows = [];
    private Action<GuiControlNode>? _rowSetup;
    private Func<GuiControlNode>? _rowFactory;
    private PointerTracker? _pointer;
    private GuiRect? _inner;
    private IReadOnlyList<GuiRow> _items = [];
    /// <summary>
    /// A global row index maps to the row node at index minus _first. Rows scrolled off, hidden, or
    /// past the end of the items give null.
    /// </summary>
    public (Godot.Control, Godot.Rect2)? ProbePart(string kind, int index) =>
        index - _first is var local && kind == "row" && index >= 0 && index < _items.Count && local >= 0 && local < _rows.Count && _rows[local].Visible
            ? (_rows[local], new Godot.Rect2(Godot.Vector2.Zero, _rows[local].Size))
            : null;

    public string ProbeParts => UiProbeParts.Range("row", _items.Count);

    /// <summary>Row clicked (index into the full row list).</summary>
    public event Action<int>? RowClicked;
    public event Action<int, float>? RowClickedAt;

    public event Action<int>? RowDoubleClicked;

    protected override bool EdgeAsLine => true;

    /// <summary>Frame drawn beside the scrollbar rather than around it: a bar in the
    /// left half of the box puts the frame to its right, otherwise to its left.</summary>
    protected override Rect2 FrameRect
    {
        get
        {
            var bar = Definition.ScrollBar;
            if (bar is null || _scrollBar is null)
            {
                return base.FrameRect;
            }
            var barWidth = Math.Min(bar.Extent.Width * Scale, Size.X);
            // The bar's offset from the box's left is compared with half the box width. For
            // example, a bar at 10 in a box 200 wide sits in the left half, so the frame starts
            // just right of the bar.
            return bar.Extent.Left - Definition.Extent.Left < Definition.Extent.Width / 2
                ? new Rect2(barWidth, 0, Size.X - barWidth, Size.Y)
                : new Rect2(0, 0, Size.X - barWidth, Size.Y);
        }
    }

    /// <summary>Hover over a row (-1 when none).</summary>
    public event Action<int>? RowHovered;

    /// <summary>Pointer moved over a row, after it has seen the event; so a click can read
    /// where within the row the click landed.</summary>
    public event Action<int>? RowPointerMoved;

    internal void Build()
    {
        ClipContents = true;
        // The rows own the clicks; the box itself must not eat them
        MouseFilter = MouseFilterEnum.Pass;
        var barProto = Definition.ScrollBar;
        if (barProto is not null)
        {
            _scrollBar = new GuiScrollBar();
            _scrollBar.Initialize(barProto, Resources);
            _scrollBar.Scrolled += Step;
            AddChild(_scrollBar);
        }
    }

    /// <summary>
    /// This list's own bar, or null once lifted off (<see cref="DetachScrollBar"/>).
    /// </summary>
    public GuiScrollBar? OwnScrollBar => _scrollBar;

    /// <summary>
    /// Lifts the bar off so a parent can arrange it; the list no longer listens to it.
    /// Null for a bar-less list.
    /// </summary>
    internal GuiScrollBar? DetachScrollBar()
    {
        var bar = _scrollBar;
        if (bar is null)
        {
            return null;
        }
        // The handler is unhooked before the bar leaves the tree, so the bar's later scrolls no
        // longer move this list.
        bar.Scrolled -= Step;
        RemoveChild(bar);
        _scrollBar = null;
        return bar;
    }

    /// <summary>
    /// Sets the rows; <paramref name="keepScroll"/> (chiefly refreshing the rows already on
    /// screen) keeps the scroll where it is rather than jumping to the top.
    /// </summary>
    public void SetRows(IReadOnlyList<GuiRow> items, bool keepScroll = false)
    {
        _items = items;
        // This is true only for a non-empty list where every row has an icon or a check. FixedR
        // then uses the prototype height for all rows.
        _allIconRows = items.Count > 0;
        foreach (var i in items)
        {
            if (i.Icon is null && i.Checked is null)
            {
                _allIconRows = false;
            }
        }
        if (!keepScroll)
        {
            _pendingVisible = null;
        }
        // keepScroll keeps the current top but pulls it back within the new list. An empty list
        // gives 0.
        _first = keepScroll ? Math.Clamp(_first, 0, Math.Max(0, items.Count - 1)) : 0;
        if (!keepScroll)
        {
            _pixelOffset = 0;
        }
        Arrange();
    }

    /// <summary>The row nodes on screen, side by side with <see cref="GuiControlNode.RowBound"/>.</summary>
    public IReadOnlyList<GuiControlNode> Rows => _rows;

    /// <summary>
    /// Tints (or decorates) each row node as it is bound. Set before <see cref="SetRows"/>.
    /// </summary>
    public Action<GuiControlNode>? RowSetup
    {
        get => _rowSetup;
        set
        {
            // Rows made earlier are set up again with the new callback, not only rows made from
            // now on.
            _rowSetup = value;
            foreach (var row in _rows)
            {
                value?.Invoke(row);
            }
        }
    }

    /// <summary>Custom row node (a selectable, styled row); default is a plain <see cref="GuiControlNode"/>.</summary>
    public Func<GuiControlNode>? RowFactory
    {
        get => _rowFactory;
        set
        {
            _rowFactory = value;
            // Existing rows are freed so every slot is rebuilt by the new factory on the next
            // Arrange.
            foreach (var row in _rows)
            {
                row.QueueFree();
            }
            _rows.Clear();
            Arrange();
        }
    }

    /// <summary>
    /// Decorates each row node with the row's item data as it is bound — a
    /// selection border, a hover hilight. Re-runs on every scroll, which reuses
    /// the nodes.
    /// </summary>
    public Action<GuiControlNode, GuiRow>? RowBound { get; set; }

    /// <summary>
    /// Rows take the prototype's own height rather than following their text, and so
    /// fill whole strips of the box.
    /// </summary>
    public bool PrototypeHeight { get; set; }

    /// <summary>
    /// A row height, in design units, that overrides the prototype's; rows then fill
    /// whole strips of the box.
    /// </summary>
    public int? FixedRowHeight { get; set; }

    /// <summary>
    /// With fixed-height rows, only as many row nodes are made as whole rows fit in the box.
    /// </summary>
    public bool RowsInViewOnly { get; set; }

    /// <summary>
    /// Rows run from the prototype's left inset to the box's right edge, and the
    /// scrollbar reaches down to the box's foot.
    /// </summary>
    public bool StretchRows { get; set; }

    /// <summary>
    /// The rows hold the prototype's insets from both edges however the box widens,
    /// and the scrollbar keeps its distance from the right and bottom edges.
    /// </summary>
    public bool KeepMargins { get; set; }

    /// <summary>
    /// Inset, in design units, kept around a text row's text; the row's height then
    /// follows its wrapped text. Null keeps rows flush.
    /// </summary>
    public int? TextRowInset { get; set; }

    /// <summary>
    /// Only whole rows show: a row cut by the strip's edge is dropped.
    /// </summary>
    public bool WholeRowsOnly { get; set; }

    /// <summary>The inset in screen pixels.</summary>
    public float TextRowInsetPixels => TextRowInset is { } inset ? Mathf.Round(inset * Scale) : 0;

    private float RowWidth(GuiControl proto) => KeepMargins
        ? Size.X - (proto.Extent.Left - Definition.Extent.Left
            + Definition.Extent.Right - proto.Extent.Right) * Scale
        : StretchRows ? Size.X - (proto.Extent.Left - Definition.Extent.Left) * Scale
        : proto.Extent.Width * Scale;

    /// <summary>Scrolls by <paramref name="rows"/> lines — the child bar reports here.</summary>
    public void ScrollBy(int rows)
    {
        if (_pixelMode)
        {
            // In pixel mode one bar or wheel step moves by one text line rather than by one row.
            ScrollPixels(rows * PixelStep);
            return;
        }
        ScrollTo(_first + rows);
    }

    private void Step(int direction) => ScrollBy(direction);

    /// <summary>
    /// One wheel notch in design pixels: one line of the row's text. At least one, so a
    /// zero pitch (no rows yet) still moves the list.
    /// </summary>
    private int PixelStep => _rows.Count > 0 && Scale > 0
        ? Math.Max(1, Mathf.RoundToInt(_rows[0].TextHeight("X", 1000000) / Scale))
        : 1;

    private void ScrollPixels(int delta)
    {
        // The offset stays within 0 to _pixelMax - 1. _pixelMax comes from ForPixels in Arrange,
        // so a small list cannot scroll.
        var offset = Math.Clamp(_pixelOffset + delta, 0, Math.Max(0, _pixelMax - 1));
        if (offset == _pixelOffset)
        {
            return;
        }
        _pixelOffset = offset;
        Arrange();
    }

    private float RowGap => Definition.Padding;

    /// <summary>
    /// Pulls the first row back to the last valid top when the list or the strip has
    /// shrunk; a no-op when the scroll is already in range.
    /// </summary>
    public void ClampScroll()
    {
        // The highest valid first row for the current item count and strip height.
        var top = Pelbenia.Core.Game.ListScroll.MaxFirst(_items.Count, VisibleCount);
        if (_first <= top)
        {
            return;
        }
        _first = top;
        Arrange();
    }

    /// <summary>
    /// The first row the strip holds — maps a visible row's index to the list's index.
    /// </summary>
    public int FirstVisible => _first;

    /// <summary>Scrolls the minimum to bring <paramref name="index"/> into the window.</summary>
    public void EnsureVisible(int index)
    {
        if (index < 0 || index >= _items.Count)
        {
            return;
        }
        // Before the box has a size or a scale, the visible row count cannot be measured. The
        // request is kept and applied in Arrange once both are positive.
        if (Size.Y <= 0 || Scale <= 0)
        {
            _pendingVisible = index;
            return;
        }
        var first = Pelbenia.Core.Game.ListScroll.KeepInView(_first, index, _items.Count, VisibleCount);
        if (first != _first)
        {
            ScrollTo(first);
        }
    }

    /// <summary>Tracks the pointer so <see cref="RowUnderPointer"/> can hit test it.</summary>
    public void TrackPointer()
    {
        if (_pointer is not null)
        {
            return;
        }
        _pointer = new PointerTracker { Name = nameof(PointerTracker) };
        AddChild(_pointer);
    }

    /// <summary>Index of the row currently under the mouse, or -1.</summary>
    public int RowUnderPointer()
    {
        if (!IsVisibleInTree())
        {
            return -1;
        }
        // The tracker's position is used when TrackPointer has been called; otherwise the
        // viewport's mouse position is used.
        var mouse = _pointer?.Position ?? GetViewport().GetMousePosition();
        for (var i = 0; i < _rows.Count; i++)
        {
            var row = _rows[i];
            // Slots past the end of the list can still exist, so the item index is checked as well
            // as visibility.
            if (row.Visible && _first + i < _items.Count && row.GetGlobalRect().HasPoint(mouse))
            {
                return _first + i;
            }
        }
        return -1;
    }

    /// <summary>Whether the mouse wheel scrolls the list.</summary>
    public bool WheelScrolls { get; set; } = true;

    /// <summary>
    /// The wheel scrolls the list by one step per notch, and the event is consumed.
    /// </summary>
    public override void _GuiInput(InputEvent @event)
    {
        if (WheelScrolls && @event is InputEventMouseButton { Pressed: true } wheel
            && wheel.ButtonIndex is MouseButton.WheelUp or MouseButton.WheelDown)
        {
            // Wheel down moves one step toward the end, wheel up one step toward the start.
            Step(wheel.ButtonIndex == MouseButton.WheelDown ? 1 : -1);
            AcceptEvent();
        }
    }

    internal override void OnArranged()
    {
        base.OnArranged();
        Arrange();
    }

    private void ScrollTo(int first)
    {
        first = Math.Clamp(first, 0, Pelbenia.Core.Game.ListScroll.MaxFirst(_items.Count, VisibleCount));
        if (first == _first)
        {
            return;
        }
        _first = first;
        Arrange();
    }

    /// <summary>The fixed row height, in design units, when rows fill whole strips; else null.</summary>
    private int? FixedR()
    {
        var proto = Definition.ProtoItem;
        if (proto is null)
        {
            return null;
        }
        var rowHeight = FixedRowHeight ?? (PrototypeHeight ? proto.Extent.Height : (int?)null)
            ?? (_allIconRows ? proto.Extent.Height : null);
        // When not even one row of this height fits, the list falls back to the variable-height
        // layout.
        return rowHeight is null || ListBoxLayout.VisibleRows(Inner.Height, rowHeight.Value, Definition.Padding) <= 0
            ? null
            : rowHeight;
    }

    /// <summary>The box inside its border, as offsets from the box's own origin.</summary>
    private GuiRect Inner
    {
        get
        {
            // The inner rectangle is worked out once and then reused.
            if (_inner is { } cached)
            {
                return cached;
            }
            var borderInset = 0;
            var border = Definition.Border;
            // A border narrows the box only when its Dimension is 0 and both the corner and edge
            // textures are named. The inset is then the corner texture's height.
            if (border is not null && border.Dimension == 0
                && !string.IsNullOrEmpty(border.Corner) && !string.IsNullOrEmpty(border.Edge))
            {
                var corner = Resources.Texture(border.Corner);
                if (corner is not null)
                {
                    borderInset = corner.GetHeight();
                }
            }
            var rect = ListBoxLayout.InnerRect(Definition, borderInset);
            var extent = Definition.Extent;
            // The rectangle is moved from design coordinates to offsets from the box's own top
            // left.
            var inner = new GuiRect(rect.Left - extent.Left, rect.Top - extent.Top, rect.Width, rect.Height);
            _inner = inner;
            return inner;
        }
    }

    private int VisibleCount(int first)
    {
        var proto = Definition.ProtoItem;
        if (proto is null)
        {
            return 0;
        }
        if (FixedR() is { } rowHeight)
        {
            // At least one row is always counted, even when no items remain after first.
            return Math.Max(1, Math.Min(
                ListBoxLayout.VisibleRows(Inner.Height, rowHeight, Definition.Padding),
                _items.Count - first));
        }
        // Prototype height for a row with icons; a plain row shrinks to its text box
        // when the type offers more.
        var firstRowTop = (proto.Extent.Top - Definition.Extent.Top) * Scale;
        // Variable-height rows are counted against the box's pixel height, starting at the
        // prototype's top offset.
        return Pelbenia.Core.Game.ListScroll.VisibleCount(
            first, _items.Count, i => RowHeight(_items[i]), firstRowTop, RowGap * Scale, Size.Y, 0.5f);
    }

    private float RowHeight(GuiRow item)
    {
        var proto = Definition.ProtoItem;
        if (proto is null)
        {
            return 0;
        }
        if (FixedR() is { } rowHeight)
        {
            return rowHeight * Scale;
        }
        // Text rows are inset by their own margins and take the height of their
        // wrapped text.
        var textInset = TextRowInsetPixels;
        if (TextRowInset is not null && _rows.Count > 0)
        {
            // With an inset, a row is its wrapped text plus the inset above and below. For
            // example, 30 pixels of text with a 4-pixel inset gives 38. Measuring needs a row
            // node, so this waits until one exists.
            return _rows[0].TextHeight(item.Text, RowWidth(proto) - 2 * textInset)
                + 2 * textInset;
        }
        // A plain text row takes the taller of the prototype's text-scaled height and
        // its wrapped text; a row with an icon or a check keeps the prototype's height.
        var prototypeHeight = !PrototypeHeight && item.Icon is null && item.Checked is null && _rows.Count > 0
            ? Math.Max(proto.Extent.Height * _rows[0].TextScale,
                _rows[0].TextHeight(item.Text, RowWidth(proto)))
            : proto.Extent.Height * Scale;
        return prototypeHeight;
    }

    private void Arrange()
    {
        var proto = Definition.ProtoItem;
        if (proto is null)
        {
            return;
        }
        // Every row slot exists even past the end of the list — a selection page's
        // planted highlight lands on a blank one (its value, -1, is off the page)
        var wanted = Math.Max(1, _items.Count);
        // The number of slots is capped at the whole rows that fit, so one slot is bound per
        // visible row.
        if (RowsInViewOnly && FixedR() is { } cutHeight)
        {
            wanted = Math.Max(1, Math.Min(wanted,
                ListBoxLayout.VisibleRows(Inner.Height, cutHeight, Definition.Padding)));
        }
        while (_rows.Count < wanted)
        {
            var row = RowFactory?.Invoke() ?? new GuiControlNode();
            row.Initialize(proto, Resources);
            row.Clickable = true;
            row.IsListRow = true;
            // Rows brighten under the pointer, except in a map box
            row.LightsOnHover = proto.Type != GuiControlType.Label;
            // The slot number is captured, not the item. Each event adds the current _first, so a
            // slot reused after a scroll reports its new item.
            var index = _rows.Count;
            row.Clicked += _ =>
            {
                // Read the double click first: the click handlers may rearrange the
                // list and rebind this row to another item.
                var dbl = row.DoubleClicked;
                RowClicked?.Invoke(_first + index);
                // Where across the row's width the click landed, as a fraction.
                RowClickedAt?.Invoke(_first + index,
                    row.Size.X > 0 ? row.GetLocalMousePosition().X / row.Size.X : 0.5f);
                if (dbl)
                {
                    RowDoubleClicked?.Invoke(_first + index);
                }
            };
            row.MouseEntered += () => RowHovered?.Invoke(_first + index);
            // Leaving any row reports -1, even when the pointer moves straight onto another row.
            row.MouseExited += () => RowHovered?.Invoke(-1);
            row.GuiInput += e =>
            {
                if (e is InputEventMouseMotion)
                {
                    RowPointerMoved?.Invoke(_first + index);
                }
            };
            // A wheel over a row is a wheel over the list
            row.Wheel += (_, direction) =>
            {
                if (WheelScrolls)
                {
                    Step(direction);
                }
            };
            RowSetup?.Invoke(row);
            _rows.Add(row);
            AddChild(row);
        }
        // Scale and text scale are pushed to every slot on each pass, including slots that stay
        // hidden.
        foreach (var r in _rows)
        {
            r.Scale = Scale;
            r.TextScaleBase = TextScaleBase;
        }
        if (_pendingVisible is { } pendingVisible)
        {
            // A pending EnsureVisible is dropped once sizes are known. An index past a list that
            // has since shrunk is ignored.
            if (Size.Y > 0 && Scale > 0)
            {
                _pendingVisible = null;
                if (pendingVisible < _items.Count)
                {
                    _first = Pelbenia.Core.Game.ListScroll.KeepInView(_first, pendingVisible, _items.Count, VisibleCount);
                }
            }
        }
        var firstRowTop = new Vector2(proto.Extent.Left - Definition.Extent.Left,
            proto.Extent.Top - Definition.Extent.Top) * Scale;
        if (FixedR() is { } fixedHeight)
        {
            // Fixed rows occupy whole strips of their own height inside the box.
            _pixelMode = false; // no pixel geometry at all past this guard
            _pixelOffset = 0;
            var strip = Inner;
            var pad = Definition.Padding;
            var visible = ListBoxLayout.VisibleRows(strip.Height, fixedHeight, pad);
            // Rows span the inner strip less the padding on both sides. For example, a strip 200
            // wide with padding 4 gives 192 design units, then Scale applies.
            var rowWidth = new Vector2(Math.Max(0, strip.Width - 2 * pad), 0);
            for (var i = 0; i < _rows.Count; i++)
            {
                var row = _rows[i];
                var index = _first + i;
                if (i >= visible || index >= _items.Count)
                {
                    row.Visible = false;
                    continue;
                }
                var (rowTop, rowHeight) = ListBoxLayout.Row(i, strip.Height, fixedHeight, pad, visible);
                row.Position = new Vector2(strip.Left + pad, strip.Top + rowTop) * Scale;
                row.Size = new Vector2(rowWidth.X, rowHeight) * Scale;
                Show(row, _items[index]);
            }

            // Fixed rows scroll by rows, so the pixel figures are zero here.
            UpdateScrollBar(0, 0);
            return;
        }
        // A lone row taller than the box scrolls by pixels rather than by rows.
        var captured = Scale > 0 ? Mathf.RoundToInt((Size.Y - firstRowTop.Y) / Scale) : 0;
        var naturalListHeight = _items.Count == 1 && Scale > 0
            ? Mathf.RoundToInt(RowHeight(_items[0]) / Scale) : 0;
        // Pixel mode applies only to a single item whose natural height exceeds that space.
        _pixelMode = _items.Count == 1 && naturalListHeight > captured;
        _pixelMax = _pixelMode ? ScrollValues.ForPixels(naturalListHeight, captured, 0).Max : 1;
        // A retained offset is clamped to the new range. Leaving pixel mode resets it to 0.
        _pixelOffset = _pixelMode ? Math.Clamp(_pixelOffset, 0, _pixelMax - 1) : 0;
        // In pixel mode the rows shift up by the offset in screen pixels.
        var rowTopY = firstRowTop.Y - _pixelOffset * Scale;
        for (var i = 0; i < _rows.Count; i++)
        {
            var row = _rows[i];
            var index = _first + i;
            // A row starting at or below the bottom is hidden. With WholeRowsOnly, a row
            // overrunning the bottom by more than half a pixel is hidden too.
            if (index >= _items.Count || rowTopY >= Size.Y
                || (WholeRowsOnly && rowTopY + RowHeight(_items[index]) > Size.Y + 0.5f))
            {
                row.Visible = false;
                // Once one row is hidden, every row after it is hidden too.
                rowTopY = Math.Max(rowTopY, Size.Y);
                continue;
            }
            row.Scale = Scale;
            var height = RowHeight(_items[index]);
            row.Position = new Vector2(firstRowTop.X, rowTopY);
            row.Size = new Vector2(RowWidth(proto), height);
            Show(row, _items[index]);
            // The next row starts after this row's height plus the padding gap, both in screen
            // pixels.
            rowTopY += height + RowGap * Scale;
        }
        UpdateScrollBar(naturalListHeight, captured);
    }

    private void Show(GuiControlNode row, GuiRow item)
    {
        row.Text = item.Text;
        row.Icon = item.Icon;
        // A row colour is applied only when the item has one. A colour from an earlier item
        // otherwise stays, except on the text-only path below.
        if (item.Color is { } rowColor)
        {
            row.TextColor = rowColor;
        }
        row.ForceHilight = item.Selected;
        row.OptionsStepper = item.Stepper;
        row.Disabled = item.Disabled;
        // A text-only row (or one that was) takes the item's colour as it is, which
        // clears a colour left over from an earlier item
        if (item.TextOnly || row.OptionsTextOnly)
        {
            row.TextColor = item.Color;
        }
        row.OptionsTextOnly = item.TextOnly;
        // The check state changes only when the item carries one.
        if (item.Checked is { } rowChecked)
        {
            row.Checked = rowChecked;
        }
        row.Visible = true;
        // RowBound runs after the base fields are set, so its decorations can override them.
        RowBound?.Invoke(row, item);
        row.QueueRedraw();
    }

    /// <summary>
    /// In pixel mode the two values go to ForPixels as given; in row mode the range comes from the
    /// row counts instead.
    /// </summary>
    private void UpdateScrollBar(int rowHeight, int listHeight)
    {
        if (_scrollBar is { } bar)
        {
            var barDef = bar.Definition;
            _scrollBar.Scale = Scale;
            _scrollBar.TextScaleBase = TextScaleBase;
            // Placed at the bar's own extent, relative to the box
            _scrollBar.Position = new Vector2(
                barDef.Extent.Left - Definition.Extent.Left,
                barDef.Extent.Top - Definition.Extent.Top) * Scale;
            _scrollBar.Size = new Vector2(barDef.Extent.Width * Scale,
                StretchRows ? Size.Y - _scrollBar.Position.Y : barDef.Extent.Height * Scale);
            if (KeepMargins)
            {
                // KeepMargins keeps the bar's distance from the box's right and bottom edges as
                // the box resizes.
                _scrollBar.Position = new Vector2(
                    Size.X - (Definition.Extent.Right - barDef.Extent.Left) * Scale,
                    _scrollBar.Position.Y);
                _scrollBar.Size = new Vector2(_scrollBar.Size.X,
                    Size.Y - _scrollBar.Position.Y
                    - (Definition.Extent.Bottom - barDef.Extent.Bottom) * Scale);
            }
            _scrollBar.SetRange(_pixelMode
                ? ScrollValues.ForPixels(rowHeight, listHeight, _pixelOffset)
                : ScrollValues.ForRows(_items.Count, VisibleCount(_first), _first));
        }
    }
}
