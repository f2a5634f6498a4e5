using System.Numerics;
using Pelbenia.Core.Audio;
using Pelbenia.Core.Formats.Gff;
using System.Text.Json;
using Pelbenia.Core.Formats.Lyt;
using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Formats.Erf;
using Pelbenia.Core.Game;

namespace Pelbenia.Core.World;

public sealed partial class GameWorld
{
    // -- combat ----------------------------------------------------------------------------------

    private void Resolve(CreatureObject attacker, ScheduledAttack attack, int attackId, (int Current, int Next) feats, int animationRow, int swingRow, float clipRate, string clip)
    {
        EndStealth(attacker, dropSets: false);
        var target = attack.Target;

        var outcomes = new List<AttackOutcome>();
        // At least one on-hand swing is resolved, even when the round lists none.
        int swings = Math.Max(1, attacker.Round.OnHandAttacks);
        bool offHand = attacker.Round.OffHandAttacks > 0;
        // The swings one round resolves, one attack roll each: the on-hand swings, then the
        // off-hand one last.
        var attacksMade = new List<bool>(swings + 1);
        for (int i = 0; i < swings; i++) attacksMade.Add(false);
        if (offHand) attacksMade.Add(true);
        bool ranged = CombatRules.IsRanged(this, attacker);
        float[] shots = ranged ? CombatRules.ShotTimes(this, attacker, swingRow) : [];
        // A ranged attack only resolves as many attacks as the weapon has shots.
        if (ranged && attacksMade.Count > shots.Length)
        {
            // Trimming from the end drops the off-hand swing first. For example, 2 on-hand swings
            // plus an off-hand one against a 2-shot weapon resolve only the 2 on-hand attacks.
            attacksMade.RemoveRange(shots.Length, attacksMade.Count - shots.Length);
        }
        if (ranged && shots.Length == 0)
        {
            // With no shots the trim above has emptied attacksMade, so this round resolves no
            // attacks and CurrentResult ends up null.
            Log($"[combat] {attacker}'s attack has no shots: row {swingRow}, appearance {attacker.AppearanceType}");
        }
        else if (swings + (offHand ? 1 : 0) > 1)
        {
            Log($"[combat] {attacker}'s attack resolves {attacksMade.Count} attacks ({swings} on-hand{(offHand ? " + 1 off-hand" : "")}{(attacksMade.Count < swings + (offHand ? 1 : 0) ? $", {shots.Length} shots" : "")})");
        }
        // A plot target cannot be damaged, nor can any target of a party member's attack
        // during a dialog.
        bool plot = target is CreatureObject { Plot: true } or SituatedObject { Plot: true };
        // && binds tighter than ||, so a plot target is never damageable, whoever attacks it.
        bool cannotDamage = plot || DialogState && IsPartyMember(attacker);
        bool recordForce = false, recordAggressive = false;
        bool cdgSwing = !ranged && attacker.Round.AttackRecord is { CoupDeGrace: true };
        bool sneakSwing = attacker.Round.AttackRecord is { SneakAttack: true };
        // Feedback message 0x86, once per created attack whose target proved immune to the
        // sneak attack.
        var sneakFeedback = new List<int>();
        // The on-hit effects each successful attack's damage roll schedules.
        var onHitLists = new List<Effect>[attacksMade.Count];
        int specialAttackIndex = -1;
        for (int k = 0; k < attacksMade.Count; k++)
        {
            bool offHandAttack = attacksMade[k];
            // Only the first attack rolls with feats.Current. Every later attack, and every damage
            // roll, uses feats.Next.
            var immune = SneakAttacks.Resolve(this, attacker, target, offHandAttack, ranged, k == 0 ? feats.Current : feats.Next);
            // Once set, sneakSwing stays set for every later attack this round, and so does
            // cdgSwing below.
            sneakSwing |= immune.Sets;
            if (immune.Immune) sneakFeedback.Add(134);
            if (Trace && immune.Path != default)
                Log($"[trace] sneak attack: {attacker} on {target}: {immune.Path}{(immune.Immune ? ", immune (feedback 0x86)" : immune.Sets ? "" : ", refused")}");
            cdgSwing |= !ranged && CoupDeGraceApplies(target);
            if (attack.ForcedResult is int forced)
            {
                // A forced result skips both rolls. It keeps the previous record's roll and
                // modifier and takes ForcedDamage, or 0 if that is absent. A forced 9 also deals 0
                // when the target cannot be damaged.
                int forcedResult = forced == 9 && cannotDamage ? 0 : attack.ForcedDamage ?? 0;
                outcomes.Add(new AttackOutcome(forced, forcedResult, [], null, null, null, offHandAttack));
                attacker.Round.AttackRecord = new AttackRecord(ranged, offHandAttack,
                    attacker.Round.AttackRecord?.Roll ?? 0, attacker.Round.AttackRecord?.Modifier ?? 0,
                    cdgSwing, sneakSwing);
                continue;
            }
            var roll = CombatRules.RollAttack(this, attacker, target, offHandAttack, k == 0 ? feats.Current : feats.Next, cdgSwing)
                .WithRecordFlags(ref recordForce, ref recordAggressive);
            roll = ModAttackResult(attacker, target, roll, offHandAttack, ranged, k,
                k == 0 ? feats.Current : feats.Next);
            attacker.Round.AttackRecord = new AttackRecord(ranged, offHandAttack,
                roll.Roll, roll.Modifier, cdgSwing, sneakSwing);
            if (Trace && roll.Deflection is { Rolled: true } d)
                Log($"[trace] deflection: {target} {d.Roll} + {d.FeatBonus} + bab {d.BaseAttackBonus} + items {d.ItemBonus} = {d.Total} vs. attack {d.Attack}: result {(d.Result == 0 ? roll.Result : d.Result)}");
            List<HitFeedbackLine>? feedback = null;
            int[]? breakdown = null;
            DamageBonusParts? parts = null;
            int damage = 0;
            if (CombatRules.Hits(roll.Result) || roll.Result == (int)AttackResult.AutomaticHit)
            {
                if (!cannotDamage)
                {
                    feedback = [];
                    // Slot 14 is read below as the damage total. Misses leave breakdown null, so
                    // Position stays null for them.
                    breakdown = new int[15];
                    parts = new DamageBonusParts();
                    damage = CombatRules.RollDamage(this, attacker, offHandAttack, roll.Result == (int)AttackResult.Critical, feats.Next,
                        target, earnsCombatStateFeats: false, feedback: feedback, breakdown: breakdown, parts: parts, cdgSwing: false,
                        sneakSwing: sneakSwing);
                    if (target is CreatureObject tc)
                    {
                        // The list stays null when the target is not a creature or cannot be
                        // damaged. specialAttackIndex carries across attacks by ref.
                        onHitLists[k] = OnHitProperties(attacker, tc, offHandAttack, feedback, ref specialAttackIndex);
                    }
                }
            }
            AttackRolled(attacker, target, roll, ranged, offHandAttack, k, feats.Next, damage);
            // The multiplier is also computed for critical-immune attacks, so their breakdowns can
            // show it. Other results get 0.
            var categoryMultiplier = roll.Result == (int)AttackResult.Critical || roll.CriticalImmune
                ? CombatRules.CriticalMultiplier(this, attacker, offHandAttack, feats.Next, target)
                : 0;
            outcomes.Add(new AttackOutcome(roll.Result, damage,
                roll.CriticalImmune ? [ImmunityTypes.Feedback((int)ImmunityType.CriticalImmunity)] : [], null, null,
                feedback is { Count: > 0 } ? feedback : null, offHandAttack, DeflectionBreakdown(target, roll.Deflection),
                breakdown, roll,
                AttackBreakdowns(roll, offHandAttack, breakdown?[14] ?? 0, breakdown, categoryMultiplier, parts),
                Position: breakdown?[14] > 0 ? DamageBreakdownTerms(breakdown, parts) : null,
                SneakFired: sneakSwing));
        }
        CountFuryRound(attacker, target, outcomes);
        // The saber specials act on the round's first attack.
        if (attack.ForcedResult is null && outcomes.Count > 0)
        {
            // A forced round never gets the saber specials.
            outcomes[0] = SpecialAttackEffects(attacker, target, feats.Next, ranged, outcomes[0],
                specialAttackIndex);
        }
        // The round's on-hit effects: the first attack's own list, then each attack's, all of
        // them riding the first successful attack.
        var roundOnHit = new List<Effect>();
        // The first attack's list is removed from its outcome so that it is not counted twice when
        // the round list is attached below.
        if (!ranged && outcomes.Count > 0 && outcomes[0].OnHit is { } firstOnHit)
        {
            roundOnHit.AddRange(firstOnHit);
            outcomes[0] = outcomes[0] with { OnHit = null };
        }
        for (int k = 0; k < outcomes.Count; k++)
        {
            if (onHitLists[k] is { } onHit) roundOnHit.AddRange(onHit);
            // CoupDeGraceOutcome appends the death effect to roundOnHit itself, after attack k's
            // own list. For ranged rounds this is the same list the bolts carry.
            if (cdgSwing)
                outcomes[k] = CoupDeGraceOutcome(attacker, target, outcomes[k], roundOnHit);
        }
        if (!ranged && roundOnHit.Count > 0)
        {
            // If no attack hits, the round's on-hit list is never attached to a melee outcome.
            int firstHit = outcomes.FindIndex(a => CombatRules.Hits(a.Result));
            if (firstHit >= 0) outcomes[firstHit] = outcomes[firstHit] with { OnHit = roundOnHit };
        }
        // A sneak attack's immunity feedback rides the first successful attack.
        if (!ranged && sneakFeedback.Count > 0)
        {
            int firstHit = outcomes.FindIndex(a => CombatRules.Hits(a.Result));
            // The immunity messages go before the attack's existing feedback.
            if (firstHit >= 0) outcomes[firstHit] = outcomes[firstHit] with { Feedback = [.. sneakFeedback, .. outcomes[firstHit].Feedback] };
        }
        if (!ranged)
        {
            // A negative feat is stored as 0.
            attacker.CurrentCombatFeat = Math.Max(feats.Next, 0);
        }
        bool visible = outcomes.Exists(a => CombatRules.Hits(a.Result) || a.Result is >= 8 and <= OnHitInstantDeath);
        // Each created attack takes one of the weapon's shots at random.
        var shotPicks = new List<int>();
        bool[] shotLeftHand = [];
        var missEvents = new int[shots.Length];
        if (ranged)
        {
            // This is a random permutation of the shot indices, cut to the number of outcomes, so
            // no two attacks draw the same shot. The trimming above keeps outcomes.Count at or
            // below shots.Length. For example, with 3 shots and 2 outcomes the picks might be [2,
            // 0], and shot 1 then fires with no outcome.
            shotPicks = Enumerable.Range(0, shots.Length).OrderBy(_ => Random.Next()).Take(outcomes.Count).ToList();
            shotLeftHand = new bool[shots.Length];
            for (int ord = 0; ord < shots.Length; ord++)
            {
                shotLeftHand[ord] = CombatRules.ShotFromLeftHand(this, attacker, swingRow, ord);
                // A miss event is computed for every shot, including shots no attack draws,
                // because unclaimed bolts display it.
                missEvents[ord] = MissedShotResult(attacker, target, shotLeftHand[ord]);
            }
            for (int ord = 0; ord < outcomes.Count; ord++)
            {
                var outcome = outcomes[ord];
                // A result from 4 to 6 shows its shot's miss event instead, unless that event is
                // itself 4.
                if (outcome.Result is >= 4 and <= 6 && missEvents[shotPicks[ord]] != 4)
                    outcomes[ord] = outcome with { Result = missEvents[shotPicks[ord]] };
            }
        }
        // Once per round: the first ranged hit that does no damage to a target the weapon cannot
        // damage appends the cannot-damage feedback.
        if (ranged && attack.ForcedResult is null && !attacker.Round.WeaponSucks)
        {
            for (int ord = 0; ord < outcomes.Count; ord++)
            {
                if (CombatRules.Hits(outcomes[ord].Result) && outcomes[ord].Damage < 1 &&
                    !CanDamageTarget(attacker, target, feats.Next))
                {
                    outcomes[ord] = outcomes[ord] with
                    {
                        Feedback = [.. outcomes[ord].Feedback, WeaponCannotDamageMessage],
                    };
                    // WeaponSucks is checked on entry, so once it is set no later round appends
                    // this feedback again.
                    attacker.Round.WeaponSucks = true;
                    break;
                }
            }
        }
        // Each rolled attack's combat-log summary line.
        for (int a = 0; a < outcomes.Count; a++)
        {
            if (outcomes[a].Roll is { } resolved)
            {
                outcomes[a] = outcomes[a] with
                {
                    Line = AttackSummary(attacker, target, outcomes[a], resolved, feats.Next),
                };
            }
        }
        // The round's current result is its first attack's.
        attacker.Round.CurrentResult = outcomes is [var first, ..] ? first.Result : null;
        // The swing's clip and start sounds stay hidden in a conversation.
        bool unseen = SwingUnseenInConversation(attacker);
        if (!unseen)
        {
            // The last flag is set when the first attack hits a creature for at least its current
            // hit points.
            attacker.SetClipAttack(new ClipAttack(clip, target, outcomes is [var o, ..] ? o.Result : 0, ranged, outcomes is [var first2, ..] && target is CreatureObject victim && CombatRules.Hits(first2.Result) && first2.Damage >= victim.CurrentHitPoints, CombatRules.AttackType(this, attacker, false), feats.Next > 0));
            // Forced rounds never play the critical start sound.
            bool strikes = attack.ForcedResult is null && outcomes.Exists(a => a.Result == (int)AttackResult.Critical);
            AttackStartSounds(attacker, target, ranged, strikes);
        }
        if (target is CreatureObject t) React(attacker, t, attackId, animationRow, outcomes, ranged, visible, clipRate, unseen);
        if (ranged)
        {
            var onHit = new List<(int Result, GameObject Origin)>();
            var hitvisual = Data.Get2DA("damagehitvisual");
            for (int k = 0; k < outcomes.Count; k++)
            {
                BoltRules.AddOnHitVisuals(hitvisual, outcomes[k].Result, outcomes[k].Damage,
                    CombatRules.WeaponDamageType(this, attacker, attacksMade[Math.Min(k, attacksMade.Count - 1)]), attacker, target, onHit);
            }
            // Each shot fires its bolt at its own time, carrying the outcome of the attack that
            // drew it, if any.
            for (int i = 0; i < shots.Length; i++)
            {
                // IndexOf gives -1 for a shot no attack drew. That bolt carries no outcome and
                // shows only its cosmetic miss event.
                int winner = shotPicks.IndexOf(i);
                var outcome = winner >= 0 ? outcomes[winner] : default(AttackOutcome?);
                int cosmetic = missEvents[i];
                bool leftHand = shotLeftHand[i];
                // The onHit, roundOnHit and sneakFeedback lists are shared by every bolt of the
                // round. FireBolt copies and clears each one when it uses it, so only the first
                // bolt that uses a list delivers its entries. The later bolts find that list
                // empty.
                attacker.Round.PendingHits.Add((shots[i] * 1000f, () => FireBolt(attacker, target, outcome,
                    cosmetic, feats.Next, onHit, leftHand, roundOnHit, sneakFeedback)));
            }
        }
        else for (int k = 0; k < outcomes.Count; k++)
        {
            var outcome = outcomes[k];
            float ms = CombatRules.HitTimeMs(this, swingRow, 0);
            // Each later attack lands no earlier than its own hit time in the animation.
            if (k > 0) ms = Math.Max(ms, CombatRules.HitTimeMs(this, animationRow, k));
            bool jumpStrike = k == 0 && IsForceJumpFeat(attack.Feat);
            attacker.Round.PendingHits.Add((ms, () =>
            {
                // JumpStruck is set only while the jump key is still held when the hit lands.
                if (jumpStrike && attacker.JumpKeyHold is not null) attacker.JumpStruck = true;
                // The on-hit list and combat log go out before the attacked event and the miss
                // text.
                var resolved = LandOnHitList(attacker, target, outcome);
                AttackedEvent(attacker, target, outcome.OffHand);
                SendMissText(attacker, target, outcome.Result);
                Land(attacker, target, resolved, false);
            }));
        }
    }

