namespace Pelbenia.Core.Audio;

/// <summary>How the Ambient chunk's level multiplier moves toward its target.</summary>
public sealed class AmbientScaleRamp
{
    /// <summary>Game frames are clamped to this before they reach the ramp, which keeps a hitch from jumping it.</summary>
    public const float MaxStep = 0.1f;
    /// <summary>The ramp runs on its own fixed clock, advancing by the same 1/30 s step every time the accumulated frame time
    /// allows one.</summary>
    public const float TickSeconds = 1f / 30;
    public float Target { get; set; } = 1;
    public float Current { get; private set; } = 1;
    /// <summary>True when the last <see cref="Update"/> ran a step that left the value away from where its transition started.</summary>
    public bool Moving { get; private set; }
    private float _start = 1, _previousTarget = 1, _clock;
    /// <summary>Advances the ramp by the frame time. Each step moves the value by the step time times the distance from the
    /// transition's start to the target, and a new target restarts the transition from the current value.</summary>
    public float Update(float dt)
    {
        // Negative frame times add nothing and a long frame counts as 0.1 s, so one update runs at
        // most three steps.
        _clock += Math.Clamp(dt, 0, MaxStep);
        Moving = false;
        // The epsilon keeps the fixed steps summing to the interval despite float error.
        while (_clock >= TickSeconds - 1e-6f)
        {
            _clock = Math.Max(0, _clock - TickSeconds);
            Step(TickSeconds);
            // Checked after each step; the step that restarts a transition sets the start to the
            // current value, so it counts as not moving.
            Moving |= Current != _start;
        }
        return Current;
    }

    private void Step(float dt)
    {
        if (Target == Current) _start = Current;
        else
        {
            // Each step moves 1/30 of the start-to-target distance, so a whole transition takes
            // about a second whatever its size.
            Current += dt * (Target - _start);
            if (_start < Target) Current = Math.Min(Current, Target);
            else if (Target < _start) Current = Math.Max(Current, Target);
        }
        // The restart comes after this step's move, so the first step toward a new target still
        // uses the old start: going from 1 to 0.4 moves to 0.98, then steps of 0.58/30 follow, 31
        // steps in all.
        if (_previousTarget != Target) _start = Current;
        _previousTarget = Target;
    }
}

/// <summary>The ambient-area music level, scaled per room the PC is in.</summary>
public sealed class RoomAmbience
{
    private readonly AmbientScaleRamp _ramp;
    private IReadOnlyDictionary<string, float> Scales;
    public RoomAmbience(IReadOnlyDictionary<string, float> scales, AmbientScaleRamp? ramp = null)
    {
        Scales = scales;
        _ramp = ramp ?? new();
    }

    /// <summary>The multiplier the Ambient chunk's gain follows.</summary>
    public float Scale => _ramp.Current;
    /// <summary>True while the ramp moved on the last update.</summary>
    public bool Applies => _ramp.Moving;
    /// <summary>The last room the PC was reported in, kept while the PC is between rooms.</summary>
    public string? Room { get; private set; }
    /// <summary>
    /// Rooms absent from the table keep full level; matching follows the dictionary's own key
    /// comparer.
    /// </summary>
    public float ScaleOf(string room) => Scales.TryGetValue(room, out var scale) ? scale : 1;

    /// <summary><paramref name="room"/> null keeps the target while the PC is between rooms; the ramp advances regardless.</summary>
    public float Update(string? room, float dt)
    {
        if (room is not null) { Room = room; _ramp.Target = ScaleOf(room); }
        return _ramp.Update(dt);
    }
}

/// <summary>Drops a sound started again by the same object on the same frame, with the record cleared whenever the frame number
/// moves on.</summary>
public sealed class SameFrameSounds
{
    /// <summary>
    /// The resref compares case-insensitively, so "Foo" and "foo" from one object count as one
    /// sound.
    /// </summary>
    private readonly HashSet<(uint Object, string ResRef)> _started = new(new KeyComparer());
    private long _frame = long.MinValue;

    /// <returns>False when this (object, resref) was already started on this frame, true on the first play this frame.</returns>
    public bool TryStart(long frame, uint objectId, string resRef)
    {
        // Any change of frame number, forward or back, starts a fresh record.
        if (frame != _frame) { _started.Clear(); _frame = frame; }
        return _started.Add((objectId, resRef));
    }

    public void Clear() { _started.Clear(); _frame = long.MinValue; }

    private sealed class KeyComparer : IEqualityComparer<(uint Object, string ResRef)>
    {
        public bool Equals((uint Object, string ResRef) a, (uint Object, string ResRef) b) =>
            a.Object == b.Object && string.Equals(a.ResRef, b.ResRef, StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Must hash with the same case-insensitive rule Equals uses, or equal keys could land in
        /// different buckets.
        /// </summary>
        public int GetHashCode((uint Object, string ResRef) key) =>
            HashCode.Combine(key.Object, StringComparer.OrdinalIgnoreCase.GetHashCode(key.ResRef));
    }
}
