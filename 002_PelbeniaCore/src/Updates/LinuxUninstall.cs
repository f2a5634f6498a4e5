using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

using Pelbenia.Core.Game;
using Pelbenia.Core.Install;
using Pelbenia.Core.Localization;

namespace Pelbenia.Core.Updates
{
    /// <summary>
    /// What an uninstall is about to do; the path review renders it, and the confirmation never runs ahead of what it says.
    /// </summary>
    /// <remarks>
    /// <list type="bullet">
    /// <item><see cref="Refusal"/>: a reason Pelbenia won't touch that folder; when set, nothing else in the plan means anything.</item>
    /// <item><see cref="Leftovers"/>: things Pelbenia put somewhere else: stray update folders and the Steam-launch memory. Removed like the install.</item>
    /// <item><see cref="UserData"/>: the config folder, the data folder and the Godot user folder. Gone only when asked for.</item>
    /// <item><see cref="EmptyParents"/>: folders that become empty once the rest goes, removed too but tolerated when something stayed in them.</item>
    /// </list>
    /// </remarks>
    /// <param name="Install">The install folder itself, normalized.</param>
    /// <param name="Entries">The menu entry and Desktop shortcut that are Pelbenia's to remove.</param>
    /// <param name="Leftovers">Leftovers that exist on this machine, among the paths Pelbenia could have written.</param>
    /// <param name="UserData">The user-data places that exist, outside the install itself.</param>
    /// <param name="EmptyParents">Folders removed when they are empty afterwards: the Pelbenia data folder, Godot's <c>app_userdata</c> folder and Godot's own data folder.</param>
    /// <param name="Refusal"><c>null</c> when Pelbenia will remove the install; otherwise why it won't, and nothing else is removed.</param>
    public sealed record LinuxUninstallPlan(string Install, IReadOnlyList<string> Entries, IReadOnlyList<string> Leftovers, IReadOnlyList<string> UserData, IReadOnlyList<string> EmptyParents, string Refusal)
    {
        /// <summary>The refusal's reason, rendered in English like the rest of the log.</summary>
        public string RefusalLog { get; init; } = Refusal;
    }

    /// <summary>
    /// The Linux uninstaller's work: the plan, then removal by a helper shell script once Pelbenia has exited.
    /// </summary>
    /// <remarks>
    /// The install is qualified before anything is touched: a full path that isn't a file system's root, with Pelbenia's executable
    /// inside, holding no home, share or game folder.
    /// </remarks>
    public static class LinuxUninstall
    {
        /// <summary>The file the helper announces itself as, in the uninstall folder.</summary>
        public const string HelperName = "pelbenia-uninstall.sh";

        /// <summary>The helper's own log.</summary>
        public const string LogName = "uninstall.log";

        /// <summary>
        /// The application name Pelbenia's config, data and Godot user folders are named after.
        /// </summary>
        public const string GodotAppName = "Pelbenia";

        /// <summary>Where the helper and its log live: a folder in the temp folder, so the files never sit in the install being removed.</summary>
        public static string HelperFolder(LinuxAppPlaces places)
        {
            // Outside the install, so removing the install can't delete the running helper or its
            // log.
            return Path.Combine(places.TempFolder, "pelbenia-uninstall");
        }

        /// <summary>Builds the plan for one install on this machine: qualification against the user's games, entries, leftovers, user data and empty parents.</summary>
        public static LinuxUninstallPlan Plan(LinuxAppPlaces places, string install, IEnumerable<string> gameFolders)
        {
            string folder = Full(install);
            // Kept as a function so the same reason can be rendered twice: in the user's language
            // for the review and in English for the log.
            Func<string> refusal = Refusing(places, folder, gameFolders);
            List<string> leftovers = new List<string>();
            // Update folders beside the install and in the temp folder, as left by an interrupted
            // update; only the ones that exist are listed.
            string[] stagingFolders = { LinuxSelfUpdate.StagingFolder(folder), LinuxSelfUpdate.OldFolder(folder), Path.Combine(places.TempFolder, LinuxSelfUpdate.TopFolder + "-update") };
            foreach (string candidate in stagingFolders) if (Directory.Exists(candidate)) leftovers.Add(candidate);
            string stateFolder = Path.Combine(places.Config, GodotAppName);
            foreach (string candidate in new[] { "steam-launch.txt", "launch-original" })
            {
                string file = Path.Combine(stateFolder, candidate);
                if (File.Exists(file)) leftovers.Add(file);
            }
            string dataFolder = Path.Combine(places.DataHome, GodotAppName);
            string godotFolder = Path.Combine(places.DataHome, "godot");
            // Order matters: app_userdata is listed before godot, so rmdir can drop the inner
            // folder first and then find godot empty.
            string[] emptyParents = { dataFolder, Path.Combine(godotFolder, "app_userdata"), godotFolder };
            return new LinuxUninstallPlan(folder, EntriesFor(places, folder), leftovers, UserDataPlaces(places, folder), emptyParents, refusal == null ? null : refusal()) { RefusalLog = refusal == null ? null : Strings.InEnglish(refusal) };
        }

