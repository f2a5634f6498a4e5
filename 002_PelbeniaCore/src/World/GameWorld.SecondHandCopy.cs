/*
 * For an item whose weaponwield value is 3, adds a copy of the effect with its hand field set to
 * 2.
 */
namespace Pelbenia.Core.World;

public sealed partial class GameWorld
{
    private void AddSecondHandCopy(Effect e, int handInt, ItemObject item, List<Effect> effects)
    {
        if (item.BaseInt(Data, "weaponwield").GetValueOrDefault() != 3) return;
        var copy = e.Copy();
        copy.Ints[handInt] = 2;
        effects.Add(copy);
    }
}
