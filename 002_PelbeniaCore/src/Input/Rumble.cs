using System.Globalization;
using Pelbenia.Core.Formats.TwoDA;

namespace Pelbenia.Core.Input;

/// <summary>
/// One pattern's curve for one motor: knots at increasing times, the motor's magnitude at
/// each, and the magnitude between them interpolated linearly.
/// </summary>
public sealed class RumbleCurve
{
    private readonly float[] _times;
    private readonly float[] _values;

    public RumbleCurve(float[] times, float[] values)
    {
        // Times and values are read pairwise by index, so a length mismatch would read past one
        // array.
        if (times.Length != values.Length)
            throw new ArgumentException("a rumble curve needs one value per time");
        _times = times;
        _values = values;
    }

    public int Count => _times.Length;
    public float Time(int i) => _times[i];
    public float Value(int i) => _values[i];
    /// <summary>
    /// An empty curve counts as ending at 0, so it never keeps a pattern alive.
    /// </summary>
    public float LastTime => _times.Length == 0 ? 0f : _times[^1];

    /// <summary>
    /// What this motor should be at <paramref name="t"/> seconds in. Past the last knot the
    /// motor is stopped, unless the pattern loops, in which case the time wraps.
    /// </summary>
    public float Evaluate(double t, bool looping)
    {
        if (_times.Length == 0) return 0f;
        double end = _times[^1];
        if (t > end)
        {
            // A looping curve whose last knot is at or before 0 has no period to wrap by, so it is
            // silent.
            if (!looping || end <= 0) return 0f;
            // Wraps into (0, end]: with end 2 and t 5, ceil(1.5) is 2, so t becomes 1.
            t -= end * Math.Ceiling(t / end - 1.0);
            // Rounding can leave the time just outside (0, end]; bring it back in.
            while (t > end) t -= end;
            while (t <= 0) t += end;
        }
        // Knots are searched in order and a time matches [t_i, t_i+1), so the last knot's own time
        // and any time before the first knot fall through to 0.
        for (int i = 0; i + 1 < _times.Length; i++)
        {
            if (t >= _times[i] && t < _times[i + 1])
                return (float)(_values[i] + (_values[i + 1] - _values[i]) * (t - _times[i])
                    / (_times[i + 1] - _times[i]));
        }
        return 0f;
    }

    public static readonly RumbleCurve Empty = new(Array.Empty<float>(), Array.Empty<float>());
}

/// <summary>
/// One pattern: its curves for the two motors and whether it loops.
/// </summary>
public sealed record RumblePattern(
    int Id,
    string Label,
    bool Looping,
    RumbleCurve Left,
    RumbleCurve Right)
{
    /// <summary>
    /// Whether the pattern is over: a looping one never is, any other once both curves
    /// have run out.
    /// </summary>
    public bool Ended(double t) => !Looping && t >= Math.Max(Left.LastTime, Right.LastTime);
}

/// <summary>
/// The rumble pattern table: the 2DA's rows in load order, so the index is the identity.
/// </summary>
public sealed class RumblePatterns
{
    /// <summary>
    /// The most samples one motor of a pattern is read with.
    /// </summary>
    public const int MaxSamples = 7;

    private readonly RumblePattern[] _patterns;

    public RumblePatterns(RumblePattern[] patterns) => _patterns = patterns;

    public int Count => _patterns.Length;
    public RumblePattern this[int id] => _patterns[id];
    public bool Contains(int id) => id >= 0 && id < _patterns.Length;

    public string LabelOf(int id) => Contains(id) ? _patterns[id].Label : id.ToString(CultureInfo.InvariantCulture);

    public static RumblePatterns Load(TwoDATable? table)
    {
        if (table is null) return None;
        var patterns = new RumblePattern[table.RowCount];
        for (int row = 0; row < table.RowCount; row++)
        {
            // The row index becomes the id, so Contains and the indexer depend on rows staying in
            // load order.
            patterns[row] = new RumblePattern(
                row,
                table.GetString(row, "label") ?? "",
                (table.GetInt(row, "looping") ?? 0) != 0,
                Curve(table, row, 'l'),
                Curve(table, row, 'r'));
        }
        return new RumblePatterns(patterns);
    }

