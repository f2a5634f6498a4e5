using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Pelbenia.Core.Audio;
using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Formats.Walkmesh;
using Pelbenia.Core.Game;
using Pelbenia.Core.Resources;
using Pelbenia.Core.Scripting;

namespace Pelbenia.Core.World;

/// <summary>
/// The world scripts act on: a flat table of every known object by id, plus an index from tag to object,
/// since almost every script refers to things by tag.
/// </summary>
public sealed partial class GameWorld
{
    /// <summary>Who is knocked down, created on first use.</summary>
    public KnockdownEffect Knockdowns => _knockdowns ?? (_knockdowns = new KnockdownEffect(this));
    private KnockdownEffect? _knockdowns;

    /// <summary>Who is hasted or slowed, created on first use.</summary>
    public HasteSlowEffect HasteSlow => _hasteSlow ?? (_hasteSlow = new HasteSlowEffect(this));
    private HasteSlowEffect? _hasteSlow;

    /// <summary>The named area states scripts read and write, created on first use.</summary>
    public StateScripts StateScripts => _stateScripts ?? (_stateScripts = new StateScripts(this));
    private StateScripts? _stateScripts;

    /// <summary>The conversations as the script functions drive them, created on first use.</summary>
    public ConversationHost Conversations => _conversations ?? (_conversations = new ConversationHost(this));
    private ConversationHost? _conversations;

    /// <summary>A view over the objects of this world.</summary>
    public LiveObjects Objects => new(_objects);

    /// <summary>Is a saved game being loaded?</summary>
    public bool LoadingFromSave { get; set; }

    /// <summary>Hands a line to the log sink.</summary>
    public void Log(string message) => LogSink(message);
    /// <summary>The per frame counters the campaign clears and surfaces.</summary>
    public FrameFaults Faults { get; }
    /// <summary>
    /// A line that can recur every frame. It goes to the sink only the first time it is seen.
    /// </summary>
    public void LogOnce(string message)
    {
        // HashSet.Add returns false for a line already held, so only the first copy of an exact
        // string reaches the sink.
        if (_loggedOnce.Add(message))
            LogSink(message);
    }

    /// <summary>Add an object; the factory is given the id it will be registered under.</summary>
    public T Add<T>(Func<uint, T> create) where T : GameObject
    {
        // During a load the id is given, because objects name each other by id before the one they name
        // exists. A given character id at or below the character counter moves the counter below it.
        uint id;
        if (ForcedId is { } forced)
        {
            id = forced;
            // ForcedId is cleared before the duplicate check, so even a throwing Add leaves the
            // next object to take its id from the counter.
            ForcedId = null;
            if (_objects.ContainsKey(id))
                throw new InvalidOperationException($"object id {id:X} is already taken");
            // Example: with the character counter at 50, a given character id of 40 moves it to
            // 39; a given id above the counter leaves it alone.
            if (IsCharacterId(id) && id <= _nextCharacterId)
                _nextCharacterId = id - 1;
        }
        else
        {
            id = _nextId++;
        }
        var obj = create(id);
        // World is set only after the factory returns, so code inside create runs before the
        // object has its world.
        obj.World = this;
        _objects[obj.Id] = obj;
        ObjectsAdded++;
        // A new item is known to clients from the next frame on.
        if (obj is ItemObject newItem)
            newItem.ClientKnownFrom = ServerFrame + 1;
        // A trap is registered at once.
        if (obj is TriggerObject { IsTrap: true } searchable)
            _traps.Add(searchable);
        // The slot this id maps to is emptied so the next Get reads the table instead of whatever
        // object last shared the slot.
        _getCache[(int)obj.Id & GetCacheMask] = null;
        _objectsVersion++;
        // Objects with an empty tag are not indexed here, while Retag indexes whatever tag it is
        // given, empty included.
        if (obj.Tag.Length > 0)
            Index(obj);
        return obj;
    }

    /// <summary>How many times <see cref="Add{T}"/> has registered an object.</summary>
    internal int ObjectsAdded { get; private set; }

    /// <summary>The frame the simulation is on.</summary>
    public long ServerFrame { get; private set; }

    /// <summary>
    /// The id the next added object takes, set just before building one, instead of the next one from the
    /// counter. Used when loading a save, so objects keep the ids the scripts and the area data already
    /// point at.
    /// </summary>
    internal uint? ForcedId { get; set; }

    /// <summary>Is somebody already using this id?</summary>
    internal bool IdTaken(uint id) => _objects.ContainsKey(id);

    /// <summary>The next object id the counter hands out: exposed so a save can carry it across a load-time re-spawn.</summary>
    public uint NextObjectId
    {
        get => _nextId;
        internal set => _nextId = value;
    }

    /// <summary>
    /// Start an area scene: the area itself, which takes id 1 unless an id is already given or taken.
    /// </summary>
    public GameObject SetArea(Func<uint, GameObject> create)
    {
        if (ForcedId is null && !_objects.ContainsKey(1u))
            ForcedId = 1u;
        Area = Add(create);
        Area.AreaId = Area.Id;
        return Area;
    }

