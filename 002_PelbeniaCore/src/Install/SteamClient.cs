using System.Diagnostics;

namespace Pelbenia.Core.Install;

/// <remarks>
/// <para>Steam holds every app's userdata in memory and rewrites whatever is in
/// <c>localconfig.vdf</c> back over it at exit, so the only moment a config write
/// survives is while Steam is closed: close it, write, start it again.</para>
///
/// <para>Closing asks Steam with <c>steam -shutdown</c> and waits for its process to go.
/// Starting it again puts Steam in its own systemd unit when <c>systemd-run</c> is there,
/// so it doesn't die with the caller's cgroup.</para>
/// </remarks>
public static class SteamClient
{
    /// <remarks>
    /// The pid of the fake Steam written under the directory <c>PELBENIA_STEAM_PROC</c> points at.
    /// </remarks>
    public const int FakeSteamPid = 4242;

    /// <summary>Running under gamescope.</summary>
    public static bool IsGameMode(Func<string, string?>? environment = null)
    {
        // Injectable lookup so tests can supply variables without touching the process
        // environment.
        environment ??= Environment.GetEnvironmentVariable;
        // XDG_CURRENT_DESKTOP is colon-separated, so GNOME:gamescope is a possible value -
        // match whole entries, not the whole string.
        return (environment("XDG_CURRENT_DESKTOP") ?? "").Split(':').Any(d => d.Equals("gamescope", StringComparison.OrdinalIgnoreCase))
            || !string.IsNullOrEmpty(environment("GAMESCOPE_WAYLAND_DISPLAY"));
    }

    /// <summary>
    /// Whether Steam is open and running as the user - a userdata write now is discarded at exit.
    /// </summary>
    /// <remarks>
    /// Steam's exe name, uid-restricted rather than elevating to sudo: Steam runs as this user,
    /// and one that Pelbenia can't see is one Pelbenia couldn't close either.
    /// </remarks>
    public static bool IsRunning()
    {
        // When PELBENIA_STEAM_PROC is set the fixture tree decides, on every OS; otherwise only
        // Linux is checked, and elsewhere Steam counts as not running.
        return FakeProc is { } fake ? SteamProcesses(fake).Count > 0 : OperatingSystem.IsLinux() && SteamProcesses().Count > 0;
    }

    /// <summary>
    /// Where the fake is installed, if one is in use.
    /// </summary>
    /// <remarks>
    /// An env var, not a marker file sitting in ~/.steam where it could outlive a run.
    /// </remarks>
    public static string? FakeProc
    {
        // An empty value counts as unset, so exporting the variable blank turns the fake off.
        get => Environment.GetEnvironmentVariable("PELBENIA_STEAM_PROC") is { Length: > 0 } p ? p : null;
    }

    /// <summary>
    /// Installs the fake /proc fixture: a steam comm under a FakeSteamPid directory.
    /// </summary>
    /// <remarks>
    /// Carries Steam's actual comm bytes - "steam" followed by a newline - because the
    /// real file has a trailing newline and the reader is meant to trim it.
    /// </remarks>
    public static void WriteFakeSteam(string proc)
    {
        var dir = Path.Combine(proc, FakeSteamPid.ToString(System.Globalization.CultureInfo.InvariantCulture));
        Directory.CreateDirectory(dir);
        // Written with the trailing newline the real comm file has, so the TrimEnd in
        // SteamProcesses is exercised.
        File.WriteAllText(Path.Combine(dir, "comm"), "steam\n");
    }

