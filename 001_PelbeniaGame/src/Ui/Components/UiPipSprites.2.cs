using Godot;

using System;
using System.Collections.Generic;

namespace Pelbenia.Game.Ui.Components;

/// <summary>
/// A segmented bar's pip, drawn once per size into a texture: the outlined shape on the left half and
/// the filled shape on the right, anti-aliased by the signed distance to a rounded path with a bite out
/// of its base. Built textures are cached.
/// </summary>
public static class UiPipSprites
{
    /// <summary>The corner radius for a pip of the given height.</summary>
    public static float Radius(float height) => MathF.Max(1, height * 0.12f);

    private const int CornerPoints = 16;

    /// <summary>How far the bite reaches into the pip, as a share of its height.</summary>
    public const float Notch = 0.8f;

    /// <summary>
    /// Keyed by the size after clamping to at least 2, so sizes 0, 1 and 2 share an entry.
    /// </summary>
    private static readonly Dictionary<(int Width, int Height, int Ring, bool Up), (ImageTexture Picture, int Border)> Cache = [];

    public static (ImageTexture Picture, int Border) Get(int width, int height, int ring, bool up)
    {
        width = Math.Max(2, width);
        height = Math.Max(2, height);
        (int, int, int, bool) key = (width, height, ring, up);
        if (Cache.TryGetValue(key, out var hit)) return hit;
        // Dropping the whole cache keeps the memory bounded without tracking use; textures still
        // held by callers stay valid.
        if (Cache.Count >= MaxCached) Cache.Clear();
        return Cache[key] = Build(width, height, ring, up);
    }

    /// <summary>Entries kept before the cache is dropped whole.</summary>
    private const int MaxCached = 64;

    private static readonly Vector2[] Corners = new Vector2[4];
    /// <summary>
    /// Shared scratch buffers make Build unsafe to run from several threads at once; SignedDistance
    /// walks the whole array, so the rounded path must fill all 64 points, 16 per corner.
    /// </summary>
    private static readonly Vector2[] Path = new Vector2[MaxCached];

    private static (ImageTexture Picture, int Border) Build(int width, int height, int ring, bool up)
    {
        // The extra pixel past the ring leaves room for the anti-aliased edge of the outline.
        int border = ring + 1;
        int w = width + 2 * border, h = height + 2 * border;
        Outline(width, height, up, new Vector2(border, border), Path);
        // Two pips side by side: the outlined one in the left w columns and the filled one in the
        // right, 4 bytes per pixel.
        byte[] bytes = new byte[2 * w * h * 4];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                float d = SignedDistance(new Vector2(x + 0.5f, y + 0.5f), Path);
                // Sampling at the pixel centre, a distance of -0.5 gives full cover and +0.5 none,
                // a one-pixel soft edge.
                float coverage = Math.Clamp(0.5f - d, 0, 1);
                // The outline counts as covered up to ring pixels outside the shape; the filled
                // pip covers only the shape itself.
                float outside = Math.Clamp(0.5f - (d - ring), 0, 1);
                int outlined = (y * (2 * w) + x) * 4, filled = (y * (2 * w) + w + x) * 4;
                bytes[outlined + 2] = bytes[outlined + 1] = bytes[outlined] = 255; bytes[outlined + 3] = (byte)MathF.Round(outside * 255);
                bytes[filled + 2] = bytes[filled + 1] = bytes[filled] = 255; bytes[filled + 3] = (byte)MathF.Round(coverage * 255);
            }
        return (ImageTexture.CreateFromImage(Image.CreateFromData(2 * w, h, false, Image.Format.Rgba8, bytes)), border);
    }

    /// <summary>The pip's outline: a point at one end, the bite at the other, its corners rounded
    /// into the given path.</summary>
    private static void Outline(float width, float height, bool up, Vector2 origin, Vector2[] into)
    {
        // With Notch at 0.8, a pip 10 pixels high has its bite reach 8 pixels from the base toward
        // the point.
        float bite = height * Notch;
        if (up)
        {
            Corners[0] = origin + new Vector2(width / 2, 0);
            Corners[1] = origin + new Vector2(width, height);
            Corners[2] = origin + new Vector2(width / 2, bite);
            Corners[3] = origin + new Vector2(0, height);
        }
        else
        {
            Corners[0] = origin + new Vector2(width / 2, height);
            Corners[1] = origin + new Vector2(0, 0);
            Corners[2] = origin + new Vector2(width / 2, height - bite);
            Corners[3] = origin + new Vector2(width, 0);
        }
        UiDraw.RoundCorners(Corners, into, Radius(height));
    }

    /// <summary>Signed distance to the polygon, negative inside: the nearest of its segments, with the
    /// sign from the parity of the crossing count.</summary>
    internal static float SignedDistance(Vector2 p, Vector2[] path)
    {
        float best = float.MaxValue;
        bool inside = false;
        int count = path.Length;
        for (int i = 0, j = count - 1; i < count; j = i++)
        {
            Vector2 a = path[j], b = path[i], edge = b - a, to = p - a;
            float t = edge.LengthSquared() > 0 ? Math.Clamp(to.Dot(edge) / edge.LengthSquared(), 0, 1) : 0;
            best = MathF.Min(best, (p - (a + edge * t)).LengthSquared());
            // Even-odd crossing test on a horizontal ray to the right; the first condition keeps
            // the division off horizontal edges.
            if (a.Y > p.Y != b.Y > p.Y && p.X < a.X + (p.Y - a.Y) / (b.Y - a.Y) * edge.X) inside = !inside;
        }
        float distance = MathF.Sqrt(best);
        return inside ? -distance : distance;
    }
}
