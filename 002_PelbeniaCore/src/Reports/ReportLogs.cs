using Pelbenia.Core.Game;

namespace Pelbenia.Core.Reports;

/// <summary>
/// Where the logs the report is made of are: the launcher's own log and the
/// game's.
/// </summary>
public static class ReportLogs
{
    /// <summary>
    /// How many of the newest logs in each folder are looked at.
    /// </summary>
    public const int LogsLooked = 12;

    /// <summary>
    /// How much of each log is read to tell which game wrote it.
    /// </summary>
    public const int HeadBytes = 65536;

    /// <summary>
    /// The log of the run (the one named by --log-file, else the given log) and,
    /// when the launcher started the game, the stable log beside it; null where
    /// there is none besides the run's.
    /// </summary>
    public static (string Godot, string? GodotRun) Resolve(IEnumerable<string> engineArguments, string godotLog, bool fromLauncher)
    {
        string? arg = LogFileArgument(engineArguments);
        string run = arg is null ? godotLog : Path.GetFullPath(arg);
        // When the launcher started the game, a run log "x-game.log" pairs with "x.log". Otherwise
        // the given log is the stable one, unless it is the run's own file.
        string? stable = !fromLauncher ? null : run.EndsWith(RunLogSuffix, StringComparison.OrdinalIgnoreCase)
            ? run[..^RunLogSuffix.Length] + ".log"
            : SamePath(run, godotLog) ? null : godotLog;
        return (run, stable);
    }

    private const string RunLogSuffix = "-game.log";

    /// <summary>
    /// The log file named by a --log-file argument, or null.
    /// </summary>
    public static string? LogFileArgument(IEnumerable<string> engineArguments)
    {
        List<string> list = engineArguments.ToList();
        for (int i = 0; i < list.Count; i++)
        {
            // A bare --log-file with nothing after it is passed over. The first usable occurrence
            // wins.
            if (list[i] == "--log-file" && i + 1 < list.Count)
            {
                return list[i + 1];
            }
            if (list[i].StartsWith("--log-file=", StringComparison.Ordinal))
            {
                // Everything after the first '=' is the path.
                return list[i][(list[i].IndexOf('=') + 1)..];
            }
        }
        return null;
    }

    private static bool SamePath(string a, string b)
        => string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), OperatingSystem.IsLinux()
            ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase);

    /// <summary>Godot's app_userdata/Pelbenia/logs, where the game and the launcher write.</summary>
    public static string GodotLogsFolder()
    {
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // On Linux, XDG_DATA_HOME is used only when it is set and non-empty.
        string data = OperatingSystem.IsWindows() ? Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)
            : OperatingSystem.IsMacOS() ? Path.Combine(home, "Library", "Application Support")
            : Environment.GetEnvironmentVariable("XDG_DATA_HOME") is { Length: > 0 } xdg ? xdg : Path.Combine(home, ".local", "share");
        return Path.Combine(data, OperatingSystem.IsLinux() ? "godot" : "Godot", "app_userdata", "Pelbenia", "logs");
    }

    /// <summary>
    /// The newest log of each game found in the folders, newest first: the
    /// game is read from the head of the log rather than from its name.
    /// </summary>
    public static IReadOnlyList<(GameKind Game, string Log, DateTime When)> LatestGameLogs(IEnumerable<string> folders, IReadOnlyCollection<GameKind>? games = null)
    {
        Dictionary<GameKind, (string Log, DateTime When)> best = new();
        // Uses the same case rule as SamePath, so a log reached through two folders is read only
        // once.
        HashSet<string> looked = new(OperatingSystem.IsLinux() ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase);
        foreach (string folder in folders)
        {
            if (!Directory.Exists(folder))
            {
                continue;
            }
            List<FileInfo> logs;
            try
            {
                // Only the 12 most recently written *.log files of each folder are read. A folder
                // that cannot be listed is skipped without a note.
                logs = new DirectoryInfo(folder).EnumerateFiles("*.log")
                    .OrderByDescending(f => f.LastWriteTimeUtc).Take(LogsLooked).ToList();
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                continue;
            }
            foreach (FileInfo log in logs)
            {
                if (!looked.Add(log.FullName) || GameOfLog(log.FullName) is not { } game
                    || (games is not null && !games.Contains(game)))
                {
                    continue;
                }
                // The newer write time wins across folders. On a tie, the log found first stays.
                if (!best.TryGetValue(game, out (string Log, DateTime When) current) || log.LastWriteTimeUtc > current.When)
                {
                    best[game] = (log.FullName, log.LastWriteTimeUtc);
                }
            }
        }
        List<(GameKind Game, string Log, DateTime When)> newest = [];
        foreach ((GameKind game, (string Log, DateTime When) log) in best)
        {
            newest.Add((game, log.Log, log.When));
        }
        newest.Sort((a, b) => b.When.CompareTo(a.When));
        return newest;
    }

    /// <summary>
    /// Which game wrote a log, from an "options:" line in its head that names
    /// the options file of one of the games.
    /// </summary>
    public static GameKind? GameOfLog(string path)
    {
        string head;
        try
        {
            using FileStream stream = new(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            byte[] bytes = new byte[HeadBytes];
            int length = 0;
            // Read until HeadBytes or the end, since a single Read may return less.
            for (int read; length < bytes.Length && (read = stream.Read(bytes, length, bytes.Length - length)) > 0;)
            {
                length += read;
            }
            // A character split at the 64 KiB edge decodes to a replacement character and can only
            // spoil the last line.
            head = System.Text.Encoding.UTF8.GetString(bytes, 0, length);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
        foreach (string line in head.Split('\n'))
        {
            // The prefix must match exactly, including case and the trailing space.
            if (!line.StartsWith("options: ", StringComparison.Ordinal))
            {
                continue;
            }
            string value = line["options: ".Length..].TrimEnd('\r');
            if (value.StartsWith("created ", StringComparison.Ordinal))
            {
                value = value["created ".Length..];
            }
            // Backslashes become slashes, so a Windows path yields its file name on any OS.
            string name = Path.GetFileName(value.Replace('\\', '/'));
            // The first matching options line decides, and K1 is checked before TSL.
            foreach (GameKind game in new[] { GameKind.K1, GameKind.TSL })
            {
                if (string.Equals(name, GameOptions.FileName(game), StringComparison.OrdinalIgnoreCase))
                {
                    return game;
                }
            }
        }
        return null;
    }
}
