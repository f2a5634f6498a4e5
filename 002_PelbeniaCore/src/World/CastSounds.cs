using Pelbenia.Core.Game;

namespace Pelbenia.Core.World;

/// <summary>
/// Which clips make up a cast's phase, and the spells.2da column the caster's conjure sound is read
/// from. The clips are the ones <see cref="GameWorld.ConjureAnimationId"/> and
/// <see cref="GameWorld.CastAnimationId"/> give for each <c>castanim</c>.
/// </summary>
public static class CastSounds
{
    private static readonly string[] CastAnims = ["dark", "self", "up", "area", "throw", "jump", "monster", "fury", "crush", "monsterfury", ""];

    /// <summary>Whether the clip is a conjure clip.</summary>
    public static bool IsConjureClip(int id) => CastAnims.Any(anim => GameWorld.ConjureAnimationId(anim) == id);

    /// <summary>Whether the clip belongs to a cast's phase: a conjure clip or a cast clip.</summary>
    public static bool IsCastPhaseAnimation(int id) => IsConjureClip(id) || CastAnims.Any(anim => GameWorld.CastAnimationId(anim) == id);

    /// <summary>The caster's conjure sound column, <c>conjsoundmale</c> or <c>conjsoundfemale</c>; null for another gender or a table without it.</summary>
    public static string? GenderedColumn(GameData data, CreatureObject caster)
    {
        string? column = caster.Gender switch { 0 => "conjsoundmale", 1 => "conjsoundfemale", _ => null };
        return column != null && data.TryGet2DA("spells") is { } spells && spells.ColumnIndex(column) >= 0 ? column : null;
    }
}
