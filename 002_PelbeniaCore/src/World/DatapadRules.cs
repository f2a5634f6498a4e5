using Pelbenia.Core.Game;
using Pelbenia.Core.Resources;
using Pelbenia.Core.Scripting;

namespace Pelbenia.Core.World;

/// <summary>One datapad's display: the item, its resolved name and text,
/// and its icon.</summary>
public sealed record DatapadRead(
    ItemObject Item, string Name, string Text, string Icon);

/// <summary>
/// The rules for datapad items: which items are datapads, which containers
/// never show them, whether they are read on loot, and whether one was read.
/// </summary>
public static class DatapadRules
{
    /// <summary>
    /// Compared with the itemtype column of the item's base item row.
    /// </summary>
    public const int DatapadItemType = 24;
    public const int ReadFlag = 94;   // the local boolean that marks the item read

    /// <summary>
    /// Whether a container with this tag never shows the datapads looted
    /// from it (tags compared case-insensitively).
    /// </summary>
    public static bool IsSilentContainer(string tag) =>
        Array.Exists(SilentContainerTags,
                     t => string.Equals(t, tag, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Matched case-insensitively by IsSilentContainer. Datapads looted from containers with these
    /// tags are never shown.
    /// </summary>
    private static readonly string[] SilentContainerTags =
    {
        "lockertsfinv",
        "lev40_ptylocker",
    };

    /// <summary>A datapad is an item whose base item type is 24.</summary>
    public static bool IsDatapad(GameData data, ItemObject item) =>
        item.BaseInt(data, "itemtype") == DatapadItemType;

    /// <summary>Datapads are read on loot in TSL, and otherwise only when
    /// the option is on.</summary>
    public static bool ReadsOnLoot(GameKind game, GameOptions options) =>
        game == GameKind.TSL || options.Pelbenia.DatapadsReadOnLoot;

    /// <summary>Whether the item carries the read mark.</summary>
    public static bool IsRead(ItemObject item) =>
        item.LocalBooleans.GetValueOrDefault(ReadFlag);
}

/// <summary>
/// The datapad engine functions.
/// </summary>
public static class DatapadFunctions
{
    /// <summary>
    /// DisplayDatapad: displays the given item unless it is missing or destroyed.
    /// </summary>
    public static EngineFunctionRegistry RegisterDatapads(
        this EngineFunctionRegistry r, GameWorld w)
    {
        r.Register("DisplayDatapad", call =>
        {
            // A missing object or one of another type gives null. That and a destroyed item are
            // both skipped, and the function still returns void.
            var item = w.Get<ItemObject>(call.GetObject(0));
            if (item is not null && !item.Destroyed)
                w.DisplayDatapad(item);
            return EngineResult.Void;
        });
        return r;
    }
}
