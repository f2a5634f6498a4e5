using System;
using System.Collections.Generic;
using Godot;

namespace Pelbenia.Game.Ui.Components;

/// <summary>Stat block as a table: one full-width row per stat, label left,
/// value right-aligned to a shared width; optional per-row icon and an "as
/// granted" detail. The panel is EXACTLY the rows' own height — a block grows
/// or shrinks with the active set: changesets add or remove whole rows,
/// resizing every row, background and dividers with them (rows stay evenly
/// spread, so losing one closes the gap). No floating cells, no reading
/// order. `GroupStart` parts get a heavier top divider, so a table holding
/// two sets (current and full) reads as two groups. `RowPressed` fires on a
/// click (Interactive gates the mouse, not the data).</summary>
[Godot.Tool][Godot.GlobalClass]
public partial class UiStatTable : UiControl, IUiProbeParts
{
    public const float DividerAlpha = 0.45f;

    public System.Nullable<System.ValueTuple<Godot.Control, Godot.Rect2>> ProbePart(string kind, int index)
    {
        var shown = this.ShownCount();
        // Index is an ordinal among visible rows, not an index into Rows.
        if (kind != "row" || index < 0 || index >= shown) { return null; }
        // Same geometry as RowAt and _Draw: a fixed RowHeight gives shown × RowHeight, otherwise
        // the control's height is split evenly, so probe rects match what is drawn and clicked.
        var h = _rowHeight > 0 ? shown * _rowHeight : this.Size.Y;
        var rowH = h / shown;
        return (this, new Godot.Rect2(0, index * rowH, this.Size.X, rowH));
    }

    public string ProbeParts => UiProbeParts.Range("row", this.ShownCount());

    private readonly System.Collections.Generic.List<UiStatRow> _rows = new System.Collections.Generic.List<UiStatRow>();
    private int _labelSize = 24;
    private int _valueSize = 24;
    private float _rowHeight;              // 0 = natural height per row
    [Godot.Export(Godot.PropertyHint.Range, "6,96,1")]
    public int LabelSize
    {
        get { return _labelSize; }
        set { this.Change(ref _labelSize, value, resize: true); }
    }
    [Godot.Export(Godot.PropertyHint.Range, "6,96,1")]
    public int ValueSize
    {
        get { return _valueSize; }
        set { this.Change(ref _valueSize, value, resize: true); }
    }
    [Godot.Export(Godot.PropertyHint.Range, "0,200,1")]
    public float RowHeight
    {
        get { return _rowHeight; }
        set { this.Change(ref _rowHeight, value, resize: true); }
    }
    private float _valueWidth = 90f;
    private float _detailWidth = 80f;
    private float _padding = 22f;
    private bool _framed = true;
    /// <summary>Column widths and inner padding are themable;
    /// framed=false draws the rows on their own, with no panel or dividers
    /// behind them.</summary>
    [Godot.Export(Godot.PropertyHint.Range, "0,400,1")]
    public float ValueWidth { get { return _valueWidth; } set { this.Change(ref _valueWidth, value); } }
    [Godot.Export(Godot.PropertyHint.Range, "0,400,1")]
    public float DetailWidth { get { return _detailWidth; } set { this.Change(ref _detailWidth, value); } }
    [Godot.Export(Godot.PropertyHint.Range, "0,100,1")]
    public float Padding { get { return _padding; } set { this.Change(ref _padding, value); } }
    [Godot.Export]
    public bool Framed { get { return _framed; } set { this.Change(ref _framed, value); } }
    public System.Collections.Generic.IReadOnlyList<UiStatRow> Rows => _rows;
    private int _focused = -1;
    /// <summary>Cursor + stretch animation index (-1 resting). Driving it
    /// drives the animation: it is the write point.</summary>
    public int FocusedIndex
    {
        get { return _focused; }
        set
        {
            this.Change(ref _focused, value);
            // Per-frame redraw runs only while a row is focused and never in the editor; -1 stops
            // processing.
            this.SetProcess(_focused >= 0 && !Godot.Engine.IsEditorHint());
        }
    }
    public override void _Ready()
    {
        // Re-applies the processing rule on entering the tree, since FocusedIndex may be set
        // before the node is ready.
        this.SetProcess(_focused >= 0 && !Godot.Engine.IsEditorHint());
    }
    public override void _Process(double delta)
    {
        // The cursor glow animates, so redraw every frame while visible.
        if (this.IsVisibleInTree()) { this.QueueRedraw(); }
    }
    /// <summary>Clicks land on rows.</summary>
    public bool Interactive
    {
        get { return this.MouseFilter != Godot.Control.MouseFilterEnum.Ignore; }
        set { this.MouseFilter = value ? Godot.Control.MouseFilterEnum.Stop : Godot.Control.MouseFilterEnum.Ignore; }
    }
    public event System.Action<int> RowPressed;

    /// <summary>The visible ROW INDEX (into Rows, hidden rows skipped) a local y
    /// lands on, -1 off every row.</summary>
    public int RowAt(Godot.Vector2 local)
    {
        var shown = this.ShownCount();
        // Only y below zero is rejected up front; y beyond the panel falls through the loop
        // instead.
        if (shown == 0 || local.X < 0 || local.X > this.Size.X || local.Y < 0) { return -1; }
        var h = _rowHeight > 0 ? shown * _rowHeight : this.Size.Y;
        var rowH = h / shown;
        // Rows are evenly spread over the panel, so integer division of y by the row height gives
        // the ordinal among visible rows; e.g. 4 shown rows in a 200-high control make rows 50
        // high and y=130 lands on the third shown row (index 2).
        var shownAt = (int)(local.Y / rowH);
        for (var i = 0; i < _rows.Count; i++)
        {
            if (_rows[i].Visible)
            {
                // Counts down through visible rows only, so hidden rows never absorb a click; a y
                // past the last shown row exhausts the loop and returns -1.
                if (shownAt-- == 0) { return i; }
            }
        }
        return -1;
    }

