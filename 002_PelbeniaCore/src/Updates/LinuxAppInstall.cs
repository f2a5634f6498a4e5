using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Pelbenia.Core.Install;

namespace Pelbenia.Core.Updates;

/// <summary>
/// Installs the Linux app by hand: copies the app folder to a chosen place and writes the menu
/// entry and, optionally, a desktop shortcut pointing at its launcher.
/// </summary>
public static class LinuxAppInstall
{
    /// <summary>The Godot build's executable name.</summary>
    public const string ExeName = "Pelbenia.x86_64";

    /// <summary>The icon file in the app folder.</summary>
    public const string IconName = "icon.png";

    /// <summary>The desktop entry's file name.</summary>
    public const string EntryName = "pelbenia.desktop";

    /// <summary>The Avalonia build's launcher in an installed app folder.</summary>
    public const string LauncherExeName = "pelbenia-launcher";

    /// <summary>The Desktop Action name of the uninstall entry.</summary>
    public const string UninstallAction = "Uninstall";

    /// <summary>The uninstall action's Exec addendum for the Godot launcher.</summary>
    public const string UninstallArgument = "-- --uninstall";

    /// <summary>The game's launch arguments as the launcher's Exec= tail, space-joined in
    /// GameLaunch.LauncherAudioArguments' order.</summary>
    public static string LauncherArguments => string.Join(' ', GameLaunch.LauncherAudioArguments);

    /// <summary>True iff the menu entry (one of ours) names appDir as its Path=.</summary>
    public static bool IsInstalledAt(LinuxAppPlaces places, string appDir)
    {
        // Only the menu entry is consulted; the desktop shortcut is not.
        var entryFolder = EntryFolder(places.MenuEntry);
        return entryFolder != null && SamePath(entryFolder, appDir);
    }