    public GameObject? Get(uint id)
    {
        // Ids that agree in the bits kept by GetCacheMask share one cache slot, so a hit
        // counts only when the cached object's Id matches; a miss from the table refills the slot
        // through this ref.
        ref var cached = ref _getCache[(int)id & GetCacheMask];
        GameObject? obj = cached;
        if (obj is null || obj.Id != id)
        {
            if (!_objects.TryGetValue(id, out obj))
                return null;
            cached = obj;
        }
        // Destroy only flags an object and leaves it in the table and the cache, so this check is
        // what hides destroyed objects from every Get caller.
        return obj.Destroyed ? null : obj;
    }

    public T? Get<T>(uint id) where T : GameObject
        => Get(id) as T;

    /// <summary>The nth live object carrying a tag, in the order they were added (tags are deliberately shared).</summary>
    public GameObject? FindByTag(string tag, int nth = 0)
    {
        if (!_byTag.TryGetValue(tag, out var objs))
            return null;
        // Destroyed objects stay in the tag lists, so nth counts live ones only; an nth past the
        // end, or a negative one, gives null.
        return objs.Where(o => !o.Destroyed).ElementAtOrDefault(nth);
    }

    /// <summary>Change an object's tag, keeping the tag index in step.</summary>
    public void Retag(GameObject obj, string tag)
    {
        // List.Remove takes out the first occurrence only, and a list left empty stays in the
        // index under its old tag.
        if (_byTag.TryGetValue(obj.Tag, out var list))
            list.Remove(obj);
        obj.Tag = tag;
        Index(obj);
    }

    public void Destroy(GameObject obj)
    {
        // End the conversation before its speaker goes, so the dialog host doesn't keep speaking through
        // the old tree. An encounter spawn is told gone once, however it goes.
        if (Conversation is { Ended: false } convo && convo.Owner == obj)
            convo.EndForDestroyedOwner();
        // An EncounterId of 0x7F000000 takes no part in encounter bookkeeping; EncounterToldGone
        // stops a second report.
        if (obj is CreatureObject deadOne && deadOne.EncounterId != Invalid && !deadOne.EncounterToldGone)
            EncounterSpawnGone(deadOne);
        // The object is only flagged; it stays in the table and in the tag lists.
        obj.Destroyed = true;
        if (obj is TriggerObject taken)
            _traps.Remove(taken);
        if (obj is ItemObject parked)
            _partyRepository?.Remove(parked);
        _objectsVersion++;
        if (obj is PlaceableObject removed)
        {
            removed.RemoveFootprint();
            ClearCorpseLink(removed);
        }
        if (obj is DoorObject doorGone)
            doorGone.RemoveFromObstacles();
        // Listeners run after every cleanup step above, with the object still in the table.
        Destroyed?.Invoke(obj);
    }

    /// <summary>Raised after an object has been removed from the world.</summary>
    public event Action<GameObject>? Destroyed;

    /// <summary>
    /// Raised when a script fades the screen: whether it fades out, the wait, the run and the colour.
    /// </summary>
    public event Action<bool, float, float, Vector3>? Fade;

    internal void RaiseFade(bool fadeOut, float wait, float run, Vector3 color)
    {
        // A swallowed fade leaves the fade end, the faded-out state and the listeners all
        // untouched.
        if (FadeLocked)
        {
            if (Trace)
                Log($"[trace] fade {(fadeOut ? "out" : "in")} swallowed by the fade lock at {Time:0.00} s");
            return;
        }
        // The screen counts as covered for the wait and the run together, less a tenth of a second.
        _fadeEnd = Time + Math.Max(0f, wait) + Math.Max(0f, run) - 0.1f;
        // This stays set after a fade out finishes, which keeps FadeCovers true until a fade in
        // clears it.
        _fadedOut = fadeOut;
        StartScreenFade(wait, run);
        Fade?.Invoke(fadeOut, wait, run, color);
    }

    /// <summary>
    /// Is the screen being held covered by a fade (<c>FadeUntilScript</c>)? Every fade is swallowed until
    /// <see cref="SetGlobalFadeIn"/> clears it.
    /// </summary>
    public bool FadeLocked { get; private set; }

    /// <summary>Set the fade lock.</summary>
    public void SetFadeUntilScript()
    {
        FadeLocked = true;
        if (Trace)
            Log($"[trace] fade lock set at {Time:0.00} s");
    }

    /// <summary>
    /// The fading-in half of a global fade: it clears the fade lock and brings the screen back.
    /// </summary>
    public void SetGlobalFadeIn(float wait, float run, Vector3 color)
    {
        // The lock must be cleared before the fade is raised, or RaiseFade would swallow this fade
        // in as well.
        FadeLocked = false;
        RaiseFade(false, wait, run, color);
    }

    /// <summary>Is the screen currently being covered by a script fade (its wait plus its run have not both played out)?</summary>
    public bool IsFadeRunning => Time <= _fadeEnd;

    /// <summary>
    /// Is the screen covered by a fade either way: still fading, or held black since a fade out?
    /// </summary>
    public bool FadeCovers => _fadedOut || IsFadeRunning;

