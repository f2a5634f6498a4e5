using System.Diagnostics.Tracing;

namespace Pelbenia.Core.Diagnostics;

/// <summary>Which managed types the frame allocated: the game in our process (its own allocation
///          tick stream gives the type names), read on the main thread at the end of every frame.</summary>
internal sealed class AllocationSampler : EventListener
{
    private readonly Dictionary<string, long> _bytes = new();
    private readonly object _lock = new();

    protected override void OnEventSourceCreated(EventSource source)
    {
        if (source.Name == "Microsoft-Windows-DotNETRuntime")
            EnableEvents(source, EventLevel.Verbose, (EventKeywords)0x1);     // gc
    }

    protected override void OnEventWritten(EventWrittenEventArgs e)
    {
        // StartsWith so that any numbered version of the allocation tick event matches, not just
        // one exact name.
        if (e.EventName == null || !e.EventName.StartsWith("GCAllocationTick", StringComparison.Ordinal)
            || e.Payload == null)
            return;
        var iType = e.PayloadNames?.IndexOf("TypeName") ?? -1;
        var iAmount = e.PayloadNames?.IndexOf("AllocationAmount64") ?? -1;
        // Without a type name there is nothing to count under, so the tick is dropped.
        if (iType < 0) return;
        var type = e.Payload[iType] as string ?? "?";
        // Each tick stands for about 100 KB allocated, so a tick that does not carry its amount
        // counts as that much.
        long bytes = iAmount >= 0 && e.Payload[iAmount] is ulong a64 ? (long)a64 : 100_000;
        lock (_lock)
            _bytes[type] = _bytes.GetValueOrDefault(type) + bytes;
    }

    public string TakeTop(int count)
    {
        lock (_lock)
        {
            var top = _bytes.OrderByDescending(p => p.Value).Take(count)
                            .Select(p => $"{p.Key} {p.Value / 1024} KB");
            var text = string.Join(", ", top);
            // Cleared on every read, so each call covers only the time since the previous call.
            _bytes.Clear();
            return text;
        }
    }
}
