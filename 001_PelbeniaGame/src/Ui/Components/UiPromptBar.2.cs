using System;
using System.Collections.Generic;
using Godot;
using Pelbenia.Core.Input;
using Pelbenia.Game.Gui.Prompts;

namespace Pelbenia.Game.Ui.Components;

/// <summary>The prompt strip on a menu screen: one control, laid out in one direction.
/// <see cref="Vertical">Vertical</see> stacks the entries; clear it and they run along. A prompt
/// with glyphs on draws the action's button art from the bound <see cref="Glyphs">Glyphs</see>
/// resolver and its text after it; one without draws the text alone.</summary>
[GlobalClass, Tool]
public partial class UiPromptBar : UiControl, IUiProbeParts
{
    private const float ButtonHeight = 60f;
    private const float ButtonPadding = 30f;
    private const float ButtonGap = 20f;

    private readonly List<Prompt> _prompts = new();
    private PromptGlyphs _glyphs;
    private Action _glyphsChanged;

    public (Control, Rect2)? ProbePart(string kind, int index) =>
        kind == "hint" && index >= 0 && index < _prompts.Count ? ((Control)this, EntryRect(index)) : null;

    public string ProbeParts => UiProbeParts.Range("hint", _prompts.Count);

    private bool _vertical = true;
    [Export] public bool Vertical
    {
        get => _vertical;
        set => Change(ref _vertical, value);
    }

    private float _fitHeight;
    // A cap on the stacked list's height: a stacked strip taller than this runs along instead;
    // 0 leaves it uncapped.
    [Export(PropertyHint.Range, "0,400,1")] public float FitHeight { get => _fitHeight; set => Change(ref _fitHeight, value); }
    /// <summary>
    /// A stacked strip falls back to one row when its full height, count × LineHeight plus (count −
    /// 1) × Spacing, would pass FitHeight. For example, 3 prompts at 40 px with 8 px spacing need
    /// 136 px, so a FitHeight of 120 lays them along.
    /// </summary>
    public bool Stacked => _vertical && (_fitHeight <= 0 || _prompts.Count * LineHeight + (_prompts.Count - 1) * _spacing <= _fitHeight);

    private int _size = 26;
    /// <summary>Label font size in px.</summary>
    [Export(PropertyHint.Range, "6,96,1")] public int FontSize { get => _size; set => Change(ref _size, value); }

    private float _spacing = 8f;
    /// <summary>The separation between stacked rows in px; entries that run along are four
    /// times this apart.</summary>
    [Export(PropertyHint.Range, "0,60,1")] public float Spacing { get => _spacing; set => Change(ref _spacing, value); }

    private int _columns;
    // The grid's column count: prompts fill columns left to right then wrap; 0 leaves the strip
    // stacked or running along.
    [Export(PropertyHint.Range, "0,4,1")] public int Columns { get => _columns; set => Change(ref _columns, Math.Max(0, value)); }
    /// <summary>
    /// Boxed wins over the grid, so Columns has no effect while entries draw as buttons.
    /// </summary>
    private bool Grid => _columns > 0 && !Boxed;

    private bool _centre;
    // Centres the strip vertically within the control's rect.
    [Export] public bool CentreVertically { get => _centre; set => Change(ref _centre, value, redraw: false); }

    private bool _mouseButtons;
    // Draws each entry of a strip that runs along as a bordered button with its label centred,
    // unless the bound glyphs are in the Dualsense5 mode.
    [Export] public bool MouseButtons { get => _mouseButtons; set => Change(ref _mouseButtons, value); }
    /// <summary>
    /// Only a strip that runs along is boxed. With no glyphs bound the Mode test yields null, which
    /// is not Dualsense5, so the bar still boxes.
    /// </summary>
    private bool Boxed => _mouseButtons && !_vertical && _glyphs?.Mode != InputModeKind.Dualsense5;
    /// <summary>
    /// Unboxed entries sit four times Spacing apart: the default 8 gives 32 px.
    /// </summary>
    private float RowGap => Boxed ? 20 : _spacing * 4f;
    /// <summary>
    /// Half the spare height is floored and clamped at 0, so a control shorter than its minimum
    /// starts at the top. For example, a height of 100 with a minimum of 60 starts at 20.
    /// </summary>
    private float Top => _centre ? MathF.Max(0f, MathF.Floor((Size.Y - _GetMinimumSize().Y) / 2f)) : 0;

