/*
 * Reports, lands and times attacks inside combat rounds. AttackSummary and DeflectionBreakdown
 * build combat-log text from talk-table templates by filling their <CUSTOMn> placeholders, and
 * MissEnd picks where a missed shot ends, tracing a line for whatever stops it.
 * SpecialAttackEffects sets the shared _application record while the per-feat effect code runs;
 * that code writes its save, state and sent flag through RecordSave, LandState and
 * MarkApplication, and the record is then folded into the AttackOutcome that Land applies.
 * StartRound resets a CombatRound, and UpdateCombat steps rounds by the grid ticks that
 * AdvanceRoundClock last stored in _roundTicks, _roundFirstTick and _roundLongFrame. Rule hooks
 * and mod events let outside rules change attack counts, results and animations.
 */
using System.Numerics;
using Pelbenia.Core.Audio;
using Pelbenia.Core.Formats.Tlk;
using Pelbenia.Core.Game;

namespace Pelbenia.Core.World;

public sealed partial class GameWorld
{
    /// <summary>
    /// Builds the attack line in a fixed order. First comes the attacker, a hit or miss word and
    /// the target. Next comes the feat's name, then the roll line, then one tag each for the
    /// result, sneak attack, coup de grace, automatic hit or miss, and result 8 or 9, and last the
    /// landed state. The roll shown is Roll + Modifier; for example, Roll 14 with Modifier 5
    /// against Defense 17 shows 19 against 17.
    /// </summary>
    internal string AttackSummary(CreatureObject attacker, GameObject target, AttackOutcome outcome, CombatRules.AttackRoll roll, int feat)
    {
        TlkFile tlk = Data.Tlk;
        bool hit = CombatRules.Hits(outcome.Result);
        var builder = new System.Text.StringBuilder();
        // Each template placeholder is replaced with an ordinal comparison, and a template that
        // lacks a placeholder is left unchanged by that Replace.
        builder.Append(tlk.GetString(42042).Replace("<CUSTOM0>", attacker.Name, StringComparison.Ordinal).Replace("<CUSTOM1>", tlk.GetString(hit ? 42043u : 42044u), StringComparison.Ordinal).Replace("<CUSTOM2>", target.Name, StringComparison.Ordinal)).Append(". ");
        if (feat > 0)
        {
            // The feat table's "name" column holds a string reference. A missing or negative value
            // skips the feat sentence.
            int? sentence = Data.Get2DA("feat").GetInt(feat, "name");
            if (sentence is { } s && s >= 0)
            {
                builder.Append(tlk.GetString(42046).Replace("<CUSTOM0>", tlk.GetString((uint)s), StringComparison.Ordinal)).Append(". ");
            }
        }
        // Only the number shown is scaled for creature targets; outcome.Damage itself is not
        // changed here. Negative results display as 0.
        int displayed = outcome.Damage;
        if (target is CreatureObject defender)
        {
            displayed = DifficultyScaled(defender, displayed);
        }
        builder.Append(tlk.GetString(42119).Replace("<CUSTOM0>", tlk.GetString(hit ? 42133u : 42134u), StringComparison.Ordinal).Replace("<CUSTOM1>", (roll.Roll + roll.Modifier).ToString(), StringComparison.Ordinal).Replace("<CUSTOM2>", roll.Defense.ToString(), StringComparison.Ordinal).Replace("<CUSTOM3>", Math.Max(0, displayed).ToString(), StringComparison.Ordinal));
        if (outcome.Result == 2)
        {
            builder.Append(tlk.GetString(1511)).Append(' ');
        }
        if (outcome.SneakAttack)
        {
            builder.Append(tlk.GetString(SneakAttacks.SummaryStrRef)).Append(' ');
        }
        if (outcome.CoupDeGrace)
        {
            builder.Append(tlk.GetString(42303)).Append(' ');
        }
        if (roll.AutoHit || roll.AutoMiss)
        {
            builder.Append(tlk.GetString(roll.AutoHit ? 42390u : 42391u)).Append(' ');
        }
        // Results 8 and 9 share one tag slot, and each picks its own string.
        if (outcome.Result is 8 or 9)
        {
            builder.Append(tlk.GetString(outcome.Result == 8 ? 42411u : 42421u)).Append(' ');
        }
        // A nonzero landed state is reported only when StateWord finds a string for it in the
        // installed game; otherwise no state sentence is added.
        if (outcome.LandedState != 0 && StateWord(Data.Install.Game, outcome.LandedState) is { } word)
        {
            builder.Append(tlk.GetString(42030).Replace("<CUSTOM0>", target.Name, StringComparison.Ordinal).Replace("<CUSTOM1>", tlk.GetString(word), StringComparison.Ordinal));
        }
        return builder.ToString();
    }

    /// <summary>
    /// Picks the result code for a missed attack, and the first check that passes wins. A target
    /// that is not a creature, or a shooter that is not ranged, gives 4. A deflection gives 8, then
    /// ShieldHits gives 10, then under IsTsl the force deflection check gives 8. Anything else
    /// gives 4. MissEnd reads 10 from the target's round to spread the shot wider.
    /// </summary>
    internal int MissedShotResult(CreatureObject shooter, GameObject target, bool offHand)
    {
        if (target is not CreatureObject defender || !CombatRules.IsRanged(this, shooter))
        {
            return 4;
        }
        if (CombatRules.JediDefenseDeflects(this, shooter, defender, offHand))
        {
            return 8;
        }
        if (ShieldHits(shooter, target, offHand))
        {
            return 10;
        }
        return IsTsl && CombatRules.TslForceDeflects(this, shooter, defender, out _)
            ? 8
            : 4;
    }

