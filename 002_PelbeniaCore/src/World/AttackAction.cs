using System;
using System.Linq;
using System.Numerics;
using Pelbenia.Core.Game;
using Pelbenia.Core.Scripting;

namespace Pelbenia.Core.World;

/// <summary>A scheduled attack from an attack round's ledger. The attacker closes onto the
/// target; in range, the round's attack starts.</summary>
public sealed class AttackAction(ScheduledAttack attack) : CreatureAction
{
    private ScheduledAttack _attack = attack;

    /// <summary>The spot the last step back opened from.</summary>
    private Vector3? _steppedBackFrom;

    /// <summary>Whether the in-range trace has been written for this action.</summary>
    private bool _inRangeLogged;

    /// <summary>Whether the no-approach trace has been written for this action.</summary>
    private bool _noApproachLogged;

    public const int EngagedAttackAnimation = 10109;

    /// <summary>Run distance below which an attacker counts as unable to move.</summary>
    public const float ImmobileRunDistance = 0.0001f;

    /// <summary>Tag of an immobile attacker whose swing is never resolved.</summary>
    public const string UnresolvedImmobileTag = "g_turretbl002";

    internal override int ActionId => 12;
    internal override uint TargetObject => _attack.Target.Id;

    /// <summary>The scheduled attack this action carries out.</summary>
    public ScheduledAttack Attack => _attack;

    /// <summary>The animation a re-fire carries over from the swing it repeats.</summary>
    internal int? CopyAnimation { get; init; }

    /// <summary>
    /// Each slot falls back to the saved node's value, then to a fixed default. Slot 2 is 11 when a
    /// feat is set, else 1.
    /// </summary>
    internal override SavedAction Save(GameWorld world) => Node(ActionId,
        ActionParameter.Int(_attack.Cutscene ? 1 : 0),
        ActionParameter.Object(_attack.Target.Id),
        ActionParameter.Int(_attack.Feat >= 0 ? 11 : 1),
        ActionParameter.Int(CopyAnimation ?? Saved?.Int(3, 10000) ?? 10000),
        ActionParameter.Int(Saved?.Int(4, 1500) ?? 1500),
        ActionParameter.Int(Saved?.Int(5, 1) ?? 1),
        ActionParameter.Int(_attack.Feat >= 0 ? _attack.Feat : Saved?.Int(6, 0) ?? 0),
        ActionParameter.Int(_attack.AnimationRow ?? Saved?.Int(7, 0) ?? 0),
        ActionParameter.Int(_attack.ForcedResult ?? Saved?.Int(8, 4) ?? 4),
        ActionParameter.Int(_attack.ForcedDamage ?? Saved?.Int(9, 0) ?? 0))
        ;

