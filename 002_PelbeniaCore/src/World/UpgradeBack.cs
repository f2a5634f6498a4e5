namespace Pelbenia.Core.World;

/// <summary>
/// Which screen an upgrade click resolved to.  Close leaves the station outright (nw_plc_upgradeclose); the rest
/// are g_upgradeScreenLevel's value on return, matching only upgrade_item_select.nss's "cancel" flow.
/// </summary>
public enum UpgradeBack
{
    /// <summary>
    /// None is zero: the click resolved to no screen.
    /// </summary>
    None,
    Close,
    Categories,
    ListClosed,
    Cancelled,
}
