/*
 * Runs due destroy events together with delayed closures in one shared time and sequence order. It
 * also decides when a creature walking into casting range may stop, and tracks each caster's spell
 * visuals with timers and events. Conjure and cast sounds come from the spells table, and the file
 * drives the Force Jump and lightsaber throw effects. Force Jump works in three stages:
 * TryForceJump checks the jump and reserves a landing, ApplyForceJump posts the leap 0.3 s later,
 * and ApplyForceJumpLeap sets up the forced movement. The lightsaber throw is split into legs, and
 * each leg posts timed visual, damage and impact effects through AfterHit.
 */
using System.Numerics;
using Pelbenia.Core.Audio;
using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Formats.Walkmesh;
using Pelbenia.Core.Game;
using Pelbenia.Core.Scripting;

namespace Pelbenia.Core.World;

public sealed partial class GameWorld
{
    /// <summary>
    /// Re-queues a destroy event during a restore. It takes a fresh sequence number, so it runs
    /// after any event already queued for the same time. Its remaining options are passed as null
    /// and false.
    /// </summary>
    internal void RestoreDestroyEvent(double time, uint obj, uint caller) => _destroys.Add(new PendingDestroy(time, obj, caller, null, false, NextEventSeq()));

    /// <summary>
    /// Only asks whether anything is due, so RunDueEvents can skip collecting and sorting when no
    /// destroy is ready.
    /// </summary>
    private bool AnyDueDestroy()
    {
        var destroys = _destroys;
        for (int i = 0; i < destroys.Count; i++) if (EventDue(destroys[i].Time)) return true;
        return false;
    }

    // Due destroys in time order; equal times keep their enqueue order.
    private void TakeDueDestroys()
    {
        // Compacts _destroys in place: entries that are not due move down to index kept, and due
        // ones are insertion-sorted into _dueDestroys. Example: due entries (time 3, seq 7), (1,
        // 9), (1, 4) come out as (1, 4), (1, 9), (3, 7).
        _dueDestroys.Clear();
        var destroys = _destroys;
        int kept = 0;
        for (int i = 0; i < destroys.Count; i++)
        {
            var d = destroys[i];
            if (!EventDue(d.Time)) { destroys[kept++] = d; continue; }
            int j = _dueDestroys.Count;
            while (j > 0 && (_dueDestroys[j - 1].Time > d.Time || (_dueDestroys[j - 1].Time == d.Time && _dueDestroys[j - 1].Seq > d.Seq))) j--;
            _dueDestroys.Insert(j, d);
        }
        // Drops the tail left over after compaction; it now holds only entries already copied
        // forward or moved to _dueDestroys.
        destroys.RemoveRange(kept, destroys.Count - kept);
    }

    private void RunDueEvents()
    {
        // The Count tests avoid scanning empty queues on the usual tick when nothing is queued.
        bool delayedDue = _delayed.Count > 0 && AnyDue(_delayed);
        bool destroysDue = _destroys.Count > 0 && AnyDueDestroy();
        // Deferred work still runs when no event is due.
        if (!delayedDue && !destroysDue) { RunDeferred(); return; }
        if (delayedDue) TakeDue(_delayed, _dueDelayed);
        if (destroysDue) TakeDueDestroys();
        // Holds deferred work while due events run, so work they queue waits until every due event
        // is done. The previous flag is restored in finally, which keeps an outer hold in place.
        bool held = _holdDeferred;
        _holdDeferred = true;
        try
        {
            int d = 0, f = 0;
            // Merges the two sorted lists by time, then by sequence number. A closure runs first
            // only if it is earlier, or equal in time with a lower Item4 sequence. Example:
            // closure (2.0, seq 5) and destroy (2.0, seq 3) run the destroy first.
            while (d < _dueDelayed.Count || f < _dueDestroys.Count)
            {
                if (f >= _dueDestroys.Count || (d < _dueDelayed.Count && (_dueDelayed[d].Item1 < _dueDestroys[f].Time || (_dueDelayed[d].Item1 == _dueDestroys[f].Time && _dueDelayed[d].Item4 < _dueDestroys[f].Seq))))
                {
                    var c = _dueDelayed[d++];
                    RunClosure(c.Item2, c.Item3);
                }
                else RunDestroy(_dueDestroys[f++]);
            }
        }
        finally { _holdDeferred = held; _dueDelayed.Clear(); _dueDestroys.Clear(); }
        // Runs after the hold is lifted, so anything deferred by the events above runs in this
        // same call.
        RunDeferred();
    }

