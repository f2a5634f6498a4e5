using System;
using System.Collections.Generic;
using System.Numerics;
using System.Text;
using Pelbenia.Core.Audio;
using Pelbenia.Core.Formats.Tlk;
using Pelbenia.Core.Game;

namespace Pelbenia.Core.World;

/// <summary>The combat-round clock and the resolution of attacks: log summaries, missed shots, deflections,
/// special attacks and the landing of hits. The attack roll and the damage are <see cref="CombatRules"/>.</summary>
public sealed partial class GameWorld
{
    /// <summary>The combat log's one-line summary of an attack: who struck whom, the feat used, the roll
    /// against the defense and the damage, then the critical, sneak-attack, coup-de-grace, automatic,
    /// deflection and landed-state notes.</summary>
    internal string AttackSummary(CreatureObject attacker, GameObject target, AttackOutcome outcome,
        CombatRules.AttackRoll roll, int feat)
    {
        TlkFile tlk = Data.Tlk;
        bool hit = CombatRules.Hits(outcome.Result);
        var text = new StringBuilder();
        text.Append(tlk.GetString(42042).Replace("<CUSTOM0>", attacker.Name, StringComparison.Ordinal)
            .Replace("<CUSTOM1>", tlk.GetString(hit ? 42043u : 42044u), StringComparison.Ordinal)
            .Replace("<CUSTOM2>", target.Name, StringComparison.Ordinal)).Append(". ");
        // A feat with no name row, or a negative one, adds no feat clause.
        if (feat > 0 && Data.Get2DA("feat").GetInt(feat, "name") is int featName && featName >= 0)
            text.Append(tlk.GetString(42046).Replace("<CUSTOM0>", tlk.GetString((uint)featName),
                StringComparison.Ordinal)).Append(". ");
        int damage = outcome.Damage;
        // Creature targets show damage scaled for difficulty. The number logged can differ from
        // the raw outcome.
        if (target is CreatureObject creature) damage = DifficultyScaled(creature, damage);
        text.Append(tlk.GetString(42119)
            .Replace("<CUSTOM0>", tlk.GetString(hit ? 42133u : 42134u), StringComparison.Ordinal)
            .Replace("<CUSTOM1>", (roll.Roll + roll.Modifier).ToString(), StringComparison.Ordinal)
            .Replace("<CUSTOM2>", roll.Defense.ToString(), StringComparison.Ordinal)
            .Replace("<CUSTOM3>", Math.Max(0, damage).ToString(), StringComparison.Ordinal));
        if (outcome.Result == 2) text.Append(tlk.GetString(1511)).Append(' ');
        if (outcome.SneakAttack) text.Append(tlk.GetString(1459)).Append(' ');
        if (outcome.CoupDeGrace) text.Append(tlk.GetString(42303)).Append(' ');
        // When both flags are set, the auto-hit note is the one shown.
        if (roll.AutoHit || roll.AutoMiss) text.Append(tlk.GetString(roll.AutoHit ? 42390u : 42391u)).Append(' ');
        if (outcome.Result is 8 or 9) text.Append(tlk.GetString(outcome.Result == 8 ? 42411u : 42421u)).Append(' ');
        if (outcome.LandedState != 0 && StateWord(Data.Install.Game, outcome.LandedState, false) is uint state)
            text.Append(tlk.GetString(42030).Replace("<CUSTOM0>", target.Name, StringComparison.Ordinal)
                .Replace("<CUSTOM1>", tlk.GetString(state), StringComparison.Ordinal));
        return text.ToString();
    }

    /// <summary>What a missed ranged shot at a creature becomes: a plain miss (4), a deflection (8) or a
    /// shield hit (10).</summary>
    internal int MissedShotResult(CreatureObject shooter, GameObject target, bool offHand)
    {
        if (target is not CreatureObject defender || !CombatRules.IsRanged(this, shooter)) return 4;
        // The deflection test runs before the shield test. A Jedi-defense deflection therefore
        // wins over a shield hit.
        if (CombatRules.JediDefenseDeflects(this, shooter, defender, offHand)) return 8;
        if (ShieldHits(shooter, target, offHand)) return 10;
        // The TSL force deflection is tried only after both earlier tests failed.
        if (!IsTsl || !CombatRules.TslForceDeflects(this, shooter, defender, out _)) return 4;
        return ForceShieldRow(defender) == 0 ? 8 : 10;
    }

