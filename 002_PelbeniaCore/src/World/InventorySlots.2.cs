namespace Pelbenia.Core.World;

/// <summary>Equip-slot indices.</summary>
public static class InventorySlots
{
    public const int Head = 0;
    public const int Body = 1;
    /// <summary>
    /// Slots 2, 6 and 11 to 16 have no name here; Name shows them as "Slot n".
    /// </summary>
    public const int Hands = 3;
    public const int RightWeapon = 4;
    public const int LeftWeapon = 5;
    public const int LeftArm = 7;
    public const int RightArm = 8;
    public const int Implant = 9;
    public const int Belt = 10;
    public const int CreatureHide = 17;
    /// <summary>The second weapon set's hands.</summary>
    public const int RightWeapon2 = 18;
    public const int LeftWeapon2 = 19;

    /// <summary>The slots the player wears.</summary>
    public static readonly int[] Player = [Head, Body, Hands, RightWeapon, LeftWeapon, LeftArm, RightArm, Implant, Belt];

    /// <summary>
    /// Slots 18 and 19 belong to the alternate weapon set; HandOf maps them back to slots 4 and 5.
    /// </summary>
    public static bool IsSecondSet(int slot) => slot is RightWeapon2 or LeftWeapon2;

    /// <summary>The hand a weapon-set slot displays as: set 2 repeats the first set's right and left hands.</summary>
    public static int HandOf(int slot) => slot switch {
        RightWeapon2 => RightWeapon,
        LeftWeapon2 => LeftWeapon,
        _ => slot,
    };

    public static string Name(int slot) => slot switch {
        Head => "Head",
        Body => "Body",
        Hands => "Hands",
        RightWeapon => "Right weapon",
        LeftWeapon => "Left weapon",
        LeftArm => "Left arm",
        RightArm => "Right arm",
        Implant => "Implant",
        Belt => "Belt",
        _ => $"Slot {slot}",
    };
}
