/*
 * Handles positional sounds, object and trigger traps, mines that blast locks, scans of objects
 * inside encounters and triggers, placeable animation lookups, soundset barks and periodic trap
 * detection. Sounds are only announced through events such as SoundPlayed and SoundSetLineSpoken,
 * and listeners do the playing. Traps are armed from GFF data and traps.2da, set off by
 * FireObjectTrap or EnterTrap, and removed through DeleteStyle and PostDestroyEvent. A mine set on
 * a door or placeable links to its own trigger through BlastMine, and ExplodeBlastMine is the one
 * place that trigger is removed and destroyed. ObjectInPersistent keeps a sorted object list per
 * area and a cursor per persistent object, so a call with first set must come before the calls
 * that continue the walk.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Numerics;
using System.Text;
using Pelbenia.Core.Audio;
using Pelbenia.Core.Formats.Audio;
using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Formats.Mdl;
using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Game;
using Pelbenia.Core.Scripting;
using Pelbenia.Core.Diagnostics;

namespace Pelbenia.Core.World;

public sealed partial class GameWorld
{
    /// <summary>
    /// Returns the loaded file's duration in seconds, or 0 when resRef is empty or the file can't
    /// be loaded. Vocal streams go through LoadSound and other sounds through LoadSample; variance
    /// is only written to the trace.
    /// </summary>
    public float PlaySoundAt(string resRef, Vector3 position, SoundGroup group, GameObject? source, string why,
                             bool twoD = false, string? hook = null, float? variance = null)
    {
        if (string.IsNullOrEmpty(resRef)) return 0;
        SoundFile? file = IsVocalStream(resRef) ? LoadSound(resRef) : LoadSample(resRef);
        if (Trace) Log($"[trace] {Time:0.00}s sound {resRef} ({group}) {why}{(source == null ? "" : $" for {source}")}{(file == null ? ": missing" : $", {file.Duration:0.000} s")}" +
                                                      $" at ({position.X:0.00}, {position.Y:0.00}, {position.Z:0.00}){(hook == null ? "" : " or " + hook)}{(variance == null ? "" : $", variance {variance:0.##}")}");
        if (file == null) return 0;
        // The world plays nothing itself: the event carries the file, position, group, source, 2D
        // flag and hook to whoever is subscribed.
        SoundPlayed?.Invoke(new SoundAtPosition(resRef, file, position, group, source, twoD, hook));
        return file.Duration;
    }

    public void PlayDestroyedSound(SituatedObject obj)
        => PlayObjectSound(obj, "destroyed");

    /// <summary>The row's <c>transition1</c>/<c>transition2</c> sound, if it has one.</summary>
    public void PlayPlaceableTransitionSound(PlaceableObject placeable, int row)
    {
        // Rows without a transition column give null, and then no sound plays.
        string? column = ObjectSoundRules.TransitionColumn(row);
        if (column != null) PlayObjectSound(placeable, column);
    }

    /// <summary>
    /// An explicit row overrides the object's own row, and the column name is also passed as the
    /// trace reason.
    /// </summary>
    internal float PlayObjectSound(GameObject obj, string column, int? row = null)
        => PlaySoundAt(ObjectSoundRules.Sound(Data, row ?? ObjectSoundRules.Row(Data, obj), column),
                       ObjectSoundRules.SoundPosition(obj), SoundGroup.SingleShotPositional, obj, column);

    /// <summary>
    /// Point the placeable trap loader at <c>traps.2da</c>. Each placeable keeps its own loader.
    /// </summary>
    public void LoadObjectTrap(SituatedObject obj, GffStruct source)
    {
        // Trap fields load first, so the script check below sees the object's own script before it
        // is replaced.
        obj.LoadTrapFields(source);

        // A missing or "default" script becomes the trapscript of the object's traps row, or an
        // empty string when the table or cell is absent.
        string? script = obj.Script("OnTrapTriggered");
        if (script is null || script.Equals("default", StringComparison.OrdinalIgnoreCase))
            obj.Scripts["OnTrapTriggered"] = Data.TryGet2DA("traps")?.GetString(obj.TrapType, "trapscript") ?? "";
    }

    /// <summary>
    /// Deferred, so the trap fires after the calling code finishes rather than inside it.
    /// </summary>
    public void PostObjectTrapEvent(SituatedObject obj, GameObject caller, bool force = false)
        => Defer(() => FireObjectTrap(obj, caller, force));

    /// <summary>
    /// Run a placeable's trap.
    /// </summary>
    public void FireObjectTrap(SituatedObject obj, GameObject caller, bool force = false)
    {
        // Destroyed or unarmed objects do nothing, and creatures immune to traps never set one
        // off, even when forced.
        if (obj.Destroyed || !obj.TrapFlag) return;
        if (caller is CreatureObject creature && IsImmune(creature, ImmunityTypes.Trap, null))
            return;

        // Unless forced, a caller at reputation 90 or more, or in the object's faction, is
        // ignored; a caller of another faction at 89 sets it off.
        if (!force && (Factions.Reputation(this, obj, caller) >= 90
            || Factions.FactionOf(this, obj) == Factions.FactionOf(this, caller)) )
            return;

        if (caller is CreatureObject player)
            SendFeedback(player, Data.Tlk.GetString(TriggeredMineStrRef), false);

        // The triggerer and last-entered ids are set before the event, so the OnTrapTriggered
        // script can read them.
        obj.LastTrapTriggerer = caller.Id;
        obj.LastEntered = caller.Id;
        FireEvent(obj, "OnTrapTriggered", null);

        // A one-shot trap is disarmed after its event fires. The object's mine trigger is blown up
        // in either case.
        if (obj.TrapOneShot) obj.TrapFlag = false;

        ExplodeBlastMine(obj);
    }

    /// <summary>
    /// Deferred, and the state is checked again when it runs, because the object may be destroyed
    /// or disarmed in between.
    /// </summary>
    public void SetObjectTrapDisabled(SituatedObject obj, uint caller)
        => Defer(() =>
        {
            if (obj.Destroyed || !obj.TrapFlag) return;
            obj.TrapFlag = false;
            obj.LastTrapDisarmer = caller;
            FireEvent(obj, "OnDisarm", null);
        });

    /// <summary>
    /// Options value 0 gives -5, 2 gives +5, and any other value, including ones outside 0–2, gives
    /// 0.
    /// </summary>
    public int DifficultyModifier => Data.Options.Game.Difficulty switch
    {
        0 => -5,       // DIFFICULTY_EASY
        2 => 5,        // DIFFICULTY_HARD
        _ => 0,        // DIFFICULTY_NORMAL
    };


    /// <summary>
    /// traps rows that count as blast kits: 3–8, 14–16, 19–22 and 25–26. Row 9 or 23, for example,
    /// is false.
    /// </summary>
    public static bool IsBlastRow(int row) => row is >= 3 and <= 8 or >= 14 and <= 16 or >= 19 and <= 22 or >= 25 and <= 26;

    /// <summary>
    /// Bonus added to the blast roll in BlastLock; unlisted rows, including blast rows 3, 6 and 14,
    /// add 0.
    /// </summary>
    public static int MineStrength(int row) => row switch
    {
        4 or 7 or 15 => 3,
        5 or 8 or 16 or 19 or 21 or 25 => 9,
        20 or 22 or 26 => 12,
        _ => 0,
    };

    /// <summary>
    /// Whether the leader can blast this object: the target is a locked door or a locked
    /// placeable and the leader has Demolitions.
    /// </summary>
    public bool OffersBlast(GameObject target, CreatureObject leader)
        => IsTsl && target is SituatedObject situated && !situated.NotBlastable
            && target is (DoorObject or PlaceableObject)
            && (target is DoorObject { Locked: true } || target is PlaceableObject { Locked: true })
            && !InRestrictMode && CharacterRules.HasSkill(this, leader, Skill.Demolitions);

    /// <summary>
    /// The kits <see cref="OffersBlast"/> says are usable: each with the index of the
    /// property the cast goes through.
    /// </summary>
    public void BlastKits(GameObject target, CreatureObject leader, List<(ItemObject Kit, int Property)> into)
    {
        // The list is cleared first so callers can reuse it, and it stays empty when OffersBlast
        // is false.
        into.Clear();
        if (!OffersBlast(target, leader)) return;

        TwoDATable baseItems = Data.Get2DA("baseitems");
        foreach (ItemObject item in RepositoryOf(leader))
        {
            // Skips destroyed and plot items and any item whose baseitems itemtype is not 28.
            if (item.Destroyed || item.Plot || baseItems.GetInt(item.BaseItem, "itemtype") != 28) continue;
            // Only the item's first trap property is looked at; the kit counts only when that
            // property's subtype is a blast row.
            int property = item.Properties.FindIndex(p => p.Property == ItemPropertyRows.Trap);
            if (property >= 0 && IsBlastRow(item.Properties[property].Subtype))
                into.Add((item, property));
        }
    }

    /// <summary>
    /// True only when UseItem returns 1; the item is used on the target at the target's position.
    /// </summary>
    public bool OrderBlast(CreatureObject leader, ItemObject kit, int property, GameObject target)
        => UseItem(leader, kit, property, target, target.Position) == 1;

    /// <summary>
    /// Prime the object as a one-shot mine from its <c>traps</c> row, create its mine trigger and,
    /// for a blast, blast the lock 3 seconds later.
    /// </summary>
    internal void TrapObjectWithMine(CreatureObject setter, SituatedObject obj, int trapType, int settingTotal, bool blast)
    {
        // An object that is already trapped keeps its trap, and no second mine is created.
        if (obj.TrapFlag) return;
        TwoDATable traps = Data.Get2DA("traps");
        obj.TrapFlag = true;
        obj.TrapType = trapType;
        obj.Scripts["OnTrapTriggered"] = traps.GetString(trapType, "trapscript") ?? "";
        // DCs are the setting total plus the row's modifier; a total of 25 with detectdcmod 5
        // gives 30, and a missing cell adds 0.
        obj.TrapDetectDC = settingTotal + (traps.GetInt(trapType, "detectdcmod") ?? 0);
        obj.TrapDisarmDC = settingTotal + (traps.GetInt(trapType, "disarmdcmod") ?? 0);
        obj.TrapDisarmable = false;
        obj.TrapDetectable = true;
        obj.TrapOneShot = true;
        obj.TrapSetterRank = CharacterRules.SkillRank(this, setter, Skill.Demolitions);

        // The trigger is made at the object's position with a callback that does nothing; its id
        // is kept in BlastMine so ExplodeBlastMine can find it later.
        TriggerObject trigger = MineTrigger(setter, trapType, obj.Position, 1, _ => { });
        obj.BlastMine = trigger.Id;
        RaiseSpawned(trigger);
        if (Trace) Log($"[trace] {Time:0.00}s {setter} traps {obj} with mine row {trapType}{(blast ? $", blast in {3f}s" : "")}");

        if (blast)
        {
            // Only the setter's id is captured, so BlastLock looks the setter up again after the
            // delay and copes with it being gone.
            uint setterId = setter.Id;
            int strength = MineStrength(trapType);
            After(BlastDelay, () => BlastLock(obj, setterId, strength));
        }
    }

    /// <summary>
    /// Blast a door's or placeable's lock: the Demolitions rank (halved on a door, a twentieth on
    /// a placeable) + 20 + the kit's strength against the lock DC.
    /// </summary>
    internal void BlastLock(SituatedObject obj, uint setterId, int strength)
    {
        // Stops when the object is destroyed or its trap has been cleared during the delay, for
        // instance by being set off or disarmed.
        if (obj.Destroyed || !obj.TrapFlag) return;

        CreatureObject? setter = Get<CreatureObject>(setterId);
        // A setter that no longer exists counts as rank 0.
        int rank = setter == null ? 0 : CharacterRules.SkillRank(this, setter, Skill.Demolitions);
        bool door = obj is DoorObject;
        // Integer division: a door with rank 10 and strength 9 rolls 5 + 20 + 9 = 34, and a
        // placeable with the same numbers rolls 0 + 20 + 9 = 29. A roll equal to the DC succeeds.
        int roll = (door ? rank / 2 : rank / 20) + 20 + strength;
        int openDc = OpenLockDC(obj);
        bool unlocked = roll >= openDc;
        if (Trace) Log($"[trace] {Time:0.00}s blast on {obj}: {roll} vs lock DC {openDc} → {(unlocked ? "success" : "failure")}");

        if (unlocked)
        {
            // A door opens only after BlastOpenDelay and is checked again for destruction first; a
            // placeable is unlocked at once.
            if (obj is DoorObject blasted)
            {
                // The hole takes a second to blow before it opens.
                After(BlastOpenDelay, () =>
                {
                    if (blasted.Destroyed) return;
                    blasted.Locked = false;
                    OpenDoor(blasted, blasted, 1);
                });
            }
            else if (obj is PlaceableObject placeable) placeable.Locked = false;

            // OnUnlock is deferred and skipped if the object is destroyed before it runs.
            Defer(() => { if (!obj.Destroyed) FireEvent(obj, "OnUnlock", null); });
        }

        // For a door, custom tokens 1–6 hold the result text, roll, the fixed 20, rank, strength
        // and DC, and are then substituted into the blast line. A placeable only sends the mine
        // message to the setter.
        if (door)
        {
            Campaign.CustomTokens[1] = Data.Tlk.GetString(unlocked ? BlastSucceededStrRef : BlastFailedStrRef);
            Campaign.CustomTokens[2] = roll.ToString();
            Campaign.CustomTokens[3] = "20";
            Campaign.CustomTokens[4] = rank.ToString();
            Campaign.CustomTokens[5] = strength.ToString();
            Campaign.CustomTokens[6] = openDc.ToString();
            Feedback(SubstituteTokens(Data.Tlk.GetString(BlastLineStrRef)), false);
        }
        else if (setter != null) SendFeedback(setter, Data.Tlk.GetString(TriggeredMineStrRef), false);

        // The trap is cleared whether or not the lock opened, and then the mine trigger goes off.
        obj.LastTrapTriggerer = setterId;
        obj.TrapFlag = false;
        ExplodeBlastMine(obj);
    }

    /// <summary>
    /// Blow the object's own mine trigger up: it is taken off the trap list and destroyed here.
    /// </summary>
    private void ExplodeBlastMine(SituatedObject obj)
    {
        // Only a live mine is removed. BlastMine is reset to Invalid in every case, so later calls
        // do nothing.
        if (Get<TriggerObject>(obj.BlastMine) is { Destroyed: false } mine)
        {
            _traps.Remove(mine);
            ExplodeOnDelete(mine);
            PostDestroyEvent(mine, 0f, obj.Id);
        }

        obj.BlastMine = Invalid;
    }

    /// <summary>Next object with the given type bit inside a persistent encounter or trigger; only zone 0 is scanned.
    /// Objects without a known area take no part.</summary>
    public GameObject? ObjectInPersistent(bool first, uint persistent, int type, int zone)
    {
        // The `!= false` test also catches a missing object. A persistent object with no area, or
        // whose area id isn't an Area object, finds nothing.
        GameObject? persistentObject = Get(persistent);
        if (persistentObject?.Destroyed != false || persistentObject.AreaId == 0 || Get(persistentObject.AreaId) is not { Kind: ObjectKind.Area }) return null;
        // Objects that are neither encounters nor triggers with an area give no range, and any
        // zone other than 0 gives null.
        if (!PersistentRange(persistentObject, out float minX, out float maxX) || zone != 0) return null;

        List<GameObject> scan;
        int index;
        // A first call rebuilds the area's list sorted by X and skips objects left of minX; if all
        // of them are left of it, the cursor is put at the end.
        if (first)
        {
            scan = FillPersistentScanList(persistentObject.AreaId);
            index = 0;
            while (index < scan.Count && scan[index].Position.X < minX) index++;
            if (index == scan.Count)
            {
                _persistentCursors[persistentObject.Id] = index;
                return null;
            }
        }
        else
        {
            // A continuing call reuses the area's cached list, which another persistent object's
            // first call may have rebuilt, and starts from this object's cursor or from 0.
            scan = _persistentScanLists.TryGetValue(persistentObject.AreaId, out List<GameObject>? cached)
                ? cached : FillPersistentScanList(persistentObject.AreaId);
            index = _persistentCursors.TryGetValue(persistentObject.Id, out int cursor) ? cursor : 0;
            if (index >= scan.Count) return null;
        }

        // The list is sorted by X, so the first matching candidate past maxX ends the walk. The
        // cursor then goes back to 0, so a further continuing call starts from the head of the
        // list.
        for (; index < scan.Count; index++)
        {
            GameObject candidate = scan[index];
            if (candidate.Destroyed || !MatchesPersistentType(candidate, type)) continue;
            if (candidate.Position.X > maxX)
            {
                _persistentCursors[persistentObject.Id] = 0;
                return null;
            }
            // Only points inside the shape count. Party members are skipped below 1 hit point, and
            // other creatures are skipped when IsDead is set.
            if (PersistentContains(persistentObject, candidate.Position)
                && (candidate is not CreatureObject vetted
                    || !(IsPartyMember(vetted) ? vetted.CurrentHitPoints < 1 : vetted.IsDead)))
            {
                // The cursor moves just past the returned object, so the next call resumes after
                // it.
                _persistentCursors[persistentObject.Id] = index + 1;
                return candidate;
            }
        }

        _persistentCursors[persistentObject.Id] = scan.Count;
        return null;
    }

    /// <summary>
    /// 32767 matches any object with a nonzero type bit and 0 matches nothing; other values must
    /// equal the bit exactly and are not used as a mask.
    /// </summary>
    private static bool MatchesPersistentType(GameObject obj, int type)
        => type == 32767 ? ObjectTypeBit(obj) != 0 : type != 0 && ObjectTypeBit(obj) == type;

    /// <summary>The min/max X bounds the scan walks.</summary>
    private static bool PersistentRange(GameObject obj, out float minX, out float maxX)
    {
        // Inverted start values. A trigger whose polygon has no vertices keeps them, and then the
        // first scan skips every object and finds nothing.
        minX = float.MaxValue;
        maxX = float.MinValue;
        if (obj is EncounterObject encounter)
        {
            minX = encounter.BoundsMin.X;
            maxX = encounter.BoundsMax.X;
            return true;
        }
        if (obj is not TriggerObject { Area: { } area }) return false;
        foreach (Vector2 vertex in area.Polygon)
        {
            minX = MathF.Min(minX, vertex.X);
            maxX = MathF.Max(maxX, vertex.X);
        }
        return true;
    }

    /// <summary>
    /// Containment is tested on X and Y only, so height is ignored.
    /// </summary>
    private static bool PersistentContains(GameObject obj, Vector3 point) => obj switch
    {
        EncounterObject encounter => encounter.Contains(new Vector2(point.X, point.Y)),
        TriggerObject { Area: { } area } => area.Contains(new Vector2(point.X, point.Y)),
        _ => false,
    };

    private List<GameObject> FillPersistentScanList(uint area)
    {
        // Each area keeps one list that is cleared and refilled, so a continuing scan of another
        // persistent object in that area sees the new contents.
        if (!_persistentScanLists.TryGetValue(area, out List<GameObject>? list))
            _persistentScanLists[area] = list = [];
        list.Clear();
        // Leaves out destroyed objects, modules, areas and items held by a possessor.
        foreach (GameObject candidate in _objects.Values)
            if (candidate.AreaId == area && !candidate.Destroyed
                && candidate.Kind is not (ObjectKind.Module or ObjectKind.Area)
                && (candidate is not ItemObject { Possessor: not Invalid }))
                list.Add(candidate);
        list.Sort(ByX);
        return list;
    }

    public float PlaceableAnimationLength(PlaceableObject placeable, int id)
    {
        // When an override is set, it alone decides the length.
        if (PlaceableAnimationLengthOverride is { } lengthOverride) return lengthOverride(placeable, id);
        string? clip = PlaceableClipName(id);
        // Gives 0 when the id has no animations row, the row has no name, or the model lacks that
        // clip.
        MdlAnimation? animation = clip == null ? null : FindAnimation(placeable.Model, clip, true);
        return animation?.Length ?? 0f;
    }

    public Func<PlaceableObject, int, float>? PlaceableAnimationLengthOverride { get; set; }

    public string? PlaceableClipName(int id)
        => AnimationIds.PlaceableRow(id) is { } row ? PlaceableRowName(row) : null;

    public string? PlaceableRowName(int row) => Data.TryGet2DA("animations")?.GetString(row, "name");

    /// <summary>
    /// True for an id in 1000-1127 or 1200-1327; otherwise the row's <c>fireforget</c> column,
    /// false for an id without a row.
    /// </summary>
    public bool IsPlaceableFireForget(int id)
    {
        // Outside the two fixed ranges, a missing animations table or row gives false.
        if (id is not (>= 1200 and <= 1327 or >= 1000 and <= 1127))
            return AnimationIds.PlaceableRow(id) is { } row
                && Data.TryGet2DA("animations")?.GetInt(row, "fireforget") == 1;
        return true;
    }

    public event Action<SoundObject>? SoundObjectChanged;

    internal void RaiseSoundObjectChanged(SoundObject sound) => SoundObjectChanged?.Invoke(sound);

    public event Action<SoundSetLine>? SoundSetLineSpoken;
    public event Action<CreatureObject>? SoundSetLineCut;

    internal void CutSoundSetLine(CreatureObject speaker)
    {
        if (Trace) Log($"[trace] {Time:0.00}s soundset line of {speaker} cut by the skip");
        SoundSetLineCut?.Invoke(speaker);
    }

    /// <summary>
    /// The leader speaks on the player chat group, and every other creature speaks on a vocals
    /// group chosen by size.
    /// </summary>
    public SoundGroup SoundSetGroup(CreatureObject speaker)
        => ReferenceEquals(speaker, Leader) ? SoundGroup.PlayerChat : CreatureVocalsGroup(speaker);

    /// <summary>The creature vocals group, by the creature's size.</summary>
    public SoundGroup CreatureVocalsGroup(CreatureObject speaker)
        => CharacterSheet.CreatureSize(this, speaker) >= 4
            ? SoundGroup.LargeCreatureVocals : SoundGroup.SmallCreatureVocals;

    /// <summary>
    /// Play one of the 28 sounds of the speaker's soundset. Server calls without a leader or from
    /// outside the leader's earshot are refused, and so is a dead speaker for anything but the
    /// dying sound (16). `group` picks how the sound is emitted.
    /// </summary>
    public bool PlaySoundSet(CreatureObject speaker, int index, SoundSetSource source, SoundGroup? group = null)
    {
        // Indexes run from 1 to 28 and are turned into 0-based slots below. A destroyed speaker is
        // refused unless it is dead, and a dead one may only use 16.
        if (index is < 1 or > 28 || (speaker.Destroyed && !speaker.IsDead)) return false;
        if (speaker.IsDead && index != 16) return false;
        // Server barks need a leader within 30 units, compared as squared distances.
        if (source == SoundSetSource.Server && (Leader is not { } from
            || Vector3.DistanceSquared(from.Position, speaker.Position) > 30f * 30f))
            return false;

        string? sound = SoundSetSound(speaker, index - 1);
        if (sound == null) return false;
        // SoundSetSpoken fires before loading, so listeners hear of the line even when the file
        // turns out to be missing.
        SoundSetSpoken?.Invoke(speaker, sound);
        SoundFile? file = LoadSound(sound);
        SoundGroup emit = group ?? SoundSetGroup(speaker);
        if (Trace) Log($"[trace] {Time:0.00}s soundset {index} of {speaker}: {sound} ({emit}){(file == null ? ": missing" : $", {file.Duration:0.000} s")}");
        if (file == null) return false;
        SoundSetLineSpoken?.Invoke(new SoundSetLine(speaker, index, sound, file, emit));
        // A conversation that is still running is told about the line.
        if (Conversation is { Ended: false } conversation)
            conversation.NoteSoundSetLine(speaker);
        return true;
    }

    /// <summary>
    /// CrtRand modulo n, giving 0 to n-1; n must be positive.
    /// </summary>
    private int Rand(int n) => BasicFunctions.CrtRand(Random) % n;

    private void BattleCryOnCombatEntry(CreatureObject creature)
    {
        // Only creatures outside the party that are not PCs bark, on a roll of 0–2 out of 10 (3 in
        // 10), picking soundset 1–5.
        if (IsPartyMember(creature) || creature.IsPC || Rand(10) >= 3) return;
        PlaySoundSet(creature, 1 + Rand(5), SoundSetSource.Server);
    }

    internal void BattleCryOnAttackOrder(CreatureObject attacker)
    {
        // Only party members bark, on a 1 in 10 roll.
        if (!IsPartyMember(attacker) || Rand(10) != 0) return;
        PlaySoundSet(attacker, 1 + Rand(5), SoundSetSource.Server);
    }

    internal bool BeginUnlockBark(CreatureObject creature)
    {
        // A 20% chance of sound 23. The result tells whether a bark was tried, not whether it
        // played.
        if (Rand(100) >= 20) return false;
        PlaySoundSet(creature, 23, SoundSetSource.Server);
        return true;
    }

    internal bool UnlockResultBark(CreatureObject creature, bool success)
    {
        // Failure always barks with 24; success barks with 25 only 20% of the time.
        if (success && Rand(100) >= 20) return false;
        PlaySoundSet(creature, success ? 25 : 24, SoundSetSource.Server);
        return true;
    }

    public IReadOnlyList<TriggerObject> Traps => _traps;

    /// <summary><c>LoadTrapInfo</c>: the trap's fields and its <c>traps.2da</c> modifiers, allowed to be absent.</summary>
    public void LoadTrap(TriggerObject trap, GffStruct source)
    {
        // Defaults: type 255, one-shot on, not detectable or disarmable, no key, faction 0 and
        // creator Invalid.
        trap.TrapType = source.GetInt("TrapType", 255);
        trap.TrapOneShot = source.GetBool("TrapOneShot", true);
        trap.TrapDetectable = source.GetBool("TrapDetectable", false);
        trap.TrapDisarmable = source.GetBool("TrapDisarmable", false);
        trap.KeyName = source.GetString("KeyName", "");
        trap.AutoRemoveKey = source.GetBool("AutoRemoveKey", false);
        trap.Faction = source.GetInt("Faction", 0);
        trap.CreatorId = (uint)source.GetInteger("CreatorId", Invalid);
        trap.SetByPlayerParty = source.GetBool("SetByPlayerParty", false);
        if (IsTsl) trap.OwnerDemolitions = source.GetInt("OwnerDemolitions", 0);
        TwoDATable? traps = Data.TryGet2DA("traps");
        // Here the DCs are only the row's modifiers, or 0 when the table or cell is missing.
        trap.DetectDC = traps?.GetInt(trap.TrapType, "detectdcmod") ?? 0;
        trap.DisarmDC = traps?.GetInt(trap.TrapType, "disarmdcmod") ?? 0;
        string? script = trap.Script("OnTrapTriggered");
        if (script is null || script.Equals("default", StringComparison.OrdinalIgnoreCase))
            trap.Scripts["OnTrapTriggered"] = traps?.GetString(trap.TrapType, "trapscript") ?? "";
    }

    /// <summary>Hostile to the viewer: another faction and a reputation below 90.</summary>
    public bool TrapHostileTo(TriggerObject trap, GameObject viewer)
        => trap.Faction != Factions.FactionOf(this, viewer) && Factions.Reputation(this, trap, viewer) < 90;

    /// <summary>
    /// The viewer knows the trap's position: it found it itself or it is not hostile to it.
    /// </summary>
    public bool TrapKnownTo(TriggerObject trap, GameObject viewer)
        => trap.DetectedBy.Contains(viewer.Id) || !TrapHostileTo(trap, viewer);

    /// <summary>
    /// Immune creatures are spared, and in TSL so are creatures with the mine immunity feat and
    /// party members of a leader with the point guard feat; the creator's faction and friends are spared too.
    /// </summary>
    public bool TrapAffects(TriggerObject trap, CreatureObject creature, bool force = false)
    {
        // Immunity is checked before force, so a forced trap still spares immune creatures.
        if (IsImmune(creature, ImmunityTypes.Trap, null)) return false;
        if (IsTsl && (creature.HasFeat(MineImmunityFeat) || IsPartyMember(creature) && Leader is { } point && point.HasFeat(PointGuardFeat)))
            return false;
        // The creator creature is used when it still exists, otherwise the trap itself, for the
        // reputation check.
        GameObject owner = (GameObject?)Get<CreatureObject>(trap.CreatorId) ?? trap;
        // Force skips only the faction and reputation test. Against another faction, reputation 10
        // is affected and 11 is spared.
        return force || trap.Faction != Factions.FactionOf(this, creature) && Factions.Reputation(this, creature, owner) <= 10;
    }

    /// <summary>
    /// A creature entering a trap. A matching key from the creature's inventory or equipment
    /// disarms the trap (and is destroyed when the trap removes keys); otherwise the trap fires.
    /// </summary>
    public void EnterTrap(TriggerObject trap, CreatureObject creature, bool force = false)
    {
        if (trap.Destroyed || !trap.IsTrap || !TrapAffects(trap, creature, force)) return;

        ItemObject? key = null;
        if (trap.KeyName.Length > 0)
        {
            // The first inventory match is used, but a matching equipped item replaces it, and the
            // last equipped match wins.
            foreach (ItemObject item in RepositoryOf(creature))
                if (!item.Destroyed && item.Tag.Equals(trap.KeyName, StringComparison.OrdinalIgnoreCase)) { key = item; break; }
            foreach (ItemObject item in creature.Equipment.Values)
                if (!item.Destroyed && item.Tag.Equals(trap.KeyName, StringComparison.OrdinalIgnoreCase)) key = item;
        }

        if (key != null)
        {
            // The key is detached before it is destroyed.
            if (trap.AutoRemoveKey)
            {
                ItemRules.Detach(key, this);
                Destroy(key);
            }
            // Disarming by key fires OnDisarm, takes the trap off the trap list and posts its
            // destruction at once.
            trap.LastDisarmed = creature.Id;
            FireEvent(trap, "OnDisarm", null);
            _traps.Remove(trap);
            ExplodeOnDelete(trap);
            PostDestroyEvent(trap, 0f, trap.Id);
            return;
        }

        // Without a key, feedback comes first, then the trap event, then the enter event. A trap
        // that is not one-shot stays armed and on the list.
        SendFeedback(creature, Data.Tlk.GetString(TriggeredMineStrRef), false);
        FireEvent(trap, "OnTrapTriggered", null);
        FireEvent(trap, "ScriptOnEnter", null);
        if (trap.TrapOneShot)
        {
            ExplodeOnDelete(trap);
            PostDestroyEvent(trap, 0f, trap.Id);
        }
    }

    /// <summary>
    /// DeleteStyle 1 marks the later destruction as an explosion.
    /// </summary>
    private static void ExplodeOnDelete(TriggerObject trap) => trap.DeleteStyle = 1;

    /// <summary>
    /// Deferred, and skipped if the trap is destroyed before it runs.
    /// </summary>
    private void PostDisarmedEvent(TriggerObject trap, uint disarmer)
        => Defer(() =>
        {
            if (trap.Destroyed) return;
            trap.LastDisarmed = disarmer;
            FireEvent(trap, "OnDisarm", null);
        });

    public void SetTrapDisabled(TriggerObject trap, uint caller)
    {
        if (trap.Destroyed || !trap.IsTrap) return;
        PostDisarmedEvent(trap, caller);
        // Destruction is posted for MinimumDuration later, with the disarmer as the cause.
        PostDestroyEvent(trap, MinimumDuration, caller);
    }

    public void DetonateMine(TriggerObject trigger, uint caller)
    {
        // Unlike the key path, this does not take the trigger off the trap list.
        if (trigger.Destroyed) return;
        if (Trace) Log($"[trace] DetonateMine: {trigger}");
        ExplodeOnDelete(trigger);
        PostDestroyEvent(trigger, 0f, caller);
    }

    /// <summary>ranges.2da/primaryrange[17] — the radial explosion's radius.</summary>
    private float TrapRadius
        => _trapRadius ?? (_trapRadius = Data.TryGet2DA("ranges")?.GetFloat(17, "primaryrange") ?? 1f).Value;

    /// <summary>
    /// The nearest point of the trap's explosion circle to a stander.
    /// </summary>
    public Vector3 TrapPerimeterPoint(TriggerObject trap, Vector3 from)
    {
        // A stander within 0.01 of the centre (squared 0.0001) gets its own position back.
        // Otherwise the direction is scaled to the radius: with the trap at the origin, radius 2
        // and the stander at (4,0,0), the point is (2,0,0).
        Vector3 delta = from - trap.Position;
        float lengthSquared = delta.LengthSquared();
        return lengthSquared < 0.0001f ? from : trap.Position + delta * (TrapRadius / MathF.Sqrt(lengthSquared));
    }

    /// <summary>
    /// Trap detection, checked per creature at its own interval: fast and at a longer range in a
    /// detect mode, slow otherwise. Party members share detection.
    /// </summary>
    private void UpdateTrapDetection()
    {
        // Nothing to scan when there are no traps.
        if (_traps.Count == 0) return;

        using var _ = Profiler.Scope("World.TrapDetection");
        foreach (GameObject gameObject in Objects)
        {
            if (gameObject is not CreatureObject creature || creature.IsDead) continue;
            int mode = GetDetectMode(creature);
            bool fast = mode != 0;
            // Creatures in a detect mode check every FastTrapDetectionInterval, and others every 3
            // seconds; 1e-6 absorbs float drift.
            double period = fast ? FastTrapDetectionInterval : 3d;
            double next = creature.TrapDetectionTime + period;
            if (Time + 1e-6 < next) continue;
            // Within one period of lateness the schedule keeps its cadence, and beyond that it
            // resets. With period 3, last check 10 and Time 13.5, the next base is 13; at Time 20
            // it is 20.
            creature.TrapDetectionTime = Time - next < period ? next : Time;

            // Range is measured to the explosion perimeter, not the trap centre: 20 in a detect
            // mode, 3 otherwise.
            float detectionRange = fast ? 20f : 3f;
            for (int t = 0; t < _traps.Count; t++)
            {
                TriggerObject trap = _traps[t];
                // Skips traps that are gone, in another area, undetectable, already known to this
                // creature, or not hostile to it.
                if (trap.Destroyed || trap.AreaId != creature.AreaId || !trap.TrapDetectable) continue;
                if (trap.DetectedBy.Contains(creature.Id) || !TrapHostileTo(trap, creature)) continue;
                if (Vector3.DistanceSquared(creature.Position, TrapPerimeterPoint(trap, creature.Position)) > detectionRange * detectionRange) continue;

                // Random.Next's upper bound is exclusive, so the roll is 1–10, plus 10 in modes 1
                // and 2. Flagged traps are found without passing the check.
                int roll = PerceptionRandom.Next(1, 11) + (mode is 1 or 2 ? 10 : 0);
                int rank = CharacterRules.SkillRank(this, creature, Skill.Awareness);
                int dc = TrapDetectDC(trap);
                if (!trap.Flagged && roll + rank < dc) continue;

                bool party = IsPartyMember(creature);
                // Feedback is shown only for unflagged traps, and only to party members or
                // creatures of the leader's faction.
                if (!trap.Flagged && (party || Leader is { } leader && Factions.FactionOf(this, leader) == Factions.FactionOf(this, creature)))
                {
                    Feedback(TrapDetectionLine(TrapDetectedStrRef, creature, trap, roll, rank, dc), true);
                    Feedback(TrapDetectionLine(AwarenessBreakdownStrRef, creature, trap, roll, rank, dc), false);
                }
                AddTrapDetector(trap, creature);
                // A party member's find is added for every party member.
                if (party) foreach (CreatureObject member in PartyMembers)
                    AddTrapDetector(trap, member);
                if (Trace) Log($"[trace] {Time:0.00}s {creature} detected {trap}: {roll} + {rank} vs DC {dc}{(trap.Flagged ? " (flagged)" : "")}");
            }
        }
    }
}
