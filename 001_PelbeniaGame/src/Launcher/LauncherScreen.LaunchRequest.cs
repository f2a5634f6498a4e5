using Pelbenia.Core.Game;
using Pelbenia.Core.Install;

namespace Pelbenia.Game.Launcher;

public sealed partial class LauncherScreen
{
    /// <summary>What Play hands on: the game, the install folder it runs from and that install's record.</summary>
    public sealed record LaunchRequest(GameKind Game, string Path, GameSourceRecord Record);
}
