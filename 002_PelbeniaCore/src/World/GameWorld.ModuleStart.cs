namespace Pelbenia.Core.World;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Pelbenia.Core.Formats;
using Pelbenia.Core.Formats.Walkmesh;
using Pelbenia.Core.Game;
using Pelbenia.Core.Scripting;

public sealed partial class GameWorld
{
    /// The member formation: one offset per member behind the leader (the follow entry's own, else the slot default), each
    /// spot moved to a safe location near it and turned to the leader's facing.
    private void PlaceMembersInFormation(CreatureObject leader)
    {
        // Radians to degrees (180/pi): a facing of 1.5708 gives 90.
        float heading = leader.Facing * 57.295776f;
        IReadOnlyList<CreatureObject> members = PartyMembers;
        // Index 0 is skipped; index 1 defaults to the first slot offset and every later index to
        // the second.
        for (int i = 1; i < members.Count; i++)
        {
            CreatureObject member = members[i];
            Vector2 offset = Following.EntryOf(member) is { } entry ? entry.Offset
                : (i == 1 ? PartyFollowing.Slot1Offset : PartyFollowing.Slot2Offset);
            Vector3 spot = LeaderTrail.Offset(leader.Position, heading, offset);
            member.Position = SafeLocation(spot, member.Size, member, range: 10f);
            member.Placed();
            member.Facing = leader.Facing;
        }
        // Puppets go after members so they sit beside their owners' final spots.
        PlacePuppetsBesideOwners();
    }

    /// Gather the party around the leader. `at` (and `facing`) places the leader first; null gathers where the leader stands.
    public bool GatherParty(Vector3? at = null, float? facing = null)
    {
        CreatureObject leader = Leader;
        if (leader == null) return false;
        // If the leader's jump fails, the party is not gathered and nobody moves.
        if (at is { } spot && !JumpAction.Jump(this, leader, spot, facing, 20f, true))
            return false;
        if (facing is { } turn) leader.SnapFacing(turn);
        Following.ModuleStarted(true);
        PlaceMembersInFormation(leader);
        return true;
    }

    /// Raised for the host when a script asks to show the galaxy map for a planet.
    public event Action<int> GalaxyMapRequested;

    /// Whether the galaxy map is open.
    public bool GalaxyMapShown { get; private set; }

    /// True while a GUI-driven script runs.
    public bool GuiScriptRunning { get; private set; }

    /// Ask the host to show the galaxy map, unless a dialog or an in-game menu is up.
    public void ShowGalaxyMap(int planet)
    {
        if (DialogState || SubScreen != 0)
        {
            if (Trace) Log($"[trace] ShowGalaxyMap({planet}) refused: {(DialogState ? "dialog state" : "in-game menu open")}");
            return;
        }
        if (Trace) Log($"[trace] ShowGalaxyMap({planet})");
        GalaxyMapRequested?.Invoke(planet);
    }

    /// Open the galaxy map with the given planet selected (the first planet when none is); returns the selection.
    public int OpenGalaxyMap(int planet)
    {
        GalaxyMapShown = true;
        Party.SetSelectedPlanet(planet);
        Party.SelectFirstPlanetIfNone();
        if (Trace) Log($"[trace] galaxy map opened: selected {Party.GalaxyMapSelected}");
        return Party.GalaxyMapSelected;
    }

    public void TravelGalaxyMap() => RunGuiScript(GalaxyMapTravelScript, Invalid);

    public void CloseGalaxyMap() => GalaxyMapShown = false;

    /// Run a script on behalf of the GUI, flagging `GuiScriptRunning` for its duration.
    public ScriptValue? RunGuiScript(string resRef, uint caller)
    {
        // The outer value is restored, even on exceptions, so nested GUI scripts don't clear the
        // flag early.
        bool outer = GuiScriptRunning;
        GuiScriptRunning = true;
        try
        {
            return RunScript(resRef, caller, null);
        }
        finally
        {
            GuiScriptRunning = outer;
        }
    }