    private void RunDestroy(PendingDestroy d)
    {
        // An object already removed or destroyed makes the event a no-op, with only a trace line.
        var obj = Get(d.Object);
        if (obj == null || obj.Destroyed)
        {
            if (Trace) Log($"[trace] destroy event for #{d.Object:X} dropped: it is gone");
            return;
        }
        // A conditional event only acts on a creature that is both dead and destroyable. Any other
        // object, or a living creature, drops it silently.
        if (d.OnlyIfDead && (obj is not CreatureObject { IsDead: true, Destroyable: true })) return;
        if (Trace) Log($"[trace] destroy event: {obj} at {Time:0.000}s");
        DestroyEvent(obj, d.Fade);
    }

    /// <summary>
    /// Abandons the cast: clears the given action group, the spell targets and the paid flag, asks
    /// for idle, and sets the party status to EngagedStrRef.
    /// </summary>
    internal void GiveUpCastApproach(CreatureObject caster, int group)
    {
        if (Trace) Log($"[trace] {Time:0.000}s {caster}: cast approach given up, no way into range");
        caster.Actions.ClearGroup(group);
        caster.AttemptedSpellTarget = null;
        caster.SpellTarget = null;
        caster.ForcePointsPaid = false;
        RequestIdle(caster, false);
        SetPartyStatus(caster, EngagedStrRef);
    }

    /// <summary>
    /// Always true, which keeps the path-end branch of CastApproachStop active.
    /// </summary>
    public static bool CastApproachStopsAtPathEnd() => true;

    /// <summary>
    /// The mover may stop when either test passes. First, the target's approach point is in range
    /// with clear lines to it. Second, the last path point is in horizontal range with clear lines
    /// to its ground height. Both lines run between points 1.5 m above the feet.
    /// </summary>
    internal bool CastApproachStop(CreatureObject mover, GameObject target, float range, IReadOnlyList<Vector3> path)
    {
        var eye = new Vector3(0f, 0f, 1.5f);
        var from = mover.Position + eye;
        if (target != null && !target.Destroyed && target.AreaId == mover.AreaId)
        {
            var (point, reach) = ApproachPoint(mover, target, false);
            // Requires range to exceed the reach returned by ApproachPoint, and the mover to be
            // within range of that point in 3D. Example: range 10, reach 2, point 8 m away gives
            // 64 <= 100, so the test passes if the lines are clear.
            if (range > reach && Vector3.DistanceSquared(mover.Position, point) <= range * range
                && CastLineClear(from, point + eye, target) && CastLineObjectsClear(mover, from, point + eye))
                return true;
        }
        // Needs at least two path points; a one-point path is only the mover's own position.
        if (CastApproachStopsAtPathEnd() && path.Count >= 2)
        {
            var end = path[path.Count - 1];
            // Only the horizontal distance to the path end is compared with range.
            float dx = mover.Position.X - end.X;
            float dy = mover.Position.Y - end.Y;
            if (dx * dx + dy * dy <= range * range)
            {
                var mesh = Walkmesh;
                // Snaps the end height to the walkmesh ground searched with a 0.6 tolerance around
                // end.Z, and keeps end.Z when there is no mesh or no ground.
                float z = mesh != null && mesh.TryGetHeight(new Vector2(end.X, end.Y), end.Z, out var ground, 0.6f) ? ground : end.Z;
                var to = new Vector3(end.X, end.Y, z) + eye;
                if (CastLineClear(from, to, null) && CastLineObjectsClear(mover, from, to)) return true;
            }
        }
        return false;
    }

    private bool CastLineClear(Vector3 from, Vector3 to, GameObject? target)
    {
        // Creature targets and a missing target use point line of sight. Other targets trace the
        // line while ignoring the target's own id, and the line counts as clear when the trace
        // hits nothing.
        if (target == null || target is CreatureObject) return PointLineOfSight(from, to);
        return !TraceLine(from, to, target.Id, 0u, false).HasValue;
    }

    /// <summary>
    /// Checks object walkmeshes on the 2D segment, widened by the mover's personal space. With no
    /// walkmesh, the line counts as clear.
    /// </summary>
    private bool CastLineObjectsClear(CreatureObject mover, Vector3 from, Vector3 to)
    {
        var mesh = Walkmesh;
        if (mesh == null) return true;
        float low = from.Z - CastApproachBand;
        float high = from.Z + CastApproachBand;
        // An object blocks only if its bounds overlap the band of CastApproachBand above and below
        // the eye height and it is not an open-door walkmesh. A negative index from
        // FirstObjectOnSegment means nothing blocks.
        return mesh.FirstObjectOnSegment(new Vector2(from.X, from.Y), new Vector2(to.X, to.Y), mover.PersonalSpace,
            owner => mesh.TryGetObjectBounds(owner, out var min, out var max) && min.Z <= high && max.Z >= low && !IsOpenDoorWalkmesh(owner)) < 0;
    }

    /// <summary>
    /// Linear scan over every world object, matching doors whose footprint Open1 or Open2 handle
    /// equals the given walkmesh handle.
    /// </summary>
    private bool IsOpenDoorWalkmesh(int handle)
    {
        foreach (var obj in Objects)
            if (obj is DoorObject { Footprints: { } footprints } && (footprints.Open1 == handle || footprints.Open2 == handle))
                return true;
        return false;
    }

