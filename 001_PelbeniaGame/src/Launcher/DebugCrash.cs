using System.Runtime.InteropServices;

namespace Pelbenia.Game.Launcher;

/// A compiled-in crash, on demand, to prove out the crash path on its own terms: the trail is flushed (ConsoleLog.Flush), then the process stops.
/// Kinds: heap (a corrupted heap, 0xc0000374), av (an access violation, 0xc0000005), failfast (a runtime fail-fast, 0xc0000409),
/// and hang (the calling thread stalls for HangSeconds, then an access violation).
public static class DebugCrash
{
    public const int HangSeconds = 15;

    public static readonly string[] Kinds = ["heap", "av", "failfast", "hang"];

    /// <summary>
    /// Kind names match case-insensitively, as does Crash, which lowercases before the switch.
    /// </summary>
    public static bool IsKind(string kind) => Kinds.Contains(kind, StringComparer.OrdinalIgnoreCase);

    [DllImport("kernel32.dll")] private static extern nint GetProcessHeap();
    [DllImport("kernel32.dll")] private static extern nint HeapAlloc(nint heap, uint flags, nuint bytes);
    [DllImport("kernel32.dll")] private static extern bool HeapFree(nint heap, uint flags, nint block);

    /// Take the process down with `kind`. Never returns.
    public static void Crash(string kind)
    {
        ConsoleLog.Print($"debug: crashing on purpose ({kind.ToLowerInvariant()})");
        // Flushed first, waiting up to 2000 ms, since nothing after the crash can write the trail.
        ConsoleLog.Flush(2000);   // the trail first
        if (kind.Equals("hang", StringComparison.OrdinalIgnoreCase))
        {
            // Stall this thread for all of it.
            // Then take it down by access violation — a hung process's clean death here should not be a hang all over again.
            Thread.Sleep(TimeSpan.FromSeconds(HangSeconds));
            // After the stall the hang kind falls through to the access violation case.
            kind = "av";
        }
        switch (kind.ToLowerInvariant())
        {
            case "heap":
                // Free a block, write over it and past its header, then free it twice more: the heap raises 0xc0000374.
                if (OperatingSystem.IsWindows())
                {
                    var heap = GetProcessHeap();
                    // A 64-byte block; the writes from -16 to 56 in steps of 8 cover its 16 bytes
                    // before the block and all 64 bytes, ten writes in all.
                    var block = HeapAlloc(heap, 0, 64);
                    HeapFree(heap, 0, block);
                    for (var p = -16; p < 64; p += 8) Marshal.WriteInt64(block + p, unchecked((long)0xDEADBEEFDEADBEEF));
                    HeapFree(heap, 0, block);
                    HeapFree(heap, 0, block);
                }
                break;
            case "av":
                // Write through an address the process has no page at: 0xc0000005.
                Marshal.WriteInt64(unchecked((nint)0x7FF0DEAD0000), 1);
                break;
        }
        // Always: the fall-through if the corruption didn't land, the failfast kind itself. The runtime stops with 0xc0000409.
        Environment.FailFast($"Pelbenia: crashing on purpose ({kind})");
    }
}
