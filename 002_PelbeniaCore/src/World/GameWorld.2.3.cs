using System.Diagnostics;
using System.Numerics;
using Pelbenia.Core.Formats.Erf;
using Pelbenia.Core.Formats.Lyt;
using Pelbenia.Core.Formats.Nss;
using Pelbenia.Core.Formats.Walkmesh;
using Pelbenia.Core.Game;
using Pelbenia.Core.Locale;
using Pelbenia.Core.Save;
using Pelbenia.Core.Scripting;

namespace Pelbenia.Core.World;

public sealed partial class GameWorld
{
    public void ShowGalaxyMap(int planet)
    {
        // The map is not shown while a dialog or an in-game menu has the screen; the request is
        // only logged and dropped.
        if (DialogState || SubScreen != EngineMenu.None)
        {
            if (Trace)
            {
                Log($"[trace] ShowGalaxyMap({planet}) refused: "
                    + (DialogState ? "dialog state" : "in-game menu open"));
            }
            return;
        }
        if (Trace)
        {
            Log($"[trace] ShowGalaxyMap({planet})");
        }
        GalaxyMapRequested?.Invoke(planet);
    }

    public int OpenGalaxyMap(int planet)
    {
        GalaxyMapShown = true;
        Party.SetSelectedPlanet(planet);
        // When the planet asked for is not selectable, a first planet is picked so the map always
        // has a selection.
        Party.SelectFirstPlanetIfNone();
        if (Trace)
        {
            Log($"[trace] galaxy map opened: selected {Party.GalaxyMapSelected}");
        }
        return Party.GalaxyMapSelected;
    }

    public void TravelGalaxyMap() => RunGuiScript(GalaxyMapTravelScript, 0x7F000000u);

    public void CloseGalaxyMap()
        => GalaxyMapShown = false;

    /// <summary>Runs a script the engine fires itself from a GUI, marking a GUI script as
    /// running for its duration.</summary>
    public ScriptValue? RunGuiScript(string resRef, uint caller)
    {
        // The previous flag is restored instead of cleared, so a nested GUI script does not end
        // the outer one's flag.
        bool was = GuiScriptRunning;
        GuiScriptRunning = true;
        try
        {
            return RunScript(resRef, caller);
        }
        finally
        {
            GuiScriptRunning = was;
        }
    }

    /// <summary>Cuts the client to black when a new module is asked for from a dialog or a
    /// GUI script.</summary>
    internal void StartNewModuleCut()
    {
        // A module change asked for anywhere else gets no cut to black here.
        if (!DialogState && !GuiScriptRunning)
        {
            return;
        }
        if (Trace)
        {
            Log("[trace] StartNewModule cuts to black (" +
                (GuiScriptRunning ? "GUI script" : "dialog state") + ")");
        }
        RaiseFade(true, 0, 0, System.Numerics.Vector3.Zero);
    }

    /// <summary>The module change asked for and not yet run.</summary>
    public ModuleChange? PendingModuleChange { get; private set; }

    /// <summary>Raised, deferred, once a module change has been requested.</summary>
    public event System.Action<ModuleChange>? ModuleChangeRequested;

    public void RequestModuleChange(ModuleChange change)
    {
        // Only the first request of a run schedules the event, and the deferred call reads
        // whatever change was requested last; later requests before it runs only replace the
        // pending change.
        bool idle = PendingModuleChange is null;
        PendingModuleChange = change;
        if (idle)
        {
            Defer(() => ModuleChangeRequested?.Invoke(PendingModuleChange!));
        }
    }

    /// <summary>StartNewModule: queues the movies, requests the module change and cuts to
    /// black where the request came from a dialog or GUI script.</summary>
    public void StartNewModule(string module, string waypoint,
                               IReadOnlyList<string> movies)
    {
        foreach (string movie in movies)
        {
            Movies.AddToList(movie);
        }
        RequestModuleChange(new ModuleChange(module, waypoint, movies));
        StartNewModuleCut();
    }

    /// <summary>Where an object actually goes when placed: the nearest free walkable spot.</summary>
    public Vector3 SafeLocation(Vector3 position, CollisionSize size,
                                GameObject? self = null, float range = 20f, bool lineBack = false)
    {
        TrySafeLocation(position, size, self, range, out Vector3 spot, lineBack);
        return spot;
    }