    public override bool Update(GameWorld world, CreatureObject creature, float dt)
    {
        var target = _attack.Target;
        // Reset each tick; only a door target sets it again below, so a stale door radius never
        // survives a target change.
        creature.AttackApproachRadius = null;
        world.SetPartyStatus(creature, world.EngagedStrRef);
        if (target is DoorObject) creature.AttackApproachRadius = (target, creature.PersonalSpace);

        if (creature.IsDead || target.Destroyed
            || target is CreatureObject attackTarget && attackTarget.IsDead
            || target is SituatedObject situated && situated.IsDead
            || ReferenceEquals(target, creature)) return true;
        // A creature outside the combat-capable AI mask fights nothing; the round stops.
        if ((creature.AiMask & 132) != 132)
        {
            creature.AttackTarget = null;
            world.RequestIdle(creature, false);
            return true;
        }
        if (!_attack.Cutscene && target is CreatureObject perceptionTarget
            && world.AttackRefusedByPerception(creature, perceptionTarget))
            return true;
        var approachAllowed = true;
        // Returns the decision when the target is unreachable; approachAllowed may come back false
        // even when it does not.
        if (!_attack.Cutscene && world.UnreachableTarget(creature, this, out approachAllowed) is { } achievable) return achievable;

        // Close toward the point the engagement reserved on a situated target.
        var engageAim = target is SituatedObject situatedTarget
            ? world.ApproachPoint(creature, target, true).Point
            : target.Position;
        var distance = Vector2.Distance(new Vector2(creature.Position.X, creature.Position.Y),
            new Vector2(engageAim.X, engageAim.Y));

        var stepIn = CombatRules.MeleeEngaged(world, creature, target);

        // Immobile attackers skip approach and step back entirely, since they cannot move to
        // either point.
        if (Immobile(world, creature, target))
            return ImmobileSwing(world, creature, target, distance, stepIn);
        var inRange = CombatRules.AttackRange(world, creature, target, false, stepIn);

        var beyondMax = BeyondMaxRange(distance, inRange);

        var max = target is CreatureObject closeTarget
            ? CombatRules.MeleeAttackRange(world, creature, closeTarget)
            : world.ApproachPoint(creature, target, false).Range;
        var standoff = max;
        var door = target as DoorObject;
        var standAt = Vector3.Zero;
        var standDistance = 0f;
        var stepBackStuck = false;
        if (door != null && !_jumpFeat.HasValue && !_attack.Cutscene)
        {
            // A door is struck from its stand point outside the use point.
            standAt = DoorStandPoint(world, creature, door, engageAim, max, out var doorClear);
            // When the line to the stand point is blocked, the reach becomes the door-to-stop
            // distance, so the blocked stand point still counts as in range.
            if (!doorClear) max = Vector3.Distance(door.Position, standAt);
            standDistance = Vector2.Distance(new Vector2(creature.Position.X, creature.Position.Y),
                new Vector2(standAt.X, standAt.Y));
            // Stuck means the creature already stands on the stand point, or the last step back
            // left it within 0.1 of where it started. Either way, stepping again would repeat
            // forever.
            stepBackStuck = standDistance <= DoorStepBackStuck
                || _steppedBackFrom is { } steppedFrom
                   && Vector3.Distance(steppedFrom, creature.Position) <= DoorStepBackStuck;
        }

        // Door range is compared squared; a stuck step back never counts as too far, so the door
        // is struck from where the creature stands.
        var doorTooFar = door != null && !stepBackStuck && standDistance * standDistance > max * max;
        // Only creature and door targets can be too close, and never when already past max range
        // or when a step back has failed to move the creature.
        var tooClose = !beyondMax && (target is CreatureObject || target is DoorObject)
            && !stepBackStuck && TooCloseFor(distance, max);
        if (stepBackStuck && !beyondMax && world.Trace && TooCloseFor(distance, max))
            world.Log($"[trace] {world.Time:0.000}s {creature} is too close to {target} but its step back can't move it from ({standAt.X:0.00}, {standAt.Y:0.00}): stands");

        if (tooClose && !_jumpFeat.HasValue && !_attack.Cutscene && target is CreatureObject defender)
        {
            standAt = StepBackPoint(world, creature, defender, out var stepClear);
            if (!stepClear)
            {
                // A blocked step back shortens the reach to where the step stops.
                max = Vector3.Distance(target.Position, standAt);
                // Re-tested against the shortened reach; if it now passes, the creature swings
                // from where it is instead of stepping into the blocking geometry.
                tooClose = TooCloseFor(distance, max);
                if (!tooClose && world.Trace)
                    world.Log($"[trace] {world.Time:0.000}s {creature} is too close to {target} but its step back is blocked at ({standAt.X:0.00}, {standAt.Y:0.00}): reach {max:0.00} m, swings");
            }
        }

        // Party members swing even when too close; everyone else swings only within max range, not
        // too far from a door's stand point, and when approach is allowed.
        var swings = !beyondMax && (!tooClose || world.IsPartyMember(creature)) && !doorTooFar && approachAllowed;
        // Being too far from a door's stand point takes the step-back path, so the creature moves
        // to the stand point rather than approaching the door.
        tooClose |= doorTooFar;

        if (!_jumpFeat.HasValue && !_attack.Cutscene && !swings)
        {
            // Once a jump feat is chosen, later ticks skip the approach and step-back logic
            // entirely.
            if (approachAllowed && world.TryForceJump(creature, _attack) is { } jumpFeat)
            {
                _jumpFeat = jumpFeat;
            }
            else
            {
                if (tooClose)
                {
                    if (door != null) creature.AttackApproachRadius = (door, standoff);
                    // Runs rather than walks back to a door's stand point when it is more than the
                    // square root of 3 (about 1.73) away.
                    StepBack(world, creature, target, standAt, door != null && standDistance * standDistance > DoorStandPointRunSquared);
                    ClosingStatus(world, creature, distance);
                    return false;
                }

                if (NoApproach(world, creature) && !_attack.ApproachAllowed)
                {
                    // A creature that holds its ground only turns toward the target.
                    var toTarget = target.Position - creature.Position;
                    // Turns only when the flat distance is nonzero, so the facing is never taken
                    // from a zero vector.
                    if (toTarget.X * toTarget.X + toTarget.Y * toTarget.Y > 1e-6f)
                        creature.Facing = GameGeometry.FacingOf(toTarget);
                    // Written once per action instance; a retried copy starts with the flag
                    // cleared.
                    if (world.Trace && !_noApproachLogged)
                    {
                        _noApproachLogged = true;
                        world.Log($"[trace] {world.Time:0.000}s no approach (AI style {creature.AiStyle}): {creature} → {target} at {distance:0.00} m");
                    }
                    return false;
                }

                if (world.Trace && !_noApproachLogged && _attack.ApproachAllowed && NoApproach(world, creature))
                {
                    _noApproachLogged = true;
                    world.Log($"[trace] {world.Time:0.000}s no approach lifted for the swap's step in (AI style {creature.AiStyle}): {creature} → {target} at {distance:0.00} m");
                }

                // Doors pass the unshortened standoff, because max may have been cut to the
                // stand-point distance above.
                Approach(world, creature, target, engageAim, distance, stepIn, inRange,
                    door != null ? standoff : max, approachAllowed);
                ClosingStatus(world, creature, distance);
                return false;
            }
        }

        if (world.Trace && !_inRangeLogged)
        {
            _inRangeLogged = true;
            world.Log($"[trace] {world.Time:0.000}s in range: {creature} → {target} at {distance:0.00} m"
                + (creature.Round.Paused ? " (round paused)" : "")
                + (creature.Round.Started ? " (round running)" : ""));
        }

        // While the round is paused, the action keeps waiting in range and does not finish.
        if (creature.Round.Paused) return false;

        // A chosen jump feat replaces the scheduled attack's feat on a copy; the ledger entry is
        // left as it was.
        var scheduled = _jumpFeat is { } feat ? _attack with { Feat = feat } : _attack;
        return world.StartAttack(creature, scheduled, true);
    }

