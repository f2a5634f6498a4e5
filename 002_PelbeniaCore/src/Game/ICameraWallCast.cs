/*
 * Casts a segment and returns whether it hit, with the hit point and normal.
 */
using System.Numerics;

namespace Pelbenia.Core.Game
{
    public interface ICameraWallCast
    {
        bool Cast(Vector3 from, Vector3 to, out Vector3 hit, out Vector3 normal);
    }
}
