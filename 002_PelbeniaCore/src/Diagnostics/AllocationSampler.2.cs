/*
 * Totals the runtime's allocation-tick events by type name and reports the heaviest types on
 * demand. OnEventWritten adds each event's amount under a lock. TakeTop reads and resets the
 * totals in one locked step, so each call covers only what arrived since the previous call.
 */
using System.Diagnostics.Tracing;

namespace Pelbenia.Core.Diagnostics;

/// <summary>Counts allocated bytes per type between samples.</summary>
internal sealed class AllocationSampler : EventListener
{
    private const long GcKeyword = 0x1;

    private readonly Dictionary<string, long> _bytes = new();
    private readonly object _lock = new();

    protected override void OnEventSourceCreated(System.Diagnostics.Tracing.EventSource source)
    {
        if (source.Name == "Microsoft-Windows-DotNETRuntime")
            EnableEvents(source, EventLevel.Verbose, (EventKeywords)GcKeyword);
    }

    protected override void OnEventWritten(EventWrittenEventArgs e)
    {
        if (e.EventName == null || !e.EventName.StartsWith("GCAllocationTick", StringComparison.Ordinal)
            || e.Payload == null) return;

        int nameIndex = e.PayloadNames?.IndexOf("TypeName") ?? -1;
        int amountIndex = e.PayloadNames?.IndexOf("AllocationAmount64") ?? -1;
        if (nameIndex < 0) return;

        string type = e.Payload[nameIndex] as string ?? "?";
        // If the payload has no AllocationAmount64 holding a ulong, a fixed 100000 bytes is
        // counted for the event instead.
        long amount = amountIndex >= 0 && e.Payload[amountIndex] is ulong u ? (long)u : 100000;

        lock (_lock)
            _bytes[type] = _bytes.GetValueOrDefault(type) + amount;
    }

    public string TakeTop(int count)
    {
        lock (_lock)
        {
            // Uses integer division, so a type with 3000 bytes shows as 2 KB and one under 1024
            // bytes shows as 0 KB.
            string top = string.Join(", ", _bytes.OrderByDescending(p => p.Value).Take(count)
                .Select(p => $"{p.Key} {p.Value / 1024} KB"));
            _bytes.Clear();
            return top;
        }
    }
}
