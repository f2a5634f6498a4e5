/*
 * Handles the combat side of the game world: target orders and combat mode, the end-of-round
 * script timer, combat state and its spread to same-faction allies, the excited timer and battle
 * music, cutscene-freeze targeting, script-damage flinches and spasms, and damage immunity. Model
 * animation events become hit, parry, body-fall and swing sounds and visuals. Swings are buffered
 * in `_unsentSwings`. `BeginUnsentSwing` opens an entry, `AttackStartSounds` can fold a grunt into
 * it, and `SealUnsentSwing` stamps it with the attacker's animation serial. `SendUnsentSwings`
 * drops entries that were ended or whose serial changed, and queues grunts that
 * `PlayPendingGrunts` plays later.
 */
using System.Numerics;
using Pelbenia.Core.Audio;
using Pelbenia.Core.Scripting;

namespace Pelbenia.Core.World;

public sealed partial class GameWorld
{
    public DamageCostRow[] DamageCostRows
    {
        // Read on first access and cached. A missing table caches an empty array, so the table is
        // not looked up again.
        get => _damageCostRows ??= ReadDamageCostRows();
    }

    private DamageCostRow[] ReadDamageCostRows()
    {
        var table = TryGet2DA("iprp_damagecost");
        if (table is null) return [];
        var rows = new DamageCostRow[table.RowCount];
        // A missing cell reads as 0 rather than failing the row.
        for (var i = 0; i < rows.Length; i++) rows[i] = new(
            table.GetInt(i, "numdice") ?? 0, table.GetInt(i, "die") ?? 0, table.GetInt(i, "rank") ?? 0);
        return rows;
    }

    /// <summary>
    /// Runs a target order for the leader. Outside combat mode, an order on a hostile creature turns combat mode on,
    /// and the actions queued before the order are dropped.
    /// </summary>
    public void UseTargetAction(CreatureObject leader, GameObject target, Action order)
    {
        // Already in combat mode, the order runs as is: there is no hostility test and no clearing
        // of earlier actions or the forced destination.
        if (leader.CombatMode)
        {
            order();
            return;
        }
        // Hostility is judged before the order runs, because the order can change the target or
        // the leader. A destroyed target or the leader itself never counts as hostile.
        var hostile = target is CreatureObject creature && !target.Destroyed && creature != leader
            && Factions.IsEnemy(this, creature, leader);
        leader.ScheduledAttacks.Clear();
        // The snapshot lets only the actions queued before the order be removed afterwards, so
        // actions the order itself queues survive. It is null when nothing was queued.
        var earlier = leader.Actions.Count > 0 ? new List<ObjectAction>(leader.Actions) : null;
        order();
        // If the order itself switched combat mode on, the earlier actions and the forced
        // destination are left untouched.
        if (leader.CombatMode)
            return;
        if (hostile)
            EnterCombatMode(leader);
        if (earlier is not null)
        {
            foreach (var action in earlier)
                leader.Actions.Remove(action);
        }
        leader.ForcedDestination = null;
        if (Trace)
            Log($"[trace] {leader}: target action on {target}{(hostile ? " turned combat mode on" : "")}, {earlier?.Count ?? 0} earlier actions cleared");
    }

    /// <summary>A new leader keeps fighting the hostile it was fighting: combat mode stays or goes on.</summary>
    private void CombatModeLeaderChanged(CreatureObject leader)
    {
        // The party focus follows whatever the new leader was attacking, even null.
        leader.PartyFocus = leader.AttackTarget;
        StopDeadTargetTimer();
        // `SwitchCombatHold` is set only while the new leader is fighting a hostile and cleared
        // otherwise.
        if (FightingHostile(leader) is { } hostile)
        {
            if (Trace)
                Log($"[trace] {Time:0.000}s leader switch: {leader} is fighting {hostile}: combat mode {(leader.CombatMode ? "kept" : "on")}");
            if (!leader.CombatMode)
                EnterCombatMode(leader);
            leader.SwitchCombatHold = true;
            return;
        }
        leader.SwitchCombatHold = false;
    }

    /// <summary>
    /// Only attacks, item casts and spell casts restart the end-of-round countdown.
    /// </summary>
    private static bool ResetsCombatScriptTimer(ObjectAction action) =>
        action is AttackAction or ItemCastAction or CastSpellAction;

    private void NoteCombatScriptAction(CreatureObject creature, ObjectAction action)
    {
        if (ResetsCombatScriptTimer(action))
        {
            // The reset flag makes the next timer update skip its decrement, so a fresh 3000 ms is
            // not shortened by the step in which it was set.
            creature.CombatScriptTimerMs = 3000f;
            creature.CombatScriptTimerReset = true;
        }
    }