    /// <returns>False when no point was found inside <paramref name="range"/>; the result
    /// then holds the caller's position.</returns>
    /// <remarks>No walkmesh means no constraint: the position is taken as it is.</remarks>
    public bool TrySafeLocation(Vector3 position, CollisionSize size, GameObject? self,
                                float range, out Vector3 spot,
                                bool lineBack = false, Func<Vector3, bool>? prefer = null)
    {
        spot = position;
        AreaWalkmesh? walkmesh = Walkmesh;
        if (walkmesh is null)
        {
            return true;
        }
        var origin = new Vector2(position.X, position.Y);
        bool onFloor = walkmesh.TryFindFloor(origin, position.Z, out float floor);
        float lineZ = onFloor ? floor : position.Z;
        float originZ = lineZ;
        var near = new Vector2(CastApproachBand, CastApproachBand);
        // The line-back test is dropped when the origin has no room floor or a door sits within
        // the approach band around it, since no line back to it could pass there.
        if (lineBack &&
            (!walkmesh.HasRoomFloor(origin, lineZ) ||
             walkmesh.DoorOnSegment(origin - near, origin + near,
                 lineZ - 0.1f, lineZ + size.Height, size.PersonalSpace)))
        {
            lineBack = false;
        }
        var blockers = CreatureCollision.Blockers(this, self as CreatureObject)
            .Where(c => c != self).ToList();
        const float ledge = 0.1f;
        // The first spot passes when the preference accepts it or nothing better has turned up
        // yet. Without a preference the walk is the old one: the first candidate found wins.
        bool firstOfAll = true;
        Vector3? better = null;
        int bestDistance = -1;
        foreach (var (point, reached, distance) in SafeSpotSamples(origin, size.PersonalSpace, range))
        {
            // The origin itself is exempt from the line-back test and always satisfies the
            // preference.
            bool wasFirst = firstOfAll;
            firstOfAll = false;
            // Candidates come in rings of rising distance; once a spot the preference turned down
            // is held, the first candidate on a farther ring ends the walk and that spot is used.
            if (better is not null && distance != bestDistance)
            {
                break;
            }
            // Until some candidate has been found on the floor, each probe re-seeds the height
            // from the floor under it, so an origin off the mesh can still find ground nearby.
            if (!onFloor && walkmesh.TryFindFloor(point, lineZ, out float under))
            {
                lineZ = under;
            }
            if (!walkmesh.IsPositionWalkable(point, lineZ, size.PersonalSpace,
                                             size.Height, out float pointZ))
            {
                continue;
            }
            // From here on, every later probe measures from the height of the last walkable point
            // rather than the origin's.
            onFloor = true;
            lineZ = pointZ;
            var pointXY = new Vector2(point.X, point.Y);
            if (blockers.Exists(c => Vector2.Distance(
                new Vector2(c.Position.X, c.Position.Y), pointXY)
                < CreatureCollision.ContactDistance(size.CreaturePersonalSpace, c)))
            {
                continue;
            }
            if (lineBack && !wasFirst)
            {
                int crossing = walkmesh.CheckWalkableLine(new Vector3(point, pointZ),
                    new Vector3(origin, originZ), size.PersonalSpace, size.Height);
                // A side cell needs a line with no crossing at all (result 0 fails); a top or
                // bottom row cell needs exactly result 1. Any other result drops the candidate.
                if (reached ? crossing == 0 : crossing != 1)
                {
                    continue;
                }
                // The door test covers the height span of both ends, from a ledge below the lower
                // end to the body height above the higher end.
                if (walkmesh.DoorOnSegment(point, origin,
                        MathF.Min(pointZ, originZ) - ledge, MathF.Max(pointZ, originZ) + size.Height,
                        size.PersonalSpace))
                {
                    continue;
                }
            }
            if (prefer is null || wasFirst || prefer(new Vector3(point, pointZ)))
            {
                spot = new Vector3(point, pointZ);
                return true;
            }
            better ??= new Vector3(point, pointZ);
            bestDistance = distance;
        }
        if (better is Vector3 fallback)
        {
            spot = fallback;
            return true;
        }
        // On failure the caller's X and Y are kept, with the height snapped to the floor under the
        // origin where one was found.
        Vector3 unmoved = position;
        unmoved.Z = originZ;
        spot = unmoved;
        return false;
    }

    /// <summary>The points <see cref="TrySafeLocation"/> tries, in order: the origin, then
    /// square rings one step further out each, up to the range.</summary>
    public static IEnumerable<Vector2> SafeSpotCandidates(Vector2 origin, float radius, float range)
        => SafeSpotSamples(origin, radius, range).Select(s => s.Point);

