namespace Pelbenia.Core.World;

/// <summary>
/// The baseitems.2da <c>rangedweapon</c> values the rules name: 0 marks an item that fires nothing.
/// </summary>
public enum RangedWeapon
{
    None = 0,
}
