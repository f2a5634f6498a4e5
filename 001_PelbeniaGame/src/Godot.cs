using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Godot;

namespace Pelbenia.Game;

internal static class ExitGuard
{
    /// <summary>The longest a quit may wait for Godot's queued background work before it quits anyway.</summary>
    private const int DrainTimeoutMs = 30000;

    /// <summary>How long the drain runs while the window is still on screen, before it is hidden: a drain that finishes inside this is never seen.</summary>
    private const int HideAfterMs = 200;

    /// <summary>How long the watchdog waits after a drain that finished before it ends the process.</summary>
    private const int WatchdogSeconds = 60;

    /// <summary>How long the watchdog waits after a drain that did not finish before it ends the process.</summary>
    private const int StuckWatchdogSeconds = 15;

    private static int _exiting;

    /// <summary>True once the game has begun shutting down, and the window must stop drawing.</summary>
    public static bool Exiting => Volatile.Read(ref _exiting) != 0;

    /// <summary>
    /// Waits for the background work Godot has queued before the quit closes the engine. A drain that finishes in time is invisible; one that takes longer than <see cref="HideAfterMs"/> hides the window while it goes on.
    /// </summary>
    /// <returns>True when the work finished before the drain timeout.</returns>
    public static bool DrainWorkers()
    {
        // before the drain, so the main loop stops drawing while this loop runs
        Volatile.Write(ref _exiting, 1);

        // Setting PELBENIA_EXIT_DRAIN to "0" skips the wait but still counts as drained, so the
        // watchdog then uses the longer timeout.
        if (Environment.GetEnvironmentVariable("PELBENIA_EXIT_DRAIN") == "0")
        {
            return true;
        }

        long start = Stopwatch.GetTimestamp();

        // a no-op task queued after everything Godot queued: the queue runs in order, so its completion means that work is done
        long sentinel = WorkerThreadPool.AddTask(Callable.From(static () => { }), false, "PelbeniaExitDrain");

        bool drained;
        bool hiddenByThen = false;

        // The assignment in the condition keeps drained equal to the last check, so a timeout
        // leaves it false even if the task finishes just after.
        while (!(drained = WorkerThreadPool.IsTaskCompleted(sentinel))
               && Stopwatch.GetElapsedTime(start).TotalMilliseconds < DrainTimeoutMs)
        {
            // a drain that finishes inside HideAfterMs never shows the window; one that does not is hidden, so its last frame does not sit on screen for the rest of the drain
            if (!hiddenByThen && Stopwatch.GetElapsedTime(start).TotalMilliseconds > HideAfterMs)
            {
                hiddenByThen = true;
                Launcher.NativeWindow.Hide();
            }

            // A 2 ms sleep keeps the loop from spinning a core while it still notices completion
            // almost at once.
            Thread.Sleep(2);
        }

        if (drained)
        {
            // a completed task is waited on once so the pool releases it
            WorkerThreadPool.WaitForTaskCompletion(sentinel);
        }

        double waited = Stopwatch.GetElapsedTime(start).TotalMilliseconds;
        string hidNote = hiddenByThen ? " (the window hidden meanwhile)" : "";
        ConsoleLog.Print(drained
                             ? $"exit: Godot's queued background work done in {waited:0} ms{hidNote}"
                             : $"exit: Godot's queued background work not done after {waited:0} ms{hidNote}; quitting anyway");

        // The deliberate wait comes after the log line, so the measured drain time does not
        // include it.
        SlowOnPurpose();

        return drained;
    }

    /// <summary>`PELBENIA_EXIT_SLOW`: waits that many milliseconds on purpose, with the window hidden.</summary>
    private static void SlowOnPurpose()
    {
        string raw = Environment.GetEnvironmentVariable("PELBENIA_EXIT_SLOW");

        // A value that is missing, not an integer, zero or negative means no deliberate wait.
        if (!int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out int ms) || ms <= 0)
        {
            return;
        }

