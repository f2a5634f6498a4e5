/*
 * Walks a creature toward an object until it is within the check range. Each update that has not
 * arrived first asks any shared UseProgress or CastReach whether to give up. An attack is turned
 * onto an object that blocks its approach. Otherwise three actions are queued in front: a short
 * wait, one movement leg, and a fresh copy of this action. This repeats until the creature arrives
 * or a give-up fires. Retries carry the same UseProgress instance, the same CastReach and the
 * repushed slot pair, so progress counting and saved slots survive across legs.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using Pelbenia.Core.Scripting;

namespace Pelbenia.Core.World
{
    public sealed class MoveToObjectAction : CreatureAction
    {
        private GameObject _target;
        private bool _run;
        private float _range;
        /// <summary>
        /// Arrival distance; _range is only the stop distance handed to each movement leg.
        /// </summary>
        private readonly float _checkRange;

        /// <summary>
        /// Floor on the arrival distance, so a range of zero still counts as arrived within 0.1 m.
        /// </summary>
        public const float TouchSlack = 0.1f;

        /// <summary>
        /// Approaches an object until it is within <paramref name="checkRange"/> (defaulting to
        /// <paramref name="range"/>); <paramref name="range"/> is the stop distance of each leg.
        /// </summary>
        public MoveToObjectAction(GameObject target, bool run, float range,
            float? checkRange = null)
        {
            _target = target;
            _run = run;
            _range = range;
            _checkRange = checkRange ?? range;
        }

        internal override int ActionId => 17;
        public GameObject Target => _target;

        internal override SavedAction Save(GameWorld world)
        {
            // The saved node this action was restored from, if any; its parameter 4 is written
            // back, defaulting to 1.
            var stored = Saved;
            var args = new[]
            {
                ActionParameter.Object(_target.Id),
                ActionParameter.Int(_run ? 1 : 0),
                ActionParameter.Float(_range),
                ActionParameter.Float(_checkRange),
                ActionParameter.Int(stored?.Int(4, 1) ?? 1),
            };
            // Parameters 5 and 6 come from RepushedSlots when set, else from a stored node with at
            // least seven parameters; otherwise only five parameters are saved.
            var gate = RepushedSlots;
            if (gate.HasValue)
                return Node(ActionId, [.. args, ActionParameter.Int(gate.Value.Best), ActionParameter.Int(gate.Value.Patient)]);
            if (stored is { Parameters.Count: >= 7 })
                return Node(ActionId, [.. args,
                    ActionParameter.Int(stored.Int(5, 0)), ActionParameter.Int(stored.Int(6, 0))]);
            return Node(ActionId, args);
        }

        internal UseProgress UseProgress { get; init; }

        internal (int Best, int Patient)? RepushedSlots { get; init; }

        internal bool ExactRange { get; init; }

        internal bool CastApproach { get; init; }

        internal CastReach CastReach { get; init; }

        public override bool Update(GameWorld world, CreatureObject creature, float dt)
        {
            // Dead creatures, party members below 1 hit point and destroyed targets end the
            // approach without queuing anything.
            if (creature.IsDead || (creature.CurrentHitPoints < 1 && world.IsPartyMember(creature))
                || _target.Destroyed)
                return true;

            // ExactRange skips the distance shortcuts in InRange and always uses the
            // approach-radius test.
            bool arrived = ExactRange
                ? ExactInRange(world, creature, _target, _checkRange)
                : InRange(world, creature, _target, _checkRange);
            if (arrived)
                return true;

            var progress = UseProgress;
            // Use progress applies only to placeable targets, measured on the ground plane to the
            // approach point rather than to the object's centre.
            if (progress is not null && _target is PlaceableObject openProgress)
            {
                var aim = world.ApproachPoint(creature, openProgress);
                if (progress.GiveUp(world, creature, openProgress,
                    Vector2.Distance(GameGeometry.Flat(creature.Position), GameGeometry.Flat(aim.Point))))
                    return true;
            }

            var attack = AttackCopy(creature);
            // An explicit CastReach wins; otherwise CastApproach builds a new one. The same
            // instance is handed to the retry and the leg, so its state persists.
            var cast = CastReach ?? (CastApproach ? new CastReach(attack is null) : null);
            if (cast is not null && cast.GiveUp(world, creature, _target,
                Vector2.Distance(GameGeometry.Flat(creature.Position),
                    GameGeometry.Flat(world.ApproachPoint(creature, _target).Point))))
            {
                world.GiveUpCastApproach(creature, GroupId);
                return true;
            }

            // An attack whose approach is blocked by another object turns on the blocker instead.
            var blocker = attack?.StaleTargetBlocker(world, creature);
            if (blocker is not null)
            {
                if (world.Trace)
                    world.Log($"[trace] {world.Time:0.000}s {creature}: approach to {_target} given up on {blocker}, its attempted attack target: attacks it");
                // The redirected attack takes the old attack's queue slot: it is inserted after
                // the old node, then the old node is removed.
                var redirect = new AttackAction(attack.Attack with { Target = blocker }) { GroupRequest = attack.GroupId };
                var node = creature.Actions.Find(attack);
                creature.Actions.AddAfterRaw(node, redirect);
                creature.Actions.Remove(node);
                return true;
            }
            if (world.Trace
                || (world.TraceMoveTag is { } tag && creature.Tag.Equals(tag, StringComparison.OrdinalIgnoreCase)))
            {
                world.Log($"move: {creature} t {world.Time:0.000} not in range of {_target} "
                    + $"({Vector2.Distance(GameGeometry.Flat(creature.Position), GameGeometry.Flat(_target.Position)):0.00} m, "
                    + $"range {_checkRange:0.00}, leg {_range:0.00}): waiting, then moving again");
            }
            var stored = Saved;
            var retry = new MoveToObjectAction(_target, _run, _range, _checkRange)
            { GroupRequest = GroupId,
                RepushedSlots = RepushedSlots ?? (stored is { Parameters.Count: >= 7 } ? (stored.Int(5, 0), stored.Int(6, 0)) : (0, 0)),
                UseProgress = UseProgress, ExactRange = ExactRange, CastApproach = CastApproach, CastReach = cast };
            // Everything is pushed with AddFirst, so the run order is the reverse of the push
            // order: wait, then the movement leg, then this retry.
            creature.Actions.AddFirst(retry);
            if (attack is not null)
            {
                var point = _target is SituatedObject
                    ? world.ApproachPoint(creature, _target, forAttack: true).Point
                    : _target.Position;
                // Gives up the attack leg when the last approach abort was at most 8 ticks ago.
                bool giveUp = creature.LastApproachAbort is { } abort
                    && ReferenceFrameGrid.TicksSince(0d, world.Time) - abort.Item1 <= 8L;
                creature.Actions.AddFirst(MoveAction.AttackLeg(point, _range, _target,
                    CastApproach, GroupId, giveUp, cast));
            }
            else
            {
                // The final flag is true only when no UseProgress is attached.
                creature.Actions.AddFirst(new MoveAction(_target.Position, _run, _range, _target, null, null, false,
                    UseProgress is null) { GroupRequest = GroupId, CastApproach = CastApproach, CastReach = cast });
            }
            // The leader waits 0.1 s before the leg, other creatures 0.3 s.
            creature.Actions.AddFirst(new WaitAction(creature == world.Leader ? 0.1f : 0.3f) { GroupRequest = GroupId });
            return true;
        }

        /// <summary>
        /// The attack queued right after this move in the same group against the same target, if any.
        /// </summary>
        private AttackAction AttackCopy(CreatureObject creature)
        {
            // Only the node immediately after this one is checked.
            var node = creature.Actions.Find(this);
            return node?.Next?.Value is AttackAction copy
                && copy.GroupId == GroupId
                && ReferenceEquals(copy.Attack.Target, _target)
                ? copy
                : null;
        }

        internal static bool InRange(GameWorld world, CreatureObject mover, GameObject target, float range)
        {
            float actual = Vector2.Distance(GameGeometry.Flat(mover.Position), GameGeometry.Flat(target.Position));
            // The TouchSlack floor means a range of 0 still accepts 0.1 m.
            if (actual <= MathF.Max(range, TouchSlack))
                return true;
            // Creatures also count as arrived when their personal spaces touch. For example, 0.5 +
            // 0.5 + 0.1 gives 1.1 m.
            if (target is CreatureObject other
                && actual <= mover.CreaturePersonalSpace + other.CreaturePersonalSpace + TouchSlack)
                return true;
            // Doors, placeables and triggers use the world's object test with no extra range; any
            // other object falls through to the exact test.
            return target is DoorObject or PlaceableObject or TriggerObject
                ? world.InRangeOfObject(mover, target, 0f)
                : ExactInRange(world, mover, target, range);
        }

        internal static bool ExactInRange(GameWorld world, CreatureObject mover, GameObject target, float range)
        {
            if (target.AreaId != mover.AreaId)
                return false;
            // The approach radius is subtracted from the range and clamped at zero. For example,
            // range 2 with radius 0.5 tests 1.5.
            float radius = world.ApproachPoint(mover, target).Range;
            return world.InRangeOfObject(mover, target, MathF.Max(range - radius, 0f));
        }
    }
}
