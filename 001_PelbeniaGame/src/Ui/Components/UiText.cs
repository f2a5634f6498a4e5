using Godot;

namespace Pelbenia.Game.Ui.Components;

/// <summary>One line of text in a closed role: its font and size resolve through the style's
/// definitions, its colour through the palette — the "legible on black at whatever depth" rule
/// lives here, in the role, never at a use site. Single-line advance width via the font's
/// metrics; the size scales with the frame like every style pixel.</summary>
[Tool, GlobalClass]
public partial class UiText : UiControl
{
    string _text = ""; UiFontRole _font; int _size = 24; UiColorRole _color = UiColorRole.TitleText;
    HorizontalAlignment _align; bool _caps; float _alpha = 1f; Color _outline = Colors.Black;

    [Export(PropertyHint.MultilineText)] public string Text { get => _text; set => Change(ref _text, value ?? ""); }
    [Export] public UiFontRole FontRole { get => _font; set => Change(ref _font, value, resize: true); }
    [Export(PropertyHint.Range, "6,96,1")] public int FontSize { get => _size; set => Change(ref _size, value); }
    [Export] public UiColorRole ColorRole { get => _color; set => Change(ref _color, value, resize: false); }
    [Export] public HorizontalAlignment Align { get => _align; set => Change(ref _align, value, resize: false); }
    [Export] public bool AllCaps { get => _caps; set => Change(ref _caps, value); }
    [Export(PropertyHint.Range, "0,1,0.01")] public float Alpha { get => _alpha; set => Change(ref _alpha, value, resize: false); }
    [Export] public Color OutlineColor { get => _outline; set => Change(ref _outline, value, resize: false); }

    // Don't shrink below this fraction — at some point the row is simply too long and the
    // honest answer is overflow, which the seam then names.
    public const float MinShrink = 0.65f;

    float _outlineWidth = 0f;
    [Export(PropertyHint.Range, "0,8,0.5")] public float OutlineWidth { get => _outlineWidth; set => Change(ref _outlineWidth, value, resize: false); }
    bool _shrink = false;
    [Export] public bool ShrinkToFit { get => _shrink; set => Change(ref _shrink, value); }
    // U+FFFC marks where the glyph belongs in a translatable string; drawn inline, advancing
    // like a character. No mark → a plain line. Any other language can place its own.
    Texture2D _glyph = null;
    [Export] public Texture2D InlineGlyph
    { get => _glyph; set => Change(ref _glyph, value); }
    public const char GlyphMark = '\uFFFC';
    string _splitFor; string _before = ""; string _after = ""; bool _hasMark;

    bool Split()
    {
        // The split is cached per text value and recomputed only when the text changes; only the
        // first mark is used, and any later mark stays inside _after.
        if (_splitFor != _text) { _splitFor = _text;
            var i = _text.IndexOf(GlyphMark); _hasMark = i >= 0;
            _before = _hasMark ? _text[..i] : _text; _after = _hasMark ? _text[(i + 1)..] : ""; }
        return _hasMark;
    }
    /// <summary>
    /// The inline-glyph path needs both a texture and a mark; either one alone falls back to plain
    /// text.
    /// </summary>
    bool GlyphRun => _glyph != null && Split();

    float Width(Font font, int size) => !GlyphRun
        ? UiFonts.Width(font, _text, size, _caps)
        : UiDraw.TextWithGlyphWidth(_before, _after, font, size, _glyph);

    /// <summary>Pixels the text runs past its own width at its current size and style — 0 when it
    /// fits (or shrinks to fit). A screen asks one line before the artist ships instead of
    /// discovering an offscreen label by eye; the engine's layout goldens pin it per screen.</summary>
    public float OverflowPixels()
    {
        if (_text.Length == 0 || Size.X <= 0) return 0;
        var xf = GetGlobalTransformWithCanvas();
        // A zero or near-zero canvas scale has no visible width to overflow, and would otherwise
        // make every measure collapse.
        float scale = xf.X.Length(); if (scale <= 0.0001f) return 0;
        // Measure at the on-screen pixel size, at least 1, so overflow is in the same units as the
        // drawn text rather than design units.
        int px = System.Math.Max(1, (int)System.MathF.Round(_size * scale));
        var font = UiStyle.Font(_font, px);
        // For wrapped text the overflow is vertical: the wrapped block height minus the box
        // height, never negative.
        if (_wrap) return System.MathF.Max(0f, WrappedHeight(font, _text, System.MathF.Max(1f, System.MathF.Floor(Size.X * scale)), px) - Size.Y * scale);
        float natural = Width(font, px), avail = Size.X * scale;
        // Shrink only when the natural width exceeds the box, and never below MinShrink of the
        // scaled size; with px 24 and a line twice as wide as the box, floor(24 * 0.5) = 12 loses
        // to ceil(24 * 0.65) = 16, so 16 is used and the remainder is reported as overflow.
        if (_shrink && natural > avail)   // the same rule the draw applies
            natural = Width(font, System.Math.Max((int)System.MathF.Ceiling(px * MinShrink), (int)System.MathF.Floor(px * avail / natural)));
        return System.MathF.Max(0f, natural - avail);
    }