    public event Action<CastVisualStarted>? CastVisual;
    public event Action<CreatureObject, CastVisualKinds>? CastVisualsRemoved;
    public event Action<CreatureObject>? ConjureVisualsFade;

    /// <summary>
    /// Finds a caster's block by reference with a linear search. A new block is created and stored
    /// only when create is true.
    /// </summary>
    private CastVisualBlock? CastVisualBlockOf(CreatureObject caster, bool create)
    {
        for (int i = 0; i < _castVisualBlocks.Count; i++)
            if (ReferenceEquals(_castVisualBlocks[i].Caster, caster)) return _castVisualBlocks[i];
        if (!create) return null;
        var block = new CastVisualBlock(caster);
        _castVisualBlocks.Add(block);
        return block;
    }

    /// <summary>
    /// Returns null for a caster with no block; otherwise returns a snapshot of its timers and
    /// shown kinds.
    /// </summary>
    public (float ConjureMs, float CastMs, bool Running, CastVisualKinds Shown)? CastVisualTimers(CreatureObject caster)
    {
        var block = CastVisualBlockOf(caster, false);
        if (block == null) return null;
        return (block.ConjureMs, block.CastMs, block.Running, block.Shown);
    }

    /// <summary>
    /// Removes only kinds that are actually shown, and raises the event with just those. Example:
    /// Shown = Conjure and kinds = Both clears Conjure and reports Conjure.
    /// </summary>
    private void RemoveCastVisuals(CastVisualBlock block, CastVisualKinds kinds)
    {
        kinds &= block.Shown;
        if (kinds == 0) return;
        block.Shown &= ~kinds;
        if (Trace) Log($"[trace] {block.Caster}: {kinds} visuals removed");
        CastVisualsRemoved?.Invoke(block.Caster, kinds);
    }

    /// <summary>
    /// A block is created only for cast-phase clips, so a non-cast clip for a caster without a
    /// block does nothing.
    /// </summary>
    internal void NoteCastClip(CreatureObject caster, int id, int spell)
    {
        bool castPhase = CastSounds.IsCastPhaseAnimation(id);
        var block = CastVisualBlockOf(caster, castPhase);
        if (block == null) return;
        // On entering the cast phase, a conjure clip first clears both visual kinds and then plays
        // conjure sounds, which also start the conjure visuals. Both timers reset to 5000 ms and
        // stay stopped until a cast message sets Running.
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
        // A non-cast clip ends the cast phase.
        if (!castPhase && block.InCastPhase) LeaveCastPhase(block);
    }

    private void LeaveCastPhase(CastVisualBlock block)
    {
        block.InCastPhase = false;
        // A running block keeps its visuals, and its timers remove them later in
        // UpdateCastVisuals. A stopped block loses them at once.
        if (!block.Running) RemoveCastVisuals(block, CastVisualKinds.Both);
    }

    private static bool InCastPhase(CreatureObject caster)
    {
        // The caster is still in the cast phase only while its first action is a CastSpellAction
        // with a cast-phase clip, and it is either playing no animation or that same clip.
        if (caster.Actions.First?.Value is not CastSpellAction { ClipId: int clip } || !CastSounds.IsCastPhaseAnimation(clip)) return false;
        return caster.Animation == null || caster.AnimationId == clip;
    }

