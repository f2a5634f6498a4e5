namespace Pelbenia.Core.Animation;

/// <summary>Which of a clip's event markers a span of its playback fires.</summary>
/// <remarks>
/// Markers sit at seconds through the clip. The caller decides how far a clip went this frame
/// and whether it wrapped round its length.
/// </remarks>
public static class AnimationEvents
{
    /// <summary>Fires each marker that normal playback crossed from <paramref name="from"/> to <paramref name="to"/>.</summary>
    public static void Crossed(
        IReadOnlyList<(float Time, string Name)> events, float from, float to, float length,
        bool wrapped, Action<string> fire)
    {
        if (events.Count == 0) return;
        // On a wrap, play runs from "from" up to the end, then from the start. The -1 lower bound
        // makes a marker at exactly 0 fire, since Fire excludes its lower bound.
        if (wrapped) { Fire(events, from, length, fire); Fire(events, -1, to, fire); }
        else Fire(events, from, to, fire);
    }

    /// <summary>
    /// Fires each marker a clip played in reverse crossed between <paramref name="from"/> and
    /// <paramref name="to"/>. A marker exactly at <paramref name="from"/> fires only when
    /// <paramref name="fresh"/>.
    /// </summary>
    public static void CrossedBackward(
        IReadOnlyList<(float Time, string Name)> events, float from, float to, float length,
        bool wrapped, bool fresh, Action<string> fire)
    {
        if (events.Count == 0) return;
        // Reverse play that wraps runs from "from" down to 0, then from the length down to "to".
        // The second part starts fresh, so a marker at the length fires.
        if (wrapped) { FireBackward(events, 0, from, fresh, fire); FireBackward(events, to, length, true, fire); }
        else FireBackward(events, to, from, fresh, fire);
    }

    private static void FireBackward(
        IReadOnlyList<(float Time, string Name)> events, float low, float high, bool highInclusive,
        Action<string> fire)
    {
        // An empty span fires nothing unless it is a single inclusive point.
        if (high < low || high == low && !highInclusive) return;
        for (int i = 0; i < events.Count; i++)
        {
            float time = events[i].Time;
            if (time >= low && (time < high || (highInclusive && time == high)))
                fire(events[i].Name);
        }
    }

    private static void Fire(
        IReadOnlyList<(float Time, string Name)> events, float from, float to, Action<string> fire)
    {
        // A span of zero or less fires nothing; a marker is fired once, at the end of the span it
        // lies in, because the end is inclusive and the start isn't.
        if (to <= from) return;
        for (int i = 0; i < events.Count; i++)
        {
            float time = events[i].Time;
            if (time > from && time <= to) fire(events[i].Name);
        }
    }
}