        Launcher.NativeWindow.Hide();
        ConsoleLog.Print($"exit: waiting {ms} ms on purpose (PELBENIA_EXIT_SLOW)");
        Thread.Sleep(ms);
    }

    /// <summary>
    /// Starts a background thread that ends the process if it is still running some time after the quit: longer after a drain that finished, shorter after one that did not.
    /// </summary>
    public static void StartWatchdog(bool drained)
    {
        if (Environment.GetEnvironmentVariable("PELBENIA_EXIT_WATCHDOG") == "0")
        {
            return;
        }

        // After a finished drain the process gets 60 s to close; after a stuck one only 15 s,
        // since the engine may already be hung.
        int seconds = drained ? WatchdogSeconds : StuckWatchdogSeconds;

        new Thread(() =>
        {
            // The sleep is in whole seconds times 1000: 60 s is 60000 ms, well inside int range.
            Thread.Sleep(seconds * 1000);
            End($"exit: still running {seconds} s after the quit; ending the process");
        })
        {
            // A background thread never keeps the process alive by itself, so a normal exit within
            // the limit ends it without the kill.
            IsBackground = true,
            Name = "Pelbenia exit watchdog",
        }.Start();
    }

    /// <summary>Writes the reason to the error stream and ends the process now.</summary>
    public static void End(string why)
    {
        try
        {
            Console.Error.WriteLine(why);
            // The flush comes before the kill, which gives the buffered note no other chance to
            // reach the stream.
            Console.Error.Flush();
        }
        catch (Exception)
        {
            // a console that is gone cannot take the note
        }

        // Kill ends the process at once, with no finalizers or exit handlers run.
        Process.GetCurrentProcess().Kill();
    }
}

/// <summary>
///     Process thread group orders for the systems added in code, so the frame's order is stated rather than
///     an accident of where a node happens to be placed in the tree.
/// </summary>
public static partial class FrameOrder
{
    public const int SoundModeGate = 100;
    public const int AudioPeakMeter = 110;
    public const int AmbientOcclusionMasks = 120;
    public const int WorldEnvironment = 130;
    public const int FreeCamera = 140;
    public const int UiLayer = 150;
    public const int Brightness = 160;
    public const int ReverbOutput = 170;
    public const int GuiSounds = 180;
    public const int Tooltips = 190;
    public const int Launcher = 200;
    public const int LauncherGameRun = 210;
    public const int Movies = 220;
    public const int StartupStill = 230;
    public const int MenuMusic = 240;
    public const int MainMenu = 250;
    public const int CharGen = 260;
    public const int LoadingScreen = 270;
    public const int PadRumble = 280;
    public const int FramePacer = 290;
    public const int CheatConsole = 295;
    public const int PipelineQueue = 297;
    public const int Workshop = 298;

    public const int TextureAnimator = 1000;
    public const int Rooms = 1010;
    public const int Objects = 1020;
    public const int Sun = 1030;
    public const int EmissiveLights = 1040;
    public const int RoomLamps = 1050;
    public const int MiniGame = 1060;
    public const int WalkmeshDebug = 1070;
    public const int LightField = 1080;
    public const int PlayerModel = 1090;
    public const int LightsaberAudio = 1100;
    public const int Projectiles = 1110;
    public const int VisualEffects = 1120;
    public const int WorldSounds = 1130;
    public const int SoundSetLines = 1140;
    public const int RollingSounds = 1150;
    public const int AudioEnvironment = 1160;
    public const int SoundObjects = 1170;
    public const int Tutorial = 1180;
    public const int Datapads = 1190;
    public const int ScriptMessage = 1195;
    public const int Credits = 1200;
    public const int AreaRoot = 1210;

    public const int AreaAudio = 1300;
    public const int PlayerController = 1310;
    public const int Dialogue = 1320;
    public const int Bolts = 1330;
    public const int Interaction = 1340;
    public const int Container = 1350;
    public const int Confirm = 1360;
    public const int Party = 1370;
    public const int SoloModeQuery = 1380;
    public const int Bark = 1390;
    public const int Store = 1400;
    public const int Upgrade = 1410;
    public const int ItemStation = 1420;
    public const int GalaxyMap = 1430;
    public const int Pazaak = 1440;
    public const int Pause = 1450;
    public const int Menu = 1460;
    public const int Hud = 1470;
    public const int StatusSummary = 1480;
    public const int AreaTransition = 1490;
    public const int ProblemReport = 1500;