    /// <summary>The combat log's breakdown of a rolled deflection: the roll and each bonus that went into
    /// it, against the attack; null when nothing was deflected or the total is zero.</summary>
    internal string DeflectionBreakdown(GameObject target, CombatRules.Deflection deflection)
    {
        // Only a rolled deflection ending in result 8 or 9 is broken down.
        if (deflection == null || !deflection.Rolled || deflection.Result is not (8 or 9) || deflection.Total == 0)
            return null;
        TlkFile tlk = Data.Tlk;
        string Term(uint strref, string value) =>
            tlk.GetString(strref).Replace("<CUSTOM0>", value, StringComparison.Ordinal);
        string Named(string table, int row, int bonus)
        {
            string name = Data.Get2DA(table).GetInt(row, "name") is int strref && strref >= 0
                ? tlk.GetString((uint)strref) : "";
            return Term(42318, name).Replace("<CUSTOM1>", bonus.ToString(), StringComparison.Ordinal);
        }
        string terms = Term(42316, deflection.Roll.ToString());
        if (deflection.FeatBonus != 0) terms += Named("feat", deflection.Feat, deflection.FeatBonus);
        if (deflection.DeflectBonus != 0) terms += Named("feat", 168, deflection.DeflectBonus);
        if (deflection.PreciseShot != 0) terms += Named("feat", deflection.PreciseShotFeat, deflection.PreciseShot);
        if (deflection.Redirection != 0) terms += Named("spells", 163, deflection.Redirection);
        if (deflection.FormBonus != 0) terms += SpellTerm(deflection.Form, deflection.FormBonus);
        if (deflection.BaseAttackBonus != 0) terms += Term(42419, deflection.BaseAttackBonus.ToString());
        if (deflection.ItemBonus != 0) terms += Term(42620, deflection.ItemBonus.ToString());
        return tlk.GetString(42417).Replace("<CUSTOM0>", target.Name, StringComparison.Ordinal)
            .Replace("<CUSTOM1>", terms, StringComparison.Ordinal)
            .Replace("<CUSTOM2>", deflection.Total.ToString(), StringComparison.Ordinal)
            .Replace("<CUSTOM3>", deflection.Attack.ToString(), StringComparison.Ordinal);
    }

    /// <summary>Where a missed shot ends: beside the target (further off when its round's result is a
    /// shield hit), at a random height, carried on until the first obstruction along the line.</summary>
    internal Vector3 MissEnd(GameObject shooter, GameObject aimedAt)
    {
        float spread = aimedAt is CreatureObject creature ? creature.PersonalSpace * 0.6667f : 0.40002f;
        // A shield hit throws the miss wider, by the sum of three rolls of 0 to 2. That gives 0 to
        // 6 widths, where 0 passes straight through the target's line.
        int widths = aimedAt is CreatureObject { Round.CurrentResult: 10 }
            ? Random.Next(3) + Random.Next(3) + Random.Next(3)
            : 1;
        Vector3 away = shooter.Position - aimedAt.Position;
        // Coincident positions would make Normalize produce NaN, so no sideways offset is applied
        // then. The cross product with up gives a horizontal sideways direction.
        Vector3 side = away == Vector3.Zero ? Vector3.Zero : Vector3.Cross(Vector3.Normalize(away), Vector3.UnitZ);
        if (Random.Next(2) == 1) side = -side;
        Vector3 end = aimedAt.Position + side * spread * widths;
        // Drop grows with the squared distance, vertical included. At 10 m the drop is 1.5, so the
        // end lands between 0.5 and about 1.62 above the target's origin.
        float drop = 0.015f * away.LengthSquared();
        end.Z += 1.5f - drop * 0.6666667f + Random.Next(1000) * 0.001f * drop * 0.75f;
        Vector3 muzzle = shooter.Position + new Vector3(0f, 0f, 1.5f);
        Vector3 aim = end - muzzle;
        // The aim is extended 1000 m past the muzzle so the trace finds the first obstruction
        // beyond the target. A zero aim falls back to the end point itself.
        Vector3 far = aim == Vector3.Zero ? end : muzzle + Vector3.Normalize(aim) * 1000f;
        if (ShotObstruction is { } obstruction)
        {
            // A replaced trace reports no block, so the previous block is cleared rather than left
            // stale.
            _lastShotBlock = null;
            return obstruction(muzzle, far, shooter, aimedAt) ?? far;
        }
        _lastShotBlock = TraceLine(muzzle, far, shooter.Id, aimedAt.Id, false);
        return _lastShotBlock?.Point ?? far;
    }

    /// <summary>Replaces the world's line trace for missed shots: from, to, shooter and target in, the
    /// point the shot stops at (null for none) out.</summary>
    public Func<Vector3, Vector3, GameObject, GameObject, Vector3?> ShotObstruction { get; set; }

