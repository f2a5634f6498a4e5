namespace Pelbenia.Core.World;

/// <summary>
/// What a primary click on an open slot's button did, the CGuiUpgradeCrystalSelect and
/// CGuiUpgradeCrystalRemove class pair (gui_upgrade_slot_mkii.nss's levels 0 and 1).
/// </summary>
public enum UpgradeSlotClick
{
    /// <summary>
    /// Ignored is zero, the default outcome.
    /// </summary>
    Ignored,
    CrystalList,
    Toggled,
}
