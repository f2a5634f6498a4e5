using Pelbenia.Core.Scripting;

namespace Pelbenia.Core.World;

/// <summary>
/// The level-up point kinds and point paths, exposed to scripting as <see cref="HookEnum"/>s.
/// </summary>
public static class LevelPointKinds
{
    /// <summary>
    /// Kinds and paths use separate hook ids, so scripts can tell a point kind from the pool it
    /// goes to.
    /// </summary>
    public static readonly HookEnum Enum =
        HookEnum.Of<LevelPointKind>("level-up-points-kinds", "LevelUpPoints kinds", true);

    public static readonly HookEnum Paths =
        HookEnum.Of<LevelPointPath>("level-up-points-paths", "LevelUpPoints paths", true);
}

/// <summary>
/// What the level-up points are about to be allocated for, as one point-event argument.
/// </summary>
/// <param name="Path">
/// Which of the creature's pools the points are for, so that the class path and the familiar
/// path stay distinguishable.
/// </param>
public readonly record struct LevelPointsFor(
    GameWorld World,
    CreatureObject Creature,
    int NewTotalLevel,
    LevelPointPath Path);