    /// <summary>
    /// Returns null unless a deflection was rolled, its result is 8 or 9, and its total is nonzero.
    /// Otherwise it chains one fragment for the roll and one for each nonzero bonus, then puts the
    /// chain, total and attack into the outer template. For example, Roll 12 with FeatBonus 3 gives
    /// Term(42316, "12") followed by Named("feat", d.Feat, 3).
    /// </summary>
    internal string? DeflectionBreakdown(GameObject target, CombatRules.Deflection? d)
    {
        if (d is not { Rolled: true } || d.Result is not (8 or 9) || d.Total == 0)
        {
            return null;
        }
        TlkFile tlk = Data.Tlk;
        // Term fills only <CUSTOM0>. Named adds <CUSTOM1> for the bonus.
        string Term(uint strref, string value) => tlk.GetString(strref).Replace("<CUSTOM0>", value, StringComparison.Ordinal);
        string Named(string table, int row, int bonus)
        {
            int? sentence = Data.Get2DA(table).GetInt(row, "name");
            // A missing or negative name reference puts an empty name into the fragment, but the
            // bonus is still shown.
            return Term(42318, sentence is >= 0 ? tlk.GetString((uint)sentence.Value) : "").Replace("<CUSTOM1>", bonus.ToString(), StringComparison.Ordinal);
        }
        string text = Term(42316, d.Roll.ToString());
        if (d.FeatBonus != 0)
        {
            text += Named("feat", d.Feat, d.FeatBonus);
        }
        if (d.DeflectBonus != 0)
        {
            // The deflect bonus is always named from a fixed feat row rather than one carried on
            // d.
            text += Named("feat", 168, d.DeflectBonus);
        }
        if (d.PreciseShot != 0)
        {
            text += Named("feat", d.PreciseShotFeat, d.PreciseShot);
        }
        if (d.Redirection != 0)
        {
            text += Named("spells", 163, d.Redirection);
        }
        if (d.FormBonus != 0)
        {
            text += SpellTerm(d.Form, d.FormBonus);
        }
        if (d.BaseAttackBonus != 0)
        {
            text += Term(42419, d.BaseAttackBonus.ToString());
        }
        if (d.ItemBonus != 0)
        {
            text += Term(42620, d.ItemBonus.ToString());
        }
        return tlk.GetString(42417).Replace("<CUSTOM0>", target.Name, StringComparison.Ordinal).Replace("<CUSTOM1>", text, StringComparison.Ordinal).Replace("<CUSTOM2>", d.Total.ToString(), StringComparison.Ordinal).Replace("<CUSTOM3>", d.Attack.ToString(), StringComparison.Ordinal);
    }

    /// <summary>
    /// The miss lands beside the aimed-at object, a multiple of its body size to one side, at a
    /// height that falls with distance. A creature's body size is two thirds of PersonalSpace, so
    /// 0.6 gives 0.40002, the same as the fixed size for other objects.
    /// </summary>
    internal Vector3 MissEnd(GameObject shooter, GameObject aimedAt)
    {
        float bodySize = aimedAt is CreatureObject aimedCreature ? aimedCreature.PersonalSpace * 0.6667f : 0.40002f;
        // Normally the offset is one body width. When the target's round holds result 10, the sum
        // of three Next(3) draws gives 0 to 6 widths, so the shot can end at the aim point itself.
        int rings = aimedAt is CreatureObject doomed && doomed.Round?.CurrentResult == 10
            ? Random.Next(3) + Random.Next(3) + Random.Next(3)
            : 1;
        Vector3 aim = shooter.Position - aimedAt.Position;
        // Lateral is horizontal and perpendicular to the shooter-to-target line. It is zero when
        // the two share a position or stand straight above each other, and then the miss has no
        // sideways offset.
        Vector3 lateral = aim == Vector3.Zero ? Vector3.Zero : Vector3.Cross(Vector3.Normalize(aim), Vector3.UnitZ);
        if (Random.Next(2) == 1)
        {
            lateral = -lateral;
        }
        Vector3 end = aimedAt.Position + lateral * bodySize * rings;
        float drop = 0.015f * aim.LengthSquared();
        // The drop grows with squared distance. At 10 units apart, drop is 1.5, so the end sits
        // between 0.5 and about 1.62 above the target's position.
        end.Z += 1.5f - drop * 0.6666667f + Random.Next(1000) * 0.001f * drop * 0.75f;
        Vector3 source = shooter.Position + new Vector3(0, 0, 1.5f);
        Vector3 toward = end - source;
        // Direction is a point, not a unit vector: it lies MissRayLength from the shooter's eye
        // height, through the chosen end. If the end equals the source, the end itself is used.
        Vector3 direction = toward == Vector3.Zero ? end : source + Vector3.Normalize(toward) * MissRayLength;
        // When set, the delegate replaces the line trace and leaves _lastShotBlock empty. A null
        // answer falls back to the far point.
        if (ShotObstruction is not null)
        {
            _lastShotBlock = null;
            return ShotObstruction(source, direction, shooter, aimedAt) ?? direction;
        }
        // The trace ignores the shooter and the aimed-at object, so the shot cannot stop on
        // either. Whatever it hits is kept in _lastShotBlock.
        _lastShotBlock = TraceLine(source, direction, shooter.Id, aimedAt.Id, false);
        return _lastShotBlock?.Point ?? direction;
    }

