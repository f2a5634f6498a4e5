namespace Pelbenia.Core.World;

/// <summary>
/// The playback order of one sound object's clips. Clips play in source order, shuffled when the
/// template is Random. At the end of the list a Continuous template wraps, reshuffling under
/// Random; otherwise the sequence ends. Interval and volume are spread by the template's
/// variations.
/// </summary>
public sealed class SoundSequence
{
    private SoundTemplate _t;
    private Random _rng;
    private List<string> _order;
    private int _next;

    public SoundSequence(SoundTemplate template, Random random) { _t = template; _rng = random; _order = new(); }

    /// <summary>True when the clip loops itself: a Looping template, or a Continuous one with a
    /// single clip and no interval.</summary>
    public bool LoopsClip => _t.Looping || (_t.Continuous && _t.Sounds.Count == 1 && _t.Interval == 0);

    /// <summary>A fresh pass: source order, reshuffled when the template is Random.</summary>
    public void Restart()
    {
        _order = _t.Sounds.ToList();
        if (_t.Random) Shuffle();
        _next = 0;
    }

    public string? NextClip()
    {
        // A template with no clips yields null on every call, even when it is Continuous.
        if (_order.Count == 0) return null;
        if (_next >= _order.Count)
        {
            // When a non-Continuous pass ends, the sequence keeps returning null until Restart is
            // called.
            if (!_t.Continuous) return null;
            // On wrap the same list is reshuffled, so one pass may end on the clip the next pass
            // starts with.
            if (_t.Random) Shuffle();
            _next = 0;
        }
        return _order[_next++];
    }

    /// <summary>Seconds until the next repetition: Interval in milliseconds, spread by up to
    /// ±IntervalVariation, never below zero. 0 when the template has no interval.</summary>
    public float NextInterval()
    {
        if (_t.Interval == 0) return 0;
        // Example: Interval 2000 and IntervalVariation 500 give a wait of 1.5 to 2.5 seconds.
        float ms = _t.Interval + Spread(_t.IntervalVariation);
        return Math.Max(0, ms) / 1000f;
    }

    /// <summary>The first wait before a repeating object's launches — the same draw as every
    /// period.</summary>
    public float FirstWait() => NextInterval();

    public int NextVolume(int volume)
    {
        // The spread is rounded before clamping. For example, volume 120 with variation 20 gives
        // 100 to 127 after the clamp.
        float v = volume + MathF.Round(Spread(_t.VolumeVariation));
        return (int)Math.Clamp(v, 0, 127);
    }

    private float Spread(int variation)
    {
        if (variation <= 0) return 0;
        // The spread is uniform over [-variation, variation]. A variation of zero or below takes
        // no random draw, so the RNG sequence is left untouched.
        double r = _rng.NextDouble() * 2 - 1;
        return (float)r * variation;
    }

    private void Shuffle()
    {
        // This is a Fisher–Yates shuffle: each position swaps with one at or below it, so every
        // ordering is equally likely.
        for (int i = _order.Count - 1; i > 0; i--)
        {
            int j = _rng.Next(i + 1);
            (_order[i], _order[j]) = (_order[j], _order[i]);
        }
    }
}
