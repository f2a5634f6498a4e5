using System.Numerics;

namespace Pelbenia.Core.Audio
{
    /// <summary>
    /// Tests the segment between two points for a sound block, given an id to ignore.
    /// </summary>
    public delegate SoundBlock? SoundSegmentTest(Vector3 from, Vector3 to, uint ignore);
}
