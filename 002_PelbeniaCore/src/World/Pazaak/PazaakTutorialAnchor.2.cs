namespace Pelbenia.Core.World.Pazaak;

/// <summary>Where a tutorial card's outline sits; its pulse runs 620 ms on, 2430 ms off.</summary>
public enum PazaakTutorialAnchor
{
    /// <summary>
    /// Centre is zero, the default anchor.
    /// </summary>
    Centre = 0,
    PlayerBoard0 = 1,
    Hand0 = 2,
    EndTurn = 3,
}