    /// <summary>The end-of-round script timer: every three seconds of combat without an attack or a cast, the round-end script runs.</summary>
    private void UpdateCombatScriptTimer(CreatureObject creature)
    {
        // The flag is read and cleared on every update, so one reset suppresses exactly one
        // decrement.
        var reset = creature.CombatScriptTimerReset;
        creature.CombatScriptTimerReset = false;
        // A destroyed creature never ticks. A creature out of combat ticks only when
        // `PartyHealKeepsAiRunning` holds; `&&` binds tighter than `||` here.
        if (creature.Destroyed || !creature.InCombat && !PartyHealKeepsAiRunning(creature))
            return;
        // No countdown while `JoinApproach` is set. Example: with a `StepMs` of 1000 the timer
        // goes 3000, 2000, 1000, 0 and fires on the third counted update.
        if (!reset && creature.JoinApproach is null)
            creature.CombatScriptTimerMs -= creature.Round.StepMs;
        if (creature.CombatScriptTimerMs >= 1f)
            return;
        // The timer is rearmed before the death test, so a dead creature restarts its countdown
        // without running the script.
        creature.CombatScriptTimerMs = 3000f;
        if (creature.IsDead)
            return;
        if (Trace) Log($"[trace] {Time:0.000}s combat script timer runs OnEndCombatRound: {creature}");
        FireEvent(creature, "ScriptEndRound", null);
    }

    /// <summary>An animation event from a creature's model: hits, body falls, footsteps, contact sparks and swing sounds.</summary>
    public void CreatureAnimationEvent(CreatureObject creature, string name)
    {
        // A destroyed creature still gets events while it is dead, so body-fall sounds play after
        // death.
        if (creature.Destroyed && !creature.IsDead)
            return;
        if (Trace) Log($"[trace] {Time:0.00}s event {name} on {creature} ({creature.Animation ?? "idle/move"})");
        // Only the first matching name is handled; any other name falls through to the swing-sound
        // lookup.
        if (AnimationEventNames.Is(name, "hit"))
        {
            HitEvent(creature);
            return;
        }
        if (AnimationEventNames.Is(name, "snd_hitground"))
        {
            BodyFall(creature);
            return;
        }
        if (AnimationEventNames.Is(name, "snd_footstep"))
        {
            Footstep(creature);
            return;
        }
        if (AnimationEventNames.Is(name, "contact"))
        {
            ContactSpark(creature);
            return;
        }
        // The swing sound takes its row from `SwingRow` and a random column from the event's
        // column set, and plays 1.5 units above the creature's position.
        if (CombatSoundRules.SwingColumns(name) is { } columns)
            PlaySoundAt(Data.Get2DA("weaponsounds").GetString(CombatSoundRules.SwingRow(this, creature),
                    columns[BasicFunctions.CrtRand(Random) % columns.Length]),
                creature.Position + new Vector3(0, 0, 1.5f), SoundGroup.Combat, creature, name);
    }

    private void HitEvent(CreatureObject attacker)
    {
        var attack = attacker.ClipAttack;
        // Ranged attacks and destroyed targets get nothing. So does a hit event from any clip
        // other than the one the attack started, which stops stale events from scoring sounds.
        if (attack is null || attack.Ranged || attack.Target.Destroyed
            || !string.Equals(attacker.Animation, attack.Clip, StringComparison.OrdinalIgnoreCase))
            return;
        var emitter = attacker.Position + new Vector3(0, 0, 1.5f);
        var row = CombatSoundRules.HitRow(this, attacker, attack.WeaponAttackType);
        // Results 1, 2, 3 and 5 take the hit path and 4 or 8 the parry path; any other result
        // plays nothing.
        switch (attack.Result)
        {
            case 1 or 2 or 3 or 5:
                // The sound column is the material's column plus 0 or 1. Without a material no
                // sound plays, but the flinch, pain line and hit visual still run.
                if (CombatSoundRules.TargetMaterial(this, attack.Target) is { } material)
                    PlaySoundAt(Data.Get2DA("weaponsounds").GetString(row, material + BasicFunctions.CrtRand(Random) % 2),
                        emitter, SoundGroup.Combat, attacker, "hit");
                HitFlinch(attack);
                PainLine(attack);
                HitVisual(attacker, attack);
                break;
            case 4 or 8:
                // A parry sound needs a creature target that `ShowsParryClip` accepts; only then
                // is the attacker's swing aborted.
                if (attack.Target is CreatureObject parrier
                    && CombatSoundRules.ShowsParryClip(this, parrier))
                {
                    PlaySoundAt(Data.Get2DA("weaponsounds").GetString(
                        row, CombatSoundRules.ParryColumns[BasicFunctions.CrtRand(Random) % 2]),
                        emitter, SoundGroup.Combat, attacker, "parry");
                    AbortOnParry(attacker);
                }
                break;
        }
    }

