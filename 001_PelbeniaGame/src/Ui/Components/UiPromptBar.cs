using System;
using System.Collections.Generic;
using Pelbenia.Core.Input;
using Pelbenia.Game.Gui.Prompts;
using Godot;

namespace Pelbenia.Game.Ui.Components;

/// <summary>
/// The command bar: the live context's prompts and no others, in the glyphs of the device in use.
/// Under the mouse, with <see cref="MouseButtons"/> on, it is a row of boxed buttons; otherwise the
/// same prompts as glyph-and-label entries, in a horizontal strip, a vertical bar or a grid.
/// </summary>
[Tool, GlobalClass]
public partial class UiPromptBar : UiControl, IUiProbeParts
{
    /// <summary>The debug inspector's per-entry parts: each prompt's own rectangle, by index.</summary>
    public (Control, Rect2)? ProbePart(string kind, int index)
    {
        if (kind != "hint" || index < 0 || index >= _prompts.Count) return null;
        return (this, EntryRect(index));
    }

    /// <summary>The range of inspector-selectable parts.</summary>
    public string ProbeParts => UiProbeParts.Range("hint", _prompts.Count);
    /// <summary>True for the side bar, false for a horizontal strip.</summary>
    [Export]
    public bool Vertical { get => _vertical; set => Change(ref _vertical, value, resize: true); }

    private readonly List<Pelbenia.Core.Input.Prompt> _prompts = new();
    private bool _vertical = true;
    private global::Pelbenia.Game.Gui.Prompts.PromptGlyphs? _glyphs;
    private Action? _glyphsChanged;
    private const int GlyphSize = 40;

    /// <summary>
    /// Worked example: 4 prompts with a 40 line and spacing 8 need 4 * 40 + 3 * 8 = 184, so they
    /// stack only when FitHeight is at least 184 or is zero.
    /// </summary>
    private float _fitHeight;

    /// <summary>
    /// The vertical bar's height limit: the bar stacks down its edge when its prompts fit this, and
    /// lays them along one line when they would not. Zero fits any count.
    /// </summary>
    [Export(PropertyHint.Range, "0,400,1")]
    public float FitHeight { get => _fitHeight; set => Change(ref _fitHeight, value, resize: true); }

    /// <summary>
    /// True when the vertical bar stacks its prompts down its edge: <see cref="FitHeight"/> is zero, or
    /// the prompts fit it.
    /// </summary>
    public bool Stacked => _vertical && (_fitHeight <= 0f
        || _prompts.Count * LineHeight + (_prompts.Count - 1) * _spacing <= _fitHeight);
    private int _size = 26;
    private float _spacing = 8f;
    private int _columns;

    /// <summary>The prompt text's size.</summary>
    [Export(PropertyHint.Range, "6,96,1")]
    public int FontSize { get => _size; set => Change(ref _size, value, resize: true); }

    /// <summary>The gap between stacked lines and grid rows; entries on one line sit four times this apart.</summary>
    [Export(PropertyHint.Range, "0,60,1")]
    public float Spacing { get => _spacing; set => Change(ref _spacing, value, resize: true); }

    /// <summary>
    /// The grid's column count: prompts wrap across this many columns. Zero is the one line.
    /// Ignored by the boxed buttons.
    /// </summary>
    [Export(PropertyHint.Range, "0,4,1")]
    public int Columns { get => _columns; set => Change(ref _columns, Math.Max(0, value), resize: true); }

    /// <summary>True while the prompts lay out as a grid.</summary>
    private bool Grid => _columns > 0 && !Boxed;

    private int _trailing;

    /// <summary>
    /// How many of the prompts trail at the end of the line, right-aligned apart from the rest;
    /// ignored by the grid and the stacked bar.
    /// </summary>
    public int TrailingCount { get => _trailing; set => Change(ref _trailing, Math.Max(0, value), resize: false); }

    /// <summary>The first trailing index; the others lead, in order. Past the last prompt in a grid or
    /// a stacked bar.</summary>
    private int FirstTrailing =>
        Grid || Stacked ? _prompts.Count : Math.Max(0, _prompts.Count - _trailing);

    /// <summary>The trailing block's left edge: shifted to its full width off the right edge.</summary>
    private float TrailingStart()
    {
        // Worked example: trailing widths 100 and 80 with spacing 8 (RowGap 32) give 212, so the
        // block starts at Size.X - 212.
        var width = 0f;
        for (var i = FirstTrailing; i < _prompts.Count; i++)
            width += EntryWidth(_prompts[i]) + (i > FirstTrailing ? RowGap : 0f);
        return Size.X - width;
    }

    private bool _centre;

