namespace Pelbenia.Core.World.Pazaak;

/// <summary>AI_CommunicatePlayerStands's five outcomes: how the player's button lines are chosen.</summary>
public enum PazaakAiResult
{
    /// <summary>
    /// TurnOver is zero, the default result.
    /// </summary>
    TurnOver = 0,
    Drew = 1,
    Played = 2,
    Stood = 3,
    EndedTurn = 4,
}
