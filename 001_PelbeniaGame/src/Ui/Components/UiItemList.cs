using System;
using System.Collections.Generic;
using Pelbenia.Core.Game;
using Pelbenia.Core.Input;
using Pelbenia.Core.Ui;
using Pelbenia.Game.Gui.Prompts;
using Godot;

namespace Pelbenia.Game.Ui.Components;

/// <summary>
/// Scroll container + vertical <see cref="UiItemRow"/> stack over a table backdrop: the item column of the
/// inventory, equip, store and station screens. The screen owns the focus (<see cref="FocusedIndex"/>); the
/// list reports presses, hovers and the parts of a row that were pressed.
/// </summary>
[Tool, GlobalClass]
public partial class UiItemList : Control, IUiProbeParts
{
    readonly List<UiItemRow> _rows = [];
    UiScrollArea _scroll;
    VBoxContainer _column;   // Holds the rows
    UiScrollIndicator _indicator;
    int _focused = -1, _selected = -1;
    float _gap, _rowHeight = 72f;
    bool _interactive = true, _screenFocus, _dark;
    UiTableLook _look;
    UiPaneSides _open;
    PromptGlyphs _scrollGlyphs;
    readonly List<UiItemRowData> _shown = [];

    /// <summary>The label size a row's title band is drawn at (<see cref="UiItemRow"/>).</summary>
    const float LabelSize = 26;
    /// <summary>The scroll glyph's side, hanging half below the list's bottom edge.</summary>
    const float GlyphSide = 32f;
    static readonly Prompt ScrollPrompt = new("", PadButton.RightStickVertical, null, InputContexts.PCGUI, null, MouseInput.Wheel);

    public (Control, Rect2)? ProbePart(string kind, int index)
    {
        return kind == "row" && index >= 0 && index < Count && _rows[index].Visible
            ? (_rows[index], new Rect2(Vector2.Zero, _rows[index].Size)) : null;
    }

    public string ProbeParts => UiProbeParts.Range("row", Count);

    public event Action<int> RowPressed;
    public event Action<int> RowDoubleClicked;
    public event Action<int> RowHovered;
    /// <summary>A chain slot of a row was pressed: the row, then the slot.</summary>
    public event Action<int, int> RowChainSlotPressed;
    /// <summary>A stepper arrow of a row was pressed: the row, then +1 raise or -1 lower.</summary>
    public event Action<int, int> RowStepPressed;

    /// <summary>Vertical spacing between rows</summary>
    [Export(PropertyHint.Range, "0,60,1")]
    public float Gap
    {
        get => _gap;
        set
        {
            _gap = value;
            _column?.AddThemeConstantOverride("separation", (int)value);
        }
    }

    [Export(PropertyHint.Range, "24,200,1")]
    public float RowHeight
    {
        get => _rowHeight;
        set
        {
            _rowHeight = value;
            foreach (var row in _rows) Shape(row);
        }
    }

    /// <summary>The darker table filling behind the rows.</summary>
    [Export]
    public bool Dark { get => _dark; set { _dark = value; QueueRedraw(); } }

    /// <summary>The backdrop: a bordered panel behind the rows, or the bare pane.</summary>
    public UiTableLook Look
    {
        get => _look;
        set
        {
            _look = value;
            foreach (var row in _rows) row.Look = value;
            QueueRedraw();
        }
    }

    /// <summary>The pane's sides that get a rule (pane look only).</summary>
    public UiPaneSides OpenSides { get => _open; set { _open = value; QueueRedraw(); } }

    /// <summary>Whether the rows take the mouse; off, they show but can't be pressed or hovered.</summary>
    public bool Interactive
    {
        get => _interactive;
        set
        {
            _interactive = value;
            foreach (var row in _rows) Shape(row);
        }
    }

    /// <summary>The screen keeps the focus: hovering a row reports it but moves no engine focus.</summary>
    public bool ScreenFocus
    {
        get => _screenFocus;
        set
        {
            _screenFocus = value;
            foreach (var row in _rows) Shape(row);
        }
    }

    /// <summary>Under a controller, the glyph that scrolls the list shows at its bottom corner while rows lie below.</summary>
    public PromptGlyphs ScrollGlyphs { get => _scrollGlyphs; set { _scrollGlyphs = value; QueueRedraw(); } }

    /// <summary>The rows are taller than the list, so it scrolls.</summary>
    public bool Overflows => _indicator is { Overflowing: true };

    /// <summary>The scroll position for a describe line: the offset over the furthest offset.</summary>
    public string ScrollState
    {
        get
        {
            var bar = _scroll?.GetVScrollBar();
            var max = bar is null ? 0 : Math.Max(0, bar.MaxValue - bar.Page);
            return FormattableString.Invariant($"scroll={bar?.Value ?? 0:0}/{max:0}");
        }
    }

    /// <summary>A row's height: <paramref name="rowHeight"/>, or taller to stack the row's lines under its title.</summary>
    public static float HeightOf(UiItemRowData row, float rowHeight) =>
        row.Lines is { Count: > 0 } lines ? UiTable.LinesRowHeight(rowHeight, lines.Count, (int)LabelSize) : rowHeight;

    /// <summary>Number of rows currently shown (the row widgets only grow and are reused).</summary>
    public int Count { get; private set; }

    /// <summary>The row that has the focus. Negative number = No focus.</summary>
    public int FocusedIndex
    {
        get => _focused;
        set => SetFocus(value);
    }

    /// <summary>The chosen row (the equipped item, the current choice). Negative number = None.</summary>
    public int SelectedIndex
    {
        get => _selected;
        set
        {
            _selected = value >= Count ? -1 : value;
            for (var i = 0; i < Count; i++) _rows[i].Selected = i == _selected;
        }
    }