    /// <summary>Logs a shot that ended within a metre and a half of a party member other than its target.</summary>
    private void TraceShotEnd(string end, CreatureObject shooter, GameObject target, int result, Vector3 point,
        SoundBlock? stop)
    {
        foreach (CreatureObject member in PartyMembers)
        {
            if (ReferenceEquals(member, target)) continue;
            Vector3 nearest = member.Position;
            // The nearest point is on the member's vertical body segment, from the feet up to
            // ShotBodyHeight.
            nearest.Z = Math.Clamp(point.Z, member.Position.Z, member.Position.Z + ShotBodyHeight);
            float distance = Vector3.Distance(point, nearest);
            if (distance > 1.5f) continue;
            string stoppedBy = stop is { } block
                ? block.Kind != 0 ? $"{block.Kind} {Get(block.Object)?.Tag}" : "a wall or floor"
                : "nothing";
            Log($"[shot] {Time:0.00}s {shooter.Tag} at {target.Tag}: result {result}, {end} ({point.X:0.00}, {point.Y:0.00}, {point.Z:0.00}) " +
                $"stopped by {stoppedBy}, {distance:0.00} m from {(ReferenceEquals(member, Player) ? "the player" : member.Tag)}, " +
                $"{point.Z - member.Position.Z:0.00} m above its feet, {Vector3.Distance(point, shooter.Position):0.00} m from the shooter");
        }
    }

    private int RecordSave(int result)
    {
        if (_application != null) _application.SaveResult = result;
        return result;
    }

    private void MarkApplication()
    {
        if (_application != null) _application.Sent = true;
    }

    private void LandState(int state)
    {
        if (_application != null) _application.State = state;
    }

    /// <summary>The on-hit effects of a special attack (and the strike feats and assassin protocol that
    /// ride along), with the state they land and the breakdown line they add.</summary>
    internal AttackOutcome SpecialAttackEffects(CreatureObject attacker, GameObject target, int feat, bool ranged,
        AttackOutcome outcome, int onHitSave = -1)
    {
        bool tsl = IsTsl;
        bool assassin = ranged && TslRules.Feats(Data);
        // With nothing that could apply, no application record is opened and the outcome returns
        // unchanged.
        if (!tsl && feat <= 0 && (!assassin || !HasAssassinProtocol(attacker))) return outcome;
        var onHit = new List<Effect>();
        // The field is set so the save, sent and state helpers called below write into this
        // record.
        SpecialAttackApplication application = _application = new SpecialAttackApplication();
        try
        {
            if (tsl && !ranged) StrikeFeatEffects(attacker, target, outcome, onHit);
            else if (assassin) AssassinProtocolEffect(attacker, target, outcome, onHit);
            bool switched = feat > 0 && SpecialAttackSwitch(attacker, target, feat, ranged, outcome, onHit);
            // The Echani strike applies only when the feat switch landed nothing of its own.
            if (tsl && !ranged && !switched) EchaniStrikeEffect(attacker, target, outcome, onHit);
        }
        finally
        {
            // This is cleared even if a helper throws, so later calls never write into this
            // record.
            _application = null;
        }
        // A caller-supplied save result overrides whatever the helpers recorded.
        if (onHitSave != -1) application.SaveResult = onHitSave;
        if (onHit.Count > 0) outcome.OnHit = onHit;
        if (application.State != 0) outcome.LandedState = application.State;
        string breakdown = EffectApplicationBreakdown(target, application, outcome.DamageTerms);
        if (breakdown != null)
            outcome.Breakdowns = outcome.Breakdowns is { } breakdowns ? [.. breakdowns, breakdown] : [breakdown];
        return outcome;
    }

