using System;
using Pelbenia.Core.Game;
using Pelbenia.Core.Input;
using Pelbenia.Game.Gui.Prompts;
using Godot;

namespace Pelbenia.Game.Ui.Components;

// A scrolling text panel: an optional notice and title above a body of text that wraps to the panel's width.
// Text that runs past the panel's height scrolls within it (the wheel, or the scroll indicator at its edge), and the
// edges fade where more text lies beyond. Its text is plain; anything richer belongs in a RichTextLabel instead.
[Godot.GlobalClass, Tool]
public partial class UiDescriptionPanel : UiControl
{
    /// <summary>
    /// Changing the title, text or notice moves the layout, so the scroll resets to the top.
    /// </summary>
    [Export] public string Title { get => _title; set { Change(ref _title, value ?? ""); _scroll = 0; _view.QueueRedraw(); } }
    // The title's alignment (as TextAlign below).
    [Export] public HorizontalAlignment TitleAlign { get => _titleAlign; set { Change(ref _titleAlign, value); _view.QueueRedraw(); } }
    [Export(PropertyHint.MultilineText)] public string Text { get => _text; set { Change(ref _text, value ?? ""); _scroll = 0; _view.QueueRedraw(); } }
    // A line above the title and the text (blank: none), drawn in the combat color.
    [Export(PropertyHint.MultilineText)] public string Notice { get => _notice; set { Change(ref _notice, value ?? ""); _scroll = 0; _view.QueueRedraw(); } }
    [Export] public UiColorRole BorderRole { get => _border; set => Change(ref _border, value); }

    // The usual box: a panel fill with a frame in BorderRole's color. A box-less panel (false) draws no background or frame;
    // the scroll fades still mark its edges.
    [Export] public bool Framed { get => _framed; set => Change(ref _framed, value); }

    // The space between the panel's edges and the scrolling text, all sides equal (22 px by default).
    [Export(PropertyHint.Range, "0,60,1")] public float Padding { get => _padding; set { Change(ref _padding, value); PlaceView(); } }
    // The space above the scrolling text, when apart from Padding (-1: Padding).
    [Export(PropertyHint.Range, "-1,60,1")]
    public float PaddingTop
    {
        get => _paddingTop;
        set { Change(ref _paddingTop, value); PlaceView(); }
    }

    /// <summary>
    /// A negative PaddingTop means none of its own, so the top uses Padding.
    /// </summary>
    private float TopInset => _paddingTop >= 0 ? _paddingTop : _padding;

    // When set, the touch glyph rides the panel's right edge (centered against it) instead of the frame's bottom-right corner.
    [Export] public bool GlyphBeside { get => _glyphBeside; set { Change(ref _glyphBeside, value); PlaceView(); } }

    // The touch glyph's side; with GlyphBeside, the text keeps clear of the glyph's column.
    private static float GlyphSide => 32f;
    /// <summary>
    /// With GlyphBeside the text stops short of the glyph's column plus GlyphGap; at the default 22
    /// px padding that is 22 + 32 + 10 = 64 px.
    /// </summary>
    private float RightInset => _glyphBeside ? GlyphRight + GlyphSide + GlyphGap : _padding;
    // The glyph's distance from the right edge: the padding, at least 22 px.
    private float GlyphRight => MathF.Max(_padding, 22f);

    // The text view's place in the panel — padding in from every edge, the glyph's column at the right.
    private void PlaceView()
    {
        _view.OffsetLeft = _padding; _view.OffsetTop = TopInset;
        _view.OffsetBottom = -_padding; _view.OffsetRight = -RightInset;
        PlaceIndicator(); _view.QueueRedraw(); QueueRedraw();
    }

    [Export] public HorizontalAlignment TextAlign { get => _textAlign; set { Change(ref _textAlign, value); _view.QueueRedraw(); } }

    // The text's wrapped height at `width`, its unwrapped width, and the body font's line height, in logical pixels at the body size.
    // The scale-taking overloads below measure at the drawn scale: the pixel font is laid out at whole drawn pixels, so at a fractional
    // scale the logical-pixel measure can run a fraction off the drawn text.
    public static float MeasureText(string text, float width)
        => UiFonts.Body.GetMultilineStringSize(text, width: MathF.Max(1, width), fontSize: 24).Y;
    public static float MeasureWidth(string text)
        => text.Length > 0 ? UiFonts.Body.GetMultilineStringSize(text, fontSize: 24).X : 0;
    public static float LineHeight => UiFonts.Body.GetHeight(24);

