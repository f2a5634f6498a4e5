using Pelbenia.Core.Formats.Mdl;

namespace Pelbenia.Core.World;

/// <summary>
/// A change to the power of a creature's lightsaber.
/// </summary>
public sealed record LightsaberPowerChange(CreatureObject Owner, ItemObject Item,
    bool Powered, bool Transition, bool Silent, bool Hung = true);

/// <summary>
/// Rules for lightsabers in a creature's hands.
/// </summary>
public static class LightsaberRules
{
    /// <summary>
    /// The two hand slots, in scan order.
    /// </summary>
    public static readonly int[] HandSlots = [InventorySlots.RightWeapon, InventorySlots.LeftWeapon];

    /// <summary>
    /// Length of the blade's power-up, in seconds.
    /// </summary>
    public const float PowerUpSeconds = 0.8f;

    /// <summary>
    /// Length of the blade's power-down, in seconds.
    /// </summary>
    public const float PowerDownSeconds = 0.4f;

    /// <summary>
    /// Whether an item's base type is a powered item.
    /// </summary>
    public static bool IsPowered(GameWorld world, ItemObject item)
        => item.BaseInt(world.Data, "powereditem") == 1;

    /// <summary>
    /// Whether a creature has a weapon drawn: a hand holds an item that is either not a
    /// powered kind or is powered on.
    /// </summary>
    public static bool WeaponDrawn(GameWorld world, CreatureObject creature)
    {
        foreach (int slot in HandSlots)
        {
            // Any non-powered item counts as drawn; a powered one only while switched on. Slot 4
            // is checked before 5.
            if (creature.Equipment.TryGetValue(slot, out ItemObject item) && (item.Powered || !IsPowered(world, item)))
            {
                return true;
            }
        }
        return false;
    }
}
