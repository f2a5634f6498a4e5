using System.Diagnostics;
using System.Runtime;

namespace Pelbenia.Core.Diagnostics;

/// <summary>Opt-in frame profiler for finding what *causes* lag spikes - profile a spike, then optimise it.
/// Enable with the <c>PELBENIA_PROFILE</c> env var (<c>=alloc</c> additionally samples the allocating <i>types</i>
/// through an allocation sampler, <c>=jit</c> adds a JIT sampler). Zero cost when off: a disabled <see cref="Scope"/>
/// returns a no-op struct and <see cref="EndFrame"/> returns on the first test.
/// <para>
/// A tick-only number – "40 ms somewhere" – is not actionable. This reports the <i>distribution</i> (median / p95 / p99 /
/// max and >33 / >50 ms counts), a per-section breakdown per frame, the <b>allocation rate</b>, GC collections per
/// generation (and the GC pause on every frame one happens in), JIT time, and - on spike frames - the sections that ran.
/// Sections are only measured on the thread that calls <see cref="EndFrame"/>. Profile a release build.
/// </para></summary>
public static class Profiler
{
    /// <summary>Whether profiling is on (the <c>PELBENIA_PROFILE</c> env var: <c>1</c>, <c>true</c>, <c>alloc</c> or <c>jit</c>).</summary>
    public static readonly bool Enabled = Environment.GetEnvironmentVariable("PELBENIA_PROFILE") is "1" or "true" or "alloc" or "jit";

    /// <summary>Frames slower than this (ms) get an immediate SPIKE line with the sections sorted by time for that frame
    /// (the <c>PELBENIA_PROFILE_SPIKE</c> env var overrides the default of 33).</summary>
    public static readonly double SpikeMs = double.TryParse(Environment.GetEnvironmentVariable("PELBENIA_PROFILE_SPIKE"),
        System.Globalization.CultureInfo.InvariantCulture, out var spike) ? spike : 33;

    /// <summary>Source of the engine's own counters, appended to each SPIKE/summary line when <see cref="Enabled"/>.</summary>
    public static Func<string>? EngineStats { get; set; }

    /// <summary>Destination for the profiling line (the game's console); defaults to <see cref="Console"/>.</summary>
    public static Action<string>? Output { get; set; }

    private static void Write(string line)
    {
        if (Output != null) Output(line); else Console.WriteLine(line);
    }

    // Main thread only while enabled. The frame clock starts at the FIRST EndFrame.
    private static readonly List<Series> _series = new();
    private static readonly Dictionary<string, Section> _sections = new();
    private static readonly List<KeyValuePair<string, Section>> _sorted = new(); // sort scratch
    private static readonly Stopwatch _clock = Stopwatch.StartNew();
    private static readonly List<double> _frameTimes = new();
    private static readonly List<double> _allFrames = new(); // every frame, for the end-of-run distribution
    private static long _frameStart = -1;
    private static double _windowStart;
    private static int _windowFrames, _windowSpikes33, _windowSpikes50;
    private static double _windowMaxFrame;
    private static int _gen0, _gen1, _gen2;
    private static int _totalGen0, _totalGen1, _totalGen2;
    private static long _allocAtFrameStart;
    private static long _windowAlloc;
    private static string _gcThisFrame = "";
    private static TimeSpan _jitTime;
    private static long _jitMethods;
    private static int _mainThread = -1;

    public static int AddSeries(string name)
    {
        _series.Add(new Series(name));
        return _series.Count - 1;
    }

    /// <summary>Store the current frame's number for <paramref name="series"/>.</summary>
    public static void Sample(int series, double value)
    {
        if (Enabled && (uint)series < (uint)_series.Count) _series[series].Pending = value;
    }

    // Accumulated across the whole session, for the summary at the end.
    private static long _totalAlloc;
    private static double _gcPauseMs;
    private static TimeSpan _gcPauseTotal;
    private static double _steadyMaxPauseMs;
    private static int SteadyFrom = 300;
    private static (int Gen0, int Gen1, int Gen2, double PauseMs) _steadyGc;

