using System;
using System.Numerics;

namespace Pelbenia.Core.Formats.Dialog;

/// <summary>
///   A fade a node starts, held for its lifetime.
///   <para>
///     The four fields are an effect type, a colour, a delay and a
///     length. Types 1 and 4 start clear and cover once the delay has
///     passed; every other set type starts covered and clears once the
///     delay has passed.
///   </para>
/// </summary>
public readonly record struct DialogFade(int Type, Vector3 Color, float Delay, float Length) {
    /// <summary>No fade — the overlay is clear for the whole node.</summary>
    public static readonly DialogFade None = new(0, default, 0f, 0f);

    public const float StartElapsed = 0.1f;

    public const float MaxFrame = 5f;

    /// <summary>Whether the node starts a fade at all.</summary>
    public bool IsSet => Type != 0;

    /// <summary>Build a fade from a node's fields. Type 0 is no fade.</summary>
    public static DialogFade Load(int type, Vector3 color, float delay, float length)
        => type switch {
            0 => None,
            // Types 1 and 2 carry no length: they switch at the delay.
            1 or 2 => new DialogFade(type, color, delay, Length: 0f),
            // Any other type keeps its length.
            _ => new DialogFade(type, color, delay, length)
        };

    /// <summary>
    ///   Whether the overlay is already up when the screen first draws.
    /// </summary>
    public bool StartsCovered => IsSet && Type is not (1 or 4);

    /// <summary>The covering alpha at <paramref name="elapsed"/> seconds
    /// into the node: held at its starting value until the delay has
    /// passed, then moving to the other end over the length.</summary>
    public float Alpha(float elapsed) {
        if (!IsSet) return 0f;
        var covered = StartsCovered;
        // The negated test also holds the starting value when elapsed is NaN.
        if (!(elapsed > Delay)) return covered ? 1f : 0f;
        // A length of 0 switches at once.
        var upward = Length > 0f ? (elapsed - Delay) / Length : float.PositiveInfinity;
        // A covered fade falls to 0 and a clear one rises to 1, each clamped once the length has
        // passed.
        return covered ? float.Max(1f - upward, 0f) : float.Min(upward, 1f);
    }

    /// <summary>Whether the fade is running at <paramref name="elapsed"/>
    /// seconds — after the node has started and before its delay and
    /// length have both passed.</summary>
    public bool IsRunning(float elapsed)
        => IsSet && elapsed > 0f && elapsed < Delay + Length;

    /// <summary>How long the fade still has to run, and <c>0</c> once it
    /// has finished or before it has begun.</summary>
    public float Remaining(float elapsed)
        => IsRunning(elapsed) ? Delay + Length - elapsed : 0f;
}