    private void BodyFall(CreatureObject creature)
    {
        // Both a body-fall column for the surface under the creature and a sound appearance row
        // are needed. The column name is also passed as the sound's name.
        if (CombatSoundRules.BodyFallColumn(CombatSoundRules.SurfaceMaterialAt(this, creature.Position)) is not { } column
            || CombatSoundRules.SoundAppearance(this, creature) is not { } appearance)
            return;
        PlaySoundAt(Data.Get2DA("appearancesndset").GetString(appearance, column),
            creature.Position, SoundGroup.Unmaskable, creature, column);
    }

    internal void DeathVisual(CreatureObject creature)
    {
        // The deconstruction fails on a null result, so creatures without a death visual are
        // skipped.
        if (CombatSoundRules.DeathVisual(this, creature) is not (var vfx, var at))
            return;
        if (Trace) Log($"[trace] {Time:0.00}s death visual {vfx} at {at} of {creature}");
        RaiseVisualEffect(new VisualEffectPlayed(0, vfx, creature, creature.Position, false, null, 0, false, at, false,
            null, null));
    }

    /// <summary>
    /// A struck creature's pain line: none on a killing blow or a target at no hit points, the leader always, any
    /// other creature on one hit in five.
    /// </summary>
    private void PainLine(ClipAttack attack)
    {
        if (attack.Target is not CreatureObject target || target.CurrentHitPoints <= 0 || attack.KillingBlow)
            return;
        // The leader always speaks. The soundset entry is 13 or 14, as `Rand(2)` yields 0 or 1, by
        // the same reading that makes `Rand(5) == 0` one in five.
        if (target == Leader || Rand(5) == 0)
            PlaySoundSet(target, 13 + Rand(2),
                SoundSetSource.Client);
    }

    internal void AttackStartSounds(CreatureObject attacker, GameObject target, bool ranged, bool rolledCritical)
    {
        // The critical-hit shout (soundset 17) is skipped on plot targets, and skipped in dialog
        // when the attacker is a party member.
        if (rolledCritical && !IsPlotTarget(target) && (!DialogState || !IsPartyMember(attacker)))
            PlaySoundSet(attacker, 17, SoundSetSource.Server);
        // Ranged attacks add no grunt entry.
        if (ranged)
            return;
        // When a swing for this same attacker is still open from `BeginUnsentSwing`, its grunt is
        // folded into that entry instead of adding a second one.
        if (_startingSwing >= 0)
        {
            var pending = _unsentSwings[_startingSwing];
            if (ReferenceEquals(pending.Attacker, attacker)) // the grunt was deferred at BeginUnsentSwing
            {
                _unsentSwings[_startingSwing] = pending with { Grunt = true };
                return;
            }
        }
        // A grunt-only entry, stamped with the attacker's current animation serial, so
        // `SendUnsentSwings` drops it if another animation starts first.
        _unsentSwings.Add(new(attacker, attacker.AnimationSerial, Grunt: true,
            Visual: false, 0, 0, false, false));
    }

    private int BeginUnsentSwing(CreatureObject attacker, int feat, int weaponClass, bool ranged)
    {
        // Serial 0 is a placeholder until `SealUnsentSwing`. The index is both returned and kept
        // in `_startingSwing` so `AttackStartSounds` can find the open entry.
        _unsentSwings.Add(new(attacker, Serial: 0, Grunt: false, Visual: true, feat, weaponClass, ranged, false));
        return _startingSwing = _unsentSwings.Count - 1;
    }

    private void SealUnsentSwing(int index, bool ended = false)
    {
        // Stamping the serial at seal time ties the entry to the animation that is playing now.
        // Clearing `_startingSwing` makes later grunts start their own entries.
        _unsentSwings[index] = _unsentSwings[index] with { Serial = _unsentSwings[index].Attacker.AnimationSerial, Ended = ended };
        _startingSwing = -1;
    }

    private void EndUnsentSwings(CreatureObject creature)
    {
        for (var i = 0; i < _unsentSwings.Count; i++)
        {
            // The entry still being started is spared; `SealUnsentSwing` decides its `Ended` flag
            // instead.
            if (i == _startingSwing)
                continue;
            var entry = _unsentSwings[i];
            if (ReferenceEquals(entry.Attacker, creature))
                _unsentSwings[i] = entry with { Ended = true };
        }
    }

