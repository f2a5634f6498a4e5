using System.Numerics;

namespace Pelbenia.Core.Formats.Mdl;

// The per-particle half of Linked rendering: the quads joining consecutive particles.

public static class EmitterLinked
{
    /// <summary>The camera-plane axes of a quad stretched along <paramref name="d"/>.
    /// <paramref name="side"/> spans the width, <paramref name="along"/> the length.</summary>
    public static void Axes(Vector3 d, Vector3 cameraX, Vector3 cameraY,
        out Vector3 side, out Vector3 along)
    {
        // The direction is projected onto the camera plane, where cy and sy are its cosine and
        // sine.
        float cy = Vector3.Dot(d, cameraX);
        float sy = Vector3.Dot(d, cameraY);
        float r = MathF.Sqrt((cy * cy) + (sy * sy));
        // If the segment points almost straight at the camera there is no direction on screen, so
        // the camera axes are used unchanged.
        if (r > 0.00001f)
        {
            cy /= r;
            sy /= r;
            // The width axis is perpendicular to the on-screen direction of travel.
            side = (cameraX * sy) - (cameraY * cy);
            along = (cameraX * cy) + (cameraY * sy);
        }
        else
        {
            side = cameraX;
            along = cameraY;
        }
    }

    /// <summary>The corners of a quad from <paramref name="from"/> to <paramref name="to"/>, shifted
    /// sideways by the width and extended by the height at either end. The start corners are only
    /// written for the first quad.</summary>
    public static void Quad(Vector3 from, Vector3 to, float w, float h,
        Vector3 cameraX, Vector3 cameraY, bool first,
        ref Vector3 startPlus, ref Vector3 startMinus,
        out Vector3 endPlus, out Vector3 endMinus)
    {
        Axes(to - from, cameraX, cameraY, out Vector3 side, out Vector3 along);
        Vector3 sx = side * w;
        Vector3 ly = along * h;
        // Later quads reuse the previous quad's end corners as their start corners, so the band
        // has no seams.
        if (first)
        {
            // The start is pulled back by the height and the end pushed forward, so the band
            // overlaps past each point.
            startPlus = from + sx - ly;
            startMinus = from - sx - ly;
        }

        endPlus = to + sx + ly;
        endMinus = to - sx + ly;
    }

    /// <summary>The per-point width multiplier. Ageless particles and emitters with no fade cusp draw
    /// a constant 1; otherwise 1 inside the fade and 2 outside it.</summary>
    public static float WidthFactor(float t, bool ageless, float percentStart, float percentEnd)
    {
        // 255 is the same straight-ramp sentinel as EmitterLife.NoPercent.
        return ageless || percentStart == 255f ? 1f : t < percentStart || t >= percentEnd ? 2 : 1;
    }

    /// <summary>How far the band's end reaches: a quarter of the scaled height.</summary>
    public static float EndReach(float sizeY, float scale)
    {
        return sizeY * scale / 4f;
    }

    /// <summary>A 0..1 colour channel as a byte, clamped.</summary>
    public static byte ColorByte(float value)
    {
        // The cast truncates, so 0.999 gives 254 and only a full 1 gives 255.
        return (byte)(Math.Clamp(value, 0f, 1f) * 255f);
    }
}