    /// <summary>
    /// True to centre the prompts vertically within the bar's height; false keeps them at the top.
    /// </summary>
    [Export]
    public bool CentreVertically { get => _centre; set => Change(ref _centre, value, resize: false); }
    private bool _mouseButtons;

    /// <summary>
    /// True draws each prompt as a bordered button you press, while the bar is horizontal and no
    /// pad is in use.
    /// </summary>
    [Export]
    public bool MouseButtons { get => _mouseButtons; set => Change(ref _mouseButtons, value, resize: true); }

    /// <summary>The boxed entry's height.</summary>
    private const float ButtonHeight = 60f;

    /// <summary>The boxed entry's padding, either side of its label's width.</summary>
    private const float ButtonPadding = 30f;

    /// <summary>The gap between boxed entries.</summary>
    private const float ButtonGap = 20f;

    /// <summary>True while entries get boxes: mouse buttons on, a horizontal bar, and no pad in use.</summary>
    private bool Boxed => _mouseButtons && !_vertical && (_glyphs == null || _glyphs.Mode != InputModeKind.Pad);

    private bool _clickable;
    private int _hovered = -1;

    /// <summary>
    /// The space between entries on one line.
    /// </summary>
    private float RowGap => Boxed ? ButtonGap : _spacing * 4;

    /// <summary>The first line's top edge: centred in the bar when <see cref="CentreVertically"/>, else zero.</summary>
    private float Top => _centre
        ? MathF.Max(0f, MathF.Floor((Size.Y - _GetMinimumSize().Y) / 2f))
        : 0f;

    /// <summary>
    /// The device glyph provider (null until set): the bar asks it which glyph a prompt wears now,
    /// and lays out and redraws again when it changes.
    /// </summary>
    public PromptGlyphs? Glyphs
    {
        get => _glyphs;
        set
        {
            // The handler has to come off the old provider before the field is replaced, or the
            // old provider keeps redrawing this bar after it is swapped out.
            if (_glyphs != null && _glyphsChanged != null) _glyphs.Changed -= _glyphsChanged;
            _glyphs = value;
            // The handler is built once and then reused, so a later -= removes the same delegate
            // instance that += added.
            _glyphsChanged ??= () => { UpdateMinimumSize(); QueueRedraw(); };
            if (_glyphs != null) _glyphs.Changed += _glyphsChanged!;
            UpdateMinimumSize();
            QueueRedraw();
        }
    }

    /// <summary>
    /// Replaces the prompts shown, clearing the hover.
    /// </summary>
    public void SetPrompts(IEnumerable<Pelbenia.Core.Input.Prompt> prompts)
    {
        _prompts.Clear();
        _prompts.AddRange(prompts);
        // The old hover index points into the replaced list, so it is dropped.
        _hovered = -1;
        UpdateMinimumSize();
        QueueRedraw();
    }

    /// <summary>Fired with the index of the prompt pressed (0..n, in list order).</summary>
    public event Action<int>? PromptPressed;

    /// <summary>
    /// Fired with the hovered entry's index, once each time the hover moves onto a new entry —
    /// never on leaving, or on moving within one.
    /// </summary>
    public event Action<int>? PromptHovered;

    /// <summary>Hit-testing + hover highlight for the interactive prompt.</summary>
    public bool Clickable
    {
        get => _clickable;
        set
        {
            _clickable = value;
            // Ignore lets mouse events pass to controls underneath, and Stop keeps them here.
            MouseFilter = value ? MouseFilterEnum.Stop : MouseFilterEnum.Ignore;
            // Hover is cleared when clicking is turned off, or the highlight would stay stuck with
            // no further motion events.
            if (!value && _hovered >= 0)
            {
                _hovered = -1;
                QueueRedraw();
            }
        }
    }

    /// <summary>The prompt at an index; null out of range.</summary>
    public Pelbenia.Core.Input.Prompt? PromptAt(int index) =>
        index >= 0 && index < _prompts.Count ? _prompts[index] : null;

    /// <summary>
    /// Optional per-entry activeness predicate: when set and false for an index, <see cref="EntryAt"/>
    /// treats that entry as non-interactive (not hovered, not fired) even if <see cref="EntryRect"/>
    /// still contains it. Null leaves every entry active.
    /// </summary>
    public Func<int, bool>? EntryActive { get; set; }

    /// <summary>The active entry under a local point, or -1.</summary>
    private int EntryAt(Vector2 local)
    {
        for (var i = 0; i < _prompts.Count; i++)
            if (EntryRect(i).HasPoint(local) && (EntryActive?.Invoke(i) ?? true)) return i;
        return -1;
    }

