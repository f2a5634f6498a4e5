/*
 * Records methods the runtime starts jitting on the frame-ending thread and, at each frame end,
 * matches them to the time spans of slow frames. EndFrame learns that thread's OS id on its first
 * call, so nothing is recorded before then. A slow frame's span runs from the previous EndFrame
 * call to this one. Each span is reported once more than two seconds have passed since it ended,
 * with its methods grouped by the text before "::".
 */
using System.Diagnostics.Tracing;
using System.Runtime.InteropServices;

namespace Pelbenia.Core.Diagnostics;

/// <summary>Which methods the main thread jitted while a slow frame ran, reported by type a couple
///          of seconds after the frame.</summary>
internal sealed class JitSampler : EventListener
{
    private readonly List<(DateTime Time, string Method)> _events = new();
    private readonly List<(DateTime Start, DateTime End, int Frame)> _windows = new();
    private readonly object _lock = new();
    private DateTime _frameStart = DateTime.UtcNow;

    /// <summary>The OS id of the thread that ends the frames.</summary>
    private volatile uint _mainOsThread;

    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();

    protected override void OnEventSourceCreated(EventSource source)
    {
        if (source.Name == "Microsoft-Windows-DotNETRuntime")
            EnableEvents(source, EventLevel.Verbose, (EventKeywords)0x10);    // jit
    }

    protected override void OnEventWritten(EventWrittenEventArgs e)
    {
        // Events from other threads, and any that arrive before EndFrame has set the id, are
        // ignored.
        if (e.EventName == null || !e.EventName.StartsWith("MethodJittingStarted", StringComparison.Ordinal)
            || e.Payload == null || _mainOsThread == 0 || (uint)e.OSThreadId != _mainOsThread)
            return;
        var ns = e.PayloadNames?.IndexOf("MethodNamespace") ?? -1;
        var nm = e.PayloadNames?.IndexOf("MethodName") ?? -1;
        if (ns < 0) return;
        // Example: namespace "A.B" with name "Run" gives "A.B::Run", which is grouped under "A.B".
        var name = (e.Payload[ns] as string ?? "?") + (nm >= 0 ? "::" + e.Payload[nm] : "");
        lock (_lock)
            _events.Add((e.TimeStamp.ToUniversalTime(), name));
    }

    public void EndFrame(bool slow, int frame, Action<string> write)
    {
        if (_mainOsThread == 0 && OperatingSystem.IsWindows())
            _mainOsThread = GetCurrentThreadId();
        var now = DateTime.UtcNow;
        lock (_lock)
        {
            if (slow)
                _windows.Add((_frameStart, now, frame));

            // Spans are reported oldest first: one that ended 3 s ago is reported now, while one
            // that ended 1 s ago waits.
            while (_windows.Count > 0 && (now - _windows[0].End).TotalSeconds > 2)
            {
                var (start, end, n) = _windows[0];
                _windows.RemoveAt(0);
                var groups = _events.Where(e => e.Time >= start && e.Time <= end)
                    .GroupBy(e => e.Method[..Math.Max(0, e.Method.IndexOf("::", StringComparison.Ordinal) is var c && c >= 0 ? c : e.Method.Length)])
                    .OrderByDescending(g => g.Count()).ToList();
                var total = groups.Sum(g => g.Count());
                write($"[profile]   jit in frame {n} (main thread): {total} methods, by type: " +
                      string.Join(", ", groups.Take(80).Select(g => $"{g.Key} {g.Count()}")));
            }

            // Pruning waits while any span is pending, so that span's events stay available.
            if (_windows.Count == 0)
                _events.RemoveAll(e => (now - e.Time).TotalSeconds > 10);
        }
        // The next frame's span starts where this call ended.
        _frameStart = now;
    }
}
