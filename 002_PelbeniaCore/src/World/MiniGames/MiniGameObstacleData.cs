namespace Pelbenia.Core.World.MiniGames;

/// <summary>
/// An obstacle of the ARE MiniGame struct: the layout obstacle it names and its scripts, indexed by
/// <see cref="Pelbenia.Core.Game.MiniGameScript"/>.
/// </summary>
public sealed record MiniGameObstacleData(string Name, string[] Scripts);
