using System;
using System.Collections.Generic;
using System.IO;

namespace Pelbenia.Game.Platform;

/// <summary>
/// The --check gate's display precondition: which display the run uses, and whether the process table shows a
/// headless gamescope among its ancestors.
/// </summary>
public static class LinuxCheckDisplay
{
    /// <summary>DISPLAY or WAYLAND_DISPLAY, and whether a headless gamescope is up alongside the GL run.</summary>
    public static string Describe()
    {
        // DISPLAY wins when both variables are set, and an empty value counts as unset.
        var display = Environment.GetEnvironmentVariable("DISPLAY") is { Length: > 0 } x11 ? $"DISPLAY {x11}"
            : Environment.GetEnvironmentVariable("WAYLAND_DISPLAY") is { Length: > 0 } way ? $"WAYLAND_DISPLAY {way}"
            : "no display";
        return InHeadlessGamescope() ? $"a headless gamescope ({display})" : $"the desktop's {display}, on the user's screen";
    }

    /// <summary>Whether its ancestry (up to four parents) reaches a `gamescope --backend headless`; any argv
    /// whose first path's file is `gamescope`, so a wrapper or an absolute directory doesn't move it.</summary>
    public static bool InHeadlessGamescope()
    {
        try
        {
            // The walk starts from this process and climbs at most four parents. The process
            // itself is never checked.
            var pid = Environment.ProcessId;
            for (int hops = 0; hops < 4; hops++)
            {
                pid = ParentOf(pid);
                // A pid of 1 or 0 means the chain has reached init without a gamescope.
                if (pid <= 1) return false;
                // cmdline separates argv with NULs and ends with one. Dropping empty entries
                // removes that trailing one, and any empty argument.
                if (IsHeadlessGamescope(File.ReadAllText($"/proc/{pid}/cmdline").Split('\0', StringSplitOptions.RemoveEmptyEntries)))
                    return true;
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or FormatException) { }
        // A process that exits mid-walk, an unreadable /proc entry or an unparsable stat all count
        // as no headless gamescope.
        return false;
    }

    /// <summary>Whether an argv is a headless gamescope's: its command is gamescope and it asks for --backend
    /// headless before any `--`.</summary>
    public static bool IsHeadlessGamescope(IReadOnlyList<string> args)
    {
        // Only the file name is compared, so /usr/bin/gamescope matches.
        if (args.Count == 0 || Path.GetFileName(args[0]) != "gamescope") return false;
        // Arguments after `--` belong to the command gamescope runs, so they are not read. Both
        // `--backend=headless` and `--backend headless` count.
        for (var i = 1; i < args.Count && args[i] != "--"; i++)
            if (args[i] == "--backend=headless" || (args[i] == "--backend" && i + 1 < args.Count && args[i + 1] == "headless")) return true;
        return false;
    }

    /// <summary>The process's parent pid, read after the last paren of its stat (a comm may contain parens and
    /// spaces).</summary>
    private static int ParentOf(int pid)
    {
        // stat reads "pid (comm) state ppid ...", and the comm may hold parens and spaces.
        var stat = File.ReadAllText($"/proc/{pid}/stat");
        var close = stat.LastIndexOf(')');
        // close + 2 skips ") ", leaving "state ppid ...". For "4242 (a (b) c) S 4100 ..." this
        // gives 4100.
        return int.Parse(stat[(close + 2)..].Split(' ')[1], System.Globalization.CultureInfo.InvariantCulture);
    }
}
