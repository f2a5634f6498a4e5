namespace Pelbenia.Core.World.Pazaak;

/// <summary>
/// Where a scripted message box sits over the table.
/// </summary>
public enum PazaakTutorialAnchor
{
    /// <summary>
    /// Centre is zero, so an unset anchor puts the box at Centre.
    /// </summary>
    Centre,

    PlayerBoard0,

    Hand0,

    EndTurn,
}
