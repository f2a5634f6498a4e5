/*
 * Draws a scrolling list of feat chains inside a list box, where each row is either a text caption
 * or up to three square slots joined by arrows. Over builds the control over a list box, takes
 * over or creates a scroll bar, and fixes the row layout from the list box's inner rectangle.
 * SetRows then supplies the chains and callbacks for each slot id's state and icon. _first (top
 * visible row), _selectedRow and _highlighted (a slot id, negative for none) are shared by mouse
 * input, arrow-key navigation and drawing. Scrolling, new rows and rescaling all go through
 * Arrange, which places the control and bar, resets the bar's range and queues a redraw.
 */
using System;
using System.Collections.Generic;
using Pelbenia.Core.Formats.Gui;
using Pelbenia.Core.World;
using Godot;
using Vector3 = System.Numerics.Vector3;

namespace Pelbenia.Game.Gui.CharGen;

/// <summary>
/// Lists feat chains row by row, each row a caption or up to three slots,
/// over a list box whose scroll bar it takes over or brings its own
/// </summary>
public partial class FeatChainList : GuiControlNode
{
    /// <summary>
    /// Frame colours for the slots: yellow, green and red
    /// </summary>
    private static readonly Vector3 YellowFrame = new Vector3(0.98f, 1f, 0f);
    private static readonly Vector3 GreenFrame = new Vector3(0.28f, 0.92f, 0.11f);
    private static readonly Vector3 RedFrame = new Vector3(0.74f, 0.11f, 0f);

    /// <summary>
    /// The frame drawn around a slot; _Draw swaps in a colour per state, and its corner texture's
    /// width sets how far the icon is inset.
    /// </summary>
    private static readonly GuiBorder SlotFrame =
        new("border2d", "border1d", "", 0, 0, 0, Vector3.One, false);

    /// <summary>
    /// Replaces the definition's own alignment for caption rows only.
    /// </summary>
    private const int CaptionAlignment = 18;

    private GuiControl _list = default!;
    private GuiRect _inner;
    private GuiScrollBar? _scrollBar;
    /// <summary>
    /// One (Top, Height) per visible row position, in unscaled units within the control; its length
    /// is the number of visible rows.
    /// </summary>
    private (int Top, int Height)[] _layout = Array.Empty<(int, int)>();
    private IReadOnlyList<FeatChain> _rows = Array.Empty<FeatChain>();
    /// <summary>
    /// Until SetRows is called, every slot reads as unavailable and has no icon.
    /// </summary>
    private Func<int, FeatSlotState> _state = _ => FeatSlotState.Unavailable;
    private Func<int, Texture2D?> _icon = _ => null;
    /// <summary>
    /// Index in _rows of the row drawn at layout position 0, kept within 0..MaxFirst.
    /// </summary>
    private int _first;
    /// <summary>
    /// An index into _rows, not a layout position; it can be scrolled out of view.
    /// </summary>
    private int _selectedRow;
    private int _highlighted = -1;

    /// <summary>
    /// The id of the highlighted slot; setting it selects the row that
    /// holds it
    /// </summary>
    public int Highlighted
    {
        get => _highlighted;
        set
        {
            _highlighted = value;
            // The id is stored even when no row holds it, and the selected row then stays as it
            // was; nothing scrolls here, ShowHighlighted does that.
            if (Find(value) is { } at)
            {
                _selectedRow = at.Row;
            }
            QueueRedraw();
        }
    }

    /// <summary>
    /// Raised with the highlighted slot's id, negative for blank space
    /// </summary>
    public event Action<int>? SlotHighlighted;

    /// <summary>
    /// Raised when the highlighted slot is double-clicked
    /// </summary>
    public event Action<int>? SlotActivated;

    /// <summary>
    /// The layout is computed once here from the inner rectangle and padding, so later window
    /// changes only rescale it.
    /// </summary>
    public static FeatChainList Over(GuiListBox listBox, GuiResources resources,
        bool ownScrollBar = false)
    {
        var list = new FeatChainList
        {
            MouseFilter = MouseFilterEnum.Stop,
            ClipContents = true,
        };
        list.Initialize(listBox.Definition.ProtoItem ?? listBox.Definition, resources);
        list._list = listBox.Definition;
        list._inner = ChainListLayout.InnerRect(listBox.Definition);
        list._layout = ChainListLayout.Rows(list._inner.Height, 40, listBox.Definition.Padding);

        // With ownScrollBar and a bar definition a new bar is made; with ownScrollBar but no
        // definition there is no bar and the list scrolls only by wheel and keys; otherwise the
        // list box's bar is detached and its rows cleared.
        GuiScrollBar? bar = null;
        if (ownScrollBar && listBox.Definition.ScrollBar is { } own)
        {
            // a bar of its own
            bar = new GuiScrollBar();
            bar.Initialize(own, resources);
        }
        else if (!ownScrollBar)
        {
            bar = listBox.DetachScrollBar();
            // the list's own rows are retired for good
            listBox.SetRows(Array.Empty<GuiRow>(), keepScroll: false);
        }
        if (bar is not null)
        {
            list._scrollBar = bar;
            // The bar reports a step relative to the current top row; ScrollTo clamps the sum.
            list._scrollBar.Scrolled += step => list.ScrollTo(list._first + step);
            listBox.AddChild(list._scrollBar);
        }
        // Both the bar and the list are children of the list box, which is why Arrange measures
        // their positions from the list box's extent.
        listBox.AddChild(list);
        return list;
    }

