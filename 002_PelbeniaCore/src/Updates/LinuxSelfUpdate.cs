using System.Diagnostics;
using System.Formats.Tar;
using System.Text;

namespace Pelbenia.Core.Updates;

/// <summary>
/// One entry read back out of a release archive.
/// </summary>
/// <param name="Path">The entry's path inside the package, relative to the release folder.</param>
/// <param name="Kind">The tar entry kind.</param>
/// <param name="Mode">The permission bits the entry carries.</param>
public sealed record UnpackedEntry(string Path, TarEntryType Kind, UnixFileMode Mode);

/// <summary>
/// The Linux swap described in docs/installer.md "Linux updates": the running release folder is replaced with the new version by renames, done by a shell helper that outlives Pelbenia, because nothing may be deleted from under a running executable. Everything that touches the disk is here, next to the shell that runs it.
/// </summary>
public static partial class LinuxSelfUpdate
{
    /// <summary>docs/installer.md "Linux updates": the release folder's name under the place.</summary>
    public const string TopFolder = "Pelbenia";

    /// <summary>
    /// docs/installer.md "Linux updates": the swap lives in its own script file.
    /// </summary>
    public const string HelperName = "pelbenia-update.sh";

    /// <summary>docs/installer.md "Linux updates": where the helper's messages go.</summary>
    public const string LogName = "update.log";

    /// <summary>
    /// docs/installer.md "Linux updates": about 60 seconds is how long the helper waits for Pelbenia to exit before giving the update up.
    /// </summary>
    public const int ExitWaitTenths = 600;

    /// <summary>The folder the new version is staged in: a sibling of the running folder, so the swap is one rename (docs/installer.md "Linux updates").</summary>
    /// <param name="install">The running release folder, any absolute spelling.</param>
    /// <returns>The normalized path with ".new" after its name.</returns>
    public static string StagingFolder(string install) => Full(install) + ".new";

    /// <summary>The old release's place while the swap runs (docs/installer.md "Linux updates").</summary>
    /// <param name="install">The running release folder, any absolute spelling.</param>
    /// <returns>The normalized path with ".old" after its name.</returns>
    public static string OldFolder(string install) => Full(install) + ".old";

    /// <summary>
    /// docs/installer.md "Linux updates": the checks done before bytes are downloaded.
    /// </summary>
    /// <param name="places">From LinuxAppPlaces.Read.</param>
    /// <param name="appDir">The running release folder as reported.</param>
    /// <param name="release">The release being shown or installed; it must have a Linux build.</param>
    /// <param name="packaged">True for the portable release archive.</param>
    /// <returns>True when the Update button should be available.</returns>
    public static bool Ready(LinuxAppPlaces places, string appDir, UpdateRelease release, bool packaged) =>
        packaged
        && release.Linux is not null
        && LinuxAppInstall.IsInstalledAt(places, appDir)
        && CheckInstall(appDir) is null;

    /// <summary>
    /// docs/installer.md "Linux updates": the reasons one folder can't be swapped, with the file that's in the way.
    /// </summary>
    /// <param name="install">The running release folder.</param>
    /// <returns>Something for the user to read, or null when Stage can run next to this folder.</returns>
    public static string? CheckInstall(string install)
    {
        // A relative path is refused before GetFullPath could resolve it against the current
        // directory.
        if (!Path.IsPathRooted(install))
        {
            return "the install folder isn't a full path";
        }

        var full = Full(install);
        var parent = Path.GetDirectoryName(full);
        // For "/", GetDirectoryName returns null and the file name is empty, so there is no parent
        // to stage next to.
        if (string.IsNullOrEmpty(parent) || Path.GetFileName(full).Length == 0)
        {
            return "the install folder is a file system's root";
        }

        // docs/installer.md "Linux updates": a folder that isn't where Pelbenia runs can't be swapped.
        if (!File.Exists(Path.Combine(full, "Pelbenia.x86_64")))
        {
            return $"there is no Pelbenia.x86_64 in {full}";
        }

        if (!Directory.Exists(parent))
        {
            return $"{parent} doesn't exist";
        }

        // Only plain files block here. A folder left under either name is fine, because Stage
        // deletes the staging folder and the helper runs rm -rf on $old.
        if (File.Exists(StagingFolder(full)) || File.Exists(OldFolder(full)))
        {
            return $"a file is in the way: {StagingFolder(full)} or {OldFolder(full)}";
        }

        return null;
    }

