using System;
using System.Collections.Generic;
using System.Linq;
using Pelbenia.Core.Formats.Gui;
using Pelbenia.Core.Game;
using Pelbenia.Game.Ui.Components;
using Godot;

namespace Pelbenia.Game.Gui;

/// <summary>List box: visible rows as child nodes (only those that fit — no hidden overhang), optional scroll bar.</summary>
public partial class GuiListBox : GuiControlNode, IUiProbeParts
{
	private readonly List<GuiControlNode> _rows = new();
	private IReadOnlyList<GuiRow> _items = [];
	private bool _allIconRows;
	private GuiScrollBar? _scrollBar;
	private int _first;
	private int _pixelStep = 1;
	private bool _pixelMode;
	private ListPixelScroll _pixelScroll;
	private int? _pendingVisible;

	private Action<GuiControlNode>? _rowSetup;
	private Func<GuiControlNode>? _rowFactory;
	private PointerTracker? _pointer;
	private int? _bottomRow;

	public (Control, Rect2)? ProbePart(string kind, int index)
	{
		// A probe resolves only rows currently shown in a slot; scrolled-out or hidden rows give
		// null.
		int visible = index - _first;
		return kind == "row" && index >= 0 && index < _items.Count
			&& visible >= 0 && visible < _rows.Count && _rows[visible].Visible
			? (_rows[visible], new Rect2(Godot.Vector2.Zero, _rows[visible].Size))
			: null;
	}

	public string ProbeParts => UiProbeParts.Range("row", _items.Count);

	public event Action<int>? RowClicked;
	public event Action<int, float>? RowClickedAt;
	public event Action<int>? RowDoubleClicked;

	protected override bool EdgeAsLine => true;

	protected override Rect2 FrameRect
	{
		get
		{
			var scrollBar = Definition.ScrollBar;
			if (scrollBar is null || _scrollBar is null) return base.FrameRect;
			// The bar width is capped at the box width, so the frame width never goes negative.
			float barWidth = Mathf.Min(scrollBar.Extent.Width * Scale, Size.X);
			// A bar in the left half of the definition shifts the frame right past it; otherwise
			// the frame ends before the bar.
			return scrollBar.Extent.Left - Definition.Extent.Left < Definition.Extent.Width / 2
				? new Rect2(barWidth, 0, Size.X - barWidth, Size.Y)
				: new Rect2(0, 0, Size.X - barWidth, Size.Y);
		}
	}

	/// <summary>Current scroll position (first visible row) — STOR listbox_first_visible.</summary>
	public int FirstVisible => _first;

	// Stat panel: hovering a skill row shows its description; dropdown: hovering names the highlighted row — STOR listbox_pointed_index.
	public event Action<int>? RowHovered;
	public event Action<int>? RowPointerMoved;

	/// <summary>List boxes may have no row items (hardcoded option lists fill them) — only prototyped item rows create nodes.</summary>
	internal void Build()
	{
		ClipContents = true;
		MouseFilter = MouseFilterEnum.Pass;
		if (Definition.ScrollBar is { } scrollBarDef)
		{
			_scrollBar = new GuiScrollBar();
			_scrollBar.Initialize(scrollBarDef, Resources);
			_scrollBar.Scrolled += Step;
			AddChild(_scrollBar);
		}
	}

	/// <summary>Hands the box's own scroll bar to a rescaled parent: it lives on the definition's side.</summary>
	public GuiScrollBar? OwnScrollBar => _scrollBar;

	/// <summary>No double-queue: its Scrolled event would step the box it just left.</summary>
	internal GuiScrollBar? DetachScrollBar()
	{
		var bar = _scrollBar;
		if (bar is null) return null;
		// The handler is unhooked before the bar leaves, so the bar cannot keep stepping this box.
		bar.Scrolled -= Step;
		RemoveChild(bar);
		_scrollBar = null;
		return bar;
	}

	public void SetRows(IReadOnlyList<GuiRow> items, bool keepScroll = false)
	{
		_items = items;
		// The Count guard is needed because All is true on an empty sequence, and an empty list
		// must not count as all-icon.
		_allIconRows = items.Count > 0 && items.All(i => i.Icon is not null || i.Checked is not null);
		// Explicit reset requests (Orders reorder/selection) can run before the view's deferred layout pass.
		if (!keepScroll) _pendingVisible = null;
		// The anchor survives only a keepScroll rebind whose anchored row still exists.
		if (!keepScroll || _bottomRow is null || _bottomRow >= items.Count) _bottomRow = null;
		// Fewer rows than before (an order queue draining): clamp the stale offset, or the box shows empty space — or nothing at all.
		_first = keepScroll ? Math.Clamp(_first, 0, Math.Max(0, items.Count - 1)) : 0;
		if (!keepScroll) _pixelStep = 1;
		Arrange();
	}

