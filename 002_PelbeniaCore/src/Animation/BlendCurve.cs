namespace Pelbenia.Core.Animation;

/// <summary>The engine's transition weighting, shared by both ends of every transition.</summary>
public static class BlendCurve
{
    /// <summary>The step rate a transition is timed against: 30 ticks a second.</summary>
    public const float Rate = 30;

    /// <summary>
    /// The fraction of play span an animation has left once its transition has taken its
    /// incoming weight up to <paramref name="weight"/>.
    /// </summary>
    /// <remarks>
    /// With <c>ticks = Rate·transition</c>, each whole tick n up to <c>ticks·weight</c>
    /// multiplies what is left by <c>1 − n/ticks</c>; the part-tick after them is applied as a
    /// fractional power of the next factor, or linearly where that factor is no longer positive.
    /// A non-positive transition is an instant switch: nothing remains.
    /// </remarks>
    public static double Remaining(float transition, float weight)
    {
        // Reaching full weight, or an instant switch, leaves nothing remaining.
        if (transition <= 0 || weight >= 1) return 0;
        if (weight <= 0) return 1;

        double ticks = Rate * (double)transition;
        double scaled = ticks * weight;
        int whole = (int)Math.Floor(scaled);
        double result = 1;
        // Example: with transition 0.1, ticks is 3; at weight 1 the factors (2/3)(1/3)(0) reach 0.
        for (int n = 1; n <= whole; n++)
            result *= 1 - n / ticks;
        double fraction = scaled - whole;
        if (fraction <= 0) return result;

        double next = 1 - (whole + 1) / ticks;
        // A part-tick raised to the power of a non-positive factor would give NaN or 0, so the
        // linear blend covers it instead.
        return next > 0
            ? result * Math.Pow(next, fraction)
            : result * (ticks - scaled) / (ticks - whole);
    }

    /// <summary>
    /// The fraction of what was left at <paramref name="from"/> that an animation plays while
    /// its incoming weight rises to <paramref name="to"/>.
    /// </summary>
    public static float Step(float transition, float from, float to)
    {
        if (to >= 1 || transition <= 0) return 1;
        if (to <= from) return 0;          // no advance down at all, and not a 0/0 below for it
        double spent = Remaining(transition, from);
        // Once nothing was left at from, the whole remaining step is taken as played.
        return spent <= 0 ? 1 : (float)(1 - Remaining(transition, to) / spent);
    }

    /// <summary>
    /// The fraction of a play span an animation that starts at weight <paramref name="start"/>
    /// has left once its transition has weighted it down to <paramref name="weight"/> — the
    /// fade-out counterpart of <see cref="Remaining"/>.
    /// </summary>
    /// <remarks>
    /// Fade-outs are timed against half the transition, <c>ticks = Rate·transition/2</c>; each
    /// tick multiplies what is left by <see cref="FadeFactor"/> of the weight reached, and the
    /// part-tick after them is applied as a fractional power.
    /// </remarks>
    public static double FadeRemaining(float transition, float start, float weight)
    {
        if (transition <= 0) return 1;

        // Weight drops 1/ticks per tick. Example: with transition 0.2, ticks is 3, so dropping
        // from 1 to 0 takes 3 ticks.
        double from = Math.Clamp(start, 0, 1), ticks = Rate * (double)transition / 2;
        // The weight is floored at 0, so a fade never counts ticks below zero.
        double scaled = (from - Math.Max(0, weight)) * ticks;
        if (scaled <= 0) return 1;

        int whole = (int)Math.Floor(scaled);
        double result = 1;
        for (int n = 1; n <= whole; n++) result *= FadeFactor(from - n / ticks);
        double fraction = scaled - whole;
        return fraction <= 0
            ? result : result * Math.Pow(FadeFactor(from - (whole + 1) / ticks), fraction);
    }

    /// <summary>The fade tick factor: 1 − weight while the weight is positive, and 1 once it has run out.</summary>
    private static double FadeFactor(double weight) =>
        weight > 0 ? 1 - weight : 1;

    /// <summary>
    /// The fraction of what was left at <paramref name="from"/> that an animation plays while
    /// its weight falls to <paramref name="to"/>, having started at <paramref name="start"/>.
    /// </summary>
    public static float FadeStep(float transition, float start, float from, float to)
    {
        // Falling to zero or below plays nothing from what was left.
        if (to <= 0) return 0;
        // An instant fade plays the target weight's share directly.
        if (transition <= 0) return to;
        if (to >= from) return 0;

        // A missing or lower starting weight counts as though the fade began at from.
        if (float.IsNaN(start) || start < from) start = from;

        double spent = FadeRemaining(transition, start, from);
        return spent <= 0 ? 0 : (float)(1 - FadeRemaining(transition, start, to) / spent);
    }
}