    /// <summary>The same ring walk, with whether a candidate lies on a ring's side cells
    /// and the ring it belongs to, from 1 (the origin is ring 0).</summary>
    private static IEnumerable<(Vector2 Point, bool Reached, int Distance)> SafeSpotSamples(
        Vector2 origin, float radius, float range)
    {
        yield return (origin, false, 0);
        // The step is the personal-space radius, held to at least 0.1 so that a zero radius cannot
        // stall the loop.
        float step = Math.Max(radius, 0.1f);
        int ring = 0;
        // With range 20 and step 0.5, the first ring lies at distance 1, the next at 1.5, and so
        // on, up to the last ring below 20.
        for (float d = 1f; d < range; d += step)
        {
            int current = ++ring;
            // The ring's bottom and top rows first.
            for (float x = -d; x <= d; x += step)
            {
                yield return (origin + new Vector2(x, -d), false, current);
                yield return (origin + new Vector2(x, d), false, current);
            }
            // Then the side cells between them, left side before right.
            for (int side = -1; side <= 1; side += 2)
            {
                // The corner cells were already given by the rows, so the sides run from one step
                // inside each corner.
                for (float x = -d + step; x <= d - step; x += step)
                {
                    yield return (origin + new Vector2(side * d, x), true, current);
                }
            }
        }
    }

    /// <summary>Starts the module: area entry for its creatures (unless loaded from a save),
    /// the module's OnModLoad, then the first spawn of every creature not yet spawned.</summary>
    public void StartModule(bool fromSave = false)
    {
        if (!fromSave && Area is not null)
        {
            // Entry order follows the creatures' object ids.
            foreach (var creature in Objects.OfType<CreatureObject>()
                .Where(c => !c.IsPC)
                .OrderBy(c => c.Id)
                .ToList())
            {
                FireAreaEnter(creature);
            }
        }
        FireEvent(Module, "Mod_OnModLoad");
        AfterModuleLoadEvent();
        foreach (var creature in Objects.OfType<CreatureObject>()
                     .Where(c => !c.IsPC && !c.SpawnScriptFired).ToList())
        {
            FireFirstSpawn(creature);
            // TSL runs the first update in one tick: its spawn script first, then the
            // heartbeat routine.
            if (IsTsl && !creature.Destroyed)
            {
                RunFirstHeartbeat(creature);
            }
        }
    }

    /// <summary>Runs <paramref name="creature"/>'s spawn script, with the spawn-time
    /// autobalance applied first.</summary>
    public void FireFirstSpawn(CreatureObject creature)
    {
        ApplyAutobalanceAtSpawn(creature);
        FireEvent(creature, "ScriptSpawn");
    }

    /// <summary>The spawn-time autobalance: scales the creature's hit points by the player
    /// character's level.</summary>
    public void ApplyAutobalanceAtSpawn(CreatureObject creature)
    {
        if (!creature.AutobalancePending)
        {
            return;
        }
        // The pending flag is cleared before any early return, so each creature is balanced at
        // most once, even when the rules then skip it.
        creature.AutobalancePending = false;
        // The K1 variant skips creatures that are already dead.
        if (Autobalance.IsK1Variant(Data) && creature.IsDead)
        {
            return;
        }
        // The K1 multiplier set is applied before the applicability test.
        int faithfulSet = K1AutobalanceSets.SetFor(this, creature);
        if (faithfulSet > 0)
        {
            creature.MultiplierSet = faithfulSet;
        }
        if (!Autobalance.Applies(Data, creature))
        {
            return;
        }
        int pcLevel = Autobalance.PcLevel(this);
        // Only the low 8 bits of the level are stored; a level of 300 is kept as 44.
        creature.PCLevelAtSpawn = pcLevel & 0xff;
        (int pcLevelHitPoints, int pcLevelHitPointsDivisor) =
            Autobalance.HitPointScale(Data, creature, pcLevel);
        bool active = Autobalance.IsK1Variant(Data);
        if (active && !Autobalance.Lifted(Data, creature))
        {
            return;
        }
        int beforeHitPoints = creature.MaxHitPoints;
        int beforeForcePoints = creature.MaxForcePoints;
        // Integer math multiplies first and then divides, truncating: base 25 with scale 3/2 gives
        // 37.
        creature.BaseHitPoints = creature.BaseHitPoints * pcLevelHitPoints /
                                 pcLevelHitPointsDivisor;
        creature.MaxHitPoints = LevelRules.MaxHitPoints(Data, creature);
        creature.MaxForcePoints = LevelRules.MaxForcePoints(Data, creature);
        if (active)
        {
            // The variant scales the current pools in place.
            creature.CurrentHitPoints += creature.MaxHitPoints - beforeHitPoints;
            creature.CurrentForcePoints = Math.Max(0,
                creature.CurrentForcePoints + creature.MaxForcePoints - beforeForcePoints);
        }
        else
        {
            // Otherwise the creature starts at full health at the new maximum.
            creature.CurrentHitPoints = creature.MaxHitPoints;
        }
        Log($"[autobalance] {creature.Tag} set {creature.MultiplierSet} at G_PC_LEVEL {pcLevel}: " +
            $"base HP x{pcLevelHitPoints}" + (pcLevelHitPointsDivisor != 1 ? $"/{pcLevelHitPointsDivisor}" : "") +
            $" = {creature.BaseHitPoints}, level {LevelRules.Level(Data, creature)}, " +
            $"max HP {creature.MaxHitPoints}, FP {creature.CurrentForcePoints}/{creature.MaxForcePoints}");
    }

