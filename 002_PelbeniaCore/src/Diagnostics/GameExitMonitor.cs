using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;

namespace Pelbenia.Core.Diagnostics;

/// <summary>
/// What a game process does between the request to close it and its own exit, measured from
/// outside: how its memory, CPU time and I/O move, plus how many threads and handles it has
/// left. It is looked at every quarter second; a close still going after two seconds is
/// reported then and every five seconds after, and one still going after ten seconds gets its
/// threads dumped once. The samples are a few system calls apiece, with no injection and no
/// instrumentation.
/// </summary>
public static class GameExitMonitor
{
    /// <summary>Closing for longer than this is reported as it happens, not only at the end,
    /// and gets the driver's shader cache looked at afterwards.</summary>
    public const int SlowMs = 2000;

    /// <summary>How often a close that goes on is reported.</summary>
    private const int EveryMs = 5000;

    /// <summary>A close taking at least this long also gets its threads dumped, once: that or
    /// something before it is the step that lasts, and a dump seconds into the wait is
    /// written while it is still going.</summary>
    public const int DumpMs = 10000;

    /// <summary>How often we look while watching.</summary>
    private const int SampleMs = 250;

    /// <param name="log">Where the entries go, each prefixed "launcher:".</param>
    public static void Start(int processId, Action<string> log, string dumpFolder)
    {
        Process process;
        try { process = Process.GetProcessById(processId); }
        catch (ArgumentException) { return; }              // Already gone.
        catch (InvalidOperationException) { return; }

        // A background thread, so an exit that never comes does not keep the launcher running. The
        // thread owns the Process from here on, and Watch disposes it.
        new Thread(() => Watch(process, log, dumpFolder)) { IsBackground = true, Name = "GameExitMonitor" }.Start();
    }

    private static void Watch(Process process, Action<string> log, string dumpFolder)
    {
        using (process)
        {
            try
            {
                Run(process, log, dumpFolder);
            }
            catch (Exception ex) when (ex is InvalidOperationException or Win32Exception or IOException or UnauthorizedAccessException or NotSupportedException)
            {
                log($"launcher: the game's way out: no more samples ({ex.GetType().Name}: {ex.Message})");
            }
        }
    }

    private static void Run(Process process, Action<string> log, string dumpFolder)
    {
        var clock = Stopwatch.StartNew();
        // A wall-clock time, because it is compared with the cache files' write times. The
        // stopwatch only measures elapsed time.
        var since = DateTime.UtcNow;                       // For the NVIDIA cache folder afterwards.
        var start = Take(process, 0);
        if (start is null) return;                          // It had already gone.
        var begin = start.Value;
        long peakPrivate = 0;
        // Read once, before the loop. If the process has already exited, the entry shows 0.
        try { peakPrivate = process.PeakPagedMemorySize64; }
        catch (InvalidOperationException) { }

        log(FormattableString.Invariant($"launcher: the game's way out begins: private {Mb(begin.Private)} MB (peak {Mb(peakPrivate)} MB), working set {Mb(begin.WorkingSet)} MB, cpu {begin.User.TotalSeconds:0}+{begin.Kernel.TotalSeconds:0} s over the session, {begin.Threads} threads, {begin.Handles} handles"));

        var last = begin;
        var lastReported = begin;                          // The values the last entry reported on.
        // The first entry is due at two seconds. After that, entries come every five seconds from
        // the last one, not on a fixed grid.
        long nextReportMs = SlowMs;                        // When the next entry is due, however little changed.
        var dumped = false;
        // True as soon as the process exits, otherwise a sample every quarter second. Reports and
        // the dump can therefore start up to one sample late.
        while (!process.WaitForExit(SampleMs))
        {
            var now = Take(process, clock.ElapsedMilliseconds);
            if (now is null) break;                        // It has just gone.
            last = now.Value;

            if (now.Value.Ms >= nextReportMs)
            {
                // Each entry covers the time since the last one.
                log($"launcher: the game still closing after {now.Value.Ms} ms: {Delta(lastReported, now.Value)}, {now.Value.Threads} threads, {now.Value.Handles} handles");
                lastReported = now.Value;
                // The next entry is due five seconds after this one.
                nextReportMs = now.Value.Ms + EveryMs;
            }

            // The flag keeps the dump to once. No samples are taken while it is written, because
            // this thread writes it.
            if (!dumped && now.Value.Ms >= DumpMs)
            {
                dumped = true;
                Dump(process, now.Value.Ms, log, dumpFolder);
            }
        }

        var tookMs = clock.ElapsedMilliseconds;
        var end = Take(process, tookMs) ?? last;           // Too late to look is not a reason to say zero.

        log(FormattableString.Invariant($"launcher: the game's way out took {tookMs} ms: {Delta(begin, end)}"));
        // Only slow closes are worth the cache scan. The folder path is a Windows one.
        if (tookMs >= SlowMs && OperatingSystem.IsWindows())
            log($"launcher: the game's way out: {NvidiaCacheText(since)}");
    }