    /// A module change requested from a dialog or a GUI script cuts straight to black.
    internal void StartNewModuleCut()
    {
        // Outside a dialog or GUI script the module change gets no fade here.
        if (!DialogState && !GuiScriptRunning) return;
        if (Trace) Log("[trace] StartNewModule cuts to black (" + (GuiScriptRunning ? "GUI script" : "dialog state") + ")");
        RaiseFade(true, 0f, 0f, Vector3.Zero);
    }

    /// The module change waiting for the host to carry it out.
    public ModuleChange PendingModuleChange { get; private set; }
    public event Action<ModuleChange> ModuleChangeRequested; // a scripted module travel: the host drives the environment swap

    /// Record a module change; the first request defers the host's event, later ones only replace the target.
    public void RequestModuleChange(ModuleChange change)
    {
        bool fresh = PendingModuleChange == null;
        PendingModuleChange = change;
        // The deferred call reads PendingModuleChange when it runs, so later requests made before
        // then change its target and raise no event of their own.
        if (fresh) Defer(() => ModuleChangeRequested?.Invoke(PendingModuleChange));
    }

    /// A script's StartNewModule(module, waypoint, movies): each named movie is queued, then the module change is requested.
    public void StartNewModule(string module, string waypoint, IReadOnlyList<string> movies)
    {
        foreach (string movie in movies) Movies.AddToList(movie);
        RequestModuleChange(new ModuleChange(module, waypoint, movies));
        StartNewModuleCut();
    }

    /// The given spot if it has room; otherwise the nearest free spot found on squares around it. Yields the spot unchanged when
    /// there's no walkmesh.
    public Vector3 SafeLocation(Vector3 position, CollisionSize size, GameObject self = null, float range = 20f, bool lineBack = false)
    {
        TrySafeLocation(position, size, self, range, out Vector3 spot, lineBack);
        return spot;
    }

    public bool TrySafeLocation(Vector3 position, CollisionSize size, GameObject self, float range, out Vector3 spot, bool lineBack = false, Func<Vector3, bool> prefer = null, Vector3? side = null)
    {
        spot = position;
        AreaWalkmesh mesh = Walkmesh;
        if (mesh == null) return true;                                  // no geometry: nowhere blocks
        var origin2 = new Vector2(position.X, position.Y);
        bool onFloor = mesh.TryFindFloor(origin2, position.Z, out float floorZ);
        float probeZ = onFloor ? floorZ : position.Z;
        float groundZ = probeZ;
        var alongSegment = new Vector2(0.01f, 0.01f);
        // The line-back test is dropped when the spot has no room floor or a door crosses a short
        // diagonal through it; the closed-door test below may then apply instead.
        if (lineBack)
        {
            if (!mesh.HasRoomFloor(origin2, probeZ) || mesh.DoorOnSegment(origin2 - alongSegment, origin2 + alongSegment,
                    probeZ - 0.1f, probeZ + size.Height, size.PersonalSpace))
                lineBack = false;
        }
        HashSet<int> blockingDoors = null;
        if (!lineBack && side.HasValue) blockingDoors = DoorsBetween(mesh, side.Value, position with { Z = groundZ }, size);
        List<CreatureObject> others = CreatureCollision.Blockers(this, self as CreatureObject)
            .Where(c => !ReferenceEquals(c, self)).ToList();
        bool first = true;
        int firstRing = -1;
        Vector3? fallback = null;

        foreach ((Vector2 point, bool inPartA, int ring) in SafeSpotSamples(origin2, size.PersonalSpace, range))
        {
            // Sample 0 is the requested spot: it skips the line-back, door and prefer checks, so
            // if it is walkable and free of creatures it is returned as is.
            bool openApproach = first;   // spot 0 is the requested spot itself
            first = false;
            // Once a fallback exists, the rest of its square is still tried so a preferred spot on
            // the same square can win; the next square ends the search.
            if (fallback != null && ring != firstRing) break;   // the square holding the fallback is done: its choice stands

            // With no floor under the requested spot, each sample looks for floor until one is
            // walkable; after that onFloor stays true and this stops.
            if (!onFloor && mesh.TryFindFloor(point, probeZ, out float awayFloorZ))
                probeZ = awayFloorZ;
            if (!mesh.IsPositionWalkable(point, probeZ, size.PersonalSpace, size.Height, out float standZ))
                continue;
            onFloor = true;
            // Later samples search for floor near the last standing height, not the requested one.
            probeZ = standZ;

            bool blocked = others.Exists(c =>
                Vector2.Distance(new Vector2(c.Position.X, c.Position.Y), point) < CreatureCollision.ContactDistance(size.CreaturePersonalSpace, c));
            if (blocked) continue;

            if (lineBack && !openApproach)
            {
                int hitCode = mesh.CheckWalkableLine(new Vector3(point, standZ), new Vector3(origin2, groundZ), size.PersonalSpace, size.Height);
                // Side-column samples are rejected only on hit code 0; top and bottom row samples
                // are kept only on hit code 1.
                if (inPartA ? hitCode == 0 : hitCode != 1) continue;
                if (mesh.DoorOnSegment(point, origin2, MathF.Min(standZ, groundZ) - 0.1f,
                        MathF.Max(standZ, groundZ) + size.Height, size.PersonalSpace))
                    continue;
            }
            else if (blockingDoors != null && blockingDoors.Count > 0 && !openApproach && side.HasValue &&
                mesh.FirstObjectOnSegment(GameGeometry.Flat(side.Value), point, size.PersonalSpace,
                    blockingDoors.Contains) >= 0)
            {
                if (Trace) Log($"[trace] safe spot for {position}: {point} refused, across a closed door from {side.Value}");
                continue;
            }

            var candidate = new Vector3(point, standZ);
            if (prefer == null || openApproach || prefer(candidate))
            {
                spot = candidate;
                return true;
            }
            if (!fallback.HasValue) { fallback = candidate; firstRing = ring; }
        }
        if (fallback.HasValue) { spot = fallback.Value; return true; }
        // Nothing fit: the spot falls back to the request at ground height and the call reports
        // failure.
        spot = position with { Z = groundZ };
        return false;
    }

