namespace Pelbenia.Core.World.Pazaak;

/// <summary>Which side's hand an index addresses: the season's two hands differ, Player's having the spare-card width that UpdateEndCascade preserves.</summary>
public enum PazaakSide
{
    /// <summary>
    /// Player is zero, the default side.
    /// </summary>
    Player = 0,
    Opponent = 1,
}