    /// <summary>Whether the creature's AI style keeps it from approaching; the leader always may.</summary>
    internal static bool NoApproach(GameWorld world, CreatureObject creature) =>
        creature.AiStyle is 11 or 12 && !ReferenceEquals(creature, world.Leader);

    /// <summary>Whether a creature target is attacked by an attacker that cannot move.</summary>
    internal static bool Immobile(GameWorld world, CreatureObject creature, GameObject target) =>
        world.IsTsl && target is CreatureObject && creature.RunLoopDistance < ImmobileRunDistance;

    /// <summary>An immobile attacker swings from where it stands; the swing resolves only within reach.</summary>
    private bool ImmobileSwing(GameWorld world, CreatureObject creature, GameObject target, float distance, bool engaged)
    {
        if (creature.Round.Paused) return false;

        // The same 0.1 tolerance widens the immobile reach. The swing still starts out of reach,
        // but resolves only inside it.
        var reach = CombatRules.AttackRange(world, creature, target, false, engaged) + DoorStepBackStuck;
        var resolved = !creature.Tag.Equals(UnresolvedImmobileTag, StringComparison.OrdinalIgnoreCase)
            && distance * distance < reach * reach;
        if (world.Trace)
            world.Log($"[trace] {world.Time:0.000}s immobile attacker {creature} → {target} at {distance:0.00} m"
                + (resolved ? "" : ": not resolved"));
        // Even unresolved, the attack starts, so an immobile attacker still swings instead of
        // trying to move.
        return world.StartAttack(creature, _attack, resolved);
    }

