using System.Runtime.InteropServices;

namespace Pelbenia.Core.Reports;

/// <summary>
/// The arguments the current process was invoked with, read as the operating system recorded them
/// where it can be asked, rather than as the runtime chose to parse them: <c>KERN_PROCARGS2</c> on
/// macOS, <c>/proc/self/cmdline</c> on Linux, and <c>Environment.GetCommandLineArgs</c> otherwise.
/// </summary>
public static class ProcessArguments
{
    // sysctl(CTL_KERN, KERN_PROCARGS2, pid).
    private const int CtlKern = 1;
    private const int KernProcArgs2 = 49;

    [DllImport("libc", EntryPoint = "sysctl", SetLastError = true)]
    private static extern int sysctl(int[] name, uint namelen, byte[]? oldp, ref nint oldlenp, nint newp, nint newlen);

    /// <summary>
    /// The process's own arguments, without the program itself. Falls back to what the runtime
    /// parsed when the operating system cannot be asked.
    /// </summary>
    public static IReadOnlyList<string> Current()
    {
        try
        {
            if (OperatingSystem.IsMacOS())
            {
                List<string>? args = MacArguments();
                // An empty result from macOS falls through to the runtime's own parsing rather
                // than reporting no arguments.
                if (args is { Count: > 0 })
                    return args;
            }

            if (OperatingSystem.IsLinux() && File.Exists("/proc/self/cmdline"))
            {
                // NUL-separated and NUL-terminated: drop the program and the empty piece after the last NUL.
                string[] parts = File.ReadAllText("/proc/self/cmdline").Split('\0');
                // With "prog\0a\0b\0" the split gives ["prog","a","b",""]. Skipping one element
                // and taking length minus 2 leaves ["a","b"]. Math.Max keeps Take non-negative
                // when the file is empty and the split yields one piece.
                return parts.Skip(1).Take(Math.Max(0, parts.Length - 2)).ToList();
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
                                      or DllNotFoundException or EntryPointNotFoundException)
        {
        }

        return Environment.GetCommandLineArgs().Skip(1).ToList();
    }

    /// <summary>
    /// The arguments up to the first "--"; whatever follows it belongs to another tool.
    /// </summary>
    public static IEnumerable<string> Engine() => Current().TakeWhile(a => a != "--");

    private static List<string>? MacArguments()
    {
        int[] mib = [CtlKern, KernProcArgs2, Environment.ProcessId];
        nint size = 0;

        // The first call passes no buffer and only asks for the size. Anything of 4 bytes or less
        // cannot hold more than argc, so it is treated as unavailable.
        if (sysctl(mib, 3, null, ref size, 0, 0) != 0 || size <= 4)
            return null;

        byte[] data = new byte[(int)size];

        // Only the length the second call wrote back is parsed, which can be less than the size
        // from the first call.
        return sysctl(mib, 3, data, ref size, 0, 0) == 0 ? ParseProcArgs2(data.AsSpan(0, (int)size)) : null;
    }

    /// <summary>
    /// <c>KERN_PROCARGS2</c> lays the buffer out as a 4-byte <c>argc</c>, then the executable path
    /// (NUL-terminated, then zero bytes up to argv[0]), then the argc NUL-terminated arguments back
    /// to back. Exposed so the parser is testable against a captured buffer.
    /// </summary>
    internal static List<string>? ParseProcArgs2(ReadOnlySpan<byte> data)
    {
        if (data.Length < 4)
            return null;

        // argc is read in host byte order from the first 4 bytes. A negative count yields no
        // arguments.
        int count = BitConverter.ToInt32(data[..4]);
        int at = 4;
        while (at < data.Length && data[at] != 0)   // executable_path
            at++;
        while (at < data.Length && data[at] == 0)   // the padding before argv[0]
            at++;

        List<string> args = new(Math.Max(0, count));
        // The loop stops at the end of the buffer even if fewer than argc strings were found, so a
        // short buffer returns the arguments read so far.
        for (int i = 0; i < count && at < data.Length; i++)
        {
            int end = at;
            while (end < data.Length && data[end] != 0)
                end++;
            args.Add(System.Text.Encoding.UTF8.GetString(data[at..end]));
            at = end + 1;
        }

        // args[0] is the program itself.
        return args.Count > 0 ? [.. args.Skip(1)] : args;
    }
}
