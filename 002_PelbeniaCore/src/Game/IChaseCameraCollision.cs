/*
 * Returns an eye position adjusted from the wanted one for a focus point.
 */
using System.Numerics;

namespace Pelbenia.Core.Game
{
    public interface IChaseCameraCollision
    {
        Vector3 Collide(Vector3 focus, Vector3 wantedEye);
    }
}