        /// <summary>
        /// Where the app's saved state lives on this machine: config folder, data folder, Godot's user folder. Places inside the
        /// install are left out; when the install sits inside the data folder, the data folder's other entries are listed instead.
        /// </summary>
        public static IReadOnlyList<string> UserDataPlaces(LinuxAppPlaces places, string install)
        {
            string folder = Full(install);
            List<string> result = new List<string>();
            string stateFolder = Path.Combine(places.Config, GodotAppName);
            // A config folder that is the install or lies inside it is left out, since deleting
            // the install already removes it.
            if (Directory.Exists(stateFolder) && !SamePath(stateFolder, folder) && !IsInside(stateFolder, folder)) result.Add(stateFolder);
            string dataFolder = Path.Combine(places.DataHome, GodotAppName);
            if (Directory.Exists(dataFolder) && !SamePath(dataFolder, folder) && !IsInside(dataFolder, folder))
            {
                // When the install lies inside the data folder, deleting the whole data folder
                // would also hit the install; only its siblings are listed.
                if (IsInside(folder, dataFolder))
                {
                    foreach (string entry in Directory.EnumerateFileSystemEntries(dataFolder).Order(StringComparer.Ordinal))
                        if (!SamePath(entry, folder) && !IsInside(folder, entry) && !SamePath(entry, LinuxSelfUpdate.StagingFolder(folder)) && !SamePath(entry, LinuxSelfUpdate.OldFolder(folder))) result.Add(Full(entry));
                }
                else result.Add(dataFolder);
            }
            string godotUserData = Path.Combine(places.DataHome, "godot", "app_userdata", GodotAppName);
            if (Directory.Exists(godotUserData) && !IsInside(godotUserData, folder)) result.Add(godotUserData);
            return result;
        }

        /// <summary>
        /// <c>null</c> when this install is one Pelbenia will delete; otherwise why not. Qualifies before anything is removed:
        /// like <see cref="LinuxSelfUpdate.CheckInstall"/>, never the file system's root, and never a folder that holds the home
        /// folder, the share folders, the Desktop, a user's game folder, a game's files or a Steam library.
        /// </summary>
        public static string CheckInstall(LinuxAppPlaces places, string install, IEnumerable<string> gameFolders)
        {
            Func<string> refusal = Refusing(places, install, gameFolders);
            return refusal?.Invoke();
        }

        private static Func<string> Refusing(LinuxAppPlaces places, string install, IEnumerable<string> gameFolders)
        {
            if (!Path.IsPathRooted(install)) return () => Strings.T("launcher.uninstall.refusal_relative");
            string folder = Full(install);
            string parent = Path.GetDirectoryName(folder);
            // A root such as "/" has no parent and an empty file name, so it is refused.
            if (parent == null || parent.Length == 0 || Path.GetFileName(folder).Length == 0) return () => Strings.T("launcher.uninstall.refusal_root", folder);
            if (!File.Exists(Path.Combine(folder, "Pelbenia.x86_64"))) return () => Strings.T("launcher.uninstall.refusal_not_pelbenia", folder, "Pelbenia.x86_64");
            // An install equal to or holding the home, data, config or Desktop folder would take
            // them with it when removed.
            string[] others = { places.HomeFolder, places.DataHome, places.Config, places.Desktop };
            foreach (string other in others)
                if (SamePath(other, folder) || IsInside(other, folder))
                {
                    string shown = Shown(places, other);
                    return () => Strings.T("launcher.uninstall.refusal_holds", folder, shown);
                }
            foreach (string gameFolder in gameFolders)
                if (gameFolder.Length > 0 && Path.IsPathRooted(gameFolder) && (SamePath(gameFolder, folder) || IsInside(gameFolder, folder)))
                {
                    string shown = Shown(places, gameFolder);
                    return () => Strings.T("launcher.uninstall.refusal_game", folder, shown);
                }
            try
            {
                // Symbolic links are not followed, so a link inside the install can't lead the
                // scan, or the refusal, to a game somewhere else; unreadable folders are skipped.
                EnumerationOptions options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint };
                foreach (string entry in Directory.EnumerateFileSystemEntries(folder, "*", options))
                {
                    string name = Path.GetFileName(entry);
                    // Any of these names anywhere below the install marks a game's files inside
                    // it, and the uninstall is refused.
                    if (name.Equals("chitin.key", StringComparison.OrdinalIgnoreCase) || name.Equals("swkotor.exe", StringComparison.OrdinalIgnoreCase) || name.Equals("swkotor2.exe", StringComparison.OrdinalIgnoreCase))
                    {
                        string shown = Shown(places, Path.GetDirectoryName(entry));
                        return () => Strings.T("launcher.uninstall.refusal_game", folder, shown);
                    }
                    if (name.Equals("steamapps", StringComparison.OrdinalIgnoreCase) && Directory.Exists(entry))
                    {
                        string shown = Shown(places, entry);
                        return () => Strings.T("launcher.uninstall.refusal_steam_library", folder, shown);
                    }
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                string error = ex.Message;
                return () => Strings.T("launcher.uninstall.refusal_unreadable", folder, error);
            }
            return null;
        }