    /// <summary>Queues a spawned creature's first update, run in spawn order.</summary>
    public void SpawnOnFirstUpdate(CreatureObject creature)
    {
        _pendingSpawns.Enqueue(creature);
        _spawnPending.Add(creature);
    }

    /// <summary>Runs the creature's pending spawn before its first event when something
    /// else gets there first.</summary>
    /// <remarks>Deferred work is held while the spawn runs.</remarks>
    internal void RunSpawnGate(uint id)
    {
        // Only a creature still in the pending set runs its spawn here; the set is removed from
        // before the spawn runs, so this gate fires once per creature.
        if (_spawnPending.Count == 0 || Get(id) is not CreatureObject creature ||
            !_spawnPending.Contains(creature))
        {
            return;
        }
        if (Trace)
        {
            Log($"[trace] {creature}: its first event runs its spawn first");
        }
        // Deferred work queued while the spawn runs is held, so it cannot run ahead of the event
        // that triggered the gate; the previous hold is restored afterwards.
        bool held = _holdDeferred;
        _holdDeferred = true;
        try
        {
            RunFirstUpdate(creature);
        }
        finally
        {
            _holdDeferred = held;
        }
    }

    // The spawn, then the first heartbeat where one is due.
    private void RunFirstUpdate(CreatureObject spawned)
    {
        // Removed first, so a second gate or the queue walk cannot run this spawn twice.
        _spawnPending.Remove(spawned);
        if (spawned.Destroyed)
        {
            return;
        }
        FireFirstSpawn(spawned);
        // The early heartbeat runs in TSL for every creature; otherwise only for party members and
        // encounter creatures.
        if (!spawned.Destroyed && (IsTsl || IsPartyMember(spawned) || spawned.EncounterId != 0x7F000000u))
        {
            RunFirstHeartbeat(spawned);
        }
    }

    /// <summary>Runs every creature's queued pending spawn, in queue order, then the queued
    /// first heartbeats.</summary>
    public void RunPendingSpawns()
    {
        while (_pendingSpawns.Count > 0)
        {
            CreatureObject creature = _pendingSpawns.Dequeue();
            // A creature already spawned through the gate is still in the queue but not in the
            // set, and is skipped here.
            if (_spawnPending.Contains(creature))
            {
                RunFirstUpdate(creature);
            }
        }
        // Creatures destroyed in the meantime get no heartbeat.
        while (_pendingFirstHeartbeats.Count > 0)
        {
            CreatureObject creature = _pendingFirstHeartbeats.Dequeue();
            if (!creature.Destroyed)
            {
                RunFirstHeartbeat(creature);
            }
        }
    }

    /// <summary>TSL: queues the creature's first heartbeat for the next pending-spawn run.</summary>
    public void FirstHeartbeatOnNextUpdate(CreatureObject creature)
    {
        if (IsTsl)
        {
            _pendingFirstHeartbeats.Enqueue(creature);
        }
    }

    // The heartbeat half only — see RunFirstUpdate.
    private void RunFirstHeartbeat(CreatureObject creature)
    {
        // The heartbeat timer starts even for a dead creature; only the heartbeat script itself is
        // skipped.
        StartHeartbeatTimer(creature, Time);
        if (!creature.IsDead)
        {
            FireHeartbeat(creature);
        }
    }

    /// <summary>A creature came into this module: the module's client entry, then the
    /// area's OnEnter.</summary>
    public void EnterArea(CreatureObject creature)
    {
        ClientEnter(creature);
        AreaEnter(creature);
    }

    /// <summary>Fires the module's client-entry event for the creature.</summary>
    public void ClientEnter(CreatureObject creature)
    {
        ResendJournal();
        Module.LastEntered = creature.Id;
        // The module's OnClientEntr, then the area's OnEnter.
        FireEvent(Module, "Mod_OnClientEntr");
        // A creature entering dead gets the player-death handling right away.
        if (creature.IsDead)
        {
            PostPlayerDeath(creature);
            // Deferred work the death posts is drained here if nothing else is running.
            DrainDeferredIfIdle();
        }
    }

