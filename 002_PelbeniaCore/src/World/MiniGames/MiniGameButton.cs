namespace Pelbenia.Core.World.MiniGames;

/// <summary>
/// tu_MGpollkeys's source indices, in the game's own one-past-the-end order: mouse left, mouse right, MGshoot,
/// accelerate, then the four pad buttons.  The container's wheel probe walks indices 0..2, so the pad buttons sit
/// outside it.
/// </summary>
public enum MiniGameButton
{
    /// <summary>
    /// Indices 0 to 2 are the ones the wheel probe walks, so the pad buttons from 4 upward stay
    /// outside it.
    /// </summary>
    MouseLeft = 0,
    MouseRight = 1,
    MGshoot = 2,
    AccelerateKey = 3,
    PadA = 4,
    PadB = 5,
    PadRightShoulder = 6,
    PadTrigger = 7,
}