	// reader: exposed for LayoutEditor.EditableChildren.
	public IReadOnlyList<GuiControlNode> Rows => _rows;
	/// <summary>
	/// Rows that already exist get the new setup at once; rows created later get it in Arrange.
	/// </summary>
	public Action<GuiControlNode>? RowSetup { get => _rowSetup; set { _rowSetup = value; foreach (var row in _rows) value?.Invoke(row); } }
	/// <summary>Builds row controls directly from the prototype (STOR new_gui_control_copy): browser entries have no NODE children.</summary>
	public Func<GuiControlNode>? RowFactory { get => _rowFactory; set { _rowFactory = value; foreach (var row in _rows) row.QueueFree(); _rows.Clear(); Arrange(); } }
	/// <summary>Per-row setup that needs the data item (browser stat colors): rows are pooled, so it runs on every rebind.</summary>
	public Action<GuiControlNode, GuiRow>? RowBound { get; set; }
	/// <summary>Use the prototype row's own height rather than dividing to fit the list.</summary>
	public bool PrototypeHeight { get; set; }
	/// <summary>Spacing between rows: the definition's padding.</summary>
	private float RowGap => Definition.Padding;
	/// <summary>Row height from a fixed prototype extent. Y tunables live only on prototypes — scaled
	/// cases don't follow — so the scaled widget's own height overrides this.</summary>
	public int? FixedRowHeight { get; set; }
	public bool RowsInViewOnly { get; set; }
	/// <summary>Row text margins in target pixels: ListBoxLayout.LabelMargin(lines) for a loaded text list.</summary>
	public int? TextRowInset { get; set; }
	public float TextRowInsetPixels => TextRowInset is { } inset ? Mathf.Round(inset * Scale) : 0;
	/// <summary>Rows fill the width the box itself was given (the no-prototype stat list) instead of the row prototype's width.</summary>
	public bool StretchRows { get; set; }
	/// <summary>Hides a row that would not fit whole inside the box.</summary>
	public bool WholeRowsOnly { get; set; }
	/// <summary>Rows keep their prototype width and the scroll bar its prototype inset: both keep the frame's right margins.</summary>
	public bool KeepMargins { get; set; }
	/// <summary>scroll_to_last_row: the fixed-height loaded lists stay anchored on their last row.</summary>
	public bool AnchorsLastRow { get; set; }
	/// <summary>Mouse-wheel scrolling over the box and its rows.</summary>
	public bool WheelScrolls { get; set; } = true;

	/// <summary>True fixed row height (loaded lists): some require_icon rows show none, yet each carries its invisible prototype icon.</summary>
	private int? FixedR()
	{
		if (Definition.ProtoItem is not { } proto) return null;
		var r = FixedRowHeight ?? (PrototypeHeight ? proto.Extent.Height : (int?)null) ?? (_allIconRows ? proto.Extent.Height : (int?)null);
		// If not even one fixed row fits the inner height, null is returned and the
		// variable-height layout is used instead.
		return r is not null && ListBoxLayout.VisibleRows(Inner.Height, r.Value, Definition.Padding) > 0 ? r : null;
	}

	private GuiRect Inner
	{
		get
		{
			if (_inner is { } cached) return cached;
			int inset = 0;
			var border = Definition.Border;
			// The corner texture's height becomes the inset only for a zero-dimension border that
			// names both a corner and an edge.
			if (border is not null && border.Dimension == 0 && !string.IsNullOrEmpty(border.Corner) && !string.IsNullOrEmpty(border.Edge)
				&& Resources.Texture(border.Corner) is { } corner)
				inset = corner.GetHeight();
			var inner = ListBoxLayout.InnerRect(Definition, inset);
			var extent = Definition.Extent;
			var rect = new GuiRect(inner.Left - extent.Left, inner.Top - extent.Top, inner.Width, inner.Height);
			_inner = rect;
			return rect;
		}
	}
	private GuiRect? _inner;

	private int VisibleCount(int first)
	{
		if (Definition.ProtoItem is not { } proto) return 0;
		if (FixedR() is { } rowHeight)
			return Math.Max(1, Math.Min(ListBoxLayout.VisibleRows(Inner.Height, rowHeight, Definition.Padding), _items.Count - first));
		return ListScroll.VisibleCount(first, _items.Count, i => RowHeight(_items[i]), (proto.Extent.Top - Definition.Extent.Top) * Scale, RowGap * Scale, Size.Y, 0.5f);
	}

