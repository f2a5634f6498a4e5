using System;
using System.Runtime.InteropServices;
using System.Threading;
using Godot;

namespace Pelbenia.Game;

/// <summary>Turns a SIGTERM into the game's clean quit, where the host allows one.</summary>
/// <remarks>
/// SteamCMD signals a running server's wrapper to quit, so a game that ignores SIGTERM leaves a live
/// server for the stale-file guard to refuse the next update on. Windows never has SIGTERM.
/// </remarks>
internal static class QuitSignal
{
    private static PosixSignalRegistration? _registration;
    private static int _received;
    private static volatile bool _pending;

    /// <summary>Registers the handler; its quit is the host's own, so it is never run twice.</summary>
    /// <remarks>
    /// Only the first SIGTERM acts. The handler's context is not valid once the handler returns, so
    /// the cancel is set inside it and the quit waits for the next frame. A SIGTERM
    /// that lands during the game's own exit ends the process at once, so a hung exit cannot
    /// hold the host out as hung.
    /// </remarks>
    public static void Install(SceneTree tree, Action quit)
    {
        // A second Install is ignored, so only one registration and one frame hook ever exist.
        if (OperatingSystem.IsWindows() || _registration != null)
        {
            return;
        }

        _registration = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context =>
        {
            // During the game's own exit a further SIGTERM ends the process outright instead of
            // waiting on that exit.
            if (ExitGuard.Exiting)
            {
                ExitGuard.End("quit: SIGTERM during the exit; ending the process");
                return;
            }

            // The counter is never reset, so every later SIGTERM is let through to the default
            // handling.
            if (Interlocked.Increment(ref _received) > 1)
            {
                return;
            }

            // Cancel keeps the runtime from terminating the process itself; the flag hands the
            // quit to the main thread.
            context.Cancel = true;
            _pending = true;
        });

        // Quitting inside the handler is too early: it runs off the main thread. Acting on the
        // next process frame is safe, and runs the same quit the window's close does.
        tree.ProcessFrame += () =>
        {
            if (!_pending)
            {
                return;
            }

            // Cleared before quit runs, so the quit is called at most once even if later frames
            // still fire.
            _pending = false;
            ConsoleLog.Print("quit: SIGTERM received; quitting as the window's close does");
            quit();
        };
    }
}
