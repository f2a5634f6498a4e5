using System.Numerics;

namespace Pelbenia.Core.World;

/// <summary>
/// One side of a dialogue shot: where the participant stands, the height of its camera hook above
/// that, and the hook itself when its model has one.
/// </summary>
public readonly record struct ShotParticipant(Vector3 Position, float Height, Vector3? Hook)
{
    /// <summary>The camera hook, or the position raised by the height where there is none.</summary>
    public Vector3 HookPoint => Hook ?? Position + new Vector3(0, 0, Height);
}
