/*
 * Resolves one scheduled attack into a list of per-swing outcomes and then delivers them over
 * time. Resolve builds the swings: one per on-hand attack, plus one for the off hand, cut down to
 * the shot count for ranged attacks. It rolls or forces each swing, then adjusts the list: special
 * effects, coup de grace, the round's gathered on-hit effects, sneak feedback, cosmetic ranged
 * results and summary lines. After setting the clip, sounds and the defender's reaction, it queues
 * delivery in attacker.Round.PendingHits. Melee swings land at animation hit times, and each
 * ranged shot calls FireBolt, which works out the bolt's path and flight time and schedules its
 * impact, visuals and landing.
 */
using System.Numerics;

namespace Pelbenia.Core.World;

public sealed partial class GameWorld
{
    /// <summary>
    /// feats.First is used only for the first swing's sneak test and attack roll, and feats.Second
    /// for every later swing. feats.Second alone feeds damage, critical multipliers, summaries and
    /// bolt columns.
    /// </summary>
    private void Resolve(CreatureObject attacker, ScheduledAttack attack, int attackId,
                         (int First, int Second) feats, int animationRow, int swingRow, float clipRate, string clip)
    {
        EndStealth(attacker);

        GameObject target = attack.Target;

        var outcomes = new List<AttackOutcome>();

        // One swing per on-hand attack, plus one for the off hand.
        int onHand = Math.Max(1, attacker.Round.OnHandAttacks);
        bool offHand = attacker.Round.OffHandAttacks > 0;
        // Example: two on-hand attacks plus an off-hand attack give [false, false, true]. An
        // OnHandAttacks of 0 still yields one swing because of the Math.Max.
        var swings = new List<bool>(onHand + 1);   // true = the off hand
        for (int i = 0; i < onHand; i++)
            swings.Add(false);

        if (offHand)
            swings.Add(true);

        bool ranged = CombatRules.IsRanged(this, attacker);
        // A ranged attack resolves no more swings than its animation has shots.
        float[] shotTimes = Array.Empty<float>();

        if (ranged)
        {
            // Trimming cuts from the end, so the off-hand swing is dropped first. With 3 swings
            // and 2 shots, only the two on-hand swings remain. With 0 shots, no swings are left
            // and the round produces no outcomes.
            shotTimes = CombatRules.ShotTimes(this, attacker, swingRow);

            if (swings.Count > shotTimes.Length)
                swings.RemoveRange(shotTimes.Length, swings.Count - shotTimes.Length);
        }

        if (ranged && shotTimes.Length == 0)
        {
            Log($"[combat] {attacker}'s attack has no shots: row {swingRow}, appearance {attacker.AppearanceType}");
        }
        else if (onHand + (offHand ? 1 : 0) > 1)
        {
            Log(
                $"[combat] {attacker}'s attack resolves {swings.Count} attacks ({onHand} on-hand{(offHand ? " + 1 off-hand" : "")}" +
                (swings.Count < onHand + (offHand ? 1 : 0) ? $", {shotTimes.Length} shots" : "") + ")");
        }
        // A plot target, or a party member's attack during dialogue, takes no damage.
        bool dialogAttack = target is CreatureObject { Plot: true } ||
                            target is SituatedObject { Plot: true };
        // An uncontrolled hit still rolls and records its attack, but skips the damage roll and
        // on-hit gathering below.
        bool uncontrolledHit = dialogAttack || (DialogState && IsPartyMember(attacker));

        // These two flags are passed by ref to WithRecordFlags so that each swing's roll can
        // update them.
        bool attackArmored = false;
        bool sneakMuffled = false;

        bool coupDeGrace = !ranged && attacker.Round.AttackRecord is { CoupDeGrace: true };
        // Once true, it stays true: each swing ORs in its own sneak result, so later swings and
        // their records carry it.
        bool sneakRecord = attacker.Round.AttackRecord is { SneakAttack: true };

        var sneakFeedback = new List<int>();

        // attackOnHit[i] is swing i's on-hit effect list.
        var attackOnHit = new List<Effect>?[swings.Count];
        // Starts at -1 and is threaded by ref through OnHitProperties, then handed to
        // SpecialAttackEffects.
        int nextOnHitSlot = -1;

        for (int i = 0; i < swings.Count; i++)
        {
            bool swingOffHand = swings[i];
            SneakAttacks.Test sneak = SneakAttacks.Resolve(this, attacker, target, swingOffHand,
                ranged, i == 0 ? feats.First : feats.Second);
            sneakRecord |= sneak.Sets;

            // One entry is added per immune swing, so two immune swings give two feedback entries.
            if (sneak.Immune)
                sneakFeedback.Add(ImmunityTypes.SneakAttackFeedback);

            if (Trace && sneak.Path != SneakAttacks.SneakPath.None)
            {
                Log($"[trace] sneak attack: {attacker} on {target}: {sneak.Path}{
                    (sneak.Immune ? ", immune (feedback 0x86)" : sneak.Sets ? "" : ", refused")}");
            }

            coupDeGrace |= !ranged && CoupDeGraceApplies(target);

            // A forced result skips the roll entirely. Forced result 9 on an uncontrolled hit
            // deals 0; any other forced result deals ForcedDamage, or 0 if that is null. The
            // record keeps the previous roll and modifier, and with no Roll the outcome gets no
            // summary line later.
            if (attack.ForcedResult is int forced)
            {
                int forcedDamage = forced == 9 && uncontrolledHit ? 0 : (attack.ForcedDamage ?? 0);
                outcomes.Add(new AttackOutcome(forced, forcedDamage, Array.Empty<int>(), null, null, null, swingOffHand, null, null, null, null));

                attacker.Round.AttackRecord = new AttackRecord(ranged, swingOffHand,
                    attacker.Round.AttackRecord?.Roll ?? 0, attacker.Round.AttackRecord?.Modifier ?? 0,
                    coupDeGrace, sneakRecord);
            }
            else
            {
                var attackRoll = CombatRules.RollAttack(this, attacker, target, swingOffHand,
                    i == 0 ? feats.First : feats.Second, coupDeGrace)
                    .WithRecordFlags(ref attackArmored, ref sneakMuffled);

                // ModAttackResult may replace the rolled result before anything reads it, so the
                // record and outcome reflect the modified roll.
                attackRoll = ModAttackResult(attacker, target, attackRoll, swingOffHand, ranged, i,
                    i == 0 ? feats.First : feats.Second);

                // Rewritten every swing, so after the loop the record describes the last swing.
                attacker.Round.AttackRecord = new AttackRecord(ranged, swingOffHand,
                    attackRoll.Roll, attackRoll.Modifier, coupDeGrace, sneakRecord);

                if (Trace && attackRoll.Deflection is { Rolled: true } d)
                {
                    Log($"[trace] deflection: {target} {d.Roll} + {d.FeatBonus} + bab {d.BaseAttackBonus} + items {d.ItemBonus} = {d.Total} vs. attack {d.Attack}: result {(d.Result == 0 ? attackRoll.Result : d.Result)}");
                }

                List<HitFeedbackLine>? damageLines = null;
                int[]? speechTree = null;
                DamageBonusParts? damageParts = null;

                int damage = 0;
                // Result 9 rolls damage even though Hits rejects it, and RollDamage is told so
                // through sentBack.
                if (CombatRules.Hits(attackRoll.Result) || attackRoll.Result == 9)
                {
                    if (!uncontrolledHit)
                    {
                        damageLines = new List<HitFeedbackLine>();
                        // Entry 14 of this array, filled by RollDamage, later decides whether a
                        // damage breakdown is built.
                        speechTree = new int[15];
                        damageParts = new DamageBonusParts();

                        damage = CombatRules.RollDamage(this, attacker, swingOffHand, attackRoll.Result == 2,
                            feats.Second, target, false, damageLines, speechTree, damageParts, false, null,
                            sneakRecord, sentBack: attackRoll.Result == 9);

                        // On-hit properties are collected only against creatures and kept in this
                        // swing's slot until after the loop.
                        if (target is CreatureObject creature)
                        {
                            attackOnHit[i] = OnHitProperties(attacker, creature, swingOffHand, damageLines, ref nextOnHitSlot);
                        }
                    }
                }

                // Called for every rolled swing; a miss or uncontrolled hit reports 0 damage.
                AttackRolled(attacker, target, attackRoll, ranged, swingOffHand, i, feats.Second, damage);

                // Result 2, or a roll the target was critical-immune to, gets the
                // CriticalMultiplier value for the breakdown; otherwise 0.
                int effect = attackRoll.Result == 2 || attackRoll.CriticalImmune
                    ? CombatRules.CriticalMultiplier(this, attacker, swingOffHand, feats.Second, target)
                    : 0;

                outcomes.Add(new AttackOutcome(attackRoll.Result, damage,
                    attackRoll.CriticalImmune ? new[] { ImmunityTypes.Feedback(ImmunityTypes.CriticalHit) } : Array.Empty<int>(), null,
                    null, damageLines is { Count: > 0 } ? damageLines : null, swingOffHand,
                    DeflectionBreakdown(target, attackRoll.Deflection), speechTree, attackRoll,
                    AttackBreakdowns(attackRoll, swingOffHand, speechTree?[14] ?? 0, speechTree, effect, damageParts),
                    0, (speechTree?[14] ?? 0) > 0 ? DamageBreakdownTerms(speechTree!, damageParts!) : null,
                    false, sneakRecord));
            }
        }

        // Sees the outcomes as rolled, before any of the adjustments below.
        CountFuryRound(attacker, target, outcomes);

        // Only the first outcome gets special effects, and only when nothing was forced.
        if (attack.ForcedResult is null && outcomes.Count > 0)
        {
            outcomes[0] = SpecialAttackEffects(attacker, target, feats.Second, ranged, outcomes[0],
                nextOnHitSlot);
        }

        // The round's on-hit effects are gathered into one list.
        List<Effect> roundOnHit = new List<Effect>();

        // Melee moves the first outcome's own on-hit list into the round list, so the effects
        // travel in one place rather than two.
        if (!ranged && outcomes.Count > 0)
        {
            var landed = outcomes[0];

            if (landed.OnHit is { } material)
            {
                roundOnHit.AddRange(material);
                outcomes[0] = outcomes[0] with { OnHit = null };
            }
        }

        // attackOnHit and outcomes share indices because each swing adds exactly one outcome. With
        // coup de grace, each hitting outcome adds a death effect to roundOnHit.
        for (int i = 0; i < outcomes.Count; i++)
        {
            if (attackOnHit[i] is { } pending)
                roundOnHit.AddRange(pending);

            if (coupDeGrace)
                outcomes[i] = CoupDeGraceOutcome(attacker, target, outcomes[i], roundOnHit);
        }

        if (!ranged && roundOnHit.Count > 0)
        {
            // The whole round's on-hit list rides on the first hitting outcome. If no outcome
            // hits, the list is not attached here. Ranged attacks hand the list to the bolts
            // instead.
            int hit = outcomes.FindIndex(o => CombatRules.Hits(o.Result));

            if (hit >= 0)
                outcomes[hit] = outcomes[hit] with { OnHit = roundOnHit };
        }

        if (!ranged && sneakFeedback.Count > 0)
        {
            // Sneak feedback goes before the hit's own feedback. For ranged attacks it is posted
            // by the first bolt.
            int hit = outcomes.FindIndex(o => CombatRules.Hits(o.Result));

            if (hit >= 0)
            {
                outcomes[hit] = outcomes[hit] with
                {
                    Feedback = sneakFeedback.Concat(outcomes[hit].Feedback).ToArray()
                };
            }
        }

        if (!ranged)
        {
            // A negative feat is stored as 0.
            attacker.CurrentCombatFeat = Math.Max(feats.Second, 0);
        }

        // Results 8 through 10 count as connecting for the reaction, even though
        // Hits does not accept them.
        bool connects = outcomes.Exists(a => CombatRules.Hits(a.Result) || a.Result is >= 8 and <= 10);

        // Ranged: each rolled swing takes a random shot; the remaining shots get a cosmetic outcome.
        var missedShots = new List<int>();
        // shuffledShots holds each shot's hand, and cosmeticMisses holds each shot's fallback
        // result.
        var shuffledShots = Array.Empty<bool>();
        var cosmeticMisses = Array.Empty<int>();

        if (ranged)
        {
            // Despite its name, missedShots maps outcome i to a distinct random shot. Example: 3
            // shots and 2 outcomes might give [2, 0], leaving shot 1 with only its cosmetic
            // result.
            missedShots = Enumerable.Range(0, shotTimes.Length).OrderBy(_ => Random.Next())
                .Take(outcomes.Count).ToList();

            shuffledShots = new bool[shotTimes.Length];
            cosmeticMisses = new int[shotTimes.Length];

            for (int i = 0; i < shotTimes.Length; i++)
            {
                shuffledShots[i] = CombatRules.ShotFromLeftHand(this, attacker, swingRow, i);
                cosmeticMisses[i] = MissedShotResult(attacker, target, shuffledShots[i]);
            }

            for (int i = 0; i < outcomes.Count; i++)
            {
                // An outcome in 4..6 takes its shot's cosmetic result, unless that cosmetic result
                // is 4. Example: outcome 5 on a shot whose cosmetic result is 6 becomes 6.
                if (outcomes[i].Result is >= 4 and <= 6 && cosmeticMisses[missedShots[i]] != 4)
                    outcomes[i] = outcomes[i] with { Result = cosmeticMisses[missedShots[i]] };
            }
        }

        // WeaponSucks lets this message appear at most once until the flag is reset.
        if (ranged && attack.ForcedResult == null && !attacker.Round.WeaponSucks)
        {
            // A ranged hit that does nothing, from a weapon that can't hurt the target, says so once.
            int weakShot = outcomes.FindIndex(o => CombatRules.Hits(o.Result) && o.Damage < 1);

            if (weakShot >= 0 && !CanDamageTarget(attacker, target, feats.Second))
            {
                outcomes[weakShot] = outcomes[weakShot] with { Feedback = outcomes[weakShot].Feedback.Concat(new[] { WeaponCannotDamageMessage }).ToArray() };
                attacker.Round.WeaponSucks = true;
            }
        }

        // Only rolled outcomes have a Roll, so forced outcomes get no summary line.
        for (int i = 0; i < outcomes.Count; i++)
            if (outcomes[i].Roll is { } roll)
                outcomes[i] = outcomes[i] with { Line = AttackSummary(attacker, target, outcomes[i],
                    roll, feats.Second) };

        var landedOutcome = outcomes.Count > 0 ? outcomes[0] : default(AttackOutcome?);
        // Null when the round produced no outcomes.
        attacker.Round.CurrentResult = landedOutcome?.Result;

        // When the swing is unseen, the clip and sounds are skipped, but React still receives the
        // flag.
        bool viewerUnseen = SwingUnseenInConversation(attacker);

        if (!viewerUnseen)
        {
            // The last flag is set when the first outcome hits a creature for at least its current
            // hit points.
            attacker.SetClipAttack(new ClipAttack(clip, target, landedOutcome?.Result ?? 0, ranged, landedOutcome is { } d && target is CreatureObject tgt && CombatRules.Hits(d.Result) && d.Damage >= tgt.CurrentHitPoints, CombatRules.AttackType(this, attacker),
                feats.Second > 0));

            // Sounds treat the attack as connected when any outcome is result 2, unless the result
            // was forced.
            bool connected = attack.ForcedResult == null && outcomes.Exists(a => a.Result == 2);

            AttackStartSounds(attacker, target, ranged, connected);
        }

        // Only a creature gets a reaction.
        if (target is CreatureObject defender)
        {
            React(attacker, defender, attackId, animationRow, outcomes, ranged, connects, clipRate, viewerUnseen);
        }

        if (ranged)
        {
            var crackAt = new List<(int Result, GameObject Target)>();
            var table = Data.Get2DA("damagehitvisual");

            for (int i = 0; i < outcomes.Count; i++)
            {
                // Math.Min only guards the index, since outcomes and swings have equal counts.
                BoltRules.AddOnHitVisuals(table, outcomes[i].Result, outcomes[i].Damage,
                    CombatRules.WeaponDamageType(this, attacker, swings[Math.Min(i, swings.Count - 1)]), attacker, target, crackAt);
            }

            // One bolt is scheduled per shot, converting seconds to milliseconds. Shots without an
            // outcome fly with only their cosmetic result. crackAt, roundOnHit and sneakFeedback
            // are shared across these bolts, and FireBolt copies and clears each one, so each is
            // delivered at most once.
            for (int i = 0; i < shotTimes.Length; i++)
            {
                int shot = missedShots.IndexOf(i);
                AttackOutcome? outcome = shot < 0 ? null : outcomes[shot];
                int cosmetic = cosmeticMisses[i];
                bool leftHand = shuffledShots[i];
                attacker.Round.PendingHits.Add((shotTimes[i] * 1000f,
                    () => FireBolt(attacker, target, outcome, cosmetic, feats.Second, crackAt, leftHand,
                                   roundOnHit, feedback: sneakFeedback)));
            }
        }
        else
        {
            for (int i = 0; i < outcomes.Count; i++)
            {
                var outcome = outcomes[i];
                // The first swing lands at swingRow's first hit time. A later swing i lands no
                // earlier than that, nor earlier than animationRow's i-th hit time.
                float d = CombatRules.HitTimeMs(this, swingRow, 0);

                if (i > 0)
                    d = Math.Max(d, CombatRules.HitTimeMs(this, animationRow, i));

                bool jumpStrike = i == 0 && IsForceJumpFeat(attack.Feat);
                attacker.Round.PendingHits.Add((d, () =>
                {
                    // The jump flag is checked when the hit fires, not when it is queued.
                    if (jumpStrike && attacker.JumpKeyHold is not null) attacker.JumpStruck = true;
                    // The on-hit list and its log lines are applied before Land sees the outcome.
                    var landed = LandOnHitList(attacker, target, outcome);

                    AttackedEvent(attacker, target, outcome.OffHand);
                    SendMissText(attacker, target, outcome.Result);

                    Land(attacker, target, landed, false);
                }));
            }
        }
    }

