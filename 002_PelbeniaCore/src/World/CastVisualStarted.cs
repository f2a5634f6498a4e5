namespace Pelbenia.Core.World;

/// <summary>
/// The visuals a caster starts for a spell's conjure or cast phase: the head, hand and ground
/// visual names from spells.2da, each empty when the table names none.
/// </summary>
public sealed record CastVisualStarted(CreatureObject Caster, int Spell, bool Conjure, string Head, string Hand, string Ground)
{
    /// <summary>Whether there is any visual to show.</summary>
    public bool Any => Head.Length > 0 || Hand.Length > 0 || Ground.Length > 0;
}
