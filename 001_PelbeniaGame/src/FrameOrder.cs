using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Godot;

namespace Pelbenia.Game;

/// <summary>
/// The process thread group order of each part of the game, and a readout of the order a
/// frame processes the tree in: by group order, then by group, then by
/// <see cref="Node.ProcessPriority"/>, then by tree order.
/// </summary>
public static partial class FrameOrder
{
  /// <summary>
  /// Lower slots sort earlier in Read's order. The gaps leave room to slot a new part between two
  /// others. Two groups on one slot are reported unless the slot is in SharedSlots.
  /// </summary>
  public const int SoundModeGate = 100;
  public const int AudioPeakMeter = 110;
  public const int AudioLog = 115;
  public const int AmbientOcclusionMasks = 120;
  public const int WorldEnvironment = 130;
  public const int FreeCamera = 140;
  public const int UiLayer = 150;
  public const int Brightness = 160;
  public const int ReverbOutput = 170;
  public const int GuiSounds = 180;
  public const int Tooltips = 190;
  public const int Movies = 220;
  public const int StartupStill = 230;
  public const int MenuMusic = 240;
  public const int MainMenu = 250;
  public const int CharGen = 260;
  public const int LoadingScreen = 270;
  public const int PadRumble = 280;
  public const int FramePacer = 290;
  public const int CheatConsole = 295;
  public const int FpsOverlay = 296;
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
  public const int Archetype = 1435;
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

  /// <summary>Makes <paramref name="node"/> its own process thread group at <paramref name="slot"/>.</summary>
  public static T Place<T>(T node, int slot) where T : Node
  {
    // Any value other than Inherit makes the node the owner of its subtree's group in Read and
    // OwnerOrder; MainThread keeps its processing on the main thread.
    node.ProcessThreadGroup = Node.ProcessThreadGroupEnum.MainThread;
    node.ProcessThreadGroupOrder = slot;
    GroupUpdater.AddTo(node);
    return node;
  }

  /// <summary>Godot's generated names, such as "@Node3D@42", whose number is dropped.</summary>
  [GeneratedRegex(@"@(\w+)@\d+")]
  private static partial Regex GeneratedName();

  /// <summary>
  /// Every node that would process under <paramref name="root"/>, in the order its frame
  /// runs them, with the slots that more than one group holds and the processing nodes,
  /// other than <paramref name="main"/>, that belong to no group.
  /// </summary>
  public static Readout Read(Node root, Node main, bool physics)
  {
    var entries = new List<Entry>();
    var groupFirst = new Dictionary<Node, int>();
    var orders = new Dictionary<int, List<Node>>();
    // Normalised like entry paths, so the comparison in the unanchored list matches.
    var mainPath = Normalize(main.GetPath());
    var index = 0;
    Visit(root, null);

    var duplicateGroups = new List<string>();
    var unanchored = new List<string>();
    foreach (var (order, members) in orders)
    {
      // Counts group owners, not nodes, so one group with many processing nodes is never a
      // duplicate.
      if (members.Count > 1 && !SharedSlots.Contains(order))
      {
        duplicateGroups.Add($"{order}: {string.Join(", ", members.Select(o => Normalize(o.GetPath())))}");
      }
    }

    // Nodes with no group get order 0 and index -1, so they sort ahead of any group at slot 0.
    entries.Sort((a, b) => a.GroupOrder != b.GroupOrder
      ? a.GroupOrder.CompareTo(b.GroupOrder)
      : a.GroupIndex != b.GroupIndex
        ? a.GroupIndex.CompareTo(b.GroupIndex)
        : a.Priority != b.Priority
          ? a.Priority.CompareTo(b.Priority)
          : a.TreeIndex.CompareTo(b.TreeIndex));
    // Taken after the sort, so the unanchored paths come out in frame order.
    unanchored.AddRange(entries.Where(e => e.GroupIndex < 0 && e.Path != mainPath).Select(e => e.Path));
    return new Readout(entries, duplicateGroups, unanchored);

    void Visit(Node node, Node owner)
    {
      // owner is a parameter, so this reassignment reaches only this node's subtree.
      if (node.ProcessThreadGroup != Node.ProcessThreadGroupEnum.Inherit)
      {
        owner = node;
      }

      // Every visited node takes an index, processing or not, so TreeIndex is its preorder
      // position in the whole tree.
      var at = index++;
      if (physics ? node.IsPhysicsProcessing() || node.IsPhysicsProcessingInternal()
            : node.IsProcessing() || node.IsProcessingInternal())
      {
        // A group is recorded only once one of its nodes processes, so an owner whose subtree is
        // idle never counts as a duplicate. Groups on the same slot are ordered by the tree index
        // of their first processing node.
        var group = owner?.ProcessThreadGroupOrder ?? 0;
        if (owner != null && !groupFirst.ContainsKey(owner))
        {
          groupFirst[owner] = at;
          if (!orders.TryGetValue(group, out var members))
          {
            orders[group] = members = [];
          }

          members.Add(owner);
        }

        entries.Add(new Entry(
          group,
          owner == null ? -1 : groupFirst[owner],
          physics ? node.ProcessPhysicsPriority : node.ProcessPriority,
          at,
          node.GetType().Name,
          Normalize(node.GetPath())));
      }

      // Passing true includes internal children, which also process.
      var children = node.GetChildCount(true);
      for (var child = 0; child < children; child++)
      {
        Visit(node.GetChild(child, true), owner);
      }
    }
  }

