using System;
using System.Diagnostics;
using System.Globalization;
using System.Runtime;

namespace Pelbenia.Game;

// Compacts the managed heap, the large object heap included, once after a
// module has loaded.
// Set the variable to "0" to leave the process to the default policy.
internal static class LoadMemory
{
    /// <summary>
    /// Read once at type load; any value but "0", unset included, leaves compaction on.
    /// </summary>
    private static readonly bool Enabled = Environment.GetEnvironmentVariable("PELBENIA_LOAD_GC") != "0";

    public static void Compact(string module)
    {
        if (!Enabled) return;
        var started = Stopwatch.GetTimestamp();
        var before = GC.GetGCMemoryInfo().TotalCommittedBytes;
        // CompactOnce resets itself after the next blocking full collection, so it has to be set
        // before every one.
        GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
        // A blocking aggressive collection of all generations, so the "after" figure below
        // reflects the compaction.
        GC.Collect(GC.MaxGeneration, GCCollectionMode.Aggressive, true, compacting: true);
        ConsoleLog.Print(string.Create(CultureInfo.InvariantCulture, $"load: managed heap compacted after loading {module} in "
                         + $"{Stopwatch.GetElapsedTime(started).TotalMilliseconds:0} ms: committed "
                         + $"{before / 1048576.0:0} -> {GC.GetGCMemoryInfo().TotalCommittedBytes / 1048576.0:0} MB"));
    }
}