    /// <summary>One look at the process. Null once it has gone.</summary>
    private static Sample? Take(Process process, long ms)
    {
        try
        {
            process.Refresh();
            ulong read = 0, written = 0, other = 0;
            // I/O counters are read only on Windows. Elsewhere they stay 0, so every I/O delta
            // reads 0 MB.
            if (OperatingSystem.IsWindows() && GetProcessIoCounters(process.Handle, out var io))
            {
                read = io.ReadTransferCount; written = io.WriteTransferCount; other = io.OtherTransferCount;
            }
            // After exit, only CPU times and I/O counters are kept. Memory, threads and handles
            // are given as 0, so the final entry shows memory falling to 0.
            bool gone = process.HasExited;
            return new Sample(ms, process.UserProcessorTime, process.PrivilegedProcessorTime,
                gone ? 0 : process.PrivateMemorySize64, gone ? 0 : process.WorkingSet64,
                read, written, other, gone ? 0 : process.Threads.Count, gone ? 0 : process.HandleCount);
        }
        catch (InvalidOperationException)                  // The process has exited.
        {
            return null;
        }
    }

    private static string Delta(Sample a, Sample b)
    {
        // The I/O counters are running totals since the process started, so b minus a is what
        // moved between the two samples.
        return
            string.Create(CultureInfo.InvariantCulture, $"cpu +{(b.User - a.User).TotalMilliseconds:0}+{(b.Kernel - a.Kernel).TotalMilliseconds:0} ms (user+kernel), " +
            $"private {Mb(a.Private)} -> {Mb(b.Private)} MB, working set {Mb(a.WorkingSet)} -> {Mb(b.WorkingSet)} MB, " +
            $"read {Mb((long)(b.Read - a.Read))} MB, wrote {Mb((long)(b.Written - a.Written))} MB, other I/O {Mb((long)(b.Other - a.Other))} MB");
    }

    /// <summary>
    /// Whole megabytes, binary. For example, 5,000,000 bytes is 4.77 MB and prints "5".
    /// </summary>
    private static string Mb(long bytes) => (bytes / 1048576.0).ToString("0", CultureInfo.InvariantCulture);

    /// <summary>
    /// The stacks of the game's threads, native ones included, while it is still closing.
    /// Once, for a close still going after ten seconds; best-effort, and quiet when there is
    /// no dump folder.
    /// </summary>
    private static void Dump(Process process, long ms, Action<string> log, string dumpFolder)
    {
        if (!OperatingSystem.IsWindows() || string.IsNullOrEmpty(dumpFolder) || !Directory.Exists(dumpFolder))
            return;
        try
        {
            var file = ProcessDumps.NewFile(dumpFolder, "game-exit");
            var error = ProcessDumps.MiniDump(process, file);
            // Reported as written only if the call returned 0 and the file is actually there.
            log(error == 0 && File.Exists(file)
                ? $"launcher: the game still closing after {ms} ms; its threads dumped to {file} ({new FileInfo(file).Length / 1024} KB, native stacks)"
                : $"launcher: the game still closing after {ms} ms; no dump (MiniDumpWriteDump: error {error})");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or Win32Exception)
        {
            log($"launcher: the game still closing after {ms} ms; no dump ({ex.Message})");
        }
    }

    /// <summary>
    /// What the driver wrote to its shader cache while the game was closing, next to the
    /// cache's totals: files written after the close request, the biggest of them named.
    /// Best-effort: a read refused must not cost the rest of the line.
    /// </summary>
    private static string NvidiaCacheText(DateTime sinceUtc)
    {
        try
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NVIDIA", "GLCache");
            if (!Directory.Exists(folder)) return "no NVIDIA GLCache folder";
            // Every subfolder is included, so the totals cover the whole cache tree.
            var files = new DirectoryInfo(folder).GetFiles("*", SearchOption.AllDirectories);
            long total = 0; foreach (var f in files) total += f.Length;
            // A second of slack: a file stamped up to one second before the close request still
            // counts as written meanwhile.
            var recent = files.Where(f => f.LastWriteTimeUtc >= sinceUtc.AddSeconds(-1))
                              .OrderByDescending(f => f.Length).ToList();
            long recentBytes = 0; foreach (var f in recent) recentBytes += f.Length;
            var biggest = recent.Count > 0
                ? $", the largest {Path.GetFileName(Path.GetDirectoryName(recent[0].FullName))}/{recent[0].Name} ({Mb(recent[0].Length)} MB)"
                : "";
            return FormattableString.Invariant($"NVIDIA GLCache: {recent.Count} file(s) written meanwhile, {Mb(recentBytes)} MB{biggest}; the cache {files.Length} files, {Mb(total)} MB");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return $"NVIDIA GLCache not read ({ex.Message})";
        }
    }

    private readonly record struct Sample(long Ms, TimeSpan User, TimeSpan Kernel, long Private,
        long WorkingSet, ulong Read, ulong Written, ulong Other, int Threads, int Handles);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetProcessIoCounters(IntPtr process, out IoCounters counters);

    // What kernel32!GetProcessIoCounters reports about a process.
    [StructLayout(LayoutKind.Sequential)]
    private struct IoCounters
    {
        public ulong ReadOperationCount, WriteOperationCount, OtherOperationCount;
        public ulong ReadTransferCount, WriteTransferCount, OtherTransferCount;
    }
}