    /// <summary>The feat-specific part of a special attack: the shield breaker, the power-attack
    /// knockdown, and the attacker's own penalty for critical strikes, sniper shots, flurries and rapid
    /// shots, with a critical strike's stun on a hit creature that fails its save. True when it landed
    /// an effect of its own.</summary>
    private bool SpecialAttackSwitch(CreatureObject attacker, GameObject target, int feat, bool ranged,
        AttackOutcome outcome, List<Effect> onHit)
    {
        bool tsl = IsTsl;
        if (tsl && feat == 220)
        {
            ShieldBreakerEffects(attacker, target, outcome, onHit);
            // This returns false so TSL melee still goes on to the Echani strike.
            return false;
        }
        if (tsl && PowerCriticalKnockdown(attacker, target, feat, outcome, onHit)) return true;
        bool critical = SpecialAttacks.CriticalStrike.Contains(feat) || SpecialAttacks.SniperShot.Contains(feat);
        bool flurry = SpecialAttacks.Flurry.Contains(feat);
        bool rapid = SpecialAttacks.RapidShot.Contains(feat);
        if (!critical && !flurry && !rapid) return false;
        // A critical or sniper feat costs 5. A TSL flurry costs 2, 1 or 0 by tier. Everything else
        // costs 4, 2 or 1 by tier.
        int penalty = critical ? 5
            : flurry && tsl ? SpecialAttacks.Tier(feat) switch { 0 => 2, 1 => 1, _ => 0 }
            : SpecialAttacks.Tier(feat) switch { 0 => 4, 1 => 2, _ => 1 };
        // A zero penalty, which comes only from a higher-tier TSL flurry, applies no effect to the
        // attacker.
        if (penalty > 0)
        {
            var effect = new Effect(49) { Creator = attacker.Id };
            effect.Ints[0] = 0;
            effect.Ints[1] = penalty;
            effect.Ints[2] = NumRaces;
            effect.Ints[5] = 16391;
            ApplyEffect(attacker, effect, EffectDuration.Temporary, 3f, false);
        }
        if (!critical || !CombatRules.Hits(outcome.Result) || target is not CreatureObject defender) return false;
        var stun = new Effect(8) { Creator = attacker.Id, DurationType = EffectDuration.Temporary, Duration = 6f };
        stun.Ints[0] = 4;
        // The application is marked as sent before the immunity check, so an immune target still
        // counts as sent.
        MarkApplication();
        if (IsImmuneToEffect(defender, stun)) return false;
        // The DC is the attacker's level plus its Dexterity modifier for ranged attacks, or its
        // Strength modifier otherwise.
        int dc = LevelRules.Level(Data, attacker) +
            CharacterRules.Modifier(attacker, ranged ? Ability.Dexterity : Ability.Strength);
        // Any non-zero save result leaves the target unstunned; it is still recorded.
        if (RecordSave(SavingThrows.Roll(this, defender, 1, dc, 0, attacker, -1, ModRuleTerms.SaveSource.Attack)) != 0)
            return false;
        onHit.Add(stun);
        LandState(4);
        return true;
    }

    /// <summary>Lands a resolved attack: the log line, the rumble, the damage and the on-hit effects
    /// (before the damage for melee against creatures, after it otherwise), then the feedback.</summary>
    internal void Land(CreatureObject attacker, GameObject target, AttackOutcome outcome, bool ranged = false)
    {
        SendAttackLog(attacker, target, outcome);
        RumbleForHit(target, outcome.Result);
        if (!CombatRules.Hits(outcome.Result))
        {
            // A result-9 miss still reports its damage lines.
            if (outcome.Result == 9) SendDamageLines(attacker, target, outcome);
            return;
        }
        // For melee against creatures, on-hit effects land before the damage. Otherwise they land
        // after it.
        bool effectsFirst = !ranged && target is CreatureObject;
        if (effectsFirst && outcome.OnHit is { } early) ApplyOnHit(target, early);
        // Dead creatures take no damage. Situated objects are damaged only by a positive amount.
        if (target is CreatureObject creature && !creature.IsDead)
            Damage(creature, outcome.Damage, attacker, false, true, false,
                CombatRules.WeaponDamageType(this, attacker, outcome.OffHand), outcome.DamageList, null, false);
        else if (target is SituatedObject situated && outcome.Damage > 0)
            DamageObject(situated, outcome.Damage, CombatRules.WeaponDamageType(this, attacker, outcome.OffHand),
                attacker, true, null);
        if (!effectsFirst && outcome.OnHit is { } late) ApplyOnHit(target, late);
        foreach (int feedback in outcome.Feedback) HitFeedback(feedback, attacker, target);
        SendDamageLines(attacker, target, outcome);
    }

    private void ApplyOnHit(GameObject target, IReadOnlyList<Effect> effects)
    {
        for (int i = 0; i < effects.Count; i++)
            ApplyEffect(target, effects[i], effects[i].DurationType, effects[i].Duration, false);
    }

    private void SendDamageLines(CreatureObject attacker, GameObject target, AttackOutcome outcome)
    {
        if (outcome.DamageLines is not { } lines) return;
        foreach (HitFeedbackLine line in lines)
        {
            SendFeedback(target, line.Text, line.Combat);
            SendFeedback(attacker, line.Text, line.Combat);
        }
    }

    /// <summary>Announces a rolled attack to listeners and to the rule scripts' AttackResolved event.</summary>
    private void AttackRolled(CreatureObject attacker, GameObject target, CombatRules.AttackRoll roll, bool ranged,
        bool offHand, int index, int feat, int damage)
    {
        AttackResolved?.Invoke(attacker, target, roll.Result);
        if (EventHooked("AttackResolved"))
            RaiseModEvent("AttackResolved", new RuleInputs()
                .Object("attacker", attacker.Id).Object("target", target.Id)
                .Int("result", roll.Result).Int("ranged", ranged ? 1 : 0).Int("offHand", offHand ? 1 : 0)
                .Int("index", index).Int("feat", feat > 0 ? feat : -1).Int("damage", damage)
                .Int("round", RoundNumber(attacker)));
        if (roll.CriticalImmune && Trace)
            Log($"[trace] immune: {target} to {attacker}'s critical hit (feedback 0x{ImmunityTypes.Feedback(31):x}, sent at the hit)");
    }

