using System;
using System.Numerics;

namespace Pelbenia.Core.Formats.Mdl;

/// <summary>
/// Motion math of the tail-weighted model emitters. A "speed blur" particle
/// is one long slot: its past part is no stale positions but a tail weight.
/// </summary>
public static class EmitterStreak
{
    /// <summary>
    /// The size relative to the length of the (a, b) pair, never more
    /// than 1. A zero length counts as 1.
    /// </summary>
    public static float TailFade(float size, float a, float b)
    {
        // The length of the (a, b) pair; a size equal to that length gives a fade of 1.
        var length = MathF.Sqrt(a * a + b * b);
        // Guards the division below, so a zero pair yields the size itself, capped at 1.
        if (length == 0f) length = 1f;

        return MathF.Min(size / length, 1f);
    }

    /// <summary>
    /// How far ahead of its position a spawn's particles reach: the scaled
    /// emitter height over four.
    /// </summary>
    public static float EndReach(float sizeY, float scale)
        => sizeY * scale / 4f;

    /// <summary>
    /// The span of the present part: the blur length, never below one tick.
    /// </summary>
    public static float Span(float blurLength)
        => MathF.Max(blurLength, 1f / 30f);

    /// <summary>
    /// The step per advance: min(elapsed, span) over the span.
    /// </summary>
    public static float TailStep(float dt, float blurLength)
    {
        // Span never drops below 1/30, so the division below cannot be by zero.
        var span = Span(blurLength);
        // Example: dt 0.05 with blur 0.1 gives 0.5; any dt of a span or more gives exactly 1.
        return MathF.Min(dt, span) / span;
    }

    /// <summary>
    /// When the step exceeds one span, the tail lies between the old and the
    /// new head at a weight of one minus span over the step. Null when the
    /// step is within one span.
    /// </summary>
    public static Vector3? TailAfterMove(Vector3 oldHead, Vector3 newHead, float dt, float blurLength)
    {
        var span = Span(blurLength);
        // Within one span the tail position needs no correction.
        if (dt <= span) return null;

        // Example: span 0.1 and dt 0.4 place the tail three quarters of the way from the old head
        // to the new one.
        return oldHead + (newHead - oldHead) * (1f - span / dt);
    }
}
