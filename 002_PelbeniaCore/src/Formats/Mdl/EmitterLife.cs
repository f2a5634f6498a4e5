using System.Numerics;

namespace Pelbenia.Core.Formats.Mdl;

// A particle's three-key colour and size ramps: the fraction it is through its life, and the value
// read at that fraction.
//
//   Cusped    t < percentStart            -> start
//             percentStart <= t < mid     -> start -> mid
//             mid <= t < percentEnd       -> mid -> end
//             percentEnd <= t             -> end
//
//   Straight  (percentStart == 255)       -> lerp(start, end, clamp(t))

public static class EmitterLife
{
    /// <summary>The start percentage that turns the cusped ramp into a straight one.</summary>
    public const float NoPercent = 255f;

    /// <summary>
    /// The fraction used for negative lives. It is below every percentage, so cusped ramps hold
    /// their start value.
    /// </summary>
    public const float Ageless = float.NegativeInfinity;

    /// <summary>How far through its life a particle is: age over a positive life, ageless for a
    /// negative one, and a hundredth of its age when the life is 0.</summary>
    public static float Fraction(float age, float life)
    {
        if (life > 0f)
        {
            return age / life;
        }

        // A zero life counts age in hundredths, so age 50 gives 0.5.
        return life != 0f
            ? float.NegativeInfinity
            : 0.01f * age;
    }

    /// <summary>A scalar ramp, with no clamping past the end.</summary>
    public static float Value(float start, float mid, float end,
        float t, float percentStart, float percentMid, float percentEnd)
    {
        // This comparison is exact, so only a start percentage of exactly 255 selects the straight
        // ramp.
        if (percentStart == NoPercent)
        {
            return start + ((end - start) * Math.Clamp(t, 0f, 1f));
        }

        if (t < percentStart)
        {
            return start;
        }

        if (t < percentMid)
        {
            // If percentMid equals percentStart, this branch is skipped, because t cannot be both
            // at least percentStart and below percentMid.
            return start + ((mid - start) * ((t - percentStart) / (percentMid - percentStart)));
        }

        if (t < percentEnd)
        {
            return mid + ((end - mid) * ((t - percentMid) / (percentEnd - percentMid)));
        }

        return end;
    }

    public static Vector3 Value(Vector3 start, Vector3 mid, Vector3 end,
        float t, float percentStart, float percentMid, float percentEnd)
    {
        if (percentStart == NoPercent)
        {
            return Vector3.Lerp(start, end, Math.Clamp(t, 0f, 1f));
        }

        if (t < percentStart)
        {
            return start;
        }

        if (t < percentMid)
        {
            return Vector3.Lerp(start, mid, (t - percentStart) / (percentMid - percentStart));
        }

        if (t < percentEnd)
        {
            return Vector3.Lerp(mid, end, (t - percentMid) / (percentEnd - percentMid));
        }

        return end;
    }

    /// <summary>Height falls back to <paramref name="size"/> when both keys of the current segment
    /// are zero; otherwise it is read on the height ramp.</summary>
    public static float SizeY(float size,
        float startY, float midY, float endY,
        float t, float percentStart, float percentMid, float percentEnd)
    {
        float end;
        float start;
        // In the straight ramp the whole start..end pair decides whether height falls back.
        if (percentStart == NoPercent)
        {
            start = startY;
            end = endY;
        }
        else if (t < percentStart)
        {
            start = startY;
            end = startY;
        }
        else if (t < percentMid)
        {
            start = startY;
            end = midY;
        }
        else if (t < percentEnd)
        {
            start = midY;
            end = endY;
        }
        else
        {
            start = endY;
            end = endY;
        }

        // A zero height segment means no separate height, so the quad stays square at the plain
        // size.
        return start is not 0f || end is not 0f
            ? Value(startY, midY, endY, t, percentStart, percentMid, percentEnd)
            : size;
    }
}
