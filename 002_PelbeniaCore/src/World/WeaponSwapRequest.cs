namespace Pelbenia.Core.World;

/// <summary>What the weapon shortcut's press did.</summary>
public enum WeaponSwapRequest
{
    /// <summary>
    /// Restricted is zero, so an unset request reads Restricted.
    /// </summary>
    Restricted,
    CoolingDown,
    Sent,
}
