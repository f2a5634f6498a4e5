namespace Pelbenia.Core.World;

/// <summary>
/// The outcomes of opening one base-item row, before its Lightsaber branch reveals which content list belongs
/// under it (gui_upgrade_mkii_item.nss's levels 2, 4 and 6).
/// </summary>
public enum UpgradeRowOpen
{
    /// <summary>
    /// Ignored is zero, the default when a row click is not handled.
    /// </summary>
    Ignored,

    /// <summary>Base colour 12/13, set by UPGRADE_AddItemInformation for every slot item.</summary>
    Refused,
    Opened,
}
