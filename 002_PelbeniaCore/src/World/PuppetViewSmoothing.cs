using System;
using System.Numerics;

namespace Pelbenia.Core.World;

/// <summary>How a controlled member's puppet is shown: the reported positions are averaged over <see cref="WindowSeconds"/>,
/// the shown position follows that mean with a critically damped spring and jumps when too far off, and the run/walk share is eased.</summary>
public sealed class PuppetViewSmoothing
{
    /// <summary>Span of the mean of the reported positions, in seconds.</summary>
    public const float WindowSeconds = 0.066666667f;

    /// <summary>Rate at which the view closes on the mean, 1/s.</summary>
    public const float FollowRate = 50f;

    /// <summary>Beyond this distance from the reported position the view jumps rather than glides.</summary>
    public const float SnapDistance = 1.5f;

    /// <summary>Time constant of the run share's easing, s.</summary>
    public const float ShareSeconds = 0.06f;

    /// <summary>
    /// Not used by the smoothing in this class.
    /// </summary>
    public const float ShareFloor = 0.02f;

    private readonly WindowMean _positions = new();
    private readonly WindowMean _running = new();

    private bool _started;
    private Vector3 _velocity;
    private float _share1;

    /// <summary>The shown position.</summary>
    public Vector3 Shown { get; private set; }

    /// <summary>Horizontal speed of the shown position, m/s.</summary>
    public float ShownSpeed { get; private set; }

    /// <summary>Eased share of running (0 walking, 1 running), from the reported gait.</summary>
    public float RunShare { get; private set; }

    /// <summary>Put the view at this spot with no travel estimate (first report of a puppet, or a jump).</summary>
    public void Snap(Vector3 at)
    {
        _started = true;
        _positions.Clear();
        Shown = at;
        _velocity = Vector3.Zero;
        ShownSpeed = 0;
    }

    /// <summary>Drop any view state (the puppet's been released; the next reported position is a fresh first one).</summary>
    public void Reset()
    {
        _started = false;
        _positions.Clear();
        _running.Clear();
        _velocity = Vector3.Zero;
        ShownSpeed = 0;
        _share1 = RunShare = 0;
    }

    /// <summary>Advance the view over <paramref name="dt"/> toward the member's new position.</summary>
    public Vector3 Step(Vector3 server, float dt)
    {
        // Also snaps on the very first step, so the spring never glides in from the origin.
        if (!_started || Vector3.DistanceSquared(server, Shown) > SnapDistance * SnapDistance)
            Snap(server);

        // A zero or negative dt leaves the view unchanged and adds no sample, which also avoids
        // dividing by dt below.
        if (dt <= 0)
            return Shown;

        // Reported positions are averaged, then the mean is chased by a critically damped spring: no overshooting.
        var target = _positions.Add(server, dt);
        var decay = MathF.Exp(-FollowRate * dt);
        var displacement = Shown - target;
        var carry = (_velocity + FollowRate * displacement) * dt;
        var before = Shown;
        Shown = target + (displacement + carry) * decay;
        // Speed uses X and Y only, so height changes from the mean do not register as speed.
        ShownSpeed = new Vector2(Shown.X - before.X, Shown.Y - before.Y).Length() / dt;
        // Uses the pre-decay carry, matching the exact critically damped solution for this step;
        // with FollowRate 50 and dt 1/60, decay ≈ 0.435.
        _velocity = (_velocity - FollowRate * carry) * decay;

        return Shown;
    }

    /// <summary>Advance the gait chooser.</summary>
    public float StepShare(bool running, float dt)
    {
        if (dt <= 0)
            return RunShare;

        // Mean of the chooser input, critically damped the same way the position is
        // (shown = target + displacement·e^(-dt/ShareSeconds)).
        var target = _running.Add(new Vector3(running ? 1 : 0, 0, 0), dt).X;
        var decay = MathF.Exp(-dt / ShareSeconds);
        var displacement1 = _share1 - target;
        var displacement = RunShare - target;
        // A second-order ease driven by the helper value _share1, clamped to 0..1 because the
        // combined term can leave that range.
        RunShare = System.Math.Clamp(target + (displacement + displacement1 * dt / ShareSeconds) * decay, 0f, 1f);
        _share1 = target + displacement1 * decay;
        return RunShare;
    }

    /// <summary>Time-weighted mean of a vector over the last <see cref="WindowSeconds"/>.</summary>
    private sealed class WindowMean
    {
        private const int Capacity = 256;

        private readonly Vector3[] _values = new Vector3[Capacity];
        private readonly float[] _spans = new float[Capacity];
        private int _head;
        private int _count;

        public void Clear()
        {
            _head = _count = 0;
        }

        /// <summary>Adds a value held for <paramref name="dt"/> seconds and returns the mean over the window.</summary>
        public Vector3 Add(Vector3 value, float dt)
        {
            // When the buffer is full, the new slot is the current head, so moving the head on
            // overwrites the oldest sample.
            var slot = (_head + _count) % Capacity;
            if (_count == Capacity)
                _head = (_head + 1) % Capacity; // full: drop the oldest
            else
                _count++;
            _values[slot] = value;
            _spans[slot] = dt;

            // Weight the samples newest-first.
            var sum = Vector3.Zero;
            var seconds = 0f;
            var used = 0;
            for (var i = _count - 1; i >= 0 && seconds < WindowSeconds; i--)
            {
                var index = (_head + i) % Capacity;
                // The oldest sample used is cut to fit the window: with 1/60 s frames, 4 samples
                // fill 0.0667 s.
                var part = MathF.Min(_spans[index], WindowSeconds - seconds);
                sum += _values[index] * part;
                seconds += part;
                used++;
            }

            // Forget what didn't fit: no revisiting it next frame.
            if (used < _count)
            {
                // Older samples beyond the window are dropped for good, even those only partly
                // counted this time.
                _head = (_head + _count - used) % Capacity;
                _count = used;
            }

            // Divides by the time actually covered, which is under the window while history is
            // short; the callers never pass a dt of zero or less, so the divisor is never zero.
            return sum / seconds;
        }
    }
}