    /// <summary>
    /// Receives the shot source, the far point, the shooter and the aimed-at object, and returns
    /// where the shot stops, or null if nothing stops it.
    /// </summary>
    public Func<Vector3, Vector3, GameObject, GameObject?, Vector3?>? ShotObstruction { get; set; }

    /// <summary>
    /// Writes a log line for each party member, other than the target, whose body the shot end
    /// comes within ShotNearMember of. The point's height is clamped to the member's body span, so
    /// inside that span only horizontal distance counts; above or below it, the distance is
    /// measured to the nearest end.
    /// </summary>
    private void TraceShotEnd(string end, CreatureObject shooter, GameObject target, int result, Vector3 point, SoundBlock? stop)
    {
        foreach (CreatureObject ally in PartyMembers)
        {
            if (ally == target)
            {
                continue;
            }
            float z = Math.Clamp(point.Z, ally.Position.Z, ally.Position.Z + ShotBodyHeight);
            Vector3 centreMass = new(ally.Position.X, ally.Position.Y, z);
            float distance = Vector3.Distance(point, centreMass);
            if (distance > ShotNearMember)
            {
                continue;
            }
            // A block of kind 0 is described as a wall or floor. No block at all means the shot
            // was not stopped.
            string description = stop is { } block
                ? block.Kind != 0 ? $"{block.Kind} {Get(block.Object)?.Tag}" : "a wall or floor"
                : "nothing";
            Log($"[shot] {Time:0.00}s {shooter.Tag} at {target.Tag}: result {result}, {end} ({point.X:0.00}, {point.Y:0.00}, {point.Z:0.00}) " +
                $"stopped by {description}, {distance:0.00} m from {(ally == Player ? "the player" : ally.Tag)}, " +
                $"{point.Z - ally.Position.Z:0.00} m above its feet, {Vector3.Distance(point, shooter.Position):0.00} m from the shooter");
        }
    }

    /// <summary>
    /// Records a save the caller is about to make into the attack in flight and returns it
    /// unchanged. With no attack in flight it returns the result untouched.
    /// </summary>
    private int RecordSave(int result)
    {
        // Writes only while SpecialAttackEffects has _application set. Outside that window,
        // RecordSave, MarkApplication and LandState change nothing.
        if (_application is { } application)
        {
            application.SaveResult = result;
        }
        return result;
    }

    /// <summary>Marks the attack in flight as having made the state's application call.</summary>
    private void MarkApplication()
    {
        if (_application is { } application)
        {
            application.Sent = true;
        }
    }

    /// <summary>Records the state the feat settled on for the attack line and the log.</summary>
    private void LandState(int state)
    {
        if (_application is { } application)
        {
            application.State = state;
        }
    }

    /// <summary>
    /// Per-feat effects applied with the landing hit, collected as on-hit effects together with
    /// the state and save they settled on.
    /// </summary>
    internal AttackOutcome SpecialAttackEffects(CreatureObject attacker, GameObject target, int feat, bool ranged, AttackOutcome outcome, int onHitSave = -1)
    {
        // Under IsTsl, kotor1Melee is true. Otherwise the method returns the outcome unchanged
        // when there is no positive feat and the assassin-protocol path does not apply.
        bool kotor1Melee = IsTsl;
        bool assassinProtocol = ranged && TslRules.Feats(Data);
        if (!kotor1Melee && feat <= 0 && (!assassinProtocol || !HasAssassinProtocol(attacker)))
        {
            return outcome;
        }
        var onHit = new List<Effect>();
        // The record is set before any per-feat code runs, so the helpers write into it. The
        // finally clears it even when a step throws, so later calls cannot write into a finished
        // attack's record.
        var application = _application = new SpecialAttackApplication();
        try
        {
        if (kotor1Melee && !ranged)
        {
            StrikeFeatEffects(attacker, target, outcome, onHit);
        }
        else if (assassinProtocol)
        {
            AssassinProtocolEffect(attacker, target, outcome, onHit);
        }
        // The switch runs for any positive feat after the first branch. Its true result means a
        // stun or knockdown already landed, and that keeps EchaniStrikeEffect from running.
        bool switchRan = feat > 0 && SpecialAttackSwitch(attacker, target, feat, ranged, outcome, onHit);
        if (kotor1Melee && !ranged && !switchRan)
        {
            EchaniStrikeEffect(attacker, target, outcome, onHit);
        }
        }
        finally
        {
            _application = null;
        }
        // The attack-level save overrides the one the application recorded.
        if (onHitSave != -1)
        {
            application.SaveResult = onHitSave;
        }
        if (onHit.Count > 0)
        {
            // The outcome's OnHit list is replaced only when effects were collected, and any
            // existing list stays otherwise.
            outcome = outcome with { OnHit = onHit };
        }
        if (application.State != 0)
        {
            outcome = outcome with { LandedState = application.State };
        }
        if (EffectApplicationBreakdown(target, application, outcome.DamageTerms) is { } line)
        {
            // The breakdown line is appended to a new array holding any earlier lines.
            outcome = outcome with { Breakdowns = outcome.Breakdowns is { } outer ? [.. outer, line] : [line] };
        }
        return outcome;
    }

