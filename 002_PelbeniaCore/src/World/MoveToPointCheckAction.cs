using System;
using System.Numerics;

namespace Pelbenia.Core.World
{
    /// <summary>
    /// The check behind a walk to a point: ends once the creature stands within range of the point
    /// in the area it was ordered in; otherwise, when it retries, requeues itself behind a wait and
    /// a fresh walk, as <see cref="MoveToObjectAction"/> does for an object.
    /// </summary>
    public sealed class MoveToPointCheckAction : CreatureAction
    {
        private readonly Vector3 _point;
        private readonly uint _area;
        private readonly bool _run;
        private readonly float _range;
        private readonly bool _retry;
        private readonly bool _sight;

        /// <summary>
        /// Checks that the creature is within <paramref name="range"/> of <paramref name="point"/>;
        /// <paramref name="retry"/> walks again until it is, and <paramref name="sight"/> also asks
        /// for an eye line to the point, as a cast does.
        /// </summary>
        public MoveToPointCheckAction(Vector3 point, uint area, bool run, float range, bool retry,
            bool sight = false)
        {
            _point = point;
            _area = area;
            _run = run;
            _range = range;
            _retry = retry;
            _sight = sight;
        }

        internal CastReach? CastReach { get; init; }

        public override bool Update(GameWorld world, CreatureObject creature, float dt)
        {
            // A dead or downed creature, or one that has left the area, has nothing left to check.
            if (creature.IsDead || (creature.CurrentHitPoints < 1 && world.IsPartyMember(creature))
                || creature.AreaId != _area)
                return true;

            float distance = Vector2.Distance(GameGeometry.Flat(creature.Position), GameGeometry.Flat(_point));
            bool arrived = _sight
                ? world.InReachOf(creature.Position, _point, _range)
                : distance <= MathF.Max(_range, MoveToObjectAction.TouchSlack);
            if (arrived || !_retry)
                return true;

            if (CastReach is { } reach && world.Area is { } area && reach.GiveUp(world, creature, area, distance))
            {
                world.GiveUpCastApproach(creature, GroupId);
                return true;
            }

            if (world.Trace)
                world.Log($"move: {creature} t {world.Time:0.000} not in range of ({_point.X:0.00}, {_point.Y:0.00}) "
                    + $"({distance:0.00} m, range {_range:0.00}): waiting, then moving again");
            // Requeued in front: wait, then move, then this check again, since each AddFirst goes
            // ahead of the one before.
            creature.Actions.AddFirst(new MoveToPointCheckAction(_point, _area, _run, _range, _retry, _sight)
                { GroupRequest = GroupId, CastReach = CastReach });
            creature.Actions.AddFirst(new MoveAction(_point, _run, _range)
                { GroupRequest = GroupId, CastApproach = CastReach is not null, CastReach = CastReach });
            // The leader waits only 0.1 s between legs; everyone else waits 0.3 s.
            creature.Actions.AddFirst(new WaitAction(creature == world.Leader ? 0.1f : 0.3f)
                { GroupRequest = GroupId });
            return true;
        }
    }
}