    // The body size the pixel font is drawn at in the drawn space (x the scale, rounded), and the wrap width mapped into it (floored,
    // so at least as narrow as the draw's width) — what the scale-taking measures below shape with, so they agree with the drawn text.
    private static int DrawnPx(float scale) => Math.Max(1, (int)MathF.Round(24f * scale));
    /// <summary>
    /// Flooring keeps the drawn wrap no wider than the logical width; at width 301 and scale 1.5,
    /// 451.5 becomes 451.
    /// </summary>
    private static float WrapWidth(float width, float scale) => MathF.Max(1, MathF.Floor(width * scale));
    // A measure at an explicit `scale` — the drawn space's — in logical pixels; a `scale` at or under 0.0001 falls back to the logical-space measure.
    public static float MeasureText(string text, float width, float scale)
        => scale > 0.0001f ? UiFonts.Body.GetMultilineStringSize(text, width: WrapWidth(width, scale), fontSize: DrawnPx(scale)).Y / scale : MeasureText(text, width);
    public static float MeasureWidth(string text, float scale)
        => scale > 0.0001f ? (text.Length > 0 ? UiFonts.Body.GetMultilineStringSize(text, fontSize: DrawnPx(scale)).X / scale : 0) : MeasureWidth(text);
    public static float LineHeightAt(float scale) => scale > 0.0001f ? UiFonts.Body.GetHeight(DrawnPx(scale)) / scale : LineHeight;
    // The item's current drawn scale — the canvas transform's x basis; 1 outside the tree or when not above 0.0001.
    public static float DrawScale(CanvasItem item) { float s = item.IsInsideTree() ? item.GetGlobalTransformWithCanvas().X.Length() : 1f; return s > 0.0001f ? s : 1f; }

    // The glyphs the touch mark draws with; their Changed event redraws the panel, and assigning others detaches from the last.
    public PromptGlyphs? Glyphs {
        get => _glyphs;
        set {
            // The handler is removed from the old glyphs before the swap, so a panel that was
            // replaced stops getting their redraws.
            if (_glyphs is not null && _glyphsChanged is not null) _glyphs.Changed -= _glyphsChanged;
            _glyphs = value;
            // One delegate is created and reused, so the same instance that was added can be
            // removed later.
            _glyphsChanged ??= QueueRedraw;
            if (_glyphs is not null) _glyphs.Changed += _glyphsChanged;
            QueueRedraw();
        }
    }
    // The prompt the touch mark draws — the scroll: the right stick, the mouse wheel.
    private static readonly Prompt ScrollPrompt = new("", PadButton.RightStickVertical, null, InputContexts.PCGUI, null, MouseInput.Wheel);
    private PromptGlyphs? _glyphs;
    private Action? _glyphsChanged;
    private string _text = "", _title = "";
    private HorizontalAlignment _titleAlign;
    private UiColorRole _border = UiColorRole.FadedBorder;
    private float _scroll;     // in logical pixels
    private float _padding = 22f;
    private string _notice = "";
    private bool _framed = true;
    private float _paddingTop = -1f;
    private bool _glyphBeside;
    private const float GlyphGap = 10f;  // between the title and the text, and between the text and a glyph beside it.
    private HorizontalAlignment _textAlign;

    // The scrolling region: the notice, title and wrapped text, with fades at the edges text runs past — redrawn into the view.
    private readonly TextView _view;
    // The clipping view that draws the notice, the title and the text, fading toward the edges where text is cut off.
    [Tool]
    private sealed partial class TextView : UiControl
    {
        public UiDescriptionPanel Panel = null!;

