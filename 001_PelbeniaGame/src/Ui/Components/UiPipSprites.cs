using System.Collections.Generic;
using Godot;

namespace Pelbenia.Game.Ui.Components;

/// An action-menu cell's downward pip, a textured comb dropping from its rest
/// (straight edge up), cached per shape; the shared `UiMenu` fan draws it.
public static class UiPipSprites {
    private const int CornerPoints = 16;
    private const int MaxCached = 64;
    /// The frame's splay stop: one notch on its pip base, a little above the
    /// flipped pip's bottom, so the frame reads joined and only the pips meet,
    /// one reaching down and one up.
    public const float Notch = .8f;

    private static readonly Dictionary<(int, int, int, bool), (ImageTexture, int)> Cache = new();

    /// Matches the fan's corner rounding, so frame and pips round alike.
    public static float Radius(float height) => Math.Max(1f, height * .12f);

    /// The comb's alpha with its palette already mixed in (a cell may set its
    /// own), offset by the ring's width, plus the pixels its sample starts at.
    public static (ImageTexture, int) Get(int width, int height, int ring, bool up) {
        // Clamped to 2 pixels, so a zero or negative size still builds a sprite.
        width = Math.Max(2, width);
        height = Math.Max(2, height);
        var key = (width, height, ring, up);
        if (Cache.TryGetValue(key, out var sprite)) return sprite;
        // A full cache is emptied all at once, so memory stays within 64 sprites.
        if (Cache.Count >= MaxCached) Cache.Clear();
        return Cache[key] = Build(width, height, ring, up);
    }

    /// The alpha twice side by side: a little larger by the ring (ink) on the
    /// left, the pane itself on the right.
    private static (ImageTexture, int) Build(int width, int height, int ring, bool up) {
        // Padding of ring + 1 leaves room for the ink and its anti-aliased edge. With ring 2 and a
        // 10×8 pip, offset is 3 and each half is 16×14.
        var offset = ring + 1;
        var (w, h) = (width + 2 * offset, height + 2 * offset);
        // Path and Corners are shared static buffers that every Build overwrites.
        Outline(width, height, up, new(offset, offset), Path);
        var bytes = new byte[2 * w * h * 4];
        for (var y = 0; y < h; y++)
        for (var x = 0; x < w; x++) {
            var distance = SignedDistance(new(x + .5f, y + .5f), Path);
            // Alpha ramps across one pixel at the boundary. Ink uses the same ramp pushed outward
            // by ring pixels.
            float pane = Math.Clamp(.5f - distance, 0f, 1f),
                ink = Math.Clamp(.5f - (distance - ring), 0f, 1f);
            var drawn = (y * 2 * w + x) * 4;
            var traced = (y * 2 * w + w + x) * 4;
            const byte white = byte.MaxValue;
            bytes[drawn] = bytes[drawn + 1] = bytes[drawn + 2] = white;
            bytes[drawn + 3] = (byte) MathF.Round(ink * byte.MaxValue);
            bytes[traced] = bytes[traced + 1] = bytes[traced + 2] = white;
            bytes[traced + 3] = (byte) MathF.Round(pane * byte.MaxValue);
        }
        return (ImageTexture.CreateFromImage(
            Image.CreateFromData(2 * w, h, false, Image.Format.Rgba8, bytes)), offset);
    }

    /// The comb's outline: a tip, two outer corners and a notch between them,
    /// pointing up or down.
    private static void Outline(float width, float height, bool up, Vector2 origin, Vector2[] into) {
        // With height 10, the inner point sits 8 down from the top when up, and 2 down when
        // pointing down.
        var notch = height * Notch;
        if (up) {
            Corners[0] = origin + new Vector2(width / 2, 0);
            Corners[1] = origin + new Vector2(width, height);
            Corners[2] = origin + new Vector2(width / 2, notch);
            Corners[3] = origin + new Vector2(0, height);
        } else {
            Corners[0] = origin + new Vector2(width / 2, height);
            Corners[1] = origin + new Vector2(0, 0);
            Corners[2] = origin + new Vector2(width / 2, height - notch);
            Corners[3] = origin + new Vector2(width, 0);
        }
        UiDraw.RoundCorners(Corners, into, Radius(height));
    }

    /// How far `p` lies from the polygon's boundary, negative inside. A
    /// crossing-number inside-test plus each edge's distance: the notch makes
    /// the outline concave, so no vertex fan would hold.
    internal static float SignedDistance(Vector2 p, Vector2[] path) {
        var nearest = float.MaxValue;
        var inside = false;
        var n = path.Length;
        for (int i = 0, j = n - 1; i < n; j = i++) {
            var (a, b) = (path[j], path[i]);
            var edge = b - a;
            var len = edge.LengthSquared();
            // A zero-length edge measures from its start point.
            var s = len > 0 ? Math.Clamp((p - a).Dot(edge) / len, 0f, 1f) : 0f;
            nearest = MathF.Min(nearest, (p - (a + edge * s)).LengthSquared());
            // The strict comparisons count a vertex at p's height once, and guarantee a.Y != b.Y
            // before the division.
            if (a.Y > p.Y != b.Y > p.Y
                && p.X < a.X + (p.Y - a.Y) / (b.Y - a.Y) * edge.X)
                inside = !inside;
        }
        var distance = MathF.Sqrt(nearest);
        return inside ? -distance : distance;
    }

    private static readonly Vector2[] Corners = new Vector2[4];
    private static readonly Vector2[] Path = new Vector2[CornerPoints * 4];
}
