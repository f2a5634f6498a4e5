using System;
using System.Collections.Generic;
using Pelbenia.Core.Ui;
using Pelbenia.Game.Gui.Prompts;
using Godot;

namespace Pelbenia.Game.Ui.Components;

/// <summary>
/// Draws reference-space primitives into a control: panels and borders via StyleBoxFlat,
/// text, textures and polygon shapes, snapped to device pixels.
/// </summary>
public readonly struct UiDraw
{
    // Shared StyleBoxFlat: Prepare sets every property it uses before each draw.
    private static readonly StyleBoxFlat Style = new()
    { AntiAliasing = true, AntiAliasingSize = 0.75f, CornerDetail = 16 };

    // Single-colour polygon fill: one colour modulates the whole polygon.
    private static readonly Color[] OneColor = new Color[1];

    public const int CornerPoints = 8;

    /// <summary>Polygon buffers keyed by vertex count, reused across draws.</summary>
    private static readonly Dictionary<int, (Vector2[] points, Vector2[] uvs)> PolygonBuffers = new();

    private const int BarrelSegments = 32; // per arc
    private static readonly Vector2[] BarrelPoints = new Vector2[2 * (BarrelSegments + 1)];
    private static readonly Vector2[] BarrelOutline = new Vector2[2 * (BarrelSegments + 1) + 1];

    private const int ArcSegments = 10;
    private static readonly Vector2[] ArrowPoints = new Vector2[7];
    private static readonly Vector2[] ArrowOutline = new Vector2[8];
    private static readonly Vector2[] ArrowRounded = new Vector2[7 * CornerPoints];
    private static readonly Vector2[] ArrowRoundedOutline = new Vector2[7 * CornerPoints + 1];
    private static readonly Vector2[] ChevronPoints = new Vector2[6];
    private static readonly Vector2[] ChevronOutline = new Vector2[7];

    private const int EllipseCornerPoints = 16;
    private static readonly Vector2[] EllipsePoints = new Vector2[4 * EllipseCornerPoints];
    private static readonly Vector2[] EllipseRing = new Vector2[EllipsePoints.Length + 2];

    private static readonly Dictionary<Texture2D, Rect2> GlyphShapes = new();

    private readonly CanvasItem _item;

    private static void EllipsePath(Rect2 r, float rx, float ry, Vector2[] into)
    {
        // Radii are capped at half the side, so opposite corner arcs meet but never cross.
        rx = MathF.Min(rx, r.Size.X / 2f);
        ry = MathF.Min(ry, r.Size.Y / 2f);
        Span<Vector2> centres = stackalloc Vector2[4]
        {
            new(r.End.X - rx, r.Position.Y + ry), new(r.End.X - rx, r.End.Y - ry),
            new(r.Position.X + rx, r.End.Y - ry), new(r.Position.X + rx, r.Position.Y + ry),
        };
        for (int c = 0; c < 4; c++)
        {
            // Each corner sweeps one quarter turn, starting at the top of the right side and going
            // clockwise in screen space. There are EllipseCornerPoints points per corner, and each
            // corner omits its end point because the next corner starts there.
            float a = -MathF.PI / 2 + c * (MathF.PI / 2);
            for (int s = 0; s < EllipseCornerPoints; s++)
            {
                float th = a + (MathF.PI / 2) * s / EllipseCornerPoints;
                into[c * EllipseCornerPoints + s] = centres[c] + new Vector2(MathF.Cos(th) * rx, MathF.Sin(th) * ry);
            }
        }
    }

    /// <summary>Canvas scale of the control: reference pixels are multiplied by it.</summary>
    public readonly float Scale;
    /// <summary>Global canvas origin of the control.</summary>
    public readonly Vector2 Origin;

    /// <summary>The smallest fraction of its authored size that <see cref="FitFontPx"/> shrinks a font to.</summary>
    public const float MinFitFraction = 0.7f;

    /// <summary>Size of a glyph inlined in label text, relative to the font size.</summary>
    public const float InlineGlyphScale = 1.3f;
    private const float InlineGlyphGap = 0.25f;

    private UiDraw(CanvasItem item, float scale, Vector2 origin)
    {
        _item = item;
        Scale = scale;
        Origin = origin;
    }

    /// <summary>Begins drawing in the control's own space, undoing the canvas scale so that
    /// primitives are drawn in device pixels.</summary>
    public static UiDraw Begin(CanvasItem item)
    {
        // Reads the scale from the X basis length, so it assumes a uniform, unrotated canvas
        // scale. A near-zero scale falls back to 1 so that 1/scale below stays finite.
        Transform2D t = item.GetGlobalTransformWithCanvas();
        float scale = t.X.Length();
        if (scale <= 0.0001f) scale = 1f;
        // Every later draw call works in device pixels under this inverse scale. The
        // texture-transform methods restore exactly this transform when they finish.
        item.DrawSetTransform(Vector2.Zero, 0f, new Vector2(1f / scale, 1f / scale));
        return new UiDraw(item, scale, t.Origin);
    }

    /// <summary>Reference stroke width → device pixels.</summary>
    public int Stroke(float referencePixels) => Pelbenia.Core.Ui.UiScale.Stroke(referencePixels, Scale);
    /// <summary>Reference px → device px.</summary>
    public float Px(float referencePixels) => referencePixels * Scale;
    public int FontPx(float referencePixels) => Math.Max(1, (int)MathF.Round(referencePixels * Scale));

    /// <summary>The font size for <paramref name="text"/>: the authored size, shrunk until the text
    /// fits <paramref name="roomReference"/> or reaches MinFitFraction of the authored size.</summary>
    public int FitFontPx(Font font, string text, float referencePixels, float roomReference)
    {
        // Shrinks one device pixel at a time down to the floor. Example: 20 reference px at scale
        // 1 tries 20 down to 14. Text that still overflows at 14 is returned at 14 anyway.
        int px = FontPx(referencePixels);
        int min = FontPx(referencePixels * MinFitFraction);
        float room = Px(roomReference);
        while (px > min
            && font.GetStringSize(text, HorizontalAlignment.Left, -1, px).X > room)
        {
            px--;
        }
        return px;
    }

    /// <summary>Local → device x, rounded on the absolute device pixel grid.</summary>
    public float X(float local) => MathF.Round(Origin.X + local * Scale) - Origin.X;
    /// <summary>Local → device y, rounded on the absolute device pixel grid.</summary>
    public float Y(float local) => MathF.Round(Origin.Y + local * Scale) - Origin.Y;
    public Vector2 Point(Vector2 local) => new(X(local.X), Y(local.Y));

    /// <summary>Local rect → device rect with each edge snapped; widths are differences of
    /// snapped edges.</summary>
    public Rect2 Rect(Rect2 local)
    {
        // Both edges are snapped separately. Rects that share an edge in reference space then
        // share the same device pixel column, with no gaps or overlaps.
        float left = X(local.Position.X), top = Y(local.Position.Y);
        float right = X(local.End.X), bottom = Y(local.End.Y);
        return new Rect2(left, top, right - left, bottom - top);
    }

    /// <summary>Inset: <paramref name="by"/> px inside the rect on each side.</summary>
    public static Rect2 Inset(Rect2 r, float by) => r.Grow(-by);

    /// <summary>Fill + border with one radius for every corner.</summary>
    public void Box(Rect2 rect, Color fill, Color border, int stroke, float radius)
        => Box(rect, fill, border, stroke, radius, radius, radius, radius);

    /// <summary>An ellipse fill + border with per-axis radii, drawn as polygons.</summary>
    public void EllipseBox(Rect2 rect, Color fill, Color border, int stroke, float rx, float ry)
    {
        if (rect.Size.X <= 0f || rect.Size.Y <= 0f)
            return;
        if (fill.A > 0f)
        {
            EllipsePath(rect, rx, ry, EllipsePoints);
            _item.DrawColoredPolygon(EllipsePoints, fill);
        }
        if (border.A <= 0f || stroke <= 0)
            return;
        float half = stroke / 2f;
        // The border path is shrunk by half a stroke so the stroke's outer edge meets the rect.
        // The radii shrink by the same amount and never go below zero.
        EllipsePath(rect.Grow(-half), MathF.Max(0f, rx - half), MathF.Max(0f, ry - half), EllipsePoints);
        // The ring starts and ends at the top midpoint, which lies on the straight top edge. This
        // closes the loop without a visible seam at a corner.
        Vector2 top = new(rect.Position.X + rect.Size.X / 2f, rect.Position.Y + half);
        EllipseRing[0] = top;
        Array.Copy(EllipsePoints, 0, EllipseRing, 1, EllipsePoints.Length);
        EllipseRing[^1] = top;
        _item.DrawPolyline(EllipseRing, border, stroke, antialiased: true);
    }

    /// <summary>Sets the shared StyleBoxFlat for one draw; false when the rect is empty.</summary>
    private static bool Prepare(Rect2 rect, Color fill, Color border, int stroke,
        float tl, float tr, float br, float bl)
    {
        if (rect.Size.X <= 0f || rect.Size.Y <= 0f)
            return false;
        float min = MathF.Min(rect.Size.X, rect.Size.Y);
        Style.DrawCenter = fill.A > 0f;
        // When there is no fill, the centre is not drawn and the background takes the border
        // colour with zero alpha.
        Style.BgColor = fill.A > 0f ? fill : border with { A = 0f };
        Style.BorderColor = border;
        int width = border.A > 0f ? stroke : 0;
        Style.BorderWidthLeft = Style.BorderWidthTop = Style.BorderWidthRight = Style.BorderWidthBottom = width;
        // Each radius is capped at the shorter side before it is rounded to the whole pixels that
        // StyleBoxFlat takes.
        Style.CornerRadiusTopLeft = (int)MathF.Round(MathF.Min(tl, min));
        Style.CornerRadiusTopRight = (int)MathF.Round(MathF.Min(tr, min));
        Style.CornerRadiusBottomRight = (int)MathF.Round(MathF.Min(br, min));
        Style.CornerRadiusBottomLeft = (int)MathF.Round(MathF.Min(bl, min));
        Style.AntiAliasing = true;
        return true;
    }

    public void Box(Rect2 rect, Color fill, Color border, int stroke, float tl, float tr, float br, float bl)
    {
        if (Prepare(rect, fill, border, stroke, tl, tr, br, bl))
            _item.DrawStyleBox(Style, rect);
    }

    /// <summary>The same box drawn into a canvas item given by its RID.</summary>
    public static void Box(Rid item, Rect2 rect, Color fill, Color border, int stroke,
        float tl, float tr, float br, float bl)
    {
        if (Prepare(rect, fill, border, stroke, tl, tr, br, bl))
            Style.Draw(item, rect);
    }

    /// <summary>A horizontal or vertical line as a stroke-wide rect, unantialiased.</summary>
    public void Line(Vector2 from, Vector2 to, Color color, int stroke)
    {
        // A line counts as horizontal when its ends differ by less than half a pixel in y. The
        // stroke extends down from the line, or right for vertical lines, rather than being
        // centred on it.
        if (MathF.Abs(from.Y - to.Y) < 0.5f)
        {
            _item.DrawRect(new Rect2(MathF.Min(from.X, to.X), from.Y, MathF.Abs(to.X - from.X), stroke),
                color, antialiased: false);
            return;
        }
        _item.DrawRect(new Rect2(from.X, MathF.Min(from.Y, to.Y), stroke, MathF.Abs(to.Y - from.Y)),
            color, antialiased: false);
    }

    /// <summary>One line of text aligned in <paramref name="rect"/> and centred vertically,
    /// with an optional outline; returns its width.</summary>
    public float Text(Rect2 rect, string text, Font font, int sizePx, Color color,
        HorizontalAlignment align = HorizontalAlignment.Center, bool caps = false,
        Color outline = default, int outlineSize = 0)
    {
        if (string.IsNullOrEmpty(text))
            return 0f;
        if (caps)
            text = UiFonts.Caps(text);
        float width = font.GetStringSize(text, HorizontalAlignment.Left, -1, sizePx).X;
        float left = align switch
        {
            HorizontalAlignment.Center => rect.Position.X + (rect.Size.X - width) / 2,
            HorizontalAlignment.Right => rect.End.X - width,
            _ => rect.Position.X,
        };
        float ascent = font.GetAscent(sizePx);
        float descent = font.GetDescent(sizePx);
        // Centres the ascent+descent box vertically. The box top is Y + (H - a - d)/2, and adding
        // the ascent a gives this baseline. It is rounded so glyphs sit on whole pixels.
        float baseline = MathF.Round(rect.Position.Y + (rect.Size.Y + ascent - descent) / 2);
        left = MathF.Round(left);
        if (outlineSize > 0 && outline.A > 0f)
            _item.DrawStringOutline(font, new Vector2(left, baseline), text, HorizontalAlignment.Left, -1, sizePx,
                outlineSize, outline);
        _item.DrawString(font, new Vector2(left, baseline), text, HorizontalAlignment.Left, -1, sizePx, color);
        return width;
    }

    /// <summary>The used (non-transparent) rect of a glyph texture, cached per texture.</summary>
    private static Rect2 GlyphShape(Texture2D glyph)
    {
        if (GlyphShapes.TryGetValue(glyph, out Rect2 shape)) return shape;
        // The used rect is cached per texture for the life of the process. An empty used rect, or
        // missing image data, falls back to the full texture size.
        Rect2I used = glyph.GetImage()?.GetUsedRect() ?? new Rect2I(0, 0, glyph.GetWidth(), glyph.GetHeight());
        shape = used.Size.X > 0 && used.Size.Y > 0
            ? new Rect2(used.Position, used.Size)
            : new Rect2(0, 0, glyph.GetWidth(), glyph.GetHeight());
        GlyphShapes[glyph] = shape;
        return shape;
    }

    /// <summary>The glyph's art at inline size when it comes from a glyph file, else the glyph itself.</summary>
    private static Texture2D InlineGlyphFor(Texture2D glyph, int sizePx)
    {
        string? file = GlyphTextures.FileOf(glyph);
        return file != null && InlineGlyphTexture(file, sizePx) is Texture2D surface ? surface : glyph;
    }

    /// <summary>Inline-glyph size at the given font size.</summary>
    private static Vector2 InlineGlyphSize(Texture2D? glyph, int sizePx)
    {
        // The inline glyph height is the font size × 1.3, rounded. Example: a 20px font gives 26.
        float side = MathF.Round(sizePx * InlineGlyphScale);
        if (glyph == null) return new Vector2(side, side);
        if (GlyphTextures.FileOf(glyph) != null)
            return GlyphShape(InlineGlyphFor(glyph, sizePx)).Size;
        Rect2 shape = GlyphShape(glyph);
        // Glyphs that are not loaded from a file keep their visible aspect ratio at that height.
        // Example: a 32×16 used rect at height 26 gives 52×26.
        return new Vector2(MathF.Round(side * shape.Size.X / shape.Size.Y), side);
    }

    /// <summary>The art for an inline glyph, loaded at the size whose visible height matches
    /// the inline glyph height (measured on the 64px art).</summary>
    public static Texture2D? InlineGlyphTexture(string file, int sizePx)
    {
        Texture2D? native = GlyphTextures.Get(file, 64);
        if (native == null) return null;
        // This is the fraction of the 64px art's height that is visible. Example: 48 visible rows
        // give 0.75, and a 20px font then asks for round(26 / 0.75) = 35. The 0.05 floor keeps the
        // division bounded for nearly empty art.
        float nativePx = GlyphShape(native).Size.Y / 64f;
        int reference = (int)MathF.Round(MathF.Round(sizePx * InlineGlyphScale)
                                         / MathF.Max(0.05f, nativePx));
        return GlyphTextures.Get(file, reference);
    }

    /// <summary>The width of a text-glyph-text row, without drawing it.</summary>
    public static float TextWithGlyphWidth(string before, string after, Font font, int sizePx, Texture2D? glyph = null)
        => font.GetStringSize(before, HorizontalAlignment.Left, -1, sizePx).X
           + InlineGlyphSize(glyph, sizePx).X + 2f * MathF.Round(sizePx * InlineGlyphGap)
           + font.GetStringSize(after, HorizontalAlignment.Left, -1, sizePx).X;

    /// <summary>Text plus an inline glyph on one line, aligned in <paramref name="rect"/> and
    /// centred vertically; returns the row width.</summary>
    public float TextWithGlyph(Rect2 rect, string before, Texture2D? glyph, string after, Font font,
        int sizePx, Color color, HorizontalAlignment align = HorizontalAlignment.Center)
    {
        float beforeW = font.GetStringSize(before, HorizontalAlignment.Left, -1, sizePx).X;
        Vector2 gSize = InlineGlyphSize(glyph, sizePx);
        float gap = MathF.Round(sizePx * InlineGlyphGap);
        // A gap appears on both sides of the glyph even when before or after is empty. This
        // matches TextWithGlyphWidth, so measured and drawn widths agree.
        float total = beforeW + gap + gSize.X + gap
                      + font.GetStringSize(after, HorizontalAlignment.Left, -1, sizePx).X;
        float left = align switch
        {
            HorizontalAlignment.Center => rect.Position.X + (rect.Size.X - total) / 2,
            HorizontalAlignment.Right => rect.End.X - total,
            _ => rect.Position.X,
        };

        float originX = MathF.Round(left);
        float ascent = font.GetAscent(sizePx);
        float descent = font.GetDescent(sizePx);
        float baseline = MathF.Round(rect.Position.Y + (rect.Size.Y + ascent - descent) / 2);
        if (before.Length > 0)
            _item.DrawString(font, new Vector2(originX, baseline), before, HorizontalAlignment.Left, -1, sizePx, color);

        // Glyph centred a little above the baseline, snapped to device pixels.
        float glyphTop = baseline - sizePx * 0.35f;
        // InlineGlyphFor and the draw below need a texture. A null glyph leaves its measured
        // space empty.
        if (glyph != null)
        {
            Texture2D glyphTexture = InlineGlyphFor(glyph, sizePx);
            Vector2 glyphTopLeft = SnapScreen(new(originX + beforeW + gap, glyphTop - gSize.Y / 2f));
            _item.DrawTextureRectRegion(glyphTexture, new Rect2(glyphTopLeft, gSize), GlyphShape(glyphTexture),
                new Color(Colors.White, color.A));
        }

        if (after.Length > 0)
            _item.DrawString(font, new Vector2(originX + beforeW + gap + gSize.X + gap, baseline),
                after, HorizontalAlignment.Left, -1, sizePx, color);
        return total;
    }

    /// <summary>
    /// A reference width of zero or less gives no outline. Any other width gives twice the device
    /// stroke.
    /// </summary>
    public int OutlineSize(float referencePixels) => referencePixels <= 0 ? 0 : 2 * Stroke(referencePixels);

    /// <summary>A lens: two circular arcs of depth <paramref name="bulge"/> at the top and bottom of
    /// the rect, filled and outlined along the stroke centre line.</summary>
    public void Barrel(Rect2 rect, Color fill, Color border, int stroke, float bulge)
    {
        if (rect.Size.X <= 0f || rect.Size.Y <= 0f)
            return;

        // The path follows the stroke centre line, half a stroke inside the rect, so the border
        // stays within the rect.
        Rect2 path = rect.Grow(-stroke / 2f);

        // The bulge is capped so the two arcs never cross.
        bulge = Math.Clamp(bulge, 0.01f, MathF.Min(path.Size.X / 2f, path.Size.Y / 2f));
        // Circular arc r = (w²/4 + sag²)/2sag through the two corners and the apex.
        float halfW = path.Size.X / 2f, radius = (halfW * halfW + bulge * bulge) / (2 * bulge);
        float phi = MathF.Asin(Math.Clamp(halfW / radius, 0f, 1f));
        float cx = path.Position.X + halfW, top = path.Position.Y + radius, bottom = path.End.Y - radius;
        Vector2[] h = BarrelPoints;
        for (int i = 0; i <= BarrelSegments; i++)
        {
            float a = -phi + 2 * phi * i / BarrelSegments;
            float sin = MathF.Sin(a), cos = MathF.Cos(a);
            h[i] = new Vector2(cx + radius * sin, top - radius * cos);
            // The bottom arc is written in reverse index order, so the point list runs once around
            // the outline and forms a simple polygon.
            h[2 * BarrelSegments + 1 - i] = new Vector2(cx + radius * sin, bottom + radius * cos);
        }
        if (fill.A > 0f)
            _item.DrawColoredPolygon(h, fill);
        if (border.A > 0f && stroke > 0)
        {
            // The outline array is one longer than the point list and repeats the first point, so
            // the polyline closes.
            Array.Copy(h, BarrelOutline, h.Length);
            BarrelOutline[^1] = h[0];
            _item.DrawPolyline(BarrelOutline, border, stroke, antialiased: true);
        }
    }

    public void Texture(Rect2 rect, Texture2D texture, Color modulate)
        => _item.DrawTextureRect(texture, rect, false, modulate);

    /// <summary>Pixel-snap a device position (device-pixel round with the shared origin).</summary>
    private Vector2 SnapScreen(Vector2 p) => new(MathF.Round(Origin.X + p.X) - Origin.X,
                                                 MathF.Round(Origin.Y + p.Y) - Origin.Y);

    /// <summary>The texture at its own size, centred in <paramref name="box"/> and snapped to
    /// device pixels.</summary>
    public void PixelTexture(Rect2 box, Texture2D texture, Color modulate)
    {
        Vector2 size = texture.GetSize();
        // The texture is drawn at its own size, so a box smaller than the texture lets it overflow
        // evenly on both sides.
        Vector2 position = box.Position + (box.Size - size) / 2;
        _item.DrawTextureRect(texture, new Rect2(SnapScreen(position), size), false, modulate);
    }

    /// <summary>Art in its <paramref name="box"/>: a glyph file's art loaded at the box size, else
    /// the art resized to the box — drawn at its own size when it is pixel art, else stretched.</summary>
    public void Art(Rect2 box, Texture2D texture, Color modulate)
    {
        // The box is treated as square using its longer side.
        int side = (int)MathF.Round(MathF.Max(box.Size.X, box.Size.Y));
        string? file = GlyphTextures.FileOf(texture);
        if (file != null && GlyphTextures.Get(file, side) is Texture2D native)
        {
            PixelTexture(box, native, modulate);
            return;
        }
        Texture2D frame = UiArt.AtSize(texture, side);
        if (UiArt.IsArt(frame))
        {
            PixelTexture(box, frame, modulate);
            return;
        }
        Texture(box, frame, modulate);
    }

    /// <summary>The texture turned 180° about the rect's centre.</summary>
    public void TextureTurned(Rect2 rect, Texture2D texture, Color modulate)
    {
        // Scaling by -local on both axes turns the texture 180°. Translating by 2·centre·local
        // maps each point p to (2c - p)·local, so the rect turns about its own centre.
        float local = 1f / Scale;
        Vector2 centre = rect.GetCenter();
        _item.DrawSetTransformMatrix(new Transform2D(new Vector2(-local, 0), new Vector2(0, -local), 2 * centre * local));
        _item.DrawTextureRect(texture, rect, false, modulate);
        // Restores the device-pixel transform set by Begin. Draws made after this call rely on it.
        _item.DrawSetTransform(Vector2.Zero, 0, new Vector2(local, local));
    }

    /// <summary>The texture rotated by <paramref name="radians"/> about the rect's centre.</summary>
    public void TextureRotated(Rect2 rect, Texture2D texture, float radians, Color modulate)
    {
        float local = 1f / Scale;
        float cos = MathF.Cos(radians), sin = MathF.Sin(radians);
        Vector2 centre = rect.GetCenter();
        // With rotation R, the offset c - R·c keeps the centre fixed. The result is scaled by
        // local like the Begin transform.
        Vector2 wanted = new(centre.X * cos - centre.Y * sin, centre.X * sin + centre.Y * cos);
        _item.DrawSetTransformMatrix(new Transform2D(new Vector2(cos, sin) * local, new Vector2(-sin, cos) * local,
            (centre - wanted) * local));
        _item.DrawTextureRect(texture, rect, false, modulate);
        _item.DrawSetTransform(Vector2.Zero, 0, new Vector2(local, local));
    }

    /// <summary>A texture clipped to a rect with per-corner radii.</summary>
    public void RoundedTexture(Rect2 rect, Texture2D texture, Color modulate, float tl, float tr, float br, float bl)
        => RoundedTexture(rect, texture, modulate, tl, tr, br, bl, new Rect2(0, 0, 1, 1));

    /// <summary>A region of a texture, in source pixels, stretched over <paramref name="rect"/>.</summary>
    public void TextureRegion(Rect2 rect, Texture2D texture, Rect2 sourcePixels, Color modulate)
        => _item.DrawTextureRectRegion(texture, rect, sourcePixels, modulate);

    /// <summary>A texture clipped to a rect with per-corner radii; <paramref name="region"/> is the
    /// UV sub-rect mapped over the rect.</summary>
    public void RoundedTexture(Rect2 rect, Texture2D texture, Color modulate, float tl, float tr, float br, float bl,
        Rect2 region)
    {
        if (rect.Size.X <= 0f || rect.Size.Y <= 0f)
            return;
        // Radii are capped just below half the shorter side.
        float cap = MathF.Min(rect.Size.X, rect.Size.Y) / 2f - 0.01f;
        Span<float> corners = stackalloc float[] { MathF.Min(tl, cap), MathF.Min(tr, cap),
            MathF.Min(br, cap), MathF.Min(bl, cap) };
        int count = 0;
        foreach (float c in corners)
        {
            // A corner with a radius above half a pixel adds ArcSegments + 1 arc points. Any other
            // corner adds only its sharp corner point. Four rounded corners therefore give 44
            // points.
            count += c > 0.5f ? 1 + ArcSegments : 1;
        }
        if (!PolygonBuffers.TryGetValue(count, out var buffers))
        {
            buffers = (new Vector2[count], new Vector2[count]);
            PolygonBuffers[count] = buffers;
        }
        Span<Vector2> centres = stackalloc Vector2[4]
        {
            new(rect.Position.X + corners[0], rect.Position.Y + corners[0]),
            new(rect.End.X - corners[1], rect.Position.Y + corners[1]),
            new(rect.End.X - corners[2], rect.End.Y - corners[2]),
            new(rect.Position.X + corners[3], rect.End.Y - corners[3]),
        };
        int n = 0;
        for (int c = 0; c < 4; c++)
        {
            float r = corners[c];
            // Corner c starts its quarter arc at angle π + c·π/2, which runs clockwise from
            // top-left in screen space.
            float baseAngle = MathF.PI + c * (MathF.PI / 2);
            if (r <= 0.5f)
            {
                buffers.points[n++] = c switch
                {
                    0 => rect.Position,
                    1 => new Vector2(rect.End.X, rect.Position.Y),
                    2 => rect.End,
                    _ => new Vector2(rect.Position.X, rect.End.Y),
                };
                continue;
            }
            for (int s = 0; s <= ArcSegments; s++)
            {
                float angle = baseAngle + s * (MathF.PI / 2) / ArcSegments;
                buffers.points[n++] = centres[c] + new Vector2(MathF.Cos(angle), MathF.Sin(angle)) * r;
            }
        }
        // UVs are the point's fraction of the rect, mapped into region. Example: a point halfway
        // across with region (0.5, 0, 0.5, 1) gets u = 0.75.
        for (int k = 0; k < count; k++)
            buffers.uvs[k] = region.Position + region.Size * new Vector2(
                (buffers.points[k].X - rect.Position.X) / rect.Size.X,
                (buffers.points[k].Y - rect.Position.Y) / rect.Size.Y);
        // One colour in the array modulates the whole textured polygon.
        OneColor[0] = modulate;
        _item.DrawPolygon(buffers.points, OneColor, buffers.uvs, texture);
    }

    /// <summary>An up or down arrow with its tip at <paramref name="tip"/>.</summary>
    public void Arrow(Vector2 tip, bool up, float width, float height, Color color, float head = 0.5f, float corner = 0f)
        => Arrow(tip, up ? UiArrowDirection.Up : UiArrowDirection.Down, width, height, color, head, corner);

    /// <summary>An arrow with its tip at <paramref name="tip"/>: a head of <paramref name="head"/>
    /// of the length and a shaft about a quarter of the width, optionally with rounded corners.</summary>
    public void Arrow(Vector2 tip, UiArrowDirection direction, float width, float length, Color color,
        float head = 0.5f, float corner = 0f)
    {
        (Vector2 across, Vector2 along) = direction switch
        {
            UiArrowDirection.Up => (new Vector2(1f, 0f), new Vector2(0f, 1f)),
            UiArrowDirection.Down => (new Vector2(-1f, 0f), new Vector2(0f, -1f)),
            UiArrowDirection.Right => (new Vector2(0f, 1f), new Vector2(-1f, 0f)),
            _ => (new Vector2(0f, -1f), new Vector2(1f, 0f)),
        };
        head *= length;
        // The shaft is about 24% of the width, rounded to whole pixels, and at least 1.
        float shaft = MathF.Max(1f, MathF.Round(width * 0.24f));
        float halfWidth = width / 2f, halfShaft = shaft / 2f;
        // The seven points run tip, head side, shaft, tail, shaft, and the other head side in
        // order.
        ArrowPoints[0] = tip;
        ArrowPoints[1] = tip + across * halfWidth + along * head;
        ArrowPoints[2] = tip + across * halfShaft + along * head;
        ArrowPoints[3] = tip + across * halfShaft + along * length;
        ArrowPoints[4] = tip - across * halfShaft + along * length;
        ArrowPoints[5] = tip - across * halfShaft + along * head;
        ArrowPoints[6] = tip - across * halfWidth + along * head;
        // The corner radius is capped so that the rounded shaft and the head's shoulders still
        // fit.
        corner = MathF.Min(corner, MathF.Min(halfShaft, (halfWidth - halfShaft) / 2f));
        if (corner > 0f)
        {
            RoundedPolygon(ArrowPoints, ArrowRounded, ArrowRoundedOutline, corner, color);
            return;
        }
        SmoothPolygon(ArrowPoints, ArrowOutline, color);
    }

    /// <summary>A chevron with its tip at <paramref name="tip"/>; <paramref name="thickness"/> is a
    /// fraction of the length.</summary>
    public void Chevron(Vector2 tip, UiArrowDirection direction, float width, float length, Color color,
        float thickness = 0.42f)
    {
        (Vector2 across, Vector2 along) = direction switch
        {
            UiArrowDirection.Up => (new Vector2(1f, 0f), new Vector2(0f, 1f)),
            UiArrowDirection.Down => (new Vector2(-1f, 0f), new Vector2(0f, -1f)),
            UiArrowDirection.Right => (new Vector2(0f, 1f), new Vector2(-1f, 0f)),
            _ => (new Vector2(0f, -1f), new Vector2(1f, 0f)),
        };
        float halfWidth = width / 2f;
        // The arm depth is at least 1.5 px, so thin chevrons stay visible.
        float depth = MathF.Max(1.5f, length * thickness);
        ChevronPoints[0] = tip;
        ChevronPoints[1] = tip + along * (length - depth) - across * halfWidth;
        ChevronPoints[2] = tip + along * length - across * halfWidth;
        ChevronPoints[3] = tip + along * depth;
        ChevronPoints[4] = tip + along * length + across * halfWidth;
        ChevronPoints[5] = tip + along * (length - depth) + across * halfWidth;
        SmoothPolygon(ChevronPoints, ChevronOutline, color);
    }

    /// <summary>A pip arrow from a cached sprite: the left half holds the ring, the right half
    /// the face.</summary>
    public void PipArrow(Vector2 topLeft, bool up, float width, float height, Color color, Color ringColor, int ring)
    {
        (ImageTexture? texture, int ringPixels) = UiPipSprites.Get((int)MathF.Round(width), (int)MathF.Round(height),
            Math.Max(0, ring), up);
        // The sprite holds two images side by side, so each half is half the texture width.
        // ringPixels moves the face up and left so it stays at topLeft while the ring extends
        // outside it.
        Vector2 size = new(texture.GetWidth() / 2, texture.GetHeight());
        Rect2 destination = new(topLeft - new Vector2(ringPixels, ringPixels), size);
        if (ring > 0)
            _item.DrawTextureRectRegion(texture, destination, new Rect2(Vector2.Zero, size), ringColor);
        _item.DrawTextureRectRegion(texture, destination, new Rect2(new Vector2(size.X, 0), size), color);
    }

    /// <summary>A rounded box from a cached sprite: the left half holds the border, the right half
    /// the fill.</summary>
    public void SmoothBox(Rect2 rect, Color fill, Color border, int stroke, float radius)
    {
        int width = (int)MathF.Round(rect.Size.X);
        int height = (int)MathF.Round(rect.Size.Y);
        if (width <= 0 || height <= 0)
            return;
        // The stroke is passed as 0 when the border is transparent, so the fill sprite is not
        // inset for an invisible border.
        ImageTexture sprite = UiShapeSprites.Box(width, height, radius, border.A > 0f ? stroke : 0);
        Vector2 size = new(width, height);
        Rect2 destination = new(rect.Position, size);
        if (fill.A > 0f)
            _item.DrawTextureRectRegion(sprite, destination, new Rect2(new Vector2(width, 0f), size), fill);
        if (border.A > 0f && stroke > 0)
            _item.DrawTextureRectRegion(sprite, destination, new Rect2(Vector2.Zero, size), border);
    }

    /// <summary>An up or down arrow from a cached sprite with a one-pixel margin, its tip snapped
    /// to <paramref name="tip"/>.</summary>
    public void SmoothArrow(Vector2 tip, bool up, float width, float height, Color color, float head = 0.5f,
        float corner = 0f)
    {
        // The width is forced even so that w/2 is a whole pixel and the tip sits on the pixel
        // grid.
        int w = Math.Max(2, 2 * (int)MathF.Round(width / 2f));
        int h = Math.Max(2, (int)MathF.Round(height));
        ImageTexture sprite = UiShapeSprites.Arrow(w, h, up, head, corner);
        // The sprite carries a one-pixel margin on every side, hence the -1 offset and the +2
        // size.
        float left = MathF.Round(tip.X) - w / 2f - 1f;
        float top = up ? MathF.Round(tip.Y) - 1f : MathF.Round(tip.Y) - h - 1f;
        _item.DrawTextureRect(sprite, new Rect2(left, top, w + 2, h + 2), false, color);
    }

    public void Polygon(Vector2[] points, Color color)
        => _item.DrawColoredPolygon(points, color);

    /// <summary>A filled polygon with a one-pixel antialiased outline in the same colour;
    /// <paramref name="outline"/> holds one point more than <paramref name="points"/>.</summary>
    public void SmoothPolygon(Vector2[] points, Vector2[] outline, Color color)
    {
        _item.DrawColoredPolygon(points, color);
        // The outline needs one more slot than points so that it can repeat the first point and
        // close. The one-pixel antialiased line softens the polygon's hard edge.
        Array.Copy(points, outline, points.Length);
        outline[^1] = points[0];
        _item.DrawPolyline(outline, color, 1f, antialiased: true);
    }

    /// <summary>A polygon with corners rounded by <paramref name="radius"/>, filled and outlined.</summary>
    public void RoundedPolygon(Vector2[] points, Vector2[] rounded, Vector2[] outline, float radius, Color color)
    {
        RoundCorners(points, rounded, radius);
        _item.DrawColoredPolygon(rounded, color);
        Array.Copy(rounded, outline, rounded.Length);
        outline[^1] = rounded[0];
        _item.DrawPolyline(outline, color, 1f, antialiased: true);
    }

    /// <summary>Replaces each corner of <paramref name="points"/> by an arc of
    /// <paramref name="radius"/>; <paramref name="rounded"/> gets an equal number of points per corner.</summary>
    public static void RoundCorners(Vector2[] points, Vector2[] rounded, float radius) => RoundCorners(points, rounded, radius, null);

    /// <summary>As <see cref="RoundCorners(Vector2[], Vector2[], float)"/>, each corner with its own radius.</summary>
    public static void RoundCorners(Vector2[] points, Vector2[] rounded, float[] radii) => RoundCorners(points, rounded, 0f, radii);

    private static void RoundCorners(Vector2[] points, Vector2[] rounded, float uniform, float[]? radii)
    {
        int count = points.Length;
        // The rounded array must hold a whole multiple of the point count with at least two per
        // corner, because the sweep divides by perCorner - 1.
        int perCorner = rounded.Length / count;
        float area = 0f;
        for (int i = 0; i < count; i++)
            area += points[i].X * points[(i + 1) % count].Y - points[(i + 1) % count].X * points[i].Y;
        float outward = area > 0f ? -1 : 1;
        for (int i = 0; i < count; i++)
        {
            float radius = radii?[i] ?? uniform;
            Vector2 previous = points[(i + count - 1) % count];
            Vector2 current = points[i];
            Vector2 next = points[(i + 1) % count];
            Vector2 inEdge = current - previous;
            Vector2 outEdge = next - current;
            Vector2 inNormal = inEdge.Normalized().Orthogonal() * outward;
            Vector2 outNormal = outEdge.Normalized().Orthogonal() * outward;
            // side is +1 at convex corners and -1 at concave ones. The arc centre is offset to the
            // side that keeps the arc tangent to both edges.
            float side = inEdge.Cross(outEdge) * (area > 0f ? 1 : -1) > 0f ? 1 : -1;
            Vector2 inStart = previous + inNormal * (radius * side);
            Vector2 outStart = current + outNormal * (radius * side);
            float cross = inEdge.Cross(outEdge);
            // The centre is where the two edges, each offset by the radius, intersect. For
            // collinear edges the cross product is about zero, so the centre is simply offset from
            // the point.
            Vector2 centre = MathF.Abs(cross) < 0.0001f
                ? current + inNormal * (radius * side)
                : inStart + inEdge * ((outStart - inStart).Cross(outEdge) / cross);
            float start = (-inNormal * side).Angle();
            // The sweep is wrapped into [-π, π], so each arc takes the short way between the two
            // edge normals.
            float sweep = Mathf.Wrap((-outNormal * side).Angle() - start, -MathF.PI, MathF.PI);
            for (int s = 0; s < perCorner; s++)
                rounded[i * perCorner + s] = centre + Vector2.FromAngle(start + sweep * s / (perCorner - 1)) * radius;
        }
    }

    public void Polyline(Vector2[] points, Color color, int stroke)
        => _item.DrawPolyline(points, color, stroke, antialiased: true);

    public void Circle(Vector2 centre, float radiusPx, Color color)
        => _item.DrawCircle(centre, radiusPx, color, true, -1f, true);

    /// <summary>Two axis-aligned legs meeting at <paramref name="corner"/>, each drawn as a
    /// stroke-wide unantialiased rect; legs shorter than half a pixel are skipped.</summary>
    public void Elbow(Vector2 from, Vector2 corner, Vector2 to, Color color, int stroke)
    {
        float half = stroke / 2f;
        CanvasItem item = _item;
        void Leg(Vector2 a, Vector2 b)
        {
            // Legs shorter than half a pixel (squared distance 0.25) are skipped.
            if (a.DistanceSquaredTo(b) < 0.25f)
                return;
            Vector2 min = new(MathF.Min(a.X, b.X), MathF.Min(a.Y, b.Y)),
                    max = new(MathF.Max(a.X, b.X), MathF.Max(a.Y, b.Y));
            // Each leg is grown by half a stroke at both ends, so the two legs overlap at the
            // corner and leave no notch.
            min -= new Vector2(half, half);
            max += new Vector2(half, half);
            item.DrawRect(new Rect2(min, max - min), color, antialiased: false);
        }
        Leg(from, corner);
        Leg(corner, to);
    }
}