    /// <summary>
    /// Queues the approach: a retried attack behind a move to the target, a turn toward it and the
    /// attack leg, all in one group.
    /// </summary>
    private void Approach(GameWorld world, CreatureObject creature, GameObject target, Vector3 aim,
        float distance, bool engaged, float max, float reach, bool sight)
    {
        var ranged = CombatRules.IsRanged(world, creature);

        // A ranged attacker closes to its weapon's range; a melee attacker to its reach.
        var leg = ranged ? max : reach;
        if (world.Trace)
            world.Log($"[trace] {world.Time:0.000}s approach: {creature} → {target} from {distance:0.00} m (leg {leg:0.00}, max {max:0.00}{(ranged ? ", ranged" : "")}{(sight ? "" : ", no sight")})");

        // This action is replaced, not kept. The retried copy sits behind the move, turn and
        // attack leg pushed in front of it.
        creature.Actions.Remove(this);
        var retried = new AttackAction(_attack)
        {
            GroupRequest = GroupId >= 0 ? GroupId : ActionQueue.NewGroup,
            CopyAnimation = engaged ? EngagedAttackAnimation : CopyAnimation ?? Saved?.Int(3, 10000),
            Saved = Saved,
        };
        // AddFirst pushes to the front, so the queue runs in the reverse of insertion order:
        // attack leg, turn, move, then the retried attack.
        creature.Actions.AddFirst(retried);
        var group = retried.GroupId;
        var castReach = ranged ? new CastReach(false) : null;

        creature.Actions.AddFirst(new MoveToObjectAction(target, true, leg, max)
        {
            GroupRequest = group,
            ExactRange = true,
            CastApproach = ranged,
            RepushedSlots = (0, ranged ? 1 : 0),
            CastReach = castReach,
        });
        creature.Actions.AddFirst(new FaceTowardAction(target.Position, target) { GroupRequest = group });

        if (target is DoorObject) creature.AttackApproachRadius = (target, reach);

        creature.Actions.AddFirst(MoveAction.AttackLeg(aim, leg, target, ranged, group, false, castReach));
        ContinuesPass = true;
    }

    /// <summary>
    /// Whether the attacker stands closer to a creature target than its reach. Party members
    /// are exempt.
    /// </summary>
    internal static bool TooClose(GameWorld world, CreatureObject attacker, GameObject target, float distance) =>
        target is CreatureObject creature
        && !world.IsPartyMember(attacker)
        && TooCloseFor(distance, CombatRules.MeleeAttackRange(world, attacker, creature));

    /// <summary>
    /// The slack is subtracted from the squared reach, not the reach. With reach 2, 4 - 0.2 = 3.8,
    /// so too close means closer than about 1.949.
    /// </summary>
    internal static bool TooCloseFor(float distance, float reach) =>
        distance * distance < reach * reach - TooCloseSlack;

    public const float TooCloseSlack = 0.2f;

    /// <summary>Squared distance to a door's stand point beyond which the step back runs.</summary>
    public const float DoorStandPointRunSquared = 3f;

    /// <summary>Tolerance within which a step back counts as not having moved the creature.</summary>
    public const float DoorStepBackStuck = 0.1f;


    /// <summary>
    /// A 0.1 tolerance past max keeps a creature that stopped just short of max from being sent to
    /// approach again. With max 2, a distance of 2.09 still counts as in range.
    /// </summary>
    internal static bool BeyondMaxRange(float distance, float max) => distance > max + DoorStepBackStuck;

    /// <summary>Whether the attacker stands within its attack range of the target.</summary>
    internal static bool WithinMaxRange(GameWorld world, CreatureObject attacker, CreatureObject target)
    {
        var (distance, max) = RangeTo(world, attacker, target);
        return !BeyondMaxRange(distance, max);
    }

    /// <summary>
    /// A melee attacker's distance to its target against the range it attacks from.
    /// </summary>
    internal static (float Distance, float Max) RangeTo(GameWorld world, CreatureObject attacker, CreatureObject target)
    {
        var distance = Vector2.Distance(new Vector2(attacker.Position.X, attacker.Position.Y),
            new Vector2(target.Position.X, target.Position.Y));
        var max = CombatRules.AttackRange(world, attacker, target, false, CombatRules.MeleeEngaged(world, attacker, target));
        return (distance, max);
    }

    private static void ClosingStatus(GameWorld world, CreatureObject creature, float distance)
    {
        // Shows the closing status only beyond 0.5 distance, compared squared against 0.25.
        if (distance * distance > 0.25f) world.SetPartyStatus(creature, HudMessageLine.BlueStrRef);
    }

    /// <summary>
    /// The point at the attacker's reach from the defender, on the attacker's side, stopped where
    /// the line from the creature is blocked.
    /// </summary>
    internal static Vector3 StepBackPoint(GameWorld world, CreatureObject creature, CreatureObject defender, out bool clear) =>
        StepBackPoint(world, creature, defender.Position, CombatRules.MeleeAttackRange(world, creature, defender), out clear);

