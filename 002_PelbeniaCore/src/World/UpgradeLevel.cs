namespace Pelbenia.Core.World;

/// <summary>
/// g_upgradeScreenLevel, which the GUI and the onclick both read instead of any GUI variable.  Closed means no
/// upgrade session is open at all, not just that none is on screen.
/// </summary>
public enum UpgradeLevel
{
    /// <summary>
    /// Closed is -1 so that zero stays Categories; default(UpgradeLevel) is therefore Categories,
    /// not Closed.
    /// </summary>
    Closed = -1,
    Categories = 0,
    Items = 1,
    Slots = 2,
}
