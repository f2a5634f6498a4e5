using System.Numerics;
using Pelbenia.Core.Audio;
using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Formats.Walkmesh;
using Pelbenia.Core.Game;
using Pelbenia.Core.Resources;
using Pelbenia.Core.Scripting;

namespace Pelbenia.Core.World;

/// <summary>
/// The live state of a module: its tagged, identified objects, the player, and the areas.
/// A door or placeable's create_node builds its GFF node off these and registers it under an id
/// the caller provides, so a game spawns its save's objects under the save's own ids.
/// </summary>
public sealed partial class GameWorld
{
    /// <summary>Registers the object create builds under the next id, or under ForcedId when it is set.</summary>
    public T Add<T>(Func<uint, T> create) where T : GameObject
    {
        // A save remaps every id it reads, so the node's id isn't always the save's identity for it.
        // ForcedId pins the registration to the save's id.
        uint id;
        if (ForcedId is { } forced)
        {
            id = forced;
            ForcedId = null;
            // The id is cleared before the duplicate check, so a throw here never leaves the
            // forced id armed for the next Add.
            if (_objects.ContainsKey(id)) throw new InvalidOperationException($"object id {id:X} is already taken");
            // The restored tail keeps the character counter outside it: claiming a companion's
            // engine-range id must not push that counter on a later spawn.
            if (IsCharacterId(id) && id <= _nextCharacterId) _nextCharacterId = id - 1;
        }
        else id = _nextId++;
        // The id is fixed before create runs, so the object's Id must equal it; the map and the
        // caches below are keyed by obj.Id.
        var obj = create(id);
        obj.World = this;
        _objects[obj.Id] = obj;
        ObjectsAdded++;
        // An item made mid-tick becomes known to the client only from the next frame, never from
        // the one the mirror was already built at.
        if (obj is ItemObject held) held.ClientKnownFrom = ServerFrame + 1;
        if (obj is TriggerObject { IsTrap: true } trap) _traps.Add(trap);
        // The lookup slot this id hashes to is emptied, so Get can't keep a stale object that
        // shared the slot; the version bump tells version-keyed readers that the set changed.
        _getCache[(int)obj.Id & DamageResistedFeedback] = null; _objectsVersion++;
        // An empty tag is never indexed, so FindByTag("") finds only objects retagged to it.
        if (obj.Tag.Length > 0) Index(obj);

        return obj;
    }


    /// <summary>The tick the renderer's mirror was rebuilt at; items spawned since then are stamped
    /// as known from the tick after it.</summary>
    public long ServerFrame { get; private set; }

    /// <summary>The id the next Add registers under, when set: a save restoring an object whose
    /// block doesn't carry the save's id.</summary>
    internal uint? ForcedId { get; set; }

    /// <summary>True when an object is already registered under the id.</summary>
    internal bool IdTaken(uint id) => _objects.ContainsKey(id);

    /// <summary>The id the next Add registers under.</summary>
    public uint NextObjectId { get => _nextId; internal set => _nextId = value; }

    public GameObject SetArea(Func<uint, GameObject> create)
    {
        // The area takes id 1 when nothing holds it and no id is already forced; a later area, or
        // a save's own forced id, keeps its id.
        if (ForcedId == null && !_objects.ContainsKey(1)) ForcedId = 1;
        Area = Add(create);
        // The area is its own area, so objects compare AreaId against it directly.
        Area.AreaId = Area.Id;
        return Area;
    }

    /// <summary>By id; a destroyed object is gone for good.</summary>
    public GameObject? Get(uint id)
    {
        // The cache is a direct-mapped table: two ids with the same masked bits share a slot, and
        // a miss falls back to the dictionary and overwrites the slot.
        ref GameObject? slot = ref _getCache[(int)id & DamageResistedFeedback];
        if (slot == null || slot.Id != id)
        {
            if (!_objects.TryGetValue(id, out var found)) return null;
            slot = found;
        }
        // Destroyed objects stay in the map and the cache, so the flag is checked on every hit,
        // not only on a miss.
        return slot.Destroyed ? null : slot;
    }

    public T? Get<T>(uint id) where T : GameObject => Get(id) as T;

    /// <summary>The nth live object carrying the tag, in creation order.</summary>
    public GameObject? FindByTag(string tag, int nth = 0)
    {
        if (!_byTag.TryGetValue(tag, out var list)) return null;
        // Destroyed objects stay in the tag lists; they are skipped here, so nth counts only live
        // ones. For example, with tags [dead, live A, live B], nth 1 is B.
        return list.Where(o => !o.Destroyed).ElementAtOrDefault(nth);
    }