    public readonly struct ScopeHandle : IDisposable
    {
        private readonly string? _name;
        private readonly long _start;
        private readonly long _alloc;

        internal ScopeHandle(string? name)
        {
            _name = name;
            // The allocation count is read before the timestamp, so this call is not part of the
            // timed span.
            _alloc = GC.GetAllocatedBytesForCurrentThread();
            _start = Stopwatch.GetTimestamp();
        }

        public void Dispose()
        {
            // A default handle, from a disabled call or the wrong thread, has a null name and
            // records nothing.
            if (_name != null) Add(_name, Stopwatch.GetElapsedTime(_start).TotalMilliseconds, GC.GetAllocatedBytesForCurrentThread() - _alloc);
        }
    }

    /// <summary>Time the enclosing scope under <paramref name="name"/> (a <c>using</c> statement: alias it tiny if it is hot).</summary>
    public static ScopeHandle Scope(string name) => Enabled && Environment.CurrentManagedThreadId == _mainThread ? new(name) : default;

    // Section names built once per (prefix, key) pair: a per-frame string concatenation would cost the very allocations
    // being measured.
    private static readonly Dictionary<(string, string), string> _names = new();

    /// <summary>Like <see cref="Scope"/><c>(prefix + ":" + key)</c> without the per-call string concatenation: the interned name.
    /// FOR HOT spots (aliased the same way).</summary>
    public static ScopeHandle Scope(string prefix, string key)
    {
        if (!Enabled || Environment.CurrentManagedThreadId != _mainThread) return default;
        // One string is cached per distinct (prefix, key) pair and kept for the rest of the
        // process.
        if (!_names.TryGetValue((prefix, key), out var name)) _names[(prefix, key)] = name = prefix + ":" + key;
        return new(name);
    }

    /// <summary>Add an already-measured amount to a section (for hot paths that time inline).</summary>
    public static void Add(string name, double ms, long allocated = 0)
    {
        if (Environment.CurrentManagedThreadId != _mainThread) return;
        if (!_sections.TryGetValue(name, out var s)) _sections[name] = s = new();
        s.FrameMs += ms;
        s.FrameCalls++;
        s.FrameAlloc += allocated;
    }

    /// <summary>Describe the frame that just ended (what the per-frame numbers included - the dispatch source, the frame
    /// state) for its NOTE line; consumed by the next frame end.</summary>
    public static void Note(string note)
    {
        if (Enabled && Environment.CurrentManagedThreadId == _mainThread) _notes.Add(note);
    }

    // Notes for the frame being described - printed at its frame end (and a NOTE line for the 3 frames after).
    private static readonly List<string> _notes = new();
    private static int _afterNote;