    private void UpdateCastVisuals(float dt)
    {
        float ms = dt * 1000f;
        // Walks backwards so RemoveAt does not skip the next block.
        for (int i = _castVisualBlocks.Count - 1; i >= 0; i--)
        {
            var block = _castVisualBlocks[i];
            var caster = block.Caster;
            // A destroyed caster's visuals are removed and its block dropped at once.
            if (caster.Destroyed)
            {
                RemoveCastVisuals(block, CastVisualKinds.Both);
                _castVisualBlocks.RemoveAt(i);
                continue;
            }
            if (block.InCastPhase && !InCastPhase(caster)) LeaveCastPhase(block);
            // The conjure timer counts down first, then the cast timer. Example: at dt 0.016 (16
            // ms), 5000 ms of conjure ends after 313 ticks, and only then does the cast timer
            // start.
            if (block.Running)
            {
                if (block.ConjureMs > 0f)
                {
                    block.ConjureMs -= ms;
                    if (block.ConjureMs <= 0f) RemoveCastVisuals(block, CastVisualKinds.Conjure);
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
            // Drops the block once it is not running, not in the cast phase and shows nothing.
            if (!block.Running && !block.InCastPhase && block.Shown == 0) _castVisualBlocks.RemoveAt(i);
        }
    }

    /// <summary>
    /// Clears the Conjure bit without raising CastVisualsRemoved, since the conjure visuals are
    /// already faded.
    /// </summary>
    public void ConjureVisualsFaded(CreatureObject caster)
    {
        var block = CastVisualBlockOf(caster, false);
        if (block != null) block.Shown &= ~CastVisualKinds.Conjure;
    }

    /// <summary>
    /// A cast message replaces any shown cast visuals with fresh ones. It asks listeners to fade
    /// conjure visuals still shown, then starts the timers by setting Running.
    /// </summary>
    private void CastMessageVisuals(CreatureObject caster, int spell)
    {
        var block = CastVisualBlockOf(caster, true)!;
        RemoveCastVisuals(block, CastVisualKinds.Cast);
        StartCastVisuals(caster, spell, false);
        if ((block.Shown & CastVisualKinds.Conjure) != 0) ConjureVisualsFade?.Invoke(caster);
        block.Running = true;
    }

    private void StartCastVisuals(CreatureObject caster, int spell, bool conjure)
    {
        // With no listener, nothing starts and Shown is left unchanged.
        if (CastVisual == null) return;
        var spells = Data.Get2DA("spells");
        string prefix = conjure ? "conj" : "cast";
        // Reads the "conj" or "cast" column of the spell row in lower case; a missing value
        // becomes "".
        string Column(string part)
        {
            var value = spells.GetString(spell, prefix + part);
            return string.IsNullOrEmpty(value) ? "" : value.ToLowerInvariant();
        }
        var started = new CastVisualStarted(caster, spell, conjure, Column("headvisual"), Column("handvisual"), Column("grndvisual"));
        // A spell with no head, hand or ground visual raises no event and marks nothing as shown.
        if (!started.Any) return;
        if (Trace) Log($"[trace] {caster}: {(conjure ? "conjure" : "cast")} visuals of spell {spell}: head '{started.Head}', hand '{started.Hand}', ground '{started.Ground}'");
        var block = CastVisualBlockOf(caster, true);
        if (block != null) block.Shown |= conjure ? CastVisualKinds.Conjure : CastVisualKinds.Cast;
        CastVisual.Invoke(started);
    }

    /// <summary>
    /// Spells outside the table's rows are ignored. Creature casters also get cast visuals. The
    /// sound plays 1.5 m above the caster.
    /// </summary>
    public void PlayCastSound(GameObject caster, int spell)
    {
        var spells = Data.Get2DA("spells");
        if (spell < 0 || spell >= spells.RowCount) return;
        if (caster is CreatureObject creature) CastMessageVisuals(creature, spell);
        var sound = spells.GetString(spell, "castsound");
        if (string.IsNullOrEmpty(sound)) return;
        PlaySoundAt(sound.ToLowerInvariant(), caster.Position + new Vector3(0f, 0f, 1.5f), SoundGroup.NormalSpellEffects, caster, "castsound", false, null);
    }

    internal void CastMessageWithoutSound(CreatureObject caster, int spell)
    {
        // The same bounds check and visuals as PlayCastSound, without any sound.
        if (spell >= 0 && spell < Data.Get2DA("spells").RowCount) CastMessageVisuals(caster, spell);
    }

    /// <summary>
    /// Starts conjure visuals, then plays the caster's gendered conjure sound (when a column
    /// applies) and the conjsoundvfx sound. Both sounds are tagged "handconjure".
    /// </summary>
    public void PlayConjureSounds(CreatureObject caster, int spell)
    {
        var spells = Data.Get2DA("spells");
        if (spell < 0 || spell >= spells.RowCount) return;
        StartCastVisuals(caster, spell, true);
        var at = caster.Position + new Vector3(0f, 0f, 1.5f);
        var column = CastSounds.GenderedColumn(Data, caster);
        if (column != null)
        {
            var sound = spells.GetString(spell, column);
            if (!string.IsNullOrEmpty(sound)) PlaySoundAt(sound.ToLowerInvariant(), at, SoundGroup.NormalSpellEffects, caster, column, false, "handconjure");
        }
        var vfxSound = spells.GetString(spell, "conjsoundvfx");
        if (!string.IsNullOrEmpty(vfxSound)) PlaySoundAt(vfxSound.ToLowerInvariant(), at, SoundGroup.NormalSpellEffects, caster, "conjsoundvfx", false, "handconjure");
    }

    internal bool ForceJumpWeaponAllowed(CreatureObject attacker, CreatureObject target)
    {
        // By default a jump is allowed only with a lightsaber in hand. A registered rule hook gets
        // that default and may override it, and any nonzero result allows the jump.
        bool allowed = CombatRules.HoldsLightsaber(attacker);
        if (!RuleHooked("ForceJumpAllowed")) return allowed;
        return RunRuleHook("ForceJumpAllowed", new RuleInputs()
            .Object("attacker", attacker.Id)
            .Object("target", target.Id)
            .Object("weapon", CombatRules.Weapon(attacker, false)?.Id ?? 0x7F000000u)
            .Object("leftWeapon", CombatRules.Weapon(attacker, true)?.Id ?? 0x7F000000u), allowed ? 1 : 0) != 0;
    }

    /// <summary>
    /// Returns the feat used for the jump, or null when the jump is not possible.
    /// </summary>
    internal int? TryForceJump(CreatureObject attacker, ScheduledAttack attack)
    {
        // Only creature targets, attacks that carry no feat, attackers with the feat, and
        // attackers whose weapon is allowed qualify.
        if (attack.Target is not CreatureObject victim || attack.Feat > 0 || !attacker.HasFeat(ForceJumpFeat) || !ForceJumpWeaponAllowed(attacker, victim)) return null;
        // The victim must be at least 10 m away (100 squared).
        if (Vector3.DistanceSquared(victim.Position, attacker.Position) < 100f) return null;
        // Set before the remaining checks, so it stays set even when the jump later fails.
        attacker.LastMoveTarget = victim;
        var mesh = Walkmesh;
        // The walkmesh line must come back as 1 to count as walkable.
        if (mesh != null && mesh.CheckWalkableLine(attacker.Position, victim.Position, attacker.PersonalSpace, attacker.Size.Height) != 1)
        {
            if (Trace) Log($"[trace] {attacker} can't Force Jump at {victim}: the walkmesh line isn't clear");
            return null;
        }
        var from = new Vector2(attacker.Position.X, attacker.Position.Y);
        var to = new Vector2(victim.Position.X, victim.Position.Y);
        var hit = CreatureCollision.Test(CreatureCollision.Blockers(this, attacker, _forcedBlockers), from, to, attacker, victim, null, true, false);
        // _forcedBlockers is a shared scratch buffer filled by Blockers, so it is cleared after
        // each use.
        _forcedBlockers.Clear();
        if (hit is { } blocked)
        {
            if (Trace) Log($"[trace] {attacker} can't Force Jump at {victim}: {blocked.Blocker} is on the line");
            return null;
        }
        if (!JumpLandings.Choose(attacker, victim, out var landing))
        {
            if (Trace) Log($"[trace] {attacker} can't Force Jump at {victim}: no landing spot is free");
            return null;
        }
        // Reserves the chosen spot so that ApplyForceJumpLeap lands there instead of searching
        // again.
        JumpLandings.Reserve(attacker, victim, landing);
        var jump = new Effect(102) { Exposed = true, Subtype = 0 };
        jump.Objects[0] = victim.Id;
        ApplyEffect(attacker, jump, EffectDuration.Instant, 0f, false);
        // Falls back to ForceJumpFeat when no better special attack applies.
        int feat = SpecialAttacks.Best(attacker, SpecialAttacks.ForceJump) ?? ForceJumpFeat;
        // Starts a fresh key hold aimed at the victim, which EndJumpKeyHold clears later.
        attacker.JumpKeyHold = victim;
        attacker.JumpStruck = false;
        attacker.JumpSwung = false;
        Log($"[combat] {attacker} Force Jumps at {victim} ({feat}) from {MathF.Sqrt(Vector3.DistanceSquared(victim.Position, attacker.Position)):0.00} m");
        return feat;
    }

    private bool ApplyForceJump(GameObject target, Effect effect)
    {
        // A non-creature target or a victim that is gone leaves the effect applied and does
        // nothing more.
        if (target is not CreatureObject attacker || this.Get<CreatureObject>(effect.Objects[0]) is not { } victim) return true;
        SetForceJumpTarget(attacker, victim);
        // Posts the leap as a copy with type 103, temporary, unexposed and unsaved, 0.3 s after
        // the jump starts.
        var leap = effect.Copy();
        leap.Type = 103;
        leap.DurationType = EffectDuration.Temporary;
        leap.Exposed = false;
        leap.Saved = null;
        PostEffectEvent(attacker, attacker.Id, leap, Time + 0.3);
        // Adds an instant visual with ForceJumpVisual and no object, built from a cleared copy.
        var visual = effect.Copy();
        visual.Type = TslXpTableMaxRow;
        visual.DurationType = EffectDuration.Instant;
        visual.Duration = 0f;
        visual.Exposed = false;
        visual.Saved = null;
        Array.Clear(visual.Ints);
        visual.Ints[0] = ForceJumpVisual;
        visual.Objects[0] = 0x7F000000u;
        ApplyCore(attacker, visual);
        return true;
    }

    private bool ApplyForceJumpLeap(GameObject target, Effect effect)
    {
        if (target is not CreatureObject attacker || this.Get<CreatureObject>(effect.Objects[0]) is not { } victim) return true;
        SetForceJumpTarget(attacker, victim);
        var offset = victim.Position - attacker.Position;
        // When attacker and victim overlap, no direction exists, so no leap is made.
        if (offset.LengthSquared() < 1e-12f) return true;
        var direction = Vector3.Normalize(offset);
        // The reach point lies short of the victim along the line of approach, by the melee attack
        // range.
        var reach = victim.Position - direction * CombatRules.MeleeAttackRange(this, attacker, victim, true);
        Vector3 landing;
        bool reserved = false;
        // Landing choice: a spot reserved by TryForceJump first, then the reach point if it is
        // safe, using the walkmesh floor height. Otherwise the attacker lands on the victim's
        // position and the victim gets the effect built here.
        if (JumpLandings.ForLeap(attacker, victim, out var reservedSpot))
        {
            landing = reservedSpot;
            reserved = true;
        }
        else if (SafeForTarget(victim, reach, out var floor))
        {
            landing = new Vector3(reach.X, reach.Y, floor);
        }
        else
        {
            landing = victim.Position;
            var knockdown = effect.Copy();
            knockdown.Type = 8;
            Array.Clear(knockdown.Ints);
            knockdown.Ints[0] = WatchmanClass;
            Array.Fill(knockdown.Objects, 0x7F000000u);
            ApplyEffect(victim, knockdown, EffectDuration.Temporary, 0f, false);
        }
        float distance = Vector2.Distance(new Vector2(attacker.Position.X, attacker.Position.Y), new Vector2(landing.X, landing.Y));
        if (Trace)
            Log($"[trace] {attacker}: Force Jump leap from ({attacker.Position.X:0.00}, {attacker.Position.Y:0.00}) to ({landing.X:0.00}, {landing.Y:0.00})"
                + (reserved ? "" : landing == victim.Position ? " (no free spot; landing not safe)" : " (no free spot)"));
        attacker.ForcedDestination = landing;
        attacker.ForcedSince = Time;
        attacker.MovementElapsed = 0f;
        attacker.ForcedAhead = 0f;
        // Speed is proportional to distance, so distance divided by speed is 1 /
        // ForceJumpSpeedFactor for any jump. Example: 6 m and 12 m leaps take the same time.
        attacker.ForcedSpeed = distance * ForceJumpSpeedFactor;
        attacker.ForcedAirborne = true;
        attacker.ForcedFrom = new Vector2(attacker.Position.X, attacker.Position.Y);
        return true;
    }

    internal void EndJumpKeyHold(CreatureObject creature)
    {
        // Does nothing when no key hold is active.
        if (creature.JumpKeyHold == null) return;
        if (Trace) Log($"[trace] {Time:0.000}s {creature}: Force Jump key hold ends{(creature.JumpStruck ? " (struck)" : "")}");
        creature.JumpKeyHold = null;
        creature.JumpStruck = false;
        creature.JumpSwung = false;
    }

    /// <summary>
    /// Covers ForceJumpFeat and the two ids after it.
    /// </summary>
    internal static bool IsForceJumpFeat(int feat) => feat >= ForceJumpFeat && feat <= ForceJumpFeat + 2;

    private static void SetForceJumpTarget(CreatureObject attacker, CreatureObject victim)
    {
        attacker.AttackTarget = victim;
        Face(attacker, victim);
    }

    /// <summary>
    /// floor starts at point.Z, and the walkmesh may replace it with the ground height. The spot
    /// fails when it is not walkable for the victim's size, or when any blocker is closer than
    /// contact distance.
    /// </summary>
    internal bool SafeForTarget(CreatureObject victim, Vector3 point, out float floor)
    {
        floor = point.Z;
        var spot = new Vector2(point.X, point.Y);
        var mesh = Walkmesh;
        if (mesh != null && !mesh.IsPositionWalkable(spot, point.Z, victim.PersonalSpace, victim.Size.Height, out floor)) return false;
        bool free = true;
        foreach (CreatureObject other in CreatureCollision.Blockers(this, victim, _forcedBlockers))
        {
            if (Vector2.Distance(new Vector2(other.Position.X, other.Position.Y), spot) < CreatureCollision.ContactDistance(victim.CreaturePersonalSpace, other))
            {
                free = false;
                break;
            }
        }
        _forcedBlockers.Clear();
        return free;
    }

    public bool OrderForcePower(CreatureObject leader, int spell, GameObject target, bool hostileBox, Action<int, Action>? tutorial = null, ItemObject? item = null)
    {
        // A hostile target box puts the leader into combat mode before anything else.
        if (hostileBox) EnterCombatMode(leader);
        // These spells are sent straight away with class slot 0, without looking for a Force
        // class.
        if (SkipsHudForceClass(Data.Install.Game, spell))
        {
            SendForcePower(leader, spell, 0, target);
            return true;
        }
        int slot = -1;
        // Uses the first class slot that holds a HUD Force class. TSL class ids count only when
        // prestige classes are enabled.
        for (int i = 0; i < TslRules.ClassSlotsRead(Data, leader); i++)
        {
            if (IsHudForceClass(TslRules.PrestigeClasses(Data) ? GameKind.TSL : default, leader.Classes[i].Item1))
            {
                slot = i;
                break;
            }
        }
        if (slot < 0)
        {
            // A leader with race 5 and a live item uses the item instead.
            if (leader.Race == 5 && item != null && !item.Destroyed) return SendDroidItemUse(leader, item, target) != 0;
            if (Trace) Log($"[trace] {leader}: Force power {spell} from the HUD: no Jedi class in the first two slots");
            return false;
        }
        Action order = () => SendForcePower(leader, spell, slot, target);
        // Tutorial 4 when the spell has any forcehostile value, otherwise 3.
        int tutorialId = Data.Get2DA("spells").GetInt(spell, "forcehostile").HasValue ? 4 : 3;
        if (tutorial != null)
        {
            // The callback gets the tutorial id and the order, and decides when to run it.
            tutorial(tutorialId, order);
            return true;
        }
        // When ShowTutorial returns true, the order is not run here.
        if (ShowTutorial(tutorialId)) return true;
        order();
        return true;
    }

    /// <summary>
    /// Classes 3 to 5 count in any game; 11 to 16 count only for TSL.
    /// </summary>
    public static bool IsHudForceClass(GameKind game, int classId)
        => (classId >= 3 && classId <= 5) || (game == GameKind.TSL && classId >= 11 && classId <= 16);

    public static bool SkipsHudForceClass(GameKind game, int spell)
        => game == GameKind.TSL
           && ((spell >= WookieeRage1Spell && spell <= WookieeRage3Spell) || spell == PersonalCloakingShieldFeat || spell == DroidConfusionSpell);

    public int SendDroidItemUse(CreatureObject user, ItemObject item, GameObject target)
    {
        // Out of combat, the queued actions are cleared before the new command.
        if (!user.InCombat) ClearActionsForCommand(user);
        int used = UseItem(user, item, 0, target, target.Position);
        if (used == 0) CannotUseItemFeedback(user);
        return used;
    }

    public bool SendForcePower(CreatureObject caster, int spell, int slot, GameObject target)
    {
        // Refuses a destroyed target or a spell the caster cannot afford in that slot.
        if (target.Destroyed || !CanAffordSpell(caster, spell, slot))
        {
            if (Trace) Log($"[trace] {caster}: Force power {spell} from the HUD refused: can't afford it in slot {slot} or the target is gone");
            return false;
        }
        if (!caster.InCombat) ClearActionsForCommand(caster);
        // Out-of-combat actions were cleared just before, so the cast goes first in the queue.
        // ForfeitOnForcePower runs only after the actions are added.
        AddCastSpellActions(caster, new SpellCast(spell, slot, target, default, false, 0, false, 0, 0, false, -1, 0, false));
        ForfeitOnForcePower(caster, spell);
        return true;
    }

    private bool ApplyLightsaberThrow(GameObject target, Effect effect)
    {
        if (target is not CreatureObject sourceCreature) return true;
        // Knowing Move People (162) or Move Projectile (163) turns the throw into a levitation.
        sourceCreature.ThrowingSaber = !CombatRules.KnowsPower(sourceCreature, 162) && !CombatRules.KnowsPower(sourceCreature, 163);
        if (!sourceCreature.Equipment.ContainsKey(4))
        {
            if (Trace) Log($"[trace] lightsaber throw: {sourceCreature} has no right-hand item: no flight");
            return true;
        }
        // While restoring, the flag is kept but no flight is scheduled.
        if (_restoring != null) return true;

        // The flight time in ms comes from the casttime of row LightsaberThrowSpell, or row 4 when
        // Ints[0] is nonzero. A missing value becomes 0.
        int castTime = Data.Get2DA("spells").GetInt(effect.Ints[0] == 0 ? LightsaberThrowSpell : 4, "casttime") ?? 0;

        var sourceObjs = effect.Objects;
        // 0x7F000000u marks an empty target slot.
        bool Named(int j) => sourceObjs[j] != 0x7F000000u;

        // The whole flight: out to each named target in turn and back to the thrower.
        float sourceLegMetres = 0f;
        // Total path: thrower, then up to three named targets in turn, then back. The chain stops
        // at the first empty slot or missing object.
        if (Named(0))
        {
            var first = Get(sourceObjs[0]);
            if (first != null)
            {
                GameObject last = first;
                sourceLegMetres = Vector3.Distance(first.Position, sourceCreature.Position);
                if (Named(1))
                {
                    var second = Get(sourceObjs[1]);
                    if (second != null)
                    {
                        sourceLegMetres += Vector3.Distance(second.Position, first.Position);
                        last = second;
                        if (Named(2))
                        {
                            var third = Get(sourceObjs[2]);
                            if (third != null)
                            {
                                sourceLegMetres += Vector3.Distance(third.Position, second.Position);
                                last = third;
                            }
                        }
                    }
                }
                sourceLegMetres += Vector3.Distance(sourceCreature.Position, last.Position);
            }
        }

        // Speed = total metres / castTime * 2000, so each leg later takes metres / speed * 2000
        // ms. Example: 20 m and castTime 1000 give speed 40, so a 5 m leg takes 250 ms and the
        // whole path takes 1000 ms.
        float lightsaberThrowUnits = castTime == 0 ? 0f : (float)((double)sourceLegMetres / castTime * 2000d);
        sourceCreature.SaberThrowSpeed = lightsaberThrowUnits;

        // One d6 per two total levels, truncated. Example: level 9 gives 4.5, so 4 dice.
        int dice = (byte)(int)(LevelRules.TotalLevel(sourceCreature) * 0.5);
        long departMs = 0;
        GameObject from = sourceCreature;
        // Legs 1 to 3 go to named targets, and the first unnamed leg returns to the thrower and
        // ends the loop. Leg 4 is always the return.
        for (int leg = 1; leg <= 4; leg++)
        {
            bool named = leg <= 3 && Named(leg - 1);
            var to = named ? Get(sourceObjs[leg - 1]) : sourceCreature;
            // A named target that no longer exists ends the flight there, so no return leg is
            // posted.
            if (to == null) break;
            float metres = Vector3.Distance(to.Position, from.Position);
            long flightMs = lightsaberThrowUnits > 0f ? (long)((double)metres / lightsaberThrowUnits * 2000d) : 0L;
            // Each leg posts a departure visual at its start. Named targets also get damage,
            // rolled now, and an impact at arrival.
            PostSaberDeparture(to, from, sourceCreature, departMs);
            if (named) PostSaberArrival(to, sourceCreature, RollSaberThrowDamage(sourceCreature, to, dice), departMs + flightMs);
            if (Trace) Log($"[trace] lightsaber throw leg {leg}: {from} → {to} {metres:0.00} m, departs {departMs} ms, {flightMs} ms (speed {lightsaberThrowUnits:0.###})");
            departMs += flightMs;
            if (!named) break;
            from = to;
        }
        return true;
    }

    private int RollSaberThrowDamage(CreatureObject thrower, GameObject target, int dice)
    {
        int damage = 0;
        // Each die adds 1 to 6.
        for (int i = 0; i < dice; i++) damage += Random.Next(6) + 1;
        if (target is CreatureObject creature)
        {
            // Only creature targets pass the roll through damage resistance, then immunity, for
            // damage type 4096.
            damage = DoDamageResistance(creature, thrower, damage, 4096, false, null, -1, null);
            damage = DoDamageImmunity(creature, thrower, damage, 4096, false, null);
        }
        return damage;
    }

    private void PostSaberDeparture(GameObject to, GameObject from, CreatureObject thrower, long delayMs)
    {
        // Visual 6000 on the leg's destination, naming the leg's start and the thrower.
        var visual = new Effect(TslXpTableMaxRow) { Creator = thrower.Id };
        visual.Ints[0] = 6000;
        visual.Objects[0] = from.Id;
        visual.Objects[1] = thrower.Id;
        PostApplyEffect(to, visual, EffectDuration.Temporary, delayMs, "the lightsaber throw's hit");
    }

    private void PostSaberArrival(GameObject target, CreatureObject thrower, int amount, long delayMs)
    {
        // Damage amount and type 4096 go into Ints, and the impact visual lands at the same
        // moment.
        var damage = new Effect(PlagueSpell) { Creator = thrower.Id, Exposed = false };
        damage.Ints[0] = amount;
        damage.Ints[1] = 4096;
        damage.Ints[6] = 1;
        PostApplyEffect(target, damage, EffectDuration.Temporary, delayMs, "the lightsaber throw's hit");
        var impact = new Effect(TslXpTableMaxRow) { Creator = thrower.Id };
        impact.Ints[0] = SaberThrowImpactVisual;
        impact.Objects[0] = thrower.Id;
        PostApplyEffect(target, impact, EffectDuration.Instant, delayMs, "the lightsaber throw's hit");
    }

    private void PostApplyEffect(GameObject target, Effect effect, EffectDuration duration, long delayMs, string what = "the lightsaber throw's hit")
    {
        uint id = target.Id;
        // Keeps only the id and looks the object up again when the timer fires, skipping it if it
        // is gone or destroyed. The delay is given in seconds.
        AfterHit(delayMs / 1000f, what, () =>
        {
            var obj = Get(id);
            if (obj != null && !obj.Destroyed) ApplyEffect(obj, effect, duration, 0f, false);
        });
    }

    /// <summary>
    /// Clears the throwing flag set in ApplyLightsaberThrow.
    /// </summary>
    private static void RemoveLightsaberThrow(CreatureObject thrower) => thrower.ThrowingSaber = false;
}