        // The scroll-fade shader, shared by every view: the drawn text's top and bottom, and the fade's length at each edge, in draw space;
        // the text fades toward each edge down to a quarter of its alpha.
        private const string FadeShaderCode =
            "shader_type canvas_item;\r\n// Where the drawn text starts and ends, and the fade's length at each edge (0: no fade there).\r\n" +
            "uniform float text_top = 0.0;\r\nuniform float text_bottom = 0.0;\r\nuniform float fade_top = 0.0;\r\nuniform float fade_bottom = 0.0;\r\n" +
            "varying float y;\r\n" +
            "// 1 from a fade's length inside the text, down to a faint floor (a quarter) at its edge, slightly eased (between linear and smoothstep).\r\n" +
            "float ramp(float inside, float len) {\r\n" +
            "    if (len <= 0.0)\r\n        return 1.0;\r\n" +
            "    float t = clamp(inside / len, 0.0, 1.0);\r\n" +
            "    t = mix(t, t * t * (3.0 - 2.0 * t), 0.5);\r\n" +
            "    return mix(0.25, 1.0, t);\r\n" +
            "}\r\n" +
            "void vertex() {\r\n    y = VERTEX.y;\r\n}\r\n" +
            "void fragment() {\r\n    COLOR.a *= ramp(y - text_top, fade_top) * ramp(text_bottom - y, fade_bottom);\r\n}";
        private static Shader? _fadeShader;
        private static readonly StringName TextTopParam = "text_top";
        private static readonly StringName TextBottomParam = "text_bottom";
        private static readonly StringName FadeTopParam = "fade_top";
        private static readonly StringName FadeBottomParam = "fade_bottom";
        private const float FadeLines = 1.75f;          // lines per fade, at most a third of the height.
        private ShaderMaterial? _fade;
        private Vector4 _fadeSet = new(float.NaN, 0, 0, 0);

        // Whether this frame's draw cut off text above and below the region.
        public (bool Up, bool Down) Fades { get; private set; }

        // The first and last lines of the text drawn this frame (-1: none), and how many lines the text wraps to.
        public (int First, int Last, int Count) DrawnLines { get; private set; } = (-1, -1, 0);

        // Sets the fade parameters (the drawn text's top and bottom, and each edge's fade length, in this frame's draw space),
        // creating the shader material on first use; a zero length turns that edge's fade off.
        private void SetFade(float textTop, float textBottom, float fadeTop, float fadeBottom)
        {
            Fades = (fadeTop > 0, fadeBottom > 0);
            Vector4 v = new(textTop, textBottom, fadeTop, fadeBottom);
            // The same four values as the last frame skip the shader calls; _fadeSet starts with
            // NaN, which equals nothing, so the first call always sets them.
            if (v == _fadeSet) return;
            if (_fade is null)
            {
                // One Shader is built and shared by every view, while each view has its own
                // material so its parameters stay separate.
                _fade = new ShaderMaterial { Shader = _fadeShader ??= new Shader { Code = FadeShaderCode } };
                Material = _fade;
            }
            _fadeSet = v;
            _fade.SetShaderParameter(TextTopParam, textTop);
            _fade.SetShaderParameter(TextBottomParam, textBottom);
            _fade.SetShaderParameter(FadeTopParam, fadeTop);
            _fade.SetShaderParameter(FadeBottomParam, fadeBottom);
        }

        // The text, shaped once; the cache keys on the text, the drawn size, the width, the alignment, and the font,
        // so it shapes per text change and per resize, not per frame.
        private TextParagraph? _paragraph;
        private string _shapedText = "";
        private int _shapedPx;
        private float _shapedWidth;
        private HorizontalAlignment _shapedAlign;
        private Font? _shapedFont;
        private TextParagraph Shaped(string text, int px, float width, HorizontalAlignment align)
        {
            // The font is part of the key, so swapping UiFonts.Body reshapes rather than drawing
            // with the stale font.
            if (_paragraph is not null && text == _shapedText && px == _shapedPx && width == _shapedWidth && align == _shapedAlign && _shapedFont == UiFonts.Body)
                return _paragraph;
            // The old paragraph is freed before it is replaced, or each reshape would leave a
            // native text buffer behind.
            _paragraph?.Dispose();
            _paragraph = new TextParagraph { Width = width, Alignment = align };
            _paragraph.AddString(text, UiFonts.Body, px);
            (_shapedText, _shapedPx, _shapedWidth, _shapedAlign, _shapedFont) = (text, px, width, align, UiFonts.Body);
            return _paragraph;
        }
        public override void _ExitTree()
        {
            _paragraph?.Dispose();
            _paragraph = null;
        }

