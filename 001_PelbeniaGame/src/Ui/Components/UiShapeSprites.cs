using System;
using System.Collections.Generic;
using Godot;

/// <summary>Procedurally rendered anti-aliased element shapes for Pelbenia.Game.</summary>
namespace Pelbenia.Game.Ui.Components;

/// <summary>
/// Caches element-level sprites keyed by their complete geometry. Controls render
/// these scale-independent bitmaps and apply the element's size as one texture
/// draw, instead of filling thousands of icon/slider pixels as separate rects.
/// </summary>
public static class UiShapeSprites
{
    /// <summary>
    /// Both shape caches share this bound; reaching it drops every entry at once instead of
    /// evicting one.
    /// </summary>
    private const int MaxCached = 64; // equal icon frames are reused in huge grids.

    /// <summary>
    /// Key is width, height, radius in hundredths of a pixel, and stroke, so radii that differ by
    /// less than 0.005 share one sprite.
    /// </summary>
    private static readonly Dictionary<(int, int, int, int), ImageTexture> Boxes = new();
    private static readonly Dictionary<(int, int, bool, int, int), ImageTexture> Arrows = new();

    private static readonly Vector2[] ArrowPoints = new Vector2[7];
    private static readonly Vector2[] ArrowRounded = new Vector2[7 * 16];

    /// <summary>
    /// Rounded rectangle with its stroke and fill packed side by side into one sprite,
    /// each as white with alpha coverage. The control can therefore tint the
    /// two parts differently while using a single element-sized texture.
    /// </summary>
    public static ImageTexture Box(int width, int height, float radius, int stroke)
    {
        width = Math.Max(1, width); height = Math.Max(1, height);
        radius = Math.Clamp(radius, 0f, MathF.Min(width, height) / 2f);
        // Radius is clamped before keying, so any radius past half the shorter side maps to the
        // same entry as the clamped value.
        var key = (width, height, (int)MathF.Round(radius * 100f), Math.Max(0, stroke));
        if (Boxes.TryGetValue(key, out var cached)) return cached;
        if (Boxes.Count >= MaxCached) Boxes.Clear();

        // The sprite is twice the requested width: the left half holds the stroke band and the
        // right half the fill inside it, each RGBA8.
        var data = new byte[2 * width * height * 4];
        var half = new Vector2(width / 2f, height / 2f);
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                var point = new Vector2(x + 0.5f, y + 0.5f) - half;
                // Rounded-box signed distance: negative inside, zero on the edge. For a 10x10 box
                // with radius 3, the pixel centre at (0.5,0.5) gives q=(-1.5,-1.5) and distance
                // -4.5.
                var q = new Vector2(MathF.Abs(point.X), MathF.Abs(point.Y)) - half + new Vector2(radius, radius);
                float distance = new Vector2(MathF.Max(q.X, 0), MathF.Max(q.Y, 0)).Length()
                    + MathF.Min(MathF.Max(q.X, q.Y), 0) - radius;
                // Half a physical pixel outside the edge is needed for trilinear
                // downsampling near the far end of a bar ladder. Computing both
                // masks from one exact distance prevents the clamp-to-edge texel
                // from leaking into an adjacent packed RowLayout cell.
                float shape = Math.Clamp(0.5f - distance, 0f, 1f);
                // Moving the edge inward by the stroke width makes the inner mask the interior
                // inside the band. Shape minus inner leaves the band, so the two halves never
                // overlap.
                float inner = Math.Clamp(0.5f - (distance + key.Item4), 0f, 1f);
                Put(data, (y * 2 * width + x) * 4, shape - inner);
                Put(data, (y * 2 * width + width + x) * 4, inner);
            }
        }
        return Cache(Boxes, key, data, 2 * width, height);
    }

    /// <summary>
    /// An up or down indicator whose rectangular stem and triangular head are
    /// rasterised as one silhouette. Signed-distance blending prevents the stem
    /// seam and lets a few hundred bars avoid a few hundred thousand rect fills.
    /// </summary>
    public static ImageTexture Arrow(int width, int height, bool up, float head, float corner)
    {
        // Arrows need at least 2x2, so the head and stem have a width to split.
        width = Math.Max(2, width); height = Math.Max(2, height);
        var key = (width, height, up, (int)MathF.Round(head * 100f), (int)MathF.Round(corner * 100f));
        if (Arrows.TryGetValue(key, out var cached)) return cached;
        if (Arrows.Count >= MaxCached) Arrows.Clear();

        // Extra transparent border supports moderate trilinear minification at the
        // far end of a dense arrow row without changing the drawn silhouette.
        int sw = width + 2, sh = height + 2;
        float headHeight = head * height;
        // Stem is about a quarter of the width and never thinner than one pixel. Width 20 gives a
        // stem of 5 (half 2.5).
        float stemWidth = MathF.Max(1f, MathF.Round(width * 0.24f));
        float centre = width / 2f, halfStem = stemWidth / 2f;
        // Shifts the outline by the one-pixel transparent margin and puts the tip on the
        // horizontal centre.
        var offset = new Vector2(1f + centre, 1f);
        ArrowPoints[0] = offset;
        ArrowPoints[1] = offset + new Vector2(centre, headHeight);
        ArrowPoints[2] = offset + new Vector2(halfStem, headHeight);
        ArrowPoints[3] = offset + new Vector2(halfStem, height);
        ArrowPoints[4] = offset + new Vector2(-halfStem, height);
        ArrowPoints[5] = offset + new Vector2(-halfStem, headHeight);
        ArrowPoints[6] = offset + new Vector2(-centre, headHeight);
        // Rounding is capped so it cannot eat past the stem's half-width or half of each head
        // overhang.
        corner = MathF.Min(corner, MathF.Min(halfStem, (centre - halfStem) / 2f));
        var shape = ArrowPoints;
        if (corner > 0f)
        {
            // ArrowPoints and ArrowRounded are shared static buffers, so this method must not run
            // on two threads at once.
            UiDraw.RoundCorners(ArrowPoints, ArrowRounded, corner);
            shape = ArrowRounded;
        }

        var data = new byte[sw * sh * 4];
        for (int y = 0; y < sh; y++)
            for (int x = 0; x < sw; x++)
            {
                // A down arrow samples the same up-pointing outline with y flipped, so one shape
                // serves both directions. The key still separates them.
                var point = new Vector2(x + 0.5f, up ? y + 0.5f : sh - y - 0.5f);
                Put(data, (y * sw + x) * 4, Math.Clamp(0.5f - UiPipSprites.SignedDistance(point, shape), 0f, 1f));
            }
        return Cache(Arrows, key, data, sw, sh);
    }

    private static void Put(byte[] bytes, int at, float coverage)
    {
        // RGB white, straight alpha. Callers multiply by the intended tint.
        bytes[at] = bytes[at + 1] = bytes[at + 2] = 255;
        // Coverage of 0.5 stores alpha 128, because it rounds 127.5 up.
        bytes[at + 3] = (byte)MathF.Round(Math.Clamp(coverage, 0f, 1f) * 255);
    }

    private static ImageTexture Cache<TKey>(Dictionary<TKey, ImageTexture> cache, TKey key, byte[] data, int w, int h)
        where TKey : notnull
    {
        // Built once and shared by every element/theme. Godot's canvas and scene
        // batchers upload it automatically as plain texture draws.
        var image = Image.CreateFromData(w, h, false, Image.Format.Rgba8, data);
        var texture = ImageTexture.CreateFromImage(image);
        // Uses an indexer instead of Add, since the key was checked absent and the dictionary may
        // have just been cleared.
        cache[key] = texture;
        return texture;
    }
}