    /// <summary>
    /// Is a cut-scene holding the controls? Dialog, a held or covering fade, the fade lock, or a no-clicks
    /// window while the party isn't in combat.
    /// </summary>
    public bool CutsceneUp =>
        DialogState || HoldFade || FadeCovers || FadeLocked || (Time < NoClicksUntil && !PartyEngagedInCombat());

    private void Index(GameObject obj)
    {
        if (!_byTag.TryGetValue(obj.Tag, out var list))
            _byTag[obj.Tag] = list = [];
        list.Add(obj);
    }

    /// <summary>
    /// The module clock moved into another time of day: the area music follows day and night.
    /// </summary>
    private void OnTimeOfDayChanged(TimeOfDayState previous, TimeOfDayState state)
    {
        if (Trace)
            Log($"[trace] time of day {previous} → {state} at {ModuleClock.Hour:00}h ({Time:0.00} s)");
        var music = Music;
        if (music is null)
            return;
        bool night = AreaMusic.IsNightState(state);
        if (Trace && night != music.IsNight)
            Log("[trace] area music turns " + (night ? "night" : "day"));
        // SetNight is called even when day or night has not changed.
        music.SetNight(night);
    }

    /// <summary>
    /// <c>Mod_MinPerHour</c>, <c>Mod_DawnHour</c> and <c>Mod_DuskHour</c> set the module's own clock. A saved
    /// game being loaded also sets the calendar and any paused instant from module.ifo and starts the clock;
    /// otherwise the campaign's time snapshot is restored.
    /// </summary>
    public void LoadModuleClock(GffStruct ifo)
    {
        ModuleClock.SetMinutesPerHour(ifo.GetInt("Mod_MinPerHour"));
        ModuleClock.SetDawnDusk(ifo.GetInt("Mod_DawnHour"), ifo.GetInt("Mod_DuskHour"));
        // The world time is read once, so the calendar, the pause and the start all refer to the
        // same instant.
        long ms = ModuleClock.WorldMs(Time);
        // The save's calendar is used only while loading a save whose module.ifo marks itself as
        // one; otherwise the campaign snapshot is restored.
        if (LoadingFromSave && ifo.GetInt("Mod_IsSaveGame") != 0)
        {
            ModuleClock.SetCalendarDayAndTime(
                (int)ifo.GetInteger("Mod_StartYear", 1340L),
                ifo.GetInt("Mod_StartMonth", 6),
                ifo.GetInt("Mod_StartDay", 1),
                ifo.GetInt("Mod_StartHour", 23),
                ifo.GetInt("Mod_StartMinute"),
                ifo.GetInt("Mod_StartSecond"),
                ifo.GetInt("Mod_StartMiliSec"),
                ms);
            // The pause is applied when either field is present.
            if (ifo.Contains("Mod_PauseDay") || ifo.Contains("Mod_PauseTime"))
                ModuleClock.SetWorldTime(ifo.GetInteger("Mod_PauseDay"), ifo.GetInteger("Mod_PauseTime"), ms);
            // The clock starts only after its calendar and pause are in place.
            ModuleClock.Start(ms);
        }
        else if (Campaign.TimeSnapshot is { } snapshot)
            ModuleClock.Load(snapshot, ms);
        else
            ModuleClock.Start(ms);
    }

    /// <summary>The campaign's journal.</summary>
    public QuestJournal Journal => Campaign.Journal;

    /// <summary>
    /// The fractional challenge ratings (<c>fractionalcr.2da</c>) that scale encounter points, read from
    /// the active game's own table, falling back to the vanilla values.
    /// </summary>
    private IReadOnlyList<float> FractionalCrMins => _fractionalCrMins ??= LoadFractionalCrMins();
    private float[]? _fractionalCrMins;
    private float[] LoadFractionalCrMins()
    {
        TwoDATable? table = Data.TryGet2DA("fractionalcr");
        // A missing or empty table returns the vanilla array itself.
        if (table is null || table.RowCount <= 0)
            return EncounterRules.VanillaFractionalMins;
        // The length is capped at the vanilla count: extra rows are ignored, and fewer rows give a
        // shorter list.
        var mins = new float[Math.Min(table.RowCount, EncounterRules.VanillaFractionalMins.Length)];
        for (int i = 0; i < mins.Length; i++)
            mins[i] = table.GetFloat(i, "min") ?? EncounterRules.VanillaFractionalMins[i];
        return mins;
    }

    /// <summary>The encounter points a challenge rating is worth (<c>fractionalcr.2da</c>).</summary>
    public float EncounterPoints(float cr)
        => EncounterRules.PointsFromCR(cr, FractionalCrMins);

    // The shared random stream the spawn lists draw from.
    private int CrtRand()
        => BasicFunctions.CrtRand(Random);

    private void EncounterEntered(EncounterObject encounter, CreatureObject creature)
    {
        if (encounter.Destroyed)
            return;
        // LastEntered is set before the spawn decision because the pool tally centres on that
        // creature.
        encounter.LastEntered = creature.Id;
        if (Trace)
            Log($"[trace] encounter {encounter} entered by {creature} (active {(encounter.Active ? 1 : 0)}, started {(encounter.Started ? 1 : 0)})");
        SpawnIfAppropriate(encounter, creature, -1f);
        FireEvent(encounter, "OnEntered", null);
    }