    /// <summary>Close the frame and roll the one-second window. Called at the top of the window's frame callback.</summary>
    public static void EndFrame()
    {
        if (!Enabled) return;
        // Re-captured on every frame end, so Scope, Add and Note only count on the thread that
        // last called EndFrame; before the first EndFrame _mainThread is -1 and nothing is
        // recorded.
        _mainThread = Environment.CurrentManagedThreadId;
        var now = Stopwatch.GetTimestamp();
        var allocAbs = GC.GetAllocatedBytesForCurrentThread();
        // The first call only sets baselines (clock, allocation, GC counts, pause total) and
        // records no frame, because there is no previous frame start to measure from.
        if (_frameStart < 0)
        {
            _frameStart = now;
            _allocAtFrameStart = allocAbs;
            _windowStart = _clock.Elapsed.TotalSeconds;
            var startGen0 = GC.CollectionCount(0);
            var startGen1 = GC.CollectionCount(1);
            var startGen2 = GC.CollectionCount(2);
            _gen0 = startGen0;
            _gen1 = startGen1;
            _gen2 = startGen2;
            // Pauses that happened before the first frame stay out of the totals, because each
            // later delta is taken against this value.
            _gcPauseTotal = GC.GetTotalPauseDuration(); // baseline: pauses before the first frame are not counted
            ResetFrame();
            return;
        }
        var frameMs = Stopwatch.GetElapsedTime(_frameStart, now).TotalMilliseconds;
        _frameStart = now;
        var allocated = allocAbs - _allocAtFrameStart;
        _allocAtFrameStart = allocAbs;
        _windowAlloc += allocated;
        _totalAlloc += allocated;
        var gen0 = GC.CollectionCount(0);
        var gen1 = GC.CollectionCount(1);
        var gen2 = GC.CollectionCount(2);
        // Cleared every frame; the GC text and then any JIT text are appended, and the result goes
        // into that frame's NOTE, SPIKE or GC line.
        _gcThisFrame = "";
        if (gen0 != _gen0 || gen1 != _gen1 || gen2 != _gen2)
        {
            // On the frame a GC happened: its pause (the spike we are hunting) and the heap afterwards.
            var info = GC.GetGCMemoryInfo(GCKind.Any);
            var pause = GC.GetTotalPauseDuration();
            var pauseMs = (pause - _gcPauseTotal).TotalMilliseconds;
            _gcPauseTotal = pause;
            _gcPauseMs += pauseMs;
            // Only pauses after the first SteadyFrom frames can become the steady "longest in a
            // frame" figure.
            if (_allFrames.Count >= SteadyFrom) _steadyMaxPauseMs = Math.Max(_steadyMaxPauseMs, pauseMs);
            _gcThisFrame = $" GC0+{gen0 - _gen0} GC1+{gen1 - _gen1} GC2+{gen2 - _gen2} (gen{info.Generation} pause {pauseMs:0.0} ms, promoted {info.PromotedBytes / 1024} KB, heap {info.HeapSizeBytes / 1048576} MB)";
        }
        _totalGen0 += gen0 - _gen0;
        _totalGen1 += gen1 - _gen1;
        _totalGen2 += gen2 - _gen2;
        (_gen0, _gen1, _gen2) = (gen0, gen1, gen2);
        // JIT time spent on this frame (a spike caused by compiling is not a real perf bug).
        var jitTime = JitInfo.GetCompilationTime();
        var jitMethods = JitInfo.GetCompiledMethodCount();
        var jitMs = (jitTime - _jitTime).TotalMilliseconds;
        // Compile time under 0.5 ms is left out of the line, but the baselines below still
        // advance, so it is not carried into the next frame.
        if (jitMs >= 0.5) _gcThisFrame += $" JIT {jitMs:0.0} ms ({jitMethods - _jitMethods} methods)";
        (_jitTime, _jitMethods) = (jitTime, jitMethods);

        _frameTimes.Add(frameMs);
        _allFrames.Add(frameMs);
        // Snapshot of the GC totals at the steady mark; Summary subtracts it to get the
        // steady-only counts and pause time.
        if (_allFrames.Count == SteadyFrom)
            _steadyGc = (_totalGen0, _totalGen1, _totalGen2, _gcPauseMs);
        // Strictly after the mark: frame SteadyFrom itself adds to the section totals only if it
        // is past the mark.
        var steady = _allFrames.Count > SteadyFrom;
        foreach (var s in _series)
        {
            var values = s.Values; // a series nobody sampled this frame repeats its last value
            // NaN means no value has ever been sampled; in that case the previous entry is
            // repeated, or 0 when the list is empty, so every series keeps one value per frame,
            // aligned with _allFrames.
            values.Add(!double.IsNaN(s.Pending) ? s.Pending : values.Count > 0 ? values[^1] : 0);
        }
        _windowFrames++;
        _windowMaxFrame = Math.Max(_windowMaxFrame, frameMs);
        if (frameMs > 33) _windowSpikes33++;
        if (frameMs > 50) _windowSpikes50++;
        foreach (var s in _sections.Values)
        {
            s.WindowMs += s.FrameMs;
            s.WindowMaxMs = Math.Max(s.WindowMaxMs, s.FrameMs);
            s.WindowAlloc += s.FrameAlloc;
            if (steady) { s.SteadyMs += s.FrameMs; s.SteadyMaxMs = Math.Max(s.SteadyMaxMs, s.FrameMs); }
        }
        if (_notes.Count > 0 || _afterNote > 0)
        {
            // A NOTE line takes priority over SPIKE and GC lines for the same frame.
            Write($"[profile] NOTE frame {_allFrames.Count} {frameMs:0.0} ms (alloc {allocated / 1024} KB{_gcThisFrame}) [{string.Join(", ", _notes)}]: {Top(true, 16)}");
            // A new note starts a run of 3 more NOTE lines for the following frames; a frame
            // without notes counts the run down.
            _afterNote = _notes.Count > 0 ? 3 : _afterNote - 1;
            _notes.Clear();
        }
        else if (frameMs > SpikeMs)
            Write($"[profile] SPIKE {frameMs:0.0} ms (alloc {allocated / 1024} KB{_gcThisFrame}) {EngineStats?.Invoke()}: {Top(frameOnly: true, frameMs > 500 ? 40 : 16)}");
        else if (_gcThisFrame.StartsWith(" GC", StringComparison.Ordinal))
            Write($"[profile] GC frame {frameMs:0.0} ms{_gcThisFrame}");
        _jitSampler?.EndFrame(frameMs > SpikeMs && jitMs >= 0.5, _allFrames.Count, Write);

        var elapsed = _clock.Elapsed.TotalSeconds;
        // A window closes on the first frame end at least 1 s after it opened, so it can run past
        // one second.
        if (elapsed - _windowStart >= 1)
        {
            _frameTimes.Sort();
            // For an even count this takes the upper middle value; with 4 sorted frames it takes
            // index 2.
            var median = _frameTimes[_frameTimes.Count / 2];
            Write($"[profile] {elapsed:0.0}s {_windowFrames} frames, median {median:0.0} ms, max {_windowMaxFrame:0.0} ms, >33 {_windowSpikes33}, >50 {_windowSpikes50}, " +
                  $"alloc {_windowAlloc / 1024} KB, GC total {_totalGen0}/{_totalGen1}/{_totalGen2} {EngineStats?.Invoke()}");
            // Average time per frame of each section over the window, with its worst single frame.
            Write("[profile]   avg/frame: " + Top(frameOnly: false, 12));
            // Allocation per frame of each section over the window - the sections that feed the GC.
            Write("[profile]   alloc/frame: " + TopAlloc(8));
            // The sampler output is printed on every 5th window, about every 5 s.
            if (_sampler != null && ++_samplerWindows % 5 == 0) // the sampler: more accurate but heavier - every 5 s
                Write("[profile]   sampled types (5 s): " + _sampler.TakeTop(15));
            _frameTimes.Clear();
            _windowStart = elapsed;
            _windowFrames = 0;
            _windowMaxFrame = 0;
            _windowSpikes33 = _windowSpikes50 = 0;
            _windowAlloc = 0;
            // Only the window totals are cleared here; the per-frame totals are cleared by
            // ResetFrame below.
            foreach (var s in _sections.Values) s.WindowMs = s.WindowMaxMs = s.WindowAlloc = 0;
        }
        ResetFrame();
    }

