/*
 * Keeps a creature wandering around a fixed centre while the stored area id still resolves. Each
 * update rebuilds the creature's queue so that it runs a move to a random point (when one is
 * found), then a 3-second wait, then a fresh copy of this action, which repeats the cycle. Target
 * picks a random point near the centre and, if the line to it is blocked, tries shorter steps
 * along the same direction.
 */
using System;
using System.Numerics;
using Pelbenia.Core.Scripting;

namespace Pelbenia.Core.World
{
    /// <summary>
    /// A random walk around a centre: wait, then walk to a random nearby point, indefinitely,
    /// while the area exists.
    /// </summary>
    public sealed class RandomWalkAction : CreatureAction
    {
        private Vector3 _centre;
        private uint _area;

        public const float Wait = 3f;
        public const int Tries = 21;

        public RandomWalkAction(Vector3 centre, uint area)
        {
            _centre = centre;
            _area = area;
        }

        internal override int ActionId => 45;
        public Vector3 Centre => _centre;

        internal override SavedAction Save(GameWorld world)
            => Node(ActionId, ActionParameter.Float(_centre.X), ActionParameter.Float(_centre.Y),
                ActionParameter.Float(_centre.Z), ActionParameter.Object(_area));

        public override bool Update(GameWorld world, CreatureObject creature, float dt)
        {
            // Once the area is gone, the action ends without re-queuing itself.
            if (world.Get(_area) is null)
                return true;
            // Clear discards every queued action, not just this one; the pushes below are in
            // reverse run order.
            creature.Actions.Clear();
            creature.Actions.AddFirst(new RandomWalkAction(_centre, _area));
            creature.Actions.AddFirst(new WaitAction(Wait));
            // Floor height is sampled relative to the creature's current Z.
            float Floor(Vector2 p) => world.FloorHeight(p, creature.Position.Z);
            bool Clear(Vector3 from, Vector3 to) => world.WalkableLine(creature, from, to);
            if (Target(world.Random, _centre, creature.Position, Floor, Clear) is { } point)
            {
                if (world.Trace)
                    world.Log($"[trace] {creature}: random walk to ({point.X:0.00}, {point.Y:0.00})");
                // The move walks rather than runs, with a stop range of 0.
                creature.Actions.AddFirst(new MoveAction(point, false, 0f, null, null, null, true, false));
            }
            return true;
        }

        /// <summary>
        /// A random point within seven metres of <paramref name="centre"/> if the line to it is
        /// clear; otherwise shorter steps toward it, giving up when a step falls under one metre
        /// or after <see cref="Tries"/> steps.
        /// </summary>
        public static Vector3? Target(Random random, Vector3 centre, Vector3 mover,
            Func<Vector2, float> floor, Func<Vector3, Vector3, bool> lineClear)
        {
            // Each axis offset is the draw modulo 15 minus 7, so a non-negative draw gives an
            // integer from -7 to 7.
            float x = centre.X + Scripting.BasicFunctions.CrtRand(random) % 15 - 7;
            float y = centre.Y + Scripting.BasicFunctions.CrtRand(random) % 15 - 7;
            var candidate = new Vector3(x, y, floor(new Vector2(x, y)));
            var delta = candidate - mover;
            float total = delta.Length();
            if (lineClear(mover, candidate))
                return candidate;
            // A candidate at the mover's own position has no direction to shorten along.
            if (total <= 0f)
                return null;
            var dir = delta / total;
            // Steps shrink by 0.75 each try. Once a step drops under 30% of the full length, it
            // resets to full length with the vertical part dropped. For example, with a total of 8
            // the steps are 6, 4.5, 3.375, 2.53, then a reset to 8.
            float min = 0.3f * total;
            float dist = total;
            for (int i = 0; i < Tries; i++)
            {
                dist *= 0.75f;
                if (dist < min)
                {
                    Scripting.BasicFunctions.CrtRand(random);
                    dir.Z = 0f;
                    dist = total;
                }
                var more = mover + dir * dist;
                // Any step under 1 m ends the search. For example, a total of 1.2 first tries 0.9
                // and returns null.
                if (dist < 1f)
                    return null;
                if (lineClear(mover, more))
                    return more;
            }
            return null;
        }
    }
}