    internal static Vector3 StepBackPoint(GameWorld world, CreatureObject creature, Vector3 centre, float reach, out bool clear)
    {
        var from = new Vector2(creature.Position.X - centre.X, creature.Position.Y - centre.Y);
        // A creature exactly on the centre has no direction, so it steps back along negative X.
        var away = from.LengthSquared() > 0f ? Vector2.Normalize(from) : new Vector2(-1, 0);
        var to = new Vector2(centre.X, centre.Y) + away * reach;
        return world.LineStopPoint(creature, to, creature.LastMoveTarget, true, out clear);
    }

    /// <summary>
    /// The door's melee stand point: outside the door's use point, twice the reach away from the
    /// door along the line through it.
    /// </summary>
    internal static Vector3 DoorStandPoint(GameWorld world, CreatureObject creature, DoorObject door,
        Vector3 usePoint, float reach, out bool clear)
    {
        var apart = usePoint - door.Position;
        // A use point equal to the door's position gives no direction; the use point itself is
        // returned instead.
        var to = apart.LengthSquared() > 0f ? usePoint + Vector3.Normalize(apart) * (2f * reach) : usePoint;
        return world.LineStopPoint(creature, new Vector2(to.X, to.Y), creature.LastMoveTarget,
            true, out clear);
    }

    /// <summary>
    /// Replaces this action with a move back to the given point followed by a retried attack that
    /// remembers where the step back started.
    /// </summary>
    private void StepBack(GameWorld world, CreatureObject creature, GameObject target, Vector3 to, bool run = false)
    {
        if (world.Trace) world.Log($"[trace] {world.Time:0.000}s {creature} is too close to {target}: "
            + $"{(run ? "runs" : "steps")} back to ({to.X:0.00}, {to.Y:0.00})");

        creature.Actions.Remove(this);
        var retried = new AttackAction(_attack)
        {
            GroupRequest = GroupId >= 0 ? GroupId : ActionQueue.NewGroup,
            CopyAnimation = CopyAnimation,
            Saved = Saved,
            _steppedBackFrom = creature.Position,
        };
        creature.Actions.AddFirst(retried);
        // Pushed in front of the retried attack, so the move runs first and the attack
        // re-evaluates afterwards.
        creature.Actions.AddFirst(new MoveAction(to, run, 0)
        {
            GroupRequest = retried.GroupId,
        });
    }

    /// <summary>The feat of a forced jump attack, once one has been chosen.</summary>
    private int? _jumpFeat;

    // Local booleans that keep a creature from taking over a path blocker as its target.
    private static readonly int[] AiFlagsThatSkipPathBlocked = [60, 61, 62];

    /// <summary>
    /// The creature that blocked the last approach, when that abort is recent (within 8 ticks),
    /// the creature already tried to attack it and no skip flag is set; otherwise null.
    /// </summary>
    internal CreatureObject StaleTargetBlocker(GameWorld world, CreatureObject creature)
    {
        var now = ReferenceFrameGrid.TicksSince(0d, world.Time);

        // All conditions must hold: an abort within 8 ticks, a blocker that is live and not the
        // target, already tried as a target, a commandable non-leader creature, and none of flags
        // 60 to 62 set.
        if (!_attack.Cutscene && creature.LastApproachAbort is { } observed
            && now - observed.Tick <= 8 && observed.Blocker is { } blocker
            && !ReferenceEquals(blocker, _attack.Target) && !blocker.Destroyed && !blocker.IsDead
            && ReferenceEquals(creature.AttemptedAttackTarget, blocker)
            && creature.Commandable && !ReferenceEquals(creature, world.Leader)
            && !AiFlagsThatSkipPathBlocked.Any(flag => creature.LocalBooleans.TryGetValue(flag, out var on) && on))
            return blocker;
        return null;
    }
}

/// <summary>Per-swing state kept for a special attack: its state, the saving throw's result and
/// whether it was sent.</summary>
internal sealed class SpecialAttackApplication
{
    public int State { get; set; }
    /// <summary>
    /// -1 means no saving throw has been resolved yet.
    /// </summary>
    public int SaveResult { get; set; } = -1;
    public bool Sent { get; set; }
}
