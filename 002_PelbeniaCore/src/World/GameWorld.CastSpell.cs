/*
 * Declares four enums nested in GameWorld, each naming a small set of fixed integer codes.
 */
namespace Pelbenia.Core.World
{
    public sealed partial class GameWorld
    {
        private enum LeaderAfterRound
        {
            Stop = 0,
            Attack = 1,
            Search = 2,
        }

        internal enum ObjectArrival
        {
            None = 0,
            Blocked = 1,
            Complete = 2,
        }

        public enum SaveBase
        {
            Fortitude = 0,
            Reflex = 1,
            Will = 2,
        }

        /// <summary>
        /// Codes skip 2 and 4, so casting either integer gives an unnamed value.
        /// </summary>
        public enum SecurityResult
        {
            FailedInCombat = 0,
            Success = 1,
            SkillTooLow = 3,
            Impossible = 5,
        }
    }
}