    /// <summary>Runs the module area's OnEnter for the creature.</summary>
    public void AreaEnter(CreatureObject creature)
    {
        // OnEnter.
        FireAreaEnter(creature);
    }

    internal void FireAreaEnter(CreatureObject creature)
    {
        if (Area is null)
        {
            return;
        }
        Area.LastEntered = creature.Id;
        FireEvent(Area, "OnEnter");
    }

    /// <summary>Runs the player creature's entry into this module.</summary>
    public void ArriveInModule(CreatureObject player, int? savedLeaderSlot = null)
    {
        try
        {
            ArriveInModuleCore(player, savedLeaderSlot);
        }
        finally
        {
            // The flag is cleared even when the arrival throws, so scripts never see it stay set.
            PartyUnknownToScripts = false;
        }
    }

    public bool PartyUnknownToScripts { get; set; }

    private void ArriveInModuleCore(CreatureObject player, int? savedLeaderSlot)
    {
        bool hasSavedParty = savedLeaderSlot.HasValue;
        CatchUpMainCharacterForms(player);
        int selectedSlot = Party.LeaderSlot;
        // The leader slot is cleared while the members spawn and restored below only if the spawn
        // left it unset.
        Party.LeaderSlot = -1;
        if (hasSavedParty)
        {
            SpawnSavedPartyMembers();
        }
        else
        {
            SpawnPartyMembers();
        }
        // After the member objects exist, before the area assembles the party behind the player.
        Following.MembersRestored();
        Campaign.FillPcName(player);
        // An arrival keeps the notification hold a module change left behind.
        if (NotificationHearing == NotificationHearing.None)
        {
            NotificationHearing = NotificationHearing.JournalOnly;
        }
        ClientEnter(player);
        // Pending spawns run after the client entry, so spawn scripts see the module entered.
        RunPendingSpawns();
        EndArrivalNotificationHold();
        if (!hasSavedParty)
        {
            TestPlacementSubareas(player);
        }

        // The player's area entry runs last, over the assembled party.
        if (hasSavedParty)
        {
            AreaEnter(player);
            FinishSavedParty(savedLeaderSlot!.Value);
            return;
        }
        if (Party.LeaderSlot == -1 && selectedSlot != -1)
        {
            Party.LeaderSlot = selectedSlot;
            if (Leader is { } oldLeader && oldLeader != player)
            {
                RemoveFirstFollow(oldLeader);
            }
        }
        PlaceSpawnedParty();
        PlacePartyWithoutSubareaTest();
        AreaEnter(player);
    }

    /// <summary>Runs the module area's OnExit once, at the moment the player leaves the
    /// module.</summary>
    public void LeaveModule()
    {
        // The exit runs once per module, and only with an area and a leader to report as the one
        // who left.
        if (_leftModule || Area is null || Leader is not { } player)
        {
            return;
        }
        _leftModule = true;
        if (Trace)
        {
            Log($"[trace] {Time:0.00}s leaving the module: area OnExit '{Area.Script("OnExit") ?? ""}' for {player}");
        }
        Area.LastExited = player.Id;
        FireEvent(Area, "OnExit");
    }

    /// <summary>Opens the door from one side: queues the opening swing and the open state,
    /// and opens the linked counterpart as well.</summary>
    public void OpenDoor(DoorObject door, GameObject opener, int side = 1)
    {
        if (door.IsDestroyedState)
        {
            return;
        }
        // A door already open keeps the side it opened to; only a closed door takes the opener's
        // side.
        SetPendingState(door, door.IsOpen ? door.OpenState : side);
        // The cached linked target, else the declared one.
        if (TransitionTarget(door) is DoorObject linked && linked != door && !linked.IsDestroyedState)
        {
            SetPendingState(linked, linked.IsOpen ? linked.OpenState : side);
        }
        door.LastUsedBy = opener.Id;
        var context = new EventContext { LastOpenedBy = opener.Id };
        FireEvent(door, "OnOpen", context);
    }

    /// <summary>The door this one's transition reaches: only for destination links; the
    /// cached target while it lives, else the object with the declared target tag.</summary>
    public GameObject? TransitionTarget(DoorObject door)
    {
        TransitionLink? link = door.LinkTarget;
        // Only destination links lead to a counterpart door; other links give none.
        if (link is null || link.Flags is not (LinkFlags.IsDestination or LinkFlags.UsesDestAndWalkmesh))
        {
            return null;
        }
        if (Get(door.LinkedTargetCache) is DoorObject cachedDoor && !cachedDoor.Destroyed)
        {
            return cachedDoor;
        }
        if (link.TargetTag.Length == 0 || FindByTag(link.TargetTag, 0) is not { } declared)
        {
            return null;
        }
        // The found object is cached by id for later calls; the cached value is used only while it
        // is a living door.
        door.LinkedTargetCache = declared.Id;
        return declared;
    }