    private static RumbleCurve Curve(TwoDATable table, int row, char side)
    {
        // The sample count is clamped to what one motor can hold.
        int samples = Math.Clamp(table.GetInt(row, side + "samples") ?? 0, 0, MaxSamples);
        if (samples == 0) return RumbleCurve.Empty;
        var times = new float[samples];
        var values = new float[samples];
        for (int i = 0; i < samples; i++)
        {
            string suffix = (i + 1).ToString(CultureInfo.InvariantCulture);
            // Columns are numbered from 1, as in "ltime1" or "rmagnitude7"; a missing cell reads
            // 0.
            times[i] = table.GetFloat(row, side + "time" + suffix) ?? 0f;
            values[i] = table.GetFloat(row, side + "magnitude" + suffix) ?? 0f;
        }
        return new RumbleCurve(times, values);
    }

    public static readonly RumblePatterns None = new(Array.Empty<RumblePattern>());
}

/// <summary>
/// The current state of the two motors: queued patterns advance each frame and each motor
/// takes the strongest magnitude among them.
/// </summary>
public sealed class Rumble
{
    public const int CriticalHitPattern = 20;

    /// <summary>
    /// The default distance beyond which a cue's pattern is not queued.
    /// </summary>
    public const float DefaultCutOff = 10.0f;

    /// <summary>
    /// How far past a creature's silent distance its footstep is still heard.
    /// </summary>
    public const float FootstepAudibleMargin = 2f;

    private readonly System.Func<double> _clock;
    private readonly List<Entry> _active = new();

    /// <param name="clock">
    /// The seconds a pattern is read at; real time when none is given.
    /// </param>
    public Rumble(RumblePatterns patterns, System.Func<double>? clock = null)
    {
        Patterns = patterns;
        _clock = clock ?? RealSeconds;
    }

    private static double RealSeconds()
        => (double)System.Diagnostics.Stopwatch.GetTimestamp() / System.Diagnostics.Stopwatch.Frequency;

    public RumblePatterns Patterns { get; }

    /// <summary>The magnitudes this frame ended at, 0..1. The pad half reads these.</summary>
    public float Left { get; private set; }
    public float Right { get; private set; }

    /// <summary>
    /// Whether the last update was held, either blocked by the caller or given no time.
    /// </summary>
    public bool Blocked { get; private set; }

    /// <summary>Queued patterns still affecting the motors, for the diagnostic file.</summary>
    public int ActiveCount => _active.Count;

    /// <summary>An active pattern for the diagnostic file as (Id, elapsed seconds).</summary>
    public (int Id, double Time) Active(int i) => (_active[i].Pattern, _active[i].Time);

    /// <summary>
    /// Where a cue is heard from, set by the caller before each <see cref="Update"/>.
    /// </summary>
    public System.Numerics.Vector3? Listener { get; set; }

    /// <summary>
    /// Receives a line for each queue and stop decision, when set.
    /// </summary>
    public System.Action<string>? Trace { get; set; }

    /// <summary>
    /// Queues a pattern and returns 1 when it was queued, 0 when it was refused. A looping
    /// pattern already active is neither queued again nor reset.
    /// </summary>
    public int Queue(int pattern, string why = "script")
    {
        int wrote = 0;
        if (Patterns.Contains(pattern))
        {
            // A non-looping pattern can be queued again while active, giving duplicate entries
            // that each run from their own start.
            if (!Patterns[pattern].Looping || !IsActive(pattern))
            {
                _active.Add(new Entry { Pattern = pattern, JustQueued = true, QueuedAt = _clock() });
                wrote = 1;
            }
        }
        // A refused id may lie outside the table, so LabelOf prints the number itself.
        Trace?.Invoke($"[trace] rumble queue {pattern} ({Patterns.LabelOf(pattern)}) by {why}: {(wrote == 1 ? "queued" : "refused")}, {_active.Count} active");
        return wrote;
    }

    /// <summary>
    /// Removes the first active entry of a pattern. Returns 1 when one was removed, 0 when
    /// none was active.
    /// </summary>
    public int Stop(int pattern)
    {
        for (int i = 0; i < _active.Count; i++)
        {
            if (_active[i].Pattern != pattern) continue;
            // Only the first match is removed; duplicates of a non-looping pattern stay active.
            _active.RemoveAt(i);
            Trace?.Invoke($"[trace] rumble stop {pattern} ({Patterns.LabelOf(pattern)}): removed, {_active.Count} active");
            return 1;
        }
        Trace?.Invoke($"[trace] rumble stop {pattern} ({Patterns.LabelOf(pattern)}): not active");
        return 0;
    }

    public void Clear()
    {
        _active.Clear();
        Left = Right = 0f;
    }

    public bool IsActive(int pattern)
    {
        for (int i = 0; i < _active.Count; i++) if (_active[i].Pattern == pattern) return true;
        return false;
    }

