namespace Pelbenia.Core.World;

/// <summary>What ApplyWeaponSetSel did with the selection.</summary>
public enum WeaponSwapOutcome
{
    /// <summary>
    /// Switch is zero, the default outcome.
    /// </summary>
    Switch,
    Equip,

    /// <summary>Selecting the occupied weapon-def row stows it (the client's merge test excludes its own set).</summary>
    Unequip,
}