    /// <summary>
    /// The special-attack switch: the knockdown chain, the attacker's AC penalty and the
    /// critical-strike stun.
    /// </summary>
    private bool SpecialAttackSwitch(CreatureObject attacker, GameObject target, int feat, bool ranged, AttackOutcome outcome, List<Effect> onHit)
    {
        bool tsl = IsTsl;
        // Feat 220 under IsTsl runs only ShieldBreakerEffects. It returns false, so the caller can
        // still run EchaniStrikeEffect on a melee attack.
        if (tsl && feat == 220)
        {
            ShieldBreakerEffects(attacker, target, outcome, onHit);
            return false;
        }
        // A knockdown that lands ends the switch and reports true, so no AC penalty or stun
        // follows.
        if (tsl && PowerCriticalKnockdown(attacker, target, feat, outcome, onHit))
        {
            return true;
        }
        bool criticalStrike = SpecialAttacks.CriticalStrike.Contains(feat) || SpecialAttacks.SniperShot.Contains(feat);
        bool flurry = SpecialAttacks.Flurry.Contains(feat);
        bool rapidShot = SpecialAttacks.RapidShot.Contains(feat);
        if (!criticalStrike && !flurry && !rapidShot)
        {
            return false;
        }
        // Critical and sniper strikes cost 5 AC. A TSL flurry costs 2, 1 or 0 by tier.
        // Every other case costs 4, 2 or 1 by tier.
        int penalty = criticalStrike ? 5 : flurry && tsl ? (SpecialAttacks.Tier(feat) == 0 ? 2 : SpecialAttacks.Tier(feat) == 1 ? 1 : 0) : (SpecialAttacks.Tier(feat) == 0 ? 4 : SpecialAttacks.Tier(feat) == 1 ? 2 : 1);
        // A zero penalty, which comes from a flurry at tier 2 or above under IsTsl, applies no
        // effect.
        if (penalty > 0)
        {
            // The penalty lands on the attacker, not the target, for SpecialAttackPenaltySeconds.
            // It applies whether or not the attack hit.
            var acDecrease = new Effect(EffectTypes.ACDecrease) { Creator = attacker.Id };
            acDecrease.Ints[0] = 0;
            acDecrease.Ints[1] = penalty;
            acDecrease.Ints[2] = NumRaces;
            acDecrease.Ints[5] = 16391;
            ApplyEffect(attacker, acDecrease, EffectDuration.Temporary, SpecialAttackPenaltySeconds, false);
        }
        // Only a critical or sniper strike that hits a creature goes on to the stun.
        if (!criticalStrike || !CombatRules.Hits(outcome.Result) || target is not CreatureObject victim)
        {
            return false;
        }
        var stun = new Effect(EffectTypes.SetState) { Creator = attacker.Id, DurationType = EffectDuration.Temporary, Duration = SpecialAttackStunSeconds };
        stun.Ints[0] = 4;
        // The application counts as sent before the immunity check, so an immune target still
        // counts as sent.
        MarkApplication();
        if (IsImmuneToEffect(victim, stun))
        {
            return false;
        }
        // The save DC is the attacker's level plus the Intelligence modifier for ranged attacks or
        // the Strength modifier for melee. For example, level 8 with Strength +3 gives 11.
        int defense = LevelRules.Level(Data, attacker) + CharacterRules.Modifier(attacker, ranged ? Ability.Intelligence : Ability.Strength);
        // Any nonzero save result counts as resisted, and no stun lands.
        if (RecordSave(SavingThrows.Roll(this, victim, 1, defense, 0, attacker, -1, ModRuleTerms.SaveSource.Attack)) != 0)
        {
            return false;
        }
        onHit.Add(stun);
        // Returning true tells SpecialAttackEffects to skip EchaniStrikeEffect.
        LandState(StateStunned);
        return true;
    }

    /// <summary>
    /// Every attack sends its log line and rumble. A miss stops there, except that result 9 still
    /// sends its damage lines. A hit applies on-hit effects, damage, feedback codes and damage
    /// lines in that order, with the on-hit timing set by beforeDamage.
    /// </summary>
    internal void Land(CreatureObject attacker, GameObject target, AttackOutcome outcome, bool ranged = false)
    {
        SendAttackLog(attacker, target, outcome);
        RumbleForHit(target, outcome.Result);
        if (!CombatRules.Hits(outcome.Result))
        {
            if (outcome.Result == 9)
            {
                SendDamageLines(attacker, target, outcome);
            }
            return;
        }
        // A melee hit on a creature applies its on-hit effects before the damage lands; any
        // other hit applies them after.
        bool beforeDamage = !ranged && target is CreatureObject;
        if (beforeDamage && outcome.OnHit is { } applied)
        {
            ApplyOnHit(target, applied);
        }
        // A dead creature takes no damage, but its on-hit effects still apply and its lines are
        // still sent. A situated object is damaged only by a positive amount.
        if (target is CreatureObject creatureTarget && !creatureTarget.IsDead)
        {
            Damage(creatureTarget, outcome.Damage, attacker, false, true, false, CombatRules.WeaponDamageType(this, attacker, outcome.OffHand), outcome.DamageList);
        }
        else if (target is SituatedObject obstacle && outcome.Damage > 0)
        {
            DamageObject(obstacle, outcome.Damage, CombatRules.WeaponDamageType(this, attacker, outcome.OffHand), attacker, true);
        }
        if (!beforeDamage && outcome.OnHit is { } onHit)
        {
            ApplyOnHit(target, onHit);
        }
        // Each feedback code in the outcome is handed to HitFeedback with the attacker and target.
        foreach (int feedback in outcome.Feedback)
        {
            HitFeedback(feedback, attacker, target);
        }
        SendDamageLines(attacker, target, outcome);
    }