    public const int ModalPromptInput = 2000;
    public const int InputMode = 2010;

    public const int RoomCulling = 3000;
    public const int PreviewLighting = 3005;
    public const int Lighting = 3010;
    public const int Grass = 3020;
    public const int OrbitCamera = 3030;
    public const int FreeLookCamera = 3035;
    public const int UndrawnPoseLatePass = 3040;
    public const int Weather = 3045;
    public const int EmitterPass = 3050;
    public const int LensFlares = 3060;
    public const int EnvironmentReverb = 3070;
    public const int DanglyMesh = 3080;

    /// <summary>Puts the node in its own main-thread process group at the given slot and registers it with the group updater.</summary>
    public static T Place<T>(T node, int slot) where T : Node
    {
        // Each placed node leads its own main-thread group, so its slot, not its spot in the tree,
        // sets where it runs in the frame.
        node.ProcessThreadGroup = Node.ProcessThreadGroupEnum.MainThread;
        node.ProcessThreadGroupOrder = slot;

        GroupUpdater.AddTo(node);
        return node;
    }

    /// <summary>One entry of the scene's frame order.</summary>
    public readonly record struct Entry(
        int GroupOrder, int GroupIndex, int Priority, int TreeIndex, string Class, string Path);

    /// <summary>
    ///     Slots that more than one process group is allowed to fill.
    /// </summary>
    public static readonly IReadOnlySet<int> SharedSlots = new HashSet<int> { PreviewLighting };

    [GeneratedRegex(@"@(\w+)@\d+")]
    private static partial Regex GeneratedName();

    /// <summary>
    /// Walks a scene for the nodes that process (or physics-process) and files each under its process group, sorted by group order, group index, priority and tree index.
    /// </summary>
    /// <returns>
    /// Entries is every processing node in that order; DuplicateGroups holds the slots shared by two or more groups that are not in SharedSlots, and Unanchored the processing nodes outside any process group, other than the main scene.
    /// </returns>
    public static Readout Read(Node root, Node main, bool physics)
    {
        string mainPath = Normalize(main.GetPath());

        int index = 0;
        var groupFirst = new Dictionary<Node, int>();
        var orders = new Dictionary<int, List<Node>>();
        var entries = new List<Entry>();

        void Visit(Node node, Node owner)
        {
            if (node.ProcessThreadGroup != Node.ProcessThreadGroupEnum.Inherit)
            {
                owner = node;
            }

            // The counter advances for every node visited, processing or not, so tree indexes are
            // depth-first positions with gaps; only their relative order matters.
            int dfs = index++;

            bool active = physics
                              ? node.IsPhysicsProcessing() || node.IsPhysicsProcessingInternal()
                              : node.IsProcessing() || node.IsProcessingInternal();

            if (active)
            {
                // A node that processes but sits under no process group gets order 0 and group
                // index -1, so it sorts ahead of every group at the same order.
                int order = owner?.ProcessThreadGroupOrder ?? 0;

                if (owner != null && !groupFirst.ContainsKey(owner))
                {
                    // The group index is the depth-first index of the group's first processing
                    // node, not of the owner itself, so an owner that does not process still gets
                    // a place from its first processing descendant.
                    groupFirst[owner] = dfs; // the group keeps the place of its first callback
                    if (!orders.TryGetValue(order, out var group))
                    {
                        orders[order] = group = new();
                    }

                    group.Add(owner);
                }

                entries.Add(new(
                                order,
                                owner == null ? -1 : groupFirst[owner],
                                physics ? node.ProcessPhysicsPriority : node.ProcessPriority,
                                dfs,
                                node.GetType().Name,
                                Normalize(node.GetPath())));
            }

            int children = node.GetChildCount(true);

            for (int i = 0; i < children; i++)
            {
                // The owner passes down by value, so a group set on one subtree never leaks to
                // siblings: a child under a MainThread node files under that node until a deeper
                // node sets its own group.
                Visit(node.GetChild(i, true), owner);
            }
        }

        Visit(root, null);

        var duplicates = new List<string>();

        // A slot filled by two or more groups yields one line, as "3005: /root/a, /root/b"; slots
        // in SharedSlots are allowed this and are skipped.
        foreach (var (order, group) in orders)
        {
            if (group.Count > 1 && !SharedSlots.Contains(order))
            {
                duplicates.Add($"{order}: {string.Join(", ", group.Select(o => Normalize(o.GetPath())))}");
            }
        }

        // The sort runs group order, then group index, then priority, then tree index; two groups
        // at one slot therefore stay apart, ordered by where each first appears in the tree.
        entries.Sort((a, b) => a.GroupOrder == b.GroupOrder
                                   ? a.GroupIndex == b.GroupIndex
                                         ? a.Priority == b.Priority
                                               ? a.TreeIndex.CompareTo(b.TreeIndex)
                                               : a.Priority.CompareTo(b.Priority)
                                         : a.GroupIndex.CompareTo(b.GroupIndex)
                                   : a.GroupOrder.CompareTo(b.GroupOrder));

        // The main scene is left out because it is expected to process outside any group; every
        // other processing node with group index -1 is reported.
        List<string> unanchored = [..entries.Where(e => e.GroupIndex < 0 && e.Path != mainPath).Select(e => e.Path)];

        return new(entries, duplicates, unanchored);
    }