    /// <summary>
    /// Shows or hides the list together with its scroll bar
    /// </summary>
    public void SetShown(bool shown)
    {
        Visible = shown;
        if (_scrollBar is null)
        {
            return;
        }
        if (shown)
        {
            // Arranging also puts the bar back in place and sets its range, which shows it again
            // when the rows pass one page.
            Arrange();
        }
        else
        {
            _scrollBar.Visible = false;
        }
    }

    /// <summary>
    /// Scrolls the list so the row holding the highlighted slot is visible
    /// </summary>
    public void ShowHighlighted()
    {
        if (Find(_highlighted) is { } at)
        {
            ScrollToShow(at.Row);
        }
    }

    public void SetRows(IReadOnlyList<FeatChain> rows,
        Func<int, FeatSlotState> state, Func<int, Texture2D?> icon, bool keepScroll)
    {
        _rows = rows;
        _state = state;
        _icon = icon;
        // With keepScroll the old top row is clamped to the new range, e.g. _first 7 with 10 rows
        // and 6 visible becomes 4. _highlighted is not reset, so a stale id may stay highlighted.
        _first = keepScroll ? Math.Clamp(_first, 0, MaxFirst) : 0;
        // An empty list leaves _selectedRow at 0, which Press guards against with its count check.
        _selectedRow = Math.Clamp(_selectedRow, 0, Math.Max(0, rows.Count - 1));
        Arrange();
    }

    private int VisibleRows => _layout.Length;

    /// <summary>
    /// For example 10 rows and 6 visible give 4; fewer rows than positions give 0.
    /// </summary>
    private int MaxFirst => Math.Max(0, _rows.Count - VisibleRows);

    private void ScrollTo(int first)
    {
        _first = Math.Clamp(first, 0, MaxFirst);
        Arrange();
    }

    /// <summary>
    /// Scrolls as little as possible: with 6 visible rows and _first 0, row 8 gives ScrollTo(3),
    /// showing rows 3 to 8. A row already in view changes nothing.
    /// </summary>
    private void ScrollToShow(int row)
    {
        if (row < _first)
        {
            ScrollTo(row);
        }
        else if (row >= _first + VisibleRows)
        {
            ScrollTo(row - VisibleRows + 1);
        }
    }

    internal override void OnArranged() => Arrange();

    /// <summary>
    /// _inner and the bar extent are in the same unscaled space as the list box extent, so their
    /// offsets from it, times Scale, are positions within the list box. Without a bar, the fallback
    /// extent is never used.
    /// </summary>
    private void Arrange()
    {
        // the list and its bar are placed relative to the list box's extent
        GuiRect inner = _list.Extent, bar = _scrollBar?.Definition.Extent ?? inner;
        Position = new Vector2(_inner.Left - inner.Left,
            _inner.Top - inner.Top) * Scale;
        Size = new Vector2(_inner.Width, _inner.Height) * Scale;
        if (_scrollBar is not null)
        {
            _scrollBar.Scale = Scale;
            _scrollBar.Position = new Vector2(bar.Left - inner.Left,
                bar.Top - inner.Top) * Scale;
            _scrollBar.Size = new Vector2(bar.Width, bar.Height) * Scale;
            // Resetting the range on every arrange keeps the bar in step with the row count and
            // the current top row.
            _scrollBar.SetRange(ScrollValues.ForRows(_rows.Count, VisibleRows, _first));
        }
        QueueRedraw();
    }

    /// <summary>
    /// Only a parent that is itself a GuiControlNode is followed.
    /// </summary>
    public override void _Process(double delta)
    {
        // rescales it with its window, settings included
        if (GetParent() is GuiControlNode window &&
            (window.Scale != Scale || window.TextScaleBase != TextScaleBase))
        {
            Scale = window.Scale;
            TextScaleBase = window.TextScaleBase;
            Arrange();
        }
        // the highlighted frame's pulse
        if (_highlighted >= 0 && IsVisibleInTree())
        {
            QueueRedraw();
        }
    }

