namespace Pelbenia.Core.World;

/// <summary>One-shot timers due at given game-clock times, in the order they were set.</summary>
public sealed class GameClockTimers
{
    private readonly List<(double Time, long Order, Action Action)> _timers = new();
    private long _order;

    /// <summary>How many are waiting.</summary>
    public int Count => _timers.Count;

    /// <summary>Runs <paramref name="action"/> once the game has reached <paramref name="time"/>.</summary>
    public void At(double time, Action action)
    {
        // The order number grows with every timer set and is kept with the timer, but ordering
        // comes from where it is inserted.
        var timer = (time, _order++, action);
        int lo = 0, hi = _timers.Count;
        while (lo < hi)
        {
            int mid = (lo + hi) >> 1;
            // Using <= puts a new timer after every one due at the same time, so equal times run
            // in the order they were set.
            if (_timers[mid].Time <= time)
            {
                lo = mid + 1;
            }
            else
            {
                hi = mid;
            }
        }

        _timers.Insert(lo, timer);
    }

    /// <summary>Runs <paramref name="action"/> the given number of game-clock seconds after <paramref name="now"/>.</summary>
    public void After(double now, double seconds, Action action) => At(now + seconds, action);

    /// <summary>Runs the timers due at or before <paramref name="now"/>, in order.</summary>
    public void Run(double now)
    {
        while (_timers.Count > 0 && _timers[0].Time <= now)
        {
            // The timer is removed before it runs, so an action that sets a new timer due by now
            // runs in this same call, and a throwing action is not retried.
            Action action = _timers[0].Action;
            _timers.RemoveAt(0);
            action();
        }
    }

    /// <summary>Forgets every timer.</summary>
    public void Clear() => _timers.Clear();
}
