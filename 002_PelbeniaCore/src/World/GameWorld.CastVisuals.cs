/*
 * Handles several timed and visual parts of combat and casting. It drops queued action groups that
 * aim at a target, and it schedules destroy events that run merged with delayed closures in time
 * and then post order. It decides when a caster walking toward a target may stop and cast. It
 * keeps one block per caster that tracks which cast and conjure visuals are shown and counts them
 * down, raising events for listeners. It also plays spell sounds from the spells table, runs the
 * Force Jump and lightsaber throw effects, and turns HUD Force power orders into cast actions.
 */
using Pelbenia.Core.Audio;
using Pelbenia.Core.Formats.Walkmesh;
using Pelbenia.Core.Game;
using Pelbenia.Core.Scripting;
using System.Numerics;

namespace Pelbenia.Core.World;

public sealed partial class GameWorld
{
    /// <summary>
    /// Marker written into effect object slots and rule inputs where no object is meant; the
    /// lightsaber throw treats a slot holding it as unnamed.
    /// </summary>
    private const uint InvalidObjectId = 0x7F000000;

    /// <summary>
    /// Walks the creature's action groups and judges each by the last visible action of its run. A
    /// group whose action has ActionId 12, 15 or 46 is removed whole if it aims at the target; with
    /// a null target every such group goes. Returns the number of groups removed.
    /// </summary>
    internal int RemoveActionsTargeting(CreatureObject creature, GameObject? target)
    {
        var queue = creature.Actions;
        int removed = 0;
        for (int runs = queue.GroupRuns(), i = 0; i < runs; i++)
        {
            var run = queue.GroupRun(i);
            if (run is null)
            {
                continue;
            }
            var action = ActionQueue.LastVisibleOfRun(run);
            if (action is not { ActionId: 12 or 15 or 46 })
            {
                continue;
            }
            if (target is null || action.TargetObject == target.Id)
            {
                if (Trace)
                {
                    Log($"[trace] {Time:0.000}s {creature} drops the group of its {action.GetType().Name} aimed at {Describe(action.TargetObject)}");
                }
                queue.RemoveGroup(run.Value.GroupId);
                removed++;
                // Removing a group reshapes the run list, so the scan starts again from the first
                // run; the loop's i++ turns -1 back into 0.
                i = -1;
            }
        }
        return removed;
    }

    /// <summary>
    /// Returns the current value, then increments it, so each posted event gets a larger number
    /// that breaks ties between events due at the same time.
    /// </summary>
    internal long NextEventSeq() => _eventSeq++;

    internal IReadOnlyList<PendingDestroy> PendingDestroys => _destroys;

    /// <summary>
    /// A delay that TruncateToMilliseconds brings to zero or less is not queued. It runs as
    /// deferred work with sequence 0 at the current time. Any other delay is queued at Time plus
    /// the truncated seconds.
    /// </summary>
    public void PostDestroyEvent(GameObject obj, float delay, uint caller, ScriptedDestroy? fade = null)
    {
        float seconds = TruncateToMilliseconds(delay);
        if (seconds <= 0f)
        {
            if (Trace)
            {
                Log($"[trace] destroy event for {obj} posted (no delay)");
            }
            // RunDestroy looks the object up by id when it runs, so an object already gone by then
            // is skipped.
            Defer(() => RunDestroy(new PendingDestroy(Time, obj.Id, caller, fade, 0)));
            return;
        }
        _destroys.Add(new PendingDestroy(Time + seconds, obj.Id, caller, fade, NextEventSeq()));
    }

    /// <summary>
    /// Re-queues a destroy at an absolute time with no fade and a fresh sequence number. It
    /// therefore sorts after any event already posted for the same moment.
    /// </summary>
    internal void RestoreDestroyEvent(double time, uint obj, uint caller)
    {
        _destroys.Add(new PendingDestroy(time, obj, caller, null, NextEventSeq()));
    }