    /// <summary>Whole-run summary (every frame this session, right up to now): the distribution, the GC totals, and
    /// which sections cost the most per frame. Printed by the client when the window closes.</summary>
    public static string Summary()
    {
        if (_allFrames.Count == 0) return "[profile] no frames";
        var frames = _allFrames.ToArray();
        var total = Distribution("TOTAL", frames) + $"; GC {_totalGen0}/{_totalGen1}/{_totalGen2}; allocated {_totalAlloc / 1024 / _allFrames.Count} KB/frame; GC pauses {_gcPauseMs:0} ms";
        // The steady block needs at least SteadyFrom + 2 frames, so at least one frame is left
        // after skipping the head and the trailing frame.
        if (_allFrames.Count <= SteadyFrom + 1) return total;
        // 'Steady' = after the startup/JIT transient (first SteadyFrom frames), with the trailing frame (window teardown)
        // dropped.
        var body = _allFrames.Skip(SteadyFrom).SkipLast(1).ToArray();
        var s = _steadyGc;
        var steady = new System.Text.StringBuilder(total)
            .Append('\n').Append(Distribution("STEADY", body))
            .Append($"; GC {_totalGen0 - s.Gen0}/{_totalGen1 - s.Gen1}/{_totalGen2 - s.Gen2}; GC pauses {_gcPauseMs - s.PauseMs:0} ms (longest in a frame {_steadyMaxPauseMs:0.0})");
        // Steady median/p95/p99/max/mean of each sampled series.
        foreach (var series in _series)
            if (series.Values.Count > SteadyFrom + 1)
            {
                var values = series.Values.Skip(SteadyFrom).SkipLast(1).ToArray();
                // Nearest-rank with a floor, clamped to the last element; with 10 values, p95
                // takes index 9 (the max), and p50 takes index 5.
                double P(double q) => values[Math.Min(values.Length - 1, (int)(q * values.Length))];
                Array.Sort(values);
                steady.Append($"\n[profile] STEADY {series.Name}: median {P(0.5):0.00}, p95 {P(0.95):0.00}, p99 {P(0.99):0.00}, max {values[^1]:0.00}, mean {values.Average():0.00}");
            }
        // Steady mean-per-frame per section: separates startup work from per-frame cost.
        var steadyFrames = Math.Max(1, _allFrames.Count - SteadyFrom);
        steady.Append("\n[profile] STEADY sections (mean/frame, max ms): ");
        var si = 0;
        foreach (var (name, section) in _sections.OrderByDescending(p => p.Value.SteadyMs))
        {
            if (si++ >= 20) break;
            // Sections are sorted by descending steady time, so the first one under 0.005 ms/frame
            // ends the list.
            if (section.SteadyMs / steadyFrames < 0.005) break;
            steady.Append($"{(si > 1 ? ", " : "")}{name} {section.SteadyMs / steadyFrames:0.000} ({section.SteadyMaxMs:0.0})");
        }
        return steady.ToString();
    }

