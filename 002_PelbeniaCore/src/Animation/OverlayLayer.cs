namespace Pelbenia.Core.Animation;

/// <summary>
/// Arithmetic for a layered animation overlay: blend-in/out weights, fire-and-forget detection, and the
/// eased advance of a weighted overlay.
/// </summary>
public static class OverlayLayer
{
    /// <summary>
    /// How far past a non-looping overlay's end the catch-up step ran, so exactly that much of the step lands
    /// at the blend-out weight. Measured from the clip's end directly, because the composite's own current
    /// time is wrapped at the outer clip's length and is not the overlay's remaining time once the two
    /// differ. A step the overlay covered wholly after its end carries its whole length.
    /// </summary>
    public static float PastEnd(float time, float dt, float speed, float length)
    {
        var advanced = time + dt * speed;
        // Reverse playback ends at time 0, so the overshoot is advanced / speed; at speed 0 the
        // whole step counts as past the end.
        return Math.Clamp(speed > 0f ? (advanced - length) / speed
            : speed < 0f ? advanced / speed : dt, 0f, dt);
    }

    /// <summary>
    /// A weight as a frame applies it: clamped into [0, 1] and eased.
    /// </summary>
    public static float Eased(float weight)
    {
        var s = Math.Clamp(weight, 0f, 1f);
        // This is smoothstep: a weight of 0.5 gives 0.25 * 2 = 0.5, and 0.25 gives 0.0625 * 2.5 =
        // 0.156.
        return s * s * (3f - 2f * s); // s^2 * (3 - 2s)
    }

    /// <summary>
    /// How far the weighted animation advances over a step that starts at <paramref name="weight"/>: the
    /// eased curve integrated over the rise, and the full step once the weight has reached 1.
    /// </summary>
    /// <remarks>
    /// <c>transition &lt;= 0</c> advances the whole <paramref name="dt"/>.
    /// </remarks>
    public static float EasedAdvance(float weight, float dt, float transition)
    {
        if (transition <= 0f || weight >= 1f) return dt;
        var w = Math.Clamp(weight, 0f, 1f);
        var end = w + dt / transition;
        // When the rise finishes mid-step, the rest of the step after reaching 1 advances at full
        // rate.
        return end <= 1f
            ? transition * (EasedIntegral(end) - EasedIntegral(w))
            : transition * (EasedIntegral(1f) - EasedIntegral(w)) + (dt - (1f - w) * transition);
    }

    /// <summary>
    /// The eased curve's antiderivative (<see cref="EasedAdvance"/>).
    /// </summary>
    private static float EasedIntegral(float w) => w * w * w * (1f - 0.5f * w);

    /// <summary>
    /// Advances a weight by one frame of its own blend policy.
    /// </summary>
    /// <remarks>
    /// A fire-and-forget overlay at its end ramps down at 2x its rise, over the part of the step past the
    /// end (<paramref name="pastEnd"/>), and is spent at once when it has no transition. Otherwise the
    /// weight rises toward 1 at one transition's worth per second.
    /// </remarks>
    public static (float Weight, bool Spent) Step(float weight, bool fireAndForget, bool atEnd,
        float transition, float dt, float? pastEnd = null)
    {
        if (fireAndForget && atEnd)
        {
            if (transition <= 0f) return (0f, true);

            // Only the part of the step past the end ramps down, at twice the rise rate.
            weight -= 2f * Math.Clamp(pastEnd ?? dt, 0f, dt) / transition;
            return weight <= 0f ? (0f, true) : (weight, false);
        }

        if (weight < 1f)
            weight = transition > 0f ? MathF.Min(1f, weight + dt / transition) : 1f;
        return (weight, false);
    }
}
