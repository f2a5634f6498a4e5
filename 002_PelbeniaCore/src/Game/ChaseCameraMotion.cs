using System.Numerics;

namespace Pelbenia.Core.Game;

/// <summary>
/// The chase camera: a horizontal distance filtered on a fixed 30 Hz tick, blended between the last two ticks and
/// collided against the level on every rendered frame.
/// </summary>
public sealed class ChaseCameraMotion
{
    /// <summary>The share of the distance from the command that each tick keeps.</summary>
    public const float SpringKeep = 0.5f;

    /// <summary>The most ticks one frame advances.</summary>
    public const int MaxTicksPerFrame = 8;

    /// <summary>A tick that moves the eye less than this (in metres) counts as still.</summary>
    public const float SettleEpsilon = 0.01f;

    /// <summary>
    /// Settled needs this many consecutive still ticks, and any moving tick resets the count.
    /// </summary>
    public const int SettleTicks = 3;

    /// <summary>
    /// At 30 Hz, Interval is 1/30 s.
    /// </summary>
    readonly FixedTickClock _clock = new(30d);

    Vector3 _tickEye;
    bool _hasTickEye;
    float _wantedBefore;
    float _wanted;
    Vector3 _lastFocus;
    float _lastHeading;
    bool _hasLast;
    int _stillTicks;

    public ChaseCameraMotion(float distance)
    {
        Reset(distance);
    }

    /// <summary>The horizontal distance, blended between the last two ticks' results.</summary>
    public float WantedDistance { get; private set; }

    /// <summary>Where the last tick put the eye after collision.</summary>
    public Vector3? TickEye => _hasTickEye ? _tickEye : null;

    public bool Settled => _hasTickEye && _stillTicks >= SettleTicks;

    /// <summary>Clears the count of still ticks.</summary>
    public void Unsettle() => _stillTicks = 0;

    /// <summary>
    /// Resets the filter and the spring to an unset state, seeded at <paramref name="distance"/>.
    /// </summary>
    public void Reset(float distance)
    {
        _hasTickEye = false;
        _wantedBefore = _wanted = WantedDistance = distance;
        _stillTicks = 0;
        _hasLast = false;
        _clock.Reset();
    }

    /// <summary>Hands the solver an eye it did not put there — loaded position state, or a scene that owns the view for a while.</summary>
    public void Seed(Vector3 eye, float horizontal)
    {
        _tickEye = eye;
        _hasTickEye = true;
        _wantedBefore = _wanted = WantedDistance = horizontal;
        _hasLast = false;
        _stillTicks = 0;
    }

    /// <summary>One rendered frame: advance the ticks, then collide the eye at the blended distance.</summary>
    public Vector3 Update<TCollision>(double dt, Vector3 focus, float heading, float distance, float height, TCollision collision)
        where TCollision : IChaseCameraCollision
    {
        int ticks = _clock.Advance(dt);

        // On the first update after Reset or Seed there is no previous frame, so every tick reads
        // the current focus and heading.
        if (!_hasLast)
        {
            _lastFocus = focus;
            _lastHeading = heading;
            _hasLast = true;
        }

        Vector3 previousFocus = _lastFocus;
        float previousHeading = _lastHeading;

        if (ticks > 0)
        {
            double last = Math.Max(0d, _clock.Phase);
            float swing = WrapAngle(heading - previousHeading);

            // Only the last MaxTicksPerFrame ticks run. The earlier ones are dropped, so the
            // spring never advances for them.
            for (int j = Math.Max(0, ticks - MaxTicksPerFrame); j < ticks; j++)
            {
                // The tick that lands last reads the command as it is now; the ticks before it read it as it
                // was one frame earlier, off how far into the frame each of them fell.
                double back = last + ((ticks - 1 - j) * _clock.Interval);
                // Example: dt 0.05, interval 1/30, phase 0.01 and 2 ticks. The last tick has back
                // 0.01 and weight 0.8; the one before has back about 0.043 and weight about 0.13.
                float weight = dt > 0d ? (float)Math.Clamp(1d - (back / dt), 0d, 1d) : 1f;

                Vector3 tickFocus = Vector3.Lerp(previousFocus, focus, weight);
                float tickHeading = previousHeading + (swing * weight);
                // Measured from the last collided eye, so a wall that pulled the eye in shortens
                // where the spring starts.
                float since = _hasTickEye ? Horizontal(_tickEye - tickFocus) : distance;

                // The previous tick's result is kept so the per-frame blend can interpolate
                // between the two.
                _wantedBefore = _wanted;
                _wanted = Spring(distance, since);

                Vector3 tickEye = collision.Collide(tickFocus, WantedEye(tickFocus, tickHeading, _wanted, height));
                // The squared threshold 1e-4 equals a 0.01 m move, the SettleEpsilon value.
                bool unchanged = _hasTickEye && Vector3.DistanceSquared(tickEye, _tickEye) < 1e-4f;
                _stillTicks = unchanged ? _stillTicks + 1 : 0;
                _tickEye = tickEye;
                _hasTickEye = true;
            }
        }

        _lastFocus = focus;
        _lastHeading = heading;

        // Phase is the time already spent toward the next tick. For example, phase 1/60 at 30 Hz
        // blends halfway between the last two results.
        float blend = (float)Math.Clamp(_clock.Phase / _clock.Interval, 0d, 1d);
        WantedDistance = _wantedBefore + ((_wanted - _wantedBefore) * blend);
        return collision.Collide(focus, WantedEye(focus, heading, WantedDistance, height));
    }

    /// <summary>Pulls <paramref name="current"/> toward <paramref name="distance"/>, keeping <see cref="SpringKeep"/> of the gap.</summary>
    public static float Spring(float distance, float current)
    {
        // Example: distance 4 and current 2 give 3, and the next tick gives 3.5.
        return distance + (SpringKeep * (current - distance));
    }

    /// <summary>The desired eye, <paramref name="height"/> above the focus and <paramref name="horizontal"/> from it.</summary>
    public static Vector3 WantedEye(Vector3 focus, float heading, float horizontal, float height)
    {
        return new Vector3(
            focus.X + (MathF.Sin(heading) * horizontal),
            focus.Y - (MathF.Cos(heading) * horizontal),
            focus.Z + height);
    }

    /// <summary>
    /// The heading whose view runs <paramref name="eye"/> → <paramref name="leader"/>, with a fallback direction of
    /// <c>(1, 0)</c> off a degenerate view vector.
    /// </summary>
    public static float ViewHeading(Vector3 eye, Vector3 leader)
    {
        float dx = leader.X - eye.X;
        float dy = leader.Y - eye.Y;
        if (MathF.Sqrt((dx * dx) + (dy * dy)) <= 1e-9f)
        {
            dx = 1f;
            dy = 0f;
        }

        // Heading 0 looks along +Y, which matches WantedEye placing the eye at -Y of the focus.
        return MathF.Atan2(-dx, dy);
    }

    static float Horizontal(Vector3 v)
    {
        return MathF.Sqrt((v.X * v.X) + (v.Y * v.Y));
    }

    /// <summary>Whichever representative of the angle is nearest zero, so a turn is never taken the long way round.</summary>
    static float WrapAngle(float a)
    {
        // The C# % keeps the dividend's sign, leaving a range of (-Tau, Tau), so one fold is
        // enough to reach [-Pi, Pi].
        a %= MathF.Tau;
        if (a > MathF.PI)
        {
            a -= MathF.Tau;
        }
        else if (a < -MathF.PI)
        {
            a += MathF.Tau;
        }

        return a;
    }
}
