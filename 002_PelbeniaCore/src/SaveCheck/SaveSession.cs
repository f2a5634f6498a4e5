using Pelbenia.Core.Game;
using Pelbenia.Core.Resources;
using Pelbenia.Core.Scripting;
using Pelbenia.Core.World;

namespace Pelbenia.Core.SaveCheck;

/// <summary>
/// One save, loaded the way the game would load it, with the module built
/// behind it.
/// </summary>
/// <remarks>
/// The steps a save is played back with are the same for every caller, so
/// they live here. Each caller decides what it does with what is left
/// afterwards.
/// </remarks>
public class SaveSession : IDisposable
{
    /// <summary>
    /// Set only by Build, which Load and LoadPcAutosave call before they use it, so Arrive is never
    /// reached with it still null.
    /// </summary>
    private BootedModule? built;

    /// <summary>
    /// Opens a <paramref name="folder"/> of saves in the install found at
    /// <paramref name="installPath"/>.
    /// </summary>
    public SaveSession(string installPath, string folder, bool trace = false)
        : this(Open(installPath), folder, trace) { }

    /// <summary>
    /// Opens <paramref name="folder"/> over an already open
    /// <paramref name="data"/> bundle.
    /// </summary>
    /// <remarks>
    /// A corpus runs thousands of these in one process, so sharing the
    /// resource index is the difference between a run and an hour (§5.12).
    /// Whoever passes it owns it: this class's <see cref="Dispose" /> disposes
    /// what it reads from, so a caller keeping the bundle for another session
    /// must not also dispose this one first.
    /// </remarks>
    public SaveSession(GameData data, string folder, bool trace = false)
    {
        Folder = folder;
        Install = data.Install;
        Resources = data.Resources;
        // A throw here ends the constructor and no Dispose will follow, so the resources are
        // released in the catch. That includes a bundle the caller passed in.
        try
        {
            Data = data;
            Table = EngineFunctionTable.ForGame(Resources.Read("nwscript", ResourceType.Nss));
            Save = SaveGame.Read(Folder, data.TextPage);
            // Set on the data, which may be shared, so it holds for later sessions over the same
            // bundle until one of them sets another.
            Data.SetTalkGender(Save.TlkTableGender);
            Campaign = Campaign.FromSave(Data, Save);
            Plan = Campaign.PendingLoad!;
            Trace = trace;
        }
        catch
        {
            Resources.Dispose();
            throw;
        }
    }

    private static GameData Open(string installPath)
    {
        var install = GameInstall.Open(installPath);
        var resources = ResourceManager.ForInstall(install);
        try
        {
            // Once the resources are open, a failing GameData must release them, because no caller
            // receives anything it could dispose.
            return new GameData(install, resources);
        }
        catch
        {
            resources.Dispose();
            throw;
        }
    }

    public string Folder { get; }
    public GameInstall Install { get; }
    public ResourceManager Resources { get; }
    public GameData Data { get; }
    public EngineFunctionTable Table { get; }
    public SaveGame Save { get; }
    public Campaign Campaign { get; }
    public SaveLoadPlan Plan { get; }

    /// <summary>
    /// Whether the module is booted with tracing on.
    /// </summary>
    public bool Trace { get; }

    /// <summary>
    /// Whether a <c>DM_ROOM... &lt;n&gt;</c> waypoint should return the player to
    /// the room's start.
    /// </summary>
    public bool RoomLoops { get; set; }

    /// <summary>
    /// Boots <paramref name="module"/> for this save's campaign.
    /// </summary>
    public GameWorld Build(string module)
    {
        // Each call replaces the booted module. Every build writes into the one Log, so messages
        // from successive builds accumulate.
        built = ModuleBoot.Build(
            Data,
            module,
            new ModuleBootOptions
            {
                Campaign = Campaign,
                Functions = Table,
                Log = Log.Add,
                Trace = Trace,
                Start = true,
                RoomLoops = RoomLoops,
            });
        return built.World;
    }

    /// <summary>
    /// Everything the scripts logged as they ran: the module's own starting
    /// actions, the scripts a load runs to put the characters and ambient
    /// creatures where the record says, and the load itself.
    /// </summary>
    public List<string> Log { get; } = [];