    /// <summary>
    /// Advances the patterns and settles the motors for this frame. A blocked frame, or one
    /// that was given no time, leaves the patterns where they were and the motors at rest.
    /// </summary>
    public void Update(double dt, bool blocked)
    {
        double now = _clock();
        // Motors are zeroed before the blocked check, so a blocked frame leaves them at rest while
        // entries keep their times.
        Left = Right = 0f;
        Blocked = blocked || dt <= 0;
        if (Blocked) return;
        // Walking backwards lets RemoveAt drop ended entries without skipping the next one.
        for (int i = _active.Count - 1; i >= 0; i--)
        {
            var entry = _active[i];
            if (entry.JustQueued)
            {
                // A new entry starts at the time since it was queued, but no more than
                // this frame's.
                entry.JustQueued = false;
                // Lets a pattern queued mid-frame start part-way; with dt 0.016 and a queue 0.01 s
                // ago it starts at 0.01.
                entry.Time = Math.Clamp(now - entry.QueuedAt, 0, dt);
            }
            else
            {
                entry.Time += dt;
            }
            var pattern = Patterns[entry.Pattern];
            if (pattern.Ended(entry.Time))
            {
                _active.RemoveAt(i);
                continue;
            }
            // Entry is a struct, so the changed copy must be written back or its time would not
            // advance.
            _active[i] = entry;

            // Each motor keeps the larger magnitude of all the patterns.
            Left = Math.Max(Left, pattern.Left.Evaluate(entry.Time, pattern.Looping));
            Right = Math.Max(Right, pattern.Right.Evaluate(entry.Time, pattern.Looping));
        }
    }

    /// <summary>
    /// Whether <paramref name="source"/> is no farther than <paramref name="cutOff"/> from
    /// <paramref name="reference"/>.
    /// </summary>
    public static bool WithinCutOff(System.Numerics.Vector3 source, System.Numerics.Vector3 reference,
        float cutOff)
        => System.Numerics.Vector3.DistanceSquared(source, reference) <= cutOff * cutOff;

    /// <summary>
    /// The point a cue is heard from: the listener's position while in conversation and one
    /// is known, otherwise the player creature's. Nothing when there is no player creature.
    /// </summary>
    public static System.Numerics.Vector3? Reference(
        System.Numerics.Vector3? playerCreature, bool inConversation,
        System.Numerics.Vector3? listener)
        => playerCreature is { } player
            ? inConversation && listener is { } them ? them : player
            : null;

    /// <summary>
    /// Whether a creature's footfall is heard at <paramref name="listener"/>: within its
    /// silent distance plus <see cref="FootstepAudibleMargin"/>.
    /// </summary>
    public static bool FootstepAudible(System.Numerics.Vector3 step, System.Numerics.Vector3 listener,
        float silentDistance)
        => System.Numerics.Vector3.Distance(step, listener) <= silentDistance + FootstepAudibleMargin;

    /// <summary>
    /// Queues a pattern unless its source is farther from the reference than the cut-off.
    /// Without a reference nothing is queued.
    /// </summary>
    public int QueueNear(int pattern, float cutOff,
        System.Numerics.Vector3 source, System.Numerics.Vector3? reference, string why)
    {
        // No reference means no player creature, so the cue is dropped without a trace line.
        if (reference is not { } listener) return 0;
        if (!WithinCutOff(source, listener, cutOff))
        {
            Trace?.Invoke(string.Create(CultureInfo.InvariantCulture,
                $"[trace] rumble {pattern} ({Patterns.LabelOf(pattern)}) by {why}: {System.Numerics.Vector3.Distance(source, listener):0.00} m > cut-off {cutOff:0.##} m, not queued"));
            return 0;
        }
        return Queue(pattern, why);
    }

    /// <summary>The active queue in order, for the diagnostic file.</summary>
    public string DescribeActive()
    {
        if (_active.Count == 0) return "none";
        var sb = new System.Text.StringBuilder();
        for (int i = 0; i < _active.Count; i++)
        {
            if (i > 0) sb.Append(',');
            sb.Append(CultureInfo.InvariantCulture,
                $"{_active[i].Pattern}:{Patterns.LabelOf(_active[i].Pattern)}@{_active[i].Time:0.000}");
        }
        return sb.ToString();
    }

    private struct Entry
    {
        public int Pattern;
        public double Time;
        /// <summary>Whether the entry has not yet been through an update.</summary>
        public bool JustQueued;
        /// <summary>The clock's reading when the entry was queued.</summary>
        public double QueuedAt;
    }
}