    /// <summary>Sets the door's pending state and starts the swing toward it, or queues the
    /// swing behind one still running.</summary>
    private void SetPendingState(DoorObject door, int state)
    {
        door.SetPending(state);
        // State 3 and the state the door is already heading for start no swing.
        if (state == 3 || state == door.LoopState)
        {
            // Already moving that way.
            return;
        }
        int from = door.LoopState;
        door.LoopState = state;
        // A new target drops any reversal queued earlier.
        door.QueuedSwing = null;
        string starter = state switch
        {
            1 => "opening1",
            0 => from == 1 ? "closing1" : "closing2",
            _ => "opening2",
        };
        // The clip whose length times the swing: a close from a resting first-side open uses
        // closing1, every other close closing2.
        string timing = state == 0
            ? (door.SwingClip is null && from == 1 ? "closing1" : "closing2")
            : starter;
        string? swinging = door.SwingClip;
        if (swinging is not null)
        {
            // A swing is still running: the new one waits for it unless it already ends there.
            if (DoorObject.LoopAfter(swinging) != state)
            {
                door.QueuedSwing = (starter, timing);
            }
            if (Trace)
            {
                Log($"[trace] {Time:0.00}s {door} pending {state}: {(door.QueuedSwing is null ? "nothing" : starter)} (timed as {timing}) after {swinging}");
            }
            return;
        }
        StartSwing(door, starter, timing);
    }

    private void StartSwing(DoorObject door, string clip, string timing)
    {
        // Each swing bumps the serial, so timers from an earlier swing see a mismatch and do
        // nothing.
        int serial = ++door.SwingSerial;
        door.SwingClip = clip;
        bool opening = clip.StartsWith("opening", StringComparison.Ordinal);
        if (Trace)
        {
            Log($"[trace] {Time:0.00}s {door} starts {(opening ? "opening" : "closing")} ({clip})");
        }
        PlayObjectSound(door, opening ? "opened" : "closed");
        door.RaiseSwingStarted(clip);
        float length = AnimationLength(door.Model, timing);
        // A commit event inside the clip settles the door there; one at or past the clip's
        // end is ignored, and the door settles when the clip ends.
        float? commit = AnimationEventTime(door.Model, timing, DoorCommitEvent);
        if (commit is float at && at < length)
        {
            After(at,
                () =>
                {
                    if (door.SwingSerial == serial)
                    {
                        CommitDoor(door);
                    }
                });
        }
        After(length,
            () =>
            {
                if (door.SwingSerial != serial)
                {
                    return;
                }
                CommitDoor(door);
                // A second command during the swing queues the reversal, run at this point.
                door.SwingClip = null;
                // A queued swing runs only after this one commits, and never on a destroyed door.
                if (door.QueuedSwing is { } queued && !door.Destroyed)
                {
                    door.QueuedSwing = null;
                    StartSwing(door, queued.Item1, queued.Item2);
                }
            });
    }

    /// <summary>Commits the door's pending state and pushes creatures out of its new
    /// footprint.</summary>
    internal void CommitDoor(DoorObject door)
    {
        if (!door.Commit())
        {
            return;
        }
        bool closing = door.CommittedOpenState == 0;
        if (Trace)
        {
            Log($"[trace] {Time:0.00}s {door} has {(closing ? "closed" : "opened")}");
        }
        // Creatures the settled door now covers are shoved to the nearest standable spot.
        PushCreaturesOutOfDoor(door, closing);
    }

