using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Godot;
using Microsoft.Win32.SafeHandles;

namespace Pelbenia.Game.Launcher;

/// <summary>
/// Notices when the launcher's main thread stops drawing frames, says where it last was, and after a
/// longer stall keeps a dump of its threads. While frames keep coming it writes nothing.
/// </summary>
public static class LauncherWatchdog
{
    /// <summary>
    /// Stopwatch time, not wall-clock time, so a changed system clock cannot fake a stall or hide
    /// one.
    /// </summary>
    private static readonly Stopwatch Clock = Stopwatch.StartNew();
    static long _lastTick;
    static string _where = "start";
    static long _whereMsec;
    static string _dumpFolder;
    static int _reported;
    static bool _dumped;
    static Thread _thread;

    /// <summary>
    /// A stall is reported once it reaches 1.5 s; a dump is written once the same stall reaches 10
    /// s.
    /// </summary>
    public const int ReportMs = 1500, DumpMs = 10000;
    private const int DumpsKept = 3;

    /// <summary>What the window believes at the moment a stall begins.</summary>
    public static Func<string> Context { get; set; }

    public static void Start()
    {
        if (_thread != null) return;
        _dumpFolder = ProjectSettings.GlobalizePath("user://logs");
        // Seeded before the watcher starts, or its first pass would measure from zero and report a
        // stall at once.
        Volatile.Write(ref _lastTick, Clock.ElapsedMilliseconds);
        // The draw hooks move the place but not the frame tick, so a stall while drawing still
        // names "drawing" or "drawn".
        RenderingServer.FramePreDraw += () => At("drawing");
        RenderingServer.FramePostDraw += () => At("drawn");
        _thread = new Thread(Watch){ IsBackground = true, Name = "LauncherWatchdog" };
        _thread.Start();
    }

    public static void At(string where)
    {
        // The time is written before the place, so a reader that sees the new place also sees its
        // time or a later one.
        Volatile.Write(ref _whereMsec, Clock.ElapsedMilliseconds);
        Volatile.Write(ref _where, where);
    }

    public static void Tick()
    {
        var now = Clock.ElapsedMilliseconds;
        At("frame");
        // The old tick is taken in the same step as the new one is set, so the gap in the message
        // is the stall just ended.
        var lastGap = Interlocked.Exchange(ref _lastTick, now);
        // Only the frame that ends a reported stall logs its recovery; resetting the flag here
        // allows the next stall to be reported again.
        if (Interlocked.Exchange(ref _reported, 0) == 1)
        {
            ConsoleLog.Print(string.Create(CultureInfo.InvariantCulture, $"launcher: main thread ran again after {now - lastGap} ms without a frame"));
        }
    }

    private static void Watch()
    {
        while (true)
        {
            // Polled every 250 ms, so a stall is noticed up to a quarter second after ReportMs has
            // passed.
            Thread.Sleep(250);
            var now = Clock.ElapsedMilliseconds;
            var since = now - Volatile.Read(ref _lastTick);
            if (since < ReportMs) continue;
            // Exactly one report per stall: only the pass that flips 0 to 1 prints, and later
            // passes may only dump.
            if (Interlocked.CompareExchange(ref _reported, 1, 0) == 0)
            {
                ConsoleLog.Print(string.Create(CultureInfo.InvariantCulture, $"launcher: main thread not answering for {since} ms (no frame); {Place(now)}{ContextText()}"));
            }
            else if (since >= DumpMs && !_dumped)
            {
                // Never reset, so only the first stall long enough gets a dump for the life of the
                // process.
                _dumped = true;    // a dump every quarter second of a hang would be hundreds of files
                WriteDump(since, now);
            }
        }
    }

    private static string Place(long now) => string.Create(CultureInfo.InvariantCulture, $"at: {Volatile.Read(ref _where)} for {now - Volatile.Read(ref _whereMsec)} ms");

    /// <summary>What the window believes now, or nothing when it cannot say.</summary>
    private static string ContextText()
    {
        try
        {
            // Runs on the watcher thread while the main thread is stuck, so the callback must not
            // wait on the main thread.
            var text = Context?.Invoke();
            return text != null && text.Length > 0 ? "; " + text : "";
        }
        catch (Exception e) when (e is InvalidOperationException or Win32Exception) { return ""; }
    }

    /// <summary>
    /// Writes a dump of a launcher that left its window standing: first asked of the runtime, and on
    /// Windows, where that fails, a native dump instead.
    /// </summary>
    private static void WriteDump(long since, long now)
    {
        var place = Place(now);
        var what = string.Create(CultureInfo.InvariantCulture, $"launcher: main thread still not answering after {since} ms; {place}");
        try
        {
            if (_dumpFolder is not { Length: > 0 } || !Directory.Exists(_dumpFolder))
            {
                ConsoleLog.Print(what + "; no dump (no logs folder)");
                return;
            }
            var file = NewDumpFile(_dumpFolder, "launcher-stall");
            string refused;
            try { refused = CreateDump(file); }
            catch (Exception ex) when (ex is IOException or TimeoutException or UnauthorizedAccessException)
            { refused = ex.Message; }
            // The file is checked directly rather than trusting the reply, because the runtime may
            // write it and still answer oddly.
            if (File.Exists(file))
            {
                ConsoleLog.Print($"{what}; threads dumped to {file} ({new FileInfo(file).Length / 1024} KB" +
                    (refused == null ? ", managed stacks" : ", native stacks only") + ")");
                return;
            }
            // Off Windows no native fallback exists, so the runtime's reason is the only thing
            // logged.
            var nativeOnly = OperatingSystem.IsWindows();
            if (!nativeOnly) { ConsoleLog.Print(what + $"; no dump (runtime dump: {refused})"); return; }
            var code = MiniDump(file);
            ConsoleLog.Print(code == 0 && File.Exists(file)
                ? $"{what}; threads dumped to {file} ({new FileInfo(file).Length / 1024} KB, native stacks only; runtime dump: {refused})"
                : $"{what}; no dump (runtime dump: {refused}; MiniDumpWriteDump: error {code})");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or Win32Exception or InvalidOperationException)
        {
            ConsoleLog.Print(what + $"; no dump ({e.Message})");
        }
    }