    private void SendUnsentSwings()
    {
        if (_unsentSwings.Count == 0)
            return;
        for (var i = 0; i < _unsentSwings.Count; i++)
        {
            var swing = _unsentSwings[i];
            // Entries for destroyed attackers are dropped silently. They are still cleared with
            // the rest below.
            if (swing.Attacker.Destroyed)
                continue;
            // An animation serial that changed since sealing means the swing was replaced by
            // another animation in the same update, so neither its visual nor its grunt is sent.
            if (swing.Ended || swing.Attacker.AnimationSerial != swing.Serial)
            {
                if (Trace) Log($"[trace] {Time:0.000}s {swing.Attacker}'s swing replaced in its update: never sent (no grunt, no special attack visual)");
                continue;
            }
            if (swing.Visual)
                PlaySpecialAttackVisual(swing.Attacker, swing.Feat, swing.WeaponClass, swing.Ranged);
            if (swing.Grunt)
            {
                // Each creature is queued for at most one grunt per batch.
                if (!_pendingGrunts.Contains(swing.Attacker))
                    _pendingGrunts.Add(swing.Attacker);
            }
        }
        // Every entry is consumed after one pass, whether sent or dropped.
        _unsentSwings.Clear();
    }

    /// <summary>A plot creature or a plot situated object.</summary>
    private static bool IsPlotTarget(GameObject target) =>
        target is CreatureObject { Plot: true } or SituatedObject { Plot: true };

    private void PlayPendingGrunts()
    {
        if (_pendingGrunts.Count == 0)
            return;
        (_playingGrunts, _pendingGrunts) = (_pendingGrunts, _playingGrunts);
        try
        {
            for (var i = 0; i < _playingGrunts.Count; i++)
            {
                var creature = _playingGrunts[i];
                if (creature.Destroyed || creature.IsDead)
                    continue;
                // The leader always grunts and others do so on one chance in five. The sound is
                // one of three entries starting at `OnHitInstantDeath`.
                var playGrunt = creature == Leader || Rand(5) == 0;
                if (playGrunt)
                    PlaySoundSet(creature, OnHitInstantDeath + Rand(3),
                        SoundSetSource.Client);
            }
        }
        finally
        {
            // The playing list is emptied even if a sound call throws, so no grunt replays.
            _playingGrunts.Clear();
        }
    }

    public void SetCombatState(CreatureObject creature, bool on, int mode, bool fake = false)
    {
        // Creatures of faction 5 are never put into combat; the request is treated as turning
        // combat off.
        if (on && Factions.FactionOf(this, creature) == 5)
            on = false;
        // Fake combat is set only on an `on` request marked fake, and is cleared by every other
        // call.
        creature.FakeCombat = on && fake;
        if (!on)
        {
            if (Trace && creature.InCombat) Log($"[trace] {Time:0.00}s combat state of {creature}: off");
            creature.InCombat = false;
            creature.InCombatSeconds = 0;
            creature.AttackTarget = null;
            creature.AttemptedAttackTarget = null;
            creature.AttemptedSpellTarget = null;
            creature.LastHostileTarget = null;
            creature.LastHostileActor = null;
            creature.ScheduledAttacks.Clear();
            creature.Round.PendingHits.Clear();
            creature.Round.CurrentResult = null;
            creature.Round.AttackRecord = null;
            creature.LastAttackTarget = null;
            // A started round is ended before its last-round data is reset.
            if (creature.Round.Started)
                EndRound(creature, late: false);
            creature.ResetLastRoundData();
            return;
        }
        // Battle cries on the combat-state transition only, never the per-update keep-alive.
        if (!creature.InCombat && mode == 1)
            BattleCryOnCombatEntry(creature);
        EnterCombatState(creature, mode);
    }

    public void SetFakeCombatState(CreatureObject creature, bool enable)
    {
        // Fake combat is applied only when the creature is not already in mode 1. It is removed
        // only from mode 2, so turning fake combat off never ends a real mode-1 combat.
        if (enable && (!creature.InCombat || creature.CombatStateMode != 1))
            SetCombatState(creature, true, 2, fake: true);
        else if (!enable && creature.InCombat && creature.CombatStateMode == 2)
            SetCombatState(creature, false, 2);
    }

    private void EnterCombatState(CreatureObject creature, int mode)
    {
        if (!creature.InCombat)
        {
            ClearHeadLook(creature);
            if (Trace) Log($"[trace] {Time:0.00}s combat state of {creature}: on, mode {mode}");
        }
        creature.InCombat = true;
        // Every call refreshes the keep-alive to 8 seconds.
        creature.InCombatSeconds = 8;
        // Mode 1 is never lowered here: a later mode-2 request keeps it.
        if (creature.CombatStateMode != 1)
            creature.CombatStateMode = mode;
    }

