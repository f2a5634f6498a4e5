using System;
using System.Collections.Generic;
using System.Linq;
using Pelbenia.Core.Input;
using Pelbenia.Game.Gui.Prompts;
using Godot;

namespace Pelbenia.Game.Ui.Components;

/// <summary>
/// A sharp segmented view toggle with a full-width L-B/R-B row. Accessibility probe parts are the
/// visible view segments only; prompt glyphs and labels are representations.
/// </summary>
[Tool, GlobalClass]
public partial class UiViewSwitch : UiControl, IUiProbeParts
{
    /// <inheritdoc />
    public (Control, Rect2)? ProbePart(string kind, int index)
    {
        var rect = kind == "seg" ? SegmentRect(index) : default;
        // A zero-size rect marks hidden, out-of-range or unknown parts, and those publish no probe
        // region.
        return rect.Size == Vector2.Zero ? null : (this, rect);
    }

    /// <inheritdoc />
    public string ProbeParts => UiProbeParts.Range("seg", _widths.Count);

    string[] _labels = [];
    readonly List<float> _widths = new();
    readonly HashSet<int> _hidden = new();
    readonly HashSet<int> _disabled = new();

    /// <summary>Fired with the clicked segment index (enabled segments only).</summary>
    public event Action<int>? ViewPressed;

    /// <summary>
    /// Null becomes an empty array, and widths are remeasured before the new minimum size is
    /// requested.
    /// </summary>
    [Export] public string[] Labels { get => _labels; set { _labels = value ?? []; Measure(); UpdateMinimumSize(); QueueRedraw(); } }

    /// <summary>Sets all segment labels at once, so callers cannot momentarily bind the previous
    /// segment count to the newly selected content index.</summary>
    public void SetSegments(IEnumerable<string> labels) => Labels = labels.ToArray();

    /// <summary>Number of view segments.</summary>
    public int Count => _labels.Length;
    int _current;
    int _focusedSegment = -1;
    [Export] public int Current { get => _current; set => this.Change(ref _current, value, resize: false); }
    [Export] public int FocusedSegment { get => _focusedSegment; set => this.Change(ref _focusedSegment, value, resize: false); }

    string _caption = "";
    int _fontSize = 22;
    float _height = 50f;
    float _segmentPadding = 22f;
    float _inset = 5f;

    /// <summary>Optional leading caption inside the box.</summary>
    [Export] public string Caption { get => _caption; set { this.Change(ref _caption, value ?? "", resize: true); Measure(); } }

    [Export(PropertyHint.Range, "10,48,1")] public int FontSize { get => _fontSize; set { this.Change(ref _fontSize, value, resize: true); Measure(); } }
    [Export(PropertyHint.Range, "24,80,1")] public float BoxHeight { get => _height; set => this.Change(ref _height, value, resize: true); }
    [Export] public HorizontalAlignment Align { get => _align; set => this.Change(ref _align, value, resize: false); }

    /// <summary>Optional modern symbolic thumbnails. Index 0 is the first segment; missing/null entries
    /// fall back to the historic text-only segment.</summary>
    Texture2D?[] _icons = [];

    /// <summary>Replaces the segment icons and re-measures.</summary>
    public void SetIcons(IReadOnlyList<Texture2D?> icons)
    {
        _icons = icons.ToArray();
        Measure();
        UpdateMinimumSize();
        QueueRedraw();
    }

    [Export(PropertyHint.Range, "12,60,1")]
    public float IconSize { get => _iconSize; set { this.Change(ref _iconSize, value, resize: true); Measure(); } }
    float _iconSize = 34f;

    /// <summary>The segment's icon for widths and drawing, or null for text segments.</summary>
    Texture2D? IconOf(int index) => index < 0 || index >= _icons.Length ? null : _icons[index];

    float IconWidth(Texture2D icon)
    {
        // A texture with no height cannot give an aspect ratio, so it falls back to a square of
        // the icon size.
        if (icon.GetHeight() <= 0) return _iconSize;
        // Keeps the aspect ratio at the icon height. Example: 64x32 at size 34 gives 68.
        return Mathf.Ceil(_iconSize * icon.GetWidth() / icon.GetHeight());
    }

