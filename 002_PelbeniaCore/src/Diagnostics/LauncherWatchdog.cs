/*
 * Watches the launcher's main thread from a background thread. The main thread calls Tick once per
 * frame and At when it enters a named step, and the watcher compares the time since the last Tick
 * with ReportMs and DumpMs. Each stall is logged once after ReportMs and a dump is attempted after
 * DumpMs. The next Tick logs the gap and re-arms the report, and Start must run first.
 */
using System.Diagnostics;
using System.Globalization;

namespace Pelbenia.Core.Diagnostics;

// Tells the user and leaves the story behind when the launcher stops drawing.
//
// The log writes happen on the very thread that has stopped coming round, so this reports on its own
// thread, every quarter of a second, and writes a dump only once the frames have been gone for DumpMs.
public static class LauncherWatchdog
{
    public const int ReportMs = 1500;
    public const int DumpMs = 10000;

    private static readonly Stopwatch Clock = Stopwatch.StartNew();
    /// <summary>
    /// Shared between the main thread and the watcher, so these are only touched through Volatile
    /// or Interlocked; _reported stays 1 from a stall report until the next Tick.
    /// </summary>
    private static long _lastTick;
    private static int _reported;
    private static Thread? _thread;
    private static string _where = "start";
    private static long _whereMsec;
    private static Action<string> _log = _ => { };
    private static string? _dumpFolder;
    /// <summary>
    /// Never reset, so at most one dump is written for the life of the process, even across
    /// separate stalls.
    /// </summary>
    private static bool _dumped;

    public static Func<string>? Context { get; set; }
    public static string? DumpFolder => _dumpFolder;

    public static void Start(string dumpFolder, Action<string> log)
    {
        // A second call is ignored and keeps the first folder and log.
        if (_thread is not null) return;
        _dumpFolder = dumpFolder;
        _log = log;
        // Counting from now keeps the watcher from treating the time before Start as a stall.
        Volatile.Write(ref _lastTick, Clock.ElapsedMilliseconds);
        _thread = new Thread(Watch) { IsBackground = true, Name = "LauncherWatchdog" };
        _thread.Start();
    }

    public static void At(string where)
    {
        Volatile.Write(ref _whereMsec, Clock.ElapsedMilliseconds);
        Volatile.Write(ref _where, where);
    }

    public static void Tick()
    {
        var now = Clock.ElapsedMilliseconds;
        At("frame");
        // Exchange stores the new tick and returns the previous one: a frame 4200 ms after the
        // last logs 4200 ms once, and resetting _reported lets the next stall be reported.
        var last = Interlocked.Exchange(ref _lastTick, now);
        if (Interlocked.Exchange(ref _reported, 0) == 1)
            _log(string.Create(CultureInfo.InvariantCulture, $"launcher: main thread ran again after {now - last} ms without a frame"));
    }

    private static void Watch()
    {
        while (true)
        {
            Thread.Sleep(250);
            var now = Clock.ElapsedMilliseconds;
            var age = now - Volatile.Read(ref _lastTick);
            // Polling every 250 ms, a stall is noticed between 1500 and about 1750 ms after the
            // last frame.
            if (age < ReportMs) continue;
            // Only the first poll of a stall logs it; later polls of the same stall reach the dump
            // branch, which waits until the age reaches DumpMs.
            if (Interlocked.CompareExchange(ref _reported, 1, 0) == 0)
                _log(string.Create(CultureInfo.InvariantCulture, $"launcher: main thread not answering for {age} ms (no frame); {Place(now)}{ContextText()}"));
            else if (age >= DumpMs && !_dumped)
            {
                _dumped = true;
                WriteDump(age, now);
            }
        }
    }

    private static string Place(long now) => string.Create(CultureInfo.InvariantCulture, $"at: {Volatile.Read(ref _where)} for {now - Volatile.Read(ref _whereMsec)} ms");

    private static string ContextText()
    {
        try
        {
            // Context runs on the watcher thread; an InvalidOperationException or Win32Exception
            // from it drops the text rather than stopping the watcher.
            var text = Context?.Invoke();
            return string.IsNullOrEmpty(text) ? "" : "; " + text;
        }
        catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception) { return ""; }
    }

    private static void WriteDump(long since, long now)
    {
        var message = string.Create(CultureInfo.InvariantCulture, $"launcher: main thread still not answering after {since} ms; {Place(now)}");
        try
        {
            var folder = _dumpFolder;
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
            {
                _log(message + "; no dump (no logs folder)");
                return;
            }
            var path = ProcessDumps.NewFile(folder, "launcher-stall");
            string? nativeDump;
            // A null result means the runtime wrote the file; otherwise the reason, or the pipe
            // failure's message, is kept for the log.
            try { nativeDump = ProcessDumps.RuntimeDump(path); }
            catch (Exception exception) when (exception is IOException or TimeoutException or UnauthorizedAccessException) { nativeDump = exception.Message; }
            if (File.Exists(path))
            {
                _log($"{message}; threads dumped to {path} ({new FileInfo(path).Length / 1024} KB{(nativeDump is null ? ", managed stacks" : ", native stacks only")})");
                return;
            }
            if (!OperatingSystem.IsWindows()) { _log(message + "; no dump (runtime dump: " + nativeDump + ")"); return; }
            using var process = Process.GetCurrentProcess();
            // Windows fallback: 0 means success, any other value is the Win32 error, and a failed
            // file is deleted.
            var error = ProcessDumps.MiniDump(process, path);
            _log(error == 0 && File.Exists(path)
                ? $"{message}; threads dumped to {path} ({new FileInfo(path).Length / 1024} KB, native stacks only; runtime dump: {nativeDump})"
                : $"{message}; no dump (runtime dump: {nativeDump}; MiniDumpWriteDump: error {error})");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception or InvalidOperationException)
        { _log(message + "; no dump (" + exception.Message + ")"); }
    }
}
