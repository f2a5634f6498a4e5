using System;
using System.Globalization;

namespace Pelbenia.Core.Automation;

/// <summary>One <c>wait</c> under execution, and what it sees of the clock.</summary>
/// <remarks>
/// Game time is what the world says passed, and it stops at a transition: the clock is the world's and the
/// next area is a different one, so the run reads nothing off it across the change.
/// </remarks>
public sealed class WaitRun
{
    private readonly long _startFrame;
    private object? _world;
    private double _lastWorldTime;
    private long _logCursor;

    /// <summary>The condition's measured values, formatted for the results line.</summary>
    public string Values { get; private set; } = "";

    public WaitRun(WaitCondition condition, IControlState state)
    {
        Condition = condition;
        _startFrame = state.Frame;
        // With no log the cursor starts at 0.
        _logCursor = state.Log?.WaitStart ?? 0;
        _world = state.WorldIdentity;
        _lastWorldTime = state.WorldTime;
    }

    public WaitCondition Condition { get; }

    /// <summary>Game seconds counted while the world stayed the same one.</summary>
    public double GameElapsed { get; private set; }

    /// <summary>Real seconds; the timeout is counted in these.</summary>
    public double RealElapsed { get; private set; }

    /// <summary>A route condition found its dialog route failed or gone.</summary>
    public bool Failed { get; private set; }

    /// <summary>Advances the run one frame and reports whether the condition is met.</summary>
    public bool Step(IControlState state, double realDelta, out bool timedOut)
    {
        // Real time accrues on every step, even across a world change, so the timeout always keeps
        // running.
        RealElapsed += realDelta;

        // World time is compared by identity: after a transition the new world's clock is never
        // diffed against the old one's, and that frame adds no game time.
        if (state.WorldIdentity == _world)
        {
            // A clock that runs backwards adds nothing rather than taking time off.
            GameElapsed += Math.Max(0, state.WorldTime - _lastWorldTime);
        }
        _world = state.WorldIdentity;
        _lastWorldTime = state.WorldTime;

        bool met;
        string values;
        if (Condition.Kind == WaitKind.Real)
        {
            met = RealMet(out values);
        }
        else
        {
            // The log cursor is passed by ref so the condition can advance it; a met log condition
            // then consumes up to this cursor.
            met = Condition.Evaluate(state, GameElapsed, state.Frame - _startFrame, ref _logCursor, out values);
        }
        Values = values;

        // A met log condition consumes the log up to its cursor, so the same line doesn't answer a second condition.
        if (met && Condition.Kind == WaitKind.Log)
        {
            state.Log?.Consume(_logCursor);
        }

        // A route condition reports its own verdict rather than waiting out its timeout.
        Failed = !met && Condition.Kind == WaitKind.Route && state.Route is not DialogRouteStatus { State: not DialogRouteState.Failed };

        // A met condition never reports a timeout, even on the frame the timeout is reached.
        timedOut = !met && RealElapsed >= Condition.TimeoutSeconds;
        return met;
    }

    private bool RealMet(out string values)
    {
        values = "real_elapsed=" + RealElapsed.ToString("0.###", CultureInfo.InvariantCulture);
        return RealElapsed >= Condition.Amount;
    }
}