    public override void _Ready() => SetProcess(true);

    /// <summary>
    /// Rows start at x = Padding and leave the same margin on the right.
    /// </summary>
    private int RowWidth => _inner.Width - 2 * _list.Padding;

    /// <summary>
    /// Pointer positions are divided by Scale to compare with the unscaled layout. Null comes back
    /// for gaps between rows, the side margins and empty positions past the last row.
    /// </summary>
    private int? RowAt(Vector2 at)
    {
        Vector2 guiAt = at / Scale;
        for (var slot = 0; slot < VisibleRows && _first + slot < _rows.Count; slot++)
        {
            (int row, int height) = _layout[slot];
            if (guiAt.Y >= row && guiAt.Y < row + height &&
                guiAt.X >= _list.Padding && guiAt.X < _list.Padding + RowWidth)
            {
                return _first + slot;
            }
        }
        return null;
    }

    /// <summary>
    /// Returns the id of the slot under the pointer in the given row, or -1. A row that is off
    /// screen gets a top far above, so the pointer's offset lands far outside it; only columns with
    /// a non-negative id count as slots.
    /// </summary>
    private int HitIn(int row, Vector2 at)
    {
        FeatChain chain = _rows[row];
        Vector2 guiAt = at / Scale;
        int slot = row - _first;
        (int top, int height) = slot is >= 0 and var visible && visible < VisibleRows
            ? _layout[slot] : (-10000, 40);
        int hit = ChainListLayout.HitSlot(guiAt.X - _list.Padding,
            guiAt.Y - top, RowWidth, height, candidate => chain[candidate] >= 0);
        return hit < 0 ? -1 : chain[hit];
    }

    private (int Row, int Slot)? Find(int id) => ChainNavigation.Find(_rows, id);

    /// <summary>
    /// One wheel notch scrolls one row. The primary button's release is also consumed, so the click
    /// does not pass on to the list box.
    /// </summary>
    public override void _GuiInput(InputEvent @event)
    {
        if (@event is InputEventMouseButton { Pressed: true } wheel)
        {
            switch (wheel.ButtonIndex)
            {
                case MouseButton.WheelUp or MouseButton.WheelDown:
                    ScrollTo(_first + (wheel.ButtonIndex == MouseButton.WheelUp ? -1 : 1));
                    AcceptEvent();
                    break;
                case var button when button == MouseButtons.Primary:
                    Press(wheel.Position, wheel.DoubleClick);
                    AcceptEvent();
                    break;
            }
        }
        else if (@event is InputEventMouseButton { Pressed: false } release &&
            release.ButtonIndex == MouseButtons.Primary)
        {
            AcceptEvent();
        }
    }

    /// <summary>
    /// Presses at a position in the control's own space
    /// </summary>
    public void Press(Vector2 at, bool doubleClick)
    {
        // Clicks on captions or outside any row change nothing, not even the highlight.
        if (RowAt(at) is not { } row || _rows[row].Caption is not null)
        {
            return;
        }
        // The double-click test uses the row selected and the slot highlighted before this click,
        // so only a second click on the already highlighted slot activates it.
        if (doubleClick && _selectedRow < _rows.Count &&
            _highlighted >= 0 && HitIn(_selectedRow, at) == _highlighted)
        {
            SlotActivated?.Invoke(_highlighted);
        }
        if (row != _selectedRow)
        {
            _selectedRow = row;
            // The sound plays only when the selected row changes, not for a new slot in the same
            // row.
            PlaySound(1);
        }
        // A click on blank space in a row clears the highlight and raises SlotHighlighted with -1.
        _highlighted = HitIn(_selectedRow, at);
        QueueRedraw();
        SlotHighlighted?.Invoke(_highlighted);
    }

    /// <summary>
    /// The centre of a slot in the control's space; null when the slot is
    /// not found or its row is scrolled away
    /// </summary>
    public Vector2? SlotCentre(int id)
    {
        if (Find(id) is not { } at || at.Row - _first < 0 || at.Row - _first >= VisibleRows)
        {
            return null;
        }
        (int top, int height) = _layout[at.Row - _first];
        // Slots are squares as wide as the row is high, so half the height reaches the centre on
        // both axes.
        return new Vector2(_list.Padding + ChainListLayout.SlotX(at.Slot, RowWidth, height) +
            height / 2f, top + height / 2f) * Scale;
    }