    /// <summary>One machine-parseable line covering every frame since the steady mark (median and p95 of the frame time
    /// and of each series).</summary>
    public static string WindowReport()
    {
        if (!Enabled) return "profile off";
        // Counts frames from the steady mark onward, including the trailing frame that Summary
        // drops.
        var n = _allFrames.Count - SteadyFrom;
        if (n <= 0) return "window frames=0";
        var sb = new System.Text.StringBuilder(FormattableString.Invariant($"window frames={n}"));
        static void AppendQuantiles(string name, List<double> all, System.Text.StringBuilder sb)
        {
            if (all.Count <= SteadyFrom) return;
            var a = all.GetRange(SteadyFrom, all.Count - SteadyFrom).ToArray();
            Array.Sort(a);
            static double Q(double q, double[] a) => a[Math.Min(a.Length - 1, (int)(q * a.Length))];
            sb.Append(FormattableString.Invariant($" {name}_median={Q(0.50, a):0.00} {name}_p95={Q(0.95, a):0.00}"));
        }
        AppendQuantiles("frame", _allFrames, sb);
        foreach (var series in _series) AppendQuantiles(series.Name.Replace(' ', '_'), series.Values, sb);
        return sb.ToString();
    }

    /// <summary>Restart the steady accounting (frames/GC/pause/sections) at the current frame: everything after is the
    /// new regime. GC counter/heap baselines stay.</summary>
    public static void RestartSteady()
    {
        if (!Enabled) return;
        // Moves the steady mark to the current frame count, so both Summary and WindowReport
        // measure from here onward.
        SteadyFrom = _allFrames.Count;
        _steadyGc = (_totalGen0, _totalGen1, _totalGen2, _gcPauseMs);
        _steadyMaxPauseMs = 0;
        foreach (var s in _sections.Values) s.SteadyMs = s.SteadyMaxMs = 0;
    }