    /// <summary>Coup de Grace's eligibility: outside TSL, a creature target with a combat state,
    /// below level 5, that is not a party member.</summary>
    internal bool CoupDeGraceApplies(GameObject target) => !IsTsl
        && target is CreatureObject cds && cds.HighestState != default
        && LevelRules.Level(Data, cds) < 5 && !IsPartyMember(cds);

    /// <summary>A Coup de Grace swing: a successful attack on a creature adds the instant-death
    /// on-hit effect, and the outcome is marked as a Coup de Grace.</summary>
    private static AttackOutcome CoupDeGraceOutcome(CreatureObject attacker, GameObject target, AttackOutcome outcome, List<Effect> onHit)
    {
        // The outcome is marked Coup de Grace even on a miss. Only the death effect needs a hit on
        // a creature.
        if (CombatRules.Hits(outcome.Result) && target is CreatureObject) onHit.Add(OnHitDeath(attacker));
        return outcome with { CoupDeGrace = true };
    }

    /// <summary>A successful attack on a creature that carries an on-hit list: its combat log goes
    /// out and the list applies, and the returned outcome no longer carries either. Any other
    /// outcome comes back unchanged.</summary>
    private GameWorld.AttackOutcome LandOnHitList(CreatureObject attacker, GameObject target, AttackOutcome outcome)
    {
        if (CombatRules.Hits(outcome.Result) && target is CreatureObject &&
            outcome.OnHit is { } list)
        {
            SendAttackLog(attacker, target, outcome);
            ApplyOnHit(target, list);
            return outcome with
            {
                Line = null,
                Breakdowns = null,
                DeflectionLine = null,
                OnHit = null,
            };
        }
        return outcome;
    }

