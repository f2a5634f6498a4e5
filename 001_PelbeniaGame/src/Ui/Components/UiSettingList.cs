using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace Pelbenia.Game.Ui.Components;

/// <summary>Scroll container + vertical UiSettingRow stack — The base of the settings body.</summary>
[Tool, GlobalClass]
public partial class UiSettingList : Control, IUiProbeParts
{
    readonly List<UiSettingRow> _rows = [];
    UiScrollArea _scroll;
    VBoxContainer _column;   // Holds the rows
    UiScrollIndicator _indicator;
    int _focused = -1;
    float _gap = 10f, _rowHeight = 64f, _valueWidth = 330f;

    public (Control, Rect2)? ProbePart(string kind, int index)
    {
        // Only visible rows within Count can be probed; hidden reused widgets past Count return
        // null.
        return kind == "row" && index is >= 0 && index < Count && index < _rows.Count && _rows[index].Visible
            ? (_rows[index], new Rect2(Vector2.Zero, _rows[index].Size)) : null;
    }

    public string ProbeParts => UiProbeParts.Range("row", Count);

    public event Action<int> RowPressed;
    public event Action<int> RowHovered;
    public event Action<int, int> RowStepped;
    public event Action<int, int, bool> RowSliderChanged;

    /// <summary>Vertical spacing between rows</summary>
    [Export(PropertyHint.Range, "0,60,1")]
    public float Gap
    {
        get => _gap;
        set
        {
            _gap = value;
            // The null check lets the editor set Gap before the nodes exist; EnsureBuilt applies
            // the stored value later.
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
            // Only widgets that already exist are updated here; new widgets copy the stored value
            // when they are created.
            foreach (var row in _rows) row.CustomMinimumSize = new Vector2(0f, value);
        }
    }
    [Export(PropertyHint.Range, "60,800,1")]
    public float ValueWidth
    {
        get => _valueWidth;
        set
        {
            _valueWidth = value;
            foreach (var row in _rows) row.ValueWidth = value;
        }
    }

    /// <summary>Number of rows currently shown (the row widgets only grow and are reused).</summary>
    public int Count { get; private set; }

    /// <summary>The row that has the controller focus. Negative number = No focus.</summary>
    public int FocusedIndex
    {
        get => _focused;
        set
        {
            // Compared before clamping, so setting the same index again, as SetRows does, does not
            // scroll the list.
            var changed = value != _focused;
            // Any index at or past Count clears focus to -1; negative values are kept as they are
            // and also mean no focus.
            _focused = value >= Count ? -1 : value;
            for (var i = 0; i < Count; i++) _rows[i].Focused = i == _focused;
            // Scroll only when the focus actually moved; deferred so layout is up to date
            if (changed && _focused >= 0 && _scroll is not null) Callable.From(ScrollToFocused).CallDeferred();
        }
    }

    public override void _Ready()
    {
        EnsureBuilt();
        // The preview only fills an empty list, so rows set by the parent before _Ready are kept.
        if (Engine.IsEditorHint() && Count == 0)
            SetRows(new[]   // Editor preview shows every row kind
            {
                new UiSettingRowData("Toggle", UiSettingKind.Toggle) { On = true },
                new UiSettingRowData("Slider", UiSettingKind.Slider) { Value = 57 },
                new UiSettingRowData("Choice", UiSettingKind.Choice) { ValueText = "Value" },
                new UiSettingRowData("Action", UiSettingKind.Action),
                new UiSettingRowData("Key", UiSettingKind.Key) { ValueText = "W" },
            });
    }