    /// <summary>Moves the focus, scrolling it into view when <paramref name="scroll"/> and it moved.</summary>
    public void SetFocus(int index, bool scroll = true)
    {
        var changed = index != _focused;
        _focused = index >= Count ? -1 : index;
        for (var i = 0; i < Count; i++) _rows[i].Focused = i == _focused;
        // Deferred so layout is up to date
        if (scroll && changed && _focused >= 0 && _scroll is not null) Callable.From(ScrollToFocused).CallDeferred();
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
        _indicator.OverflowChanged += _ => ApplyScrollInset();
        var bar = _scroll.GetVScrollBar();
        bar.ValueChanged += _ => SyncIndicator();
        bar.Changed += SyncIndicator;
    }

    void SyncIndicator()
    {
        if (_scroll is null || _indicator is null) return;
        var bar = _scroll.GetVScrollBar();
        _indicator.Set((float)bar.MaxValue, (float)bar.Page, (float)bar.Value);
        // The scroll glyph follows whether rows lie below.
        QueueRedraw();
    }

    /// <summary>If overflowing, the right edge of the rows is pulled in by the indicator's lane.</summary>
    void ApplyScrollInset()
    {
        var inset = _indicator is { Overflowing: true } ? UiScrollIndicator.ContentInset : 0f;
        foreach (var row in _rows) row.ScrollInset = inset;
    }

    /// <summary>A row's height, look and how it takes the mouse and the focus.</summary>
    void Shape(UiItemRow row)
    {
        var index = _rows.IndexOf(row);
        row.CustomMinimumSize = new Vector2(0f, index >= 0 && index < _shown.Count ? HeightOf(_shown[index], _rowHeight) : _rowHeight);
        row.Band = _rowHeight;
        row.Look = _look;
        row.MouseFilter = _interactive ? MouseFilterEnum.Pass : MouseFilterEnum.Ignore;
        row.FocusMode = _interactive && !_screenFocus ? FocusModeEnum.All : FocusModeEnum.None;
    }

    /// <summary>
    /// List bulk update; with <paramref name="noneLabel"/> a plain row of that name leads the list (the "none"
    /// choice). Row widgets are kept (hidden when unused) and reused.
    /// </summary>
    public void SetRows(IReadOnlyList<UiItemRowData> rows, string noneLabel = null)
    {
        EnsureBuilt();
        var lead = noneLabel != null ? 1 : 0;
        var count = rows.Count + lead;
        _shown.Clear();
        if (lead > 0) _shown.Add(new UiItemRowData(null, noneLabel));
        _shown.AddRange(rows);
        while (_rows.Count < count)
        {
            var row = UiItemRow.Create();
            row.ScrollInset = _indicator is { Overflowing: true } ? UiScrollIndicator.ContentInset : 0f;
            // Captured per widget, so each row reports its fixed slot index.
            var index = _rows.Count;
            row.Pressed += _ => RowPressed?.Invoke(index);
            row.DoubleClicked += _ => RowDoubleClicked?.Invoke(index);
            row.Hovered += _ => RowHovered?.Invoke(index);
            row.ChainSlotPressed += (_, slot) => RowChainSlotPressed?.Invoke(index, slot);
            row.StepPressed += (_, step) => RowStepPressed?.Invoke(index, step);
            _rows.Add(row);
            _column.AddChild(row);
            Shape(row);
        }

        for (var i = 0; i < _rows.Count; i++)
        {
            _rows[i].Visible = i < count;
            // Every row after the first draws the line that parts it from the row above.
            _rows[i].DividerAbove = i > 0;
            if (i < count)
            {
                _rows[i].Show(_shown[i]);
                Shape(_rows[i]);
            }
        }
        Count = count;
        SetFocus(Math.Min(_focused, Count - 1), false);
        SelectedIndex = Math.Min(_selected, Count - 1);
        SyncIndicator();
        QueueRedraw();
    }

    /// <summary>
    /// Reaches any widget, including hidden ones past Count; the index is not checked against
    /// Count.
    /// </summary>
    public UiItemRow Row(int index) => _rows[index];

    /// <summary>Scroll to the top.</summary>
    public void ScrollToTop()
    {
        if (_scroll is not null) _scroll.ScrollVertical = 0;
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

    void ScrollToFocused()
    {
        // Checked again because the focus or the list may have changed before this deferred call
        // runs.
        if (_focused >= 0 && _focused < Count && _scroll is not null)
            _scroll.EnsureControlVisible(_rows[_focused]);
    }

    public override void _Draw()
    {
        float rows = 0f;
        for (var i = 0; i < Count; i++) rows = _rows[i].Position.Y + _rows[i].Size.Y;
        var d = UiDraw.Begin(this);
        UiTable.Background(d, new Rect2(Vector2.Zero, Size), rows, _look, _open, _dark);
        // The glyph hangs half below the bottom edge at the right, while rows lie below the view.
        var bar = _scroll?.GetVScrollBar();
        if (bar is not null && bar.Value < bar.MaxValue - bar.Page - 0.5 && _scrollGlyphs is { Mode: InputModeKind.Pad } glyphs
            && glyphs.Texture(ScrollPrompt, d.FontPx(GlyphSide)) is { } glyph)
            d.PixelTexture(d.Rect(new Rect2(Size.X - GlyphSide - UiTable.Padding, Size.Y - GlyphSide / 2, GlyphSide, GlyphSide)), glyph, Colors.White);
    }

    public override void _Notification(int what)
    {
        if (what == NotificationResized) QueueRedraw();
    }
}
