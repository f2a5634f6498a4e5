namespace Pelbenia.Core.Movies;

/// The in-cutscene skip button's behavior: Press arms a pending skip, and
/// Release, when the pending flag survived, reports the skip. Both ignore
/// taps before the guard time set by Begin.
public sealed class MovieSkipButton
{
    private bool _pressed;
    private double _guardUntil = double.NegativeInfinity;

    public void Begin(double now = 0, double guardSeconds = 0.0)
    {
        _pressed = false;
        // A zero or negative guard leaves the guard at negative infinity, so presses count
        // immediately.
        _guardUntil = guardSeconds > 0.0 ? now + guardSeconds : double.NegativeInfinity;
    }

    /// A press counts only once the guard time has passed.
    public void Press(double now = double.PositiveInfinity)
    {
        // The default time of positive infinity always passes the guard, so callers without a
        // clock are never blocked.
        if (now >= _guardUntil) _pressed = true;
    }

    /// Release arms the skip only if a counted press is pending and the guard
    /// time has passed. Consumes the pending click either way.
    public bool Release(double now = double.PositiveInfinity)
    {
        // Both press and release must clear the guard; a press during the guard never arms, so a
        // tap started before the guard ends is dropped.
        var armed = _pressed && now >= _guardUntil;
        _pressed = false;
        return armed;
    }
}