    [Export] public bool Wrap { get => _wrap; set => Change(ref _wrap, value); }
    bool _wrap = false;
    [Export] public VerticalAlignment VAlign { get => _valign; set => Change(ref _valign, value, resize: false); }
    VerticalAlignment _valign = VerticalAlignment.Center;

    /// <summary>Height a wrapped line occupies at the current width/size — the ONE measure both
    /// the size request and the draw use (width-0 → height 0 bug).</summary>
    public static float WrappedHeight(Font font, string text, float width, int px) =>
        text.Length == 0 ? 0f : font.GetMultilineStringSize(
            text, HorizontalAlignment.Left, System.MathF.Max(1f, System.MathF.Floor(width)), px).Y;

    public override Vector2 _GetMinimumSize()
    {
        var font = UiStyle.Font(_font, _size);
        // Wrapped text reflows to any width, so the minimum width is 0 and only one line's height
        // is requested.
        if (_wrap) return new Vector2(0, System.MathF.Ceiling(font.GetHeight(_size)));
        // A shrinking label asks for no width, since it can fit any width down to the shrink
        // floor; height is always one font line.
        return new Vector2(System.MathF.Ceiling(_shrink ? 0 : Width(font, _size)), System.MathF.Ceiling(font.GetHeight(_size)));
    }

    public override void _Draw()
    {
        if (_text.Length == 0) return;
        var d = UiDraw.Begin(this);
        // Alpha multiplies the palette's own alpha rather than replacing it.
        var color = UiStyle.Color(_color); color.A *= _alpha;
        int px = d.FontPx(_size);
        var font = UiStyle.Font(_font, px);
        if (_wrap)
        {
            // Wrapped block: reflow to the live width (never below the floor), clip to the rect,
            // vertical-align. Drawn via the font's own multiline path (one baseline), not as
            // lines in a loop.
            var r = d.Rect(new Rect2(Vector2.Zero, Size));
            float block = System.MathF.Max(1f, System.MathF.Floor(Size.X * d.Scale));
            float height = WrappedHeight(font, _text, block, px);
            float y = _valign switch { VerticalAlignment.Top => r.Position.Y,
                VerticalAlignment.Bottom => r.End.Y - height, _ => r.Position.Y + (r.Size.Y - height) / 2f };
            // Round to whole pixels and add the ascent because the multiline draw positions by
            // baseline, not by the top edge.
            DrawMultilineString(font, new Vector2(System.MathF.Round(r.Position.X), System.MathF.Round(y + font.GetAscent(px))),
                _text, _align, block, px, -1, color);
            return;
        }
        if (_shrink && Size.X > 0)
        {
            float natural = Width(font, px); float avail = d.Px(Size.X);
            // The same clamp as OverflowPixels, so the reported overflow matches what is drawn; if
            // the two rules drift apart the measure stops predicting the screen.
            if (natural > avail) px = System.Math.Max((int)System.MathF.Ceiling(px * MinShrink),
                (int)System.MathF.Floor(px * avail / natural));
        }
        var rect = d.Rect(new Rect2(Vector2.Zero, Size));
        // The glyph path draws without caps or outline; those settings apply only to plain text.
        if (GlyphRun) { d.TextWithGlyph(rect, _before, _glyph, _after, font, px, color, _align); return; }
        var outline = _outline; outline.A *= _alpha;
        d.Text(rect, _text, font, px, color, _align, _caps, outline, d.OutlineSize(_outlineWidth));
    }
}
