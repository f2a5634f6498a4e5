using System;
using System.Collections.Generic;
using Pelbenia.Core.Ui;
using Godot;

namespace Pelbenia.Game.Ui.Components;

/// <summary>
/// Scroll container + vertical stack of text rows (<see cref="UiTextRowData"/>): the message and journal logs,
/// the save list, the option categories and the choices of small dialogs. A row is a bordered box, or with
/// <see cref="Table"/> a table row on the table backdrop; the focused row is framed, the hovered one lit.
/// </summary>
[Tool, GlobalClass]
public partial class UiTextList : Control, IUiProbeParts
{
    readonly List<Row> _rows = [];
    UiScrollArea _scroll;
    VBoxContainer _column;   // Holds the rows
    UiScrollIndicator _indicator;
    int _focused = -1, _selected = -1, _hovered = -1, _pressed = -1;
    float _gap = 6f, _minRowHeight = 56f, _padding = UiTable.Padding;
    int _fontSize = UiStyle.RowSize;
    bool _borders = true, _focusFrame = true, _hoverLight = true, _caps = true, _table;
    UiFontRole _font = UiFontRole.Title;
    HorizontalAlignment _align = HorizontalAlignment.Left;
    UiColorRole _hoverRole = UiColorRole.BrightAccent;
    UiTableLook _look;
    UiPaneSides _open;

    public (Control, Rect2)? ProbePart(string kind, int index)
    {
        return kind == "row" && index >= 0 && index < Count && _rows[index].Visible
            ? (_rows[index], new Rect2(Vector2.Zero, _rows[index].Size)) : null;
    }

    public string ProbeParts => UiProbeParts.Range("row", Count);

    /// <summary>A left press landed on a row.</summary>
    public event Action<int> RowPressed;
    /// <summary>A completed left click: pressed and released on the same row.</summary>
    public event Action<int> RowClicked;
    public event Action<int> RowDoubleClicked;
    /// <summary>The pointer entered a row.</summary>
    public event Action<int> RowHovered;
    /// <summary>The pointer moved over a row.</summary>
    public event Action<int> RowPointerMoved;

    [Export(PropertyHint.Range, "0,60,1")]
    public float Gap { get => _gap; set { _gap = value; _column?.AddThemeConstantOverride("separation", (int)value); } }

    [Export(PropertyHint.Range, "16,200,1")]
    public float MinRowHeight { get => _minRowHeight; set { _minRowHeight = value; Relayout(); } }

    /// <summary>Each row in its own bordered box.</summary>
    [Export] public bool RowBorders { get => _borders; set { _borders = value; Redraw(); } }
    /// <summary>The focused row is framed in the focus colour.</summary>
    [Export] public bool FocusFrame { get => _focusFrame; set { _focusFrame = value; Redraw(); } }
    /// <summary>The row under the pointer is lit in <see cref="HoverRole"/>.</summary>
    [Export] public bool HoverLight { get => _hoverLight; set { _hoverLight = value; Redraw(); } }
    [Export] public UiColorRole HoverRole { get => _hoverRole; set { _hoverRole = value; Redraw(); } }
    [Export] public bool Caps { get => _caps; set { _caps = value; Relayout(); } }
    [Export] public UiFontRole FontRole { get => _font; set { _font = value; Relayout(); } }
    [Export(PropertyHint.Range, "8,64,1")] public int FontSize { get => _fontSize; set { _fontSize = value; Relayout(); } }
    [Export] public HorizontalAlignment Align { get => _align; set { _align = value; Redraw(); } }
    /// <summary>Left and right padding of the text inside a row.</summary>
    [Export(PropertyHint.Range, "0,80,1")] public float TextPadding { get => _padding; set { _padding = value; Redraw(); } }

    /// <summary>Table rows on the table backdrop, parted by dividers, instead of boxed rows.</summary>
    [Export] public bool Table { get => _table; set { _table = value; Redraw(); QueueRedraw(); } }
    public UiTableLook TableLook { get => _look; set { _look = value; Redraw(); QueueRedraw(); } }
    /// <summary>The pane's sides that get a rule (pane look only).</summary>
    public UiPaneSides OpenSides { get => _open; set { _open = value; QueueRedraw(); } }

    /// <summary>Number of rows currently shown (the row widgets only grow and are reused).</summary>
    public int Count { get; private set; }

    /// <summary>The row that has the focus. Negative number = No focus.</summary>
    public int FocusedIndex
    {
        get => _focused;
        set
        {
            var changed = value != _focused;
            _focused = value >= Count ? -1 : value;
            Redraw();
            // Deferred so layout is up to date
            if (changed && _focused >= 0 && _scroll is not null) Callable.From(ScrollToFocused).CallDeferred();
        }
    }

    /// <summary>The chosen row, drawn selected. Negative number = None.</summary>
    public int SelectedIndex
    {
        get => _selected;
        set { _selected = value >= Count ? -1 : value; Redraw(); }
    }