    /// <summary>The attacked event: the target's last attacker and hostility, the factions' combat
    /// signals, the attacker's invisibility and sanctuary removed and his last weapon noted, then,
    /// on a living and conscious target, its attacked script event.</summary>
    private void AttackedEvent(CreatureObject attacker, GameObject target, bool offHand)
    {
        // A placeable or door that still stands fires its own melee-attacked event.
        if (target is not CreatureObject t || t.Destroyed)
        {
            // A destroyed creature also reaches this branch, and it only returns.
            if (target is SituatedObject s && !s.Destroyed)
            {
                s.LastAttacker = attacker;
                SetHostileActor(s, attacker);
                RemoveInvisibilityAndSanctuary(attacker);
                attacker.LastWeaponUsed = CombatRules.LastWeaponSlotItem(this, attacker, offHand);
                FireEvent(s, "OnMeleeAttacked", new EventContext { LastAttacker = attacker.Id });
            }
            return;
        }
        t.LastAttacker = attacker;
        Stalls.Attacked(t, attacker);
        SetHostileActor(t, attacker);
        // Both sides' factions are signalled.
        SignalCombatToFaction(attacker, t);
        SignalCombatToFaction(t, attacker);
        RemoveInvisibilityAndSanctuary(attacker);
        attacker.LastWeaponUsed = CombatRules.LastWeaponSlotItem(this, attacker, offHand);
        // A dead or downed creature still gets the bookkeeping above, but no script event.
        if (t.IsDead || IsDowned(t)) return;
        FireEvent(t, "ScriptAttacked", new EventContext { LastAttacker = attacker.Id });
        // This runs only after the script event, so never for dead or downed targets.
        if (TslRules.Powers(Data)) RemoveSetStates18And19(t);
    }

