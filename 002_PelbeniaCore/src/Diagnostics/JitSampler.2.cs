/*
 * Collects MethodJittingStarted events raised on the main thread and reports how many methods were
 * compiled during each slow frame, grouped by namespace. EndFrame must be called once per frame
 * from the main thread. Its first call on Windows records that thread's id, and until then, or on
 * any other OS, every event is dropped. Slow frames are kept as time windows and reported only
 * once they ended more than two seconds earlier. Old events are trimmed only while no window is
 * pending.
 */
using System.Diagnostics.Tracing;

namespace Pelbenia.Core.Diagnostics;

/// <summary>
/// Records JIT compilations on the main thread (Microsoft-Windows-DotNETRuntime, JIT keyword)
/// and reports those that fall within slow frames.
/// </summary>
internal sealed class JitSampler : EventListener
{
    private const long JitKeyword = 0x10;

    private readonly List<(DateTime Time, string Type)> _events = new();
    private readonly List<(DateTime Start, DateTime End, int Frame)> _windows = new();
    private readonly object _lock = new();
    /// <summary>
    /// Set to the current time at the end of each EndFrame, so consecutive frame windows join
    /// without gaps.
    /// </summary>
    private DateTime _frameStart = DateTime.UtcNow;
    private volatile uint _mainOsThread;

    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();

    protected override void OnEventSourceCreated(System.Diagnostics.Tracing.EventSource source)
    {
        if (source.Name == "Microsoft-Windows-DotNETRuntime")
            EnableEvents(source, EventLevel.Verbose, (EventKeywords)JitKeyword);
    }

    protected override void OnEventWritten(EventWrittenEventArgs e)
    {
        if (e.EventName == null || !e.EventName.StartsWith("MethodJittingStarted", StringComparison.Ordinal)
            || e.Payload == null) return;

        // Only JIT triggered on the main thread counts.
        if (_mainOsThread == 0 || (uint)e.OSThreadId != _mainOsThread) return;

        int nsIndex = e.PayloadNames?.IndexOf("MethodNamespace") ?? -1;
        int nameIndex = e.PayloadNames?.IndexOf("MethodName") ?? -1;
        if (nsIndex < 0) return;

        // The key is built as namespace plus "::" and method name, for example "A.B::Run". The
        // grouping in EndFrame cuts it back to "A.B".
        string type = (e.Payload[nsIndex] as string ?? "?") + (nameIndex >= 0 ? "::" + e.Payload[nameIndex] : "");
        // Converted to UTC so it compares directly with the DateTime.UtcNow bounds of the windows.
        lock (_lock) _events.Add((e.TimeStamp.ToUniversalTime(), type));
    }

    public void EndFrame(bool slow, int frame, Action<string> write)
    {
        if (_mainOsThread == 0 && OperatingSystem.IsWindows())
            _mainOsThread = GetCurrentThreadId();

        DateTime now = DateTime.UtcNow;

        lock (_lock)
        {
            if (slow)
                _windows.Add((_frameStart, now, frame));

            // A slow frame that ended at t=5.0 s is first written by an EndFrame call after t=7.0
            // s.
            while (_windows.Count > 0 && (now - _windows[0].End).TotalSeconds > 2)
            {
                var (start, end, f) = _windows[0];
                _windows.RemoveAt(0);

                var groups = _events.Where(e => e.Time >= start && e.Time <= end)
                    .GroupBy(e => e.Type[..Math.Max(0, e.Type.IndexOf("::", StringComparison.Ordinal) < 0 ? e.Type.Length : e.Type.IndexOf("::", StringComparison.Ordinal))])
                    .OrderByDescending(g => g.Count())
                    .ToList();

                int total = groups.Sum(g => g.Count());
                write($"[profile]   jit in frame {f} (main thread): {total} methods, by type: " +
                      string.Join(", ", groups.Take(80).Select(g => $"{g.Key} {g.Count()}")));
            }

            // Events older than ten seconds are dropped only while no window is waiting for them.
            if (_windows.Count == 0)
                _events.RemoveAll(e => (now - e.Time).TotalSeconds > 10);
        }

        _frameStart = now;
    }
}
