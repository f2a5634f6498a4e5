/*
 * Returns the amount unchanged unless the property is hooked, when HookedPropertyAmount recomputes
 * it with the given sign.
 */
namespace Pelbenia.Core.World;

public sealed partial class GameWorld
{
    private int HookedAmount(int amount, int sign, bool hooked, ItemObject item, ItemProperty property,
        int slot, CreatureObject wearer)
    {
        if (!hooked) return amount;
        return HookedPropertyAmount(item, property, slot, wearer, amount, sign);
    }
}
