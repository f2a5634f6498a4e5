using System;
using System.Runtime.InteropServices;
using System.Threading;
using Godot;

namespace Pelbenia.Game;

/// <summary>
/// Quits the game on SIGTERM as closing the window does: the first signal is handed to the
/// main loop, which calls the game's quit; later ones get the default handling, and one that
/// arrives during the exit goes to <see cref="ExitGuard"/>.
/// </summary>
internal static class QuitSignal
{
    private static PosixSignalRegistration? _registration;
    private static int _received;
    private static volatile bool _pending;

    /// <summary>
    /// Registers the handler once, and not on Windows. <paramref name="quit"/> is the game's
    /// own close, run on the main loop.
    /// </summary>
    public static void Install(SceneTree tree, Action quit)
    {
        // A second call returns here, so there is never a second handler or a second ProcessFrame
        // subscription.
        if (OperatingSystem.IsWindows() || _registration != null) return;
        _registration = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context =>
        {
            if (ExitGuard.Exiting) { ExitGuard.End("quit: SIGTERM during the exit; ending the process"); return; }
            // Only the first signal becomes a quit. Later ones aren't cancelled and get the
            // default handling.
            if (Interlocked.Increment(ref _received) > 1) return;
            // Cancelling stops the default termination, so the game quits through its own close.
            context.Cancel = true;
            // _pending is volatile because the signal thread sets it and the main loop reads it.
            _pending = true;
        });
        // The handler can't touch the scene tree, so the quit runs on the main loop.
        tree.ProcessFrame += () =>
        {
            if (!_pending) return;
            _pending = false;
            ConsoleLog.Print("quit: SIGTERM received; quitting as the window's close does");
            quit();
        };
    }
}
