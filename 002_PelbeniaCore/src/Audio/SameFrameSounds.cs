/*
 * Lets each sound start once per frame for each object id and resource name, comparing names
 * without regard to case. TryStart returns false for a repeat within a frame. A call with a
 * different frame number empties the set first, so only the latest frame is remembered.
 */
using System;
using System.Collections.Generic;
namespace Pelbenia.Core.Audio
{
    public sealed class SameFrameSounds
    {
        private readonly HashSet<(uint Id, string Res)> _started = new(new KeyComparer());
        /// <summary>
        /// long.MinValue makes the first TryStart clear the set and take its frame, unless that
        /// frame is long.MinValue itself.
        /// </summary>
        private long _frame = long.MinValue;
        public bool TryStart(long frame, uint objectId, string resRef)
        {
            if (frame != _frame) { _started.Clear(); _frame = frame; }
            return _started.Add((objectId, resRef));
        }
        public void Clear() { _started.Clear(); _frame = long.MinValue; }
        private sealed class KeyComparer : IEqualityComparer<(uint Id, string Res)>
        {
            public bool Equals((uint Id, string Res) a, (uint Id, string Res) b) => a.Id == b.Id && string.Equals(a.Res, b.Res, StringComparison.OrdinalIgnoreCase);
            /// <summary>
            /// Hashing the name with the same case-insensitive ordinal rule keeps names that differ
            /// only in case in the same bucket.
            /// </summary>
            public int GetHashCode((uint Id, string Res) key) => HashCode.Combine(key.Id, StringComparer.OrdinalIgnoreCase.GetHashCode(key.Res));
        }
    }
}