    public override void _GuiInput(Godot.InputEvent e)
    {
        if (e is Godot.InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == Godot.MouseButton.Left)
        {
            var i = this.RowAt(mb.Position);
            if (i >= 0)
            {
                this.AcceptEvent();
                this.RowPressed?.Invoke(i);
            }
        }
    }
    public UiStatRow Add(string label = "", bool groupStart = false)
    {
        var row = new UiStatRow{Label = label, GroupStart = groupStart, Owner = this};
        _rows.Add(row);
        this.RowChanged();
        return row;
    }
    public void Clear()
    {
        // Detaching owners keeps cleared rows from calling back into this table.
        foreach (var r in _rows) { r.Owner = null; }
        _rows.Clear();
        this.RowChanged();
    }
    internal void RowChanged()
    {
        this.UpdateMinimumSize();
        this.QueueRedraw();
    }
    private int ShownCount()
    {
        var n = 0;
        foreach (var r in _rows) { if (r.Visible) { n += 1; } }
        return n;
    }
    /// <summary>The absolute draw bounds — the renderer's one question.
    /// With a fixed RowHeight the panel is EXACTLY the visible rows' height;
    /// otherwise it is the control's own height.</summary>
    public float PanelHeight => this._rowHeight > 0 ? this.ShownCount() * this._rowHeight : this.Size.Y;
    public override Godot.Vector2 _GetMinimumSize()
    {
        // Natural row height is the taller of the label and value font heights plus 12, rounded
        // up; e.g. heights 28 and 33 give 45 per row.
        var rh = this._rowHeight > 0 ? this._rowHeight : Godot.Mathf.Ceil(Godot.Mathf.Max(UiFonts.Title.GetHeight(this._labelSize), UiFonts.Title.GetHeight(this._valueSize)) + 12f);
        // Width is left to the layout; height tracks visible rows, so hiding a row shrinks the
        // minimum size.
        return new Godot.Vector2(0f, this.ShownCount() * rh);
    }
    public override void _Draw()
    {
        var d = UiDraw.Begin(this);
        // In the editor an empty table draws six placeholder rows so its layout can be previewed.
        var phantom = Godot.Engine.IsEditorHint() && _rows.Count == 0;
        var shown = phantom ? 6 : this.ShownCount();
        // No visible rows means nothing is drawn at all, not even the panel, avoiding a division
        // by zero below.
        if (shown == 0) { return; }
        var h = _rowHeight > 0 ? shown * _rowHeight : this.Size.Y;
        var rowH = h / shown;
        if (_framed)
        {
            UiTable.Panel(d, new Godot.Rect2(0, 0, this.Size.X, h), false, true, true);
        }
        var anyD = false;
        // Value and detail columns are given their widths only when some visible row has detail
        // text; otherwise both are zero.
        foreach (var r in _rows) { anyD |= r.Visible && r.Detail.Length > 0; }
        var cols = new UiTableColumns(
            _padding, _labelSize, _valueSize, anyD ? _valueWidth : 0, anyD ? _detailWidth : 0, 0, Godot.HorizontalAlignment.Right);
        var shownAt = 0;
        var n = phantom ? shown : _rows.Count;
        for (var i = 0; i < n; i++)
        {
            var r = phantom ? null : _rows[i];
            if (r != null && !r.Visible) { continue; }
            var y = shownAt * rowH;
            // The first shown row has no divider above it; later ones draw a heavier divider when
            // their row starts a group.
            if (shownAt > 0 && _framed)
            {
                UiTable.Divider(d, y, 0, this.Size.X, r != null && r.GroupStart, _padding);
            }
            shownAt += 1;
            var row = new Godot.Rect2(0, y, this.Size.X, rowH);
            if (r == null)
            {
                UiTable.DrawRow(d, row, new UiTableCells("Label", UiStyle.Color(UiColorRole.TitleText), "10", UiStyle.Color(UiColorRole.BodyText), "", default, null, default, ""), cols);
            }
            else
            {
                // Focus compares against the index into Rows, not the visible ordinal.
                var st = UiStyle.State(i == _focused, false, r.Disabled, false);
                var labelColor = UiTable.TextColor(st, r.LabelRole);
                // In the normal state the role colours are used directly; other states route value
                // and detail through the state-aware text colour.
                var cellText = st != UiVisualState.Rest;
                var tint = r.IconTint == UiColorRole.None ? Godot.Colors.White : UiStyle.Color(r.IconTint);
                // Disabled rows dim the icon by the same factor used for dividers.
                if (r.Disabled) { tint.A *= DividerAlpha; }
                UiTable.DrawRow(d, row, new UiTableCells(r.Label, labelColor, r.Value, cellText ? UiTable.TextColor(st, r.ValueRole) : UiStyle.Color(r.ValueRole), r.Detail, cellText ? UiTable.TextColor(st, r.DetailRole) : UiStyle.Color(r.DetailRole), r.Icon, tint, ""), cols);
            }
        }
    }
}
