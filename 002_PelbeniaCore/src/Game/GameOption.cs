namespace Pelbenia.Core.Game;

/// <summary>What <see cref="GameOptions.Reread"/> gives for an on/off key.</summary>
public static class GameOption
{
    /// <summary>The file holds no value for the key.</summary>
    public const int Unset = -1;

    public const int On = 1;
}
