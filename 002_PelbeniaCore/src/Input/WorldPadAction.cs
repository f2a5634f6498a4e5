/*
 * Pad actions in the world: None first, then use, queueing, targeting, party, menu and bar moves.
 */
namespace Pelbenia.Core.Input;

public enum WorldPadAction
{
    None,
    Use,
    Queue,
    FlourishOrUnqueue,
    Cancel,
    PrevTarget,
    NextTarget,
    Pause,
    ChangeLeader,
    PrevLeader,
    Solo,
    Menu,
    BarLeft,
    BarRight,
    BarUp,
    BarDown
}