    /// <summary>The on-hit effects, applied in order.</summary>
    private void ApplyOnHit(GameObject target, IReadOnlyList<Effect> effects)
    {
        for (int i = 0; i < effects.Count; i++)
        {
            ApplyEffect(target, effects[i], effects[i].DurationType, effects[i].Duration, false);
        }
    }

    /// <summary>Sends each damage line to the target and to the attacker.</summary>
    private void SendDamageLines(CreatureObject attacker, GameObject target, AttackOutcome outcome)
    {
        if (outcome.DamageLines is not { } lines)
        {
            return;
        }
        foreach (HitFeedbackLine line in lines)
        {
            SendFeedback(target, line.Text, line.Combat);
            SendFeedback(attacker, line.Text, line.Combat);
        }
    }

    /// <summary>
    /// Notifies C# subscribers first, then raises the mod event only if one is hooked. As in the
    /// other hooks, a feat of zero or less is passed as -1.
    /// </summary>
    private void AttackRolled(CreatureObject attacker, GameObject target, CombatRules.AttackRoll roll, bool ranged, bool offHand, int index, int feat, int damage)
    {
        AttackResolved?.Invoke(attacker, target, roll.Result);
        if (EventHooked("AttackResolved"))
        {
            RaiseModEvent("AttackResolved", new RuleInputs().Object("attacker", attacker.Id).Object("target", target.Id).Int("result", roll.Result).Int("ranged", ranged ? 1 : 0).Int("offHand", offHand ? 1 : 0).Int("index", index).Int("feat", feat > 0 ? feat : -1).Int("damage", damage).Int("round", RoundNumber(attacker)));
        }
        if (roll.CriticalImmune && Trace)
        {
            Log($"[trace] immune: {target} to {attacker}'s critical hit (feedback 0x{ImmunityTypes.Feedback(ImmunityTypes.CriticalHit):x}, sent at the hit)");
        }
    }

    /// <summary>
    /// A plot creature takes no damage. A standing obstacle counts when the attacker's weapon
    /// cuts it; otherwise the main-hand weapon, if any, must score above zero against the target.
    /// </summary>
    internal bool CanDamageTarget(CreatureObject attacker, GameObject target, int feat = -1)
    {
        // A plot creature can never be damaged, whatever the weapon.
        if (target is CreatureObject victim && victim.Plot)
        {
            return false;
        }
        // A non-plot obstacle with hit points left counts when the main-hand weapon cuts it. Other
        // obstacles fall through to the weapon score.
        if (target is SituatedObject obstacle && !obstacle.Plot && obstacle.HitPoints > 0
            && CombatRules.CutsDoor(this, attacker, offHand: false, target))
        {
            return true;
        }
        ItemObject? weapon = CombatRules.Weapon(attacker, offHand: false);
        // With no main-hand weapon the answer is always true; otherwise the weapon's damage score
        // against the target must be above zero.
        return weapon is null || WeaponChoice.MeleeDamageScore(this, attacker, weapon, target, 4, null, feat) > 0;
    }

    // The combat log names only the battles that reach the party leader.
    private void SendCombatLogLine(GameObject about, string line, bool red = false)
    {
        // Lines about objects outside the leader's reach are dropped rather than queued.
        if (CombatLogReaches(about))
        {
            CombatFeedback(line, red);
        }
    }

    /// <summary>Whether a line about the object reaches the combat log: the leader's area, the player's faction, within 30 units.</summary>
    public bool CombatLogReaches(GameObject about)
    {
        CreatureObject? leader = Leader;
        // With no leader, nothing reaches the log. The object must also share the leader's area,
        // have faction 0 from FactionOf, and lie within the squared range.
        return leader is not null && about.AreaId == leader.AreaId && Factions.FactionOf(this, about) == 0 && Vector3.DistanceSquared(about.Position, leader.Position) <= CombatLogRangeSquared;
    }

    /// <summary>
    /// Marks the creature's current action as a cast of the given power. StartRound clears both
    /// cast flags when the next round begins.
    /// </summary>
    private static void MarkCastRound(CreatureObject creature, int spell, bool fake = false)
    {
        creature.CurrentAttackAction = 4;
        creature.CurrentForcePower = spell;
        creature.CastRound = true;
        creature.FakeCastRound = fake;
    }

