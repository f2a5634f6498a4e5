namespace Pelbenia.Core.World.Pazaak;

/// <summary>
/// Where a Pazaak match is in its lifecycle.
/// </summary>
public enum PazaakStage
{
    /// <summary>
    /// Wager is zero; moving members changes the default stage and their numbers.
    /// </summary>
    Wager,

    SideDeck,

    Table,

    Ended,
}