    /// <summary>Whether the attacker can harm the target at all: never a plot creature; a breakable
    /// object its weapon cuts; otherwise whatever its weapon scores (unarmed always can).</summary>
    internal bool CanDamageTarget(CreatureObject attacker, GameObject target, int feat = -1)
    {
        if (target is CreatureObject { Plot: true }) return false;
        if (target is SituatedObject situated && !situated.Plot && situated.HitPoints > 0
            && CombatRules.CutsDoor(this, attacker, false, target))
            return true;
        ItemObject weapon = CombatRules.Weapon(attacker, false);
        // Only the main-hand weapon decides. Having no weapon counts as able to harm.
        if (weapon != null)
            return WeaponChoice.MeleeDamageScore(this, attacker, weapon, target, 4, null, feat) > 0;
        return true;
    }

    private void SendCombatLogLine(GameObject about, string line, bool red = false)
    {
        if (CombatLogReaches(about)) CombatFeedback(line, red);
    }

    /// <summary>Whether a combat log line about an object reaches the player: it is in the leader's
    /// area, of the party's faction, and within range of the leader.</summary>
    public bool CombatLogReaches(GameObject about)
    {
        CreatureObject leader = Leader;
        // A null leader means nothing reaches the log.
        return leader != null && about.AreaId == leader.AreaId && Factions.FactionOf(this, about) == 0
            && Vector3.DistanceSquared(about.Position, leader.Position) <= CombatLogRangeSquared;
    }

    private static void MarkCastRound(CreatureObject creature, int spell, bool fake = false)
    {
        creature.CurrentAttackAction = 4;
        creature.CurrentForcePower = spell;
        creature.CastRound = true;
        creature.FakeCastRound = fake;
    }

    /// <summary>Opens a combat round for a creature against a target (CSWSCreature::HandleCombatRoundData):
    /// the master of an engagement points its opponent at the round too; the round's swing counts are
    /// set and may be revised by the rules, and the creature turns to face its target.</summary>
    internal void StartRound(CreatureObject creature, GameObject target, bool engaged, bool master, bool cutscene,
        int feat = 0)
    {
        var round = creature.Round;
        round.Engaged = engaged;
        round.IsMaster = master;
        // A slave joining an engagement ends the round it had running first.
        if (engaged && !master && round.Started)
            EndRound(creature, true);
        creature.CastRound = false;
        creature.FakeCastRound = false;
        // With this set, MasterGone ends the round if the recorded master is later destroyed or
        // cleared.
        round.MasterRecorded = true;
        if (!master)
            round.Master = target;
        else
        {
            round.Master = creature;
            // CSWSCreature::HandleCombatRoundData (StartCombatRound) points the opponent at the round too.
            if (engaged && target is CreatureObject opponent && opponent != creature)
            {
                round.Slave = opponent;
                opponent.Round.Master = creature;
                opponent.Round.MasterRecorded = true;
                opponent.Round.Slave = opponent;
                // The opponent's timer restarts with the master's round, so both sides swing from
                // the same start.
                opponent.Round.TimerMs = 0f;
            }
        }
        round.Started = true;
        Stalls.RoundStarted(creature, target, engaged, master);
        // The round's number grows with each round and never falls behind the campaign clock in tenths.
        _roundSerial = Math.Max(_roundSerial + 1, (long)(CampaignTime * 10));
        round.Number = (int)Math.Min(_roundSerial, int.MaxValue);
        round.AttackRecord = null;
        round.TimerMs = 0f;
        if (Trace) Log($"[trace] {Time:0.000}s round starts: {creature} vs {target}" +
            (engaged ? (master ? " (engaged, master)" : " (engaged, slave)") : ""));
        // A round closed out earlier in this same frame hands its remaining clock on to the new one.
        if (round.CarryAt == Time) round.ClockMs += round.CarryMs;
        round.CarryAt = double.NaN;
        // The round lasts three seconds.
        round.RoundLengthMs = 3000f;
        round.Paused = false;
        round.PauseMs = 0f;
        round.PausedBy = null;
        round.PauseHeld = false;
        round.CutsceneRound = cutscene;
        round.WeaponSucks = false;
        round.PendingHits.Clear();

        // A round always opens with at least one main-hand swing, before any bonus attacks.
        round.OnHandAttacks = 1 + EffectAttacksForRound(creature) + CombatRules.SpecialAttackExtraAttacks(feat) +
            CombatRules.FormExtraAttacks(this, creature);
        round.OffHandAttacks = CombatRules.OffHandAttacks(this, creature);
        // The rules revise the opening swing counts.
        if (RuleHooked("RoundAttacks")) ModRoundAttacks(creature, target, feat, round);

        // A creature aimed at itself records no attack target.
        creature.LastAttackTarget = target == creature ? null : target;
        creature.CurrentAttackAction = 3;

        // A living creature turns to face its target unless its swing, or for a slave its opponent's,
        // goes unseen in a conversation.
        bool unseen = SwingUnseenInConversation(creature)
            || (engaged && !master && target is CreatureObject foe && SwingUnseenInConversation(foe));
        if (!creature.IsDead && !unseen) Face(creature, target);

        if (EventHooked("RoundStarted"))
            RaiseModEvent("RoundStarted", new RuleInputs()
                .Object("creature", creature.Id).Object("target", target.Id)
                .Int("feat", feat > 0 ? feat : -1).Int("round", RoundNumber(creature))
                .Int("onHand", round.OnHandAttacks).Int("offHand", round.OffHandAttacks));
    }