        private static bool Inside(float bottom, float top, float height) => top >= -0.5f && top + height <= bottom + 0.5f;

        public override void _Draw()
        {
            UiDescriptionPanel? p = Panel;
            if (p is null) return;
            UiDraw u = UiDraw.Begin(this);
            Rect2 c = u.Rect(new(Vector2.Zero, Size));
            // y starts at minus the scroll in drawn pixels, so rows scrolled past have negative y
            // and anything below the region exceeds region.
            float top = c.Position.Y, region = u.Px(Size.Y), y = -u.Px(p._scroll);     // the region's top and length (drawn px), the scroll up (content drawn downward)
            bool upFade = false, downFade = false;      // text cut off above / below the region — the cue there's more that way
            float drawnTop = float.MaxValue, drawnBottom = float.MinValue;     // the drawn rows' first and last edges this frame — the fades' limits
            // A notice clipped at either edge is skipped, not drawn partly; only its trailing 14
            // px gap may fall outside, and y still advances by its full height so later rows stay
            // in place.
            if (p._notice.Length > 0 && !Inside(region, y, u.Px(p.NoticeHeight) - u.Px(14f))) { if (y < 0) upFade = true; else downFade = true; y += u.Px(p.NoticeHeight); }  // its line clipped at an edge
            else if (p._notice.Length > 0) { drawnTop = MathF.Min(drawnTop, y); drawnBottom = y + u.Px(p.NoticeHeight) - u.Px(14f); DrawMultilineString(UiFonts.Body, new(c.Position.X, MathF.Round(top + y + UiFonts.Body.GetAscent(u.FontPx(24f)))), p._notice, width: c.Size.X, fontSize: u.FontPx(24f), modulate: UiStyle.Color(UiColorRole.Combat)); y += u.Px(p.NoticeHeight); }
            // Like the notice: a title that would cross an edge is skipped whole and marks the
            // fade on that side, with its GlyphGap allowed past the edge.
            if (p._title.Length > 0 && !Inside(region, y, u.Px(p.TitleHeight) - u.Px(GlyphGap))) { if (y < 0) upFade = true; else downFade = true; y += u.Px(p.TitleHeight); }     // its line clipped at an edge
            else if (p._title.Length > 0)
            {
                float tt = u.Px(p.TitleHeight);
                drawnTop = MathF.Min(drawnTop, y); drawnBottom = y + tt - u.Px(GlyphGap);
                // The title font; it wraps when a long title runs past the panel's width, and draws in one move when it fits
                // (UiDraw.Text) — either way at the drawn scale's pixel.
                if (p.TitleWraps)
                    DrawMultilineString(UiFonts.Title, new(c.Position.X, MathF.Round(top + y + UiFonts.Title.GetAscent(u.FontPx(26f)))),
                        p._title, p._titleAlign, c.Size.X, u.FontPx(26f), modulate: UiStyle.Color(UiColorRole.TitleText));
                else
                    u.Text(new Rect2(c.Position.X, top + y, c.Size.X, tt), p._title, UiFonts.Title, u.FontPx(26f), UiStyle.Color(UiColorRole.TitleText), p._titleAlign);
                y += tt;
            }
            // The first and last lines drawn this frame, and the text's line count.
            (int firstLine, int lastLine, int count) = (-1, -1, 0);
            if (p._text.Length > 0)
            {
                // The text drawn line by line from the shaped paragraph, wrapped at the drawn scale's width.
                float wrapWidth = UiDescriptionPanel.WrapWidth(Size.X, u.Scale);
                TextParagraph shaped = Shaped(p._text, u.FontPx(24f), wrapWidth, p._textAlign);
                Godot.Color color = UiStyle.Color(UiColorRole.BodyText);
                Rid item = GetCanvasItem();
                count = shaped.GetLineCount();
                for (int i = 0; i < count; i++)
                {
                    float lineHeight = shaped.GetLineSize(i).Y;
                    // Once a line starts below the region no later line can show, so the loop
                    // stops; Count still holds the full line count from GetLineCount.
                    if (y > region) { downFade = true; break; }     // the rest lies below the region
                    // Centered and right-aligned lines are offset by their spare width, centering to whole pixels.
                    float remainder = MathF.Max(0, MathF.Min(wrapWidth, c.Size.X) - shaped.GetLineWidth(i)),
                        left = c.Position.X + p._textAlign switch { HorizontalAlignment.Center => MathF.Round(remainder / 2f), HorizontalAlignment.Right => remainder, _ => 0f };
                    // Only whole lines are drawn, with half a pixel of slack; a partly visible
                    // line is left out and its side fades instead.
                    if (Inside(region, y, lineHeight))
                    {
                        shaped.DrawLine(item, new(left, MathF.Round(top + y)), i, color);
                        if (firstLine < 0) firstLine = i;
                        lastLine = i;
                        (drawnTop, drawnBottom) = (MathF.Min(drawnTop, y), y + lineHeight);     // the drawn lines' extent across the frame
                    }
                    else if (y < 0) upFade = true;      // the line clipped by the scroll: more ABOVE
                    else downFade = true;               // the line past the bottom cut: more BELOW
                    y += lineHeight;
                }
            }
            DrawnLines = (firstLine, lastLine, count);
            // The fade bands: FadeLines lines long (at most a third of the region), running inward from the drawn rows' edges on each side with text cut off.
            bool cutRows = drawnBottom > drawnTop;
            // With nothing drawn, both fades get zero length. Otherwise the band is 1.75 lines
            // capped at a third of the region; at a 30 px line and scale 1 in a 60 px region, 52.5
            // shrinks to 20.
            float fadeLines = cutRows ? MathF.Min(FadeLines * LineHeightAt(u.Scale) * u.Scale, region / 3f) : 0f;
            // The fade limits are the drawn rows' edges, not the region's, so the fade runs inward
            // from the last visible row rather than from the clip.
            SetFade(top + (cutRows ? drawnTop : 0), top + (cutRows ? drawnBottom : 0), upFade ? fadeLines : 0, downFade ? fadeLines : 0);
        }
    }

