namespace Pelbenia.Core.World;

/// <summary>
/// The baseitems.2da <c>weaponwield</c> values the rules name: 2 and 4 pair in two hands and allow
/// dueling, the pistol being the ranged one of them and 2 the one-handed melee weapon.
/// </summary>
public static class CombatWield
{
    public const int OneHanded = 2;
    public const int Pistol = 4;
}
