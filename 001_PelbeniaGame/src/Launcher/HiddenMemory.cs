using System.Diagnostics;
using System.Globalization;
using System.Runtime;
using System.Runtime.InteropServices;

namespace Pelbenia.Game.Launcher;

/// <summary>Releases the memory the launcher touched once its window is hidden: the managed
/// heap is collected and compacted, and on Windows the platform is asked to empty the
/// process's working set.</summary>
internal static class HiddenMemory
{
    /// <summary>
    /// A mebibyte, so byte counts divided by it come out in MB; 3,145,728 bytes reads as 3.
    /// </summary>
    private const double Mb = 1 << 20;

    /// <summary>Advanced every time the launcher is released or shown, so a release already in
    /// flight stands down before touching a working set the user has come back to.</summary>
    private static int _generation;

    [DllImport("kernel32.dll")]
    private static extern nint GetCurrentProcess();

    [DllImport("kernel32.dll")]
    private static extern bool SetProcessWorkingSetSize(nint process, nint minimum, nint maximum);

    public static void Release()
    {
        // The value this release owns; a later Release or Shown moves the counter past it, and the
        // trim below is then skipped.
        var generation = Interlocked.Increment(ref _generation);
        var clock = Stopwatch.StartNew();

        // The collections block, so they run on a pool thread rather than the caller's.
        Task.Run(() =>
        {
            try
            {
                var before = Sample();
                // Everything that is dead goes, the large object heap included.
                GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
                GC.Collect(GC.MaxGeneration, GCCollectionMode.Aggressive, blocking: true, compacting: true);
                // Finalizers run after the first collection can leave objects that only become
                // unreachable then; the second pass collects them.
                GC.WaitForPendingFinalizers();
                // CompactOnce resets itself after one compacting collection, so it is set again
                // for the second pass.
                GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
                GC.Collect(GC.MaxGeneration, GCCollectionMode.Aggressive, blocking: true, compacting: true);

                // An emptied working set restores itself only as the pages are touched again.
                var trimmed = OperatingSystem.IsWindows()
                    && generation == Volatile.Read(ref _generation)
                    && SetProcessWorkingSetSize(GetCurrentProcess(), -1, -1);

                var after = Sample();
                ConsoleLog.Print(string.Create(CultureInfo.InvariantCulture,
                    $"launcher: hidden memory released in {clock.ElapsedMilliseconds} ms: private {before.privateMb:0} -> {after.privateMb:0} MB, " +
                    $"working set {before.workingMb:0} -> {after.workingMb:0} MB{(trimmed ? "" : " (not trimmed)")}, " +
                    $"managed committed {before.managedMb:0} -> {after.managedMb:0} MB"));
            }
            catch (Exception exception)
            {
                ConsoleLog.Print($"launcher: warning: releasing the hidden launcher's memory failed: {exception.Message}");
            }
        });
    }

    /// <summary>The launcher is being shown again; a release in flight no longer trims the
    /// working set.</summary>
    public static void Shown()
    {
        Interlocked.Increment(ref _generation);
    }

    /// <summary>
    /// Private bytes, working set and GC committed bytes, all in MB.
    /// </summary>
    private static (double privateMb, double workingMb, double managedMb) Sample()
    {
        using var process = Process.GetCurrentProcess();
        var memory = GC.GetGCMemoryInfo();
        return (process.PrivateMemorySize64 / Mb, process.WorkingSet64 / Mb, memory.TotalCommittedBytes / Mb);
    }
}