    // The scroll indicator at the region's right edge; its clicks and drags scroll the text.
    private readonly UiScrollIndicator _indicator;
    public const float WheelStep = 40;    // one wheel notch's scroll, in logical pixels.

    public UiDescriptionPanel()
    {
        _view = new TextView { Panel = this, ClipContents = true };
        _view.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // These match PlaceView at the default padding; PaddingTop and GlyphBeside take effect
        // once their setters call PlaceView.
        _view.OffsetLeft = _view.OffsetTop = _padding;
        _view.OffsetRight = _view.OffsetBottom = -_padding;
        // As an internal child the view does not show up among the panel's children, and it sits
        // in front of them.
        AddChild(_view, @internal: InternalMode.Front);
        _indicator = UiScrollIndicator.Create(this);
        _indicator.WheelStep = WheelStep;
        // The indicator reports an absolute position, which becomes a delta so it goes through the
        // same clamp as the wheel.
        _indicator.ScrollRequested += value => ScrollBy(value - _scroll);
        PlaceIndicator();
    }

    public UiScrollIndicator ScrollIndicator => _indicator;
    public (int First, int Last, int Count) DrawnLines => _view.DrawnLines;
    public (bool Up, bool Down) Fades => _view.Fades;

    public override void _ExitTree()
    {
        // Clearing Glyphs unhooks the Changed handler, so glyphs that outlive the panel stop
        // holding a reference to it.
        Glyphs = null;
    }

    public override void _Ready()
    {
        // The panel takes the mouse (and its wheel); never in the editor, where a Tool panel would catch the editor viewport's clicks.
        if (!Engine.IsEditorHint()) MouseFilter = MouseFilterEnum.Stop;
    }