    /// <summary>
    /// Writes the new version into the staging folder and checks that it has something to run. docs/installer.md "Linux updates": nothing is touched until this returns, and a failure leaves no staging folder behind, that's the rollback.
    /// </summary>
    /// <param name="archive">The .tar.gz release archive.</param>
    /// <param name="install">The running release folder.</param>
    /// <returns>The staging folder, ready for the swap.</returns>
    /// <exception cref="InvalidOperationException">The install folder can't be swapped.</exception>
    /// <exception cref="InvalidDataException">The package has nothing to run.</exception>
    public static string Stage(string archive, string install)
    {
        var failure = CheckInstall(install);
        if (failure is not null)
        {
            throw new InvalidOperationException(failure);
        }

        var staging = StagingFolder(install);
        // A staging folder left by an earlier attempt is cleared first, so none of its files can
        // mix into the new version.
        DeleteFolder(staging);
        try
        {
            Unpack(archive, staging);

            // docs/installer.md "Linux updates": without a program to run, there is no swap to make.
            if (!File.Exists(Path.Combine(staging, "Pelbenia.x86_64")))
            {
                throw new InvalidDataException("update: the package has no Pelbenia/Pelbenia.x86_64");
            }

            return staging;
        }
        catch
        {
            DeleteFolder(staging);
            throw;
        }
    }

