using System;

namespace Pelbenia.Core.Audio;

/// <summary>
/// The failure shapes an 8-channel capture is read for: every channel finite,
/// and every front/rear pair either live together or silent together. The LFE
/// is reported, never judged.
/// </summary>
public static class SpeakerChecks
{
    /// <summary>
    /// The index order is the channel order: pairs are (0,1), (2,3), (4,5) and (6,7), and index 3
    /// is the LFE.
    /// </summary>
    public static readonly string[] Names = ["fl", "fr", "c", "lfe", "rl", "rr", "sl", "sr"];

    /// <summary>True when any speaker's RMS or peak is not finite.</summary>
    public static bool NotFinite(ReadOnlySpan<float> rms, ReadOnlySpan<float> peak, int speakers)
    {
        // speakers must not exceed the length of either span.
        for (int i = 0; i < speakers; i++)
        {
            if (!float.IsFinite(rms[i]) || !float.IsFinite(peak[i]))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>A pair with one side silent and the other lit, in either order.
    /// Returns the silent element, or -1.</summary>
    public static int Dropout(ReadOnlySpan<float> rms, int pairs)
    {
        for (int i = 0; i < pairs; i++)
        {
            // Pair 1 holds centre and LFE, which need not be live together.
            if (i == 1)
            {
                continue;
            }
            int a = i * 2, b = a + 1;
            // Silent means an RMS below 1e-4 and lit means above 0.01. A pair with a side between
            // the two is not flagged.
            if (rms[a] < 0.0001f && rms[b] > 0.01f)
            {
                return a;
            }
            if (rms[b] < 0.0001f && rms[a] > 0.01f)
            {
                return b;
            }
        }
        return -1;
    }

    /// <summary>Whether sound reached the LFE in a routed mapping.</summary>
    public static bool LfeLeak(ReadOnlySpan<float> peak, int pairs, bool routed)
        => routed && pairs >= 2 && peak[3] > 1e-4f;

    /// <summary>The loudest speaker's peak.</summary>
    public static float MaxPeak(ReadOnlySpan<float> peak, int speakers)
    {
        // Starting from zero, a capture with only NaN or negative peaks reports 0, because NaN
        // fails every comparison.
        float max = 0;
        for (int i = 0; i < speakers; i++)
        {
            if (peak[i] > max)
            {
                max = peak[i];
            }
        }
        return max;
    }

    /// <summary>Decibels of a linear level: -120 at or below 1e-6, and for
    /// <see cref="float.NaN"/> too.</summary>
    public static float Db(float linear) => linear > 1e-6f && !float.IsNaN(linear)
        ? 20f * MathF.Log10(linear)
        : -120f;
}
