/*
 * Outcome of a loop request: stop all, index raised, clip to start.
 */
namespace Pelbenia.Core.Animation;

public readonly record struct RoomLoopChange(bool StopAll, int Raise, string Start)
{
    public static readonly RoomLoopChange None = new(false, -1, null);
}
