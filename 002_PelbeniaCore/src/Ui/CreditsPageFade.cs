namespace Pelbenia.Core.Ui;

/// The Credits page's own fade timing: the page fades in, holds, fades out and stays blank for a moment before the
/// next pass, so two banners never burn into each other's letters.
public sealed class CreditsPageFade
{
    /// <summary>
    /// HoldUntil and BlankUntil are counted from the start of their own phase, so one pass lasts 3
    /// + 2 = 5 seconds. FadeSeconds is 1, which lets elapsed time serve directly as alpha.
    /// </summary>
    public const float FadeSeconds = 1f, HoldUntil = 3f, BlankUntil = 2f;
    private float _t;
    private bool _in = true;
    public float Alpha { get; private set; }
    public void Reset() { _t = 0f; _in = true; Alpha = 0f; }

    /// Advances the cycle. True when the content should be swapped: pass over, fade-in restarted.
    public bool Update(float dt)
    {
        _t += dt;
        if (_in)
        {
            // Alpha equals _t only because the fade lasts exactly one second. If FadeSeconds
            // changes, this line needs to divide by it.
            Alpha = _t < FadeSeconds ? _t : 1f;
            if (_t >= HoldUntil)
            {
                // Leftover time is carried into the next phase instead of being reset, so a long
                // dt doesn't stretch the cycle. A dt longer than a whole phase still moves only
                // one phase per call.
                _t -= HoldUntil;
                _in = false;
            }
            return false;
        }
        Alpha = _t < FadeSeconds ? 1f - _t : 0f;
        if (_t < BlankUntil)
            return false;
        _t -= BlankUntil;
        _in = true;
        return true;
    }
}
