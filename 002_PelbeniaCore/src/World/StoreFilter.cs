namespace Pelbenia.Core.World;

/// <summary>The store's filter switches: a row shows when it belongs to any lit one.</summary>
public enum StoreFilter
{
    /// <summary>
    /// All is zero, the default filter.
    /// </summary>
    All,
    Weapons,
    Armor,
    Misc,
}