	private float RowHeight(GuiRow item)
	{
		if (Definition.ProtoItem is not { } proto) return 0;
		if (FixedR() is { } rowHeight) return rowHeight * Scale;
		if (TextRowInset is not null && _rows.Count > 0)
		{
			// Wrapped text rows may exceed the prototype: the row grows to hold the label.
			float inset = TextRowInsetPixels;
			return _rows[0].TextHeight(item.Text, RowWidth(proto) - 2 * inset) + 2 * inset;
		}
		// Bare text rows (BaseStuff's browser title) are a placeholder line whose box grows to its font: clamping it to the
		// prototype height would let the label's extra floor-rounded half-pixel bleed over the next row's edge.
		if (!PrototypeHeight && item.Icon is null && item.Checked is null && _rows.Count > 0)
			return Math.Max(proto.Extent.Height * _rows[0].TextScale, _rows[0].TextHeight(item.Text, RowWidth(proto)));
		return proto.Extent.Height * Scale;
	}

	/// <summary>Row width: KeepMargins keeps the loaded list's inset between prototype extent and frame edge (the world button list's last_item_margin).</summary>
	private float RowWidth(GuiControl proto) => KeepMargins
		? Size.X - (proto.Extent.Left - Definition.Extent.Left + Definition.Extent.Right - proto.Extent.Right) * Scale
		: StretchRows ? Size.X - (proto.Extent.Left - Definition.Extent.Left) * Scale : proto.Extent.Width * Scale;

	public void ScrollBy(int rows) => Step(rows);

	/// <summary>One scroll step: a whole row normally; while a loaded single overhanging row is shown, ticks of its text_size/10 pixels
	/// (rendering::gui::list_boxes::scrolls::pixels) — the overhang scrolls by its own units (scroll_by_pixels).</summary>
	private void Step(int direction)
	{
		if (_pixelMode) ScrollPixelSteps(direction);
		else ScrollTo(_first + direction);
	}

	private float PixelLineHeight => _rows.Count > 0 ? _rows[0].LineHeightDesign : 0;

	private void ScrollPixelSteps(int steps)
	{
		// A step that clamps to the current position causes no re-layout.
		int step = _pixelScroll.Clamp(_pixelStep + steps);
		if (step == _pixelStep) return;
		_pixelStep = step; Arrange();
	}

	/// <summary>Trailing scroll limit: once one full view of rows is covered, the list doesn't advance further.</summary>
	public void ClampScroll()
	{
		// For example, 10 items with 4 visible at the end give a maximum first row of 6.
		int max = ListScroll.MaxFirst(_items.Count, VisibleCount);
		if (_first > max) { _first = max; Arrange(); }
	}

	/// <summary>Shows the row at index: before the first layout pass (size unknown) the scroll is deferred until the box has been framed.</summary>
	public void EnsureVisible(int index)
	{
		if (index < 0 || index >= _items.Count) return;
		// Size or scale is not yet known, so the request waits for Arrange after framing.
		if (Size.Y <= 0 || Scale <= 0) { _pendingVisible = index; return; }
		if (AnchorsLastRow && FixedR() is null && !_pixelMode)
		{
			// The anchored last row stays until the list's data changes or the list scrolls back above it.
			int lastRow = _bottomRow ?? _first + VisibleCount(_first) - 1;
			if (index < _first) { _bottomRow = null; _first = index; Arrange(); }
			else if (index > lastRow) { _bottomRow = index; Arrange(); }
			return;
		}
		// The box scrolls only when the row is outside the view, so a visible row causes no
		// re-layout.
		int next = ListScroll.KeepInView(_first, index, _items.Count, VisibleCount);
		if (next != _first) ScrollTo(next);
	}

	public void TrackPointer()
	{
		if (_pointer is not null) return;
		_pointer = new PointerTracker { Name = "PointerTracker" };
		AddChild(_pointer);
	}

	/// <summary>Row under the pointer: position from the tracker when there is one, bounds from the row controls.</summary>
	public int RowUnderPointer()
	{
		// A hidden box has no row under the pointer.
		if (!IsVisibleInTree()) return -1;
		var point = _pointer?.Position ?? GetViewport().GetMousePosition();
		for (int i = 0; i < _rows.Count; i++)
		{
			var row = _rows[i];
			if (row.Visible && _first + i < _items.Count && row.GetGlobalRect().HasPoint(point))
				return _first + i;
		}
		return -1;
	}