    /// <summary>Re-tags an object, keeping the tag index current.</summary>
    public void Retag(GameObject obj, string tag)
    {
        // The old list is looked up under the old tag, so this must run before the tag changes.
        if (_byTag.TryGetValue(obj.Tag, out var list)) list.Remove(obj);
        obj.Tag = tag;
        Index(obj);
    }

    /// <summary>
    /// The object stays in the id map; Get and FindByTag hide it through the Destroyed flag.
    /// </summary>
    public void Destroy(GameObject obj)
    {
        // A conversation runs on its owner: the owner dying ends the talk without the close
        // scripts, and releases the owner.
        if (Conversation is { Ended: false } c && c.Owner == obj) c.EndForDestroyedOwner();
        // A creature destroyed while still counted by its encounter gives its slot back.
        if (obj is CreatureObject doomed && doomed.EncounterId != 0x7F000000 && !doomed.EncounterToldGone)
            EncounterSpawnGone(doomed);
        // The flag is set only after the conversation and encounter hooks, which still see the
        // object as live.
        obj.Destroyed = true;
        if (obj is TriggerObject trap) _traps.Remove(trap);
        if (obj is ItemObject item) _partyRepository?.Remove(item);
        _objectsVersion++;
        if (obj is PlaceableObject placeable)
        {
            placeable.RemoveFootprint();
            ClearCorpseLink(placeable);
        }
        if (obj is DoorObject door) door.RemoveFromObstacles();
        // Listeners run last, after the footprint, obstacles and repositories have let go of the
        // object.
        Destroyed?.Invoke(obj);
    }

    public event Action<GameObject>? Destroyed;
    /// <summary>The game's fade; the renderer's overlay reacts to it.</summary>
    public event Action<bool, float, float, Vector3>? Fade;

    internal void RaiseFade(bool fadeOut, float wait, float run, Vector3 color)
    {
        // While the fade lock holds, a fade changes nothing; a global fade back in releases it.
        if (FadeLocked)
        {
            // A swallowed fade neither moves the fade end nor raises Fade, so IsFadeRunning keeps
            // reporting the earlier fade.
            if (Trace) Log($"[trace] fade {(fadeOut ? "out" : "in")} swallowed by the fade lock at {Time:0.00} s");
            return;
        }
        // Negative wait and run count as zero, and the end falls 0.1 s short; a fade with wait 1
        // and run 2 started at 10 s counts as running up to 12.9 s.
        _fadeEnd = Time + Math.Max(0f, wait) + Math.Max(0f, run) - 0.1f;
        StartScreenFade(wait, run);
        Fade?.Invoke(fadeOut, wait, run, color);
    }

    /// <summary>The screen lock: combat's start and end transitions hold the screen until a
    /// script's global fade back in releases it.</summary>
    public bool FadeLocked { get; private set; }

    public void SetFadeUntilScript() { FadeLocked = true; if (Trace) Log($"[trace] fade lock set at {Time:0.00} s"); }

    /// <summary>Releases the fade lock and fades in.</summary>
    public void SetGlobalFadeIn(float wait, float run, Vector3 color)
    {
        // The lock is dropped first; otherwise RaiseFade would swallow this very fade.
        FadeLocked = false;
        RaiseFade(false, wait, run, color);
    }

    /// <summary>True until the current fade has run its wait and run time.</summary>
    public bool IsFadeRunning => Time <= _fadeEnd;

    private void Index(GameObject obj)
    {
        if (!_byTag.TryGetValue(obj.Tag, out var list)) _byTag[obj.Tag] = list = new List<GameObject>();
        list.Add(obj);
    }

    private void OnTimeOfDayChanged(TimeOfDayState previous, TimeOfDayState state)
    {
        if (Trace) Log($"[trace] time of day {previous} → {state} at {ModuleClock.Hour:00}h ({Time:0.00} s)");
        var music = Music;
        // With no area music the time-of-day change is only traced.
        if (music is null) return;
        var night = AreaMusic.IsNightState(state);
        if (Trace && night != music.IsNight) Log("[trace] area music turns " + (night ? "night" : "day"));
        music.SetNight(night);
    }