    /// <summary>
    /// The objects the load's scripts removed before the save was on screen
    /// (§5.21).
    /// </summary>
    /// <remarks>
    /// A load rebuilds only what it restores by hand, and runs the same
    /// creation and session-start scripts an arrival does. Any of those may
    /// delete what the save was holding as if it were there still, and the
    /// record is then taken against a world that disagrees with the save. The
    /// end-state comparison reads this to say so, the way the other replaced
    /// facts are read, instead of reporting the loss as an account reset or a
    /// rescue that did not happen.
    /// </remarks>
    public HashSet<uint> DestroyedByLoadScripts { get; } = [];

    /// <summary>
    /// The objects the load's scripts created before the save was on screen,
    /// for the same reason.
    /// </summary>
    public HashSet<uint> CreatedByLoadScripts { get; } = [];

    /// <summary>
    /// Why the record no longer describes what was loaded, as facts instead
    /// of as reasons already given.
    /// </summary>
    public ReplacedObjects ReplacedByLoadScripts =>
        new(DestroyedByLoadScripts, CreatedByLoadScripts);

    /// <summary>
    /// Where this save was taken, who was in the party, and what the load's
    /// scripts replaced.
    /// </summary>
    public SaveFacts Facts => new SaveFacts(
        Install.Game,
        Save.LastModule,
        Save.PartyTable.GetList("PT_MEMBERS")
            .Select(m => m.GetInt("PT_MEMBER_ID"))
            .ToHashSet(),
        ReplacedByLoadScripts);

    /// <summary>
    /// Restores where the player is, whose party it is, and what the record
    /// says happened, and leaves the world arriving.
    /// </summary>
    public GameWorld Load(Action<GameWorld>? beforeArrival = null)
    {
        if (Plan.Kind == SaveKind.PcAutosave)
        {
            return LoadPcAutosave(beforeArrival);
        }

        var world = Build(Save.LastModule);
        // Before the player is restored: the restored player rebuilds its own
        // picture from the save's per-transition nodes, and a summary loaded
        // over it would be discarded.
        if (Plan.StatusSummary is { } summary)
        {
            world.StatusSummary.Load(summary);
        }
        var player = AreaPopulator.RestorePlayer(world, Campaign.Player);
        SaveLoading.BuildPlayer(world, player, Plan);
        beforeArrival?.Invoke(world);
        // Taken after the callback, so what the callback destroys or creates is not put down to
        // the load's scripts. The restored player is already in the set of objects present.
        var before = WatchArrival(world);
        built!.Arrive(player);
        NoteCreated(world, before);
        return world;
    }

    /// <summary>
    /// An autosave taken by <c>PCLoad(..., USE_AREA_WAY)</c>: the restored
    /// player arrives at the transition's waypoint, not a remembered location.
    /// </summary>
    private GameWorld LoadPcAutosave(Action<GameWorld>? beforeArrival)
    {
        // The pending load is dropped; the player is placed at the plan's
        // start waypoint instead.
        Campaign.PendingLoad = null;
        var world = Build(Save.LastModule);
        var ghost = AreaPopulator.RestorePlayer(world, Campaign.Player);
        built!.BuildArrivingPlayer(
            ghost,
            new TransitionLink(Save.LastModule, Plan.StartWaypoint, 0));
        beforeArrival?.Invoke(world);
        var before = WatchArrival(world);
        built.Arrive(ghost);
        NoteCreated(world, before);
        return world;
    }

    /// <summary>
    /// Records every object the world destroys from here on, and returns the
    /// objects present before the arrival.
    /// </summary>
    private HashSet<uint> WatchArrival(GameWorld world)
    {
        // The handler is never detached. Objects destroyed while the caller keeps running the
        // world afterwards land in this set as well.
        world.Destroyed += obj => DestroyedByLoadScripts.Add(obj.Id);
        return [.. world.Objects.Select(o => o.Id)];
    }

    /// <summary>
    /// Notes the objects that appeared during the arrival, other than the
    /// player, party members and puppets (§5.21).
    /// </summary>
    private void NoteCreated(GameWorld world, HashSet<uint> before)
    {
        foreach (var item in world.Objects)
        {
            // `&&` binds tighter than `||`, so only objects new since the snapshot reach the
            // creature test. New items and placeables are always recorded.
            if (before.Contains(item.Id)
                || item is CreatureObject creature
                    && (creature == world.Player
                        || world.IsPartyMember(creature)
                        || creature.IsPuppet))
            {
                continue;
            }
            CreatedByLoadScripts.Add(item.Id);
        }
    }

    public virtual void Dispose()
    {
        Resources.Dispose();
        GC.SuppressFinalize(this);
    }
}