    /// <summary>
    /// Cheap test so RunDueEvents can skip the sorting pass when nothing is due.
    /// </summary>
    private bool AnyDueDestroy()
    {
        foreach (var pending in _destroys)
        {
            if (EventDue(pending.Time))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// One pass splits _destroys. Due entries are insertion-sorted into _dueDestroys by time and
    /// then sequence. Entries not yet due are packed toward the front in their old order, and the
    /// leftover tail is cut. Example: due (2.0 s, seq 5), (1.5 s, seq 7), (2.0 s, seq 3) end up as
    /// (1.5, 7), (2.0, 3), (2.0, 5).
    /// </summary>
    private void TakeDueDestroys()
    {
        _dueDestroys.Clear();
        int kept = 0;
        for (int i = 0; i < _destroys.Count; i++)
        {
            var pending = _destroys[i];
            if (EventDue(pending.Time))
            {
                // Due destroys run in time order, ties in post order.
                int at = _dueDestroys.Count;
                while (at > 0 && (_dueDestroys[at - 1].Time > pending.Time
                    || (_dueDestroys[at - 1].Time == pending.Time && _dueDestroys[at - 1].Seq > pending.Seq)))
                {
                    at--;
                }
                _dueDestroys.Insert(at, pending);
            }
            else
            {
                // In-place compaction: kept never passes i, so no entry is overwritten before it
                // is read.
                _destroys[kept++] = pending;
            }
        }
        _destroys.RemoveRange(kept, _destroys.Count - kept);
    }

    /// <summary>
    /// With nothing due, only deferred work runs. Otherwise the due closures and destroys are taken
    /// out and merged pairwise. At each step the earlier time runs first, and the lower sequence
    /// runs first at equal times. Example: a closure at (3.0 s, seq 4) and a destroy at (3.0 s, seq
    /// 2) run destroy first; an exact tie also goes to the destroy.
    /// </summary>
    private void RunDueEvents()
    {
        bool closuresDue = _delayed.Count > 0 && AnyDue(_delayed);
        bool destroysDue = _destroys.Count > 0 && AnyDueDestroy();
        if (!closuresDue && !destroysDue)
        {
            RunDeferred();
            return;
        }
        if (closuresDue)
        {
            TakeDue(_delayed, _dueDelayed);
        }
        if (destroysDue)
        {
            TakeDueDestroys();
        }
        // Deferred work queued while these events run is held until the merge ends. The previous
        // flag is saved and restored so a nested call does not release an outer hold.
        bool held = _holdDeferred;
        _holdDeferred = true;
        try
        {
            int closure = 0;
            int destroy = 0;
            while (closure < _dueDelayed.Count || destroy < _dueDestroys.Count)
            {
                bool closureFirst = destroy >= _dueDestroys.Count || (closure < _dueDelayed.Count
                    && (_dueDelayed[closure].Item1 < _dueDestroys[destroy].Time
                        || (_dueDelayed[closure].Item1 == _dueDestroys[destroy].Time && _dueDelayed[closure].Item4 < _dueDestroys[destroy].Seq)));
                if (closureFirst)
                {
                    var (_, run, self, _) = _dueDelayed[closure++];
                    RunClosure(run, self);
                }
                else
                {
                    RunDestroy(_dueDestroys[destroy++]);
                }
            }
        }
        finally
        {
            _holdDeferred = held;
            _dueDelayed.Clear();
            _dueDestroys.Clear();
        }
        RunDeferred();
    }

    /// <summary>
    /// A missing or already destroyed object drops the event with only a trace line. Otherwise
    /// DestroyEvent gets the object and any fade carried with the event.
    /// </summary>
    private void RunDestroy(PendingDestroy pending)
    {
        var obj = Get(pending.Object);
        if (obj is null || obj.Destroyed)
        {
            if (Trace)
            {
                Log($"[trace] destroy event for #{pending.Object:X} dropped: it is gone");
            }
            return;
        }
        if (Trace)
        {
            Log($"[trace] destroy event: {obj} at {Time:0.000}s");
        }
        DestroyEvent(obj, pending.Fade);
    }

    /// <summary>
    /// Clears the approach's action group, both spell target fields and the paid flag, then
    /// requests idle and sets the party status to EngagedStrRef.
    /// </summary>
    internal void GiveUpCastApproach(CreatureObject caster, int group)
    {
        if (Trace)
        {
            Log($"[trace] {Time:0.000}s {caster}: cast approach given up, no way into range");
        }
        caster.Actions.ClearGroup(group);
        caster.AttemptedSpellTarget = null;
        caster.SpellTarget = null;
        caster.ForcePointsPaid = false;
        RequestIdle(caster, false);
        SetPartyStatus(caster, EngagedStrRef);
    }

    /// <summary>
    /// Always true, so the path-end fallback in CastApproachStop is always enabled.
    /// </summary>
    public static bool CastApproachStopsAtPathEnd() => true;

    /// <summary>
    /// Returns true when the mover may stop and cast. The first test needs a live target in the
    /// same area and a range above topSquared from ApproachPoint. The mover must be within range of
    /// the approach point, with both line checks clear. Otherwise the fallback needs a path of at
    /// least two points, the mover within range of the last waypoint on the ground plane, and clear
    /// lines to it.
    /// </summary>
    internal bool CastApproachStop(CreatureObject mover, GameObject? target, float range, IReadOnlyList<Vector3> path)
    {
        // Both ends of each sight line are raised 1.5 units, so the checks run at eye height
        // rather than at the feet.
        var eye = new Vector3(0, 0, 1.5f);
        var from = mover.Position + eye;
        if (target is { Destroyed: false } && target.AreaId == mover.AreaId)
        {
            var (point, topSquared) = ApproachPoint(mover, target, false);
            if (range > topSquared && Vector3.DistanceSquared(mover.Position, point) <= range * range
                && CastLineClear(from, point + eye, target) && CastLineObjectsClear(mover, from, point + eye))
            {
                return true;
            }
        }
        // Example: range 5 with the mover 3 units across from the final waypoint gives 9 <= 25, so
        // the distance test passes; the Z difference is ignored here.
        return CastApproachStopsAtPathEnd() && path.Count >= 2 && ((mover.Position.X - path[^1].X, mover.Position.Y - path[^1].Y) is var (spanX, spanY)
            && spanX * spanX + spanY * spanY <= range * range)
            // The cast checkpoint tests the walkmesh at the final waypoint's coordinates, before the
            // per-tick height is applied.
            && new Vector3(path[^1].X, path[^1].Y,
                Walkmesh is { } mesh && mesh.TryGetHeight(new Vector2(path[^1].X, path[^1].Y), path[^1].Z, out float height, 0.6f) ? height : path[^1].Z) is var goal
            && CastLineClear(from, goal + eye, null) && CastLineObjectsClear(mover, from, goal + eye);
    }

    /// <summary>
    /// A null or creature target uses a point-to-point sight test. Any other target uses TraceLine
    /// with that target's id, and the line counts as clear when TraceLine returns null.
    /// </summary>
    private bool CastLineClear(Vector3 from, Vector3 to, GameObject? target)
        => target is null or CreatureObject
            ? PointLineOfSight(from, to)
            : TraceLine(from, to, target.Id, 0, false) is null;

    /// <summary>
    /// Without a walkmesh, nothing blocks. Otherwise a walkmesh object blocks only if its bounds
    /// overlap a band of CastApproachBand above and below the start height and it is not an open
    /// door's footprint. The segment is tested with the mover's PersonalSpace as width, and a
    /// negative result means no blocker was found.
    /// </summary>
    private bool CastLineObjectsClear(CreatureObject mover, Vector3 from, Vector3 to)
    {
        if (Walkmesh is not { } mesh) return true;
        float low = from.Z - CastApproachBand, high = from.Z + CastApproachBand;
        return mesh.FirstObjectOnSegment(new Vector2(from.X, from.Y), new Vector2(to.X, to.Y),
                mover.PersonalSpace, handle => mesh.TryGetObjectBounds(handle, out var lo, out var hi)
                    && lo.Z <= high && hi.Z >= low && !IsOpenDoorWalkmesh(handle)) < 0;
    }

    /// <summary>
    /// Scans every world object for a door whose open footprints use this handle, so each call
    /// costs one pass over Objects.
    /// </summary>
    private bool IsOpenDoorWalkmesh(int handle)
    {
        foreach (GameObject item in Objects)
        {
            if (item is DoorObject { Footprints: { } prints } && (prints.Open1 == handle || prints.Open2 == handle))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Raised with the spell's head, hand and ground visual names when cast or conjure visuals
    /// start, and only when at least one name is set.
    /// </summary>
    public event Action<CastVisualStarted>? CastVisual;

    /// <summary>
    /// Carries only the kinds that were actually shown and are now cleared.
    /// </summary>
    public event Action<CreatureObject, CastVisualKinds>? CastVisualsRemoved;

    /// <summary>
    /// Raised when cast visuals start while conjure visuals are still shown.
    /// </summary>
    public event Action<CreatureObject>? ConjureVisualsFade;

    /// <summary>
    /// Linear search by reference; with create set, a missing caster gets a new block appended, so
    /// the result is then never null.
    /// </summary>
    private CastVisualBlock? CastVisualBlockOf(CreatureObject caster, bool create)
    {
        for (int i = 0; i < _castVisualBlocks.Count; i++)
        {
            if (ReferenceEquals(_castVisualBlocks[i].Caster, caster))
            {
                return _castVisualBlocks[i];
            }
        }
        if (!create)
        {
            return null;
        }
        var block = new CastVisualBlock(caster);
        _castVisualBlocks.Add(block);
        return block;
    }

    /// <summary>
    /// Read-only snapshot that never creates a block; null means the caster has no block.
    /// </summary>
    public (float ConjureMs, float CastMs, bool Running, CastVisualKinds Shown)? CastVisualTimers(CreatureObject caster)
    {
        var block = CastVisualBlockOf(caster, false);
        return block is null ? null : (block.ConjureMs, block.CastMs, block.Running, block.Shown);
    }

    /// <summary>
    /// The request is masked by what is shown, so nothing shown means no event. Example: Shown =
    /// Conjure with a request for Both removes and reports Conjure only.
    /// </summary>
    private void RemoveCastVisuals(CastVisualBlock block, CastVisualKinds kinds)
    {
        kinds &= block.Shown;
        if (kinds == 0)
        {
            return;
        }
        block.Shown &= ~kinds;
        if (Trace)
        {
            Log($"[trace] {block.Caster}: {kinds} visuals removed");
        }
        CastVisualsRemoved?.Invoke(block.Caster, kinds);
    }

    /// <summary>
    /// A block is created only for a cast-phase clip. On entering the phase, a conjure clip clears
    /// both visual kinds and plays conjure sounds, which start conjure visuals. Both timers reset
    /// to 5000 ms and stay stopped until CastMessageVisuals sets Running. A non-cast-phase clip
    /// while in the phase leaves it; a repeated cast-phase clip changes nothing.
    /// </summary>
    internal void NoteCastClip(CreatureObject caster, int id, int spell)
    {
        bool castPhase = CastSounds.IsCastPhaseAnimation(id);
        var block = CastVisualBlockOf(caster, create: castPhase);
        if (block is null)
        {
            return;
        }
        if (castPhase && !block.InCastPhase)
        {
            block.InCastPhase = true;
            if (CastSounds.IsConjureClip(id))
            {
                RemoveCastVisuals(block, CastVisualKinds.Both);
                PlayConjureSounds(caster, spell);
            }
            block.ConjureMs = block.CastMs = 5000f;
            block.Running = false;
            return;
        }
        if (!castPhase && block.InCastPhase)
        {
            LeaveCastPhase(block);
        }
    }

    /// <summary>
    /// Visuals whose timers are running stay up to expire on their own; otherwise both kinds are
    /// removed at once.
    /// </summary>
    private void LeaveCastPhase(CastVisualBlock block)
    {
        block.InCastPhase = false;
        if (!block.Running)
        {
            RemoveCastVisuals(block, CastVisualKinds.Both);
        }
    }

    /// <summary>
    /// True when the first queued action is a spell cast with a cast-phase clip and the creature
    /// plays no animation or that clip.
    /// </summary>
    private static bool InCastPhase(CreatureObject caster)
    {
        if (caster.Actions.First?.Value is CastSpellAction { ClipId: { } cast } && CastSounds.IsCastPhaseAnimation(cast))
        {
            return caster.Animation is null || caster.AnimationId == cast;
        }
        return false;
    }

    /// <summary>
    /// Runs backwards so RemoveAt does not skip blocks. A destroyed caster loses its visuals and
    /// block. A running block counts the conjure timer down first, and the cast timer only on later
    /// ticks. Example: dt 0.016 gives 16 ms, so 5000 ms of conjure lasts 313 ticks before the cast
    /// timer starts. A block that is stopped, out of the phase and shows nothing is dropped.
    /// </summary>
    private void UpdateCastVisuals(float dt)
    {
        float ms = dt * 1000f;
        for (int i = _castVisualBlocks.Count - 1; i >= 0; i--)
        {
            var block = _castVisualBlocks[i];
            var caster = block.Caster;
            if (caster.Destroyed)
            {
                RemoveCastVisuals(block, CastVisualKinds.Both);
                _castVisualBlocks.RemoveAt(i);
                continue;
            }
            if (block.InCastPhase && !InCastPhase(caster))
            {
                LeaveCastPhase(block);
            }
            if (block.Running)
            {
                if (block.ConjureMs > 0f)
                {
                    block.ConjureMs -= ms;
                    if (block.ConjureMs <= 0f)
                    {
                        RemoveCastVisuals(block, CastVisualKinds.Conjure);
                    }
                }
                else
                {
                    block.CastMs -= ms;
                    if (block.CastMs <= 0f)
                    {
                        RemoveCastVisuals(block, CastVisualKinds.Cast);
                        block.Running = false;
                    }
                }
            }
            if (!block.Running && !block.InCastPhase && block.Shown == 0)
            {
                _castVisualBlocks.RemoveAt(i);
            }
        }
    }

    /// <summary>The renderer's conjure visual reached its per-creature duration.</summary>
    public void ConjureVisualsFaded(CreatureObject caster)
    {
        // Only clears the Conjure bit and raises no CastVisualsRemoved, so no removal is reported
        // for a visual that has already ended. No block is created.
        var block = CastVisualBlockOf(caster, false);
        if (block is not null)
        {
            block.Shown &= ~CastVisualKinds.Conjure;
        }
    }

    /// <summary>
    /// Replaces any shown cast visuals with fresh ones, asks listeners to fade conjure visuals
    /// still shown, and sets Running so UpdateCastVisuals starts the countdown.
    /// </summary>
    private void CastMessageVisuals(CreatureObject caster, int spell)
    {
        var castBlock = CastVisualBlockOf(caster, create: true)!;
        RemoveCastVisuals(castBlock, CastVisualKinds.Cast);
        StartCastVisuals(caster, spell, conjure: false);
        if ((castBlock.Shown & CastVisualKinds.Conjure) != 0)
        {
            ConjureVisualsFade?.Invoke(caster);
        }
        castBlock.Running = true;
    }

    /// <summary>
    /// With no CastVisual subscriber, it returns before any table read or Shown change. Column
    /// names join a prefix with the part, such as "conjheadvisual" for a conjure. Missing or empty
    /// cells become "", and visuals with no name at all are not shown. The Shown bit is set before
    /// the event is raised.
    /// </summary>
    private void StartCastVisuals(CreatureObject caster, int spell, bool conjure)
    {
        if (CastVisual is null)
        {
            return;
        }
        var spells = Data.Get2DA("spells");
        var prefix = conjure ? "conj" : "cast";
        string Column(string part)
        {
            var name = spells.GetString(spell, prefix + part);
            return name is { Length: > 0 } ? name.ToLowerInvariant() : "";
        }
        var visual = new CastVisualStarted(caster, spell, conjure, Column("headvisual"), Column("handvisual"), Column("grndvisual"));
        if (!visual.Any)
        {
            return;
        }
        if (Trace)
        {
            Log($"[trace] {caster}: {(conjure ? "conjure" : "cast")} visuals of spell {spell}: head '{visual.Head}', hand '{visual.Hand}', ground '{visual.Ground}'");
        }
        var block = CastVisualBlockOf(caster, true);
        if (block is not null)
        {
            block.Shown |= conjure ? CastVisualKinds.Conjure : CastVisualKinds.Cast;
        }
        CastVisual.Invoke(visual);
    }

    /// <summary>
    /// Rows outside the spells table are ignored. A creature caster also gets cast visuals, while
    /// other casters only get sound. The castsound cell, lowercased, plays 1.5 units above the
    /// caster.
    /// </summary>
    public void PlayCastSound(GameObject caster, int spell)
    {
        var spells = Data.Get2DA("spells");
        if (spell < 0 || spell >= spells.RowCount)
        {
            return;
        }
        if (caster is CreatureObject creatureCaster)
        {
            CastMessageVisuals(creatureCaster, spell);
        }
        var name = spells.GetString(spell, "castsound");
        if (name is null || name.Length == 0)
        {
            return;
        }
        PlaySoundAt(name.ToLowerInvariant(), caster.Position + new Vector3(0, 0, 1.5f), SoundGroup.NormalSpellEffects, caster, "castsound", false, null, null);
    }

    /// <summary>
    /// Gives the same visual step as PlayCastSound with the same row check, but plays no sound.
    /// </summary>
    internal void CastMessageWithoutSound(CreatureObject caster, int spell)
    {
        if (spell >= 0 && spell < Data.Get2DA("spells").RowCount)
        {
            CastMessageVisuals(caster, spell);
        }
    }

    /// <summary>
    /// Starts conjure visuals first. It then plays the gendered conjure sound when a column
    /// resolves and its cell is non-empty, and the conjsoundvfx cell when non-empty. Both play at
    /// head height under the "handconjure" tag.
    /// </summary>
    public void PlayConjureSounds(CreatureObject caster, int spell)
    {
        var spells = Data.Get2DA("spells");
        if (spell < 0 || spell >= spells.RowCount)
        {
            return;
        }
        StartCastVisuals(caster, spell, conjure: true);
        var head = caster.Position + new Vector3(0, 0, 1.5f);
        if (CastSounds.GenderedColumn(Data, caster) is { } column
            && spells.GetString(spell, column) is { Length: > 0 } sound)
        {
            PlaySoundAt(sound.ToLowerInvariant(), head, SoundGroup.NormalSpellEffects, caster, column, false, "handconjure", null);
        }
        if (spells.GetString(spell, "conjsoundvfx") is { Length: > 0 } vfx)
        {
            PlaySoundAt(vfx.ToLowerInvariant(), head, SoundGroup.NormalSpellEffects, caster, "conjsoundvfx", false, "handconjure", null);
        }
    }

    /// <summary>
    /// The engine answer is whether the attacker holds a lightsaber. When a "ForceJumpAllowed" rule
    /// hook exists, the hook decides. It gets the attacker, target and both weapon ids, with
    /// InvalidObjectId for an empty hand, plus the engine answer as 1 or 0. A nonzero result allows
    /// the jump.
    /// </summary>
    internal bool ForceJumpWeaponAllowed(CreatureObject attacker, CreatureObject target)
    {
        bool engine = CombatRules.HoldsLightsaber(attacker);
        if (!RuleHooked("ForceJumpAllowed"))
        {
            return engine;
        }
        var inputs = new RuleInputs().Object("attacker", attacker.Id).Object("target", target.Id)
            .Object("weapon", CombatRules.Weapon(attacker, false)?.Id ?? InvalidObjectId)
            .Object("leftWeapon", CombatRules.Weapon(attacker, true)?.Id ?? InvalidObjectId);
        return RunRuleHook("ForceJumpAllowed", inputs, engine ? 1 : 0) != 0;
    }

    /// <summary>
    /// Returns the feat used for the jump, or null. The attack must hit a creature, carry no feat
    /// and come from a holder of ForceJumpFeat with an allowed weapon. The two must be at least 10
    /// units apart, with a clear walkmesh line, no creature on the line and a free landing spot.
    /// Example: 8 units apart gives 64 &lt; 100, so there is no jump. LastMoveTarget is set before
    /// the line checks and stays set if they fail.
    /// </summary>
    internal int? TryForceJump(CreatureObject attacker, ScheduledAttack attack)
    {
        if (attack.Target is not CreatureObject victim || attack.Feat > 0 || !attacker.HasFeat(ForceJumpFeat) || !ForceJumpWeaponAllowed(attacker, victim))
        {
            return null;
        }
        if (Vector3.DistanceSquared(victim.Position, attacker.Position) < 100f)
        {
            return null;
        }
        attacker.LastMoveTarget = victim;
        if (Walkmesh is { } mesh && mesh.CheckWalkableLine(attacker.Position, victim.Position, attacker.PersonalSpace,
            attacker.Size.Height) != 1)
        {
            if (Trace)
            {
                Log($"[trace] {attacker} can't Force Jump at {victim}: the walkmesh line isn't clear");
            }
            return null;
        }
        var from = new Vector2(attacker.Position.X, attacker.Position.Y);
        var to = new Vector2(victim.Position.X, victim.Position.Y);
        var hit = CreatureCollision.Test(CreatureCollision.Blockers(this, attacker, _forcedBlockers), from, to,
            attacker, victim, null, true, false);
        // _forcedBlockers is a scratch list shared with SafeForTarget; it is emptied after each
        // use.
        _forcedBlockers.Clear();
        if (hit is { } meets)
        {
            if (Trace)
            {
                Log($"[trace] {attacker} can't Force Jump at {victim}: {meets.Blocker} is on the line");
            }
            return null;
        }
        if (!JumpLandings.Choose(attacker, victim, out var spot))
        {
            if (Trace)
            {
                Log($"[trace] {attacker} can't Force Jump at {victim}: no landing spot is free");
            }
            return null;
        }
        // The landing spot is reserved before the effect is applied, and ApplyForceJumpLeap asks
        // JumpLandings for it when the leap starts.
        JumpLandings.Reserve(attacker, victim, spot);
        var jump = new Effect(EffectTypes.ForceJump) { Exposed = true, Subtype = 0 };
        jump.Objects[0] = victim.Id;
        ApplyEffect(attacker, jump, EffectDuration.Instant, 0f, false);
        // A special-attack modifier, when one exists, replaces the base feat in the result; the
        // key-hold fields below are cleared again by EndJumpKeyHold.
        var modifier = SpecialAttacks.Best(attacker, SpecialAttacks.ForceJump);
        int feat = modifier ?? ForceJumpFeat;
        attacker.JumpKeyHold = victim;
        attacker.JumpStruck = false;
        attacker.JumpSwung = false;
        Log($"[combat] {attacker} Force Jumps at {victim} ({feat}) from {MathF.Sqrt(Vector3.DistanceSquared(victim.Position, attacker.Position)):0.00} m");
        return feat;
    }

    /// <summary>
    /// Makes the effect's target attack and face the creature in slot 0. It posts a temporary,
    /// unexposed leap copy to that target 0.3 s later and applies an instant Force Jump visual with
    /// no object. It returns true in every case, including when either creature cannot be found.
    /// </summary>
    private bool ApplyForceJump(GameObject target, Effect effect)
    {
        if (target is not CreatureObject victimCreature || Get<CreatureObject>(effect.Objects[0]) is not CreatureObject jumper)
        {
            return true;
        }
        SetForceJumpTarget(victimCreature, jumper);
        var head = effect.Copy();
        head.Type = EffectTypes.ForceJumpLeap;
        head.DurationType = EffectDuration.Temporary;
        head.Exposed = false;
        head.Saved = null;
        PostEffectEvent(victimCreature, victimCreature.Id, head, Time + 0.3);
        var arrow = effect.Copy();
        arrow.Type = EffectTypes.Visual;
        arrow.DurationType = EffectDuration.Instant;
        arrow.Duration = 0;
        arrow.Exposed = false;
        arrow.Saved = null;
        Array.Clear(arrow.Ints);
        arrow.Ints[0] = ForceJumpVisual;
        arrow.Objects[0] = InvalidObjectId;
        ApplyCore(victimCreature, arrow);
        return true;
    }

    /// <summary>
    /// Picks a landing at melee range short of the other creature along the line between them. It
    /// first tries the spot JumpLandings holds, then the ideal point if SafeForTarget accepts it
    /// with a refreshed floor height. As a last resort it uses the other creature's own position
    /// and gives that creature a temporary state effect. It then starts forced airborne movement
    /// toward the landing.
    /// </summary>
    private bool ApplyForceJumpLeap(GameObject target, Effect effect)
    {
        if (target is not CreatureObject jumper || Get<CreatureObject>(effect.Objects[0]) is not CreatureObject victim)
        {
            return true;
        }
        SetForceJumpTarget(jumper, victim);
        Vector3 offset = victim.Position - jumper.Position;
        // Normalizing a zero vector gives NaN, so creatures standing on the same point skip the
        // leap.
        if (offset.LengthSquared() < 1e-12f)
        {
            return true;
        }
        Vector3 step = Vector3.Normalize(offset);
        Vector3 ideal = victim.Position - (step * CombatRules.MeleeAttackRange(this, jumper, victim, true));
        Vector3 landing;
        bool landingSafe = false;
        if (JumpLandings.ForLeap(jumper, victim, out var sourceSpot))
        {
            landing = sourceSpot;
            landingSafe = true;
        }
        else if (SafeForTarget(victim, ideal, out float floor))
        {
            landing = new Vector3(ideal.X, ideal.Y, floor);
        }
        else
        {
            landing = victim.Position;
            var fail = effect.Copy();
            fail.Type = EffectTypes.SetState;                      // the Force Jump hold state on the victim
            Array.Clear(fail.Ints);
            fail.Ints[0] = 13;
            // Every object slot of the copied effect is set to the no-object marker so no creature
            // from the jump effect carries over.
            Array.Fill(fail.Objects, InvalidObjectId);
            ApplyEffect(victim, fail, EffectDuration.Temporary, 0f, false);
        }
        float range = Vector2.Distance(new Vector2(jumper.Position.X, jumper.Position.Y), new Vector2(landing.X, landing.Y));
        if (Trace)
        {
            Log($"[trace] {jumper}: Force Jump leap from ({jumper.Position.X:0.00}, {jumper.Position.Y:0.00}) to ({landing.X:0.00}, {landing.Y:0.00})"
                + (landingSafe ? "" : landing == victim.Position ? " (no free spot; landing not safe)" : " (no free spot)"));
        }
        jumper.ForcedDestination = landing;
        jumper.ForcedSince = Time;
        jumper.MovementElapsed = 0;
        jumper.ForcedAhead = 0;
        // Speed scales with the horizontal distance: a 6-unit leap gets twice the speed of a
        // 3-unit leap.
        jumper.ForcedSpeed = range * ForceJumpSpeedFactor;
        jumper.ForcedAirborne = true;
        jumper.ForcedFrom = new Vector2(jumper.Position.X, jumper.Position.Y);
        return true;
    }

    /// <summary>
    /// Without a hold, this does nothing; otherwise it clears the three fields TryForceJump set.
    /// </summary>
    internal void EndJumpKeyHold(CreatureObject creature)
    {
        if (creature.JumpKeyHold is null)
        {
            return;
        }
        if (Trace)
        {
            Log($"[trace] {Time:0.000}s {creature}: Force Jump key hold ends{(creature.JumpStruck ? " (struck)" : "")}");
        }
        creature.JumpKeyHold = null;
        creature.JumpStruck = false;
        creature.JumpSwung = false;
    }

    /// <summary>Force Jump's feat family: the three feats from the first Force Jump feat on.</summary>
    internal static bool IsForceJumpFeat(int feat) => feat >= ForceJumpFeat && feat <= ForceJumpFeat + 2;

    /// <summary>
    /// Sets the attack target and turns the attacker to face the victim.
    /// </summary>
    private static void SetForceJumpTarget(CreatureObject attacker, CreatureObject victim)
    {
        attacker.AttackTarget = victim;
        Face(attacker, victim);
    }

    /// <summary>True when a creature may stand at a Z-refreshed floor position: not in a walkmesh face wall, not overlapped by another creature.</summary>
    internal bool SafeForTarget(CreatureObject victim, Vector3 point, out float floor)
    {
        // The floor starts at the point's own height, so it is defined when there is no walkmesh;
        // IsPositionWalkable overwrites it.
        floor = point.Z;
        var xy = new Vector2(point.X, point.Y);
        if (Walkmesh is { } mesh && !mesh.IsPositionWalkable(xy, point.Z, victim.PersonalSpace, victim.Size.Height, out floor))
        {
            return false;
        }
        bool safe = true;
        // Any creature closer than the contact distance for the victim's personal space makes the
        // point unsafe.
        foreach (var creature in CreatureCollision.Blockers(this, victim, _forcedBlockers))
        {
            if (Vector2.Distance(new Vector2(creature.Position.X, creature.Position.Y), xy)
                    < CreatureCollision.ContactDistance(victim.CreaturePersonalSpace, creature))
            {
                safe = false;
                break;
            }
        }
        _forcedBlockers.Clear();
        return safe;
    }

    /// <summary>
    /// Returns true when the order is taken, which includes handing it to a tutorial;
    /// SendForcePower's own result is not passed back. TSL spells that skip the class check go out
    /// with slot 0. Otherwise the first class slot holding a HUD Force class supplies the slot. A
    /// droid without one uses the given live item instead. Anyone else is refused.
    /// </summary>
    public bool OrderForcePower(CreatureObject leader, int spell, GameObject target, bool hostileBox,
        Action<int, Action>? tutorial = null, ItemObject? item = null)
    {
        if (hostileBox)
        {
            EnterCombatMode(leader);
        }
        if (SkipsHudForceClass(Data.Install.Game, spell))
        {
            SendForcePower(leader, spell, slot: 0, target);
            return true;
        }
        int slot = -1;
        for (int i = 0; i < TslRules.ClassSlotsRead(Data, leader); i++)
        {
            if (IsHudForceClass(TslRules.PrestigeClasses(Data)
                ? GameKind.TSL : GameKind.K1, leader.Classes[i].Item1))
            {
                slot = i;
                break;
            }
        }
        if (slot < 0)
        {
            if (leader.Race == DroidRace && item is { Destroyed: false })
            {
                return SendDroidItemUse(leader, item, target) != 0;
            }
            if (Trace)
            {
                Log($"[trace] {leader}: Force power {spell} from the HUD: no Jedi class in the first two slots");
            }
            return false;
        }
        // Tutorial plate 4 is used when the spell row has a forcehostile value, plate 3 when it
        // does not.
        int plate = Data.Get2DA("spells").GetInt(spell, "forcehostile").HasValue ? 4 : 3;
        if (tutorial is not null)
        {
            // The callback gets the plate and the send step and is left to run it; nothing is sent
            // here.
            tutorial(plate, () => SendForcePower(leader, spell, slot, target));
            return true;
        }
        // When ShowTutorial returns true, the power is not sent, though the order still counts as
        // taken.
        if (ShowTutorial(plate))
        {
            return true;
        }
        SendForcePower(leader, spell, slot, target);
        return true;
    }

    /// <summary>
    /// Class ids 3 to 5 count in both games, and TSL adds 11 to 16. Example: class 12 is true only
    /// for TSL.
    /// </summary>
    public static bool IsHudForceClass(GameKind game, int classId)
        => (classId is >= 3 and <= 5) || (game == GameKind.TSL && classId is >= 11 and <= 16);

    public static bool SkipsHudForceClass(GameKind game, int spell) =>
        game == GameKind.TSL && ((spell is >= WookieeRage1Spell and <= WookieeRage3Spell) || spell is TslHudPowers.DroidTrickSpell or DroidConfusionSpell);

    /// <summary>
    /// Out of combat, the action queue is cleared first. A UseItem result of 0 gives can't-use
    /// feedback, and the raw result is returned.
    /// </summary>
    public int SendDroidItemUse(CreatureObject user, ItemObject item, GameObject target)
    {
        if (!user.InCombat)
        {
            ClearActionsForCommand(user);
        }
        int result = UseItem(user, item, 0, target, target.Position);
        if (result == 0)
        {
            CannotUseItemFeedback(user);
        }
        return result;
    }

    /// <summary>
    /// Out of combat, queued actions are cleared so the cast runs next; in combat the cast is added
    /// behind them. ForfeitOnForcePower runs only after the cast actions are queued.
    /// </summary>
    public bool SendForcePower(CreatureObject caster, int spell, int slot, GameObject target)
    {
        if (target.Destroyed || !CanAffordSpell(caster, spell, slot))
        {
            if (Trace)
            {
                Log($"[trace] {caster}: Force power {spell} from the HUD refused: can't afford it in slot {slot} or the target is gone");
            }
            return false;
        }
        if (!caster.InCombat)
        {
            ClearActionsForCommand(caster);
        }
        AddCastSpellActions(caster, new SpellCast(spell, slot, target, Vector3.Zero, false, 0, false, 0, 0, false, -1, 0, false));
        ForfeitOnForcePower(caster, spell);
        return true;
    }

    /// <summary>
    /// ThrowingSaber is set before any early return, including while restoring, but flight legs are
    /// scheduled only outside a restore. The spell row comes from Ints[0], and its casttime sets
    /// the speed. The saber flies out through up to three named targets and back. Example: a
    /// 12-unit path with casttime 1500 gives speed 12 / 1500 * 2000 = 16, and a 4-unit leg then
    /// takes 4 / 16 * 2000 = 500 ms.
    /// </summary>
    private bool ApplyLightsaberThrow(GameObject target, Effect effect)
    {
        if (target is not CreatureObject thrower)
        {
            return true;
        }
        thrower.ThrowingSaber = !CombatRules.KnowsPower(thrower, 162) && !CombatRules.KnowsPower(thrower, 163);
        if (!thrower.Equipment.ContainsKey(InventorySlots.RightWeapon))
        {
            if (Trace)
            {
                Log($"[trace] lightsaber throw: {thrower} has no right-hand item: no flight");
            }
            return true;
        }
        if (_restoring is not null)
        {
            return true;
        }
        int cast = Data.Get2DA("spells").GetInt(effect.Ints[0] == 0 ? LightsaberThrowSpell : AdvancedLightsaberThrowSpell, "casttime") ?? 0;
        var ids = effect.Objects;
        bool Named(int j) => ids[j] != InvalidObjectId;
        float distance = 0;
        if (Named(0) && Get(ids[0]) is { } taken)
        {
            // Path length: out through each named target and back to the thrower.
            GameObject at = taken;
            distance = Vector3.Distance(taken.Position, thrower.Position);
            if (Named(1) && Get(ids[1]) is { } middle)
            {
                distance += Vector3.Distance(middle.Position, taken.Position);
                at = middle;
                if (Named(2) && Get(ids[2]) is { } last)
                {
                    distance += Vector3.Distance(last.Position, middle.Position);
                    at = last;
                }
            }
            distance += Vector3.Distance(thrower.Position, at.Position);
        }
        // A zero casttime gives speed 0, which makes every leg gap 0 and schedules all legs at
        // once. When every named target resolves, the gaps add up to casttime.
        float speed = cast == 0 ? 0 : (float)((double)distance / cast * 2000);
        thrower.SaberThrowSpeed = speed;
        // Half the total level, truncated: level 7 rolls 3 dice.
        int dice = (int)(LevelRules.TotalLevel(thrower) * 0.5);
        long delay = 0;
        GameObject from = thrower;
        for (int leg = 1; leg <= 4; leg++)
        {
            // Legs 1 to 3 carry to a named target, and the first unnamed slot turns the leg into
            // the return to the thrower, after which the loop ends. Damage is rolled now, when the
            // arrival is posted, using positions as they stand at this moment.
            bool carrying = leg <= 3 && Named(leg - 1);
            GameObject? legTarget = carrying ? Get(ids[leg - 1]) : thrower;
            if (legTarget is null)
            {
                break;
            }
            float tiles = Vector3.Distance(legTarget.Position, from.Position);
            long gap = speed > 0 ? (long)((double)tiles / speed * 2000) : 0;
            PostSaberDeparture(legTarget, from, thrower, delay);
            if (carrying)
            {
                PostSaberArrival(legTarget, thrower, RollSaberThrowDamage(thrower, legTarget, dice), delay + gap);
            }
            if (Trace)
            {
                Log($"[trace] lightsaber throw leg {leg}: {from} → {legTarget} {tiles:0.00} m, departs {delay} ms, {gap} ms (speed {speed:0.###})");
            }
            delay += gap;
            if (!carrying)
            {
                break;
            }
            from = legTarget;
        }
        return true;
    }

    /// <summary>
    /// Sums the given number of six-sided dice, so zero dice gives 0. A creature target then
    /// applies resistance and then immunity as blaster damage, while other targets take the raw
    /// sum.
    /// </summary>
    private int RollSaberThrowDamage(CreatureObject thrower, GameObject target, int dice)
    {
        int rolled = 0;
        for (int i = 0; i < dice; i++)
        {
            rolled += Random.Next(6) + 1;
        }
        if (target is CreatureObject victim)
        {
            rolled = DoDamageResistance(victim, thrower, rolled, DamageTypes.Blaster, false, null, -1, null);
            rolled = DoDamageImmunity(victim, thrower, rolled, DamageTypes.Blaster, false, null);
        }
        return rolled;
    }
}
