namespace Pelbenia.Core.Game;

/// <summary>
/// A camera shake: random yaw and pitch offsets over a given duration, after an optional delay.
/// </summary>
public sealed class CameraShake
{
    private readonly Random _random;
    private readonly FixedTickClock _clock = new(30);

    /// <summary>Time left before the shake starts, in milliseconds.</summary>
    private double _delayMs;
    private double _remainingMs;
    private double _totalMs;
    private bool _fresh;

    public CameraShake(Random? random = null)
        => _random = random ?? new Random();

    /// <summary>This iteration's yaw offset, in radians.</summary>
    public float Yaw { get; private set; }

    /// <summary>This iteration's pitch offset, in radians.</summary>
    public float Pitch { get; private set; }

    /// <summary>Whether a shake is running.</summary>
    public bool Active => _remainingMs > 0.0;

    /// <summary>Whatever is left of the shake, in milliseconds.</summary>
    public double RemainingMs => _remainingMs;

    /// <summary>
    /// Starts a shake; a new one does nothing while one is still running with
    /// more left in it.
    /// </summary>
    public void Start(float delaySeconds, float durationSeconds)
    {
        double duration = Math.Truncate(durationSeconds * 1000.0);
        // The negated comparison also rejects NaN. Durations under 1 ms truncate to 0 and are
        // ignored. A shake at least as long as what is left replaces the running one, delay
        // included.
        if (!(duration > 0.0) || duration < _remainingMs)
            return;

        // _totalMs stays fixed for the whole shake and scales the envelope in Amplitude.
        _remainingMs = _totalMs = duration;
        _delayMs = Math.Max(0.0, Math.Truncate(delaySeconds * 1000.0));
        _fresh = true;
    }

    /// <summary>Ends the shake and zeroes the offsets.</summary>
    public void Cancel()
    {
        // _totalMs and _fresh are left as they are; Start sets both again.
        _remainingMs = _delayMs = 0.0;
        Yaw = Pitch = 0;
    }

    /// <summary>
    /// The height of the swing, in radians, at <paramref name="remainingMs"/> of
    /// <paramref name="totalMs"/>: up to 20 degrees, oscillating with a 30 ms period.
    /// </summary>
    public static float Amplitude(double remainingMs, double totalMs)
        => (float)(Math.Sin(2.0 * Math.PI * remainingMs / 30.0)
            * (Math.Cos(2.0 * Math.PI * remainingMs / totalMs) + 1.0)
            * 20.0 * Math.PI / 180.0);

    /// <summary>
    /// Advances the shake by <paramref name="dt"/> seconds; the offsets change only at
    /// the clock's ticks.
    /// </summary>
    public void Update(double dt)
    {
        // A zero, negative or NaN step changes nothing.
        if (_remainingMs <= 0.0 || !(dt > 0.0))
            return;

        double remainingDt = dt * 1000.0;
        if (_delayMs > 0.0)
        {
            // The delay consumes the step first, and whatever is left of the same step already
            // runs the shake.
            double wait = Math.Min(_delayMs, remainingDt);
            _delayMs -= wait;
            remainingDt -= wait;
            if (_delayMs > 0.0 || remainingDt <= 0.0)
                return;
        }

        // A step that would use up the rest ends the shake with zeroed offsets instead of one last
        // swing.
        if (remainingDt >= _remainingMs)
        {
            Cancel();
            return;
        }

        bool tick = _clock.Advance(remainingDt / 1000.0) > 0;
        // The first step after Start always draws offsets and restarts the clock, so ticks count
        // from the shake's start.
        if (_fresh)
        {
            _fresh = false;
            _clock.Reset();
            tick = true;
        }

        if (tick)
        {
            // The envelope cos + 1 runs from 2 down to 0 at the halfway point and back. With 1000
            // of 1000 ms left: sin(240°) ≈ −0.866, times 2, times 0.349 rad gives ≈ −0.605 rad.
            float amplitude = Amplitude(_remainingMs, _totalMs);
            // Each axis independently gets either −amplitude or 0, with even odds.
            Yaw = (_random.Next() & 1) == 0 ? -amplitude : 0f;
            Pitch = (_random.Next() & 1) == 0 ? -amplitude : 0f;
        }

        // Counted down after sampling, so each swing uses the time left at the start of the step.
        _remainingMs -= remainingDt;
    }
}