    /// <summary>The AttackAnimation rule hook over the row an attack plays. The rule's row is taken only
    /// when it names a clip the attacker has (and, for a ranged attacker, one with shots); otherwise the
    /// engine's row stays. Returns the row and the swing row.</summary>
    private (int Row, int SwingRow) ModAttackAnimation(CreatureObject attacker, GameObject target,
        int animationId, int feat, int row, int swingRow)
    {
        bool ranged = CombatRules.IsRanged(this, attacker);
        CombatRound round = attacker.Round;
        int fromRule = RunRuleHook("AttackAnimation", new RuleInputs()
            .Object("attacker", attacker.Id).Object("target", target.Id)
            .Object("weapon", CombatRules.HandAttackWeapon(this, attacker, false)?.Id ?? 0x7F000000u)
            .Int("ranged", ranged ? 1 : 0).Int("engaged", animationId == 10109 ? 1 : 0)
            .Int("feat", feat > 0 ? feat : -1)
            .Int("onHand", round.OnHandAttacks).Int("offHand", round.OffHandAttacks)
            .Int("swing", round.AttacksStarted).Int("round", RoundNumber(attacker))
            .Int("row", row).String("clip", CombatRules.AnimationName(this, row) ?? ""), row);
        // A rule that returns the engine's row, which is also the hook's default, keeps the
        // original swing row untouched.
        if (fromRule == row) return (row, swingRow);
        // Rows outside the animations table are refused before the clip name is looked up.
        if (fromRule >= 0 && fromRule < Data.Get2DA("animations").RowCount)
        {
            string alternative = CombatRules.AnimationName(this, fromRule);
            if (alternative != null && CreatureHasAnimation(attacker, alternative)
                && (!ranged || CombatRules.ShotTimes(this, attacker, fromRule).Length > 0))
                return (fromRule, fromRule);
        }
        if (Trace) Log($"[trace] AttackAnimation: row {fromRule} has no clip on {attacker} (or no shots); " +
            $"the engine's row {row} stays");
        return (row, swingRow);
    }

    /// <summary>The round count shown on a swing's log lines; zero while no round runs.</summary>
    internal static int RoundNumber(CreatureObject creature)
    {
        // A null creature also yields zero.
        CombatRound round = creature?.Round;
        return round is { Started: true } ? round.Number : 0;
    }

    /// <summary>The AttackResult rule hook over a rolled attack's result: only results 1 to 4 are put to
    /// the rules, and only an answer in that range replaces the roll's.</summary>
    private CombatRules.AttackRoll ModAttackResult(CreatureObject attacker, GameObject target,
        CombatRules.AttackRoll roll, bool offHand, bool ranged, int index, int feat)
    {
        // Only results 1 to 4 go to the rules. Other results, such as deflections and shield hits,
        // pass through unchanged.
        if (roll.Result is < 1 or > 4 || !RuleHooked("AttackResult"))
            return roll;
        int result = RunRuleHook("AttackResult", new RuleInputs()
            .Object("attacker", attacker.Id).Object("target", target.Id)
            .Object("weapon", CombatRules.HandAttackWeapon(this, attacker, offHand)?.Id ?? 0x7F000000u)
            .Int("offHand", offHand ? 1 : 0).Int("ranged", ranged ? 1 : 0)
            .Int("roll", roll.Roll).Int("attack", roll.Modifier).Int("defense", roll.Defense)
            .Int("feat", feat > 0 ? feat : -1).Int("index", index).Int("round", RoundNumber(attacker))
            .Int("result", roll.Result), roll.Result);
        // An out-of-range answer keeps the rolled result, and an unchanged one returns the same
        // roll without copying it.
        if (result is < 1 or > 4 || result == roll.Result) return roll;
        return roll with { Result = result };
    }

