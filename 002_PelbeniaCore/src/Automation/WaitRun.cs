using System;
using System.Globalization;

namespace Pelbenia.Core.Automation;

/// <summary>
/// Evaluation state of one blocking wait across frames: game-time integration,
/// log cursor, and which condition is running. Every transition rule restarts
/// this, so nothing accumulated from the prior transition leaks in. One class
/// for the interpreter and the server, so both enforce identical wait semantics.
/// </summary>
public sealed class WaitRun
{
    private readonly long _startFrame;
    private object? _world;
    private double _lastWorldTime;
    private long _logCursor;

    public WaitRun(WaitCondition condition, IControlState state)
    {
        Condition = condition;
        _startFrame = state.Frame;
        _logCursor = state.Log?.WaitStart ?? 0;
        _world = state.WorldIdentity;
        _lastWorldTime = state.WorldTime;
    }

    public WaitCondition Condition { get; }

    /// <summary>Accumulated game seconds (frozen while the wall clock is held).</summary>
    public double GameElapsed { get; private set; }

    public double RealElapsed { get; private set; }
    public string Values { get; private set; } = "";

    /// <summary>
    /// A route wait whose route is gone or failed: the actor can never arrive, so
    /// only the real-time timeout would end this run. The caller fails it fast.
    /// </summary>
    public bool Failed { get; private set; }

    /// <summary>
    /// Advance one frame; returns true when the condition is met, out
    /// <paramref name="timedOut"/> when the real timeout elapsed first.
    /// </summary>
    public bool Step(IControlState state, double realDelta, out bool timedOut)
    {
        RealElapsed += realDelta;
        // Game time accumulates only while the same world stays loaded, so a world swap never
        // counts the jump between two worlds' clocks, and a clock that runs backwards adds
        // nothing.
        if (state.WorldIdentity == _world)
        {
            GameElapsed += Math.Max(0, state.WorldTime - _lastWorldTime);
        }

        _world = state.WorldIdentity;
        _lastWorldTime = state.WorldTime;

        string values;
        // A real-time wait is judged on wall seconds alone; every other kind gets game seconds and
        // the frame count since the run began.
        bool met = Condition.Kind == WaitKind.Real
            ? RealMet(out values)
            : Condition.Evaluate(state, GameElapsed, state.Frame - _startFrame,
                ref _logCursor, out values);
        Values = values;

        // A met log wait retires its lines here, and only here — the next wait starts
        // at that cursor. A wait that timed out leaves the rest of the batch unread, so
        // the lines that follow it are still there for the next thing that looks.
        if (met && Condition.Kind == WaitKind.Log)
        {
            state.Log?.Consume(_logCursor);
        }

        // This is re-evaluated every frame, so a route that reappears or recovers clears the flag
        // again.
        Failed = !met && Condition.Kind == WaitKind.Route
            && state.Route is null or { State: DialogRouteState.Failed };
        // The condition is checked before the timeout, so a wait met on the very frame its timeout
        // elapses counts as met.
        timedOut = !met && RealElapsed >= Condition.TimeoutSeconds;
        return met;
    }

    private bool RealMet(out string values)
    {
        values = "real_elapsed=" + RealElapsed.ToString("0.###", CultureInfo.InvariantCulture);
        return RealElapsed >= Condition.Amount;
    }
}