    /// <summary>The attacked event for an attack with no off-hand swing.</summary>
    internal void SignalAttacked(CreatureObject attacker, GameObject target) => AttackedEvent(attacker, target, offHand: false);

    /// <summary>A standalone bolt with the given result and no attack outcome behind it.</summary>
    internal void FireVisualBolt(CreatureObject shooter, CreatureObject target, int result)
    {
        // A visual bolt carries no on-hit list and no feedback, and uses feat 0.
        FireBolt(shooter, target, null, result, 0, new List<(int, GameObject)>(), false);
    }

    public event Action<BoltFired>? BoltFired;

    /// <summary>Fires one bolt from the attacker at the target: a bolt that strikes flies to the
    /// target, one that misses to a miss end, and a turned-away bolt flies a second leg. The
    /// attack outcome, if any, lands when the bolt arrives; <paramref name="feedback"/> holds
    /// feedback messages sent after the flight time.</summary>
    private void FireBolt(CreatureObject attacker, GameObject target, AttackOutcome? outcome,
        int cosmeticResult, int feat, List<(int Result, GameObject Origin)> onHit,
        bool leftHand = false, List<Effect>? onHitEffects = null, List<int>? feedback = null)
    {
        if (feedback is { Count: > 0 })
        {
            // The messages are copied before clearing because the list is shared with the round's
            // other bolts.
            int[] messages = [.. feedback];
            feedback.Clear();
            // The delay uses the flight to the target even when this bolt misses.
            AfterHit(BoltRules.FlightSeconds(attacker.Position, target.Position), "a bolt's feedback list", () =>
            {
                foreach (int message in messages) SendFeedback(attacker, message);
            });
        }
        if (outcome is { } attackOutcome)
        {
            // The attacked event and the swing's combat log go out as the bolt fires.
            AttackedEvent(attacker, target, attackOutcome.OffHand);
            SendAttackLog(attacker, target, attackOutcome);
        }
        int? ammunition = CombatRules.AmmunitionType(this, attacker, leftHand);
        int shownMiss = outcome is { } winnerOutcome ? winnerOutcome.Result : cosmeticResult;
        bool hitsTarget = BoltRules.StrikesTarget(shownMiss);
        // The path is taken after this normalization, so every result that does not strike follows
        // the Miss path. Only striking results can reach the deflect or shield paths.
        if (!hitsTarget) shownMiss = (int)AttackResult.Miss;
        var missPath = BoltRules.Path(shownMiss);
        Vector3 end, deflectEnd = default;
        float seconds, leg2Seconds = 0;
        if (hitsTarget)
        {
            // The bolt aims 1.25 units above the target's position on Z.
            end = target.Position + new Vector3(0, 0, 1.25f);
            seconds = BoltRules.FlightSeconds(attacker.Position, target.Position);
        }
        else
        {
            end = MissEnd(attacker, target);
            seconds = BoltRules.FlightSeconds(attacker.Position, end);
            if (Trace) TraceShotEnd("miss end", attacker, target, outcome?.Result ?? cosmeticResult, end, _lastShotBlock);
        }
        // A bolt turned away or into a shield flies a second leg from the target to a miss end
        // past it; one deflected back returns along its path.
        if (missPath is BoltPath.DeflectAway or BoltPath.Shield)
        {
            deflectEnd = MissEnd(target, attacker);
            leg2Seconds = BoltRules.FlightSeconds(target.Position, deflectEnd);
            if (Trace) TraceShotEnd("deflection end", attacker, target, shownMiss, deflectEnd, _lastShotBlock);
        }
        else if (missPath == BoltPath.DeflectBack) leg2Seconds = seconds;
        var shot = new BoltFired(attacker, target, end, ammunition ?? 0, seconds, BoltRules.HitFlag(shownMiss))
        {
            Result = shownMiss, Homing = hitsTarget ? target : null,
            Node = hitsTarget ? BoltRules.TargetNode(target, shownMiss) : "",
            Path = missPath, Leg2End = deflectEnd, Leg2Seconds = leg2Seconds,
            ShieldRadius = missPath == BoltPath.Shield && target is CreatureObject st
                ? BoltRules.ShieldRadius(Data.Get2DA("forceshields"), ForceShieldRow(st),
                    st.AppearanceType) : 0,
            Columns = BoltRules.Columns(feat), LeftHand = leftHand,
        };
        if (Trace) Log($"[trace] {Time:0.000}s bolt {attacker} → {target}: result {shownMiss}, path {(int)missPath}, {seconds:0.000} s" +
            (leg2Seconds > 0 ? $" + {leg2Seconds:0.000} s" : "") +
            (shot.ShieldRadius > 0 ? $", turns {shot.ShieldRadius} m out" : "") +
            (ammunition is null ? $", no bolt: nothing in the {(leftHand ? "left" : "right")} hand" : ""));
        // Without ammunition no bolt is shown, but the outcome, feedback and on-hit effects are
        // still scheduled.
        if (ammunition is not null) BoltFired?.Invoke(shot);
        if (!hitsTarget) After(seconds, CancelCold);
        else if (missPath is BoltPath.DeflectAway or BoltPath.Shield)
            After(leg2Seconds, () => Log($"{target} tracked the missile" + (missPath == BoltPath.Shield ? " into the shield" : "")));
        if (hitsTarget && onHit.Count > 0)
        {
            var posted = onHit.ToArray();
            onHit.Clear();
            After(seconds, () =>
            {
                // The shooter's on-hit messages post when the bolt arrives.
                foreach (var (result, origin) in posted) PostOnHitMessages(result, origin);
            });
        }
        // A bolt deflected back or into a shield schedules the target's deflect reaction.
        if (ammunition is not null && missPath is BoltPath.DeflectBack or BoltPath.Shield &&
            target is CreatureObject tb)
        {
            ScheduleDeflectReaction(tb, shot);
            // The target records when the deflected bolt reaches it.
            tb.DeflectionArrivesAt = Time + shot.Seconds;
        }
        // The attack outcome lands when the bolt arrives.
        if (outcome is { } landing)
        {
            if (landing.Result == (int)AttackResult.AutomaticHit && target is CreatureObject)
                ReturnBolt(attacker, landing, 2f * seconds);
            AfterHit(seconds, "a bolt's hit", () => LandOnHit(attacker, target, landing));
        }
        if (hitsTarget && onHitEffects is { Count: > 0 })
        {
            var posted = onHitEffects.ToArray();
            onHitEffects.Clear();
            AfterHit(seconds, "a bolt's on-hit list", () =>
            {
                foreach (var effect in posted) ApplyOnHitEffect(target, effect);
            });
        }
    }