    /// <summary>Sets the module clock from the module info: a save's calendar and pause time, or
    /// else the campaign's time snapshot.</summary>
    public void LoadModuleClock(GffStruct ifo)
    {
        // Zero is passed when a key is absent; the clock decides what a zero rate or zero dawn and
        // dusk hours mean.
        ModuleClock.SetMinutesPerHour(ifo.GetInt("Mod_MinPerHour", 0));
        ModuleClock.SetDawnDusk(ifo.GetInt("Mod_DawnHour", 0), ifo.GetInt("Mod_DuskHour", 0));
        // The world time is taken once, so the calendar, the pause time and the start all share
        // one instant.
        var now = ModuleClock.WorldMs(Time);
        if (LoadingFromSave && ifo.GetInt("Mod_IsSaveGame", 0) != 0)
        {
            ModuleClock.SetCalendarDayAndTime((int)ifo.GetInteger("Mod_StartYear", 1340),
                ifo.GetInt("Mod_StartMonth", 6), ifo.GetInt("Mod_StartDay", 1), ifo.GetInt("Mod_StartHour", 23),
                ifo.GetInt("Mod_StartMinute", 0), ifo.GetInt("Mod_StartSecond", 0), ifo.GetInt("Mod_StartMiliSec", 0), now);
            // The pause time is applied only when the save carries one of its fields; otherwise
            // the calendar alone sets the clock.
            if (ifo.Contains("Mod_PauseDay") || ifo.Contains("Mod_PauseTime"))
                ModuleClock.SetWorldTime(ifo.GetInteger("Mod_PauseDay", 0), ifo.GetInteger("Mod_PauseTime", 0), now);
            ModuleClock.Start(now);
            return;
        }
        // A fresh load, or a save not marked as a save game, takes the campaign's snapshot instead
        // of the module's own calendar.
        ModuleClock.Load(Campaign.TimeSnapshot, now);
    }

    /// <summary>The module's quest journal.</summary>
    public QuestJournal Journal => Campaign.Journal;


    /// <summary>fractionalcr.2da's min column, or the vanilla table where the 2DA is unavailable.</summary>
    private IReadOnlyList<float> FractionalCrMins =>
        _fractionalCrMins ??= LoadFractionalCrMins();

    private float[] LoadFractionalCrMins()
    {
        var table = Data.TryGet2DA("fractionalcr");
        // A missing or empty table falls back entirely to the vanilla mins.
        if (table == null || table.RowCount <= 0) return EncounterRules.VanillaFractionalMins;
        // Rows past the vanilla table's length are never read, so a longer 2DA can't add
        // fractional steps.
        var mins = new float[Math.Min(table.RowCount, EncounterRules.VanillaFractionalMins.Length)];
        for (var i = 0; i < mins.Length; i++)
            mins[i] = table.GetFloat(i, "min") ?? EncounterRules.VanillaFractionalMins[i];
        return mins;
    }

    /// <summary>The points a creature of the given CR is worth (GetEncounterPoints).</summary>
    public float EncounterPoints(float cr) => EncounterRules.PointsFromCR(cr, FractionalCrMins);

    private int CrtRand() => (int)BasicFunctions.CrtRand(Random);

    /// <summary>A creature entering an encounter: records it, tries a spawn, and fires OnEntered.</summary>
    private void EncounterEntered(EncounterObject encounter, CreatureObject creature)
    {
        // The encounter can be destroyed before the enter event reaches it, so a dead one is
        // skipped entirely.
        if (encounter.Destroyed) return; // OnEntered can end the module
        encounter.LastEntered = creature.Id;
        if (Trace) Log($"[trace] encounter {encounter} entered by {creature} " +
                       $"(active {(encounter.Active ? 1 : 0)}, started {(encounter.Started ? 1 : 0)})");
        // A CR of -1 makes the pool tally hostiles around the last entered, not a fixed CR.
        SpawnIfAppropriate(encounter, creature, -1f);
        FireEvent(encounter, "OnEntered");
    }

    /// <summary>A creature leaving the encounter: OnExit.</summary>
    private void EncounterExited(EncounterObject encounter, CreatureObject creature)
    {
        if (encounter.Destroyed) return;
        encounter.LastExited = creature.Id;
        if (Trace) Log($"[trace] encounter {encounter} exited by {creature} " +
                       $"(active {(encounter.Active ? 1 : 0)}, started {(encounter.Started ? 1 : 0)})");
        // The marks are pruned to the creatures still inside.
        UpdateActivateAreaList(encounter, null);
        FireEvent(encounter, "OnExit");
    }

