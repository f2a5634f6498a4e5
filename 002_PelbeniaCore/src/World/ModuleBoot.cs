using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using Pelbenia.Core.Diagnostics;
using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Formats.Layout;
using Pelbenia.Core.Formats.Mdl;
using Pelbenia.Core.Formats.Walkmesh;
using Pelbenia.Core.Game;
using Pelbenia.Core.Resources;
using Pelbenia.Core.Scripting;

namespace Pelbenia.Core.World;

/// Brings a module up as one world: the script function table for the installed game, a world over that table, and an
/// area loaded and populated into it.
public static class ModuleBoot
{
    /// The script function table for this install, built from the nwscript.nss it ships.
    public static EngineFunctionTable FunctionsFor(GameData data) => FunctionsFor(data.Resources);

    /// The script function table from a resource manager's nwscript.nss; tables are shared by the SHA-256 of that text.
    public static EngineFunctionTable FunctionsFor(ResourceManager resources)
    {
        // The table key is the SHA-256 of the nwscript.nss bytes, so installs shipping the same
        // text share one table and a changed file gets its own.
        var nss = resources.Read("nwscript", ResourceType.Nss);
        var key = Convert.ToHexString(SHA256.HashData(nss));
        return Tables.GetOrAdd(key, _ => EngineFunctionTable.ForGame(nss));
    }

    /// <summary>
    /// Process-wide cache; concurrent so worlds booted on several threads build each table at most
    /// once per key through GetOrAdd.
    /// </summary>
    static readonly ConcurrentDictionary<string, EngineFunctionTable> Tables = new();

    /// The world for one module: the campaign (the debug start applied to a fresh one), the function table, seeded
    /// randomness and a stepped planning clock when no random source is given, and the pending save load begun.
    public static GameWorld CreateWorld(GameData data, string module, ModuleBootOptions? options = null)
    {
        // A null options means all defaults: a new campaign, the shared function table, seed 1 and
        // a silent log.
        options ??= new();
        var campaign = options.Campaign ?? new Campaign(data);
        // The debug start only touches a campaign made here; a campaign passed in keeps its
        // globals.
        if (options.Campaign is null && options.DebugStart is { } debug)
            NewGameGlobals.ApplyDebugStart(campaign, data.Install.Game, debug.Level, debug.GoodEvil);
        // The plan is read before the world exists, so the pending load is begun only when the
        // campaign holds one for this module.
        var plan = SaveLoading.NormalPlan(campaign, module);
        var world = new GameWorld(data, options.Functions ?? FunctionsFor(data), options.Random ?? new Random(1), options.Log ?? (_ => { }), campaign);
        // Without a caller's random source the run is made repeatable: perception gets its own
        // seed and the planning clock steps a fixed 100 ms per call (100, 200, 300...) instead of
        // reading real time.
        if (options.Random is null)
        {
            world.PerceptionRandom = new Random(2);
            var startMilliseconds = 0L;
            world.PlanningClock = () => startMilliseconds += 100L;
        }
        if (plan is not null)
            SaveLoading.Begin(world);
        // Scripts don't see the party until Arrive or EndWithoutArrival clears this.
        world.PartyUnknownToScripts = true;
        world.ModuleName = module;
        world.Trace = options.Trace;
        return world;
    }

    /// CreateWorld, then the module's resources and its area loaded; the module is started when the options ask for it.
    public static BootedModule Build(GameData data, string module, ModuleBootOptions? options = null)
    {
        // The defaults are made here too so that Start and RoomLoops are read from the same
        // options CreateWorld gets.
        options ??= new();
        var world = CreateWorld(data, module, options);
        // The module's resources have to be loaded before LoadArea reads the area, layout and
        // instance list through them.
        using (Profiler.Scope("Load.Area.Resources"))
            data.Resources.LoadModule(data.Install, module);
        var booted = LoadArea(world, module, options.RoomLoops);
        if (options.Start) booted.Start();
        return booted;
    }