    /// <summary>
    /// Deletes the older dumps with this prefix, so that with the new one no more than
    /// <see cref="DumpsKept"/> remain, and names the new one.
    /// </summary>
    public static string NewDumpFile(string folder, string prefix)
    {
        // Names are sortable timestamps, so newest come first; keeping DumpsKept - 1 leaves room
        // for the new one, e.g. 3 kept means 2 old plus the new.
        foreach (var old in new DirectoryInfo(folder).GetFiles(prefix + "-*.dmp")
            .OrderByDescending(f => f.Name).Skip(DumpsKept - 1)) old.Delete();
        // Local time to the second; two dumps in the same second would share a name and the second
        // would overwrite the first.
        return Path.Combine(folder, $"{prefix}-{DateTime.Now:yyyyMMdd-HHmmss}.dmp");
    }

    /// <summary>Where stall dumps are kept.</summary>
    public static string DumpFolder => _dumpFolder;

    /// <summary>
    /// Asks the runtime, over its own diagnostics port, for a dump of all its threads. Returns null
    /// when the runtime wrote the file, otherwise why it did not.
    /// </summary>
    private static string CreateDump(string file)
    {
        if (!OperatingSystem.IsWindows()) return "the diagnostic port is only asked on Windows";
        using var pipe = new NamedPipeClientStream(".", $"dotnet-diagnostic-{System.Environment.ProcessId}", PipeDirection.InOut);
        // Connect throws TimeoutException after 5 s, which the caller turns into a reason.
        pipe.Connect(5000);    // a dead port must not hang what is already being reported
        var options = new MemoryStream();
        using (var write = new BinaryWriter(options, Encoding.Unicode, leaveOpen: true))
        {
            // The length counts UTF-16 characters including the terminating null, not bytes.
            write.Write((uint)file.Length + 1);
            write.Write(Encoding.Unicode.GetBytes(file + "\0"));
            write.Write((uint)3);
            write.Write((uint)0);
        }
        var request = new MemoryStream();
        using (var write = new BinaryWriter(request))
        {
            write.Write(Encoding.ASCII.GetBytes("DOTNET_IPC_V1\0"));
            // The 20-byte header is the 14-byte magic, this 2-byte size, the two command bytes and
            // 2 reserved bytes; the size covers header and payload.
            write.Write((ushort)(20 + options.Length));
            write.Write((byte)1); write.Write((byte)1);    // the dump command set and its core dump command
            write.Write((ushort)0);
            write.Write(options.ToArray());
        }
        pipe.Write(request.ToArray());
        pipe.Flush();
        var reply = new byte[24];
        var got = 0;
        while (got < reply.Length)
        {
            var read = pipe.Read(reply, got, reply.Length - got);
            if (read <= 0) break;
            got += read;
        }
        // At least a full 20-byte header is needed; byte 16 is the reply's command set and 255
        // marks a server response.
        if (got < 20 || reply[16] != 255)
            return $"the diagnostic port answered {got} bytes";
        // A 4-byte result code follows the header; if it is missing, the result is taken as zero.
        var hresult = got >= 24 ? BitConverter.ToUInt32(reply, 20) : 0;
        if (reply[17] != 0 || hresult != 0)
            return string.Create(CultureInfo.InvariantCulture, $"the runtime refused (0x{hresult:X8})");
        return File.Exists(file) ? null : "the runtime answered but wrote no file";
    }

    [DllImport("dbghelp.dll", SetLastError = true)]
    private static extern bool MiniDumpWriteDump(nint process, uint processId, SafeFileHandle file, uint type,
        nint exception, nint userStream, nint callback);

    /// <summary>A native dump of this process.</summary>
    private static int MiniDump(string file) { using var process = Process.GetCurrentProcess(); return MiniDump(process, file); }

    /// <summary>
    /// The same, of any process. The dump type 0x1960 holds thread information, the memory map,
    /// process and thread data, the memory the stacks point into, and the unloaded modules.
    /// </summary>
    public static int MiniDump(Process process, string file)
    {
        using var stream = new FileStream(file, FileMode.Create, System.IO.FileAccess.ReadWrite, FileShare.None);
        var wrote = MiniDumpWriteDump(process.Handle, (uint)process.Id, stream.SafeFileHandle, 0x1960, 0, 0, 0);
        var code = wrote ? 0 : Marshal.GetLastWin32Error();
        // The stream is closed first so the half-written file can be deleted; the error code was
        // read beforehand so cleanup cannot change it.
        if (!wrote) { stream.Dispose(); File.Delete(file); }
        return code;
    }
}