    /// <summary>
    /// Moves the highlight with the arrow keys; any arrow key is consumed
    /// </summary>
    public bool Navigate(Key key)
    {
        // The return value says whether the key was an arrow; it is true even when the step fails
        // at an edge of the list.
        if (key is not (Key.Left or Key.Up or Key.Right or Key.Down))
        {
            return false;
        }
        ChainStep step = key switch
        {
            Key.Left => ChainStep.Left,
            Key.Up => ChainStep.Up,
            Key.Right => ChainStep.Right,
            _ => ChainStep.Down,
        };
        int oldId = _highlighted;
        if (ChainNavigation.Step(_rows, oldId, step, out int id, out int row))
        {
            // Only vertical steps change the selected row and scroll; left and right stay within
            // the current row.
            if (step is ChainStep.Up or ChainStep.Down)
            {
                _selectedRow = row;
                ScrollToShow(row);
            }
            PlaySound(1);
            _highlighted = id;
            QueueRedraw();
            SlotHighlighted?.Invoke(_highlighted);
        }
        return true;
    }

    public override void _Draw()
    {
        // captions are drawn as text; slots as a backing, their icon and a
        // state-coloured frame, then the arrows between the slots
        Texture2D? indent = Resources.Texture("lbl_indent");
        Texture2D? arrow = Resources.Texture("lbl_skarr");
        int corner = Resources.Texture(SlotFrame.Corner)?.GetWidth() ?? 8;
        double elapsed = Time.GetTicksMsec() / 1000d;
        // The pulse is computed once per draw, so every framed slot in a frame pulses together.
        float pulse = ScrollBarGeometry.FramePulseAlpha(elapsed);
        int width = RowWidth;
        for (var slot = 0; slot < VisibleRows && _first + slot < _rows.Count; slot++)
        {
            FeatChain chain = _rows[_first + slot];
            (int top, int height) = _layout[slot];
            var at = new Vector2(_list.Padding, top);
            if (chain.Caption is { } caption)
            {
                if (Definition.Text is { } text)
                {
                    DrawText(caption, text with { Alignment = CaptionAlignment },
                        new Rect2(at * Scale, new Vector2(width, height) * Scale),
                        ToColor(text.Color));
                }
                continue;
            }
            for (var column = 0; column < 3; column++)
            {
                int id = chain[column];
                if (id < 0)
                {
                    continue;
                }
                FeatSlotState state = _state(id);
                bool chosen = id == _highlighted;
                var bottomAt = new Rect2((at + new Vector2(
                    ChainListLayout.SlotX(column, width, height), 0)) * Scale,
                    new Vector2(height, height) * Scale);
                if (indent is not null)
                {
                    DrawTextureRect(indent, bottomAt, false,
                        new Color(1, 1, 1, state == FeatSlotState.Unavailable ? 0.25f : 1));
                }
                if (_icon(id) is { } picture)
                {
                    // The icon is inset by the frame's corner width on each side, e.g. a slot 40
                    // high with corner 8 gets a 24 by 24 icon.
                    Rect2 inset = new(bottomAt.Position +
                        new Vector2(corner, corner) * Scale,
                        new Vector2(height - 2 * corner, height - 2 * corner) * Scale);
                    DrawTextureRect(picture, inset, false,
                        new Color(1, 1, 1, state is FeatSlotState.Unavailable or FeatSlotState.Known
                            ? 0.25f : 1));
                }
                (Vector3 color, float alpha)? frameTint = state switch
                {
                    FeatSlotState.Known or FeatSlotState.Granted =>
                        chosen ? (YellowFrame, pulse) : null,
                    FeatSlotState.Chosen => (GreenFrame, chosen ? pulse : 1f),
                    FeatSlotState.Available or FeatSlotState.Listed =>
                        (GreenFrame, chosen ? pulse : .5f),
                    _ => chosen ? (RedFrame, pulse) : null,
                };
                if (frameTint is var (color, alpha))
                {
                    DrawFrame(SlotFrame with { Color = color }, bottomAt, alpha);
                }
            }
            // arrows before the second and third slots, where those are in use
            for (var arrowIndex = 0; arrowIndex < 2 && arrow is not null; arrowIndex++)
            {
                // The arrow before a slot is left out when that slot is empty or unavailable.
                int id = chain[arrowIndex + 1];
                if (id < 0 || _state(id) == FeatSlotState.Unavailable)
                {
                    continue;
                }
                (int ax, int ay) = ChainListLayout.ArrowOffset(arrowIndex, width, height);
                DrawTextureRect(arrow, new Rect2((at + new Vector2(ax, ay)) * Scale,
                    new Vector2(32, 32) * Scale), false);
            }
        }
    }
}
