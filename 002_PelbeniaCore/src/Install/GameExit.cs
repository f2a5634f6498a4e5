using System.Globalization;
using Pelbenia.Core.Localization;

namespace Pelbenia.Core.Install;

/// <summary>
/// One way the game ended, as the launcher words it and as it goes into the log.
/// </summary>
/// <remarks>
/// <see cref="LogTitle"/> and <see cref="LogBody"/> are in English whatever the launcher said to the player, so the log reads the same on every install.
/// </remarks>
public sealed record GameExitReport(string Title, string Body, string? LogFile)
{
    /// <summary>Gets the title as the log records it.</summary>
    public string LogTitle { get; init; } = Title;

    /// <summary>Gets the body as the log records it.</summary>
    public string LogBody { get; init; } = Body;

    /// <summary>Builds a report from its wording, taken once in the player's language and once in English for the log.</summary>
    public static GameExitReport Of(Func<string> title, Func<string> body, string? logFile) => new(title(), body(), logFile) { LogTitle = Strings.InEnglish(title), LogBody = Strings.InEnglish(body) };
}

/// <summary>Reading a game process's exit code.</summary>
public static class GameExit
{
    /// <summary>
    /// Whether a code is an error status Windows ends a process with, or the .NET runtime's fail-fast code.
    /// </summary>
    public static bool IsCrash(int code) => (uint)code >= 0xC0000000u || code == unchecked((int)0x80131623);

    /// <summary>A code as the log records it - a negative one in hexadecimal, as error statuses are written.</summary>
    public static string CodeText(int code) => code < 0 ? string.Create(CultureInfo.InvariantCulture, $"0x{code:X8}") : code.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// The report for how the game ended, or <see langword="null"/> where it exited with 0.
    /// </summary>
    public static GameExitReport? Describe(int code, When when, string? logFile)
    {
        if (code == 0)
        {
            return null;
        }
        string key = when switch { When.Starting => "launcher.crash.starting", When.Closing => "launcher.crash.closing", _ => "launcher.crash.playing" };
        // Both pieces of wording are passed as functions so that they can be produced again in
        // English for the log.
        return GameExitReport.Of(() => Strings.T(key), () => Strings.T("launcher.crash.error_code", CodeText(code)), logFile);
    }

    /// <summary>A report as a line for the persistent log.</summary>
    public static string LogLine(GameExitReport report) => $"{report.LogTitle}: {report.LogBody}.{(report.LogFile is null ? "" : " Its log: " + report.LogFile)}";

    /// <summary>Where the game was when it ended - which decides the wording.</summary>
    public enum When { Starting, Playing, Closing }
}

/// <summary>
/// Once a close has been asked for, ignores the repeats of a key still held from that press until a fresh press arrives.
/// </summary>
public sealed class LauncherCloseGuard
{
    /// <summary>Gets whether repeats of a held key are being ignored.</summary>
    public bool Armed { get; private set; }

    /// <summary>Gets how many repeats were ignored since arming.</summary>
    public int Ignored { get; private set; }

    /// <summary>Gets whether a key came up while armed.</summary>
    public bool ReleaseSeen { get; private set; }

    /// <summary>Starts ignoring repeats, counting from nothing.</summary>
    public void Arm()
    {
        Armed = true;
        Ignored = 0;
        ReleaseSeen = false;
    }

    /// <summary>A key went down - <see langword="true"/> to ignore it rather than act.</summary>
    public bool KeyDown(bool repeat)
    {
        // A key pressed while not armed is always handled.
        if (!Armed)
        {
            return false;
        }
        if (!repeat)
        {
            // A key pressed fresh disarms the guard and is also acted on.
            Armed = false; // A fresh press ends the guard.
            return false;
        }
        Ignored++;
        return true;
    }

    /// <summary>A key was released.</summary>
    public void KeyUp()
    {
        if (Armed)
        {
            ReleaseSeen = true;
        }
    }
}