        /// <summary>
        /// The launcher entry and Desktop shortcut that are Pelbenia's to remove: each only when it carries a folder stamp, and that folder
        /// is this install or no longer holds a Pelbenia executable.
        /// </summary>
        public static IReadOnlyList<string> EntriesFor(LinuxAppPlaces places, string install)
        {
            List<string> result = new List<string>();
            foreach (string file in new[] { places.MenuEntry, places.DesktopShortcut })
            {
                string stamped = LinuxAppInstall.EntryFolder(file);
                // An entry with no stamp is never taken; a stamped entry whose folder has no
                // Pelbenia executable left is removed too, as a stale one.
                if (stamped != null && (SamePath(stamped, install) || !File.Exists(Path.Combine(stamped, "Pelbenia.x86_64")))) result.Add(file);
            }
            return result;
        }

        /// <summary>Deletes the planned entries that still carry a folder stamp, returning the ones deleted.</summary>
        public static IReadOnlyList<string> RemoveEntries(LinuxUninstallPlan plan)
        {
            List<string> removed = new List<string>();
            foreach (string file in plan.Entries)
                if (LinuxAppInstall.EntryFolder(file) != null)
                {
                    File.Delete(file);
                    removed.Add(file);
                }
            return removed;
        }

        /// <summary>Which of the main games' Steam copies has Pelbenia's Steam launch option, per the given config files.</summary>
        public static IReadOnlyList<GameKind> SteamLaunchOn(IReadOnlyList<string> configFiles)
        {
            return new[] { GameKind.K1, GameKind.TSL }.Where((GameKind game) => SteamLaunchOptions.IsOn(configFiles, InstallDetector.SteamAppId(game))).ToList();
        }

        /// <summary>
        /// "Steam launch off": turns off Pelbenia's launch option for each of the main games that has it, then deletes the config files' backups.
        /// Stops with <c>Failed</c> at the first game that can't be turned off.
        /// </summary>
        public static SteamLaunchOptions.Result TurnOffSteamLaunch(IReadOnlyList<string> configFiles, out string error)
        {
            error = null;
            foreach (GameKind game in new[] { GameKind.K1, GameKind.TSL })
            {
                string app = InstallDetector.SteamAppId(game);
                // Only games whose option is on are touched; the first Failed stops the loop and
                // the backups are not deleted.
                if (SteamLaunchOptions.IsOn(configFiles, app) && SteamLaunchOptions.TurnOff(configFiles, app, out error) == SteamLaunchOptions.Result.Failed) return SteamLaunchOptions.Result.Failed;
            }
            foreach (string file in configFiles)
                try
                {
                    if (File.Exists(file + ".pelbenia-backup")) File.Delete(file + ".pelbenia-backup");
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    // A backup that can't be deleted is left behind.
                }
            return SteamLaunchOptions.Result.Done;
        }

