using Pelbenia.Core.Game;

namespace Pelbenia.Core.World;

/// <summary>One read of a datapad, handed to the display.</summary>
public sealed record DatapadRead(ItemObject Item, string Name, string Text, string Icon);

/// <summary>
/// The datapad rules: which items are datapads, which containers open silently,
/// whether a datapad is read when looted, and whether it has been read.
/// </summary>
public static class DatapadRules
{
    /// <summary>The item type of a datapad.</summary>
    public const int DatapadItemType = 24;

    /// <summary>The local boolean that marks a datapad as read.</summary>
    public const int ReadFlag = 94;

    /// <summary>
    /// Whether a container, by tag, is one of those that open without showing an
    /// inventory.
    /// </summary>
    public static bool IsSilentContainer(string tag) =>
        SilentContainerTags.Contains(tag, StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Matched ignoring case; a tag outside this fixed list always opens normally.
    /// </summary>
    private static readonly string[] SilentContainerTags = ["lockertsfinv", "lev40_ptylocker"];

    /// <summary>
    /// Compares the base item's itemtype column, so the rule follows the item's base entry, not the
    /// instance.
    /// </summary>
    public static bool IsDatapad(GameData data, ItemObject item) =>
        item.BaseInt(data, "itemtype") == DatapadItemType;

    /// <summary>
    /// TSL always reads a datapad when it is looted; K1 only when the
    /// <c>DatapadsReadOnLoot</c> option is set.
    /// </summary>
    public static bool ReadsOnLoot(GameKind game, GameOptions options) =>
        game == GameKind.TSL || options.Pelbenia.DatapadsReadOnLoot;

    /// <summary>
    /// A datapad with no entry for the flag counts as unread.
    /// </summary>
    public static bool IsRead(ItemObject item) =>
        item.LocalBooleans.GetValueOrDefault(ReadFlag);
}