  private static string Normalize(NodePath path)
  {
    // "/root/@Node3D@42/Mesh" becomes "/root/@Node3D@/Mesh", so readouts from different runs
    // compare.
    return GeneratedName().Replace(path.ToString(), "@$1@");
  }

  /// <summary>
  /// Slots that hold more than one group on purpose, and so are not reported as duplicates.
  /// </summary>
  public static readonly IReadOnlySet<int> SharedSlots = new HashSet<int>
  {
    PreviewLighting,
  };

  /// <summary>One node's place in a frame, in that frame's order.</summary>
  public readonly record struct Entry(
    int GroupOrder,
    int GroupIndex,
    int Priority,
    int TreeIndex,
    string Class,
    string Path);

  /// <summary>
  /// Every node that would process, in the order the frame walks them, plus the slots held by
  /// more than one group and the processing nodes outside any group.
  /// </summary>
  public sealed record Readout(
    IReadOnlyList<Entry> Entries,
    IReadOnlyList<string> DuplicateGroups,
    IReadOnlyList<string> Unanchored);
  /// <summary>
  /// One line per node, in that frame's order: its group's order, its priority, its class
  /// and its path.
  /// </summary>
  public static IEnumerable<string> Lines(Readout readout)
  {
    return readout.Entries.Select(e => $"{e.GroupOrder} {e.Priority} {e.Class} {e.Path}");
  }

  /// <summary>
  /// Adjacent entries whose first <paramref name="depth"/> path components agree, collapsed
  /// into one line with a count.
  /// </summary>
  public static IEnumerable<string> Runs(Readout readout, int depth = 3)
  {
    string head = null;
    var run = 0;
    foreach (var entry in readout.Entries)
    {
      // Path "/root/Main/World/Rooms/A" at depth 3 gives "/root/Main/World". Only neighbouring
      // entries merge, so a prefix shows up again when other entries fall between.
      var parts = entry.Path.Split('/', System.StringSplitOptions.RemoveEmptyEntries);
      var start = "/" + string.Join('/', parts.Take(depth));
      if (start != head)
      {
        if (head != null)
        {
          yield return $"{head} x{run}";
        }

        head = start;
        run = 0;
      }

      run++;
    }

    // No entries give no lines.
    if (head != null)
    {
      yield return $"{head} x{run}";
    }
  }

  /// <summary>
  /// <paramref name="parent"/>'s full child list, in tree order and with internal ones:
  /// each child's normalised name, its class and the group order it runs at.
  /// </summary>
  public static string Children(Node parent)
  {
    var names = new List<string>();
    var children = parent.GetChildCount(true);
    for (var child = 0; child < children; child++)
    {
      var node = parent.GetChild(child, true);
      // Same normalisation as Normalize, applied to the name alone.
      names.Add($"{GeneratedName().Replace(node.Name.ToString(), "@$1@")}:{node.GetType().Name}@" +
                $"{OwnerOrder(node)}");
    }

    return string.Join(", ", names);
  }

  /// <summary>
  /// The group order <paramref name="node"/> runs at: that of the nearest node at or above it
  /// that is its own process thread group, or 0 where none is.
  /// </summary>
  private static int OwnerOrder(Node node)
  {
    // Starts at the node itself, so a group owner reports its own order.
    for (var owner = node; owner != null; owner = owner.GetParent())
    {
      if (owner.ProcessThreadGroup != Node.ProcessThreadGroupEnum.Inherit)
      {
        return owner.ProcessThreadGroupOrder;
      }
    }

    // Matches the 0 that Read gives nodes outside any group.
    return 0;
  }
}