    /// <summary>The nodes are created on the first call, whether _Ready or SetRows comes first,
    /// so the call order of the parent screen does not matter.</summary>
    void EnsureBuilt()
    {
        // The scroll area doubles as the built flag; every other node is created together with it.
        if (_scroll is not null) return;
        MouseFilter = MouseFilterEnum.Pass;
        _scroll = new UiScrollArea
        {
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            VerticalScrollMode = ScrollContainer.ScrollMode.ShowNever,  // The indicator on the right is the only one
            MouseFilter = MouseFilterEnum.Pass,
        };
        _scroll.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        // Added as an internal child
        AddChild(_scroll, false, InternalMode.Front);
        _column = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, MouseFilter = MouseFilterEnum.Pass };
        _column.AddThemeConstantOverride("separation", (int)_gap);
        _scroll.AddChild(_column);
        // The built-in scrollbar is hidden; the indicator shows the scroll position instead
        _indicator = UiScrollIndicator.Create(this);
        // The indicator reports a float position; it is rounded because ScrollVertical takes whole
        // pixels.
        _indicator.ScrollRequested += v => _scroll.ScrollVertical = (int)MathF.Round(v);
        // Rows make room for the indicator only while the content overflows.
        _indicator.OverflowChanged += _ => ApplyScrollInset();
        var bar = _scroll.GetVScrollBar();
        // The VScrollBar reflects every scroll change, whether from the mouse or from Godot itself.
        bar.ValueChanged += _ => SyncIndicator();
        // Changed fires when the range or page size changes, such as when rows are added or
        // resized; ValueChanged alone would miss that.
        bar.Changed += SyncIndicator;
    }

    void SyncIndicator()
    {
        if (_scroll is null || _indicator is null) return;
        var bar = _scroll.GetVScrollBar();
        // Passed as content length, visible page and current offset, all taken from the hidden
        // scrollbar.
        _indicator.Set((float)bar.MaxValue, (float)bar.Page, (float)bar.Value);
    }

    /// <summary>If overflowing, the right edge of the rows is pulled in by the indicator's lane.</summary>
    void ApplyScrollInset()
    {
        // A 14-pixel lane is reserved only while the content overflows; otherwise the rows use the
        // full width.
        var inset = _indicator is { Overflowing: true } ? 14f : 0f;
        foreach (var row in _rows) row.ScrollInset = inset;
    }

    /// <summary>List bulk update. Row widgets are kept (hidden when unused) and reused.</summary>
    public void SetRows(IReadOnlyList<UiSettingRowData> rows)
    {
        EnsureBuilt();
        // Create row widgets until there are enough for the new list.
        while (_rows.Count < rows.Count)
        {
            var row = new UiSettingRow { CustomMinimumSize = new Vector2(0f, _rowHeight), ValueWidth = _valueWidth };
            // New rows take the current inset at once, because ApplyScrollInset only runs when the
            // overflow state changes.
            row.ScrollInset = _indicator is { Overflowing: true } ? 14f : 0f;
            // Captured per widget, so each row reports its fixed slot index; the same widget keeps
            // that index when reused for different data.
            var index = _rows.Count;
            row.Pressed += _ => RowPressed?.Invoke(index);
            row.Hovered += _ => RowHovered?.Invoke(index);
            row.Stepped += (_, s) => RowStepped?.Invoke(index, s);
            row.SliderChanged += (_, v, drag) => RowSliderChanged?.Invoke(index, v, drag);
            _rows.Add(row);
            _column.AddChild(row);
        }

        for (var i = 0; i < _rows.Count; i++)
        {
            // Rows past the new list are only hidden, never freed, so they keep their event
            // handlers and can be shown again later.
            _rows[i].Visible = i < rows.Count;
            if (i < rows.Count) _rows[i].Show(rows[i]);
        }
        Count = rows.Count;
        // Runs after Count is updated, so a focus past the new end clamps to the last row; an
        // empty list gives -1, and an unfocused -1 stays -1.
        FocusedIndex = Math.Min(_focused, Count - 1);   // New lists can shrink (category switching)
        SyncIndicator();
    }

    /// <summary>Scroll to the top. Called by the screen when switching categories/windows.</summary>
    public void ScrollToTop()
    {
        if (_scroll is not null) _scroll.ScrollVertical = 0;
    }

    /// <summary>
    /// Reaches any widget, including hidden ones past Count; the index is not checked against
    /// Count.
    /// </summary>
    public UiSettingRow Row(int index) => _rows[index];
    void ScrollToFocused()
    {
        // Checked again because the focus or the list may have changed before this deferred call
        // runs.
        if (_focused >= 0 && _focused < Count && _scroll is not null)
            _scroll.EnsureControlVisible(_rows[_focused]);
    }
    public UiScrollIndicator ScrollIndicator => _indicator;
}

/// <summary>Display data for a single row of settings, filled in with init properties.</summary>
public readonly record struct UiSettingRowData(string Label, UiSettingKind Kind)
{
    public bool On { get; init; }
    public int Value { get; init; }
    public int Max { get; init; } = 100;
    public string ValueText { get; init; } = "";
    public bool CanLeft { get; init; } = true;
    public bool CanRight { get; init; } = true;
    public bool Disabled { get; init; }
    /// <summary>Color role for the value text.</summary>
    public UiColorRole ValueRole { get; init; } = UiColorRole.TitleText;
    /// <summary>Row is capturing a key binding.</summary>
    public bool Capturing { get; init; }
    /// <summary>Optional glyph texture for the value.</summary>
    public Texture2D Glyph { get; init; }
}
