/*
 * Maps equipment slot numbers to display names and folds the second weapon set back onto the
 * ordinary hands. The values are sparse, so Player lists the nine slots a player fills directly.
 */
namespace Pelbenia.Core.World;
/// <summary>
/// Equipment slot numbers. The second weapon set occupies 18 and 19 and maps back to the
/// ordinary weapon slots.
/// </summary>
public static class InventorySlots
{
    /// <summary>
    /// Slots absent from this list are CreatureHide and both second-set slots, and no constant
    /// covers numbers 2, 6 or 11 to 16.
    /// </summary>
    public static readonly int[] Player =
    [
        Head, Body, Hands, RightWeapon, LeftWeapon, LeftArm, RightArm, Implant, Belt,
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
    /// <summary>
    /// A second-set slot becomes its ordinary hand, e.g. 19 gives LeftWeapon (5); any other number,
    /// valid or not, comes back unchanged.
    /// </summary>
    public static int HandOf(int slot)
    {
        return slot switch
        {
            RightWeapon2 => RightWeapon,
            LeftWeapon2 => LeftWeapon,
            _ => slot,
        };
    }
    /// <summary>
    /// Unnamed slots, including CreatureHide and the second set, fall back to "Slot n", e.g. 18
    /// gives "Slot 18".
    /// </summary>
    public static string Name(int slot)
    {
        return slot switch
        {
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
}