    /// The closed doors a candidate line from `from` must not cross: each enabled closed door within the height band that the
    /// mover doesn't stand in, unless the door lies between the mover and the requested spot.
    private HashSet<int> DoorsBetween(AreaWalkmesh walkmesh, Vector3 from, Vector3 position, CollisionSize size)
    {
        HashSet<int> doors = null;
        Vector2 start = GameGeometry.Flat(from);
        Vector2 end = GameGeometry.Flat(position);
        var band = new Vector2(0.01f, 0.01f);
        float bottom = MathF.Min(from.Z, position.Z) - 1f;
        float top = MathF.Max(from.Z, position.Z) + size.Height;
        float radius = size.PersonalSpace;
        foreach (GameObject gameObject in Objects)
        {
            if (gameObject is not DoorObject door || door.Footprints is not { } footprints) continue;
            if (!walkmesh.IsEnabled(footprints.Closed) || door.Position.Z < bottom || door.Position.Z > top) continue;
            int handle = footprints.Closed;
            bool Crosses(Vector2 a, Vector2 b) => walkmesh.FirstObjectOnSegment(a, b, radius, h => h == handle) >= 0;
            // The mover stands in this door, so it never blocks.
            if (Crosses(start - band, start + band)) continue;
            // A door is kept as blocking unless the line crosses it, the requested spot is clear
            // of it, and the two ends lie on opposite sides of it.
            if (!Crosses(start, end) || Crosses(end - band, end + band) || !PastDoor(walkmesh, door, handle, start, end))
                (doors ??= new HashSet<int>()).Add(handle);
        }
        // Null, not empty, when no door qualifies; the caller checks both.
        return doors;
    }

