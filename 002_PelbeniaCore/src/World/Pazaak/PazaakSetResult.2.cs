namespace Pelbenia.Core.World.Pazaak;

/// <summary>PowerPazaakGameCore's four per-set outcomes; a Tie counts to neither side.</summary>
public enum PazaakSetResult
{
    /// <summary>
    /// NotOver is zero, so a fresh set reads as unfinished.
    /// </summary>
    NotOver = 0,
    Player = 1,
    Opponent = 2,
    Tie = 3,
}
