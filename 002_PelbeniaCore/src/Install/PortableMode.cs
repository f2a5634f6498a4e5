using System.Diagnostics;

namespace Pelbenia.Core.Install;

/// <summary>The <see cref="Variable"/> variable and what it stands for, asked in one place.</summary>
public static class PortableMode
{
    public const string Variable = "PELBENIA_PORTABLE";

    /// <summary>Carries the original APPDATA into a program opened from portable mode.</summary>
    public const string OriginalAppDataVariable = "PELBENIA_PORTABLE_APPDATA";

    public static string? DataFolder => DataFolderFrom(Environment.GetEnvironmentVariable);

    /// <summary>On only for a rooted data folder; a relative path counts as not set.</summary>
    public static bool IsOn => DataFolder is not null;

    /// <summary>The Pelbenia folder inside the data folder - <c>&lt;DataFolder&gt;\Pelbenia</c>.</summary>
    public static string? UserDirectory => UserDirectoryFrom(Environment.GetEnvironmentVariable);

    public static string? DataFolderFrom(Func<string, string?> environment)
    {
        var value = environment(Variable);

        // A relative value is ignored, so the data folder never depends on the working directory.
        return value is { Length: > 0 } && Path.IsPathRooted(value) ? value : null;
    }

    /// <summary>The Pelbenia folder inside the data folder - <c>&lt;DataFolder&gt;\Pelbenia</c> -
    /// so the state stays inside the folder that is copied between machines.</summary>
    public static string? UserDirectoryFrom(Func<string, string?> environment)
    {
        var data = DataFolderFrom(environment);

        return data is null ? null : Path.Combine(data, "Pelbenia");
    }

    /// <summary>How to open a target under the original APPDATA rather than this process's
    /// portable one; null when not on Windows, not portable, or the original is not known.</summary>
    public static ProcessStartInfo? ShellStart(string target) =>
        ShellStartFrom(target, Environment.GetEnvironmentVariable, OperatingSystem.IsWindows());

    /// <summary>The seam <see cref="ShellStart"/> is tested through.</summary>
    public static ProcessStartInfo? ShellStartFrom(string target, Func<string, string?> environment, bool windows)
    {
        // All three conditions must hold; otherwise the caller opens the target in its usual way.
        if (!windows || DataFolderFrom(environment) is null
            || environment(OriginalAppDataVariable) is not { Length: > 0 } appData)
        {
            return null;
        }

        // If no system folder is reported, the conventional System32 path is used instead.
        var windowsFolder = Environment.GetFolderPath(Environment.SpecialFolder.System);

        // rundll32 with FileProtocolHandler hands the target to the shell's default handler while
        // running without shell execute, and only that allows a custom environment.
        var info = new ProcessStartInfo(Path.Combine(windowsFolder.Length > 0 ? windowsFolder : "C:\\Windows\\System32", "rundll32.exe"))
        {
            UseShellExecute = false,
            ArgumentList = { "url.dll,FileProtocolHandler", target },
            Environment = { ["APPDATA"] = appData },
        };

        // The opened program runs with the original APPDATA and without the portable markers.
        info.Environment.Remove(Variable);
        info.Environment.Remove(OriginalAppDataVariable);

        return info;
    }

    /// <summary>Opens a target under the original APPDATA and disposes the process handle.
    /// Returns whether it was opened this way at all.</summary>
    public static bool TryShellOpen(string target)
    {
        if (ShellStart(target) is not { } start)
        {
            return false;
        }

        // Only the handle is disposed; the opened program keeps running.
        using var process = Process.Start(start);

        return true;
    }
}