    /// Whether `mover` and `asked` lie on opposite sides of the door's bounds, measured along the door's normal.
    private static bool PastDoor(AreaWalkmesh walkmesh, DoorObject door, int handle, Vector2 mover, Vector2 asked)
    {
        // No bounds counts as not past, so DoorsBetween keeps the door.
        if (!walkmesh.TryGetObjectBounds(handle, out Vector3 min, out Vector3 max)) return false;
        var normal = new Vector2(-MathF.Sin(door.Facing), MathF.Cos(door.Facing));
        Vector2 centre = GameGeometry.Flat(door.Position);
        float near = float.MaxValue;
        float far = float.MinValue;
        // Projects the bounds' four XY corners onto the normal to get the door's slab. Example:
        // door at the origin facing 0 gives normal (0,1); bounds y -0.2..0.2 give near -0.2, far
        // 0.2; mover y -1 and asked y 3 are past it.
        foreach (Vector2 corner in new[] { new Vector2(min.X, min.Y), new Vector2(min.X, max.Y), new Vector2(max.X, min.Y), new Vector2(max.X, max.Y) })
        {
            float along = Vector2.Dot(corner - centre, normal);
            near = MathF.Min(near, along);
            far = MathF.Max(far, along);
        }
        float moverSide = Vector2.Dot(mover - centre, normal);
        float askedSide = Vector2.Dot(asked - centre, normal);
        // A point inside the slab is on neither side, so the result is false.
        return (moverSide < near && askedSide > far) || (moverSide > far && askedSide < near);
    }

    /// The candidate points `SafeLocation` tries, in order.
    public static IEnumerable<Vector2> SafeSpotCandidates(Vector2 origin, float radius, float range)
        => SafeSpotSamples(origin, radius, range).Select(s => s.Point);

    /// The requested spot, then squares of growing half-size: each square's top and bottom rows, then its two side columns.
    private static IEnumerable<(Vector2 Point, bool InPartA, int Ring)> SafeSpotSamples(Vector2 origin, float radius, float range)
    {
        yield return (origin, false, 0);
        // The step never drops below 0.1, so a zero radius cannot stall the loop.
        float step = Math.Max(radius, 0.1f);
        int ring = 0;
        // Squares start at half-size 1 and grow by the step while below range; a range of 1 or
        // less yields only the requested spot. Example: radius 0.5, range 2.5 gives half-sizes 1,
        // 1.5 and 2; the first square has 10 row points and 3 per side column.
        for (float d = 1f; d < range; d += step)
        {
            ring++;
            for (float x = -d; x <= d; x += step)
            {
                yield return (origin + new Vector2(x, -d), false, ring);
                yield return (origin + new Vector2(x, d), false, ring);
            }
            // Side columns leave out the corners, which the rows already cover; these samples
            // carry InPartA.
            for (int side = -1; side <= 1; side += 2)
                for (float x = -d + step; x <= d - step; x += step)
                    yield return (origin + new Vector2(side * d, x), true, ring);
        }
    }

    /// Start the loaded module: area enter for the non-player creatures (not from a save), the module load event, then the
    /// creatures' first spawns - in TSL's new-game path up to the load window's cut.
    public void StartModule(bool fromSave = false)
    {
        // Snapshots in id order, so handlers that add or remove objects don't disturb the loop.
        if (!fromSave && Area != null)
            foreach (CreatureObject creature in Objects.OfType<CreatureObject>().Where(c => !c.IsPC).OrderBy(c => c.Id).ToList())
                FireAreaEnter(creature);
        PostLoadAcquires();
        FireEvent(Module, "Mod_OnModLoad", null);
        AfterModuleLoadEvent();
        // Taken after the load event, leaving out creatures whose spawn already fired.
        List<CreatureObject> firstUpdates = Objects.OfType<CreatureObject>().Where(c => !c.IsPC && !c.SpawnScriptFired).ToList();
        if (IsTsl && !fromSave)
        {
            StartModuleUpToTheCut(firstUpdates);
            return;
        }
        foreach (CreatureObject creature in firstUpdates)
        {
            FireFirstSpawn(creature);
            // Outside the TSL new-game path, the first heartbeat follows the spawn only in TSL.
            if (IsTsl && !creature.Destroyed) RunFirstHeartbeat(creature);
        }
    }

