using System;
using System.Numerics;
using Pelbenia.Core.Scripting;

namespace Pelbenia.Core.World
{
    /// <summary>
    /// The points a mover may stop on to use or talk at something: compass rings about its point.
    /// </summary>
    public static class UseReach
    {
        /// <summary>
        /// Sixteen directions are 22.5 degrees apart.
        /// </summary>
        public const int Directions = 16;
        public const int MaxPlans = 8;
        public const int CastDirections = 32;
        public const float TalkFirstRing = 1f;
        public const float TalkRingStep = 0.5f;

        /// <summary>
        /// The spot pattern size: one ring band of <see cref="Directions"/> spots per ring.
        /// </summary>
        public static int PatternSize => Rings.Length * Directions;

        /// <summary>
        /// The ring spots around <paramref name="point"/> whose footprint stands and that are in
        /// reach of it, nearest the mover first (stable among ties). Returns the count.
        /// </summary>
        public static int Candidates(GameWorld world, CreatureObject mover, Vector3 point, float range, Vector3[] spots)
        {
            if (world.Walkmesh is not { } walkmesh)
                return 0;
            int count = 0;
            // Rings scale range plus 0.1 m; example: range 2 gives rings at 0.84, 1.365 and 1.89
            // m.
            float scale = range + 0.1f;
            for (int r = 0; r < Rings.Length; r++)
            {
                // Rings are fractions of the scaled range, inner first, so spots sit inside the
                // reach.
                float distance = scale * Rings[r];
                for (int i = 0; i < Directions; i++)
                {
                    float angle = i * (MathF.PI * 2f / Directions);
                    var ground = new Vector2(
                        point.X + distance * MathF.Cos(angle),
                        point.Y + distance * MathF.Sin(angle));
                    if (!walkmesh.TryFindFloor(ground, point.Z, out float z))
                        continue;
                    var spot = new Vector3(ground, z);
                    if (world.StandableFor(mover, spot) && world.InReachOf(spot, point, range))
                        spots[count++] = spot;
                }
            }
            var home = mover.Position;
            // Insertion sort by squared distance to the mover; equal distances keep ring then
            // direction order.
            for (int k = 1; k < count; k++)
            {
                var spot = spots[k];
                float d = Vector3.DistanceSquared(spot, home);
                int j = k - 1;
                while (j >= 0 && Vector3.DistanceSquared(spots[j], home) > d)
                {
                    spots[j + 1] = spots[j];
                    j--;
                }
                spots[j + 1] = spot;
            }
            return count;
        }

        public static int CastPatternSize => CastRings.Length * CastDirections * 2;

        /// <summary>
        /// The ring spots around <paramref name="aim"/>, outer ring first, at fractions of the
        /// cast <paramref name="range"/>, whose footprint stands: spots on the mover's own nav
        /// component first, then nearest the mover (stable among ties). Returns the count.
        /// </summary>
        public static int CastCandidates(GameWorld world, CreatureObject mover, Vector3 aim, float range, Vector3[] spots)
        {
            if (world.Walkmesh is not { } walkmesh)
                return 0;
            int count = 0;
            int home = walkmesh.NavComponentAt(mover.Position);
            Span<bool> away = stackalloc bool[spots.Length];
            for (int r = 0; r < CastRings.Length; r++)
            {
                float distance = range * CastRings[r];
                for (int i = 0; i < CastDirections; i++)
                {
                    float angle = i * (MathF.PI * 2f / CastDirections);
                    var ground = new Vector2(aim.X + distance * MathF.Cos(angle), aim.Y + distance * MathF.Sin(angle));
                    if (walkmesh.TryFindFloor(ground, aim.Z, out float z))
                        Keep(world, mover, walkmesh, home, new Vector3(ground, z), ref count, spots, away);
                }
            }
            var from = mover.Position;
            for (int k = 1; k < count; k++)
            {
                var spot = spots[k];
                bool spotAway = away[k];
                float d = Vector3.DistanceSquared(spot, from);
                int j = k - 1;
                while (j >= 0 && (away[j] && !spotAway || away[j] == spotAway && Vector3.DistanceSquared(spots[j], from) > d))
                {
                    spots[j + 1] = spots[j];
                    away[j + 1] = away[j];
                    j--;
                }
                spots[j + 1] = spot;
                away[j + 1] = spotAway;
            }
            return count;
        }

