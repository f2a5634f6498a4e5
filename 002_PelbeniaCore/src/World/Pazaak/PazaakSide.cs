namespace Pelbenia.Core.World.Pazaak;

/// <summary>
/// Which side of the table a seat occupies.
/// </summary>
public enum PazaakSide
{
    /// <summary>
    /// Player is zero, so a default side value is the player's side.
    /// </summary>
    Player,
    Opponent,
}