    /// <summary>
    /// The text of the helper: docs/installer.md "Linux updates" says how it waits, swaps, falls back and cleans up, and what it logs.
    /// </summary>
    /// <param name="install">The running release folder.</param>
    /// <param name="pid">Pelbenia's pid, read before it exits.</param>
    /// <param name="archive">The downloaded archive, removed once done.</param>
    /// <param name="log">Where the helper's own messages go.</param>
    /// <param name="version">The version being installed, for the log lines.</param>
    /// <param name="launcher">What the helper starts afterwards; the Avalonia launcher when null.</param>
    /// <returns>The script, "\n" endings.</returns>
    public static string HelperScript(string install, int pid, string archive, string log, string version,
        LinuxLauncher? launcher = null)
    {
        install = Full(install);
        launcher ??= LinuxLauncher.Avalonia;
        // The executable is double-quoted around $app, but the arguments are appended unquoted, so
        // sh splits them into words.
        var start = $"\"$app/{launcher.ExeName}\"{(launcher.Arguments.Length == 0 ? "" : " " + launcher.Arguments)}";
        var fallback = $"\"$app/Pelbenia.x86_64\" {LinuxAppInstall.LauncherArguments}";
        var text = new StringBuilder();
        text.Append("#!/bin/sh\n");
        text.Append("# Pelbenia's update helper (docs/installer.md \"Linux updates\"): swaps in the new version once Pelbenia has exited.\n");
        text.Append($"pid={pid}\n");
        // Quote keeps spaces and quotes in paths intact. For example, /home/o'n becomes
        // '/home/o'\''n'.
        text.Append($"app={Quote(install)}\n");
        text.Append($"new={Quote(StagingFolder(install))}\n");
        text.Append($"old={Quote(OldFolder(install))}\n");
        text.Append($"archive={Quote(archive)}\n");
        // From here on, every line of output and every mv or rm error from the helper is appended
        // to the log.
        text.Append($"exec >>{Quote(log)} 2>&1\n");
        // docs/installer.md "Linux updates": `date` puts a wall clock on every line of the log.
        text.Append("say() { echo \"$(date '+%Y-%m-%d %H:%M:%S') update: $*\"; }\n");
        // docs/installer.md "Linux updates": start runs the app from its folder, detached with setsid when there is one, otherwise with nohup in the background.
        text.Append("start() {\n");
        // If $app can't be entered, start returns 1 and launches nothing.
        text.Append("  cd \"$app\" || return 1\n");
        // docs/installer.md "Linux updates": falls back to the plain executable when the launcher isn't there.
        if (launcher.ExeName != "Pelbenia.x86_64")
        {
            // set -- puts the command into the function's positional parameters, so "$@" runs it
            // and $1 names it in the start record.
            text.Append($"  if [ -x \"$app/{launcher.ExeName}\" ]; then set -- {start}; else set -- {fallback}; fi\n");
        }
        else
        {
            // When the launcher is the plain executable, it starts with
            // LinuxAppInstall.LauncherArguments rather than launcher.Arguments.
            text.Append($"  set -- {fallback}\n");
        }

        // setsid -f forks and returns at once. The app's output goes to /dev/null, so it doesn't
        // land in the helper's log.
        text.Append("  if command -v setsid >/dev/null 2>&1; then setsid -f \"$@\" </dev/null >/dev/null 2>&1\n");
        text.Append("  else nohup \"$@\" </dev/null >/dev/null 2>&1 & fi\n");
        // docs/installer.md "Linux updates": the one-line start record.
        text.Append("  say \"started $1\"\n");
        text.Append("}\n");
        // docs/installer.md "Linux updates": the folders, the archive and the script itself.
        text.Append("finish() { rm -rf \"$new\" \"$old\"; rm -f \"$archive\" \"$0\"; }\n");
        // The single-quoted version and the double-quoted text are adjacent, so sh joins them into
        // one argument.
        text.Append($"say {Quote(version)}\": waiting for Pelbenia ($pid) to exit\"\n");
        // docs/installer.md "Linux updates": a process that doesn't exit in time gives the update up instead of blocking it forever.
        text.Append("n=0\n");
        // kill -0 sends no signal; it only tests whether the pid still exists, so the loop ends
        // once Pelbenia is gone.
        text.Append("while kill -0 \"$pid\" 2>/dev/null; do\n");
        text.Append("  n=$((n + 1))\n");
        // Each pass sleeps 0.1 s, so 600 passes is about 60 s. Giving up removes the staged
        // folder, the archive and the script but starts nothing, since $app is untouched and
        // Pelbenia is still running.
        text.Append($"  if [ \"$n\" -ge {ExitWaitTenths} ]; then say \"Pelbenia ($pid) is still running; update given up\"; rm -rf \"$new\"; rm -f \"$archive\" \"$0\"; exit 1; fi\n");
        text.Append("  sleep 0.1\n");
        text.Append("done\n");
        // docs/installer.md "Linux updates": rm -rf "$old" before the swap cleans a previous update that crashed mid-swap.
        text.Append("if [ ! -x \"$new/Pelbenia.x86_64\" ]; then say \"no executable Pelbenia in $new; the old version starts\"; finish; start; exit 1; fi\n");
        text.Append("rm -rf \"$old\"\n");
        text.Append("if ! mv \"$app\" \"$old\"; then say \"couldn't move $app aside; the old version starts\"; finish; start; exit 1; fi\n");
        // docs/installer.md "Linux updates": mv to a different file system degrades to copy+delete and is not atomic; exotic, everything here is under one home.
        text.Append("if ! mv \"$new\" \"$app\"; then say \"couldn't move $new into place; the old version is put back\"\n");
        // docs/installer.md "Linux updates": one more rename back, so $app is never missing unless even this one fails and the output names where the old version stayed.
        text.Append("  if mv \"$old\" \"$app\"; then finish; start; else say \"couldn't put $old back: Pelbenia is in $old\"; fi\n");
        // This exit is reached on both branches, so when putting $old back fails, finish never
        // runs and never deletes $old, which then holds the only copy of Pelbenia.
        text.Append("  exit 1\n");
        text.Append("fi\n");
        text.Append($"say {Quote(version)}\" is in $app\"\n");
        // finish removes the script ($0) before start runs. sh keeps reading from its open file,
        // which stays readable after the unlink.
        text.Append("finish\n");
        text.Append("start\n");
        return text.ToString();
    }

    /// <summary>
    /// Stages the helper and starts it. docs/installer.md "Linux updates": it is rewritten on every update and removed by itself after the swap.
    /// </summary>
    /// <param name="install">The running release folder.</param>
    /// <param name="archive">The downloaded archive.</param>
    /// <param name="directory">Pelbenia's data folder (LinuxAppPlaces.Data).</param>
    /// <param name="version">The version being installed.</param>
    /// <param name="launcher">What the helper starts afterwards.</param>
    /// <returns>The script's path, for the log and for the tests.</returns>
    public static string StartHelper(string install, string archive, string directory, string version,
        LinuxLauncher? launcher = null)
    {
        Directory.CreateDirectory(directory);
        var script = Path.Combine(directory, HelperName);
        var log = Path.Combine(directory, LogName);
        // Environment.ProcessId is this process, the one the helper waits on. Writing without a
        // BOM keeps "#!" as the first bytes, so sh reads the first line as a comment.
        File.WriteAllText(script, HelperScript(install, Environment.ProcessId, archive, log, version, launcher), new UTF8Encoding(false));
        StartDetached(script, directory);
        return script;
    }

