namespace Pelbenia.Core.World.Pazaak;

/// <summary>
/// Which in-game button is currently highlighted.
/// </summary>
public enum PazaakButton
{
    /// <summary>
    /// None is zero, so a default value means no button is highlighted.
    /// </summary>
    None,
    EndTurn,
    Stand,
}