    /// <summary>The Path= the entry names, or null - also when the entry has no "X-Pelbenia=1" line,
    /// i.e. it isn't ours.</summary>
    public static string? EntryFolder(string entryFile)
    {
        try
        {
            if (!File.Exists(entryFile)) return null;
            string? path = null;
            var ours = false;
            // The last Path= line wins, and the line must read exactly "X-Pelbenia=1". Sections are
            // not told apart.
            foreach (var line in File.ReadLines(entryFile))
                if (line.StartsWith("Path=", StringComparison.Ordinal)) path = Unescape(line["Path=".Length..]);
                else if (line == "X-Pelbenia=1") ours = true;
            return ours ? path : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>The .desktop entry for the install at appDir, escaped per the Desktop Entry spec 1.5,
    /// with an uninstall action.</summary>
    public static string DesktopEntry(string appDir, LinuxLauncher? launcher = null)
    {
        launcher ??= LinuxLauncher.In(appDir);
        // TrimEnd avoids a double slash: "/opt/b/" gives "/opt/b/pelbenia-launcher".
        var exe = appDir.TrimEnd('/') + '/' + launcher.ExeName;
        // the X-Pelbenia line is how the machinery recognises its own entries
        var text = new StringBuilder();
        text.Append("[Desktop Entry]\n");
        text.Append("Type=Application\n");
        text.Append("Version=1.5\n");
        text.Append("Name=Pelbenia\n");
        text.Append("Comment=Play Knights of the Old Republic and The Sith Lords from your own installation\n");
        text.Append("Exec=").Append(launcher.WithArguments(QuoteExec(exe), launcher.Arguments)).Append('\n');
        // Path= is escaped but not quoted, so EntryFolder's Unescape gives back appDir exactly.
        text.Append("Path=").Append(Escape(appDir)).Append('\n');
        // Matches IconName.
        text.Append("Icon=").Append(Escape(appDir.TrimEnd('/') + "/icon.png")).Append('\n');
        text.Append("Terminal=false\n");
        text.Append("Categories=Game;\n");
        text.Append("Actions=").Append(UninstallAction).Append(";\n");
        text.Append("X-Pelbenia=1\n");
        text.Append('\n');
        text.Append("[Desktop Action ").Append(UninstallAction).Append("]\n");
        text.Append("Name=Uninstall Pelbenia\n");
        text.Append("Exec=").Append(launcher.WithArguments(QuoteExec(exe), launcher.UninstallArguments)).Append('\n');
        return text.ToString();
    }

    /// <summary>Point both entries at the app folder's CURRENT launcher. Only our entries that name
    /// this folder and whose text differs are written; returns the files changed.</summary>
    public static IReadOnlyList<string> RefreshEntries(LinuxAppPlaces places, string appDir, LinuxLauncher? launcher = null)
    {
        var changed = new List<string>();
        // Full(appDir) matches the form Install passes to DesktopEntry, so an entry already up to
        // date compares equal and is left untouched.
        var text = DesktopEntry(Full(appDir), launcher);
        foreach (var (file, executable) in new[] { (places.MenuEntry, false), (places.DesktopShortcut, true) })
            try
            {
                var entryFolder = EntryFolder(file);
                // An entry that is foreign, or belongs to an install elsewhere, is left alone.
                if (entryFolder == null || !SamePath(entryFolder, appDir)) continue;
                if (File.ReadAllText(file) == text) continue;
                WriteEntry(file, text, executable);
                changed.Add(file);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        return changed;
    }

    /// <summary>null when target is acceptable as the app folder - empty, nonexistent, the source
    /// itself, or already holding our executable - else why not.</summary>
    public static string? CheckTarget(string source, string target)
    {
        if (!Path.IsPathRooted(target)) return "Choose a full folder path.";
        var src = Full(source);
        var dst = Full(target);
        // Accepted before the nesting test, so pointing at the source folder repairs the entries
        // in place.
        if (SamePath(src, dst)) return null;
        // IsInside appends a separator, so /opt/b and /opt/bb are not seen as nested.
        if (IsInside(dst, src) || IsInside(src, dst)) return "The install folder can't be inside this folder, or hold it.";
        if (File.Exists(dst)) return "That's a file, not a folder.";
        if (!Directory.Exists(dst)) return null;
        // Pelbenia.x86_64 (ExeName) or pelbenia-launcher (LauncherExeName) marks a non-empty folder as a Pelbenia folder here.
        return Directory.EnumerateFileSystemEntries(dst).Any() && !File.Exists(Path.Combine(dst, ExeName))
            && !File.Exists(Path.Combine(dst, LauncherExeName))
            ? "That folder already has other files in it. Choose an empty folder or a Pelbenia folder."
            : null;
    }

    /// <summary>Set the app folder up at target (copied from source unless they are the same folder -
    /// repairing an entry in place) and write both launcher entries. Returns the new launcher's
    /// path; throws when target is unacceptable.</summary>
    public static string Install(LinuxAppPlaces places, string source, string target, bool shortcut, LinuxLauncher? launcher = null)
    {
        // Checked again here, because the wipe below relies on CheckTarget's verdict.
        if (CheckTarget(source, target) is { } refusal) throw new InvalidOperationException(refusal);
        source = Full(source);
        target = Full(target);
        if (!SamePath(source, target))
        {
            // Everything in the target is deleted before copying, so files gone from the source
            // don't linger. CheckTarget limited this to an empty folder or one holding ExeName or LauncherExeName.
            if (Directory.Exists(target))
            {
                foreach (var folder in Directory.GetDirectories(target)) Directory.Delete(folder, true);
                foreach (var file in Directory.GetFiles(target)) File.Delete(file);
            }
            CopyFolder(source, target);
        }
        // Detected after the copy, from what the target now holds.
        launcher ??= LinuxLauncher.In(target);
        var text = DesktopEntry(target, launcher);
        WriteEntry(places.MenuEntry, text, false);
        if (shortcut) WriteEntry(places.DesktopShortcut, text, true);
        else if (EntryFolder(places.DesktopShortcut) != null) File.Delete(places.DesktopShortcut);
        return Path.Combine(target, launcher.ExeName);
    }

    /// <summary>Deletes our entry files in both places (foreign or missing ones skipped) and returns
    /// the ones removed.</summary>
    public static IReadOnlyList<string> RemoveEntries(LinuxAppPlaces places)
    {
        var removed = new List<string>();
        foreach (var file in new[] { places.MenuEntry, places.DesktopShortcut })
            if (EntryFolder(file) != null) { File.Delete(file); removed.Add(file); }
        return removed;
    }

    /// <summary>True when the desktop holds one of our shortcuts.</summary>
    public static bool HasShortcut(LinuxAppPlaces places) => EntryFolder(places.DesktopShortcut) != null;

    /// <summary>Writes an entry through a ".part" file and a replacing move, mode 644 (755 when
    /// executable).</summary>
    static void WriteEntry(string path, string text, bool executable)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The temporary file sits beside the target, so the move is a rename within one folder.
        // Its mode is set before the move, so the entry never appears with a different mode.
        var temp = path + ".part";
        File.WriteAllText(temp, text, new UTF8Encoding(false));
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(temp, UnixFileMode.UserRead | UnixFileMode.UserWrite
            | UnixFileMode.GroupRead | UnixFileMode.OtherRead | (executable ? UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute : 0));
        File.Move(temp, path, true);
    }

    static void CopyFolder(string source, string target)
    {
        Directory.CreateDirectory(target);
        foreach (var folder in Directory.GetDirectories(source)) CopyFolder(folder, Path.Combine(target, Path.GetFileName(folder)));
        foreach (var file in Directory.GetFiles(source))
        {
            var copy = Path.Combine(target, Path.GetFileName(file));
            File.Copy(file, copy, true);
            // Each file's Unix mode is carried over, so the launchers stay executable.
            if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(copy, File.GetUnixFileMode(file));
        }
    }

    /// <summary>The Exec= quoting: the path in double quotes with quote, backslash, dollar and
    /// backtick backslash-protected; the result is then spec-escaped like any other field text.</summary>
    static string QuoteExec(string path)
    {
        var sb = new StringBuilder("\"");
        foreach (var c in path)
        {
            // Example: /a$b becomes "/a\$b", and Escape writes it as "/a\\$b". A reader undoes the
            // general escape first and then the Exec quoting, getting back /a$b.
            if (c is '"' or '\\' or '$' or '`') sb.Append('\\');
            sb.Append(c);
        }
        sb.Append('"');
        return Escape(sb.ToString());
    }

    /// <summary>
    /// The backslash is replaced first, so the backslashes added for \n, \t and \r are not doubled.
    /// </summary>
    static string Escape(string value) => value.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\t", "\\t").Replace("\r", "\\r");

    static string Unescape(string value)
    {
        var sb = new StringBuilder();
        for (var i = 0; i < value.Length; i++)
            if (value[i] == '\\' && i + 1 < value.Length)
            {
                // An unknown escape yields the character itself, so \\ becomes \.
                sb.Append(value[++i] switch { 'n' => '\n', 't' => '\t', 'r' => '\r', 's' => ' ', var c => c });
            }
            else sb.Append(value[i]);
        return sb.ToString();
    }

    /// <summary>
    /// The trailing separator is trimmed so "/opt/b/" and "/opt/b" compare equal.
    /// </summary>
    static string Full(string path) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
    /// <summary>
    /// Ordinal and case-sensitive; symlinks are not resolved, so two routes to one folder compare
    /// unequal.
    /// </summary>
    static bool SamePath(string a, string b) => string.Equals(Full(a), Full(b), StringComparison.Ordinal);
    static bool IsInside(string inner, string outer) => Full(inner).StartsWith(Full(outer) + Path.DirectorySeparatorChar, StringComparison.Ordinal);
}