    private float TitleHeight => _title.Length > 0
        ? (TitleWraps    // wrapped when wider than the text area
            ? UiFonts.Title.GetMultilineStringSize(_title, width: MathF.Max(1, TextArea().Size.X), fontSize: 26).Y
            : UiFonts.Title.GetHeight(26)) + GlyphGap
        : 0;
    /// <summary>
    /// With width -1 the title is measured unwrapped, so wrapping starts only once its single line
    /// is wider than the text area.
    /// </summary>
    private bool TitleWraps => UiFonts.Title.GetStringSize(_title, width: -1f, fontSize: 26).X > TextArea().Size.X;
    private Rect2 TextArea() => new(_padding, TopInset, MathF.Max(0, Size.X - _padding - RightInset), MathF.Max(0, Size.Y - TopInset - _padding));
    // The wrapped notice's height, with a 14 px gap between the notice and what follows.
    private float NoticeHeight => _notice.Length > 0 ? UiFonts.Body.GetMultilineStringSize(_notice, width: MathF.Max(1, TextArea().Size.X), fontSize: 24).Y + 14f : 0;

    /// <summary>
    /// Only the body text is measured at the drawn scale, matching what TextView draws; the title
    /// and notice heights are measured in logical pixels.
    /// </summary>
    private float TextHeight() => MeasureText(_text, TextArea().Size.X, DrawScale(this)) + TitleHeight + NoticeHeight;
    // Whether text lies below the region at the current scroll.
    public bool CanScrollDown => _scroll < TextHeight() - TextArea().Size.Y - 0.5f;

    public override void _GuiInput(InputEvent e)
    {
        if (e is InputEventMouseButton b && b.Pressed && b.ButtonIndex is MouseButton.WheelUp or MouseButton.WheelDown)
        { ScrollBy(b.ButtonIndex == MouseButton.WheelDown ? WheelStep : -WheelStep); AcceptEvent(); }
    }

    // The scroll, however the panel gets there — the indicator, the wheel; one move clamped to the text's reach,
    // the view drawn along.
    public void ScrollBy(float referencePixels)
    {
        // The ceiling is never below zero, so text shorter than the region pins the scroll at 0
        // and wheel input does nothing.
        float ceiling = MathF.Max(0, TextHeight() - TextArea().Size.Y),
            y = System.Math.Clamp(_scroll + referencePixels, 0, ceiling);
        // Both the panel and the view redraw: the panel holds the indicator and glyph, and the
        // view holds the text.
        if (y != _scroll) { _scroll = y; QueueRedraw(); _view.QueueRedraw(); }
    }
    // The indicator sits in from the right edge, clear of the padding.
    private void PlaceIndicator() => _indicator.OffsetRight = MathF.Max(0, 18f - _padding);

    // The frame, the indicator's extent, and the touch glyph while text lies below the region.
    public override void _Draw()
    {
        UiDraw u = UiDraw.Begin(this);
        Rect2 r = u.Rect(new(Vector2.Zero, Size)); // the whole panel
        if (_framed)
            u.Box(r, UiStyle.Color(UiColorRole.Panel), UiStyle.Color(_border),
                u.Stroke(2), u.Px(22f));
        // The touch glyph shows the scroll while more text lies below, in touch mode only.
        float height = TextHeight(), regionHeight = TextArea().Size.Y;
        _indicator.Set(height, regionHeight, _scroll);
        // The glyph's 0.5 px slack matches CanScrollDown, so a rounding leftover at the bottom
        // does not keep it showing.
        if (_scroll < height - regionHeight - 0.5f && _glyphs is { Mode: InputModeKind.Pad } glyphsHere && glyphsHere.Texture(ScrollPrompt, u.FontPx(GlyphSide)) is { } g)
        {
            float side = GlyphSide;
            // In the corner spot the glyph is centered on the frame's bottom edge, half of it
            // hanging below the panel.
            Rect2 glyph = _glyphBeside ? new(Size.X - GlyphRight - side, (Size.Y - side) / 2, side, side) : new(Size.X - _padding - side, Size.Y - side / 2, side, side);
            if (_framed && !_glyphBeside)
            {  // a panel-filled badge behind the glyph where it sits over the frame's bottom edge
                Rect2 badge = u.Rect(glyph.Grow(4));
                // The fill is made fully opaque so the frame's line under the badge is hidden even
                // when the panel color is translucent.
                Color fill = UiStyle.Color(UiColorRole.Panel); fill.A = 1; u.Box(badge, fill, default, 0, u.Px(8f));
            }
            u.PixelTexture(u.Rect(glyph), g, Godot.Colors.White);
        }
    }
}
