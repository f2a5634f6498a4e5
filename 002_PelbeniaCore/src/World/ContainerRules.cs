using Pelbenia.Core.Game;

namespace Pelbenia.Core.World;

/// <summary>The right-hand rows' rules (K1/TSL Cls_InitContainer_Ok): which item, how many, which title and empty marker.</summary>
public static class ContainerRules
{
    /// <summary>The "Give Items" title (StrRef392).</summary>
    public const int GiveTitleStrRef = 392;

    /// <summary>The "Inventory" title (StrRef393).</summary>
    public const int InventoryTitleStrRef = 393;

    /// <summary>The "Empty" title (StrRef394).</summary>
    public const int EmptyTitleStrRef = 394;

    /// <summary>The "Get Items" button (StrRef38542).</summary>
    public const int GetItemsStrRef = 38542;

    /// <summary>The "Give Item" button (StrRef38543).</summary>
    public const int GiveItemStrRef = 38543;

    /// <summary>The "Switch to" button (StrRef47884).</summary>
    public const int SwitchToStrRef = 47884;

    /// <summary>The give actions' distance: an ObjectIsUsable's action range of 3 (Items_GiveItem_Spell).</summary>
    public const float GiveRange = 3f;

    /// <summary>
    /// The open reaction's wait (K1/TSL DisplayContainerGui): a container with a lid waits for it to lift
    /// before the inventory comes up, and then at least as long as the sound; both are truncated to whole
    /// milliseconds.
    /// </summary>
    public static float OpenWait(float lid, float sound)
    {
        var lidMs = WholeMs(lid);
        var soundMs = WholeMs(sound);
        // The lid wait stands unless the sound is longer; with no lid the sound is ignored. For a
        // 0.5 s lid and 0.8 s sound the wait is 0.8 s; for no lid and 0.8 s sound, 0.
        return (lidMs != 0 && lidMs < soundMs ? soundMs : lidMs) / 1000f;
    }

    /// <summary>
    /// The 0.01 ms nudge keeps values like 0.3 s, stored just under 300, from truncating to 299.
    /// </summary>
    private static int WholeMs(float seconds) => (int)(seconds * 1000f + 0.01f);

    public static int TitleStrRef(ContainerMode mode, bool hadItems)
    {
        // Give mode always shows the give title; the take title depends only on whether items were
        // present at open.
        return mode == ContainerMode.Give ? GiveTitleStrRef : hadItems ? InventoryTitleStrRef : EmptyTitleStrRef;
    }

    public static int OkStrRef(ContainerMode mode) => mode == ContainerMode.Take ? GetItemsStrRef : GiveItemStrRef;

    /// <summary>"Switch to X Items" (K1/TSL Cls_CarrierGui_Cancel): X is the other mode's button.</summary>
    public static string SwitchText(ContainerMode mode, Func<int, string> strings)
    {
        return strings(SwitchToStrRef) + " " + strings(mode == ContainerMode.Take ? GiveItemStrRef : GetItemsStrRef);
    }

    /// <summary>
    /// The take rows (K1/TSL Row_ContainerItems): the container inventory in carried order, destroyed items
    /// excluded.
    /// </summary>
    public static List<ItemObject> TakeList(PlaceableObject container)
    {
        return container.Inventory.Where(i => !i.Destroyed).ToList();
    }

    /// <summary>
    /// The give rows (K1/TSL Row_PartyItems): the party's carried items with the plot items gone
    /// (Form_ContainPlot_Init).
    /// </summary>
    public static List<ItemObject> GiveList(GameWorld world)
    {
        return InventoryRules.PartyItems(world).Where(i => !i.Plot).ToList();
    }

    /// <summary>The owning row's name, falling back on the tag (Item_NameFromItemList).</summary>
    public static string RowName(ItemObject item) => item.Name.Length > 0 ? item.Name : item.Tag;

    /// <summary>
    /// How many one left click gives: shift/right with an owning row parses its leading digits - none reads
    /// as zero and gives none - else one (K1/TSL MouseDown).
    /// </summary>
    public static int GiveCount(bool shift, string rowName)
    {
        // A shifted give on a name without leading digits gives 0 items, and a leading minus gives
        // a negative count.
        return shift && rowName.Length != 0 ? AsInt(rowName) : 1;
    }

    /// <summary>complex_funcs AsInt: after leading whitespace an optional sign and the digits parse, clamped to int.MaxValue, with everything after them ignored; none read as zero.</summary>
    public static int AsInt(string text)
    {
        var i = 0;
        while (i < text.Length && char.IsWhiteSpace(text[i]))
        {
            i++;
        }
        // The increment happens only when the sign is a minus, so a plus sign is skipped by the
        // next line.
        var negative = i < text.Length && (text[i] == '+' || text[i] == '-') && text[i++] == '-';
        long value = 0;
        // The loop stops once past int.MaxValue so long cannot overflow; "99999999999" clamps to 2
        // 147 483 647.
        while (i < text.Length && char.IsAsciiDigit(text[i]) && value <= int.MaxValue)
        {
            value = value * 10 + (text[i++] - '0');
        }
        value = Math.Min(value, int.MaxValue);
        // A negative result is at least -int.MaxValue, never int.MinValue.
        return (int)(negative ? -value : value);
    }

    /// <summary>
    /// The item list's RecallEmpty (K1/TSL Cls_ItemList_Item_Refresh): a container with an inventory whose
    /// current items are all destroyed.
    /// </summary>
    public static bool ShowsEmptyMarker(GameObject obj)
    {
        // An inventory with no items at all also shows the marker, since TrueForAll is true for an
        // empty list.
        return obj is PlaceableObject placeable && placeable.Template?.HasInventory == true && placeable.Inventory.TrueForAll(i => i.Destroyed);
    }

    /// <summary>
    /// The K1 Search set: the placeable appearances the game searches rather than opens.
    /// </summary>
    public static readonly IReadOnlySet<int> K1SearchAppearances = new HashSet<int>([4, 12, 21, 22, 42, 43, 52, 83, 89, 95, 99, 113, 118, 119, 126, 132, 143, 215, 217, 218]);

    /// <summary>Whether the placeable is one the game searches rather than opens: TSL's flag, K1's appearance set.</summary>
    public static bool IsSearchAppearance(GameKind game, int appearance, int? useSearch)
    {
        // In TSL a missing flag means not searchable; K1 uses the appearance set alone.
        return game == GameKind.TSL ? useSearch is { } flag && flag != 0 : K1SearchAppearances.Contains(appearance);
    }

    /// <summary>"(Empty)" / "(Searched)" / the TSL pair - the title prefix's own spaces, unlike the list rows' padded "(Empty )".</summary>
    public static string EmptyMarker(GameKind game, bool searchable, Func<uint, string> tlk)
    {
        return " (" + PelbeniaStrings.Get(game, searchable ? 125551u : 125550u, tlk) + ")";
    }

    /// <summary>
    /// The target's display name in a surface's buttons - the item list's own item-run rules (K1/TSL
    /// Cls_ItemList_Item_Refresh): an owning row's name plus the empty marker.
    /// </summary>
    public static string TargetName(GameObject obj, string name, bool markerSwitch, GameKind game, Func<uint, string> tlk)
    {
        return markerSwitch && ShowsEmptyMarker(obj)
            ? name + EmptyMarker(game, obj is PlaceableObject p && p.SearchAppearance, tlk)
            : name;
    }
}