    /// <summary>Pids of processes whose comm is exactly "steam".</summary>
    /// <param name="proc">The <c>/proc</c> this looks at - a parameter, so it can be tested against a fixture tree.</param>
    public static IReadOnlyList<int> SteamProcesses(string proc = "/proc")
    {
        var found = new List<int>();
        // Only our own processes count. A steam of another user is one this user can't touch,
        // so closing it is out of reach.
        var uid = Uid(Path.Combine(proc, "self"));
        try
        {
            foreach (var entry in Directory.EnumerateDirectories(proc))
            {
                // Non-numeric entries such as self or sys are not processes.
                if (!int.TryParse(Path.GetFileName(entry), out var pid)) continue;
                try
                {
                    // comm must equal "steam" exactly after the newline is trimmed; names like
                    // steamwebhelper don't match.
                    if (File.ReadAllText(Path.Combine(entry, "comm")).TrimEnd('\n') == "steam" && (uid is null || Uid(entry) == uid))
                        found.Add(pid);
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { } // raced with exit, or someone else's
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        return found;
    }

    /// <summary>The real uid of a process, from its status file - null when it can't be read.</summary>
    private static string? Uid(string processDir)
    {
        try
        {
            foreach (var line in File.ReadLines(Path.Combine(processDir, "status")))
                if (line.StartsWith("Uid:", StringComparison.Ordinal))
                    // Real, effective, saved, filesystem: the real one comes first.
                    return line[4..].Trim().Split('\t', ' ')[0];
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        return null;
    }

    /// <summary>Asks Steam to shut down and waits for it to go, within <paramref name="timeout"/>.</summary>
    /// <remarks><see cref="IsRunning"/>'s "Steam is open" implies it running as this user, so this always asks its own binary rather than elevating.</remarks>
    public static bool Shutdown(TimeSpan timeout)
    {
        // Nothing to close counts as success, so WhileClosed proceeds straight to the write.
        if (!IsRunning()) return true;
        if (FakeProc is { } fake)
        {
            // The fake's "Steam": wait a moment, then remove every process directory -
            // what shutting it down means.
            Thread.Sleep(500);
            foreach (var dir in Directory.EnumerateDirectories(fake).Where(d => int.TryParse(Path.GetFileName(d), out _)).ToList())
                Directory.Delete(dir, recursive: true);
            // The fake ignores timeout: one fixed half-second pause, then a single check.
            return !IsRunning();
        }
        Run("steam -shutdown");
        var waited = Stopwatch.StartNew();
        while (waited.Elapsed < timeout)
        {
            // Polled every 250 ms; Run itself may already have spent up to 30s before the timer
            // started.
            if (!IsRunning()) return true;
            Thread.Sleep(250);
        }
        // One last check after the deadline, so an exit in the final sleep still counts as closed.
        return !IsRunning();
    }

    public static bool Start()
    {
        if (FakeProc is { } fake) { WriteFakeSteam(fake); return true; }
        // systemd-run puts Steam in its own cgroup (app-steam@<guid>.service): the caller may
        // sit in a scope with KillMode=control-group, so a bare `steam &` would die with it.
        return Run("command -v systemd-run >/dev/null && " + SteamUnitCommand(Guid.NewGuid()) + " || setsid -f steam -silent") == 0;
    }

    /// <summary>The <c>systemd-run</c> invocation that puts a new Steam in its own cgroup.</summary>
    /// <remarks>Under that unit rather than as a child, because whatever spawned Pelbenia can be killed with KillMode=control-group.</remarks>
    public static string SteamUnitCommand(Guid id) =>
        $"systemd-run --user --quiet --collect --unit=app-steam@{id:N}.service --description=Steam steam -silent";

    /// <summary>
    /// Closes Steam if it is open (asking it to), runs <paramref name="write"/> while
    /// nothing is holding Steam's configuration in memory, then starts it again.
    /// </summary>
    public static ClosedWrite<T> WhileClosed<T>(Func<T> write, TimeSpan timeout)
    {
        // Closed false means the write never ran and Result is default; Started is reported true
        // since Steam was never stopped.
        if (!Shutdown(timeout)) return new ClosedWrite<T>(Closed: false, default!, Started: true);
        var result = write();
        // Start runs even when write returns normally; if write throws, Steam stays closed and the
        // exception propagates.
        return new ClosedWrite<T>(Closed: true, result, Started: Start());
    }

    /// <summary>Runs a shell one-liner, blocking for at most 30s. Exit code, or null if it didn't exit in time.</summary>
    private static int? Run(string command)
    {
        try
        {
            using var shell = Process.Start(new ProcessStartInfo("/bin/sh")
            {
                UseShellExecute = false,
                ArgumentList = { "-c", command + " </dev/null >/dev/null 2>&1" },
            });
            // On timeout the shell is left running; null then means unknown, not failure.
            return shell is null ? null : shell.WaitForExit(30_000) ? shell.ExitCode : null;
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        {
            return null;
        }
    }

    /// <summary>What it did.</summary>
    /// <param name="Closed">Whether Steam could be closed, so whether the write ran.</param>
    /// <param name="Result">What <c>write</c> returned. Default when <c>Closed</c> is false.</param>
    /// <param name="Started">Whether the start command succeeded.</param>
    public readonly record struct ClosedWrite<T>(bool Closed, T Result, bool Started);
}
