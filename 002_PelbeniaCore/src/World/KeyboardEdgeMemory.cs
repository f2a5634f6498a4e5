using System.Numerics;

namespace Pelbenia.Core.World;

// Per-creature memory of keyboard movement between frames: the previous
// step's end, the recent move, the committed rounding side, the last
// refused search and the eased speed.
public sealed class KeyboardEdgeMemory
{
    /// <summary>
    /// Per frame lifecycle: Begin, then Allowed, then End.
    /// </summary>
    internal Vector2 LastEnd;
    internal bool Known;
    internal Vector2 RecentMove;
    internal float RecentStep;
    internal Vector2 Committed;
    internal Vector2 CommitInput;
    // Seconds since the committed side was chosen.
    internal float SinceRound;
    internal bool Failed;
    internal bool FailedBoth;
    internal bool Rounded;                 // previous frame was rounded
    internal Vector2 FailedAt;             // origin and direction of a refused search
    internal Vector2 FailedDirection;
    internal float Speed;                  // landed speed of the previous frame
    internal bool Easing;                  // previous frame allowed less than asked
    internal Vector2 Velocity;             // landed velocity of the previous frame
    internal bool Turned;                  // previous frame accepted a turned step
    private float _easedEnd;

    /// <summary>
    /// Smoothing factor with a 0.08 s time constant; a 1/30 s frame gives about 0.34.
    /// </summary>
    internal float Weight(float dt) =>
        1 - MathF.Exp(-MathF.Max(dt, 0) / 0.08f);

    // Distance allowed this frame while speed eases up toward the request.
    internal float Allowed(float length, float dt)
    {
        // No time or no motion: the full length is allowed and the speed carried over.
        if (dt <= 0 || length <= 0)
        {
            _easedEnd = Speed;
            return length;
        }

        float request = length / dt;
        if (Speed >= request)
        {
            _easedEnd = request;
            return length;
        }

        const float constant = KeyboardSlide.EaseTime;
        float settle = 1 - MathF.Exp(-dt / constant);
        // Speed approaches the request exponentially; the allowed distance integrates that curve
        // over the frame.
        _easedEnd = Speed + (request - Speed) * settle;
        return Math.Clamp(length - (request - Speed) * constant * settle, 0, length);
    }

    internal void Begin(Vector2 from, Vector2 delta, float dt)
    {
        // Continuity within 0.01 keeps the memory; a jump or first use resets it to this input.
        if (Known && Vector2.DistanceSquared(from, LastEnd) < 0.0001f)
        {
            return;
        }

        Known = true;
        RecentMove = delta;
        RecentStep = delta.Length();
        Committed = Vector2.Zero;
        Failed = false;
        Speed = dt > 0 ? delta.Length() / dt : 0;
        Easing = false;
        Velocity = dt > 0 ? delta / dt : Vector2.Zero;
        Turned = false;
    }

    internal void End(Vector2 from, Vector2 to, float step, float dt, float allowed)
    {
        float w = Weight(dt);
        RecentMove = Vector2.Lerp(RecentMove, to - from, w);
        RecentStep = float.Lerp(RecentStep, step, w);
        LastEnd = to;

        SinceRound += dt;
        // Commitment lapses after CommitHold seconds.
        if (SinceRound > 0.3f) Committed = Vector2.Zero;

        float distance = Vector2.Distance(from, to);
        float rate = dt > 0 ? distance / dt : 0;
        // A full eased step takes the eased speed so easing continues; otherwise the speed landed
        // is used.
        Speed = Easing && distance >= allowed * 0.999f ? _easedEnd : rate;

        Velocity = dt > 0 ? (to - from) / dt : Vector2.Zero;

        if (Easing && !Rounded && !Turned)
        {
            if (dt <= 0 || Speed >= step / dt * 0.999f)
            {
                Easing = false;
            }
        }
    }
}