    /// <summary>
    /// A numbered combat round starts. An engaged slave round that starts while its round is
    /// still running ends that round first.
    /// </summary>
    internal void StartRound(CreatureObject creature, GameObject target, bool engaged, bool master, bool cutscene, int feat = 0)
    {
        CombatRound round = creature.Round;
        round.Engaged = engaged;
        round.IsMaster = master;
        // The running round ends before its fields are reset, so EndRound sees the old round's
        // state.
        if (engaged && !master && round.Started)
        {
            EndRound(creature, true);
        }
        creature.CastRound = false;
        creature.FakeCastRound = false;
        // A slave round records the target as its master; a master round records itself and
        // takes an engaged defender as its slave.
        round.MasterRecorded = true;
        if (!master)
        {
            round.Master = target;
        }
        else
        {
            round.Master = creature;
            if (engaged && target is CreatureObject defender && defender != creature)
            {
                // The defender's round is pointed back at the attacker and its timer is reset, so
                // both sides of the engagement count from the same start.
                round.Slave = defender;
                defender.Round.Master = creature;
                defender.Round.MasterRecorded = true;
                defender.Round.Slave = defender;
                defender.Round.TimerMs = 0;
            }
        }
        round.Started = true;
        Stalls.RoundStarted(creature, target, engaged, master);
        // The serial rises by at least one at each start and is never below CampaignTime × 10. For
        // example, serial 40 at CampaignTime 12.3 becomes max(41, 123) = 123.
        _roundSerial = Math.Max(_roundSerial + 1, (long)(CampaignTime * 10d));
        // The round number is capped at int.MaxValue so the cast to int cannot wrap.
        round.Number = (int)Math.Min(_roundSerial, int.MaxValue);
        round.AttackRecord = null;
        round.TimerMs = 0;
        if (Trace)
        {
            Log($"[trace] {Time:0.000}s round starts: {creature} vs {target}{(engaged ? master ? " (engaged, master)" : " (engaged, slave)" : "")}");
        }
        // CarryAt equals Time only when UpdateCombat saw the previous round end during this frame.
        // Its leftover milliseconds go into ClockMs, and the next UpdateCombat turns them into
        // extra ticks.
        if (round.CarryAt == Time)
        {
            round.ClockMs += round.CarryMs;
        }
        // NaN never compares equal, so the carry is used at most once.
        round.CarryAt = double.NaN;
        round.RoundLengthMs = 3000f;
        round.Paused = false;
        round.PauseMs = 0;
        round.PausedBy = null;
        round.PauseHeld = false;
        round.CutsceneRound = cutscene;
        round.WeaponSucks = false;
        round.PendingHits.Clear();
        // On-hand attacks are 1 plus the extra attacks from effects, the feat and the form.
        round.OnHandAttacks = 1 + EffectAttacksForRound(creature) + CombatRules.SpecialAttackExtraAttacks(feat) + CombatRules.FormExtraAttacks(this, creature);
        round.OffHandAttacks = CombatRules.OffHandAttacks(this, creature);
        // The hook runs after the counts are computed, so it sees them and can change them.
        if (RuleHooked("RoundAttacks"))
        {
            ModRoundAttacks(creature, target, feat, round);
        }
        // A creature aimed at itself records no last target.
        creature.LastAttackTarget = target == creature ? null : target;
        creature.CurrentAttackAction = 3;
        // The creature turns to face the target unless it is dead, or the swing would be unseen in
        // conversation for it or, on an engaged slave round, for its defender.
        if (!creature.IsDead && !(SwingUnseenInConversation(creature)
            || (engaged && !master && target is CreatureObject def && SwingUnseenInConversation(def))))
        {
            Face(creature, target);
        }
        if (EventHooked("RoundStarted"))
        {
            RaiseModEvent("RoundStarted", new RuleInputs().Object("creature", creature.Id).Object("target", target.Id).Int("feat", feat > 0 ? feat : -1).Int("round", RoundNumber(creature)).Int("onHand", round.OnHandAttacks).Int("offHand", round.OffHandAttacks));
        }
    }

    /// <summary>The AttackAnimation rule hook, which may swap the attack's animation row for one the attacker has a clip for.</summary>
    private (int Row, int SwingRow) ModAttackAnimation(CreatureObject attacker, GameObject target, int animationId, int feat, int row, int swingRow)
    {
        bool ranged = CombatRules.IsRanged(this, attacker);
        CombatRound round = attacker.Round;
        // The hook's default is the engine's own row, so an unhandled hook leaves the row as it
        // is.
        int chosen = RunRuleHook("AttackAnimation", new RuleInputs().Object("attacker", attacker.Id).Object("target", target.Id).Object("weapon", CombatRules.HandAttackWeapon(this, attacker, false)?.Id ?? Invalid).Int("ranged", ranged ? 1 : 0).Int("engaged", animationId == 10109 ? 1 : 0).Int("feat", feat > 0 ? feat : -1).Int("onHand", round.OnHandAttacks).Int("offHand", round.OffHandAttacks).Int("swing", round.AttacksStarted).Int("round", RoundNumber(attacker)).Int("row", row).String("clip", CombatRules.AnimationName(this, row) ?? ""), row);
        // A replacement row is taken only if it is in the table's range, names a clip the attacker
        // has, and for ranged attackers has shot times. It then replaces both the row and the
        // swing row.
        if (chosen != row && chosen >= 0 && chosen < Data.Get2DA("animations").RowCount
            && CombatRules.AnimationName(this, chosen) is { } clip && CreatureHasAnimation(attacker, clip)
            && (!ranged || CombatRules.ShotTimes(this, attacker, chosen).Length > 0))
        {
            return (chosen, chosen);
        }
        if (Trace && chosen != row)
        {
            Log($"[trace] AttackAnimation: row {chosen} has no clip on {attacker} (or no shots); the engine's row {row} stays");
        }
        return (row, swingRow);
    }