        /// <summary>
        /// Keeps a spot whose footprint stands, marking whether it lies on a nav component other
        /// than the mover's.
        /// </summary>
        private static void Keep(GameWorld world, CreatureObject mover, Pelbenia.Core.Formats.Walkmesh.AreaWalkmesh walkmesh,
            int home, Vector3 spot, ref int count, Vector3[] spots, Span<bool> away)
        {
            if (count >= spots.Length || !world.StandableFor(mover, spot))
                return;
            spots[count] = spot;
            away[count] = home >= 0 && walkmesh.NavComponentAt(spot) != home;
            count++;
        }

        /// <summary>
        /// Sized for the talk rings in TalkCandidates; larger start ranges stop filling once the
        /// array is full.
        /// </summary>
        public static int TalkPatternSize => 304;

        /// <summary>
        /// Fills <paramref name="spots"/> and <paramref name="distances"/> with the points a
        /// mover may stand at while speaking to something at <paramref name="target"/>, and
        /// the distance from each to it: spots on the mover's own nav component first, then
        /// nearest first (ties keep the pattern's own order). Returns the count.
        /// </summary>
        public static int TalkCandidates(GameWorld world, CreatureObject mover, Vector3 target, float startRange,
            Vector3[] spots, float[] distances)
        {
            if (world.Walkmesh is not { } walkmesh)
                return 0;
            int count = 0;
            // The component the mover stands on; -1 off the nav, where only distance orders the spots.
            int home = walkmesh.NavComponentAt(mover.Position);
            Span<bool> away = stackalloc bool[spots.Length];
            // Rings every 0.5 m from 1 m out to startRange; the 0.001 slack keeps the last ring
            // against float drift.
            for (float range = 1f; range <= startRange + 0.001f; range += 0.5f)
                for (int i = 0; i < Directions; i++)
                {
                    float angle = i * (MathF.PI * 2f / Directions);
                    var ground = new Vector2(
                        target.X + range * MathF.Cos(angle),
                        target.Y + range * MathF.Sin(angle));
                    if (count >= spots.Length || !walkmesh.TryFindFloor(ground, target.Z, out float floor))
                        continue;
                    var spot = new Vector3(ground, floor);
                    float dist = Vector3.Distance(spot, target);
                    // Checked by 3D distance, so a floor much higher or lower than the target can
                    // drop a spot.
                    if (dist <= startRange && world.StandableFor(mover, spot))
                    {
                        spots[count] = spot;
                        distances[count] = dist;
                        away[count] = home >= 0 && walkmesh.NavComponentAt(spot) != home;
                        count++;
                    }
                }
            for (int k = 1; k < count; k++)
            {
                var spot = spots[k];
                float d = distances[k];
                bool spotAway = away[k];
                int j = k - 1;
                // Home-component spots sort ahead of away ones; within each group nearer first,
                // ties kept in order.
                while (j >= 0 && (away[j] && !spotAway || away[j] == spotAway && distances[j] > d))
                {
                    spots[j + 1] = spots[j];
                    distances[j + 1] = distances[j];
                    away[j + 1] = away[j];
                    j--;
                }
                spots[j + 1] = spot;
                distances[j + 1] = d;
                away[j + 1] = spotAway;
            }
            return count;
        }

        private static readonly float[] Rings = { 0.4f, 0.65f, 0.9f };
        private static readonly float[] CastRings = { 0.95f, 0.8f, 0.65f, 0.5f, 0.35f };
    }
}