    /// <summary>
    /// docs/installer.md "Linux updates": the helper runs under setsid, with a plain /bin/sh as the fallback for systems where setsid can't be run.
    /// </summary>
    /// <param name="script">The staged helper.</param>
    /// <param name="directory">Pelbenia's data folder, the helper's working directory.</param>
    public static void StartDetached(string script, string directory)
    {
        void Configure(ProcessStartInfo info)
        {
            info.UseShellExecute = false;
            info.WorkingDirectory = directory;
        }

        // The owner gets read, write and execute, and group and other get no bits.
        SetMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        try
        {
            var info = new ProcessStartInfo("setsid", ["-f", "/bin/sh", script]);
            Configure(info);
            using var setsid = Process.Start(info);
            // setsid -f exits right after forking, so this normally returns well inside 5 s. The
            // helper keeps running either way.
            setsid?.WaitForExit(5000);
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // docs/installer.md "Linux updates": without setsid the helper runs as a plain child of this process.
            var info = new ProcessStartInfo("/bin/sh", [script]);
            Configure(info);
            // Dispose only releases the handle. It doesn't wait, and the helper keeps running.
            Process.Start(info)?.Dispose();
        }
    }

    /// <summary>
    /// The path an entry name turns into inside the release folder, or null for names that aren't relative slash paths, hold "." or "..", or lie outside the top folder.
    /// </summary>
    /// <param name="name">The entry's name inside the archive.</param>
    /// <returns>The relative path, or null when the entry doesn't belong.</returns>
    private static string? Relative(string name)
    {
        // Absolute names, backslashes and NUL are refused before splitting, because each could
        // turn into a path outside the folder.
        if (name.Length == 0 || name.StartsWith('/') || name.Contains('\\') || name.Contains('\0'))
        {
            return null;
        }

        // A leading "./" and empty segments are dropped. For example, "./Pelbenia//lib/x.so" becomes
        // [Pelbenia, lib, x.so] and yields "lib/x.so", while "Pelbenia/" yields "", the release folder
        // itself.
        var parts = (name.StartsWith("./", StringComparison.Ordinal) ? name[2..] : name).TrimEnd('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        // The first segment must equal TopFolder exactly, case included. Any "." or ".." segment
        // is refused, so the result can never climb out of the release folder.
        if (parts.Length == 0 || parts[0] != TopFolder || parts.Any(p => p is "." or ".."))
        {
            return null;
        }

        return string.Join('/', parts.Skip(1));
    }

    /// <summary>Makes a file's bits match the archive, on POSIX only: SetUnixFileMode throws on Windows.</summary>
    /// <param name="path">The file.</param>
    /// <param name="mode">The bits to set.</param>
    private static void SetMode(string path, UnixFileMode mode)
    {
        if (!OperatingSystem.IsWindows())
        {
            File.SetUnixFileMode(path, mode);
        }
    }

    /// <summary>Removes a folder and everything under it, a no-op on a missing one.</summary>
    /// <param name="path">The folder.</param>
    private static void DeleteFolder(string path)
    {
        if (Directory.Exists(path))
        {
            Directory.Delete(path, recursive: true);
        }
    }

    /// <summary>Quotes a value for /bin/sh: single quotes, with each inner single quote closed, escaped and reopened.</summary>
    /// <param name="value">Any text.</param>
    /// <returns>The quoted text.</returns>
    private static string Quote(string value) => "'" + value.Replace("'", "'\\''") + "'";

    /// <summary>The fully qualified path without a trailing separator.</summary>
    /// <param name="path">Any path.</param>
    /// <returns>The normalized path.</returns>
    private static string Full(string path) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));

    /// <summary>Whether a path sits under a folder.</summary>
    /// <param name="inner">The path.</param>
    /// <param name="outer">The folder.</param>
    /// <returns>True when it is below the folder.</returns>
    private static bool IsInside(string inner, string outer)
    {
        var candidate = Full(inner);
        // A sibling whose name starts with the folder's must not match, hence the separator at the end of the prefix.
        return candidate.StartsWith(Full(outer) + Path.DirectorySeparatorChar, StringComparison.Ordinal);
    }
}