    // An active, unstarted encounter with a qualifying creature inside builds its spawn list: TSL
    // rolls the whole wave at once, K1 budgets it from the pool its spawn level adds.
    internal void SpawnIfAppropriate(EncounterObject encounter, CreatureObject? intruder, float cr, bool partyFallback = false)
    {
        // A started encounter still has a spawn list to work through, so it never builds a second
        // one.
        if (!encounter.Active || encounter.Started) return;
        // The flag is reset here so that only this pass's marking can set it.
        encounter.Qualified = false;
        UpdateActivateAreaList(encounter, intruder);
        if (!encounter.Qualified)
        {
            if (Trace) Log($"[trace] encounter {encounter}: no qualifying creature inside");
            return;
        }
        // TSL rolls its wave without a point pool, so the pool steps below are K1's only.
        if (IsTsl) { BuildTslSpawnList(encounter); return; }
        CalculateSpawnPool(encounter, cr, partyFallback);
        // An empty pool leaves Started false, so the next entry or reset tries again.
        if (encounter.Pool <= 0)
        {
            // The trigger stays live for another pass; no creature has fired its event yet.
            if (Trace) Log($"[trace] encounter {encounter}: qualified, but the pool is empty " +
                           $"(area points {encounter.AreaPoints:0.###}, last entered " +
                           $"{Get(encounter.LastEntered)?.ToString() ?? "gone"} at {Get(encounter.LastEntered)?.Position})");
            return;
        }
        var pool = encounter.Pool;
        var created = EncounterRules.BuildSpawnList(encounter.Creatures, ref pool, encounter.SpawnPoolActive,
            encounter.MaxCreatures, encounter.RecCreatures, encounter.NumberSpawned, encounter.MinPoints,
            CrtRand, FractionalCrMins);
        // The list builder spends from the pool by reference; what remains is written back.
        encounter.Pool = pool;
        foreach (var pick in created) encounter.SpawnList.Add((pick.ResRef, pick.CR));
        encounter.Started = true;
        if (Trace) Log($"[trace] encounter {encounter}: last entered " +
                       $"{Get(encounter.LastEntered)?.ToString() ?? "gone"} at {Get(encounter.LastEntered)?.Position}, " +
                       $"area points {encounter.AreaPoints:0.###}, spawn level {encounter.SpawnLevel}, pool " +
                       $"{encounter.Pool:0.###}, spawn list [{string.Join(", ", encounter.SpawnList.Select(e => $"{e.ResRef} CR {e.CR:0.##}"))}]");
    }

    /// <summary>TSL's wave: the whole spawn list is rolled at once, and with spawn points each
    /// point takes an even share of it.</summary>
    private void BuildTslSpawnList(EncounterObject encounter)
    {
        var wave = EncounterRules.MakeTslSpawnList(encounter.Creatures, encounter.MaxCreatures,
            encounter.RecCreatures, CrtRand);
        if (wave.Count > 0)
        {
            foreach (var pick in wave) encounter.SpawnList.Add((pick.ResRef, pick.CR));
            if (encounter.SpawnPoints.Count > 0)
                encounter.SpawnPointQuota = encounter.SpawnList.Count / encounter.SpawnPoints.Count;
        }
        encounter.Started = true;
        if (Trace) Log($"[trace] encounter {encounter}: wave of {wave.Count}, spawn list " +
                       $"[{string.Join(", ", encounter.SpawnList.Select(e => $"{e.ResRef} CR {e.CR:0.##}"))}]");
    }

    /// <summary>
    /// Prunes the encounter's marks to creatures still inside, then marks every live hostile inside
    /// the encounter (the intruder wherever it stands). A marked creature qualifies the encounter,
    /// a player-only encounter only when it is a player or party member.
    /// </summary>
    internal void UpdateActivateAreaList(EncounterObject encounter, CreatureObject? intruder)
    {
        // A creature that no longer resolves keeps its mark; only a live one standing outside
        // loses it.
        encounter.ActivationList.RemoveAll(id =>
        {
            var c = Get(id);
            return c != null && !encounter.Contains(new Vector2(c.Position.X, c.Position.Y));
        });

        // The live creatures within the encounter's X span, walked in X order.
        var candidates = _encounterCreatures; candidates.Clear();
        foreach (var o in _objects.Values)
            if (!o.Destroyed && o is CreatureObject c && c.Position.X >= encounter.BoundsMin.X
                && c.Position.X <= encounter.BoundsMax.X) candidates.Add(c);
        // Sorting by X makes the marking order, and so the mark list, the same on every run.
        candidates.Sort((a, b) => a.Position.X.CompareTo(b.Position.X));
        foreach (var creature in candidates)
        {
            // A creature whose reputation with the encounter is above the threshold is not hostile
            // and is skipped; dead creatures never mark.
            if (Factions.Reputation(this, encounter, creature) > OnHitInstantDeath || creature.IsDead) continue;
            var spot = new Vector2(creature.Position.X, creature.Position.Y);
            // The intruder is marked even when it stands outside the bounds, so the creature that
            // tripped the trigger always counts.
            if (creature != intruder && (spot.Y < encounter.BoundsMin.Y || spot.Y > encounter.BoundsMax.Y
                || !encounter.Contains(spot))) continue;
            if (!encounter.ActivationList.Contains(creature.Id))
            {
                encounter.ActivationList.Add(creature.Id);
                // The list's size cap grows in steps of 16 as marks are added.
                if (encounter.ActivationList.Count > encounter.AreaListMaxSize) encounter.AreaListMaxSize += 16;
            }
            // A player-only encounter still marks non-party hostiles, but only a player or party
            // member qualifies it.
            if (!encounter.PlayerOnly || creature.IsPC || IsPartyMember(creature)) encounter.Qualified = true;
        }
        candidates.Clear();
    }

    /// <summary>
    /// K1's pool: the area points are the given CR's, or the tally of hostiles around the last
    /// entered (with the party fallback, around the leader when that tally is 0). They set the
    /// spawn level, whose points the pool gains.
    /// </summary>
    private void CalculateSpawnPool(EncounterObject encounter, float cr, bool partyFallback = false)
    {
        // -1 is the sentinel for tally the area instead of using a given CR.
        if (cr != -1f) encounter.AreaPoints = EncounterPoints(cr);
        else
        {
            encounter.AreaPoints = TallyEnemyRadiusPoints(encounter, Get(encounter.LastEntered));
            if (encounter.AreaPoints == 0 && partyFallback && TallyFallbackCentre(encounter) is { } centre)
            {
                encounter.AreaPoints = TallyEnemyRadiusPoints(encounter, centre);
                if (Trace) Log($"[trace] encounter {encounter}: tally around last entered " +
                    $"{Get(encounter.LastEntered)?.ToString() ?? "gone"} is 0; tallied around {centre} " +
                    $"instead: area points {encounter.AreaPoints:0.###}");
            }
        }
        // Zero area points leave the spawn level and pool unchanged.
        if (encounter.AreaPoints == 0) return;
        encounter.SpawnLevel = EncounterRules.SpawnLevel(encounter.AreaPoints, encounter.Difficulty);
        // The pool gains the points of one level below the spawn level; a spawn level of 1 adds
        // the points of CR 0.
        encounter.Pool += EncounterPoints(encounter.SpawnLevel - 1);
    }

    private float TallyEnemyRadiusPoints(EncounterObject encounter, GameObject? centre)
    {
        if (centre == null) return 0;
        float points = 0;
        // Live hostiles within 30 m on each axis of the centre; a non-PC's level counts half.
        foreach (var o in _objects.Values)
        {
            if (o.Destroyed || o is not CreatureObject c || c.IsDead) continue;
            // The box is square, 30 m on each axis, not a circle; a creature 25 m off on X and 25
            // m off on Y still counts.
            if (Math.Abs(c.Position.X - centre.Position.X) > 30 || Math.Abs(c.Position.Y - centre.Position.Y) > 30) continue;
            if (Factions.Reputation(this, encounter, c) > OnHitInstantDeath) continue;
            // The total is cast to a byte before halving; level 7 for a non-PC counts as 3 by
            // integer division.
            var level = (byte)LevelRules.TotalLevel(c); if (!c.IsPC) level /= 2;
            points += EncounterPoints(level);
        }
        return points;
    }

    /// <summary>The leader (or the player), when the last entered is a live creature outside the
    /// party and the leader stands in the encounter's area.</summary>
    private CreatureObject? TallyFallbackCentre(EncounterObject encounter)
    {
        if (Get(encounter.LastEntered) is not CreatureObject last || last.Destroyed || IsPartyMember(last))
            return null;
        var leader = Leader ?? Player;
        if (leader == null || leader.Destroyed || leader.AreaId != encounter.AreaId) return null;
        return leader;
    }

    private void UpdateEncounters()
    {
        // Iterating over a snapshot lets spawns and events add or remove encounters without
        // breaking the loop.
        Snapshot(_encounterBuffer);
        foreach (var encounter in _encounterBuffer)
        {
            if (encounter.Destroyed) continue;
            SpawnEncounterCreature(encounter); // the wave spawns before the reset
            UpdateEncounterReset(encounter);
        }
        _encounterBuffer.Clear();
    }

    /// <summary>
    /// One spawn move: the head of the spawn list is placed at a safe location near a spawn point
    /// (TSL's points in turn, K1's farthest from the last entered), else at a spot out of the
    /// party's sight, and created. A missing template or no spot leaves the entry at the head.
    /// </summary>
    private void SpawnEncounterCreature(EncounterObject encounter)
    {
        if (encounter.SpawnList.Count == 0 || Area == null) return;
        var (resRef, cr) = encounter.SpawnList[0];
        // A missing template leaves the head entry in place, so every later entry waits behind it.
        if (Data.TryReadGff(resRef, ResourceType.Utc) == null)
        {
            LogOnce($"encounter {encounter}: creature template '{resRef}' doesn't exist; the spawn list is stuck");
            return;
        }
        var size = AreaPopulator.CreatureSize(this, resRef);
        Vector3 position = default;
        var positioned = false;
        // With spawn points the creature faces -PI/2 unless a TSL point gives its own facing.
        var heading = encounter.SpawnPoints.Count > 0 ? -MathF.PI / 2 : 0f;
        var point = -1;
        if (encounter.SpawnPoints.Count > 0 && IsTsl)
        {
            // TSL walks its spawn points in turn; a point's orientation is stored as
            // x = -sin t, y = cos t.
            point = EncounterRules.NextTslSpawnPoint(ref encounter.SpawnPointCounter, ref encounter.SpawnPointQuota,
                ref encounter.SpawnPointIndex, encounter.SpawnList.Count, encounter.SpawnPoints.Count);
            var loc = Vector3.Zero;
            // With no live creature last entered, the TSL point is skipped and the search starts
            // from the origin with the default facing; the point counter has still advanced.
            if (Get<CreatureObject>(encounter.LastEntered) is not null)
            {
                var sp = encounter.SpawnPoints[point];
                loc = sp.Position;
                // Orientation t is stored as (-sin t, cos t), and this turns it back into a
                // heading.
                heading = MathF.Atan2(-MathF.Sin(sp.Orientation), MathF.Cos(sp.Orientation));
            }
            positioned = TrySafeLocation(loc, size, null, 20f, out position);
        }
        else if (encounter.SpawnPoints.Count > 0)
        {
            var farthest = -1f;
            var loc = Vector3.Zero;
            if (Get(encounter.LastEntered) is { } last)
                foreach (var sp in encounter.SpawnPoints)
                {
                    var d = Vector3.Distance(sp.Position, last.Position);
                    // A strict comparison keeps the first spawn point on distance ties.
                    if (d <= farthest) continue;
                    farthest = d;
                    loc = sp.Position;
                }
            positioned = TrySafeLocation(loc, size, null, 20f, out position);
        }
        if (!positioned)
        {
            // A free spot out of the party's sight.
            var unseen = NonVisibleLocation(encounter.Position, size);
            if (unseen is not { } spot)
            {
                if (Trace) Log($"[trace] encounter {encounter}: no spot for {resRef}; retried next update");
                return; // the entry stays at the head; the next update retries
            }
            position = spot;
        }
        var encounterId = encounter.Id;
        var creature = AreaPopulator.SpawnCreature(this, resRef, position, heading,
            c => c.EncounterId = encounterId);
        // A failed spawn leaves the entry at the head and the counts untouched.
        if (creature is null) return;
        creature.IsPC = false; // encounter creatures are enemies
        // The area enter event is deferred until after this update, and it is dropped if the
        // creature is gone by then.
        Defer(() => { if (!creature.Destroyed) FireAreaEnter(creature); });
        encounter.NumberSpawned++;
        // The pool is clamped so that spending during list building never leaves it negative.
        encounter.Pool = MathF.Max(0, encounter.Pool);
        encounter.SpawnList.RemoveAt(0);
        if (Trace) Log($"[trace] encounter {encounter}: spawned {creature} ({resRef}, CR {cr:0.##}) " +
            $"at ({position.X:0.00}, {position.Y:0.00}, {position.Z:0.00})" +
            (point >= 0 ? $" from point {point}, facing {heading:0.00}" : "") +
            $", {encounter.SpawnList.Count} left, {encounter.NumberSpawned} alive");
    }

    /// <summary>
    /// A walkable spot around the centre that the centre sees, seen by the fewest party members
    /// within 30 units; the first spot none of them sees wins. Without a walkmesh, the centre.
    /// </summary>
    private Vector3? NonVisibleLocation(Vector3 centre, CollisionSize size)
    {
        var walkmesh = Walkmesh;
        // Without a walkmesh no line of sight is checked, and the centre itself is returned.
        if (walkmesh == null) return centre;
        var centreSpot = new Vector2(centre.X, centre.Y);
        var floor = walkmesh.TryFindFloor(centreSpot, centre.Z, out var found) ? found : centre.Z;
        var eye = new Vector3(0, 0, 1.5f);
        var ray = new Vector3(centreSpot, floor) + eye;
        Vector3? least = null;
        var leastSeen = int.MaxValue;
        var party = PartyMembers;
        foreach (var spot in SafeSpotCandidates(centreSpot, size.PersonalSpace, 20))
        {
            if (!walkmesh.TryFindFloor(spot, floor, out var point)
                || !walkmesh.IsPositionWalkable(spot, point, size.PersonalSpace, size.Height, out point)) continue;
            var position = new Vector3(spot, point);
            // A spot the centre can't see is rejected, so spawns stay on the encounter's side of
            // walls.
            if (!PointLineOfSight!(ray, position + eye)) continue;
            var seen = 0;
            foreach (var member in party)
                if (Vector3.Distance(member.Position, position) <= 30
                    && PointLineOfSight(member.Position + eye, position + eye)) seen++;
            // Ties keep the earlier candidate; a spot seen by nobody ends the search early.
            if (seen >= leastSeen) continue;
            least = position;
            leastSeen = seen;
            if (seen == 0) break;
        }
        return least;
    }
    
    /// <summary>
    /// Spawn-option 1's clock: once ResetTime has passed since the last spawn was stamped, and
    /// while respawns remain, the encounter reactivates and spawns again.
    /// </summary>
    private void UpdateEncounterReset(EncounterObject encounter)
    {
        // A LastSpawn of (0, 0) means no exhaustion has been stamped yet, or the reset has already
        // fired.
        if (encounter.SpawnOption != 1 || !encounter.Reset
            || (encounter.LastSpawn is (0, 0)))
            return;
        if (IsTsl
            && encounter.LastSpawn is (0, _) or (_, 0))
            return;

        var (days, ms) = ModuleClock.Now(ModuleClock.WorldMs(Time));
        var (lastDay, lastMs) = encounter.LastSpawn;
        // Elapsed time is measured within the day: on a later day the reset fires at once,
        // whatever the time.
        if (days <= lastDay && ms - lastMs < encounter.ResetTime * 1000L) return;
        // Respawns counts the extra spawns; -1 is unlimited.
        if (encounter.CurrentSpawns >= encounter.Respawns && encounter.Respawns != -1) return;
        encounter.CurrentSpawns++;
        // The stamp is cleared so that this reset fires only once until the next exhaustion.
        encounter.LastSpawn = (0, 0);
        encounter.Active = true;
        if (Trace) Log($"[trace] encounter {encounter}: reset ({encounter.CurrentSpawns} of " +
                       $"{(encounter.Respawns != -1 ? encounter.Respawns.ToString() : "unlimited")})");
        SpawnIfAppropriate(encounter, null, -1f);
        // The pool is cleared after the spawn attempt, so each reset builds its list from a fresh
        // pool.
        encounter.Pool = 0;
        encounter.SpawnPoolActive = 0;
    }

    /// <summary>
    /// A spawned creature gone: the encounter's count drops and, on K1, its points come back.
    /// When the count reaches zero the encounter fires OnExhausted, stamps its reset clock and
    /// goes inactive.
    /// </summary>
    internal void EncounterSpawnGone(CreatureObject creature, bool respawn = false)
    {
        // 0x7F000000 marks a creature no encounter spawned; the told-gone flag makes a second call
        // do nothing.
        if (creature.EncounterId == 0x7F000000 || creature.EncounterToldGone) return; // never spawned by one; once only
        creature.EncounterToldGone = true;
        var encounter = Get<EncounterObject>(creature.EncounterId);
        // A count already at zero is never decremented, so it can't go negative.
        if (encounter is null || encounter.NumberSpawned <= 0) return;
        encounter.NumberSpawned--;
        var isTsl = IsTsl;
        var points = isTsl ? 0f : EncounterPoints(creature.ChallengeRating);
        if (!isTsl) encounter.SpawnPoolActive = MathF.Max(0, encounter.SpawnPoolActive - points);
        if (Trace) Log($"[trace] encounter {encounter}: {creature} gone, {encounter.NumberSpawned} left");
        if (respawn)
        {
            // A respawn gives the points back to the pool and skips the exhaustion steps.
            if (!isTsl) encounter.Pool += points;
            return;
        }
        if (encounter.NumberSpawned != 0) return;
        if (Trace) Log($"[trace] encounter {encounter}: exhausted");
        // OnExhausted is deferred, and it is dropped if the encounter is destroyed first.
        Defer(() => { if (!encounter.Destroyed) FireEvent(encounter, "OnExhausted"); });
        if (encounter.Reset)
        {
            var (days, ms) = ModuleClock.Now(ModuleClock.WorldMs(Time));
            // The stamp is taken only when Reset is set; otherwise LastSpawn keeps its value and
            // the reset clock never fires.
            encounter.LastSpawn = ((uint)days, (uint)ms);
        }
        encounter.ClearMarks();
        encounter.Active = false;
        encounter.Started = false;
    }

    public void SetEncounterActive(EncounterObject encounter, bool active)
    {
        encounter.Active = active;
        // Activation falls back to tallying around the leader when nothing hostile stands around
        // the last entered.
        if (active) SpawnIfAppropriate(encounter, null, -1f, partyFallback: true);
    }

    /// <summary>SetEncounterDifficulty: the difficulty takes the row's value in encdifficulty.2da.</summary>
    public void SetEncounterDifficulty(EncounterObject encounter, int row)
    {
        var table = Data.TryGet2DA("encdifficulty");
        if (table != null && row >= 0 && row < table.RowCount)
            encounter.Difficulty = (int)(table.GetFloat(row, "value") ?? encounter.Difficulty);
    }

    /// <summary>
    /// Using an item under an armed forfeit: any use under condition 2, or under condition 128 an
    /// item used from the bar whose itemtype isn't 20.
    /// </summary>
    private void ForfeitOnItemUse(CreatureObject user, ItemObject item, bool fromBar)
    {
        if (!ForfeitArmed(user)) return;
        int code;
        // Condition 2 takes precedence: it is checked first, so an item use that also meets
        // condition 128 reports 2.
        if ((Campaign.ForfeitConditions & 2) != 0) code = 2;
        else if (fromBar && (Campaign.ForfeitConditions & 128) != 0
                         && item.BaseInt(Data, "itemtype") != 20) code = 128;
        else return;
        ForfeitViolated(user, code, "used " + item.TemplateResRef);
    }

    /// <summary>Equipping under an armed forfeit: in the hand slots (4, 5) any item (4), any but
    /// the sword (8), a ranged weapon (32) or a lightsaber; in the belt slot (1) any item (16).</summary>
    internal void ForfeitOnEquip(CreatureObject creature, ItemObject item, int slot)
    {
        if (!ForfeitArmed(creature)) return;
        var conditions = Campaign.ForfeitConditions;
        var code = 0;
        if (slot is 4 or 5)
        {
            // The checks run in this order, and only the first matching condition is reported.
            if ((conditions & 4) != 0) code = 4;
            else if ((conditions & 8) != 0
                && !item.Tag.Equals(ForfeitDxunSwordTag, StringComparison.OrdinalIgnoreCase))
                code = 8;
            else if ((conditions & 32) != 0
                && (item.BaseInt(Data, "rangedweapon") ?? 0) != 0) code = 32;
            else if ((conditions & ForfeitNoLightsaber) != 0
                && CombatRules.IsLightsaber(item)) code = ForfeitNoLightsaber;
        }
        else if (slot == 1 && (conditions & 16) != 0) code = 16;
        if (code != 0) ForfeitViolated(creature, code, $"equipped {item.TemplateResRef} in slot {slot}");
    }

    /// <summary>Ordering any Force power under an armed forfeit with condition 1 is a violation.</summary>
    private void ForfeitOnForcePower(CreatureObject caster, int spell)
    {
        if (ForfeitArmed(caster) && (Campaign.ForfeitConditions & 1) != 0)
            ForfeitViolated(caster, 1, $"ordered Force power {spell}");
    }

    /// <summary>
    /// Forfeits apply only on TSL, with some condition set, and only to party members.
    /// </summary>
    private bool ForfeitArmed(CreatureObject creature) => IsTsl && Campaign.ForfeitConditions != 0 && creature.PartyMemberFlag;

    private void ForfeitViolated(CreatureObject creature, int violation, string what)
    {
        Campaign.LastForfeitViolation = violation;
        Log($"[forfeit] {creature} {what}: violation 0x{violation:x} (conditions 0x{Campaign.ForfeitConditions:x}) at {Time:0.000} s");
        // The creature's area hears the violation as a user-defined event.
        if (Get(creature.AreaId) is { Kind: ObjectKind.Area } area) SignalUserDefined(area, ForfeitViolationEvent);
    }
}
