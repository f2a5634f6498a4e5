using Pelbenia.Core.Formats.Mdl;
using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Game;

namespace Pelbenia.Core.World;

/// <summary>
/// The <c>hideequippeditems</c> column of the animations table, and whether a creature's
/// equipped items are drawn.
/// </summary>
/// <remarks>
/// The column is tested as <c>== 1</c>: a blank cell reads as no value and so never counts
/// as a hide.
/// </remarks>
public static class ItemVisibility
{
    /// <summary>Column naming the rows that show no items in hand.</summary>
    public const string HideColumn = "hideequippeditems";

    /// <summary>
    /// Whether the row a creature displays an animation under shows no items in hand.
    /// </summary>
    /// <remarks>
    /// Ids from 10000 up are resolved to their row through
    /// <see cref="AnimationIds.Row(int, int, bool)"/>, with <paramref name="weaponClass"/>
    /// picking the variant; lower ids are rows already.
    /// </remarks>
    public static bool HidesEquippedItems(TwoDATable animations, int id, int weaponClass = 0)
    {
        // Ids from 10000 up may map to no row, which yields null and reads as no hide.
        int? row = id >= 10000
            ? AnimationIds.Row(id, weaponClass, true)
            : id;
        // Out-of-range rows are treated as showing items instead of failing the lookup.
        return row is { } found && found >= 0 && found < animations.RowCount
               && animations.GetInt(found, HideColumn) == 1;
    }

    /// <summary>
    /// Whether an item is drawn on a creature — its place is not hidden, or it
    /// <see cref="CreatureObject.HandItemShownThroughHide"/> shows through the hide.
    /// </summary>
    public static bool Shown(CreatureObject creature, ItemObject item, bool atHip)
        => (atHip ? !creature.HipItemsHidden : !creature.HandItemsHidden)
           || item != null && creature.HandItemShownThroughHide(item);

    /// <summary>
    /// Whether a body model has a node of its own under a name, compared without case.
    /// </summary>
    public static bool HasOwnNode(MdlModel body, string name)
    {
        foreach (MdlNode node in body.NodeList)
        {
            if (node.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// The names of the animations whose row hides the equipped items.
    /// </summary>
    public static HashSet<string> HidingClips(TwoDATable animations)
    {
        var clips = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Rows are kept only when the cell is exactly 1, as in HidesEquippedItems.
        for (int row = 0; row < animations.RowCount; row++)
        {
            if (animations.GetInt(row, HideColumn) == 1)
            {
                string name = animations.GetString(row, "name");
                // Rows without a name add nothing, so blank names never enter the set.
                if (name is { Length: > 0 })
                {
                    clips.Add(name);
                }
            }
        }
        return clips;
    }
}
