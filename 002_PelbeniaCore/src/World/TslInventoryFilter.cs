namespace Pelbenia.Core.World;

/// <summary>
/// gui_inventory.cpp's FILTER_DATAPADS..FILTER_MISC: the TSL item screen's own six-switch filter ladder.
/// </summary>
public enum TslInventoryFilter
{
    /// <summary>
    /// Values 1 to 5 are not used; the nonzero ones are fixed filter ids from 6 to 11.
    /// </summary>
    All = 0,
    Datapads = 6,
    Weapons = 7,
    Armor = 8,
    Useable = 9,
    Quests = 10,
    Misc = 11,
}