    /// <summary>Whether a swing at this target counts as a coup de grace.</summary>
    internal bool CoupDeGraceApplies(GameObject target) =>
        !IsTsl && target is CreatureObject c && c.HighestState != 0 && LevelRules.Level(Data, c) < 5 && !IsPartyMember(c);

    /// <summary>
    /// Adds a death effect to the shared round list only on a hit against a creature. Every outcome
    /// is flagged, including misses.
    /// </summary>
    private static AttackOutcome CoupDeGraceOutcome(CreatureObject attacker, GameObject target, AttackOutcome outcome, List<Effect> onHit)
    {
        if (CombatRules.Hits(outcome.Result) && target is CreatureObject)
            onHit.Add(OnHitDeath(attacker));

        return outcome with { CoupDeGrace = true };
    }

    /// <summary>When a hit's on-hit list lands on a creature: sends its log lines, applies its
    /// effects, and clears the outcome's log and on-hit fields. Any other outcome is returned
    /// untouched.</summary>
    private AttackOutcome LandOnHitList(CreatureObject attacker, GameObject target, AttackOutcome outcome)
    {
        // Targets that are not creatures keep the outcome's log and on-hit fields.
        if (CombatRules.Hits(outcome.Result) && outcome.OnHit is { } onHit && target is CreatureObject)
        {
            SendAttackLog(attacker, target, outcome);
            ApplyOnHit(target, onHit);

            return outcome with { Line = null, Breakdowns = null, DeflectionLine = null, OnHit = null };
        }

        return outcome;
    }

