namespace Pelbenia.Core.Game;

/// <summary>
/// A fixed-timestep clock: time is banked and spent only in whole steps of
/// <see cref="Interval"/>. A faster loop means more steps PER SECOND, never a
/// larger gap per step.
/// </summary>
public sealed class FixedTickClock
{
  private double _clock;

  public FixedTickClock(double hz = 30)
  {
    // No guard on hz: zero gives an infinite interval and the clock never yields a step.
    Interval = 1.0 / hz;
  }

  /// <summary>Seconds per tick — 1/30 by default.</summary>
  public double Interval { get; }

  /// <summary>
  /// Add <paramref name="dt"/> seconds to the clock and return how many whole
  /// <see cref="Interval"/> steps it now holds. Accumulation is NOT clamped
  /// here — clamping is the caller's decision. Returns 0 for a non-positive delta.
  /// </summary>
  public int Advance(double dt)
  {
    // A zero or backward delta never reduces the banked time.
    if (dt <= 0) return 0;
    _clock += dt;
    int steps = 0;
    //  The epsilon absorbs floating-point rounding, so a clock that arrives a few
    //  ulp short of a whole step still counts it.
    while (_clock >= Interval - 1e-9)
    {
      // Subtracting, rather than zeroing, carries the remainder into the next Advance so no time
      // is lost between calls.
      _clock -= Interval;
      steps++;
    }
    return steps;
  }

  /// <summary>Seconds of clock not yet spent on a tick.</summary>
  public double Phase => _clock;

  /// <summary>Drop the banked clock, so time spent paused or blocked is never
  /// banked and dumped as a burst of ticks.</summary>
  public void Reset() => _clock = 0;
}
