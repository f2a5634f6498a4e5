/*
 * Declares three private state enums for the launcher screen: one for fetching notes, one for the
 * task under way (verifying, starting the game, applying or downloading mods), and one for update
 * checks.
 */
using Godot;

namespace Pelbenia.Game.Launcher;

public sealed partial class LauncherScreen : Control
{
    private enum NotesFetch
    {
        Never,
        Fetching,
        Done,
        Failed,
    }

    private enum TaskState
    {
        None,
        Verifying,
        Initialized,
        Checked,
        CheckFailed,
        Files,
        Starting,
        GameFailed,
        ApplyingMods,
        ModsStopped,
        ModsHeld,
        DownloadingMod,
        ModDownloadFailed,
    }

    private enum UpdateCheck
    {
        None,
        Checking,
        Available,
        UpToDate,
        Failed,
    }
}
