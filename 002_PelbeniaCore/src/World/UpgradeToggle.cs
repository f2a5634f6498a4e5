namespace Pelbenia.Core.World;

/// <summary>
/// A toggle click on one list-row's packed arg: plain install, plain remove, the Force-only installation feat
/// confirmation, or nothing.
/// </summary>
public enum UpgradeToggle
{
    /// <summary>
    /// Nothing is zero, the default toggle.
    /// </summary>
    Nothing,
    Installed,
    Removed,
    ConfirmFeat,
}
