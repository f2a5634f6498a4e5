namespace Pelbenia.Core.World.Pazaak;

/// <summary>
/// Steps for a key held down: the first after <see cref="FirstDelay"/> seconds, then another
/// every <see cref="Interval"/> seconds until it is released.
/// </summary>
public sealed class AutoRepeat {
    private double _timer;

    public AutoRepeat(double firstDelay, double interval) {
        FirstDelay = firstDelay;
        Interval = interval;
    }

    public double FirstDelay { get; }
    public double Interval { get; }
    public int Held { get; private set; }

    public void Press(int held) {
        Held = held;
        _timer = FirstDelay;
    }

    public void Release() => Held = 0;

    /// <summary>Steps taken in <paramref name="dt"/> seconds.</summary>
    public int Tick(double dt) {
        if (Held == 0) {
            return 0;
        }
        _timer -= dt;
        int steps = 0;
        // A large dt yields several steps at once: delay 0.5, interval 0.1 and one tick of 0.75
        // give 3 steps.
        while (_timer < 0) {
            // A zero or negative interval never ends this loop.
            _timer += Interval;
            steps++;
        }
        return steps;
    }
}