    /// <summary>Hides or shows a segment; the remaining segments keep their indices.</summary>
    public void SetHidden(int index, bool hidden)
    {
        // HashSet Add and Remove return false when nothing changes, so a repeated call does no
        // layout or redraw work.
        if (hidden ? _hidden.Add(index) : _hidden.Remove(index))
        {
            UpdateMinimumSize();
            QueueRedraw();
        }
    }

    /// <summary>Marks a segment unavailable without changing its value; the others remain clickable.</summary>
    public void SetDisabled(int index, bool disabled)
    {
        if (disabled ? _disabled.Add(index) : _disabled.Remove(index)) QueueRedraw();
    }

    /// <summary>True when the segment currently publishes no click target.</summary>
    public bool IsDisabled(int index) => _disabled.Contains(index);

    /// <summary>This view's current command segment: the exact probe region and its global centre.</summary>
    public Rect2 Segment(int index) => SegmentRect(index);
    public Vector2? SegmentCentre(int index)
    {
        var r = SegmentRect(index);
        // Returns null when the control is not visible in the tree, so callers never target a
        // segment that cannot be seen.
        return r.Size == Vector2.Zero || !IsVisibleInTree() ? null : GetGlobalTransformWithCanvas() * r.GetCenter();
    }

    // -------- fixed full-width segmented row --------

    /// <summary>The prompt this control displays at the left token slot (the one that switches to the next view — by convention above/left,
    /// since this sits at row start). Setting it re-measures.</summary>
    public Prompt? Prompt { get => _previous; set => SetPrompts(value, null); }

    bool _promptAtRight;

    public bool PromptAtRight
    {
        get => _promptAtRight;
        set { this.Change(ref _promptAtRight, value, resize: false); GlyphRoomChanged?.Invoke(); }
    }

    /// <summary>The room the prompt glyph tokens take outside the box, on either side; none without a glyph source.</summary>
    public (float Left, float Right) GlyphRoom => !ShowGlyphs ? (0f, 0f)
        : _promptAtRight && _next is null ? (0f, LeftSlot) : (LeftSlot, RightSlot);

    /// <summary>Raised when <see cref="GlyphRoom"/> may have changed: the prompts, their side or the glyph source.</summary>
    public event Action? GlyphRoomChanged;

    Prompt? _previous, _next;

    /// <summary>Set or clear the prompt glyphs to the left and right of the box.</summary>
    public void SetPrompts(Prompt? previous, Prompt? next)
    {
        _previous = previous; _next = next;
        UpdateMinimumSize(); QueueRedraw();
        GlyphRoomChanged?.Invoke();
    }

    /// <summary>Binds the shared glyph source, re-measuring/redrawing when prompts or measured sizes arrive.</summary>
    public PromptGlyphs? Glyphs
    {
        get => _glyphs;
        set
        {
            // Unsubscribes from the old source before replacing it, so a replaced source no longer
            // triggers redraws on this control.
            if (_glyphs is not null && _glyphsChanged is not null) _glyphs.Changed -= _glyphsChanged;
            _glyphs = value;
            // The handler is created once and reused, so the same delegate can be unsubscribed
            // when the source changes or the control leaves the tree.
            _glyphsChanged ??= () => { UpdateMinimumSize(); QueueRedraw(); };
            if (_glyphs is not null) _glyphs.Changed += _glyphsChanged;
            UpdateMinimumSize(); QueueRedraw();
            GlyphRoomChanged?.Invoke();
        }
    }
    PromptGlyphs? _glyphs;
    Action? _glyphsChanged;

    /// <inheritdoc />
    public override void _Ready()
    {
        // Placeholder labels are used only in the editor, so an empty switch can still be seen
        // while designing.
        if (Engine.IsEditorHint() && _labels.Length == 0) Labels = ["View one", "View two"];
        // Stop keeps mouse events on this control so hover and clicks are handled here.
        MouseFilter = MouseFilterEnum.Stop;
    }

    /// <inheritdoc />
    public override void _ExitTree() => Glyphs = null;

    /// <summary>Gap between a segment's icon and its label.</summary>
    const float IconGap = 10f;