    /// <summary>Shoves creatures standing inside the door's walkmesh bounds, padded 3 m, out
    /// to the nearest standable spot: toward the nearest use point on a close, else one metre
    /// away from the door.</summary>
    private void PushCreaturesOutOfDoor(DoorObject door, bool closing)
    {
        AreaWalkmesh? walkmesh = Walkmesh;
        if (walkmesh is null || door.Footprints is not { } footprints)
        {
            return;
        }
        bool found = false;
        var min = new Vector3(float.MaxValue);
        var max = new Vector3(float.MinValue);
        // The box is the union of the closed shape and both open shapes, so a creature is pushed
        // whichever way the door swung.
        ReadOnlySpan<int> shapes = [footprints.Closed, footprints.Open1, footprints.Open2];
        foreach (int shape in shapes)
        {
            if (walkmesh.TryGetObjectBounds(shape, out Vector3 low, out Vector3 high))
            {
                min = Vector3.Min(min, low);
                max = Vector3.Max(max, high);
                found = true;
            }
        }
        if (!found)
        {
            return;
        }
        const float pad = 3f;
        List<CreatureObject>? nearby = null;
        foreach (GameObject gameObject in Objects)
        {
            if (gameObject is CreatureObject creature && creature.AreaId == door.AreaId &&
                creature.Position.X >= min.X - pad && creature.Position.X <= max.X + pad &&
                creature.Position.Y > min.Y - pad && creature.Position.Y <= max.Y + pad)
            {
                (nearby ??= new List<CreatureObject>()).Add(creature);
            }
        }
        if (nearby is null)
        {
            return;
        }
        foreach (CreatureObject creature in nearby)
        {
            // A creature already standing clear stays where it is.
            if (StandableForPush(walkmesh, creature))
            {
                continue;
            }
            Vector3 towards;
            if (closing)
            {
                towards = door.Position;
                float nearest = float.MaxValue;
                foreach (Vector3 usePoint in footprints.UsePoints)
                {
                    float distance = Vector2.DistanceSquared(new Vector2(usePoint.X, usePoint.Y),
                        new Vector2(creature.Position.X, creature.Position.Y));
                    if (distance < nearest)
                    {
                        towards = usePoint;
                        nearest = distance;
                    }
                }
            }
            else
            {
                Vector3 direction = creature.Position - door.Position;
                // A creature exactly on the door's position has no direction to move in and is
                // searched from where it stands.
                towards = creature.Position + (direction.LengthSquared() > 1e-12f
                    ? Vector3.Normalize(direction) : Vector3.Zero);
            }
            // When no spot lies within 10 m, the creature is left where it is.
            if (TrySafeLocation(towards, creature.Size, creature, 10f, out Vector3 spot))
            {
                if (Trace)
                {
                    Log($"[trace] {creature} pushed out of {door} to ({spot.X:0.00}, {spot.Y:0.00})");
                }
                creature.Position = spot;
            }
        }
    }

    /// <summary>Shoves creatures standing inside the bag's footprint bounds, padded 3 m, out
    /// to the nearest standable spot, one metre away from the bag.</summary>
    /// <remarks>The spot search is the safe-location walk within 10 m; no walkmesh in the
    /// module and nothing is pushed.</remarks>
    private void PushCreaturesOutOfBag(PlaceableObject bag)
    {
        AreaWalkmesh? walkmesh = Walkmesh;
        if (walkmesh is null || !walkmesh.TryGetObjectBounds(bag.Footprint, out Vector3 min, out Vector3 max))
        {
            return;
        }
        const float pad = 3f;
        var nearby = new List<CreatureObject>();
        foreach (GameObject gameObject in Objects)
        {
            if (gameObject is CreatureObject creature && creature.AreaId == bag.AreaId)
            {
                nearby.Add(creature);
            }
        }
        // Sorted by X, so the scan stops past the bounds.
        nearby.Sort((a, b) => a.Position.X.CompareTo(b.Position.X));
        float low = min.X - pad;
        // FindIndex returns -1 when no creature reaches the low edge, and the clamp to 0 then
        // starts at the list's head, where the upper-edge test ends the scan.
        for (int i = Math.Max(nearby.FindIndex(c => c.Position.X >= low), 0);
             i < nearby.Count && nearby[i].Position.X < max.X + pad; i++)
        {
            CreatureObject creature = nearby[i];
            if (creature.Position.Y > min.Y - pad && creature.Position.Y < max.Y + pad &&
                !StandableForPush(walkmesh, creature))
            {
                Vector3 direction = creature.Position - bag.Position;
                Vector3 towards = creature.Position + (direction.LengthSquared() > 1e-12f
                    ? Vector3.Normalize(direction) : Vector3.UnitX);
                if (TrySafeLocation(towards, creature.Size, creature, 10f, out Vector3 spot))
                {
                    if (Trace)
                    {
                        Log($"[trace] {creature} pushed out of {bag} to ({spot.X:0.00}, {spot.Y:0.00})");
                    }
                    creature.Position = spot;
                }
            }
        }
    }

