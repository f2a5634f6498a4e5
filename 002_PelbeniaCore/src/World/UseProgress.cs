using Pelbenia.Core.Game;
namespace Pelbenia.Core.World
{
    /// <summary>
    /// The progress one use has been making on its approach; shared down the retried walks so
    /// the use gives up once it stops getting closer.
    /// </summary>
    public sealed class UseProgress
    {
        /// <summary>
        /// Best distance starts at the float maximum, so the first check always counts as progress.
        /// </summary>
        private float _best = float.MaxValue;
        private int _stalls;
        private double _since;

        public const float Progress = 0.25f;
        public const int StalledChecks = 3;
        /// <summary>
        /// How long a walk may go without getting closer before the use gives up, in seconds.
        /// </summary>
        public const float StalledSeconds = 3f;

        /// <summary>
        /// No walk of this use had an open spot to stand on in reach: the give-up is immediate.
        /// </summary>
        public bool NoReachableSpot { get; set; }

        /// <summary>
        /// The use has given up.
        /// </summary>
        public bool Stopped { get; private set; }

        public bool GiveUp(GameWorld world, CreatureObject creature, GameObject placeable, float distance)
        {
            if (Stopped)
                return true;
            if (!NoReachableSpot)
            {
                // Progress means at least 0.25 m closer than the best so far; smaller gains count
                // as stalls.
                if (distance < _best - Progress)
                {
                    // Closer than the best seen: start counting again.
                    _best = distance;
                    _stalls = 0;
                    _since = world.Time;
                    return false;
                }
                // Giving up needs both at least 3 stalled checks and 3 seconds since the last
                // progress.
                if (++_stalls < StalledChecks || world.Time - _since < StalledSeconds)
                    return false;
            }
            // Stopped stays set, so every later check on this shared progress gives up at once.
            Stopped = true;
            if (world.Trace)
                world.Log($"[trace] {world.Time:0.00}s {creature} use {placeable?.ToString() ?? "a point"}: no way in reach ({(NoReachableSpot ? "no reachable spot" : $"{_stalls} tries without progress")}), giving up");
            creature.Motion = CreatureMotion.Idle;
            // Only the leader's give-up shows a status message.
            if (creature == world.Leader)
                world.ShowCombatStatus(HudMessageLine.PathFailedStrRef);
            return true;
        }
    }
}
