/*
 * Loads a save folder into a running world. The constructor reads the save and its campaign
 * against the game's resources. Load then builds the last module, restores and places the player,
 * and runs arrival through the booted module that Build keeps. Around arrival it records which
 * objects the load scripts destroyed or created; these are exposed through ReplacedByLoadScripts
 * and Facts. The session owns the resource manager and disposes it, also when construction fails.
 */
using Pelbenia.Core.Game;
using Pelbenia.Core.Resources;
using Pelbenia.Core.Scripting;
using Pelbenia.Core.World;

namespace Pelbenia.Core.SaveCheck;

public class SaveSession : IDisposable
{
	public List<string> Log { get; } = [];

	public SaveSession(string installPath, string folder, bool trace = false) : this(Open(installPath), folder, trace) { }

	public HashSet<uint> DestroyedByLoadScripts { get; } = [];
	public HashSet<uint> CreatedByLoadScripts { get; } = [];

	public SaveSession(GameData data, string folder, bool trace = false)
	{
		Folder = folder;
		Install = data.Install;
		Resources = data.Resources;
		// If any step after taking the resources throws, they are disposed before rethrowing,
		// because the caller never gets a session it could dispose.
		try
		{
			Data = data;
			Table = EngineFunctionTable.ForGame(Resources.Read("nwscript", ResourceType.Nss));
			Save = SaveGame.Read(Folder, data.TextPage);
			Data.SetTalkGender(Save.TlkTableGender);
			Campaign = Campaign.FromSave(Data, Save);
			Plan = Campaign.PendingLoad;
			Trace = trace;
		}
		catch
		{
			Resources.Dispose();
			throw;
		}
	}

	static GameData Open(string installPath)
	{
		var install = GameInstall.Open(installPath);
		var resources = ResourceManager.ForInstall(install);
		try { return new GameData(install, resources); }
		catch { resources.Dispose(); throw; }
	}
	public string Folder { get; }
	public GameInstall Install { get; }
	public ResourceManager Resources { get; }
	public GameData Data { get; }
	public EngineFunctionTable Table { get; }
	public SaveGame Save { get; }
	public Campaign Campaign { get; }
	public SaveLoadPlan Plan { get; }
	public bool Trace { get; }
	public ReplacedObjects ReplacedByLoadScripts => new(DestroyedByLoadScripts, CreatedByLoadScripts);

	public SaveFacts Facts
	{
		get
		{
			// Ids of the party members recorded in the save's party table.
			var present = Save.PartyTable.GetList("PT_MEMBERS").Select(m => m.GetInt("PT_MEMBER_ID")).ToHashSet();
			return new(Install.Game, Save.LastModule, present, ReplacedByLoadScripts);
		}
	}
	public bool RoomLoops { get; set; }

	BootedModule? _built;

	public GameWorld Build(string module)
	{
		_built = ModuleBoot.Build(Data, module, new()
		{
			Campaign = Campaign,
			Functions = Table,
			Log = Log.Add,
			Trace = Trace,
			Start = true,
			RoomLoops = RoomLoops,
		});
		return _built.World;
	}

	public GameWorld Load(Action<GameWorld>? beforeArrival = null)
	{
		// A PC autosave takes its own path. No status summary is restored, and the player goes to
		// the plan's start waypoint instead of a saved spot.
		if (Plan.Kind == SaveKind.PcAutosave)
			return LoadPcAutosave(beforeArrival);

		// the world the save came from, then the recorded progress over it

		var world = Build(Save.LastModule);
		if (Plan.StatusSummary is { } status)
			world.StatusSummary.Load(status);

		var player = AreaPopulator.RestorePlayer(world, Campaign.Player);
		var (at, facing) = SaveLoading.PlayerSpot(world, player);
		SaveLoading.PlacePlayer(world, player, Plan, at, facing);

		beforeArrival?.Invoke(world);
		// The snapshot and the destroy hook are taken after beforeArrival, so changes made by that
		// callback are not counted as load-script work.
		var before = WatchArrival(world);

		_built!.Arrive(player);
		NoteCreated(world, before);
		return world;
	}

	/// <summary>
	/// A PC autosave starts the module afresh and places the player at its start waypoint.
	/// </summary>
	GameWorld LoadPcAutosave(Action<GameWorld>? beforeArrival)
	{
		// Cleared before Build, so the module boots with no pending load on the campaign.
		Campaign.PendingLoad = null;
		var world = Build(Save.LastModule);
		var player = AreaPopulator.RestorePlayer(world, Campaign.Player);
		(player.Position, player.Facing) = _built!.ArrivalSpot(player, new(Save.LastModule, Plan.StartWaypoint, 0));
		beforeArrival?.Invoke(world);
		var before = WatchArrival(world);
		_built.Arrive(player);
		NoteCreated(world, before);
		return world;
	}

	/// Records what is destroyed from here on and returns the objects present before arrival.
	HashSet<uint> WatchArrival(GameWorld world)
	{
		world.Destroyed += obj => DestroyedByLoadScripts.Add(obj.Id);
		return world.Objects.Select(o => o.Id).ToHashSet();
	}

	/// What was not in the build but is there now was brought into being by a placed thing's own program.
	void NoteCreated(GameWorld world, HashSet<uint> before)
	{
		foreach (var o in world.Objects)
			if (!before.Contains(o.Id) && (o is not CreatureObject c || c != world.Player && !world.IsPartyMember(c) && !c.IsPuppet))
				CreatedByLoadScripts.Add(o.Id);
	}

	public virtual void Dispose()
	{
		Resources.Dispose();
		GC.SuppressFinalize(this);
	}
}
