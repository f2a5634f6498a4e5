/*
 * Casts a segment and returns whether it hit, along with the hit point.
 */
using System.Numerics;

namespace Pelbenia.Core.Game
{
    public interface ICameraCast
    {
        bool Cast(Vector3 from, Vector3 to, out Vector3 hit);
    }
}