    private static string Distribution(string label, double[] frames)
    {
        double P(double q) => frames[Math.Min(frames.Length - 1, (int)(q * frames.Length))];
        Array.Sort(frames);
        return $"[profile] {label} {frames.Length} frames: median {P(0.5):0.0} ms, p95 {P(0.95):0.0}, p99 {P(0.99):0.0}, max {frames[^1]:0.0}; " +
               $">16.7 ms {frames.Count(f => f > 16.7)}, >33 ms {frames.Count(f => f > 33)}, >50 ms {frames.Count(f => f > 50)}";
    }

    private static int _samplerWindows;
    /// <summary>
    /// This reads the same env var as Enabled, so "alloc" and "jit" also turn profiling on; only
    /// one of the two samplers can exist at a time.
    /// </summary>
    private static readonly AllocationSampler? _sampler = Environment.GetEnvironmentVariable("PELBENIA_PROFILE") == "alloc" ? new() : null;
    private static readonly JitSampler? _jitSampler = Environment.GetEnvironmentVariable("PELBENIA_PROFILE") == "jit" ? new() : null;

    private static void ResetFrame()
    {
        foreach (var s in _sections.Values) { s.FrameMs = 0; s.FrameCalls = 0; s.FrameAlloc = 0; }
    }

    private static string TopAlloc(int count)
    {
        // Per-section allocation per frame over the window, largest first (below 512 bytes/frame is left out).
        _sorted.Clear();
        _sorted.AddRange(_sections);
        _sorted.Sort((a, b) => b.Value.WindowAlloc.CompareTo(a.Value.WindowAlloc));
        var sb = new System.Text.StringBuilder();
        var frames = Math.Max(1, _windowFrames);
        // Sorted largest first, so the first section under 512 bytes/frame ends the list; the KB
        // figure uses integer division, so 1000 bytes/frame prints as 0 KB.
        for (var i = 0; i < Math.Min(count, _sorted.Count) && _sorted[i].Value.WindowAlloc / frames >= 512; i++)
            sb.Append(i > 0 ? ", " : "").Append(_sorted[i].Key).Append(' ').Append(_sorted[i].Value.WindowAlloc / frames / 1024).Append(" KB");
        return sb.ToString();
    }

    private static string Top(bool frameOnly, int count)
    {
        _sorted.Clear();
        _sorted.AddRange(_sections);
        if (frameOnly) _sorted.Sort((a, b) => b.Value.FrameMs.CompareTo(a.Value.FrameMs));
        else _sorted.Sort((a, b) => b.Value.WindowMs.CompareTo(a.Value.WindowMs));
        var sb = new System.Text.StringBuilder();
        var frames = Math.Max(1, _windowFrames);
        for (var i = 0; i < Math.Min(count, _sorted.Count); i++)
        {
            var (name, s) = _sorted[i];
            var ms = frameOnly ? s.FrameMs : s.WindowMs / frames;
            // Sorted descending, so the first section under 0.05 ms ends the list; frameOnly shows
            // this frame's total, otherwise the mean per window frame.
            if (ms < 0.05) break;
            if (i > 0) sb.Append(", ");
            sb.Append(name).Append(' ').Append(ms.ToString("0.00"));
            if (frameOnly && s.FrameCalls > 1) sb.Append('x').Append(s.FrameCalls);
            if (!frameOnly) sb.Append(" (max ").Append(s.WindowMaxMs.ToString("0.0")).Append(')');
        }
        return sb.ToString();
    }

    private sealed class Series(string name)
    {
        public string Name { get; } = name;
        public readonly List<double> Values = new();
        /// <summary>
        /// NaN marks "no value sampled yet" for the fallback in EndFrame.
        /// </summary>
        public double Pending = double.NaN;
    }

    /// <summary>
    /// Frame* values are cleared by ResetFrame every frame, Window* values at each window roll, and
    /// Steady* values only by RestartSteady.
    /// </summary>
    private sealed class Section
    {
        public double FrameMs, WindowMs, WindowMaxMs;
        public long FrameAlloc, WindowAlloc;
        public int FrameCalls;
        public double SteadyMs, SteadyMaxMs;
    }
}
