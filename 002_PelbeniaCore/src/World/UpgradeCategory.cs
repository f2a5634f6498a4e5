namespace Pelbenia.Core.World;

/// <summary>
/// Which base category the station offers: its own copy of GameWorld.ClassifyUpgradeBase, which uses the BWM
/// flag where the station uses might/melee/ranged plus the shots-and-clip weapon test for Lightsaber.
/// </summary>
public enum UpgradeCategory
{
    /// <summary>
    /// None is zero: no category offered.
    /// </summary>
    None,
    Lightsaber,
    Ranged,
    Melee,
    Armor,
}