        /// <summary>
        /// The uninstall step's shell script: waits for Pelbenia to exit, then removes the install folder, the leftovers, and if
        /// <paramref name="userData"/> is set the app's data places, writing progress to <paramref name="helperFolder"/>'s log. Every path is
        /// an absolute literal. The helper folder and its log are removed when everything went, and kept on any failure.
        /// </summary>
        public static string HelperScript(LinuxUninstallPlan plan, bool userData, int pid, string helperFolder)
        {
            StringBuilder script = new StringBuilder();
            script.Append("#!/bin/sh\n");
            script.Append("# Pelbenia's uninstall helper (docs/installer.md \"Uninstalling on Linux\"): removes Pelbenia once it has exited.\n");
            script.Append("pid=").Append(pid).Append('\n');
            script.Append("app=").Append(Quote(plan.Install)).Append('\n');
            script.Append("here=").Append(Quote(Full(helperFolder))).Append('\n');
            script.Append("exec >>\"$here/").Append(LogName).Append("\" 2>&1\n");
            script.Append("say() { echo \"$(date '+%Y-%m-%d %H:%M:%S') uninstall: $*\"; }\n");
            script.Append("failed=0\n");
            script.Append("gone() {\n");
            // -L also catches a dangling symbolic link, which -e reports as missing.
            script.Append("  if [ -e \"$1\" ] || [ -L \"$1\" ]; then\n");
            // rm -rf can succeed yet leave the path behind, so its absence is checked; -- keeps a
            // path starting with "-" from being taken as an option.
            script.Append("    if rm -rf -- \"$1\" && [ ! -e \"$1\" ]; then say \"removed $1\"; else say \"couldn't remove $1\"; failed=1; fi\n");
            script.Append("  fi\n");
            script.Append("}\n");
            script.Append("say \"waiting for Pelbenia ($pid) to exit\"\n");
            // Waits with no limit: removing the install while Pelbenia still runs from it is not
            // attempted.
            script.Append("while kill -0 \"$pid\" 2>/dev/null; do sleep 0.1; done\n");
            // Checked again after the wait, so if the install has changed since planning, nothing
            // at all is removed.
            script.Append("if [ ! -e \"$app/").Append("Pelbenia.x86_64").Append("\" ]; then say \"no ").Append("Pelbenia.x86_64").Append(" in $app: nothing removed\"; exit 1; fi\n");
            script.Append("gone \"$app\"\n");
            foreach (string leftover in plan.Leftovers) script.Append("gone ").Append(Quote(leftover)).Append('\n');
            if (userData) foreach (string data in plan.UserData) script.Append("gone ").Append(Quote(data)).Append('\n');
            // rmdir removes only empty folders; a folder that still holds something fails quietly
            // and stays.
            foreach (string parent in plan.EmptyParents) script.Append("rmdir -- ").Append(Quote(parent)).Append(" 2>/dev/null && say removed ").Append(Quote(parent)).Append('\n');
            // The helper folder, including this log, is deleted only on full success; any failure
            // keeps the log for inspection.
            script.Append("if [ \"$failed\" = 0 ]; then say \"done\"; rm -rf -- \"$here\"; else say \"done, with failures: this log stays\"; fi\n");
            return script.ToString();
        }

        /// <summary>Writes the helper into the helper folder, with this process's id to wait for, and starts it detached.</summary>
        public static string StartHelper(LinuxAppPlaces places, LinuxUninstallPlan plan, bool userData)
        {
            string folder = HelperFolder(places);
            Directory.CreateDirectory(folder);
            string helper = Path.Combine(folder, HelperName);
            File.WriteAllText(helper, HelperScript(plan, userData, Environment.ProcessId, folder), new UTF8Encoding(false));
            LinuxSelfUpdate.StartDetached(helper, folder);
            return helper;
        }

        /// <summary>The path with the home folder shown as <c>~</c>, the raw path otherwise. Used in every path the review and log show.</summary>
        public static string Shown(LinuxAppPlaces places, string path)
        {
            string home = Path.TrimEndingDirectorySeparator(places.HomeFolder);
            // home.Length > 1 keeps a home of "/" from turning every path into "~"; "/home/u/x"
            // with home "/home/u" shows as "~/x".
            if (home.Length > 1 && path.StartsWith(home + "/", StringComparison.Ordinal)) return "~" + path[home.Length..];
            return path == home ? "~" : path;
        }

        private static string Quote(string value)
        {
            return "'" + value.Replace("'", "'\\''") + "'";
        }

        private static string Full(string path)
        {
            return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        }

        private static bool SamePath(string a, string b)
        {
            return string.Equals(Full(a), Full(b), StringComparison.Ordinal);
        }

        /// <summary><paramref name="inner"/> is inside <paramref name="outer"/> (case-sensitive, like Linux's own path comparison).</summary>
        private static bool IsInside(string inner, string outer)
        {
            string i = Full(inner);
            string o = Full(outer);
            return i.StartsWith(o + Path.DirectorySeparatorChar, StringComparison.Ordinal);
        }
    }
}
