using Pelbenia.Core.Game;

namespace Pelbenia.Core.World;

/// <summary>Which inventory sound an item clicks, by its baseitems.2da invsoundtype.</summary>
public static class InventorySoundRules
{
    private const int ArmourFirstItemType = 31; // baseitems.2da InvSndType_Shield
    private const int ArmourLastItemType = 38;  // InvSndType_Boots

    /// <summary>The resref an item's take-or-store click plays — lower-cased for the bank lookup — or null for the silent shield/boots sounds.</summary>
    public static string? ResRef(GameData data, ItemObject item)
    {
        var type = data.Get2DA("baseitems").GetInt(item.BaseItem, "itemtype");
        // Item types 31 to 38 play no click, so they return null before the sound table is read.
        if (type is >= ArmourFirstItemType and <= ArmourLastItemType) return null;
        if (data.Get2DA("baseitems").GetInt(item.BaseItem, "invsoundtype") is not { } sound)
        {
            return null;
        }

        // A missing inventorysnds table or an empty resref also means no sound, not an error.
        if (data.TryGet2DA("inventorysnds") is not { } snds) return null;
        var resRef = snds.GetString(sound, "inventorysound");
        return string.IsNullOrEmpty(resRef) ? null : resRef.ToLowerInvariant();
    }
}