    private static string Normalize(NodePath path) => GeneratedName().Replace(path.ToString(), "@$1@");

    /// <summary>
    ///     Collapses runs of entries sharing their first <paramref name="depth"/> path components, so sibling nodes read as one line in a log.
    /// </summary>
    public static IEnumerable<string> Runs(Readout readout, int depth = 3)
    {
        string? head = null;
        int count = 0;

        foreach (var e in readout.Entries)
        {
            var parts = e.Path.Split('/', StringSplitOptions.RemoveEmptyEntries);
            // With depth 3, "/root/Area/Rooms/r1" and "/root/Area/Rooms/r2" both give
            // "/root/Area/Rooms" and count as one run.
            var first = "/" + string.Join('/', parts.Take(depth));

            // Only adjacent entries merge; a prefix that reappears later in the order starts a new
            // run, since the runs follow frame order.
            if (first != head)
            {
                if (head != null)
                {
                    yield return $"{head} x{count}";
                }

                head = first;
                count = 0;
            }

            count++;
        }

        // The last run is emitted after the loop; an empty readout yields nothing.
        if (head != null)
        {
            yield return $"{head} x{count}";
        }
    }

    public static IEnumerable<string> Lines(Readout readout) => readout.Entries
                                                                       .Select(e =>
                                                                                   $"{e.GroupOrder} {e.Priority} {e.Class} {e.Path}");

    /// <summary>
    ///     A parent's direct children as name:class@order, with generated names normalized and the order of each child's process group owner.
    /// </summary>
    public static string Children(Node parent)
    {
        var names = new List<string>();
        int children = parent.GetChildCount(true);

        for (int i = 0; i < children; i++)
        {
            var child = parent.GetChild(i, true);
            names.Add($"{GeneratedName().Replace(child.Name.ToString(), "@$1@")}:{child.GetType().Name}@{OwnerOrder(child)}");
        }

        return string.Join(", ", names);
    }

    private static int OwnerOrder(Node node)
    {
        // the order of the node's nearest process group owner
        for (var n = node; n != null; n = n.GetParent())
        {
            // A node whose group is not Inherit leads its own group, so the climb stops at the
            // nearest such ancestor.
            if (n.ProcessThreadGroup != Node.ProcessThreadGroupEnum.Inherit)
            {
                return n.ProcessThreadGroupOrder;
            }
        }

        // A node with no group owner up to the root reports 0, the same order Read gives
        // unanchored nodes.
        return 0;
    }

    public sealed record Readout(
        IReadOnlyList<Entry> Entries, IReadOnlyList<string> DuplicateGroups, IReadOnlyList<string> Unanchored);
}
