namespace Pelbenia.Core.World.Pazaak;

/// <summary>
/// m_iCurrentStage's four values: 0 wager, 1 side deck, 2 table, 3 the end.  m_bDeferredMenu (wager, or end of
/// match) is what gates nav_Controls' Return binding and laterally-important-trigger's back-row captures, not any
/// separate value.
/// </summary>
public enum PazaakStage
{
    /// <summary>
    /// The values 0 to 3 match the stage numbers in the summary.
    /// </summary>
    Wager = 0,
    SideDeck = 1,
    Table = 2,
    Ended = 3,
}