    /// <summary>Which device's art the entries draw with. Unbound - null - the bar draws the
    /// labels alone.</summary>
    public PromptGlyphs Glyphs
    {
        get => _glyphs;
        set
        {
            // Unhook from the old resolver first, so it stops redrawing this bar after the swap.
            if (_glyphs != null && _glyphsChanged != null) _glyphs.Changed -= _glyphsChanged;
            _glyphs = value;
            // The handler is made once and reused, so the -= above removes the same delegate the
            // += added.
            _glyphsChanged ??= () => { UpdateMinimumSize(); QueueRedraw(); };
            if (_glyphs != null) _glyphs.Changed += _glyphsChanged;
            UpdateMinimumSize(); QueueRedraw();
        }
    }

    // The prompts the screen assigns.
    public void SetPrompts(IEnumerable<Prompt> prompts)
    {
        _prompts.Clear();
        _prompts.AddRange(prompts);
        // Old hover indices may point past the new list.
        _hovered = -1;
        UpdateMinimumSize(); QueueRedraw();
    }

    /// <summary>Raised with an entry's index when the left mouse button presses it, and
    /// <see cref="PromptHovered"/> when the pointer enters an entry. Opt-in per binding -
    /// <see cref="Clickable"/>.</summary>
    public event Action<int> PromptPressed;
    public event Action<int> PromptHovered;

    // Opt in per binding: a clickable bar takes the pointer, otherwise it lets it through.
    private bool _clickable;
    public bool Clickable
    {
        get => _clickable;
        set
        {
            _clickable = value;
            // Ignore lets the pointer reach controls beneath the bar.
            MouseFilter = value ? MouseFilterEnum.Stop : MouseFilterEnum.Ignore;
            if (!value && _hovered >= 0) { _hovered = -1; QueueRedraw(); }
        }
    }
    private int _hovered = -1;
    public Prompt PromptAt(int index) => index >= 0 && index < _prompts.Count ? _prompts[index] : null;
    /// <summary>Which entries react: the entry under the pointer reacts only when its binding
    /// holds; unbound, every hint.</summary>
    public Func<int, bool> EntryActive { get; set; }

    private int EntryAt(Vector2 local)
    {
        for (var i = 0; i < _prompts.Count; i++)
            if (EntryRect(i).HasPoint(local) && (EntryActive?.Invoke(i) ?? true)) return i;
        return -1;
    }

    // One entry's rect (local coordinates): the action glyph, its 8px separation and the label.
    public Rect2 EntryRect(int index)
    {
        // Outside the list, the rect is empty.
        if (index < 0 || index >= _prompts.Count) return default;
        var h = LineHeight;
        if (Grid)
        {
            // Index 5 in 2 columns is column 1, row 2.
            var column = index % _columns; var row = index / _columns;
            var x = 0f; for (var c = 0; c < column; c++) x += ColumnWidth(c) + RowGap;
            return new Rect2(x, Top + row * (h + _spacing), EntryWidth(_prompts[index]), h);
        }
        var y = Top; var left = 0f;
        for (var i = 0; i < _prompts.Count; i++)
        {
            var w = EntryWidth(_prompts[i]);
            if (i == index) return new Rect2(left, y, w, h);
            if (Stacked) y += h + _spacing; else left += w + RowGap;
        }
        return default;
    }
    // A grid column's width: its widest entry.
    private float ColumnWidth(int column)
    {
        var width = 0f;
        // Entries in one column sit `_columns` apart in the list.
        for (var i = column; i < _prompts.Count; i += _columns) width = MathF.Max(width, EntryWidth(_prompts[i]));
        return width;
    }

