namespace Pelbenia.Core.World.MiniGames;

/// <summary>
/// What the held keys tu_MGpollkeys translated into this tick.  Stop is the "no keys down" epoch the game expresses
/// as 2047; it lays the gun model down and silences the engines, and is deliberately left out of the container's
/// button mask: an empty mask is how ca_Container's wheel stops its sector.
/// </summary>
public enum MiniGameAction
{
    /// <summary>
    /// None is zero, a tick with no action.
    /// </summary>
    None = 0,
    Fire = 1,
    Accelerate = 2,
    Brake = 3,
}