    /// Run the first updates in id order until one leaves deferred events behind or its first sweep perceives someone; the
    /// held events and the remaining first updates then wait for the player.
    private void StartModuleUpToTheCut(List<CreatureObject> firstUpdates)
    {
        List<CreatureObject> ordered = firstUpdates.OrderBy(c => c.Id).ToList();
        for (int i = 0; i < ordered.Count; i++)
        {
            CreatureObject creature = ordered[i];
            // Events queued by this creature's spawn and heartbeat are held in _deferred, so the
            // count below shows whether it left any; the outer hold is restored afterwards.
            bool outer = _holdDeferred;
            _holdDeferred = true;
            try
            {
                FireFirstSpawn(creature);
                if (!creature.Destroyed) RunFirstHeartbeat(creature);
            }
            finally
            {
                _holdDeferred = outer;
            }
            bool held = _deferred.Count > 0;
            // The cut falls at the first creature that left events or perceives someone; with
            // none, every first update has run and nothing waits.
            if (!held && !FirstSweepFindsSomeone(creature)) continue;
            _loadWindowEvents.AddRange(_deferred);
            _deferred.Clear();
            for (int rest = i + 1; rest < ordered.Count; rest++)
            {
                _loadWindowFirstUpdates.Add(ordered[rest]);
                // Creatures after the cut are also marked spawn-pending, so an event reaching one
                // early runs its first update through RunSpawnGate.
                _spawnPending.Add(ordered[rest]);
            }
            if (Trace)
                Log($"[trace] load window: frame K ends at {creature} ({(held ? $"{_loadWindowEvents.Count} event(s) held" : "its first sweep perceives someone")}); {_loadWindowFirstUpdates.Count} GIT first update(s) wait for the player");
            return;
        }
    }

    private void RunLoadWindowEvents()
    {
        if (_loadWindowEvents.Count == 0) return;
        if (Trace) Log($"[trace] load window: running frame K's {_loadWindowEvents.Count} held event(s)");
        foreach (Action held in _loadWindowEvents) _deferred.Enqueue(held);
        _loadWindowEvents.Clear();
        // Re-queued events run at once only when nothing holds the queue and no script runs;
        // otherwise they run with the queue later.
        if (!_holdDeferred && _scriptDepth == 0) RunDeferred();
    }

    private void RunLoadWindowFirstUpdates()
    {
        if (_loadWindowFirstUpdates.Count == 0) return;
        if (Trace) Log($"[trace] load window: {_loadWindowFirstUpdates.Count} GIT first update(s) after the player's");
        CreatureObject[] waiting = _loadWindowFirstUpdates.ToArray();
        // The list is copied and cleared before running, and creatures whose first update already
        // ran via the gate are skipped.
        _loadWindowFirstUpdates.Clear();
        foreach (CreatureObject creature in waiting)
            if (_spawnPending.Contains(creature))
                RunFirstUpdate(creature);
    }

    public void FinishLoadWindow()
    {
        RunLoadWindowEvents();
        RunLoadWindowFirstUpdates();
    }

    public void FireFirstSpawn(CreatureObject creature)
    {
        ApplyAutobalanceAtSpawn(creature);
        FireEvent(creature, "ScriptSpawn");
    }

