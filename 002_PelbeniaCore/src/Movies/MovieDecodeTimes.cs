using System.Diagnostics;
using System.Globalization;

namespace Pelbenia.Core.Movies;

/// <summary>
/// What each step of a movie's decode costs, as wall clock: the numbers a decision about the decoder's pace is made from.
/// </summary>
/// <remarks>
/// A step that doesn't fit one frame's display time is the one that drops frames, and the totals alone don't say which
/// step that is. Kept in <see cref="Stopwatch"/> ticks and converted when reported, so the hot path doesn't pay for it each frame.
/// </remarks>
public sealed class MovieDecodeTimes
{
    private readonly object _gate = new object();
    /// <summary>
    /// One entry per frame in each list, all added under one lock, so index i in every list is the
    /// same frame.
    /// </summary>
    private readonly List<long> _sound = new List<long>(4096), _picture = new List<long>(4096), _convert = new List<long>(4096);

    public int Count { get { lock (_gate) return _picture.Count; } }

    /// <param name="sound">Reading the packet and decoding its sound.</param>
    /// <param name="picture">Decoding the video into planes.</param>
    /// <param name="convert">Turning the planes into RGBA.</param>
    internal void Add(long sound, long picture, long convert)
    {
        lock (_gate)
        {
            _sound.Add(sound);
            _picture.Add(picture);
            _convert.Add(convert);
        }
    }
    /// <summary>Median, p95 and max per step, in milliseconds: the median says what a frame costs beside another, the max and the p95 say why a pace that's <em>fine</em> leaves drops.</summary>
    public string Describe()
    {
        lock (_gate) return $"{_picture.Count} frames: decode {Stats(_picture)}, convert {Stats(_convert)}, sound {Stats(_sound)} ms (median/p95/max)";
    }
    private static string Stats(List<long> ticks)
    {
        double Ms(long t) => t * 1000.0 / Stopwatch.Frequency;
        if (ticks.Count == 0) return "-";
        // Sorting a copy leaves the per-frame order in the lists untouched.
        var sorted = ticks.ToArray();
        Array.Sort(sorted);
        // The p95 index is capped at the last element: with 10 frames, 10 × 0.95 gives index 9,
        // the maximum.
        return string.Create(CultureInfo.InvariantCulture, $"{Ms(sorted[sorted.Length / 2]):0.00}/{Ms(sorted[Math.Min(sorted.Length - 1, (int)(sorted.Length * 0.95))]):0.00}/{Ms(sorted[^1]):0.00}");
    }
}