	/// <summary>Mouse-wheel when the view's mouse_wheel_default is on: wheel-up (button 4) scrolls up.</summary>
	public override void _GuiInput(InputEvent @event)
	{
		// Accepting the event stops the wheel from also scrolling an enclosing control.
		if (WheelScrolls && @event is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.WheelUp or MouseButton.WheelDown } wheel)
		{
			Step(wheel.ButtonIndex == MouseButton.WheelUp ? -1 : 1);
			AcceptEvent();
		}
	}

	internal override void OnArranged()
	{
		base.OnArranged();
		Arrange();
	}

	/// <summary>Always one row() call per visible row: ipairs over a hole in the table would stop at the first gap.</summary>
	private void Arrange()
	{
		if (Definition.ProtoItem is not { } proto) return;
		// At least one row node is created even for an empty list. The pool only grows here; only
		// the RowFactory setter frees rows.
		int maxRows = Math.Max(1, _items.Count);
		if (RowsInViewOnly && FixedR() is { } fixedRows)
			maxRows = Math.Max(1, Math.Min(maxRows, ListBoxLayout.VisibleRows(Inner.Height, fixedRows, Definition.Padding)));
		while (_rows.Count < maxRows)
		{
			var row = _rowFactory?.Invoke() ?? new GuiControlNode();
			row.Initialize(proto, Resources);
			row.Clickable = true;
			row.IsListRow = true;
			row.LightsOnHover = proto.Type != GuiControlType.Browser;
			int index = _rows.Count;
			// Handlers are bound to the slot, not the item: rows are pooled, so the item index is
			// computed as _first + slot when the click arrives and follows scrolling.
			row.Clicked += _ =>
			{
				// Read before any handler runs, so a handler that changes the row cannot change
				// whether the double-click is also reported.
				bool doubled = row.DoubleClicked;
				RowClicked?.Invoke(_first + index);
				// Horizontal click position as a fraction of the row width, for example x=30 in a
				// 120-pixel row gives 0.25; a zero-width row reports the middle, avoiding a
				// division by zero.
				RowClickedAt?.Invoke(_first + index, row.Size.X > 0 ? row.GetLocalMousePosition().X / row.Size.X : 0.5f);
				if (doubled) RowDoubleClicked?.Invoke(_first + index);
			};
			row.MouseEntered += () => RowHovered?.Invoke(_first + index);
			row.MouseExited += () => RowHovered?.Invoke(-1);
			row.GuiInput += e => { if (e is InputEventMouseMotion) RowPointerMoved?.Invoke(_first + index); };
			row.Wheel += (_, direction) => { if (WheelScrolls) Step(direction); };
			_rowSetup?.Invoke(row);
			_rows.Add(row);
			AddChild(row);
		}
		// Every pooled row is rescaled, hidden ones too, so a row shown later matches the current
		// scale.
		foreach (var row in _rows) { row.Scale = Scale; row.TextScaleBase = TextScaleBase; }

		// A deferred selection waits until the view has been framed (size and scale known).
		if (_pendingVisible is { } pending && Size.Y > 0 && Scale > 0)
		{
			_pendingVisible = null;
			// An anchored list keeps its last row in place unless the pending row lies outside the view.
			if (pending < _items.Count && AnchorsLastRow && FixedR() is null)
			{
				if (pending < _first) { _first = pending; _bottomRow = null; }
				else if (pending > (_bottomRow ?? _first + VisibleCount(_first) - 1)) _bottomRow = pending;
			}
			else if (pending < _items.Count) _first = ListScroll.KeepInView(_first, pending, _items.Count, VisibleCount);
		}

		var listOrigin = new Godot.Vector2(proto.Extent.Left - Definition.Extent.Left, proto.Extent.Top - Definition.Extent.Top) * Scale;

		if (FixedR() is { } rowHeight)
		{
			// Fixed-height prototype rows.
			_pixelMode = false; _pixelStep = 1;
			int padding = Definition.Padding;
			var inner = Inner;
			int visible = ListBoxLayout.VisibleRows(inner.Height, rowHeight, padding);
			var rowSize = new Godot.Vector2(Math.Max(0, inner.Width - 2 * padding), 0);
			for (int i = 0; i < _rows.Count; i++)
			{
				var row = _rows[i];
				int index = _first + i;
				// Slots beyond the rows that fit, or past the last item, stay in the pool but are
				// hidden.
				if (i >= visible || index >= _items.Count) { row.Visible = false; continue; }
				var (rowTop, rowSpan) = ListBoxLayout.Row(i, inner.Height, rowHeight, padding, visible);
				row.Position = new Godot.Vector2(inner.Left + padding, inner.Top + rowTop) * Scale;
				row.Size = new Godot.Vector2(rowSize.X, rowSpan) * Scale;
				Show(row, _items[index]);
			}
			UpdateScrollBar(0, 0);
			return;
		}

		// A single row taller than its box scrolls inside itself in pixel steps; every other list just grows the row.
		int listHeight = Scale > 0 ? Mathf.RoundToInt((Size.Y - listOrigin.Y) / Scale) : 0;
		int itemHeight = _items.Count == 1 && Scale > 0 ? Mathf.RoundToInt(RowHeight(_items[0]) / Scale) : 0;
		_pixelMode = _items.Count == 1 && itemHeight > listHeight;
		_pixelScroll = new ListPixelScroll(itemHeight, listHeight,
			_pixelMode ? Math.Max(1, PixelLineHeight) : 0, 0);
		_pixelStep = _pixelMode ? _pixelScroll.Clamp(_pixelStep) : 1;

		float y = listOrigin.Y + (_pixelMode ? _pixelScroll.RowTop(_pixelStep) : 0) * Scale;
		int lastRow = int.MaxValue;
		// An anchor is ignored in pixel mode or once its row is gone; otherwise _first and the
		// start y are derived from it, overriding the current scroll.
		if (_bottomRow is { } anchored && !_pixelMode && anchored < _items.Count)
		{
			// Anchored: the first row is found by walking back from the anchored row.
			var box = Inner;
			(_first, y) = ListScroll.FromBottom(anchored, i => RowHeight(_items[i]), (box.Top + box.Height - Definition.Padding) * Scale, RowGap * Scale, box.Top * Scale);
			lastRow = anchored;
		}
		for (int i = 0; i < _rows.Count; i++)
		{
			var row = _rows[i];
			int index = _first + i;
			// A row starting at or below the box bottom is hidden. With WholeRowsOnly, a row whose
			// bottom passes the box edge by more than half a pixel is also hidden.
			if (index >= _items.Count || index > lastRow || y >= Size.Y || (WholeRowsOnly && y + RowHeight(_items[index]) > Size.Y + 0.5f))
			{
				row.Visible = false;
				// Once one row is hidden, every row after it is hidden too.
				y = Math.Max(y, Size.Y);
				continue;
			}
			row.Scale = Scale;
			float height = RowHeight(_items[index]);
			row.Position = new Godot.Vector2(listOrigin.X, y);
			row.Size = new Godot.Vector2(RowWidth(proto), height);
			Show(row, _items[index]);
			// The gap is added only between rows that are shown, so hidden rows leave no space.
			y += height + RowGap * Scale;
		}
		UpdateScrollBar(itemHeight, listHeight);
	}

	private void Show(GuiControlNode row, GuiRow item)
	{
		row.Text = item.Text;
		row.Icon = item.Icon;
		if (item.Color is { } color) row.TextColor = color;
		row.ForceHilight = item.Selected;
		row.OptionsStepper = item.Stepper;
		row.Disabled = item.Disabled;
		if (item.TextOnly || row.OptionsTextOnly) row.TextColor = item.Color;
		row.OptionsTextOnly = item.TextOnly;
		if (item.Checked is { } check) row.Checked = check;
		row.Visible = true;
		// Runs after all default bindings so per-item setup can override them.
		RowBound?.Invoke(row, item);
		row.QueueRedraw();
	}

	private void UpdateScrollBar(int rowHeight, int listHeight)
	{
		if (_scrollBar is { } bar)
		{
			var proto = bar.Definition;
			bar.Scale = Scale;
			bar.TextScaleBase = TextScaleBase;
			bar.Position = new Godot.Vector2(proto.Extent.Left - Definition.Extent.Left, proto.Extent.Top - Definition.Extent.Top) * Scale;
			// With StretchRows the bar runs to the box bottom instead of its prototype height.
			bar.Size = new Godot.Vector2(proto.Extent.Width * Scale, StretchRows ? Size.Y - bar.Position.Y : proto.Extent.Height * Scale);
			if (KeepMargins)
			{
				bar.Position = new Godot.Vector2(Size.X - (Definition.Extent.Right - proto.Extent.Left) * Scale, bar.Position.Y);
				bar.Size = new Godot.Vector2(bar.Size.X, Size.Y - bar.Position.Y - (Definition.Extent.Bottom - proto.Extent.Bottom) * Scale);
			}
			// In pixel mode the bar tracks the pixel offset inside the single row, not row
			// indices.
			bar.SetRange(_pixelMode
				? ScrollValues.ForPixels(rowHeight, listHeight, _pixelScroll.BarValue(_pixelStep))
				: ScrollValues.ForRows(_items.Count, VisibleCount(_first), _first));
		}
	}
}
