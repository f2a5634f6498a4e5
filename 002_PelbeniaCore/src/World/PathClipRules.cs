using System.Numerics;

namespace Pelbenia.Core.World;

/// <summary>Rates and easing for the locomotion clips played along a path: the clip
/// rate follows the speed over the clip's authored loop distance.</summary>
public static class PathClipRules
{
    /// <summary>The floor the ease stays at.</summary>
    public const float MinEase = 0.1f;

    /// <summary>How fast the ease may rise, per second.</summary>
    public const float EaseInPerSecond = 2f;

    /// <summary>The speed share below which a run shows as a walk.</summary>
    public const float RunToWalkBelow = 0.5f;

    /// <summary>The share of the run loop distance below which a run speed shows as
    /// a walk.</summary>
    public const float RunShowsWalkShare = 0.37f;

    /// <summary>Below this speed a tick reads as standing still.</summary>
    public const float StillBelow = 0.0001f;

    /// <summary>With no movement for this long, the idle shows.</summary>
    public const float StillShowsIdleAfter = 0.033233333f;

    /// <summary>The ease for one step: full speed until within half the speed of the
    /// target, then a square-root settle less the ease-out lead, rising no faster than
    /// twice the step's time and never below the floor.</summary>
    public static float EaseFactor(float previous, float speed, float dt, float remaining)
    {
        var stop = speed * 0.5f;
        // Within half the speed of the target the ease follows the square root less the lead; for
        // speed 4, remaining 1 and dt 0.1, that is sqrt(0.5) minus 0.0667, about 0.64.
        var eased = remaining < stop
                ? (remaining / stop < 0.01f ? MinEase : MathF.Sqrt(remaining / stop))
                    - EaseOutLead(dt)
                : 1f;
        var formed = 2f * dt;
        // The rise is capped only while the previous ease is below 1; the ease may fall by any
        // amount in one step.
        if (previous < 1f && previous + formed <= eased)
        {
            eased = previous + formed;
        }

        return MathF.Max(eased, MinEase);
    }

    /// <summary>Half the step's time plus one sixtieth of a second.</summary>
    public static float EaseOutLead(float dt) => dt / 2f + 1f / 60f;

    /// <summary>The clip's rate for one speed: the speed times the clip length over the
    /// authored loop distance, scaled by the ease; 1 when that yields nothing.</summary>
    public static float Rate(float speed, float clipLength, float loopDistance, float ease)
    {
        var rate = loopDistance > 0 && clipLength > 0
            ? speed * clipLength / loopDistance * ease
            : 0f;
        // A zero rate, from a missing length or distance or from zero speed, plays at normal rate
        // rather than freezing the clip.
        return rate != 0f ? rate : 1f;
    }

    /// <summary>Whether a run step reads as a walk - its speed under RunShowsWalkShare
    /// of the run loop distance.</summary>
    public static bool RunShowsWalk(float runSpeed, float runLoopDistance) =>
        runSpeed < runLoopDistance * RunShowsWalkShare;

    /// <summary>Whether the walk shows: the run reads as a walk, or an uninjured
    /// creature moves at under half the server's speed factor.</summary>
    public static bool ShowsWalk(bool runShowsWalk, bool injured, float serverFactor) =>
        runShowsWalk || (!injured && serverFactor < RunToWalkBelow);

    /// <summary>Whether the walk shows: the run reads as a walk, or an uninjured
    /// creature moves at under half the run rate.</summary>
    public static bool ShowsWalkAtSpeed(bool runShowsWalk, bool injured, float speed, float runRate) =>
        runShowsWalk || (!injured && speed < RunToWalkBelow * runRate);

    /// <summary>The rate at full ease.</summary>
    public static float SpeedRate(float speed, float clipLength, float loopDistance) =>
        Rate(speed, clipLength, loopDistance, 1f);

    /// <summary>The phase carried from another clip onto one of the given length, in
    /// proportion to the other clip's progress; zero when there is no phase.</summary>
    public static float CarriedPhase(float otherTime, float otherLength, float length)
    {
        // A clip halfway through its length carries over to halfway through the new one; for 0.5
        // of 1 onto 0.8, the phase is 0.4.
        return otherTime > 0 && otherLength > 0 ? otherTime / otherLength * length : 0f;
    }
}

public readonly record struct PathStep(
    Vector3 Position,
    Vector2 Direction,
    PathStepStatus Status
);
