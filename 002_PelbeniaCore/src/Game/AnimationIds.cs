namespace Pelbenia.Core.Game;

/// <summary>
/// Animation ids and the animations.2da rows they show. Ids from 10000 up index the table with the
/// 10000 offset removed, as the idle rules read them (10000 is row 0 <c>pause</c>, 10001 row 1
/// <c>ready</c>); lower ids show no row. A script's ANIMATION_* constant is the id less the
/// offset: below 100 a looping one, from 100 a fire-and-forget one.
/// </summary>
/// <remarks>
/// The code base holds no table of per-weapon-class, per-game or placeable rows, so every id
/// resolves by the offset alone and no placeable state has a transition row.
/// </remarks>
public static class AnimationIds
{
    /// <summary>The first id that stands for a row.</summary>
    public const int First = 10000;

    /// <summary>The neutral stance: the looping pause idle.</summary>
    public const int Neutral = 10000;

    /// <summary>The moving flourish, the one id the world plays over the body's own clip.</summary>
    public const int MovingFlourish = 10157;

    /// <summary>Script constants from here on play once.</summary>
    public const int FirstFireForgetConstant = 100;

    /// <summary>The row an id shows, null below the ids.</summary>
    public static int? Row(int id, int weaponClass, bool humanoid) => id >= First ? id - First : null;

    /// <summary>The row an id shows in TSL: the same row as <see cref="Row"/>.</summary>
    public static int? TslRow(int id, int weaponClass, bool humanoid, bool ready, bool injured)
        => Row(id, weaponClass, humanoid);

    /// <summary>The row a placeable's animation id shows, null below the ids.</summary>
    public static int? PlaceableRow(int id) => id >= First ? id - First : null;

    /// <summary>The row played between two looping placeable states: none.</summary>
    public static int? PlaceableTransitionRow(int from, int to) => null;

    /// <summary>The id a placeable's script animation constant plays.</summary>
    public static int PlaceableScriptAnimation(int constant) => First + constant;

    /// <summary>The id a creature's script animation constant plays.</summary>
    public static int CreatureScriptAnimation(int constant, GameKind game) => First + constant;

    /// <summary>Whether a script may set the constant's animation at once: the looping constants.</summary>
    public static bool SetsAtOnce(int constant, GameKind game) => constant is >= 0 and < FirstFireForgetConstant;

    /// <summary>Whether the id plays over the body's own clip.</summary>
    public static bool IsOverlay(int id) => id == MovingFlourish;
}
