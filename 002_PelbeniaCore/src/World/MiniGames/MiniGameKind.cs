namespace Pelbenia.Core.World.MiniGames;

/// <summary>
/// What an object is on the cabinet's courses.  See Reference/minigame-mechanics.md.
/// </summary>
public enum MiniGameKind
{
    /// <summary>
    /// Any is zero and acts as a wildcard kind, not a real object.
    /// </summary>
    Any = 0,
    Player = 1,
    Enemy = 2,
    Obstacle = 3,
    Follower = 4,
    Trigger = 5,
}