    /// <summary>The RoundAttacks rule hook over the round's opening swing counts, asked once for the
    /// main hand (kind 0) and once for the off hand (kind 1).</summary>
    private void ModRoundAttacks(CreatureObject creature, GameObject target, int feat, CombatRound round)
    {
        int onHand = round.OnHandAttacks, offHand = round.OffHandAttacks;
        int revisedOnHand = RunRuleHook("RoundAttacks",
            RoundAttackInputs(creature, target, feat, 0, onHand), onHand);
        int revisedOffHand = RunRuleHook("RoundAttacks",
            RoundAttackInputs(creature, target, feat, 1, offHand), offHand);
        // A negative offhand count means no offhand strike.
        round.OffHandAttacks = Math.Clamp(revisedOffHand, 0, Math.Max(1, offHand));
        // Worked numbers: with 2 main and 1 off, the main hand may rise to max(2, 5 - 1) = 4 but
        // never drops below 1.
        round.OnHandAttacks = Math.Clamp(revisedOnHand, 1, Math.Max(onHand, 5 - round.OffHandAttacks));
    }

    private static RuleInputs RoundAttackInputs(CreatureObject creature, GameObject target, int feat,
        int kind, int count)
    {
        return new RuleInputs().Object("creature", creature.Id).Object("target", target.Id)
            .Int("kind", kind).Int("feat", feat > 0 ? feat : -1).Int("count", count)
            .Int("round", RoundNumber(creature));
    }

    /// <summary>CSWSCombatRound::AdjustTimersForElapsedTime: takes <paramref name="ms"/> off the round,
    /// scaling the timer with it and truncating it to whole milliseconds. A round that would end short
    /// is stretched to a millisecond past the elapsed time when it overshoots by less than a second less
    /// the overlap, or, for <paramref name="equip"/>, to the elapsed time itself.</summary>
    internal static void ShrinkRound(CombatRound round, float ms, bool equip = false)
    {
        if (!round.Started) return;
        float length = round.RoundLengthMs;
        if (length - ms < 0f)
        {
            // Worked numbers with overlap 200: a 3000 ms round and 3500 ms elapsed overshoot by
            // 500, which is within 800, so the length becomes 3501 and 1 ms remains. At 4000 ms
            // elapsed the overshoot is 1000, so the length stays unless equip sets it to 4000.
            if (ms - length <= 1000f - round.OverlapMs) length = ms + 1f;
            else if (equip) length = ms;
        }
        float left = length - ms;
        // Dividing by the shortened length scales the timer in proportion. With length 3000,
        // elapsed 500 and timer 1200, that is trunc(2500 * 1200 / 3000) = 1000. A zero length
        // skips the division and takes the remaining time as it is.
        round.TimerMs = MathF.Truncate(length == 0f ? left : left * round.TimerMs / length);
        // When the elapsed time still exceeds the length, the remaining length is set to exactly
        // zero rather than going negative.
        if (left < 0f) length = ms;
        round.RoundLengthMs = length - ms;
    }

    /// <summary>CSWSCreature::EndPlayedOutOneShot: a non-looping clip that has played out ends, unless
    /// the creature returns to its cast loop. A positive <paramref name="slackSeconds"/> ends the clip
    /// that much early.</summary>
    private void EndPlayedOutOneShot(CreatureObject creature, float slackSeconds = 0f)
    {
        if (creature?.Animation is { } playing && !creature.AnimationLoops && !creature.IsDead
            && !creature.LeadInPlaying
            && Time + slackSeconds - creature.AnimationStarted
                >= (creature.AnimationDuration ?? CreatureAnimationLength(creature, playing))
            && !ReturnToCastLoop(creature))
            creature.PlayAnimation(null);
    }