    private void EncounterExited(EncounterObject encounter, CreatureObject creature)
    {
        if (encounter.Destroyed)
            return;
        encounter.LastExited = creature.Id;
        if (Trace)
            Log($"[trace] encounter {encounter} exited by {creature} (active {(encounter.Active ? 1 : 0)}, started {(encounter.Started ? 1 : 0)})");
        UpdateActivateAreaList(encounter, null);
        FireEvent(encounter, "OnExit", null);
    }

    /// <summary>
    /// The spawn decision for an active, unstarted encounter: who is inside (<paramref name="intruder"/>
    /// counts as inside) and, where a CR is known, its points; otherwise the points are tallied around the
    /// creature that last entered.
    /// </summary>
    internal void SpawnIfAppropriate(EncounterObject encounter, CreatureObject? intruder,
        float cr, bool partyFallback = false)
    {
        if (!encounter.Active || encounter.Started)
            return;
        // UpdateActivateAreaList only ever sets Qualified, so it has to be cleared first or an
        // earlier result would stick.
        encounter.Qualified = false;
        UpdateActivateAreaList(encounter, intruder);
        if (!encounter.Qualified)
        {
            if (Trace)
                Log($"[trace] encounter {encounter}: no qualifying creature inside");
            return;
        }
        if (IsTsl)  // no pool, just a wave drawn from the creature list.
        {
            BuildTslSpawnList(encounter);
            return;
        }
        CalculateSpawnPool(encounter, cr, partyFallback);
        // Started stays false here, so a later entry or activation tries again.
        if (encounter.Pool <= 0f)
        {
            if (Trace)
                Log($"[trace] encounter {encounter}: qualified, but the pool is empty (area points {encounter.AreaPoints:0.###}, last entered {Get(encounter.LastEntered)?.ToString() ?? "gone"} at {Get(encounter.LastEntered)?.Position})");
            return;
        }
        float pool = encounter.Pool;
        List<EncounterPick> built = EncounterRules.BuildSpawnList(encounter.Creatures, ref pool,
            encounter.SpawnPoolActive, encounter.MaxCreatures, encounter.RecCreatures,
            encounter.NumberSpawned, encounter.MinPoints, CrtRand, FractionalCrMins);
        encounter.Pool = pool;
        foreach (EncounterPick pick in built)
            encounter.SpawnList.Add((pick.ResRef, pick.CR));
        encounter.Started = true;
        if (Trace)
            Log($"[trace] encounter {encounter}: last entered {Get(encounter.LastEntered)?.ToString() ?? "gone"} at {Get(encounter.LastEntered)?.Position}, area points {encounter.AreaPoints:0.###}, spawn level {encounter.SpawnLevel}, pool {encounter.Pool:0.###}, " +
                    $"spawn list [{string.Join(", ", encounter.SpawnList.Select(e => $"{e.Item1} CR {e.Item2:0.##}"))}]");
    }

    /// <summary>
    /// The TSL spawn list: a wave drawn from the creature list, with each spawn point's share of it.
    /// </summary>
    private void BuildTslSpawnList(EncounterObject encounter)
    {
        List<EncounterPick> built = EncounterRules.MakeTslSpawnList(encounter.Creatures,
            encounter.MaxCreatures, encounter.RecCreatures, CrtRand);
        if (built.Count > 0)
        {
            foreach (EncounterPick pick in built)
                encounter.SpawnList.Add((pick.ResRef, pick.CR));
            if (encounter.SpawnPoints.Count > 0)
                encounter.SpawnPointQuota = encounter.SpawnList.Count / encounter.SpawnPoints.Count;
        }
        encounter.Started = true;
        if (Trace)
            Log($"[trace] encounter {encounter}: wave of {built.Count}, spawn list [{string.Join(", ", encounter.SpawnList.Select(e => $"{e.Item1} CR {e.Item2:0.##}"))}]");
    }

    /// <summary>
    /// <c>UpdateActivateAreaList</c>: drop live creatures no longer inside, then fold in the creatures inside
    /// right now in order of their x position, growing the list's limit and marking the encounter qualified
    /// where one counts for it.
    /// </summary>
    internal void UpdateActivateAreaList(EncounterObject encounter, CreatureObject? intruder)
    {
        // Only live objects that have left the shape are dropped; an id whose object is gone or
        // destroyed makes Get return null and stays in the list.
        encounter.ActivationList.RemoveAll(id =>
        {
            GameObject? g = Get(id);
            return g is not null && !encounter.Contains(new Vector2(g.Position.X, g.Position.Y));
        });
        // The buffer is shared, so nothing called inside the loop may run this method again.
        List<CreatureObject> candidates = _encounterCreatures;
        candidates.Clear();
        // Only x is checked against the bounds here, and that check applies to the intruder too; y
        // and the shape are tested below, where the intruder is exempt.
        foreach (GameObject candidate in _objects.Values)
            if (!candidate.Destroyed && candidate is CreatureObject c
                && c.Position.X >= encounter.BoundsMin.X && c.Position.X <= encounter.BoundsMax.X)
                candidates.Add(c);
        // List.Sort is not stable, so creatures with equal x come out in no fixed order.
        candidates.Sort(static (a, b) => a.Position.X.CompareTo(b.Position.X));
        foreach (CreatureObject c in candidates)
        {
            // Creatures whose reputation toward the encounter is above 10, and dead
            // ones, never enter the list or qualify it, the intruder included.
            if (Factions.Reputation(this, encounter, c) > 10 || c.IsDead)
                continue;
            var pos = new Vector2(c.Position.X, c.Position.Y);
            if (c != intruder && (pos.Y < encounter.BoundsMin.Y || pos.Y > encounter.BoundsMax.Y || !encounter.Contains(pos)))
                continue;
            if (!encounter.ActivationList.Contains(c.Id))
            {
                encounter.ActivationList.Add(c.Id);
                // Example: with a limit of 16, the 17th entry raises it to 32.
                if (encounter.ActivationList.Count > encounter.AreaListMaxSize)
                    encounter.AreaListMaxSize += 16;
            }
            // With PlayerOnly set, only a PC or a party member qualifies the encounter; anyone
            // else is still added to the list.
            if (!encounter.PlayerOnly || c.IsPC || IsPartyMember(c))
                encounter.Qualified = true;
        }
        candidates.Clear();
    }

    /// <summary>
    /// <c>CalculateSpawnPool</c>: the area points come from a known CR or from a tally around the creature
    /// that last entered (around the party leader when that is 0 and <paramref name="partyFallback"/> is
    /// set); they give the spawn level, whose points are added to the pool.
    /// </summary>
    private void CalculateSpawnPool(EncounterObject encounter, float cr, bool partyFallback = false)
    {
        // A cr of -1 means no rating is known and the points are tallied instead.
        if (cr != -1)
            encounter.AreaPoints = EncounterPoints(cr);
        else
        {
            encounter.AreaPoints = TallyEnemyRadiusPoints(encounter, Get(encounter.LastEntered));
            if (encounter.AreaPoints == 0 & partyFallback)
            {
                CreatureObject? fallback = TallyFallbackCentre(encounter);
                if (fallback is not null)
                {
                    encounter.AreaPoints = TallyEnemyRadiusPoints(encounter, fallback);
                    if (Trace)
                        Log($"[trace] encounter {encounter}: tally around last entered {Get(encounter.LastEntered)?.ToString() ?? "gone"} is 0; " +
                            $"tallied around {fallback} instead: area points {encounter.AreaPoints:0.###}");
                }
            }
        }
        // Without points the spawn level and the pool are left as they are.
        if (encounter.AreaPoints == 0)
            return;
        encounter.SpawnLevel = EncounterRules.SpawnLevel(encounter.AreaPoints, encounter.Difficulty);
        // The pool gains the points for one level below the spawn level and adds to what it
        // already held.
        encounter.Pool += EncounterPoints(encounter.SpawnLevel - 1);
    }

    private float TallyEnemyRadiusPoints(EncounterObject encounter, GameObject? centre)
    {
        if (centre is null)
            return 0;
        float areaPoints = 0f;
        foreach (GameObject candidate in _objects.Values)
        {
            // The 30 m test is per axis, a square and not a circle: a creature 25 m off on both
            // axes, about 35 m away, still counts.
            if (candidate.Destroyed || candidate is not CreatureObject c || c.IsDead
                || Math.Abs(c.Position.X - centre.Position.X) > 30f
                || Math.Abs(c.Position.Y - centre.Position.Y) > 30f
                || Factions.Reputation(this, encounter, c) > 10)
                continue;
            // The byte cast wraps any total level above 255.
            int level = (byte)LevelRules.TotalLevel(c);
            // Integer division: a non-PC of level 7 counts as level 3.
            if (!c.IsPC)
                level /= 2;
            areaPoints += EncounterPoints(level);
        }
        return areaPoints;
    }

    private CreatureObject? TallyFallbackCentre(EncounterObject encounter)
    {
        // The fallback applies only when the last entrant is a live creature outside the party,
        // and the leader must stand in the encounter's area.
        if (Get(encounter.LastEntered) is not CreatureObject last || last.Destroyed || IsPartyMember(last))
            return null;
        CreatureObject? leader = Leader ?? Player;
        if (leader is null || leader.Destroyed || leader.AreaId != encounter.AreaId)
            return null;
        return leader;
    }

    /// <summary>
    /// Every live encounter places its next spawn and checks its reset clock.
    /// </summary>
    private void UpdateEncounters()
    {
        // Spawning and its events can add or destroy objects, so the loop runs over a snapshot
        // instead of the live table.
        Snapshot(_encounterBuffer);
        foreach (EncounterObject encounter in _encounterBuffer)
        {
            if (encounter.Destroyed)
                continue;
            SpawnEncounterCreature(encounter);
            UpdateEncounterReset(encounter);
        }
        _encounterBuffer.Clear();
    }

    /// <summary>The facing a spawn point gives a creature spawned at it.</summary>
    private static float SpawnPointFacing(EncounterSpawnPoint point)
        => MathF.Atan2(-MathF.Sin(point.Orientation), MathF.Cos(point.Orientation));

    /// <summary>
    /// Spawn the creature at the head of the spawn list: at a safe spot within 20 m of a spawn point (the next
    /// one in turn in TSL, otherwise the one farthest from the creature that last entered), or, failing that,
    /// at a spot near the encounter the party sees as little of as possible.
    /// </summary>
    private void SpawnEncounterCreature(EncounterObject encounter)
    {
        if (encounter.SpawnList.Count == 0 || Area is null)
            return;
        (string resRef, float cr) = encounter.SpawnList[0];
        // A missing template leaves the entry at the head of the list, so the list never moves on;
        // LogOnce keeps the per-update report to one line.
        if (Data.TryReadGff(resRef, ResourceType.Utc) is null)
        {
            LogOnce($"encounter {encounter}: creature template '{resRef}' doesn't exist; the spawn list is stuck");
            return;
        }
        CollisionSize size = AreaPopulator.CreatureSize(this, resRef);
        Vector3 position = default;
        bool found = false;
        bool tsl = IsTsl;
        // Without a spawn point the facing is 0; with points it starts at -π/2 and is replaced
        // only where a point is chosen.
        float heading = encounter.SpawnPoints.Count > 0 ? -MathF.PI / 2 : 0f;
        int point = -1;
        if (encounter.SpawnPoints.Count > 0 && tsl)
        {
            // The point counters advance even when the triggerer is gone and the point goes
            // unused.
            point = EncounterRules.NextTslSpawnPoint(ref encounter.SpawnPointCounter, ref encounter.SpawnPointQuota,
                ref encounter.SpawnPointIndex, encounter.SpawnList.Count, encounter.SpawnPoints.Count);
            // The point is drawn even when the triggerer is gone; the search then starts at the origin.
            Vector3 at = Vector3.Zero;
            if (Get<CreatureObject>(encounter.LastEntered) is not null)
            {
                EncounterSpawnPoint chosen = encounter.SpawnPoints[point];
                at = chosen.Position;
                heading = SpawnPointFacing(chosen);
            }
            found = TrySafeLocation(at, size, null, 20f, out position);
        }
        else if (encounter.SpawnPoints.Count > 0)
        {
            // The spawn point farthest from the creature that last entered.
            Vector3 farthest = Vector3.Zero;
            GameObject? trigger = Get(encounter.LastEntered);
            if (trigger is not null)
            {
                float farthestDistance = -1f;
                foreach (EncounterSpawnPoint p in encounter.SpawnPoints)
                {
                    float d = Vector3.Distance(p.Position, trigger.Position);
                    // The comparison is strict, so of two equally far points the earlier one wins.
                    if (d > farthestDistance)
                    {
                        farthestDistance = d;
                        farthest = p.Position;
                        heading = SpawnPointFacing(p);
                    }
                }
            }
            found = TrySafeLocation(farthest, size, null, 20f, out position);
        }
        if (!found)
        {
            Vector3? spot = NonVisibleLocation(encounter.Position, size);
            if (spot is null)
            {
                if (Trace)
                    Log($"[trace] encounter {encounter}: no spot for {resRef}; retried next update");
                // Nothing is taken off the spawn list, so the same creature is tried again on the
                // next update.
                return;
            }
            position = spot.Value;
        }

        // The id is captured, not the encounter, so the initializer holds nothing beyond a number.
        uint encounterId = encounter.Id;
        CreatureObject? creature = AreaPopulator.SpawnCreature(this, resRef, position, heading, c => c.EncounterId = encounterId);
        // A failed spawn also leaves the list and the count alone, so the spawn is retried.
        if (creature is null)
            return;
        // A spawn is never a PC, whatever its template says.
        creature.IsPC = false;
        // The area enter event is deferred by one frame.
        Defer(() =>
        {
            if (!creature.Destroyed)
                FireAreaEnter(creature);
        });
        encounter.NumberSpawned++;
        encounter.Pool = MathF.Max(0f, encounter.Pool);
        // The head is removed only after a successful spawn.
        encounter.SpawnList.RemoveAt(0);
        if (Trace)
            Log($"[trace] encounter {encounter}: spawned {creature} ({resRef}, CR {cr:0.##}) at ({position.X:0.00}, {position.Y:0.00}, {position.Z:0.00})" +
                (point >= 0 ? $" from point {point}, facing {heading:0.00}" : "") +
                $", {encounter.SpawnList.Count} left, {encounter.NumberSpawned} alive");
    }

    /// <summary>
    /// A walkable spot within 20 m of <paramref name="centre"/> in line of sight of it, seen by as few party
    /// members within 30 m as possible; the first one seen by none wins. Without a walkmesh the centre
    /// itself; null when there is no such spot.
    /// </summary>
    private Vector3? NonVisibleLocation(Vector3 centre, CollisionSize size)
    {
        AreaWalkmesh? mesh = Walkmesh;
        // Without a walkmesh the centre is returned unchecked.
        if (mesh is null)
            return centre;
        var point = new Vector2(centre.X, centre.Y);
        // Where no floor is found under the centre, its own z stands in for it.
        float floor = mesh.TryFindFloor(point, centre.Z, out float centreFloor) ? centreFloor : centre.Z;
        var eyeOffset = new Vector3(0f, 0f, 1.5f);  // eye height, 1.5 above the floor
        Vector3 targetEye = new Vector3(point, floor) + eyeOffset;
        Vector3? found = null;
        // on a tie the earlier candidate wins
        int bestCount = int.MaxValue;
        IReadOnlyList<CreatureObject> line = PartyMembers;
        foreach (Vector2 candidate in SafeSpotCandidates(point, size.PersonalSpace, 20f))
        {
            if (!mesh.TryFindFloor(candidate, floor, out float candidateFloor))
                continue;
            // The walkable check can adjust candidateFloor through its out argument.
            if (!mesh.IsPositionWalkable(candidate, candidateFloor, size.PersonalSpace, size.Height,
                    out candidateFloor))
                continue;
            var candidatePosition = new Vector3(candidate, candidateFloor);
            // Every candidate must be in line of sight of the centre at eye height.
            if (!PointLineOfSight(targetEye, candidatePosition + eyeOffset))
                continue;
            int count = 0;
            foreach (CreatureObject member in line)
                if (Vector3.Distance(member.Position, candidatePosition) <= 30f
                    && PointLineOfSight(member.Position + eyeOffset, candidatePosition + eyeOffset))
                    count++;
            // Strictly less, so on equal counts the earlier candidate is kept.
            if (count < bestCount)
            {
                found = candidatePosition;
                bestCount = count;
                if (count == 0)
                    break;
            }
        }
        return found;
    }

    /// <summary><c>UpdateEncounterResetTimes</c>: a resetting encounter comes back once its reset time has passed.</summary>
    private void UpdateEncounterReset(EncounterObject encounter)
    {
        // Only encounters with SpawnOption 1 that reset and have a recorded last spawn are
        // checked; (0, 0) means no reset clock is running.
        if (encounter.SpawnOption != 1
            || !encounter.Reset || encounter.LastSpawn == (0u, 0u))
            return;

        // In TSL a cleared day or time skips the reset.
        if (IsTsl && (encounter.LastSpawn.Item1 == 0u || encounter.LastSpawn.Item2 == 0u))
            return;

        (long day, long timeOfDay) = ModuleClock.Now(ModuleClock.WorldMs(Time));
        (uint lastSpawnDay, uint lastSpawnTime) = encounter.LastSpawn;
        if (day > lastSpawnDay
            || (timeOfDay - lastSpawnTime) >= (encounter.ResetTime * 1000L))
        {
            // A Respawns of -1 means no limit. Once the limit is reached, LastSpawn stays set, so
            // this check repeats on every update.
            if (encounter.CurrentSpawns >= encounter.Respawns && encounter.Respawns != -1)
                return;
            encounter.CurrentSpawns++;
            // The clock is cleared before the spawn check so the reset cannot fire twice.
            encounter.LastSpawn = (0u, 0u);
            encounter.Active = true;
            if (Trace)
                Log($"[trace] encounter {encounter}: reset ({encounter.CurrentSpawns} of {(encounter.Respawns != -1 ? encounter.Respawns.ToString() : "unlimited")})");
            SpawnIfAppropriate(encounter, null, -1f);
            encounter.Pool = 0f;
            encounter.SpawnPoolActive = 0f;
        }
    }

    /// <summary>
    /// An encounter spawn is gone: the count runs down and its points leave the active pool. A respawn
    /// (<paramref name="respawn"/> true) gives its points back to the pool and ends there; the last death
    /// exhausts the encounter, deactivates it and, where it resets, starts the reset clock.
    /// </summary>
    /// <param name="creature"> The spawn that is going (gone).</param>
    /// <param name="respawn"> <see langword="true"/> where the creature is respawned rather than dead.</param>
    internal void EncounterSpawnGone(CreatureObject creature, bool respawn = false)
    {
        if (creature.EncounterId == Invalid || creature.EncounterToldGone)
            return;
        // The mark is set before the lookup, so the creature is counted once even when its
        // encounter is already gone.
        creature.EncounterToldGone = true;
        EncounterObject? encounter = Get<EncounterObject>(creature.EncounterId);
        if (encounter is null || encounter.NumberSpawned <= 0)
            return;
        encounter.NumberSpawned--;
        bool tslList = IsTsl;
        float points = tslList ? 0f : EncounterPoints(creature.ChallengeRating);
        if (!tslList)
            encounter.SpawnPoolActive = MathF.Max(0f, encounter.SpawnPoolActive - points);
        if (Trace)
            Log($"[trace] encounter {encounter}: {creature} gone, {encounter.NumberSpawned} left");
        if (respawn)
        {
            // A respawn returns its points to the pool and returns before the exhaustion check, so
            // a respawn never exhausts the encounter.
            if (!tslList)
                encounter.Pool += points;
            return;
        }

        if (encounter.NumberSpawned != 0)
            return;
        if (Trace)
            Log($"[trace] encounter {encounter}: exhausted");
        // OnExhausted fires a frame later and is skipped if the encounter is destroyed by then.
        Defer(() => { if (!encounter.Destroyed) FireEvent(encounter, "OnExhausted", null); });
        if (encounter.Reset)
        {
            (long day, long timeOfDay) = ModuleClock.Now(ModuleClock.WorldMs(Time));
            // A death at day 0, time 0 records (0, 0), which UpdateEncounterReset reads as no
            // running clock.
            encounter.LastSpawn = ((uint)day, (uint)timeOfDay);
        }
        encounter.ClearMarks();
        encounter.Active = false;
        // Clearing Active and Started lets a reset or a new activation start the encounter over.
        encounter.Started = false;
    }

    /// <summary>Activate or deactivate an encounter; an activated one checks at once whether to spawn.</summary>
    public void SetEncounterActive(EncounterObject encounter, bool active)
    {
        // Deactivating only clears the flag; spawned creatures and Started are untouched.
        encounter.Active = active;
        if (active)
            SpawnIfAppropriate(encounter, null, -1f, partyFallback: true);
    }

    /// <summary>
    /// Set an encounter's difficulty from the <c>value</c> column of a row of <c>encdifficulty.2da</c>.
    /// </summary>
    public void SetEncounterDifficulty(EncounterObject encounter, int row)
    {
        TwoDATable? table = Data.TryGet2DA("encdifficulty");
        if (table is not null && row >= 0 && row < table.RowCount)
            encounter.Difficulty = (int)(table.GetFloat(row, "value") ?? encounter.Difficulty);
    }

    /// <summary>
    /// A party member used an item: a campaign forfeit condition against item use, or against using from
    /// the quick bar an item whose <c>itemtype</c> isn't 20.
    /// </summary>
    private void ForfeitOnItemUse(CreatureObject user, ItemObject item, bool fromBar)
    {
        if (!ForfeitArmed(user))
            return;
        int violation;
        // Only one violation is reported: flag 2 is checked first and wins over 128.
        if ((Campaign.ForfeitConditions & ForfeitNoItems) != 0)
            violation = ForfeitNoItems;
        else if (fromBar && (Campaign.ForfeitConditions & ForfeitNoItemButShield) != 0
            && item.BaseInt(Data, "itemtype") != ShieldItemType)
            violation = ForfeitNoItemButShield;
        else
            return;

        ForfeitViolated(user, violation, $"used {item.TemplateResRef}");
    }

    /// <summary>
    /// A party member equipped an item: the campaign forfeit conditions on the two weapon slots
    /// (any weapon, anything but the Dxun sword, a ranged weapon, a lightsaber) and on the body slot.
    /// </summary>
    internal void ForfeitOnEquip(CreatureObject creature, ItemObject item, int slot)
    {
        if (!ForfeitArmed(creature))
            return;
        int conditions = Campaign.ForfeitConditions;
        int violation = 0;
        bool weaponSlot = slot is InventorySlots.RightWeapon or InventorySlots.LeftWeapon;
        if (weaponSlot)
        {
            // The flags are checked in this order and the first match is the one reported.
            if ((conditions & ForfeitNoWeapons) != 0)
                violation = ForfeitNoWeapons;
            else if ((conditions & ForfeitDxunSwordOnly) != 0
                && !item.Tag.Equals(ForfeitDxunSwordTag, StringComparison.OrdinalIgnoreCase))
                violation = ForfeitDxunSwordOnly;
            else if ((conditions & ForfeitNoRanged) != 0
                && item.BaseInt(Data, "rangedweapon").GetValueOrDefault() != 0)
                violation = ForfeitNoRanged;
            else if ((conditions & ForfeitNoLightsaber) != 0 && CombatRules.IsLightsaber(item))
                violation = ForfeitNoLightsaber;
        }
        else if (slot == InventorySlots.Body && (conditions & ForfeitNoArmor) != 0)
            violation = ForfeitNoArmor;

        if (violation != 0)
            ForfeitViolated(creature, violation, $"equipped {item.TemplateResRef} in slot {slot}");
    }

    private void ForfeitOnForcePower(CreatureObject caster, int spell)
    {
        if (ForfeitArmed(caster) && (Campaign.ForfeitConditions & ForfeitNoForcePowers) != 0)
            ForfeitViolated(caster, ForfeitNoForcePowers, $"ordered Force power {spell}");
    }

    /// <summary>
    /// Creatures outside the party never trigger a forfeit, and conditions of zero turn the whole
    /// check off.
    /// </summary>
    private bool ForfeitArmed(CreatureObject creature)
        => Campaign.ForfeitConditions != 0 && creature.PartyMemberFlag;

    /// <summary>
    /// Record the violated forfeit condition on the campaign, log it and signal the creature's area with
    /// the forfeit violation user-defined event.
    /// </summary>
    private void ForfeitViolated(CreatureObject creature, int violation, string what)
    {
        // Only the latest violation is kept; each one overwrites the one before.
        Campaign.LastForfeitViolation = violation;
        Log($"[forfeit] {creature} {what}: violation 0x{violation:x} (conditions 0x{Campaign.ForfeitConditions:x}) at {Time:0.000} s");
        // The violation is recorded and logged even when the creature's area id does not resolve
        // to an area.
        if (Get(creature.AreaId) is { Kind: ObjectKind.Area } area)
            SignalUserDefined(area, ForfeitViolationEvent);
    }
}
