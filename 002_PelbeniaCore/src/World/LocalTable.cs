using Pelbenia.Core.Game;

namespace Pelbenia.Core.World;

/// <summary>
/// The sizes of the local-variable tables each object carries, per game.
/// </summary>
public static class LocalTable
{
    /// <summary>How many local booleans an object carries: 96 on KOTOR 1, 160 on TSL.</summary>
    public static int Booleans(GameKind game) => game == GameKind.TSL ? 160 : 96;

    /// <summary>How many local numbers an object carries: 8 on KOTOR 1, 32 on TSL.</summary>
    public static int Numbers(GameKind game) => game == GameKind.TSL ? 32 : 8;
}