    /// <summary>Advances the shared round clock by a frame: the frame's whole reference ticks (30 a
    /// second) are counted and the remainder carried; a frame of more than eight ticks is a long frame
    /// and resets the clock.</summary>
    private void AdvanceRoundClock(float dt)
    {
        _roundClockMs += dt * 1000f;
        // A reference tick is 33.333332 ms, which is 30 a second. The 0.0001 lets an accumulation
        // that falls a hair short of a tick through float rounding still count as one. A 50 ms
        // frame gives 1 tick with 16.67 ms carried.
        int ticks = (int)MathF.Floor(_roundClockMs / 33.333332f + 0.0001f);
        // More than eight ticks means a frame of over about 267 ms. That frame is treated as one
        // long step and its remainder is dropped.
        _roundLongFrame = ticks > 8;
        if (_roundLongFrame)
        {
            _roundClockMs = 0f;
            _roundTicks = 0;
            return;
        }
        // The epsilon can take a tick slightly past the accumulated time, so the carry is floored
        // at zero.
        _roundClockMs = Math.Max(0f, _roundClockMs - ticks * 33.333332f);
        _roundTicks = ticks;
        // This is recorded before the count advances, so creatures can locate this frame's ticks
        // on the shared grid.
        _roundFirstTick = _roundClockTicks;
        _roundClockTicks += ticks;
    }

    /// <summary>A creature's combat round for one frame (CSWSCreature::UpdateCombatRound): the frame's
    /// reference ticks, plus any the round carried in, are stepped one at a time; a long frame, or more
    /// than eight ticks, is one step of the whole frame. Then the creature's combat state runs down.</summary>
    private void UpdateCombat(CreatureObject creature, float dt)
    {
        EndPlayedOutOneShot(creature);
        CombatRound round = creature.Round;

        // The milliseconds a round carried over from an earlier end in this frame become extra
        // ticks here. They are consumed once because the carry is zeroed on the next line.
        int elapsedTicks = (int)MathF.Floor(round.ClockMs / 33.333332f + 0.0001f);
        round.ClockMs = 0f;
        int ticks = _roundTicks + elapsedTicks;

        round.StepMs = 0f;
        if (_roundLongFrame || ticks > 8)
        {
            round.StepMs = dt * 1000f;
            StepRound(creature, dt * 1000f);
        }
        else
        {
            // Starting the tick index back by the carried ticks lines the per-tick lengths up with
            // the grid ticks they actually came from.
            long firstTid = _roundFirstTick - elapsedTicks;
            for (int i = 0; i < ticks; i++)
            {
                // This is cleared on every tick so the check below sees only an end that happened
                // on this tick.
                round.TimerEnded = false;
                float tickMs = ReferenceFrameGrid.TickMsAt(firstTid + i);
                round.StepMs += tickMs;
                StepRound(creature, tickMs);
                // A round that ended on this tick leaves the frame's remaining ticks to the next one.
                if (round.TimerEnded && !round.Started)
                {
                    // The carry holds the ticks left after this one. With 5 ticks and an end at i
                    // = 1, 3 ticks (100 ms) are carried. Stamping the current time lets StartRound
                    // accept the carry only within the same frame.
                    round.CarryMs = (ticks - 1 - i) * 33.333332f;
                    round.CarryAt = Time;
                }
            }
        }

        if (creature.InCombat)
        {
            // Fake combat keeps its combat timer from running down. It still leaves combat once
            // the timer is already at or below zero.
            if (!creature.FakeCombat) creature.InCombatSeconds -= dt;
            if (creature.InCombatSeconds <= 0f) SetCombatState(creature, false, creature.CombatStateMode);
        }
    }

    /// <summary>One step of the round clock (CSWSCreature::UpdateCombatRound): a paused round waits out
    /// its pause; a running one advances.</summary>
    private void StepRound(CreatureObject creature, float ms)
    {
        CombatRound round = creature.Round;
        if (round.Paused)
        {
            // A held pause runs down without ending while its master is still there.
            if (round.PauseHeld)
            {
                if (!MasterGone(creature)) round.PauseMs -= ms;
                return;
            }
            // Paused time still counts as time since the last attack.
            round.AttackElapsedMs += ms;
            float newPauseMs = round.PauseMs - ms;
            // A pause with under a millisecond left counts as over. The negative remainder is the
            // overshoot handed on to EndPause.
            if (newPauseMs < 1f)
            {
                // The pause is over: land what is due and end it, for the slave too.
                LandDue(round, float.MaxValue);
                EndPause(creature, -newPauseMs);
                if (round.IsMaster && round.Slave is { } slave && !slave.Destroyed)
                    EndPause(slave, -newPauseMs);
                // A target that is dead or down when the pause ends ends the round.
                if (creature.LastAttackTarget is CreatureObject dead && IsDeadOrDown(dead))
                    EndRound(creature, true);
            }
            else
            {
                round.PauseMs = newPauseMs;
                if (!MasterGone(creature)) SendFirstDue(round);
            }
            return;
        }
        AdvanceRound(creature, ms);
    }

    private bool MasterGone(CreatureObject creature)
    {
        CombatRound round = creature.Round;
        if (round.MasterRecorded && (round.Master is null || round.Master.Destroyed))
        {
            round.Master = null;
            EndRound(creature, true);
            return true;
        }
        return false;
    }
}
