using System.Numerics;

namespace Pelbenia.Core.World;

/// <summary>
/// Case 0x09's landing edge, FUN_00410530's <c>(ClearPlayedAnimations || != 0x4fb4) &amp;&amp; != 0x4fba</c>: the id
/// moves while a jump clip plays and back on landing; the first-sight write draws nothing.
/// </summary>
public sealed class JumpLanding
{
    /// <summary>The staleness gate, O_3F50's <c>+ 0x134 &gt; 36.0</c> in squared feet: a held order's position is six feet off the body's.</summary>
    public const float GhostDistance = 6f;

    private bool _seen;
    private int _key;

    /// <summary>
    /// Whether the drawn pose is worth drawing ghost, FUN_0058bfc0's gate: the drawn position is set (not the scene
    /// reset's zero) and lies at least <see cref="GhostDistance"/> from the landing position.
    /// </summary>
    public static bool LeavesGhost(Vector3 drawn, Vector3 landing) =>
        drawn != Vector3.Zero && Vector3.DistanceSquared(drawn, landing) >= GhostDistance * GhostDistance;

    /// <summary>
    /// One frame's landing edge: the first key is only recorded, an unchanged key draws nothing and a changed key
    /// lands.
    /// </summary>
    public JumpDraw Step(int key)
    {
        // The first key is only recorded. It never lands, even if it differs from the field's
        // default of 0.
        if (!_seen)
        {
            _seen = true;
            _key = key;
            return JumpDraw.None;
        }

        if (key == _key)
        {
            return JumpDraw.None;
        }

        // Every change of key lands, whichever way it moves. Equal keys afterwards draw nothing
        // until the next change.
        _key = key;
        return JumpDraw.Land;
    }
}