    void Measure()
    {
        // The segmented row is derived from view labels.
        _widths.Clear();
        var font = UiFonts.Title;
        for (int i = 0; i < _labels.Length; i++)
        {
            var icon = IconOf(i);
            // Segment width is the label width rounded up, plus padding on both sides, plus room
            // for the icon and gap when the segment has one.
            _widths.Add(Mathf.Ceil(UiFonts.Width(font, _labels[i], _fontSize)) + 2 * _segmentPadding
                + (icon is not null ? IconWidth(icon) + IconGap : 0f));
        }
    }

    /// <summary>True when a glyph source is bound, so the prompt glyph tokens are drawn.</summary>
    bool ShowGlyphs => _glyphs is not null;

    /// <summary>Gap beyond the box taken by the previous/next glyph token.</summary>
    float LeftSlot => _previous is not null ? 50f : 0f;
    float RightSlot => _next is not null ? 50f : 0f;

    /// <summary>
    /// An empty caption takes no width at all, including its padding.
    /// </summary>
    float CaptionWidth => _caption.Length > 0 ? Mathf.Ceil(UiFonts.Width(UiFonts.Title, _caption, _fontSize)) + 2 * _segmentPadding : 0f;
    float SegmentsWidth
    {
        get
        {
            float width = 0;
            // Hidden segments add nothing to the natural width, so hiding one shrinks the minimum
            // size.
            for (int i = 0; i < _widths.Count; i++) if (!_hidden.Contains(i)) width += _widths[i];
            return width;
        }
    }
    float NaturalBoxWidth => CaptionWidth + 2 * _inset + SegmentsWidth;

    public override Vector2 _GetMinimumSize() => new(NaturalBoxWidth, _height);

    HorizontalAlignment _align = HorizontalAlignment.Left;

    /// <summary>The box occupies the allocated control. Center/Fill are deliberately rendering anchors:
    /// they must not publish a second global probe region.</summary>
    Rect2 BoxRect()
    {
        float natural = NaturalBoxWidth;
        // Never narrower than the natural width, so segments are not squeezed below their measured
        // size.
        float available = Math.Max(natural, Size.X);
        float width = _align == HorizontalAlignment.Fill ? available : natural;
        // Center and Right place the natural-width box inside the allocated width; when the
        // control is narrower than the natural width, available equals natural and x stays 0.
        float x = _align switch { HorizontalAlignment.Center => (available - width) / 2, HorizontalAlignment.Right => available - width, _ => 0f };
        return new(x, (Size.Y - _height) / 2, width, _height);
    }
    Rect2 SegmentRect(int index)
    {
        // Hidden views publish no probe part, while visible segments keep a stable index across hides.
        if (index < 0 || index >= _widths.Count || _hidden.Contains(index)) return default;
        var box = BoxRect();
        int visible = 0;
        for (int i = 0; i < _widths.Count; i++) if (!_hidden.Contains(i)) visible++;
        // Spreads any width beyond the natural size evenly over the visible segments; only Fill
        // alignment makes this non-zero. Example: box 600, natural 450, 3 visible gives each
        // segment 50 extra.
        float extra = (box.Size.X - NaturalBoxWidth) / Math.Max(1, visible);
        float x = box.Position.X + _inset + CaptionWidth;
        // Hidden segments before the index take no space, so a visible segment keeps its own index
        // while its position shifts left.
        for (int i = 0; i < index; i++) if (!_hidden.Contains(i)) x += _widths[i] + extra;
        return new(x, box.Position.Y + _inset, _widths[index] + extra, box.Size.Y - 2 * _inset);
    }
    int ViewAt(Vector2 local)
    {
        for (int i = 0; i < _labels.Length; i++)
            if (SegmentRect(i).HasPoint(local)) return _disabled.Contains(i) ? -1 : i;
        return -1;
    }
    int _hovered = -1;

