using System.Globalization;
using Pelbenia.Core.Install;

namespace Pelbenia.Game;

/// <summary>
/// The game's end of the return to the launcher that started it, once the quit signal has gone out: how the
/// handover went, for the log. A launcher older than the Back signal never answers it.
/// </summary>
internal static class OldLauncherHandover
{
    /// <summary>Logs whether the launcher was told, whether it answered that it is back, how long the handover
    /// took, the exit code and whether the launcher's window took the foreground.</summary>
    public static void Complete(LauncherLink link, bool told, double seconds, int exitCode, bool broughtToFront)
        => ConsoleLog.Print(string.Create(CultureInfo.InvariantCulture,
            $"launcher: handover {(told ? "told" : "not told")}, {(link.Has(LauncherSignal.Back) ? "back" : "no answer")} after {seconds:0.000} s, exit code {exitCode}, launcher window {(broughtToFront ? "in front" : "not in front")}"));
}
