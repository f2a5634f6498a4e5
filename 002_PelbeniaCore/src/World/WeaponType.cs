namespace Pelbenia.Core.World;

/// <summary>
/// The baseitems.2da <c>weapontype</c> values the rules name: 0 marks an item that is no weapon.
/// </summary>
public enum WeaponType
{
    None = 0,
}