    public override void _GuiInput(InputEvent e)
    {
        if (e is InputEventMouseMotion mm) { int h = ViewAt(mm.Position); if (h != _hovered) { _hovered = h; QueueRedraw(); } }
        else if (e is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left } mb)
        {
            int hit = ViewAt(mb.Position);
            // The event is consumed only on a hit, so clicks on the caption, padding or a disabled
            // segment still reach the controls behind.
            if (hit >= 0) { AcceptEvent(); ViewPressed?.Invoke(hit); }
        }
    }

    public override void _Notification(int what)
    {
        base._Notification(what);
        // Clears the hover when the pointer leaves, since motion events stop arriving after that.
        if (what == NotificationMouseExit && _hovered >= 0) { _hovered = -1; QueueRedraw(); }
    }

    /// <inheritdoc />
    public override void _Draw()
    {
        // Labels can be replaced without a remeasure reaching the widths, so a count mismatch
        // triggers one here before any SegmentRect lookup indexes _widths.
        if (_widths.Count != _labels.Length) Measure();
        var c = UiDraw.Begin(this);
        var box = BoxRect();
        var r = c.Rect(box);
        c.Box(r, default, UiStyle.Color(UiColorRole.FadedBorder), c.Stroke(2f), c.Px(14f));
        var font = UiFonts.Title;
        int px = c.FontPx(_fontSize);
        var text = UiStyle.Color(UiColorRole.TitleText);
        if (_caption.Length > 0)
            c.Text(c.Rect(new Rect2(box.Position.X + _inset, box.Position.Y, CaptionWidth, box.Size.Y)), _caption, font, px, UiStyle.Color(UiColorRole.BodyText), HorizontalAlignment.Center);
        for (int i = 0; i < _labels.Length; i++)
        {
            if (_hidden.Contains(i)) continue;
            var seg = c.Rect(SegmentRect(i));
            bool current = i == _current, focused = i == _focusedSegment;
            if (current || focused)
            {
                var state = UiStyle.State(focused, false, false, false);
                c.Box(seg, default, UiStyle.BorderColor(state, UiColorRole.Accent, UiColorRole.FadedBorder), c.Stroke(UiStyle.StateStroke(state, 2f)), c.Px(14f - _inset));
            }
            // The current segment is at full brightness and the hovered one is brighter than the
            // rest.
            float dim = current ? 1f : i == _hovered ? .71f : .57f;
            // Focus colouring takes precedence over the disabled colour, which takes precedence
            // over the dimmed colour.
            var col = focused ? UiStyle.TextColor(UiVisualState.Focused, UiColorRole.TitleText) : _disabled.Contains(i) ? UiStyle.Color(UiColorRole.DisabledText) with { A = .45f } : new Color(text.R * dim, text.G * dim, text.B * dim, text.A);
            if (IconOf(i) is { } icon)
            {
                var s = SegmentRect(i);
                var iconWidth = IconWidth(icon);
                var w = iconWidth + IconGap + UiFonts.Width(font, _labels[i], _fontSize);
                // Centres the icon and label together within the segment, including any extra
                // width added by Fill.
                float ix = s.Position.X + (s.Size.X - w) / 2;
                c.Texture(c.Rect(new Rect2(ix, s.Position.Y + (s.Size.Y - _iconSize) / 2, iconWidth, _iconSize)), icon, col);
                c.Text(c.Rect(new Rect2(ix + iconWidth + IconGap, s.Position.Y, UiFonts.Width(font, _labels[i], _fontSize) + 4, s.Size.Y)), _labels[i], font, px, col, HorizontalAlignment.Left);
            }
            else c.Text(seg, _labels[i], font, px, col);
        }
        // Prompt tokens flank the box.
        if (ShowGlyphs && _glyphs is not null)
        {
            int glyphPx = c.FontPx(40);
            // Centre the glyph tokens vertically on the box.
            float gy = box.Position.Y + (box.Size.Y - 40f) / 2f;
            // With PromptAtRight and no next prompt, the previous glyph moves to the right side of
            // the box.
            if (_previous is not null && _glyphs.Texture(_previous, glyphPx) is { } gprev)
                c.PixelTexture(c.Rect(new Rect2(_promptAtRight && _next is null ? box.End.X + LeftSlot - 40f : box.Position.X - LeftSlot, gy, 40, 40)), gprev, Colors.White);
            if (_next is not null && _glyphs.Texture(_next, glyphPx) is { } gnext)
                c.PixelTexture(c.Rect(new Rect2(box.End.X + RightSlot - 40f, gy, 40, 40)), gnext, Colors.White);
        }
    }
}