    /// Loads the current module's area into the world: the area, its layout and walkmesh, the instance list (a saved module
    /// state's over the install copy) and the populated objects. roomLoops starts each room model's animations; miniGame
    /// loads the area's mini-game.
    public static BootedModule LoadArea(GameWorld world, string module, bool roomLoops = false, bool miniGame = true)
    {
        var data = world.Data;
        var resources = data.Resources;
        var info = ModuleInfo.Load(resources);
        var areBytes = resources.Read(info.AreaName, ResourceType.Are);
        var are = GffFile.Read(areBytes, data.TextPage);
        var areInfo = AreaInfo.Read(are);
        var layout = LytFile.Parse(resources.Read(info.AreaName, ResourceType.Lyt));
        // A saved state for this module replaces both the instance list and the module info read
        // from the install.
        world.Campaign.ModuleStates.TryGetValue(module, out var saved);
        GitFile git;
        GffFile ifo;
        using (Profiler.Scope("ModuleSave", "read"))
        {
            // Without a saved state or an install .git the area loads with an empty instance list.
            git = saved is not null
                ? GitFile.Read(saved.Git)
                : data.TryReadGff(info.AreaName, ResourceType.Git) is { } gitGff ? GitFile.Read(gitGff) : new();
            ifo = saved?.Ifo ?? GffFile.Read(resources.Read("module", ResourceType.Ifo), data.TextPage);
        }
        using (Profiler.Scope("Load.Area.Walkmesh"))
            world.Walkmesh = AreaWalkmeshBuilder.Build(data, layout, null);
        world.RoomNames = layout.Rooms.Select(r => r.Model).ToList();
        world.Fog = areInfo.Fog;
        world.AreaAreBytes = areBytes;
        world.Following.ChaseDistance = PartyFollowing.ChaseDistanceOf(data, areInfo.CameraStyle);
        Dictionary<GitObject, GameObject> objects;
        // A loaded stack's merge acquires wait for StartModule, which replays them before the module load event.
        using (Profiler.Scope("Load.Area.Populate"))
        using (world.HoldLoadAcquires())
            objects = AreaPopulator.Populate(world, info, ifo, are, git, saved);
        using (Profiler.Scope("Walkmesh.PrepareProbes"))
            world.Walkmesh!.PrepareProbes(GameWorld.LoadProbePrepareBudget);
        // Room loops: every room model's animations, started at area load.
        if (roomLoops)
            foreach (var room in layout.Rooms)
                if (ModelLoader.Load(resources, room.Model) is { } roomModel
                    && roomModel.Animations is { Count: > 0 })
                    world.StartRoomLoops(room.Model, roomModel.Animations.Select(a => a.Name).ToList());
        // The save plan is read again here from the world's campaign, so BootedModule holds the
        // plan that applies after population.
        var booted = new BootedModule(world, module, info, areInfo, are, layout, git, ifo, saved, world.Walkmesh, objects, SaveLoading.NormalPlan(world.Campaign, module));
        if (miniGame) booted.LoadMiniGame();
        return booted;
    }
}

/// What ModuleBoot produced: the populated world plus the parsed structures behind it, for callers that drive the module.
public sealed class BootedModule
{
    /// <summary>
    /// Guards LoadMiniGame so a second call throws rather than loading the mini-game again.
    /// </summary>
    bool _miniGameLoaded;
    public BootedModule(GameWorld world, string module, ModuleInfo info, AreaInfo area, GffFile are, LytFile layout, GitFile git, GffFile ifo, ModuleState? saved, AreaWalkmesh? walkmesh, Dictionary<GitObject, GameObject> objects, SaveLoadPlan? savePlan)
    { World = world; Module = module; Info = info; Area = area; Are = are; Layout = layout; Git = git; Ifo = ifo; Saved = saved; Walkmesh = walkmesh; Objects = objects; SavePlan = savePlan; }
    public GameWorld World { get; }
    public string Module { get; }
    public ModuleInfo Info { get; }
    public AreaInfo Area { get; }
    public GffFile Are { get; }
    public LytFile Layout { get; }
    public GitFile Git { get; }
    public GffFile Ifo { get; }
    public ModuleState? Saved { get; }
    public AreaWalkmesh? Walkmesh { get; }
    public Dictionary<GitObject, GameObject> Objects { get; }
    /// The area's mini-game, once loaded.
    public MiniGames.MiniGameWorld? MiniGame { get; private set; }
    /// Loads the area's mini-game into <see cref="MiniGame"/>. Throws if it is loaded already.
    public MiniGames.MiniGameWorld LoadMiniGame()
    {
        if (_miniGameLoaded) throw new System.InvalidOperationException(Module + ": the mini-game is loaded already");
        _miniGameLoaded = true;
        return MiniGame = World.LoadMiniGame(Are.Root, Layout);
    }
    public SaveLoadPlan? SavePlan { get; }
    /// <summary>
    /// A world restored from a save always starts with its exact objects, whatever the caller
    /// passes.
    /// </summary>
    public void Start(bool exactObjects = false) => World.StartModule(exactObjects || World.RestoredFromSave);
    /// Where the party arrives: the arrival point the transition names, else the module's entry point, its facing off the
    /// arrival or the entry direction; the spot is dropped to the walkmesh floor and moved to a safe location.
    public (System.Numerics.Vector3 Position, float Facing) ArrivalSpot(CreatureObject player,
        Pelbenia.Core.Game.TransitionLink? arrival)
    {
        var point = arrival is null ? null : Transitions.FindArrival(Git, arrival);
        var position = point?.Position ?? Info.EntryPosition;
        var entry = Info.EntryDirection;
        var facing = point?.Facing ?? GitFile.FacingFromVector(entry.X, entry.Y);
        // The Z is replaced only when a floor is found under the point; otherwise the entry height
        // stands.
        if (Walkmesh.TryFindFloor(new Vector2(position.X, position.Y), position.Z, out var floor))
            position.Z = floor;
        // The final spot is searched within 20 m for a place the player's size fits.
        return (World.SafeLocation(position, player.Size, player, 20f, false), facing);
    }
    public void Arrive(CreatureObject player)
    {
        // The save plan's leader slot, when there is one, picks who leads on arrival; the save
        // load is finished only after the party has arrived.
        World.ArriveInModule(player, SavePlan?.LeaderSlot);
        if (SavePlan is not null)
            SaveLoading.Finish(World, SavePlan);
    }
    /// <summary>
    /// For a boot with no arrival, this lets scripts see the party all the same.
    /// </summary>
    public void EndWithoutArrival() => World.PartyUnknownToScripts = false;
}
