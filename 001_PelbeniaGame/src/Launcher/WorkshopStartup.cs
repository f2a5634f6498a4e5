using Pelbenia.Core.Game;
using Pelbenia.Core.Install;
using Pelbenia.Core.Mods;
using Pelbenia.Core.Mods.Workshop;
using Godot;

namespace Pelbenia.Game.Launcher;

/// <summary>
/// The wait between the launcher and the game: a part that is not here yet is not here yet.
///
/// The game starts only after the parts it waits for are downloaded, or after the wait is refused
/// or cancelled, or when the library of the run cannot be read.
/// </summary>
public static class WorkshopStartup
{
    /// <summary>
    /// True when the launcher waits and opens the game itself.
    /// </summary>
    public static bool WaitBeforeGame(Node parent, string path, GameKind? game,
        IReadOnlyDictionary<string, string> args, bool checkRun, LauncherPaths paths, Action start, Action quit)
    {
        // A relaunch from the launcher and a run without mods do not wait.
        if (args.ContainsKey("from-launcher") || args.ContainsKey("nomods"))
            return false;
        // The workshop library of the game that opens.
        var kind = game ?? InstallDetector.IdentifyGame(path);
        // An install whose game cannot be identified starts without the wait.
        if (kind is not { } gameKind)
            return false;
        var library = WorkshopLibrary.ForRun(gameKind, path,
            args.GetValueOrDefault("workshoplibrary"), checkRun);
        if (library is null)
            return false;
        WorkshopSnapshot snapshot;
        IReadOnlyList<WorkshopItem> waitFor;
        WorkshopRecord names;
        try
        {
            snapshot = library.ScanCurrent();
            names = WorkshopRecord.Load(paths.WorkshopFile);
            // What the run's own settings named.
            var mods = paths.Sources().List()
                .FirstOrDefault(r => r.Game == gameKind && GameSources.SameFolder(r.Path, path))
                ?.Mods ?? new ModSettings();
            // Reading the library, the record and the settings shares one catch, so any of them
            // failing skips the wait.
            waitFor = WorkshopStartWait.ToWaitFor(snapshot, mods, names);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
                                      or System.Text.Json.JsonException)
        {
            // A record or a manifest could not be read: the game starts without the wait.
            ConsoleLog.Print("workshop: not read before the game: " + e.Message);
            return false;
        }
        // Nothing to wait for: the caller starts the game itself.
        if (waitFor.Count is 0)
            return false;
        ConsoleLog.Print(snapshot.Describe());
        InterfaceText.UseForLauncher(paths);
        // Titles are not asked in a check run unless --network is given.
        var workshopNames = new WorkshopNames(names, checkRun && !args.ContainsKey("network"));
        var layer = new CanvasLayer { Name = "WorkshopWaitLayer", Layer = 50 };
        // Layer 50 and order 298 put the wait screen above the launcher's own nodes.
        parent.AddChild(FrameOrder.Place(layer, FrameOrder.Workshop));
        void Close() => layer.QueueFree();
        var screen = new WorkshopWaitScreen(library, snapshot, waitFor, names, (control, name) =>
            {
                // Dots in a name become underscores before it is used as a node name.
                control.Name = name.Replace('.', '_');
                return control;
            },
            checkRun: checkRun)
        { Theme = LauncherTheme.Build(), HandlesEscape = true };
        // Subscribed before Ask, so titles from an earlier pending request still refresh the rows.
        workshopNames.Updated += screen.ShowRows;
        workshopNames.Ask(waitFor);
        layer.AddChild(screen);
        screen.Downloaded += _ =>
        {
            // Each outcome frees the layer before starting or quitting; the screen is freed with
            // it.
            Close();
            ConsoleLog.Print("workshop: downloads done, starting the game");
            start();
        };
        screen.LaunchAnyway += () =>
        {
            Close();
            start();
        };
        screen.Cancelled += () =>
        {
            Close();
            ConsoleLog.Print("workshop: the game's start cancelled at the wait");
            quit();
        };
        ConsoleLog.Print("workshop: the game waits for " + string.Join(", ", waitFor));
        // From here the screen owns the start: the caller must not open the game too.
        return true;
    }
}
