namespace Pelbenia.Core.World.Pazaak;

/// <summary>
/// How a set resolved, from the player's side: <see cref="Player"/> won,
/// <see cref="Opponent"/> won, or <see cref="Tie"/>.
/// </summary>
public enum PazaakSetResult
{
    /// <summary>
    /// NotOver is zero, so a default result counts as not yet resolved.
    /// </summary>
    NotOver,
    Player,
    Opponent,
    Tie,
}
