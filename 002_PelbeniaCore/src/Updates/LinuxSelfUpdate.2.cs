using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace Pelbenia.Core.Updates
{
    /// <summary>
    /// Linux self-replace: the new version goes beside the install, a helper waits for Pelbenia to exit, swaps folders, and starts the new version.
    /// </summary>
    public static partial class LinuxSelfUpdate
    {
        /// <summary>
        /// The folder the release's archive roots its files in: <c>Pelbenia/Pelbenia.x86_64</c>.
        /// </summary>
        public const string TopFolder = "Pelbenia";

        /// <summary>The file the helper announces itself as.</summary>
        public const string HelperName = "pelbenia-update.sh";

        /// <summary>The helper's own log, next to it, appended to: what to look at when an update doesn't take.</summary>
        public const string LogName = "update.log";

        /// <summary>How many tenths of a second the helper keeps waiting for Pelbenia to exit: 60 seconds, then it gives up.</summary>
        public const int ExitWaitTenths = 600;

        /// <summary>The folder beside the install where the new version is unpacked before it's swapped in.</summary>
        public static string StagingFolder(string install)
        {
            // Sits beside the install, not inside it, so the helper's rename is a move within one
            // parent folder and the install can be swapped as a whole.
            return Full(install) + ".new";
        }

        /// <summary>Where the running version waits while its replacement takes its place.</summary>
        public static string OldFolder(string install)
        {
            return Full(install) + ".old";
        }

        /// <summary>
        /// Whether this Linux copy can replace itself: it is packaged, the release has a Linux file, the copy is installed where the
        /// launcher expects it, and the install passes <see cref="CheckInstall"/>.
        /// </summary>
        public static bool Ready(LinuxAppPlaces places, string appDir, UpdateRelease release, bool packaged)
        {
            return packaged && release.Linux != null && LinuxAppInstall.IsInstalledAt(places, appDir) && CheckInstall(appDir) == null;
        }

        /// <summary>What's wrong with updating this install, or <c>null</c> when nothing is. Never installs over the root of the file system: that would wipe the whole machine.</summary>
        public static string CheckInstall(string install)
        {
            if (!Path.IsPathRooted(install)) return "the install folder isn't a full path";
            string full = Full(install);
            string parent = Path.GetDirectoryName(full);
            // A root such as "/" has no parent and an empty file name; either case stops the
            // update before anything is deleted or moved.
            if (parent == null || parent.Length == 0 || Path.GetFileName(full).Length == 0) return "the install folder is a file system's root";
            if (!File.Exists(Path.Combine(full, "Pelbenia.x86_64"))) return "there is no Pelbenia.x86_64 in " + full;
            if (!Directory.Exists(parent)) return parent + " doesn't exist";
            // Only files are checked here: leftover folders with these names are deleted by Stage
            // and the helper, but a plain file would make the unpack or the rename fail.
            if (File.Exists(StagingFolder(full)) || File.Exists(OldFolder(full))) return "a file is in the way: " + StagingFolder(full) + " or " + OldFolder(full);
            return null;
        }

        /// <summary>
        /// Unpacks the release archive into the staging folder beside the install and returns that folder. Throws when the
        /// archive has no Pelbenia executable, so nothing gets swapped in from a wrong file; the staging folder is removed on any failure.
        /// </summary>
        public static string Stage(string archive, string install)
        {
            string problem = CheckInstall(install);
            if (problem != null) throw new InvalidOperationException(problem);
            string staging = StagingFolder(install);
            // Clears a staging folder left by an earlier attempt so the new version's files don't
            // mix with stale ones.
            DeleteFolder(staging);
            try
            {
                Unpack(archive, staging);
                // An archive that unpacks but lacks the executable must not reach the swap, or the
                // helper would move a broken folder into place.
                if (!File.Exists(Path.Combine(staging, "Pelbenia.x86_64"))) throw new InvalidDataException("update: the package has no " + TopFolder + "/Pelbenia.x86_64");
                return staging;
            }
            catch
            {
                // The staging folder is removed on any failure, including a throw from Unpack,
                // before the exception is passed on unchanged.
                DeleteFolder(staging);
                throw;
            }
        }
        #region Unpacking the archive

        /// The Release archive's member paths are folder-relative with a "Pelbenia" top folder.
        private static string Relative(string name)
        {
            // Absolute names, backslashes and NUL bytes are refused outright, so no member can be
            // written outside the staging folder.
            if (name.Length == 0 || name.StartsWith('/') || name.Contains('\\') || name.Contains('\0')) return null;
            // A leading "./" is dropped and empty segments are removed, so "./Pelbenia//x" and
            // "Pelbenia/x" give the same parts, ["Pelbenia", "x"].
            string[] parts = (name.StartsWith("./", StringComparison.Ordinal) ? name[2..] : name).TrimEnd('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
            // Every member must sit under the top folder, and no "." or ".." segment is allowed,
            // so a name like "Pelbenia/../x" is rejected.
            if (parts.Length == 0 || parts[0] != TopFolder || parts.Any((string p) => p == "." || p == "..")) return null;
            // The top folder is stripped: "Pelbenia/bin/a" becomes "bin/a", and "Pelbenia" alone
            // becomes "", the staging folder itself.
            return string.Join('/', parts.Skip(1));
        }

        /// No-op on Windows.
        private static void SetMode(string path, UnixFileMode mode)
        {
            if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(path, mode);
        }

        #endregion
        #region The helper

        private static void DeleteFolder(string path)
        {
            if (Directory.Exists(path)) Directory.Delete(path, true);
        }

        private static string Quote(string value)
        {
            // Single-quotes a value for sh; each embedded ' becomes '\'' (close, escaped quote,
            // reopen), so a path "a'b" becomes 'a'\''b'.
            return "'" + value.Replace("'", "'\\''") + "'";
        }

        private static string Full(string path)
        {
            return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        }

        /// <summary><paramref name="inner"/> is inside <paramref name="outer"/> (case-sensitive, like Linux's own path comparison).</summary>
        private static bool IsInside(string inner, string outer)
        {
            string i = Full(inner);
            string o = Full(outer);
            // The separator is appended so "/opt/Pelbenia2" doesn't count as inside "/opt/Pelbenia";
            // an equal path is not inside either.
            return i.StartsWith(o + Path.DirectorySeparatorChar, StringComparison.Ordinal);
        }

        #endregion
        #region Trigger

        /// <summary>The helper, with every path in it as an absolute literal: it runs after Pelbenia, so it trusts nothing about its own start folder.</summary>
        public static string HelperScript(string install, int pid, string archive, string log, string version)
        {
            install = Full(install);
            StringBuilder script = new StringBuilder();
            script.Append("#!/bin/sh\n");
            script.Append("# Pelbenia's update helper (docs/installer.md \"Linux updates\"): swaps in the new version once Pelbenia has exited.\n");
            script.Append("pid=").Append(pid).Append('\n');
            script.Append("app=").Append(Quote(install)).Append('\n');
            script.Append("new=").Append(Quote(StagingFolder(install))).Append('\n');
            script.Append("old=").Append(Quote(OldFolder(install))).Append('\n');
            script.Append("archive=").Append(Quote(archive)).Append('\n');
            // From here on, everything the helper and its commands print is appended to the log,
            // since the helper has no terminal.
            script.Append("exec >>").Append(Quote(log)).Append(" 2>&1\n");
            script.Append("say() { echo \"$(date '+%Y-%m-%d %H:%M:%S') update: $*\"; }\n");
            script.Append("start() {\n");
            script.Append("  cd \"$app\" || return 1\n");
            // setsid -f puts the new Pelbenia in its own session, so it keeps running after the
            // helper exits; nohup is the fallback where setsid is absent.
            script.Append("  if command -v setsid >/dev/null 2>&1; then setsid -f \"$app/").Append("Pelbenia.x86_64").Append("\" ").Append(LinuxAppInstall.LauncherArguments).Append(" </dev/null >/dev/null 2>&1\n");
            script.Append("  else nohup \"$app/").Append("Pelbenia.x86_64").Append("\" ").Append(LinuxAppInstall.LauncherArguments).Append(" </dev/null >/dev/null 2>&1 & fi\n");
            script.Append("  say \"started $app/").Append("Pelbenia.x86_64").Append("\"\n");
            script.Append("}\n");
            // Removes the staging and old folders, the downloaded archive and the script itself
            // ($0), so a finished run leaves only the log.
            script.Append("finish() { rm -rf \"$new\" \"$old\"; rm -f \"$archive\" \"$0\"; }\n");
            script.Append("say ").Append(Quote(version ?? "")).Append("\": waiting for Pelbenia ($pid) to exit\"\n");
            script.Append("n=0\n");
            script.Append("while kill -0 \"$pid\" 2>/dev/null; do\n");
            script.Append("  n=$((n + 1))\n");
            // After ExitWaitTenths checks of 0.1 s each (600 × 0.1 s = 60 s) the update is given
            // up; the install is untouched and the old version is not restarted.
            script.Append("  if [ \"$n\" -ge ").Append(ExitWaitTenths).Append(" ]; then say \"Pelbenia ($pid) is still running; update given up\"; rm -rf \"$new\"; rm -f \"$archive\" \"$0\"; exit 1; fi\n");
            script.Append("  sleep 0.1\n");
            script.Append("done\n");
            // -x also requires the execute bit, which a file that merely exists may lack; without
            // it the old version is kept and started.
            script.Append("if [ ! -x \"$new/").Append("Pelbenia.x86_64").Append("\" ]; then say \"no executable Pelbenia in $new; the old version starts\"; finish; start; exit 1; fi\n");
            script.Append("rm -rf \"$old\"\n");
            // The install moves aside before the new one comes in; if that fails, nothing has
            // changed and the old version restarts.
            script.Append("if ! mv \"$app\" \"$old\"; then say \"couldn't move $app aside; the old version starts\"; finish; start; exit 1; fi\n");
            script.Append("if ! mv \"$new\" \"$app\"; then say \"couldn't move $new into place; the old version is put back\"\n");
            // If the new folder can't move in, the old one is put back; if that fails too, the log
            // names the old folder as where Pelbenia now is, and nothing is cleaned up.
            script.Append("  if mv \"$old\" \"$app\"; then finish; start; else say \"couldn't put $old back: Pelbenia is in $old\"; fi\n");
            script.Append("  exit 1\n");
            script.Append("fi\n");
            script.Append("say ").Append(Quote(version ?? "")).Append("\" is in $app\"\n");
            script.Append("finish\n");
            script.Append("start\n");
            return script.ToString();
        }

        /// <summary>
        /// Runs the swap: the helper and its log are written into <paramref name="directory"/>, with this process's id to wait for, then the helper is started detached.
        /// </summary>
        public static string StartHelper(string install, string archive, string directory, string version)
        {
            Directory.CreateDirectory(directory);
            string helper = Path.Combine(directory, HelperName);
            string log = Path.Combine(directory, LogName);
            // Written without a byte order mark, which would otherwise come before "#!" and stop
            // the kernel recognising the shebang.
            File.WriteAllText(helper, HelperScript(install, Environment.ProcessId, archive, log, version), new UTF8Encoding(false));
            StartDetached(helper, directory);
            return helper;
        }

        /// <summary>
        /// Starts the helper so it keeps running after this process exits. <c>setsid</c> detaches it from the terminal too; when <c>setsid</c>
        /// can't be started, the script runs under <c>/bin/sh</c> directly.
        /// </summary>
        public static void StartDetached(string script, string directory)
        {
            void Configure(ProcessStartInfo info)
            {
                info.UseShellExecute = false;
                info.WorkingDirectory = directory;
            }
            // The script needs execute permission; user read, write and execute only.
            SetMode(script, UnixFileMode.UserExecute | UnixFileMode.UserWrite | UnixFileMode.UserRead);
            try
            {
                ProcessStartInfo info = new ProcessStartInfo("setsid", new[] { "-f", "/bin/sh", script });
                Configure(info);
                using Process? process = Process.Start(info);
                // With -f, setsid forks and returns at once, so the wait is short; the 5 s cap
                // keeps a stuck setsid from holding this process.
                process?.WaitForExit(5000);
            }
            catch (System.ComponentModel.Win32Exception)
            {
                ProcessStartInfo info = new ProcessStartInfo("/bin/sh", new[] { script });
                Configure(info);
                // The fallback is not detached from the session, only a child process that
                // outlives this one.
                Process.Start(info)?.Dispose();
            }
        }
        #endregion
    }
}