    public override void _GuiInput(InputEvent e)
    {
        if (!_clickable) return;
        if (e is InputEventMouseMotion motion)
        {
            var hovered = EntryAt(motion.Position);
            // PromptHovered fires only on entering a new entry, never on leaving to none.
            if (hovered != _hovered) { _hovered = hovered; QueueRedraw(); if (hovered >= 0) PromptHovered?.Invoke(hovered); }
        }
        else if (e is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left } button)
        {
            var pressed = EntryAt(button.Position);
            // The event is consumed only on a hit, so clicks between entries carry on to other
            // handlers.
            if (pressed >= 0) { AcceptEvent(); PromptPressed?.Invoke(pressed); }
        }
    }

    public override void _Notification(int what)
    {
        base._Notification(what);
        // Motion events stop once the pointer leaves, so the hover must be cleared here.
        if (what == NotificationMouseExit && _hovered >= 0) { _hovered = -1; QueueRedraw(); }
    }

    public override void _Ready()
    {
        // Gives the editor preview sample entries; at run time the screen supplies them.
        if (Engine.IsEditorHint() && _prompts.Count == 0)
            SetPrompts(new[] { new Prompt("Select", PadButton.A), new Prompt("Back", PadButton.B) });
    }

    /// <summary>
    /// Dropping the binding unhooks the Changed handler from the resolver.
    /// </summary>
    public override void _ExitTree() => Glyphs = null;

    /// <summary>
    /// Rows are never shorter than 60 px as buttons or 40 px otherwise, whatever the font.
    /// </summary>
    private float LineHeight => MathF.Max(Boxed ? 60f : 40, UiFonts.Title.GetHeight(_size));

    private float EntryWidth(Prompt p)
    {
        var label = UiFonts.Width(UiFonts.Title, p.Label, _size, true);
        if (!Boxed) return GlyphWidth(p) + 8f + label;
        // A button: the text plus the button height as padding.
        return MathF.Ceiling(label) + 60f;
    }

    private float GlyphWidth(Prompt p)
    {
        if (_glyphs == null) return 0;
        var glyph = _glyphs.Resolve(p);
        // Button art always takes a fixed 40 px square.
        if (glyph.File != null) return 40;
        var name = glyph.Text;
        return name == null ? 0 : UiFonts.Title.GetStringSize("[" + name + "]", HorizontalAlignment.Left, -1, _size,
            TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound).X;
    }

    public override Vector2 _GetMinimumSize()
    {
        if (_prompts.Count == 0) return Vector2.Zero;
        if (Grid)
        {
            // Fewer prompts than columns only widens by the columns in use. Rows round up: 5
            // prompts in 2 columns make 3 rows.
            var columns = Math.Min(_columns, _prompts.Count);
            var rows = (_prompts.Count + _columns - 1) / _columns;
            var width = (columns - 1) * RowGap;
            for (var c = 0; c < columns; c++) width += ColumnWidth(c);
            return new Vector2(MathF.Ceiling(width), rows * LineHeight + (rows - 1) * _spacing);
        }
        if (Stacked)
        {
            var longest = 0f;
            foreach (var p in _prompts) longest = MathF.Max(longest, EntryWidth(p));
            return new Vector2(MathF.Ceiling(longest), _prompts.Count * LineHeight + (_prompts.Count - 1) * _spacing);
        }
        var total = 0f; foreach (var p in _prompts) total += EntryWidth(p);
        return new Vector2(MathF.Ceiling(total + (_prompts.Count - 1) * RowGap), LineHeight);
    }

    public override void _Draw()
    {
        if (_prompts.Count == 0) return;
        var draw = UiDraw.Begin(this);
        var font = UiFonts.Title;
        var size = draw.FontPx(_size);
        var iconSize = draw.FontPx(40);
        var left = 0f;
        var y = Top;
        var h = LineHeight;
        for (var i = 0; i < _prompts.Count; i++)
        {
            var p = _prompts[i];
            var color = UiStyle.Color(p.Disabled ? UiColorRole.TextHint : i == _hovered ? UiColorRole.FocusInk : UiColorRole.ChromeInk);
            if (Boxed)
            {
                // A bordered button per entry, its label centred; the border follows the state.
                var state = UiStyle.State(i == _hovered && !p.Disabled, false, p.Disabled, false);
                // Boxed entries advance by EntryWidth plus RowGap, matching EntryRect, so hits
                // line up with what is drawn.
                var rect = draw.Rect(new Rect2(left, y, EntryWidth(p), h));
                draw.Box(rect, UiStyle.Color(UiColorRole.Panel), UiStyle.BorderColor(state, UiColorRole.Accent, UiColorRole.FadedBorder),
                    draw.Stroke(UiStyle.StateStroke(state, 2f)), draw.Px(22f));
                draw.Text(rect, p.Label, font, size, UiStyle.TextColor(state, UiColorRole.TitleText), HorizontalAlignment.Center);
                left += EntryWidth(p) + RowGap;
                continue;
            }
            // Grid cells take their position from EntryRect, since the running left and y do not
            // wrap.
            if (Grid) { var cell = EntryRect(i); left = cell.Position.X; y = cell.Position.Y; }
            var x = left;
            var glyph = _glyphs?.Resolve(p) ?? default;
            // When the art file gives no texture, the bracketed name is not drawn either, and only
            // the label shows.
            if (glyph.File != null && _glyphs.Texture(p, iconSize) is { } texture)
            {
                draw.PixelTexture(draw.Rect(new Rect2(left, y + (h - 40) / 2f, 40, 40)), texture,
                    new Color(1f, 1f, 1f, p.Disabled ? 0.45f : 1f));
                x += 40;
            }
            else if (glyph.Text is { } named)
            {
                // No art: the action's name in brackets.
                x += draw.Text(draw.Rect(new Rect2(left, y, 1000, h)), "[" + named + "]", font, size,
                    color, HorizontalAlignment.Left, false) / draw.Scale;
            }
            if (x > left) x += 8; // the gap between glyph and label
            draw.Text(draw.Rect(new Rect2(x, y, 1000, h)), p.Label, font, size, color, HorizontalAlignment.Left);
            if (Stacked) y += h + _spacing; else left += EntryWidth(p) + RowGap;
        }
    }
}
