/*
 * Orders journal receipt times by day and then milliseconds, and splits a seconds clock into those
 * two parts.
 */
using System;

namespace Pelbenia.Core.World
{
    /// <summary>
    /// When a journal entry was received: a campaign day and the milliseconds
    /// into it.
    /// </summary>
    public readonly record struct JournalStamp(uint Day, uint Ms) : IComparable<JournalStamp>
    {
        public const long MsPerDay = 86400000L;

        public int CompareTo(JournalStamp other) =>
            Day == other.Day ? Ms.CompareTo(other.Ms) : Day.CompareTo(other.Day);

        /// <summary>A stamp from a clock in seconds, counted from <paramref name="firstDay"/>.</summary>
        public static JournalStamp FromClock(double seconds, uint firstDay)
        {
            var ms = (long)Math.Max(0d, seconds * 1000d);
            // Example: 90061.5 seconds from day 3 gives 90061500 ms, which is day 4 and 3661500
            // ms. Negative seconds clamp to zero.
            return new JournalStamp(firstDay + (uint)(ms / MsPerDay), (uint)(ms % MsPerDay));
        }
    }
}