    /// <summary>Marks the target as attacked: its last attacker, hostility, faction signals, the
    /// attacker's last weapon used, and the target's attacked event.</summary>
    private void AttackedEvent(CreatureObject attacker, GameObject target, bool offHand)
    {
        // A destroyed creature also takes this branch and gets none of the creature bookkeeping. A
        // situated object is handled only while it is not destroyed.
        if (target is not CreatureObject defender || defender.Destroyed)
        {
            if (target is SituatedObject sitObject && !sitObject.Destroyed)
            {
                sitObject.LastAttacker = attacker;
                SetHostileActor(sitObject, attacker);
                RemoveInvisibilityAndSanctuary(attacker);
                attacker.LastWeaponUsed = CombatRules.LastWeaponSlotItem(this, attacker, offHand);
                FireEvent(sitObject, "OnMeleeAttacked", new EventContext { LastAttacker = attacker.Id });
            }

            return;
        }

        defender.LastAttacker = attacker;
        Stalls.Attacked(defender, attacker);
        SetHostileActor(defender, attacker);
        // Faction combat is signalled in both directions.
        SignalCombatToFaction(attacker, defender);
        SignalCombatToFaction(defender, attacker);
        RemoveInvisibilityAndSanctuary(attacker);
        attacker.LastWeaponUsed = CombatRules.LastWeaponSlotItem(this, attacker, offHand);

        // A dead or downed defender still gets the bookkeeping above, but no script event.
        if (defender.IsDead || IsDowned(defender))
            return;

        FireEvent(defender, "ScriptAttacked", new EventContext { LastAttacker = attacker.Id });

        if (TslRules.Powers(Data))
            RemoveSetStates18And19(defender);
    }