    public void SignalCombatToFaction(CreatureObject self, GameObject? source)
    {
        if (source is null || source.Destroyed)
            return;
        var attackTarget = (source as CreatureObject)?.AttemptedAttackTarget;
        var spellTarget = (source as CreatureObject)?.AttemptedSpellTarget;
        // A creature that the source was trying to attack or cast on gets mode 1; every other
        // creature gets mode 2.
        int Mode(CreatureObject c) => ReferenceEquals(attackTarget, c) || ReferenceEquals(spellTarget, c)
            ? 1 : 2;
        if (Trace) Log($"[trace] {Time:0.00}s {self} signals combat against {source}");
        // A reputation of 10 or less toward the source counts as hostile. Example: 10 enters
        // combat and 11 does not.
        if (source == self || Factions.Reputation(this, self, source) <= 10)
            SetCombatState(self, true, Mode(self));
        // Plot creatures react themselves but never alert their faction.
        if (self.Plot)
            return;
        var selfFaction = FactionIdOf(self);
        var selfIsParty = IsPartyMember(self);
        // Allies are collected first, so the combat-state changes below run outside the
        // enumeration of `Objects`. The list includes `self`, which shares its own faction.
        _signalScratch.Clear();
        foreach (var ally in Objects)
        {
            if (ally is CreatureObject a && !a.Destroyed && FactionIdOf(a) == selfFaction)
                _signalScratch.Add(a);
        }
        foreach (var ally in _signalScratch)
        {
            if (!self.ForceAlwaysUpdate)
            {
                // Party members reach allies within 30 units; others use the ally's first
                // perception range. Squared distances are compared, so a 30 range tests against
                // 900.
                var range = selfIsParty ? 30f : PerceptionRanges(ally).Item1;
                if (Vector3.DistanceSquared(self.Position, ally.Position) > range * range)
                    continue;
            }
            if (Factions.Reputation(this, ally, source) <= 10)
            {
                SetCombatState(ally, true, Mode(ally));
                // Each alerted ally gets the row 1 excited duration.
                SetExcitedDuration(ally, 1);
            }
        }
        _signalScratch.Clear();
    }

    /// <summary>
    /// The hit-alert timer and the battle music: excitedduration.2da row's duration, held at least that long (a
    /// shorter duration never lets a standing timer run out), the party battle cues tied off the timer's edges.
    /// </summary>
    internal void SetExcitedDuration(CreatureObject creature, int row)
    {
        var duration = Data.Get2DA("excitedduration").GetInt(row, "duration") ?? 0;
        // Only a longer duration replaces the running one; a missing cell reads as 0 and changes
        // nothing. Example: 4000 ms left and a row of 3000 keeps 4000.
        if (duration > 0 && (uint)duration > creature.ExcitedMs)
            creature.ExcitedMs = (uint)duration;
        // Battle music starts only for the leader, and only with an enemy within 30 units.
        if (creature == Leader && Music is not null && NearestEnemy(creature, 30f, null, null) is not null)
            SetBattlePlaying(true, "excited");
    }

    private void UpdateExcitedTimer(CreatureObject creature, uint elapsedMs)
    {
        if (creature.ExcitedMs == 0)
            return;
        // Example: 500 ms left and 600 ms elapsed zeroes the timer, which stops the battle music
        // for the leader.
        if (elapsedMs < creature.ExcitedMs)
        {
            creature.ExcitedMs -= elapsedMs;
            return;
        }
        creature.ExcitedMs = 0;
        if (creature == Leader && Music is not null)
            SetBattlePlaying(false, "excited timer ran out");
    }

    public void SetBattlePlaying(bool on, string reason)
    {
        var music = Music;
        // Equal states do nothing, so repeated calls do not restart or stop the music twice.
        if (music is null || music.BattleOn == on)
            return;
        if (Trace) Log($"[trace] {Time:0.00}s battle music {(on ? "on" : "off")} ({reason})");
        if (on) music.BattlePlay();
        else music.BattleStop();
    }

    internal bool AiIgnoresCutsceneFrozen => Data.Features.AiIgnoresCutsceneFrozen;