    /// Spawn-time rebalancing: picks the creature's multiplier set and, when it applies, scales its base hit points by the
    /// player level's factor and recomputes its maximum hit and force points.
    public void ApplyAutobalanceAtSpawn(CreatureObject creature)
    {
        if (!creature.AutobalancePending) return;
        // The flag is cleared first, so rebalancing is tried once even when a check below returns
        // early.
        creature.AutobalancePending = false;
        if (Autobalance.IsK1Variant(Data) && creature.IsDead) return;
        int set = K1AutobalanceSets.SetFor(this, creature);
        if (set > 0) creature.MultiplierSet = set;
        if (!Autobalance.Applies(Data, creature)) return;
        int pcLevel = Autobalance.PcLevel(this);
        // Only the low 8 bits are kept: level 300 stores 44.
        creature.PCLevelAtSpawn = pcLevel & 255;
        (int numerator, int denominator) = Autobalance.HitPointScale(Data, creature, pcLevel);
        bool k1 = Autobalance.IsK1Variant(Data);
        // In K1 the level is stored above even when the scaling is skipped here.
        if (k1 && !Autobalance.Lifted(Data, creature)) return;
        int oldMaxHitPoints = creature.MaxHitPoints;
        int oldMaxForcePoints = creature.MaxForcePoints;
        // Integer maths truncates: base 45 scaled 3/2 becomes 67.
        creature.BaseHitPoints = creature.BaseHitPoints * numerator / denominator;
        creature.MaxHitPoints = LevelRules.MaxHitPoints(Data, creature);
        creature.MaxForcePoints = LevelRules.MaxForcePoints(Data, creature);
        if (k1)
        {
            // K1 keeps damage taken: current 30 with max rising 40 to 60 becomes 50; force points
            // never go below 0.
            creature.CurrentHitPoints += creature.MaxHitPoints - oldMaxHitPoints;
            creature.CurrentForcePoints = Math.Max(0, creature.CurrentForcePoints + creature.MaxForcePoints - oldMaxForcePoints);
        }
        else
        {
            // Otherwise the creature starts at full hit points.
            creature.CurrentHitPoints = creature.MaxHitPoints;
        }
        Log($"[autobalance] {creature.Tag} set {creature.MultiplierSet} at G_PC_LEVEL {pcLevel}: base HP x{numerator}{(denominator != 1 ? $"/{denominator}" : "")} = {creature.BaseHitPoints}, "
            + $"level {LevelRules.Level(Data, creature)}, max HP {creature.MaxHitPoints}, FP {creature.CurrentForcePoints}/{creature.MaxForcePoints}");
    }

    /// Queue a spawned creature's first update for the next pending-spawn run.
    public void SpawnOnFirstUpdate(CreatureObject creature)
    {
        _pendingSpawns.Enqueue(creature);
        _spawnPending.Add(creature);
    }

    /// A creature still waiting on its first update runs it before its first event.
    internal void RunSpawnGate(uint id)
    {
        if (_spawnPending.Count == 0 || Get(id) is not CreatureObject creature || !_spawnPending.Contains(creature)) return;
        if (Trace) Log($"[trace] {creature}: its first event runs its spawn first");
        bool outer = _holdDeferred;
        // Events queued by the first update wait until the triggering event is done.
        _holdDeferred = true;
        try
        {
            RunFirstUpdate(creature);
        }
        finally
        {
            _holdDeferred = outer;
        }
    }

    private void RunFirstUpdate(CreatureObject spawned)
    {
        // Removed before running, so a nested gate cannot run it twice; a destroyed creature is
        // just dropped.
        _spawnPending.Remove(spawned);
        if (spawned.Destroyed) return;
        FireFirstSpawn(spawned);
        // Outside TSL the first heartbeat runs only for party members or creatures whose
        // EncounterId differs from Invalid.
        if (!spawned.Destroyed && (IsTsl || IsPartyMember(spawned) || spawned.EncounterId != Invalid))
            RunFirstHeartbeat(spawned);
    }

    public void RunPendingSpawns()
    {
        // Order: held load-window events, queued spawns, waiting load-window updates, then TSL
        // first heartbeats.
        RunLoadWindowEvents();
        while (_pendingSpawns.Count > 0)
        {
            CreatureObject spawned = _pendingSpawns.Dequeue();
            // Skipped when the gate already ran this creature's first update.
            if (_spawnPending.Contains(spawned)) RunFirstUpdate(spawned);
        }
        RunLoadWindowFirstUpdates();
        while (_pendingFirstHeartbeats.Count > 0)
        {
            CreatureObject creature = _pendingFirstHeartbeats.Dequeue();
            if (!creature.Destroyed) RunFirstHeartbeat(creature);
        }
    }

    /// TSL only: the creature's first heartbeat runs on the next pending-spawn run.
    public void FirstHeartbeatOnNextUpdate(CreatureObject creature)
    {
        if (IsTsl) _pendingFirstHeartbeats.Enqueue(creature);
    }

    private void RunFirstHeartbeat(CreatureObject creature)
    {
        StartHeartbeatTimer(creature, Time);
        if (!creature.IsDead) FireHeartbeat(creature);
    }