    /// <summary>
    /// An entry's rectangle in the bar's own local space: its own width and the line's height.
    /// Default for an index out of range.
    /// </summary>
    public Rect2 EntryRect(int index)
    {
        if (index < 0 || index >= _prompts.Count) return default;
        var lineHeight = LineHeight;
        if (Grid)
        {
            // Row-major wrap: index 5 with 2 columns lands in column 1, row 2, so its top is Top +
            // 2 * (lineHeight + spacing).
            var column = index % _columns;
            var top = Top + index / _columns * (lineHeight + _spacing);
            var left = 0f;
            // A column starts after the widest entry of each earlier column plus a gap, so the
            // columns line up from row to row.
            for (var i = 0; i < column; i++) left += ColumnWidth(i) + RowGap;
            return new Rect2(left, top, EntryWidth(_prompts[index]), lineHeight);
        }

        var x = 0f;
        var y = Top;
        for (var i = 0; i < _prompts.Count; i++)
        {
            // In a grid or a stacked bar FirstTrailing equals the count, so this jump never
            // happens there.
            if (i == FirstTrailing) x = TrailingStart();
            var width = EntryWidth(_prompts[i]);
            if (i == index) return new Rect2(x, y, width, lineHeight);
            if (Stacked) y += lineHeight + _spacing; else x += width + RowGap;
        }
        return default;
    }

    /// <summary>The widest entry in one grid column.</summary>
    private float ColumnWidth(int column)
    {
        var widest = 0f;
        // Column c holds indices c, c + columns, c + 2 * columns and so on.
        for (var i = column; i < _prompts.Count; i += _columns) widest = MathF.Max(widest, EntryWidth(_prompts[i]));
        return widest;
    }

    public override void _GuiInput(InputEvent e)
    {
        if (!_clickable) return;
        if (e is InputEventMouseMotion motion)
        {
            var i = EntryAt(motion.Position);
            // Events fire only when the hover changes; moving onto a gap sets -1 without firing.
            if (i != _hovered)
            {
                _hovered = i;
                QueueRedraw();
                if (i >= 0) PromptHovered?.Invoke(i);
            }
        }
        else if (e is InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == MouseButton.Left)
        {
            var i = EntryAt(mb.Position);
            if (i >= 0)
            {
                // The press is consumed only on a hit, so clicks in gaps reach other handlers.
                AcceptEvent();
                PromptPressed?.Invoke(i);
            }
        }
    }

    public override void _Notification(int what)
    {
        base._Notification(what);
        // No motion event follows the mouse leaving, so the hover is reset here.
        if (what == NotificationMouseExit && _hovered >= 0)
        {
            _hovered = -1;
            QueueRedraw();
        }
    }

    public override void _Ready()
    {
        // Only in the editor and only when empty, so prompts that are already set are never
        // replaced.
        if (Engine.IsEditorHint() && _prompts.Count == 0) // a sample so the bar is visible in the editor
            SetPrompts(new[]
            {
                new Pelbenia.Core.Input.Prompt("Select", PadButton.South),
                new Pelbenia.Core.Input.Prompt("Back", PadButton.East),
            });
    }

    /// <summary>
    /// Setting null runs the setter, which detaches the handler, so the provider no longer calls
    /// into a bar that has left the tree.
    /// </summary>
    public override void _ExitTree() => Glyphs = null; // drop the provider's Changed subscription

    /// <summary>The row's height: the boxed design's edge or the glyph's, or the font's line if taller.</summary>
    private float LineHeight => MathF.Max(Boxed ? ButtonHeight : GlyphSize, UiFonts.Title.GetHeight(_size));

    /// <summary>An entry's width: its label's plus padding, in the button design — else the glyph-and-label row's.</summary>
    private float EntryWidth(Pelbenia.Core.Input.Prompt p)
    {
        var label = UiFonts.Width(UiFonts.Title, p.Label, _size, true);
        // Worked example: a 113.4 label in the boxed design is 114 + 60 = 174 wide.
        return Boxed
            ? MathF.Ceiling(label) + 2 * ButtonPadding
            : GlyphWidth(p) + PromptGap + label;
    }

    /// <summary>The gap between an entry's glyph and its label.</summary>
    private const float PromptGap = 8f;

    /// <summary>
    /// The width of the glyph drawn to the left of the label: the image's fixed size, the bracketed
    /// text cue when the glyph has no image, or nothing without a glyph provider.
    /// </summary>
    private float GlyphWidth(Pelbenia.Core.Input.Prompt p)
    {
        if (_glyphs == null) return 0f;
        var g = _glyphs.Resolve(p);
        if (g.File != null) return GlyphSize;
        // The text cue is measured with its brackets, which is the same string _Draw prints.
        return g.Text == null ? 0f : UiFonts.Title.GetStringSize($"[{g.Text}]", fontSize: _size).X;
    }

