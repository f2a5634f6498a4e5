namespace Pelbenia.Core.World;
/// <summary>
/// Equipment slot numbers. The second weapon set occupies 18 and 19 and maps back to the
/// ordinary weapon slots.
/// </summary>
public static class InventorySlots
{
    public static readonly int[] Player =
    [
        0, 1, 3, 4, 5, 7, 8, 9, 10,
    ];
    public const int Head = 0;
    public const int Body = 1;
    public const int Hands = 3;
    public const int RightWeapon = 4;
    public const int LeftWeapon = 5;
    public const int LeftArm = 7;
    public const int RightArm = 8;
    public const int Implant = 9;
    public const int Belt = 10;
    public const int CreatureHide = 17;
    public const int RightWeapon2 = 18;
    public const int LeftWeapon2 = 19;
    public static bool IsSecondSet(int slot)
    {
        return slot is RightWeapon2 or LeftWeapon2;
    }
    public static int HandOf(int slot)
    {
        return slot switch
        {
            RightWeapon2 => RightWeapon,
            LeftWeapon2 => LeftWeapon,
            _ => slot,
        };
    }
    public static string Name(int slot)
    {
        return slot switch
        {
            0 => "Head",
            1 => "Body",
            3 => "Hands",
            4 => "Right weapon",
            5 => "Left weapon",
            7 => "Left arm",
            8 => "Right arm",
            9 => "Implant",
            10 => "Belt",
            _ => $"Slot {slot}",
        };
    }
}