    /// <summary>The cutscene mode's freeze effect on one creature.</summary>
    public static bool IsCutsceneFrozen(CreatureObject creature)
    {
        // A commandable creature is never treated as frozen, whatever effects it carries.
        if (creature.Commandable)
            return false;
        foreach (var effect in creature.Effects)
        {
            // The freeze is identified by effect type 8 with its first two integers equal to 5 and
            // 1.
            if (effect.Type == 8 && effect.Ints[0] == 5 && effect.Ints[1] == 1)
                return true;
        }
        return false;
    }

    /// <summary>
    /// The ai-ignores-cutscene-frozen rule's per-candidate test: a creature frozen by a cutscene is no target for a
    /// chooser outside the party.
    /// </summary>
    internal bool AiSkipsTarget(bool switchOn, GameObject chooser, CreatureObject candidate) =>
        switchOn && !IsPartyMember(chooser) && IsCutsceneFrozen(candidate);

    /// <summary>The public shape of <see cref="AiSkipsTarget(bool,GameObject,CreatureObject)"/>: the switch's value live.</summary>
    public bool AiSkipsTarget(GameObject chooser, CreatureObject candidate) =>
        AiSkipsTarget(AiIgnoresCutsceneFrozen, chooser, candidate);

    /// <summary>
    /// The rule's effect on a newly applied freeze: every hostile creature outside the party forgets the frozen one,
    /// its scheduled attacks, queued attack actions and remembered targets.
    /// </summary>
    internal void DropAiPicksOn(CreatureObject held)
    {
        foreach (var object_ in Objects)
        {
            // Only hostile, non-party, live creatures other than the frozen one are cleaned up.
            if (object_ is not CreatureObject chooser || ReferenceEquals(chooser, held) || chooser.Destroyed
                || IsPartyMember(chooser) || !Factions.IsEnemy(this, held, chooser))
                continue;
            var scheduled = chooser.ScheduledAttacks.RemoveAll(a => ReferenceEquals(a.Target, held));
            var queued = false;
            // The next node is saved before removals, because a removed node no longer links
            // onward. A move toward the frozen creature directly before its attack is removed with
            // it.
            for (var node = chooser.Actions.First; node is not null;)
            {
                var next = node.Next;
                if (node.Value is AttackAction attack && ReferenceEquals(attack.Attack.Target, held))
                {
                    if (node.Previous is { Value: MoveAction { TargetObject: var ride } } && ride == held.Id)
                        chooser.Actions.Remove(node.Previous);
                    chooser.Actions.Remove(node);
                    queued = true;
                }
                node = next;
            }
            var memory = false;
            if (ReferenceEquals(chooser.AttackTarget, held)) { chooser.AttackTarget = null; memory = true; }
            if (ReferenceEquals(chooser.AttemptedAttackTarget, held)) { chooser.AttemptedAttackTarget = null; memory = true; }
            if (ReferenceEquals(chooser.LastAttackTarget, held)) { chooser.LastAttackTarget = null; memory = true; }
            if (ReferenceEquals(chooser.LastHostileTarget, held)) { chooser.LastHostileTarget = null; memory = true; }
            // Idle is requested only when queued attack actions were removed; scheduled attacks
            // and remembered targets alone do not trigger it.
            if (queued)
                RequestIdle(chooser, onIf: false);
            if (Trace && (scheduled > 0 || queued || memory))
                Log($"[trace] {Time:0.000}s {chooser} forgets {held} (cutscene-frozen, ai-ignores-cutscene-frozen): {scheduled} scheduled, queued attack {(queued ? "dropped" : "none")}");
        }
    }

    internal void ScriptDamageReaction(CreatureObject creature, int damageType, GameObject? source)
    {
        // Debilitated creatures show no damage reaction.
        if (CharacterRules.IsDebilitated(this, creature))
            return;
        // Damage in any bucket other than 7 or 9 gets a flinch; those two buckets take the spasm
        // path below.
        if (DamageEffects.Bucket(DamageTypes.Correct(damageType)) is not (7 or 9))
        {
            RequestDamageFlinch(creature);
            return;
        }
        // The spasm plays only when the server-side animation is idle.
        if (!creature.ServerAtIdle)
        {
            if (Trace) Log($"[trace] {Time:0.000}s {creature}: script damage spasm: id {creature.ServerAnimation}, nothing");
            return;
        }
        var round = creature.Round;
        // An already paused round is not paused again, but the spasm still shows.
        if (round.Paused)
        {
            if (Trace) Log($"[trace] {Time:0.000}s {creature}: script damage spasm: round already paused");
        }
        else
        {
            // The round is paused for 1000 ms, blamed on the source, and shrunk by the same 1000
            // ms.
            Pause(round, source, 1000f, late: false);
            ShrinkRound(round, 1000f, late: false);
            if (Trace) Log($"[trace] {Time:0.000}s {creature}: script damage spasm: paused 1000 by {source?.ToString() ?? "nothing"}");
        }
        ShowSpasm(creature);
    }