    public override Vector2 _GetMinimumSize()
    {
        // With no prompts the bar takes no space, and _Draw draws nothing.
        if (_prompts.Count == 0) return Vector2.Zero;
        if (Grid)
        {
            // columns x rows, the prompts wrapped: each column as wide as its own longest prompt
            var columns = Math.Min(_columns, _prompts.Count);
            // Ceiling division: 5 prompts in 2 columns make 3 rows.
            var rows = (_prompts.Count + _columns - 1) / _columns;
            var width = (columns - 1) * RowGap;
            for (var i = 0; i < columns; i++) width += ColumnWidth(i);
            return new Vector2(Mathf.Ceil(width), rows * LineHeight + (rows - 1) * _spacing);
        }
        if (Stacked)
        {
            var width = 0f;
            foreach (var p in _prompts) width = MathF.Max(width, EntryWidth(p));
            // Worked example: 3 prompts with a 40 line and spacing 8 are 3 * 40 + 2 * 8 = 136
            // tall.
            return new Vector2(Mathf.Ceil(width), _prompts.Count * LineHeight + (_prompts.Count - 1) * _spacing);
        }
        var total = 0f;
        foreach (var p in _prompts) total += EntryWidth(p);
        return new Vector2(Mathf.Ceil(total + (_prompts.Count - 1) * RowGap), LineHeight);
    }

    public override void _Draw()
    {
        if (_prompts.Count == 0) return;
        var draw = UiDraw.Begin(this);
        var f = UiFonts.Title;
        var px = draw.FontPx(_size);
        var pad = draw.FontPx(GlyphSize);

        var x = 0f;
        var y = Top;
        var lineHeight = LineHeight;
        var firstTrailing = FirstTrailing;
        for (var i = 0; i < _prompts.Count; i++)
        {
            if (i == firstTrailing) x = TrailingStart();
            var p = _prompts[i];
            // Disabled takes precedence over hover for the tint.
            var tint = UiStyle.Color(p.Disabled ? UiColorRole.DisabledText
                : i == _hovered ? UiColorRole.Accent : UiColorRole.BodyText);
            if (Boxed)
            {
                // A disabled entry never shows the hover state, even under the mouse.
                var state = UiStyle.State(i == _hovered && !p.Disabled, disabled: p.Disabled);
                var box = draw.Rect(new Rect2(x, y, EntryWidth(p), lineHeight));
                draw.Box(box, UiStyle.Color(UiColorRole.Panel),
                    UiStyle.BorderColor(state, UiColorRole.Accent, UiColorRole.FadedBorder),
                    draw.Stroke(UiStyle.StateStroke(state, 2f)), draw.Px(22f));
                draw.Text(box, p.Label, f, px,
                    UiStyle.TextColor(state, UiColorRole.TitleText), HorizontalAlignment.Center, true);
                // Boxed entries need a horizontal bar, so they never stack or grid, and they only
                // advance x.
                x += EntryWidth(p) + RowGap;
            }
            else
            {
                if (Grid)
                {
                    // The running x and y never wrap to a new row, so a grid entry takes its
                    // position from EntryRect instead.
                    x = EntryRect(i).Position.X;
                    y = EntryRect(i).Position.Y;
                }
                var textX = x;
                if (_glyphs != null)
                {
                    var g = _glyphs.Resolve(p);
                    // Worked example: with a 48 line the 40 glyph sits 4 below the line's top.
                    var glyphY = y + (lineHeight - GlyphSize) / 2;
                    // When the image has a file but no texture comes back, this falls through to
                    // the text cue, if one exists.
                    if (g.File != null && _glyphs.Texture(p, pad) is { } texture)
                    {
                        draw.PixelTexture(draw.Rect(new Rect2(x, glyphY, GlyphSize, GlyphSize)), texture,
                            new Color(1f, 1f, 1f, p.Disabled ? 0.45f : 1f));
                        textX += GlyphSize;
                    }
                    else if (g.Text is { } token)
                    {
                        var cue = $"[{token}]";
                        var used = draw.Text(draw.Rect(new Rect2(x, y, 1000f, lineHeight)),
                            cue, f, px, tint, HorizontalAlignment.Left, false) / draw.Scale;
                        textX += used;
                    }
                }
                // The glyph-to-label gap is added only when something was drawn before the label.
                if (textX > x) textX += PromptGap;
                draw.Text(draw.Rect(new Rect2(textX, y, 1000f, lineHeight)), p.Label, f, px, tint,
                    HorizontalAlignment.Left, true);
                if (Stacked) y += lineHeight + _spacing; else x += EntryWidth(p) + RowGap;
            }
        }
    }
}
