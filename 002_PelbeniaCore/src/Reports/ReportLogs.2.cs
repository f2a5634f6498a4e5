namespace Pelbenia.Core.Reports;

/// <summary>
/// Which log files a report carries, worked out from the engine's arguments:
/// the log the game writes to, and, when started from the launcher, the
/// launcher's own log beside it.
/// </summary>
public static class ReportLogs
{
    public static (string Game, string? Godot) Resolve(IEnumerable<string> engineArguments, string godotLog, bool fromLauncher)
    {
        var requested = LogFileArgument(engineArguments);
        // A relative --log-file value is resolved against this process's current directory.
        var sayWritesIt = requested is null ? godotLog : Path.GetFullPath(requested);
        if (!fromLauncher) return (sayWritesIt, null);

        // A "-game.log" name points to the launcher's log beside it, for example "x-game.log"
        // gives "x.log"; the 9 is the length of "-game.log".
        var gameLog = sayWritesIt.EndsWith("-game.log", StringComparison.OrdinalIgnoreCase)
            ? sayWritesIt[..^9] + ".log"
            : SamePath(sayWritesIt, godotLog) ? null : godotLog;

        return (sayWritesIt, gameLog);
    }

    /// <summary>
    /// The value given to --log-file, either as the next argument or after
    /// "=", or null when there is none.
    /// </summary>
    public static string? LogFileArgument(IEnumerable<string> engineArguments)
    {
        var args = engineArguments.ToList();
        for (var i = 0; i < args.Count; i++)
        {
            // A trailing "--log-file" with no value after it is ignored.
            if (args[i] == "--log-file" && i + 1 < args.Count) return args[i + 1];
            if (args[i].StartsWith("--log-file=", StringComparison.Ordinal))
                return args[i]["--log-file=".Length..];
        }
        return null;
    }

    private static bool SamePath(string a, string b) =>
        string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), OperatingSystem.IsLinux() ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase);
}
