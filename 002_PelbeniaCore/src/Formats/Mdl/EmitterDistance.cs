using System;
using System.Collections.Generic;
using System.Numerics;

namespace Pelbenia.Core.Formats.Mdl;

/// <summary>
/// A spawn position with the chord it was born from.
///
/// <para>
/// <see cref="Start"/> is the chord start, <see cref="Origin"/> the chord's
/// end point.
/// </para>
/// </summary>
public readonly record struct DistancePlacement(
    Vector3 Position,
    Vector3 Start,
    Vector3 Origin);

/// <summary>
/// Path-distance spawning.
///
/// <para>
/// Particles are spawned at a fixed spacing along each chord of the
/// emitter's path, carrying the unused part forward:
/// </para>
///
/// <code>
/// chord  = position - prev + remainder
/// amount = floor(|chord| * rate)
/// start  = prev - remainder
/// remainder = chord - direction * (amount / rate)
/// </code>
/// </summary>
public static class EmitterDistance
{
    /// <summary>
    /// Opens the chord from <paramref name="previous"/> to
    /// <paramref name="position"/> plus <paramref name="remainder"/>, returns
    /// how many particles fit on it at <paramref name="birthRate"/> per unit,
    /// and keeps only the overage beyond the last whole interval in
    /// <paramref name="remainder"/>.
    /// </summary>
    public static int Chord(
        Vector3 previous, Vector3 position,
        ref Vector3 remainder,
        float birthRate,
        out Vector3 start,
        out Vector3 direction)
    {
        var chord = position - previous + remainder;

        float length = chord.Length();
        // Truncation: a 2.5-unit chord at 2 per unit gives 5; at 0.9 per unit, 2.
        int emitted = length > 0 ? (int)(length * birthRate) : 0;

        direction = length > 0 ? chord / length : Vector3.Zero;
        // Subtracting the remainder moves the start back so spacing continues across chords.
        start = previous - remainder;

        double lead = emitted / birthRate;
        // Chord 2.5 at rate 0.9: 2 particles use 2.222, leaving 0.278 along the direction.
        remainder = chord - direction * (float)lead;
        return emitted;
    }

    /// <summary>
    /// The <paramref name="k"/>-th (1-based) particle on the chord starting at
    /// <paramref name="start"/>: k intervals of 1 / <paramref name="birthRate"/>
    /// down the direction.
    /// </summary>
    public static Vector3 Place(Vector3 start, Vector3 direction, int k, float birthRate)
        => start + direction * (k / birthRate);
}

/// <summary>
/// Distance spawner that follows the owner's sampled position on 30 Hz ticks.
///
/// <para>
/// The last three samples are kept; each owed tick opens a chord from the
/// previous tick's position to the path position at that tick, and
/// particles are placed along it. A shift of the model moves the stored
/// history with it.
/// </para>
/// </summary>
public struct DistanceSpawn
{
    private Vector3 _remainder;

    private Vector3 _stepPosition;
    private Vector3 _p0, _p1, _p2;
    private double _t0, _t1, _t2;
    private int _samples;

    private double _time;
    private double _clock;

    /// <summary>The chord remainder carried to the next segment.</summary>
    public readonly Vector3 Remainder => _remainder;

    /// <summary>Clears the sampled position history and the remainder.</summary>
    public void Reset() => this = default;

    /// <summary>
    /// Advances one simulation update and fills
    /// <paramref name="placements"/> with the spawn positions, in birth
    /// order, at most <paramref name="max"/> of them.
    /// </summary>
    public void Advance(float dt, Vector3 position, Vector3 modelShift, float birthRate,
        List<DistancePlacement> placements, int max)
    {
        placements.Clear();

        if (_samples == 0)
        {
            // The first sample only records the position.
            _p2 = position;
            _t2 = 0;
            _samples = 1;
            _stepPosition = position;
            _time = 0;
            _clock = 0;
            return;
        }

        // History is moved with the model so a shift does not appear as a chord.
        _stepPosition += modelShift;
        _p0 += modelShift;
        _p1 += modelShift;
        _p2 += modelShift;

        // A zero-length step only replaces the newest sample; no time advances and nothing spawns.
        if (dt <= 0f)
        {
            _p2 = position;
            return;
        }

        _time += dt;
        _p0 = _p1;  _t0 = _t1;
        _p1 = _p2;  _t1 = _t2;
        _p2 = position;  _t2 = _time;
        // Older samples rotate out; at most three are kept for the quadratic path.
        _samples = Math.Min(_samples + 1, 3);

        int emitted = EmitterClock.Ticks(ref _clock, dt);

        // Per tick, not once per grant.
        for (int i = 0; i < emitted; i++)
        {
            double renderTime = _time - _clock
                - (emitted - 1 - i) / (double)EmitterClock.Rate;

            // Only the newest tick can sit on the newest sample.
            Vector3 target = i == emitted - 1 && _clock < 1e-6
                ? position
                : PathAt(renderTime);

            if (birthRate > 0)
            {
                int births = EmitterDistance.Chord(
                    _stepPosition, target,
                    ref _remainder,
                    birthRate,
                    out var chordStart, out var direction);
                // Particles beyond max are dropped, yet the remainder has already consumed them.
                for (int k = 1; k <= births && placements.Count < max; k++)
                    placements.Add(new(
                        EmitterDistance.Place(chordStart, direction, k, birthRate),
                        chordStart,
                        target));
            }

            // The next tick's chord starts where this one ended, even with no birth rate.
            _stepPosition = target;
        }
    }

    /// <summary>
    /// The path position at <paramref name="time"/>: the newest sample while
    /// fewer than two are usable, linear between the last two while fewer
    /// than three are, otherwise quadratic through all three.
    /// </summary>
    private readonly Vector3 PathAt(double time)
    {
        // Equal or reversed sample times fall back to avoid dividing by zero.
        if (_samples < 2 || _t2 <= _t1)
            return _p2;

        if (_samples < 3 || _t1 <= _t0)
        {
            float s = (float)((time - _t1) / (_t2 - _t1));
            return Vector3.Lerp(_p1, _p2, s);
        }

        // Lagrange weights through (t0,p0), (t1,p1), (t2,p2); they sum to one.
        double l0 = (time - _t1) * (time - _t2) / ((_t0 - _t1) * (_t0 - _t2));
        double l1 = (time - _t0) * (time - _t2) / ((_t1 - _t0) * (_t1 - _t2));
        double l2 = (time - _t0) * (time - _t1) / ((_t2 - _t0) * (_t2 - _t1));
        return _p0 * (float)l0 + _p1 * (float)l1 + _p2 * (float)l2;
    }
}