    /// <summary>Marks the target as attacked by the attacker's on-hand weapon.</summary>
    internal void SignalAttacked(CreatureObject attacker, GameObject target) =>
        AttackedEvent(attacker, target, offHand: false);

    /// <summary>Puts a bolt in flight with no rolled outcome behind it, for the tests
    /// that watch the graph's result branching directly.</summary>
    internal void FireVisualBolt(CreatureObject shooter, CreatureObject target, int result)
    {
        // Uses an empty crack list and passes no feedback or on-hit effects.
        FireBolt(shooter, target, null, result, 0, new List<(int, GameObject)>());
    }

    /// <summary>Raised when a bolt is put in flight.</summary>
    public event Action<BoltFired>? BoltFired;

    private void FireBolt(CreatureObject attacker, GameObject target, AttackOutcome? outcome, int cosmeticResult,
                          int feat, List<(int Result, GameObject Target)> onHit, bool leftHand = false,
                          List<Effect>? onHitEffects = null, List<int>? feedback = null)
    {
        if (feedback is { Count: > 0 })
        {
            // Copying and then clearing lets the shared list post once across all of the round's
            // bolts, timed to this bolt's flight.
            var posted = feedback.ToArray();
            feedback.Clear();
            AfterHit(BoltRules.FlightSeconds(attacker.Position, target.Position), "a bolt's feedback list",
                () => PostFeedback(attacker, target, posted.ToList()));
        }

        if (outcome is { } o)
        {
            // The attacked event and attack log fire when the bolt is launched, not when it
            // arrives.
            AttackedEvent(attacker, target, o.OffHand);
            SendAttackLog(attacker, target, o);
        }

        int? ammunition = CombatRules.AmmunitionType(this, attacker, leftHand);

        // Without an outcome the cosmetic result is used. Any result that does not strike is
        // normalised to 4 before the path is chosen.
        int result = outcome?.Result ?? cosmeticResult;
        bool struck = BoltRules.StrikesTarget(result);
        if (!struck) result = 4;
        var path = BoltRules.Path(result);

        Vector3 destination;
        float seconds;
        if (struck)
        {
            // A striking bolt aims 1.25 units above the target's position.
            destination = target.Position + new Vector3(0, 0, 1.25f);
            seconds = BoltRules.FlightSeconds(attacker.Position, target.Position);
        }
        else
        {
            destination = MissEnd(attacker, target);
            seconds = BoltRules.FlightSeconds(attacker.Position, destination);

            if (Trace)
            {
                int tracedResult = outcome?.Result ?? cosmeticResult;
                TraceShotEnd("miss end", attacker, target, tracedResult, destination, _lastShotBlock);
            }
        }

        // These stay at their defaults unless the path needs a second leg.
        Vector3 leg2End = default;
        float seconds2 = 0;

        if (path is BoltPath.DeflectAway or BoltPath.Shield)
        {
            // A deflected bolt flies on from the target to the end of its own miss line.
            leg2End = MissEnd(target, attacker);
            // The second leg's time is measured from the target to the end of its miss line.
            seconds2 = BoltRules.FlightSeconds(target.Position, leg2End);

            if (Trace)
                TraceShotEnd("deflection end", attacker, target, result, leg2End, _lastShotBlock);
        }
        else if (path == BoltPath.DeflectBack)
        {
            // Sent straight back: the second leg is as long as the first.
            seconds2 = seconds;
        }
        var fired = new BoltFired(attacker, target, destination, ammunition.GetValueOrDefault(), seconds, BoltRules.HitFlag(result))
        {
            Result = result,
            Homing = struck ? target : null,
            Node = struck ? BoltRules.TargetNode(target, result) : "",
            Path = path,
            Leg2End = leg2End,
            Leg2Seconds = seconds2,
            ShieldRadius = path == BoltPath.Shield && target is CreatureObject shieldBearer
                ? BoltRules.ShieldRadius(Data.Get2DA("forceshields"), ForceShieldRow(shieldBearer), shieldBearer.AppearanceType) : 0,
            Columns = BoltRules.Columns(feat),
            LeftHand = leftHand,
        };

        if (Trace)
        {
            Log($"[trace] {Time:0.000}s bolt {attacker} → {target}: result {result}, path {(int)path}, {seconds:0.000} s" +
                (seconds2 > 0 ? $" + {seconds2:0.000} s" : "") +
                (fired.ShieldRadius > 0 ? $", turns {fired.ShieldRadius} m out" : "") +
                (ammunition == null ? $", no bolt: nothing in the {(leftHand ? "left" : "right")} hand" : ""));
        }
        if (ammunition != null) BoltFired?.Invoke(fired);

        // A miss, and a deflection's second leg, end at the end of their miss line.
        if (!struck)
        {
            // A miss impacts at the end of its miss line after the first leg.
            After(seconds, () => MissImpact(attacker, destination));
        }
        else if (path is BoltPath.DeflectAway or BoltPath.Shield)
        {
            // The deflected leg's impact is scheduled after seconds2 alone, counted from now.
            After(seconds2, () => MissImpact(target, leg2End));
        }

        if (struck && onHit.Count > 0)
        {
            // The shared crack list is copied and cleared, so only the first striking bolt spawns
            // the visuals.
            var posted = onHit.ToArray();
            onHit.Clear();
            After(seconds, () =>
            {
                // Falls back to 0 when the table is missing.
                int spawned = Data.Get2DA("placeableobjsnds")?.Find("nodename", "hit") ?? 0;
                BoltRules.Spawn(posted, spawned, BoltRules.ReferencePosition(attacker.Position, attacker.Facing, target.Position), attacker, target);
            });
        }

        // A deflected bolt makes the defender react as it arrives.
        if (ammunition != null && (path is BoltPath.DeflectAway or BoltPath.DeflectBack) && target is CreatureObject defender)
        {
            ScheduleDeflectReaction(defender, fired);
            // Records when the deflected bolt reaches the defender, using the bolt's first-leg
            // time.
            defender.DeflectionArrivesAt = Time + fired.Seconds;
        }

        if (outcome is { } landed)
        {
            // This result sends the bolt back at the shooter.
            if (landed.Result == 9 && target is CreatureObject)
                ReturnBolt(attacker, landed, 2 * seconds);

            // Every rolled outcome, miss or hit, lands when the bolt arrives.
            AfterHit(seconds, "a bolt's hit", () => Land(attacker, target, landed, false));
        }

        if (struck && onHitEffects is { Count: > 0 })
        {
            // Copied and cleared, so only the first striking bolt applies the round's on-hit
            // effects.
            var posted = onHitEffects.ToArray();
            onHitEffects.Clear();
            AfterHit(seconds, "a bolt's on-hit list", () => ApplyOnHit(target, posted));
        }
    }