    private void ShowSpasm(CreatureObject creature)
    {
        if (RefusesServerAnimation(creature))
            return;
        // The server animation id is recorded even when no clip can be shown for it.
        creature.ServerAnimation = SpasmAnimation;
        var clip = CombatRules.Clip(this, creature, SpasmAnimation);
        if (clip is null || !CreatureHasAnimation(creature, clip) || creature.HeldByAnimatedCut)
            return;
        creature.IdleState.Request(SpasmAnimation);
        // A playing clip is stopped first unless a stationary one-shot is running, so the looping
        // spasm can take over.
        if (creature.Animation is not null && !creature.StationaryOneShotPlaying(this))
            creature.PlayAnimation(null, true, false, 1, null, null, true, false, false);
        LoopRequested(creature, SpasmAnimation, loop: true);
    }

    internal void RequestDamageFlinch(CreatureObject creature)
    {
        if (creature.IsDead || creature.DeathApplied)
            return;
        // A flinch is not resent while the server animation is still the flinch id, so repeated
        // hits do not restart it.
        if (creature.ServerAnimation == 10302)
        {
            if (Trace) Log($"[trace] {Time:0.000}s {creature}: flinch not sent, the server animation is still 10302");
            return;
        }
        creature.ServerAnimation = 10302;
        var flinch = CombatRules.Clip(this, creature, 10302);
        if (flinch is null || !CreatureHasAnimation(creature, flinch))
        {
            if (Trace) Log($"[trace] {Time:0.000}s {creature}: flinch sent, no clip on its model");
            return;
        }
        // A null result queues the flinch, true plays it now, and false (a looping clip is
        // playing) drops it.
        if (FlinchShowable(creature) is { } showable)
        {
            if (showable)
                PlayFlinch(creature, flinch, null);
        }
        else
        {
            // An existing queued flinch is kept along with its send time, so later hits do not
            // extend its remaining length.
            creature.Presentation.QueuedFlinch ??= (flinch, Time); // a pending one keeps its own clock
            if (Trace) Log($"[trace] {Time:0.000}s {creature}: flinch {flinch} queued until a looping clip shows");
        }
    }

    internal void RequestForceBlock(CreatureObject creature)
    {
        if (creature.IsDead || creature.DeathApplied)
            return;
        if (creature.ServerAnimation == ForceBlockAnimation)
        {
            if (Trace) Log($"[trace] {Time:0.000}s {creature}: fblock not sent, the server animation is still 10145");
            // The force block follows the same send rules as the flinch, but plays as an overlay
            // or a queued one-shot.
            return;
        }
        creature.ServerAnimation = ForceBlockAnimation;
        var clip = CombatRules.Clip(this, creature, ForceBlockAnimation);
        if (clip is null || !CreatureHasAnimation(creature, clip))
            return;
        if (FlinchShowable(creature) is { } showable)
        {
            if (showable)
                PlayQueuedOverlay(creature, clip, ForceBlockAnimation, null);
        }
        else
            QueueOneShot(creature, clip, ForceBlockAnimation, true, false);
    }

    private void UpdateQueuedFlinch(CreatureObject creature)
    {
        // Moving reports server animation 10002. When the creature stops, a leftover 10002 is
        // turned back into server idle.
        if (creature.Moving)
            creature.ServerAnimation = 10002;
        else if (creature.ServerAnimation == 10002)
            SetServerIdle(creature, onIf: true);
        if (creature.Presentation.QueuedFlinch is not (var flinch, var sentAt))
            return;
        if (creature.IsDead || creature.DeathApplied)
        {
            creature.Presentation.QueuedFlinch = null;
            return;
        }
        // The flinch stays queued while the creature moves or plays a one-shot clip. Once that
        // ends it is cleared, and played only if nothing is animating.
        if (FlinchShowable(creature) is not { } showable)
            return;
        creature.Presentation.QueuedFlinch = null;
        if (!showable)
            return;
        // The flinch plays only for the time it has left since it was sent. Example: a 0.8 s clip
        // queued 0.5 s ago plays 0.3 s, and one queued 1.0 s ago plays the 0.05 s floor.
        var remaining = CreatureAnimationLength(creature, flinch) - (float)(Time - sentAt);
        PlayFlinch(creature, flinch, (float?)Math.Max(remaining, 0.05f));
    }

    private static bool? FlinchShowable(CreatureObject creature)
    {
        // Null while moving or during a non-looping clip; otherwise true only when no clip plays
        // at all.
        if (creature.Moving || creature.Animation is not null && !creature.AnimationLoops)
            return null;
        return creature.Animation is null;
    }