    /// <summary>The creature's round number; zero with no round running.</summary>
    internal static int RoundNumber(CreatureObject creature)
    {
        // A null creature, or a round that has not started, gives 0.
        return creature?.Round is { Started: true } round ? round.Number : 0;
    }

    /// <summary>The AttackResult rule hook, which may change the verdict of a rolled attack.</summary>
    private CombatRules.AttackRoll ModAttackResult(CreatureObject attacker, GameObject target, CombatRules.AttackRoll roll, bool offHand, bool ranged, int index, int feat)
    {
        // Only results 1 to 4 go to the hook. Other results, such as 8, 9 and 10, pass through
        // untouched.
        if (roll.Result is < 1 or > 4 || !RuleHooked("AttackResult"))
        {
            return roll;
        }
        int chosen = RunRuleHook("AttackResult", new RuleInputs().Object("attacker", attacker.Id).Object("target", target.Id).Object("weapon", CombatRules.HandAttackWeapon(this, attacker, offHand)?.Id ?? Invalid).Int("offHand", offHand ? 1 : 0).Int("ranged", ranged ? 1 : 0).Int("roll", roll.Roll).Int("attack", roll.Modifier).Int("defense", roll.Defense).Int("feat", feat > 0 ? feat : -1).Int("index", index).Int("round", RoundNumber(attacker)).Int("result", roll.Result), roll.Result);
        // An answer outside 1 to 4 is ignored.
        return chosen is >= 1 and <= 4 && chosen != roll.Result ? roll with { Result = chosen } : roll;
    }

    /// <summary>The RoundAttacks rule hook, which may change the round's on-hand and off-hand attack counts.</summary>
    private void ModRoundAttacks(CreatureObject creature, GameObject target, int feat, CombatRound round)
    {
        // The local named offHand holds round.OnHandAttacks, and offHandCount holds
        // round.OffHandAttacks. The hook runs once for kind 0 and once for kind 1, each defaulting
        // to its current count.
        int offHand = round.OnHandAttacks;
        int offHandCount = round.OffHandAttacks;
        int total = RunRuleHook("RoundAttacks", RoundAttackInputs(creature, target, feat, 0, offHand), offHand);
        int offHandTotal = RunRuleHook("RoundAttacks", RoundAttackInputs(creature, target, feat, 1, offHandCount), offHandCount);
        // The off-hand count is set first because it bounds the on-hand count. For example, 2
        // on-hand and 1 off-hand, with the hook asking for 6 and 3, gives off-hand clamp(3, 0, 1)
        // = 1 and on-hand clamp(6, 1, max(2, 4)) = 4.
        round.OffHandAttacks = Math.Clamp(offHandTotal, 0, Math.Max(1, offHandCount));
        round.OnHandAttacks = Math.Clamp(total, 1, Math.Max(offHand, 5 - round.OffHandAttacks));
    }

    private static RuleInputs RoundAttackInputs(CreatureObject creature, GameObject target, int feat, int kind, int count)
    {
        return new RuleInputs().Object("creature", creature.Id).Object("target", target.Id).Int("kind", kind).Int("feat", feat > 0 ? feat : -1).Int("count", count).Int("round", RoundNumber(creature));
    }

    /// <summary>Shortens a running round by the given milliseconds, scaling its timer to the shorter length.</summary>
    internal static void ShrinkRound(CombatRound round, float ms, bool equip = false)
    {
        // A round that has not started is left unchanged.
        if (!round.Started)
        {
            return;
        }
        float start = round.RoundLengthMs;
        // A shrink longer than the round is allowed when the overshoot is at most 1000 -
        // OverlapMs, leaving 1 ms of round. Otherwise an equip shrink leaves exactly zero.
        if (start - ms < 0)
        {
            if (ms - start <= 1000f - round.OverlapMs)
            {
                start = ms + 1;
            }
            else if (equip)
            {
                start = ms;
            }
        }
        float remaining = start - ms;
        // The timer keeps its share of the round. For example, a length of 3000, a shrink of 1000
        // and a timer of 1500 give 1500 × 2000 / 3000 = 1000.
        round.TimerMs = MathF.Truncate(start == 0 ? remaining : remaining * round.TimerMs / start);
        // A shrink that still overshoots sets the length to zero.
        if (remaining < 0)
        {
            start = ms;
        }
        round.RoundLengthMs = start - ms;
    }

    /// <summary>
    /// Ends a one-shot animation that has played out, returning the creature to its cast loop
    /// or, failing that, to no animation.
    /// </summary>
    private void EndPlayedOutOneShot(CreatureObject? creature, float slackSeconds = 0)
    {
        // Nothing ends for a missing creature, no animation, a looping animation, a dead creature,
        // or a lead-in still playing.
        if (creature is null || creature.Animation is not { } animation || creature.AnimationLoops || creature.IsDead || creature.LeadInPlaying)
        {
            return;
        }
        // The slack lets a caller end the animation that many seconds early. The length comes from
        // AnimationDuration when set; otherwise it is computed from the clip.
        if (Time + slackSeconds - creature.AnimationStarted < (creature.AnimationDuration ?? CreatureAnimationLength(creature, animation)))
        {
            return;
        }
        if (!ReturnToCastLoop(creature))
        {
            creature.PlayAnimation(null);
        }
    }