    /// <summary>A bolt sent back at its shooter: the shooter takes the shot's damage after the
    /// given delay.</summary>
    private void ReturnBolt(CreatureObject shooter, AttackOutcome outcome, float delay)
    {
        int type = CombatRules.WeaponDamageType(this, shooter, outcome.OffHand);
        // The shooter's own resistance and immunity reduce the damage now, at scheduling time, and
        // the result is floored at 0.
        int damage = DoDamageResistance(shooter, shooter, outcome.Damage, type, false);
        damage = Math.Max(0, DoDamageImmunity(shooter, shooter, damage, type, false));

        if (Trace)
            Log($"[trace] returned bolt: {shooter} takes {damage} of {outcome.Damage} in {delay:0.000} s");

        AfterHit(delay, "a returned bolt", () =>
        {
            // A shooter that has been destroyed, killed or downed before the bolt returns takes
            // nothing.
            if (shooter.Destroyed || shooter.IsDead || IsDowned(shooter)) return;

            Damage(shooter, damage, shooter, true, true, false, type, outcome.DamageList);
        });
    }

    // Each line goes to the attacker's log, and to the target's as well when it is a creature.
    internal void SendAttackLog(CreatureObject attacker, GameObject target, AttackOutcome outcome)
    {
        // Each line goes to the attacker's log, and to the target's log as well when the target is
        // a creature.
        void Send(string line, bool red)
        {
            SendCombatLogLine(attacker, line, red);

            if (target is CreatureObject)
            {
                SendCombatLogLine(target, line, red);
            }
        }

        if (outcome.Line is { } line)
        {
            // Only the summary line is sent in red; the breakdown and deflection lines are not.
            Send(line, red: true);
        }

        if (outcome.Breakdowns is { } breakdowns)
        {
            foreach (string breakdown in breakdowns)
            {
                Send(breakdown, red: false);
            }
        }

        if (outcome.DeflectionLine is { } deflection)
        {
            Send(deflection, red: false);
        }
    }
}