    public void EnterArea(CreatureObject creature)
    {
        ClientEnter(creature);
        AreaEnter(creature);
    }

    /// The module's client-enter event for the arriving creature; a dead arrival posts the player's death.
    public void ClientEnter(CreatureObject creature)
    {
        ResendJournal();
        // LastEntered is set before the event so its script can read the arriving creature.
        Module.LastEntered = creature.Id;
        FireEvent(Module, "Mod_OnClientEntr", null);
        if (creature.IsDead)
        {
            PostPlayerDeath(creature);
            DrainDeferredIfIdle();
        }
    }

    public void AreaEnter(CreatureObject creature)
    {
        FireAreaEnter(creature);
    }

    internal void FireAreaEnter(CreatureObject creature)
    {
        if (Area == null) return;
        Area.LastEntered = creature.Id;
        FireEvent(Area, "OnEnter", null);
    }

    /// <param name="savedLeaderSlot">null for a new game, else the saved leader slot</param>
    public void ArriveInModule(CreatureObject player, int? savedLeaderSlot = null)
    {
        try
        {
            ArriveInModuleCore(player, savedLeaderSlot);
        }
        finally
        {
            // The flag is cleared even if arrival throws.
            PartyUnknownToScripts = false;
        }
    }

    /// Build the arriving player at the origin in no area, keeping its start for placement later.
    public void BuildArrivingPlayer(CreatureObject player, PlayerStart start)
    {
        _playerStart = start;
        player.Position = Vector3.Zero;
        player.AreaId = Invalid;
        if (start.BuildFacing is { } built) player.Facing = built;
        if (Trace)
            Log($"[trace] {player} built at the origin in no area; stored start {start.Position}"
              + (string.IsNullOrEmpty(start.WaypointTag) ? "" : $", waypoint '{start.WaypointTag}'"));
    }

    internal bool AwaitsPlacement(CreatureObject creature) => _playerStart != null && ReferenceEquals(creature, Player);
    private Vector3 PlayerStoredStart => _playerStart?.Position ?? Player.Position;

    public GameObject GetWaypointByTag(string tag) =>
        _byTag.TryGetValue(tag, out List<GameObject> list)
            ? list.FirstOrDefault(o => o.Kind == ObjectKind.Waypoint && !o.Destroyed)
            : null;

    private void PlacePlayerCreatureInModule(CreatureObject player)
    {
        if (_playerStart?.EntryFacing is { } entryFacing && !player.Destroyed)
            player.Facing = entryFacing;
    }

    /// Move the player from the origin to its stored start, once.
    private void MovePlayerToStartLocation(CreatureObject player)
    {
        PlayerStart start = _playerStart;
        if (start == null) return;
        // The start is cleared before the destroyed check, so placement is tried once.
        _playerStart = null;
        if (player.Destroyed) return;
        (Vector3 position, float facing) = start.Resolve(this, player);
        player.Position = position;
        player.Facing = facing;
        player.AreaId = Area?.Id ?? Invalid;
        if (Trace) Log($"[trace] placement: {player} from its stored start {start.Position}"
            + (string.IsNullOrEmpty(start.WaypointTag) ? "" : $" (waypoint '{start.WaypointTag}')")
            + $" to {position} facing {facing:0.00}");
    }

    public bool PartyUnknownToScripts { get; set; }