    private void PlayFlinch(CreatureObject creature, string flinch, float? duration)
    {
        creature.PlayAnimation(flinch, false, false, 1, duration, 10302, true, false, false);
        // The overlay cut applies only while the flinch still holds the creature's look.
        var overlayLifetime = creature.Animation == flinch ? CutFlinchOverlay(creature, flinch, duration) : null;
        if (overlayLifetime is { } lifetime)
            creature.CutOverlayAfter(lifetime);
        if (Trace)
            Log($"[trace] {Time:0.000}s {creature} flinches (script damage): {flinch}{(overlayLifetime is { } cut ? $", overlay cut after {cut * 1000:0} ms" : "")}");
    }

    private void PlayQueuedOverlay(CreatureObject creature, string clip, int id, float? duration)
    {
        creature.PlayAnimation(clip, loop: false, overlay: true, 1, duration, id,
            allowOverlap: true, isPlotResetAnimation: false, fromClient: false);
        if (creature.Animation == clip && CutFlinchOverlay(creature, clip, duration) is { } overlayLifetime)
            creature.CutOverlayAfter(overlayLifetime);
    }

    /// <summary>
    /// Only overlay rows get a cut, after the given duration or else the full clip length; any
    /// other clip gets null and is not cut.
    /// </summary>
    internal float? CutFlinchOverlay(CreatureObject creature, string clip, float? duration) =>
        CombatRules.IsOverlayRow(this, clip)
            ? duration ?? CreatureAnimationLength(creature, clip)
            : null;

    /// <summary>Immunity to a bitmask of damage types, clamped to -100..100.</summary>
    public static int DamageImmunityPercent(GameObject obj, int mask)
    {
        var percent = 0;
        // Bits 0 to 14 select the 15 damage types. Example: immunities of 30 and 60 yield 30, and
        // -20 and 40 yield -20.
        for (var t = 0; t < 15; t++)
        {
            if ((mask & (1 << t)) == 0)
                continue;
            var value = Math.Clamp((int)obj.DamageImmunity[t], -100, 100);
            if (percent == 0 || value < percent)
                percent = value;
        }
        return Math.Clamp(percent, -100, 100);
    }

    public static void SetDamageImmunity(GameObject obj, int mask, int value)
    {
        // Only the lowest of the 15 type bits is set. Example: mask 0b1100 sets slot 2 only.
        var bit = mask & 0x7fff;
        if (bit == 0)
            return;
        var ordinal = BitOperations.TrailingZeroCount(bit);
        obj.DamageImmunity[ordinal] = (sbyte)Math.Clamp(value, -100, 100);
    }

    /// <summary>The per-type net over the object's remaining immunity effects, once an immunity effect is removed.</summary>
    private static void RecomputeDamageImmunity(GameObject target, Effect removed)
    {
        // The removed effect's first integer is the mask. Type 16 effects on that mask add to the
        // net and type 17 effects subtract from it, and the total is clamped when stored.
        var bit = removed.Ints[0];
        var net = 0;
        foreach (var effect in target.Effects)
        {
            if (effect.Ints[0] == bit)
            {
                if (effect.Type == 16) net += effect.Ints[1];
                else if (effect.Type == 17) net -= effect.Ints[1];
            }
        }
        SetDamageImmunity(target, bit, net);
    }

    internal int DoDamageImmunity(GameObject target, GameObject? attacker, int damage, int mask,
        bool noFeedback, List<HitFeedbackLine>? hitFeedback = null)
    {
        var percent = DamageImmunityPercent(target, mask);
        // Integer division truncates, so any positive immunity removes at least 1 point. Example:
        // 25% of 3 gives 0 and is raised to 1, so 2 is returned. A negative percent makes
        // `reduced` negative and raises the damage; -50% of 10 returns 15.
        var reduced = percent * damage / 100;
        if (percent > 0 && reduced < 1)
            reduced = 1;
        // Feedback is given only for positive immunity, and only when `noFeedback` is false.
        if (!noFeedback && percent > 0)
        {
            if (Trace) Log($"[trace] damage immunity: {target} {percent}% to 0x{mask:x}, {damage} → {damage - reduced}");
            if (ImmunityTypes.FeedbackLine(Data.Tlk, 62, target.Name,
                    DamageTypes.Word(Data.Tlk, mask)) is { } line)
                DamageFeedback(line, target, attacker, hitFeedback, ImmunityTypes.IsCombatFeedback(62));
        }
        return damage - reduced;
    }
}
