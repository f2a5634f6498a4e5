/*
 * Three movement clips; Idle is value zero, so it is the default.
 */
namespace Pelbenia.Core.World;

public enum MovementClip
{
    Idle,
    Walk,
    Run,
}