    private void ArriveInModuleCore(CreatureObject player, int? savedLeaderSlot)
    {
        bool loadingSave = savedLeaderSlot != null;
        CatchUpMainCharacterForms(player);
        // The leader slot is cleared while members spawn and restored at the end only if nothing
        // set a new leader.
        int ousted = Party.LeaderSlot;
        Party.LeaderSlot = -1;
        if (loadingSave) SpawnSavedPartyMembers();
        else SpawnPartyMembers();
        Following.MembersRestored();
        Campaign.FillPcName(player);
        if (NotificationHearing == NotificationHearing.None) NotificationHearing = NotificationHearing.JournalOnly;
        RunLoadWindowEvents();
        ClientEnter(player);
        PlacePlayerCreatureInModule(player);
        RunPendingSpawns();
        EndArrivalNotificationHold();
        // The player waits at the origin in no area through client enter and the pending spawns,
        // then moves to its start.
        MovePlayerToStartLocation(player);
        if (loadingSave)
        {
            // A loaded save places the player without firing subarea events.
            if (!player.Destroyed) PlaceWithoutSubareaEvents(player);
            AreaEnter(player);
            FinishSavedParty(savedLeaderSlot.Value);
        }
        else
        {
            TestPlacementSubareas(player);
            PlaceSpawnedParty();
            PlacePartyWithoutSubareaTest();
            AreaEnter(player);
            // Restores the previous leader only when its slot is still in the party, its creature
            // exists and it is not the player.
            if (ousted != -1 && Party.LeaderSlot == -1 && Party.Members.Contains(ousted)
                && PartyCreature(ousted) is { } heir && !ReferenceEquals(heir, player)) SetPartyLeader(ousted);
        }
    }

    /// Fire the area's OnExit for the leader, once per module.
    public void LeaveModule()
    {
        if (_leftModule || Area == null || Leader is not { } leader) return;
        // Set before OnExit fires, so a re-entrant call from that script does nothing.
        _leftModule = true;
        if (Trace) Log($"[trace] {Time:0.00}s leaving the module: area OnExit '{Area.Script("OnExit") ?? ""}' for {leader}");
        Area.LastExited = leader.Id;
        FireEvent(Area, "OnExit", null);
    }

    /// Open a door (and its linked transition door) toward `side`, then fire its OnOpen.
    public void OpenDoor(DoorObject door, GameObject opener, int side = 1)
    {
        if (door.IsDestroyedState) return;
        // An already open door keeps its open state instead of taking side; the linked door
        // follows the same rule.
        SetPendingState(door, door.IsOpen ? door.OpenState : side);
        if (TransitionTarget(door) is DoorObject peer && !ReferenceEquals(peer, door) && !peer.IsDestroyedState)
            SetPendingState(peer, peer.IsOpen ? peer.OpenState : side);
        door.LastUsedBy = opener.Id;
        FireEvent(door, "OnOpen", new EventContext { LastOpenedBy = opener.Id });
    }

    /// The door's transition target (link flags 1 or 2), resolved by tag and cached.
    public GameObject TransitionTarget(DoorObject door)
    {
        if (door.LinkTarget is not { Flags: 1 or 2 })
            return null;
        GameObject cached = Get(door.LinkedTargetCache);
        // A cached target is reused only while it is a live door; any other resolved object is
        // looked up again on each call.
        if (cached is DoorObject peer && !cached.Destroyed) return peer;
        // An empty target tag gives no target without a lookup.
        if (door.LinkTarget.TargetTag.Length == 0) return null;
        if (FindByTag(door.LinkTarget.TargetTag) is not { } resolved) return null;
        door.LinkedTargetCache = resolved.Id;
        return resolved;
    }

    /// Set a door's pending state and start its swing, or queue it behind the swing already playing.
    private void SetPendingState(DoorObject door, int state)
    {
        door.SetPending(state);
        // State 3, or the state the door already loops in, records the pending state without a
        // swing.
        if (state == 3 || state == door.LoopState) return;
        int prior = door.LoopState;
        door.LoopState = state;
        door.QueuedSwing = null;
        string target = state switch
        {
            1 => "opening1",
            0 => prior == 1 ? "closing1" : "closing2",
            _ => "opening2",
        };
        // A close is timed as closing1 only when nothing is playing and the door came from state
        // 1; over a playing swing it is timed as closing2.
        string animation = state == 0
            ? (door.SwingClip == null && prior == 1 ? "closing1" : "closing2")
            : target;
        if (door.SwingClip is { } playing)
        {
            // Nothing is queued when the playing swing already ends in this state.
            if (DoorObject.LoopAfter(playing) != state)
                door.QueuedSwing = (target, animation);
            if (Trace) Log($"[trace] {Time:0.00}s {door} pending {state}: {(door.QueuedSwing == null ? "nothing" : target)} (timed as {animation}) after {playing}");
            return;
        }
        StartSwing(door, target, animation);
    }
}
