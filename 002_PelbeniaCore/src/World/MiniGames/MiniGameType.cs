namespace Pelbenia.Core.World.MiniGames;

/// <summary>
/// The ARE MiniGame struct's Type, as <see cref="MiniGameWorld.Type"/> holds it: 1 the race, 2 the turret, where the
/// offset holds aim angles; any other value stages as none.
/// </summary>
public enum MiniGameType
{
    Race = 1,
    TSL = 2,
}
