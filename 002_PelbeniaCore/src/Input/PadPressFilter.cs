namespace Pelbenia.Core.Input;

/// <summary>
/// Holds a released pad button back for a moment, so a switch that chatters between a press and a
/// release is counted once.
/// </summary>
/// <remarks>
/// The game reads pad buttons by their edges, so a bouncing button would fire twice. Real presses
/// are further apart than the bounce window, so the window separates the two without being felt.
/// </remarks>
public sealed class PadPressFilter
{
    /// <summary>The window a release is held back for.</summary>
    public const double BounceWindow = 0.04;

    /// <summary>How many pads are kept apart; extra pads cannot bounce into one another.</summary>
    public const int MaxDevices = 16;

    /// <summary>How many buttons per pad are tracked.</summary>
    public const int MaxButtons = 128;

    public PadPressFilter()
    {
        // Negative infinity means never released, so the very first press is always passed.
        System.Array.Fill(_released, double.NegativeInfinity);
    }

    /// <summary>
    /// True when the edge should reach the game: a press that is not the end of a bounce, or a
    /// release that has been out long enough to be real.
    /// </summary>
    public bool Pass(int device, int button, bool pressed, double now)
    {
        // Devices or buttons out of range, including negative ones through the unsigned cast, are
        // passed without filtering.
        if ((uint)device >= MaxDevices || (uint)button >= MaxButtons)
        {
            return true;
        }

        // Each pad owns a run of 128 slots, so device 1 button 3 is slot 131.
        var slot = device * MaxButtons + button;

        if (pressed)
        {
            // Only a press straight after a release is a bounce.
            var gap = now - _released[slot];
            // A negative gap, such as from a clock that ran backwards, is not treated as a bounce.
            if (gap is >= 0d and < BounceWindow)
            {
                _dropping[slot] = true;
                LastGap = gap;
                return false;
            }

            return true;
        }

        // The press died inside the window: swallow the release too, or the game sees a release
        // it never saw a press for.
        if (_dropping[slot])
        {
            _dropping[slot] = false;
            return false;
        }

        // Only a passed release starts the window; a swallowed one leaves the earlier release time
        // in place.
        _released[slot] = now;
        return true;
    }

    /// <summary>How far apart the last dropped pair was, for the log.</summary>
    public double LastGap { get; private set; }

    /// <summary>Forgets a pad everywhere, so one left half-pressed on the way out is never taken for a bounce.</summary>
    public void Forget(int device)
    {
        if ((uint)device >= MaxDevices)
        {
            return;
        }

        // Only this pad's run of slots is reset, and the other pads keep their state.
        System.Array.Fill(_released, double.NegativeInfinity, device * MaxButtons, MaxButtons);
        System.Array.Clear(_dropping, device * MaxButtons, MaxButtons);
    }

    /// <summary>When each button last came up (<see cref="double.NegativeInfinity"/> until then).</summary>
    private readonly double[] _released = new double[MaxDevices * MaxButtons];

    /// <summary>Buttons whose press was swallowed, so their release is swallowed too.</summary>
    private readonly bool[] _dropping = new bool[MaxDevices * MaxButtons];
}