    /// <summary>How far the rows are scrolled, in reference pixels.</summary>
    public float ScrollOffset => _scroll?.ScrollVertical ?? 0;
    public bool CanScrollUp => _scroll is not null && _scroll.ScrollVertical > 0;
    public bool CanScrollDown => _scroll is not null && _scroll.ScrollVertical < MaxScroll;
    float MaxScroll
    {
        get
        {
            var bar = _scroll.GetVScrollBar();
            return (float)Math.Max(0, bar.MaxValue - bar.Page);
        }
    }

    public override void _Ready() => EnsureBuilt();

    void EnsureBuilt()
    {
        if (_scroll is not null) return;
        MouseFilter = MouseFilterEnum.Pass;
        _scroll = new UiScrollArea
        {
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            VerticalScrollMode = ScrollContainer.ScrollMode.ShowNever,  // The indicator on the right is the only one
            MouseFilter = MouseFilterEnum.Pass,
        };
        _scroll.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        AddChild(_scroll, false, InternalMode.Front);
        _column = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, MouseFilter = MouseFilterEnum.Pass };
        _column.AddThemeConstantOverride("separation", (int)_gap);
        _scroll.AddChild(_column);
        _indicator = UiScrollIndicator.Create(this);
        _indicator.ScrollRequested += v => _scroll.ScrollVertical = (int)MathF.Round(v);
        _indicator.OverflowChanged += _ => Redraw();
        var bar = _scroll.GetVScrollBar();
        bar.ValueChanged += _ => SyncIndicator();
        bar.Changed += SyncIndicator;
    }

    void SyncIndicator()
    {
        if (_scroll is null || _indicator is null) return;
        var bar = _scroll.GetVScrollBar();
        _indicator.Set((float)bar.MaxValue, (float)bar.Page, (float)bar.Value);
    }

    /// <summary>List bulk update. Row widgets are kept (hidden when unused) and reused.</summary>
    public void SetRows(IReadOnlyList<UiTextRowData> rows)
    {
        EnsureBuilt();
        while (_rows.Count < rows.Count)
        {
            var row = new Row();
            row.Bind(this, _rows.Count);
            _rows.Add(row);
            _column.AddChild(row);
        }
        for (var i = 0; i < _rows.Count; i++)
        {
            _rows[i].Visible = i < rows.Count;
            if (i < rows.Count) _rows[i].Data = rows[i];
        }
        Count = rows.Count;
        _focused = Math.Min(_focused, Count - 1);
        _selected = Math.Min(_selected, Count - 1);
        if (_hovered >= Count) _hovered = -1;
        Relayout();
        SyncIndicator();
        QueueRedraw();
    }

    public void ScrollToTop()
    {
        if (_scroll is not null) _scroll.ScrollVertical = 0;
    }

    /// <summary>Scroll to the last row, once the rows just set are laid out.</summary>
    public void ScrollToEnd()
    {
        if (_scroll is not null) Callable.From(() => _scroll.ScrollVertical = (int)MathF.Ceiling(MaxScroll)).CallDeferred();
    }

    /// <summary>Scroll by <paramref name="referencePixels"/>, down when positive.</summary>
    public void ScrollBy(float referencePixels)
    {
        if (_scroll is not null) _scroll.ScrollVertical += (int)MathF.Round(referencePixels);
    }

    /// <summary>
    /// The next page of rows from <paramref name="from"/>, one <paramref name="direction"/> along
    /// (<see cref="PaneNavigation.Turn"/>): scrolls there and returns the row to focus.
    /// </summary>
    public int TurnPage(int from, int direction)
    {
        if (_scroll is null || Count == 0) return from;
        var tops = new float[Count];
        var heights = new float[Count];
        for (var i = 0; i < Count; i++)
        {
            tops[i] = _rows[i].Position.Y;
            heights[i] = _rows[i].Size.Y;
        }
        var page = PaneNavigation.Turn(tops, heights, _scroll.ScrollVertical, _scroll.Size.Y, from, direction);
        _scroll.ScrollVertical = (int)MathF.Round(page.Scroll);
        return page.Row;
    }

    /// <summary>The row under the mouse pointer, or -1.</summary>
    public int RowAtPointer()
    {
        for (var i = 0; i < Count; i++)
            if (_rows[i].IsVisibleInTree() && _rows[i].GetGlobalRect().HasPoint(_rows[i].GetGlobalMousePosition()))
                return i;
        return -1;
    }

    void ScrollToFocused()
    {
        if (_focused >= 0 && _focused < Count && _scroll is not null)
            _scroll.EnsureControlVisible(_rows[_focused]);
    }

    void Redraw()
    {
        foreach (var row in _rows) row.QueueRedraw();
    }

    void Relayout()
    {
        foreach (var row in _rows) row.UpdateMinimumSize();
        Redraw();
    }

    Font RowFont => UiStyle.Font(_font, _fontSize);

    public override void _Draw()
    {
        if (!_table) return;
        float rows = 0f;
        for (var i = 0; i < Count; i++) rows = _rows[i].Position.Y + _rows[i].Size.Y;
        UiTable.Background(UiDraw.Begin(this), new Rect2(Vector2.Zero, Size), rows, _look, _open);
    }

    public override void _Notification(int what)
    {
        if (what == NotificationResized) QueueRedraw();
    }

    /// <summary>One text row; it draws from its list's look and reports the mouse to it.</summary>
    private sealed partial class Row : UiControl
    {
        UiTextList _list;
        int _index;
        UiTextRowData _data;

        public void Bind(UiTextList list, int index)
        {
            _list = list;
            _index = index;
            MouseFilter = MouseFilterEnum.Pass;
            SizeFlagsHorizontal = SizeFlags.ExpandFill;
            MouseEntered += () =>
            {
                _list._hovered = _index;
                QueueRedraw();
                _list.RowHovered?.Invoke(_index);
            };
            MouseExited += () =>
            {
                if (_list._hovered == _index) _list._hovered = -1;
                QueueRedraw();
            };
        }

        public UiTextRowData Data
        {
            get => _data;
            set { _data = value; UpdateMinimumSize(); QueueRedraw(); }
        }

        float Inset => _list._indicator is { Overflowing: true } ? UiScrollIndicator.ContentInset : 0f;

        public override Vector2 _GetMinimumSize()
        {
            var font = _list.RowFont;
            var height = font.GetHeight(_list._fontSize) + 12f;
            return new Vector2(0f, MathF.Max(_list._minRowHeight, MathF.Ceiling(height)));
        }

        public override void _GuiInput(InputEvent e)
        {
            if (e is InputEventMouseMotion)
            {
                _list.RowPointerMoved?.Invoke(_index);
                return;
            }
            if (e is not InputEventMouseButton { ButtonIndex: MouseButton.Left } b) return;
            if (b.Pressed)
            {
                _list._pressed = _index;
                _list.RowPressed?.Invoke(_index);
                if (b.DoubleClick) _list.RowDoubleClicked?.Invoke(_index);
            }
            else
            {
                // Released on the row the press landed on: a completed click.
                if (_list._pressed == _index && new Rect2(Vector2.Zero, Size).HasPoint(b.Position))
                    _list.RowClicked?.Invoke(_index);
                _list._pressed = -1;
            }
            AcceptEvent();
        }

        public override void _Draw()
        {
            var d = UiDraw.Begin(this);
            var list = _list;
            var focused = _index == list._focused;
            var hovered = list._hoverLight && _index == list._hovered;
            var state = UiStyle.State(focused, _index == list._selected);
            var rect = new Rect2(Vector2.Zero, Size.X - Inset, Size.Y);
            if (list._table)
            {
                if (_index > 0) UiTable.Divider(d, 0, 0, rect.Size.X, false, list._look);
            }
            else if (list._borders || (focused && list._focusFrame) || hovered)
            {
                var border = focused && list._focusFrame ? UiStyle.Color(UiColorRole.FocusBorder)
                    : hovered ? UiStyle.Color(list._hoverRole)
                    : list._borders ? UiStyle.BorderColor(state & ~UiVisualState.Focused, UiColorRole.FadedBorder) : default;
                d.Box(d.Rect(rect), default, border, d.Stroke(UiStyle.StateStroke(focused && list._focusFrame ? state : UiVisualState.Rest)), d.Px(UiStyle.RowRadius));
            }
            var rest = _data.Color == UiColorRole.None ? UiColorRole.BodyText : _data.Color;
            var color = focused ? UiTable.TextColor(state, rest)
                : hovered ? UiStyle.Color(list._hoverRole)
                : UiStyle.Color(state == UiVisualState.Selected ? UiColorRole.SelectedBorder : rest);
            var font = list.RowFont;
            var px = d.FontPx(list._fontSize);
            var text = new Rect2(list._padding, 0, MathF.Max(0f, rect.Size.X - 2 * list._padding), Size.Y);
            if (!string.IsNullOrEmpty(_data.Detail))
            {
                d.Text(d.Rect(text), _data.Detail, font, px, color, HorizontalAlignment.Right, list._caps);
                // The text stops short of the detail.
                var detail = font.GetStringSize(list._caps ? UiFonts.Caps(_data.Detail) : _data.Detail, HorizontalAlignment.Left, -1, list._fontSize).X;
                text.Size = new Vector2(MathF.Max(0f, text.Size.X - detail - list._padding), text.Size.Y);
            }
            d.Text(d.Rect(text), _data.Text, font, px, color, list._align, list._caps);
        }
    }
}
