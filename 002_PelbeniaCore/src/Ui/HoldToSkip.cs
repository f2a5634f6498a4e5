namespace Pelbenia.Core.Ui;

/// The "Press and HOLD to automatically advance" behaviour on the intro movies: a hold charges a progress bar
/// and only a completed hold skips, a quick tap does nothing. The prompt shows once a button press has been seen.
/// Releasing every held button before the hold completes resets the bar.
public sealed class HoldToSkip(float seconds = 1f)
{
    private int _held;

    public bool Prompted { get; private set; }
    public float Progress { get; private set; }
    public bool Done => Progress >= 1.0f;
    public bool Held => _held > 0;

    public void Press()
    {
        _held += 1;
        Prompted = true;
    }

    public void Release()
    {
        // An extra release is ignored instead of driving the count negative.
        if (_held > 0)
            _held -= 1;
        if (_held == 0 && !Done)
            Progress = 0f;
    }

    /// <param name="dt">Seconds since the last tick.</param>
    /// <returns>True on the tick the hold completes: play the skip then.</returns>
    public bool Update(float dt)
    {
        // Once Done, ticks stop returning true, so the skip fires only once and a later release
        // won't reset the bar.
        if (_held == 0 || Done)
            return false;
        Progress = Math.Min(1.0f, Progress + dt / seconds);
        return Done;
    }
}