    /// <summary>The return shot: the weapon's own damage, reduced by the shooter's resistance and
    /// immunity, lands on the shooter after <paramref name="delay"/> seconds unless the shooter is
    /// gone, dead, or downed by then.</summary>
    private void ReturnBolt(CreatureObject shooter, AttackOutcome outcome, float delay)
    {
        int type = CombatRules.WeaponDamageType(this, shooter, outcome.OffHand);
        // Resistance applies before immunity, and the result is clamped at 0.
        int damage = DoDamageResistance(shooter, shooter, outcome.Damage, type);
        damage = Math.Max(0, DoDamageImmunity(shooter, shooter, damage, type));
        if (Trace) Log($"[trace] returned bolt: {shooter} takes {damage} of {outcome.Damage} in {delay:0.000} s");
        AfterHit(delay, "a returned bolt", () =>
        {
            // The shooter's state is checked when the shot lands, not when it is scheduled.
            if (shooter.Destroyed || shooter.IsDead || IsDowned(shooter)) return;
            Damage(shooter, damage, shooter, realBase: true, droids: true, breakable: false, type, outcome.DamageList);
        });
    }

    /// <summary>The attack's combat-log lines: the summary line, the breakdown blocks, and the
    /// deflection line, each sent to the attacker and, for a creature target, to the target.</summary>
    internal void SendAttackLog(CreatureObject attacker, GameObject target, AttackOutcome outcome)
    {
        void Send(string line, bool red)
        {
            SendCombatLogLine(attacker, line, red: red);
            if (target is CreatureObject) SendCombatLogLine(target, line, red: red);
        }
        // Only the summary line is sent red.
        if (outcome.Line is { } lineTx) Send(lineTx, red: true);
        if (outcome.Breakdowns is { } blocks) foreach (var block in blocks) Send(block, red: false);
        if (outcome.DeflectionLine is { } deflectionLine) Send(deflectionLine, red: false);
    }
}
