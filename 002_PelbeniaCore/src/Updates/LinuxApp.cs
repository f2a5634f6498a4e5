using System;
using System.IO;
using System.Linq;

namespace Pelbenia.Core.Updates;

/// <summary>
/// The launcher an installed Linux app folder starts with: its executable name and the arguments
/// for launching and for uninstalling.
/// </summary>
public sealed record LinuxLauncher(string ExeName, string Arguments, string UninstallArguments)
{
    /// <summary>The launcher of an app folder: the Avalonia build when "pelbenia-launcher" is there,
    /// else the Godot build's Pelbenia.x86_64.</summary>
    public static LinuxLauncher In(string appDir) => File.Exists(Path.Combine(appDir, LinuxAppInstall.LauncherExeName))
        ? Avalonia
        : Godot;

    // the .NET launcher takes bare words: --uninstall
    public static readonly LinuxLauncher Godot = new("Pelbenia.x86_64", LinuxAppInstall.LauncherArguments, LinuxAppInstall.UninstallArgument);
    /// <summary>
    /// Empty Arguments makes WithArguments produce the quoted exe alone. This build takes
    /// "--uninstall" directly, without the "--" the Godot build needs.
    /// </summary>
    public static readonly LinuxLauncher Avalonia = new("pelbenia-launcher", "", "--uninstall");

    /// <summary>quotedExe plus the arguments, or just the quoted exe when the launcher takes none -
    /// a trailing space is a broken Exec= at best.</summary>
    internal string WithArguments(string quotedExe, string arguments) => arguments.Length > 0 ? quotedExe + " " + arguments : quotedExe;
}

/// <summary>Where a Linux app's menu entry, desktop shortcut and default install folder go. The
/// XDG env vars are respected, so menu entries appear where desktops look.</summary>
public sealed record LinuxAppPlaces(
    string DataHome,            // XDG_DATA_HOME, default ~/.local/share
    string Desktop,             // XDG_DESKTOP_DIR if user-dirs.dirs names one, else ~/Desktop
    string? ConfigHome = null,  // XDG_CONFIG_HOME, default ~/.config - where user-dirs.dirs lives
    string? Home = null,        // unset: DataHome's grandparent (~/.local/share -> ~) - handy in tests
    string? Temp = null)        // unset: .NET's TMPDIR/TEMP/TMP/systemwide default
{
    /// <summary>Home, falling back to DataHome's own grandparent when it wasn't passed.</summary>
    public string HomeFolder => Home ?? Path.GetDirectoryName(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(DataHome)) ?? DataHome) ?? DataHome;
    /// <summary>ConfigHome (XDG_CONFIG_HOME, default ~/.config).</summary>
    public string Config => ConfigHome ?? Path.Combine(HomeFolder, ".config");
    /// <summary>Temp, falling back to .NET's own choice (TMPDIR/TEMP/TMP, else /tmp).</summary>
    public string TempFolder => Temp ?? Path.GetTempPath();
    /// <summary>First-run default for the install dialog - ~/.local/share/Pelbenia/app.</summary>
    public string DefaultTarget => Path.Combine(DataHome, "Pelbenia", "app");
    /// <summary>
    /// Both places use the same file name, EntryName, and receive the same entry text.
    /// </summary>
    public string MenuEntry => Path.Combine(DataHome, "applications", "pelbenia.desktop");
    public string DesktopShortcut => Path.Combine(Desktop, "pelbenia.desktop");

    /// <summary>XDG from the environment with that fallback, Desktop off this user's user-dirs.dirs.
    /// HOME before the passwd db.</summary>
    public static LinuxAppPlaces FromEnvironment()
    {
        // An empty HOME counts as unset.
        var home = Environment.GetEnvironmentVariable("HOME") is { Length: > 0 } h ? h : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // Empty or relative values are ignored and the default is used; the same applies to
        // XDG_CONFIG_HOME.
        var data = Environment.GetEnvironmentVariable("XDG_DATA_HOME") is { Length: > 0 } d && Path.IsPathRooted(d) ? d : Path.Combine(home, ".local", "share");
        var config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME") is { Length: > 0 } c && Path.IsPathRooted(c) ? c : Path.Combine(home, ".config");
        // DesktopFrom returns null for a missing, unrooted or home-equal value, and then ~/Desktop
        // is used.
        var desktop = DesktopFrom(Path.Combine(config, "user-dirs.dirs"), home) ?? Path.Combine(home, "Desktop");
        return new LinuxAppPlaces(data, desktop, config, home, Path.GetTempPath());
    }

    /// <summary>The Desktop folder user-dirs.dirs names, or null - when the file is missing, the
    /// path isn't rooted, or the folder is the home itself.</summary>
    public static string? DesktopFrom(string userDirsFile, string home)
    {
        try
        {
            if (!File.Exists(userDirsFile)) return null;
            // Only the first XDG_DESKTOP_DIR line counts; if it is rejected, later lines are never
            // read.
            foreach (var line in File.ReadLines(userDirsFile))
            {
                var value = line.Trim();
                if (!value.StartsWith("XDG_DESKTOP_DIR=", StringComparison.Ordinal)) continue;
                var desktop = value["XDG_DESKTOP_DIR=".Length..].Trim().Trim('"');
                // Only a leading $HOME is expanded. With home /home/u, "$HOME/Desktop" becomes
                // /home/u/Desktop, and a bare "$HOME" equals home and yields null.
                if (desktop.StartsWith("$HOME", StringComparison.Ordinal)) desktop = home + desktop["$HOME".Length..];
                return Path.IsPathRooted(desktop) && Path.TrimEndingDirectorySeparator(desktop) != Path.TrimEndingDirectorySeparator(home) ? desktop : null;
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }  // an unreadable file can't name a dir worth refusing over
        return null;
    }
}