    private void AdvanceRoundClock(float dt)
    {
        _roundClockMs += dt * 1000;
        // The frame's time is counted in whole grid ticks of 33.333332 ms, with 0.0001
        // added before the floor. Example: 70 ms with a zero floor gives 2 ticks and keeps about
        // 3.33 ms for the next frame.
        int ticks = (int)MathF.Floor(_roundClockMs / 33.333332f + 0.0001f);
        // More than 8 ticks, about 267 ms, is a long frame. The clock and tick count reset with no
        // carry, and UpdateCombat then steps each round once by the whole frame.
        _roundLongFrame = ticks > 8;
        if (_roundLongFrame)
        {
            _roundClockMs = 0;
            _roundTicks = 0;
            return;
        }
        // The remainder is kept for the next frame and clamped at zero. The 0.0001 can round a
        // frame just under a tick boundary up to a full tick, which would otherwise leave a tiny
        // negative remainder.
        _roundClockMs = MathF.Max(0, _roundClockMs - ticks * 33.333332f);
        _roundTicks = ticks;
        // The frame's first global tick index is kept so each round can look up its step lengths
        // by index.
        _roundFirstTick = _roundClockTicks;
        _roundClockTicks += ticks;
    }

    private void UpdateCombat(CreatureObject creature, float dt)
    {
        EndPlayedOutOneShot(creature);
        CombatRound round = creature.Round;
        // ClockMs holds carry added by StartRound. It becomes extra ticks for this frame only and
        // is then cleared.
        int ownTicks = (int)MathF.Floor(round.ClockMs / 33.333332f + 0.0001f);
        round.ClockMs = 0;
        // The round steps once per grid tick the frame covers; a long frame runs as a single
        // step of the whole frame's time. A round that ends mid-frame carries the ticks left over.
        int ticks = _roundTicks + ownTicks;
        round.StepMs = 0;
        if (_roundLongFrame || ticks > 8)
        {
            round.StepMs = dt * 1000;
            StepRound(creature, dt * 1000);
        }
        else for (int i = 0; i < ticks; i++)
        {
            // The flag is cleared before each step so the step that ends the round can be found.
            round.TimerEnded = false;
            // Carried ticks take the grid indices just before the frame's first tick, and each
            // step's length is looked up for its index.
            float step = ReferenceFrameGrid.TickMsAt(_roundFirstTick - ownTicks + i);
            round.StepMs += step;
            StepRound(creature, step);
            if (round.TimerEnded && !round.Started)
            {
                // The unused ticks of this frame are carried. For example, 5 ticks with the round
                // ending at i = 1 carries 3 × 33.333332 ≈ 100 ms, which StartRound adds if the
                // round restarts at the same Time.
                round.CarryMs = (ticks - 1 - i) * 33.333332f;
                round.CarryAt = Time;
            }
        }
        // The combat state wears off once its remaining time runs out; faked combat holds it.
        if (creature.InCombat)
        {
            if (!creature.FakeCombat)
            {
                creature.InCombatSeconds -= dt;
            }
            if (creature.InCombatSeconds <= 0)
            {
                SetCombatState(creature, false, creature.CombatStateMode, false);
            }
        }
    }

    private void StepRound(CreatureObject creature, float ms)
    {
        CombatRound round = creature.Round;
        // An unpaused round simply advances by the step.
        if (!round.Paused)
        {
            AdvanceRound(creature, ms);
            return;
        }
        if (round.PauseHeld)
        {
            // A held pause counts down only while its master round lasts.
            if (!MasterGone(creature))
            {
                round.PauseMs -= ms;
            }
            return;
        }
        // An unheld pause still counts elapsed attack time while it runs.
        round.AttackElapsedMs += ms;
        float remaining = round.PauseMs - ms;
        // When the pause runs out, the due hits land and the pause ends for the round and its
        // slave, carrying the overshoot.
        if (remaining < 1f)
        {
            // Every pending due hit lands before the pause ends. The overshoot goes to EndPause;
            // for example, PauseMs 20 and a step of 33.3 pass 13.3. Anything under 1 ms left
            // counts as done.
            LandDue(round, float.MaxValue);
            EndPause(creature, -remaining);
            if (round.IsMaster && round.Slave is { } slave && !slave.Destroyed)
            {
                EndPause(slave, -remaining);
            }
            // A round whose target is dead or down ends.
            if (creature.LastAttackTarget is CreatureObject endedTarget && IsDeadOrDown(endedTarget))
            {
                EndRound(creature, true);
            }
        }
        else
        {
            round.PauseMs = remaining;
            // The first due hit goes out while the master round lasts.
            if (!MasterGone(creature))
            {
                SendFirstDue(round);
            }
        }
    }

    /// <summary>
    /// Whether the round's recorded master is gone; when it is, the master is cleared and the
    /// round ends. A round with no recorded master is not ended.
    /// </summary>
    private bool MasterGone(CreatureObject creature)
    {
        CombatRound round = creature.Round;
        if (!round.MasterRecorded || round.Master is { Destroyed: false })
        {
            return false;
        }
        // The master is cleared before EndRound runs, so the ended round keeps no reference to the
        // destroyed object.
        round.Master = null;
        EndRound(creature, true);
        return true;
    }
}