    /// <summary>The push's overlap test: a creature stands where its position is walkable and
    /// its contact circle meets no other blocker's.</summary>
    private bool StandableForPush(AreaWalkmesh walkmesh, CreatureObject creature)
    {
        Vector2 position = new(creature.Position.X, creature.Position.Y);
        if (!walkmesh.IsPositionWalkable(position, creature.Position.Z,
                creature.PersonalSpace, creature.Size.Height, out _))
        {
            return false;
        }
        foreach (CreatureObject blocker in CreatureCollision.Blockers(this, creature))
        {
            if (blocker != creature && Vector2.Distance(new(blocker.Position.X, blocker.Position.Y), position)
                < CreatureCollision.ContactDistance(creature.CreaturePersonalSpace, blocker))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>Closes the door from one side: queues the closing swing and the closed state,
    /// and closes the linked counterpart as well.</summary>
    public void CloseDoor(DoorObject door, GameObject closer)
    {
        if (door.IsDestroyedState)
        {
            return;
        }
        SetPendingState(door, 0);
        // The cached linked target, else the declared one.
        if (TransitionTarget(door) is DoorObject linked && linked != door && !linked.IsDestroyedState)
        {
            SetPendingState(linked, 0);
        }
        var context = new EventContext { LastClosedBy = closer.Id };
        FireEvent(door, "OnClosed", context);
    }

    /// <summary>Raised when a container has finished opening for a creature.</summary>
    public event Action<PlaceableObject, CreatureObject>? ContainerOpened;

    public void OpenContainer(PlaceableObject container, CreatureObject user,
        int group = 65535)
    {
        if (container.Locked)
        {
            // The use's key check.
            if (UseKey(user, container.Template.KeyName, container.Template.AutoRemoveKey))
            {
                container.Locked = false;
            }
            else
            {
                if (Trace)
                {
                    Log($"[trace] {Time:0.00}s {user} tries locked {container}: it stays shut, OnUsed is posted");
                }
                // For the leader, a failed key shows the locked notice and runs OnUsed at once;
                // any other user's OnUsed is deferred.
                if (user == Leader)
                {
                    ShowLocked(container);
                    UsePlaceable(container, user);
                }
                else
                {
                    Defer(() => UsePlaceable(container, user));
                }
                return;
            }
        }
        // A creature other than the controlled one plays the sound and its use animation,
        // but does not open the container; its OnUsed is deferred.
        if (user != Leader)
        {
            PlayObjectSound(container, "opened");
            string? clip = CombatRules.Clip(this, user, 10075);
            if (clip is not null)
            {
                user.PlayAnimation(clip, false, false, 1f, null, 10075, true, false, false);
            }
            if (Trace)
            {
                Log($"[trace] {Time:0.00}s {user} uses {container} without opening it (not the controlled creature)");
            }
            Defer(() => UsePlaceable(container, user));
            return;
        }
        if (container.InventoryOpen)
        {
            if (Trace)
            {
                Log($"[trace] {Time:0.00}s {user} uses {container}: already open, nothing happens");
            }
            return;
        }
        if (container.PendingOpen)
        {
            // A second use while the lid is still opening finishes the open now.
            FinishContainerOpen(container, user, AnimationLength(container.Model, "close2open"), 0,
                (float)(Time - container.OpenStartedAt));
            return;
        }
        // The flags are set before the actions are queued, so a second use during the wait takes
        // the early-finish path above.
        container.LidStarts++;
        container.Moving = true;
        container.IsOpen = true;
        container.PendingOpen = true;
        container.OpenStartedAt = Time;
        float lid = PlayObjectSound(container, "opened");
        float length = AnimationLength(container.Model, "close2open");
        float wait = ContainerRules.OpenWait(length, lid);
        // The user waits out the lid, then the open pass runs; both share one action group.
        var open = new ContainerOpenPassAction(container, length, lid, wait)
        {
            GroupRequest = group,
        };
        // Both are added at the front, the wait last, so the wait runs first and the open pass
        // follows it.
        user.Actions.AddFirst(open);
        user.Actions.AddFirst(new WaitAction(wait)
        {
            GroupRequest = group == 65535 ? open.GroupId : group,
        });
        if (Trace)
        {
            Log($"[trace] {Time:0.00}s {container} starts opening for {user}: waits {wait:0.000} s (lid {length:0.000} s, sound {lid:0.000} s)");
        }
    }

    internal void FinishContainerOpen(PlaceableObject container, CreatureObject user,
        float lid, float sound, float wait)
    {
        container.Moving = false;
        container.PendingOpen = false;
        if (Trace)
        {
            Log($"[trace] {Time:0.00}s {container} has opened for {user} (lid {lid:0.000} s, sound {sound:0.000} s, wait {wait:0.000} s)");
        }
        // During a running conversation the container snaps shut again and no open event fires.
        if (Conversation is { Ended: false })
        {
            container.IsOpen = false;
        }
        else
        {
            FireEvent(container, "OnOpen",
                new EventContext { LastOpenedBy = user.Id });
            ContainerOpened?.Invoke(container, user);
        }
        // OnUsed runs whether or not the container stayed open.
        UsePlaceable(container, user);
    }
}
