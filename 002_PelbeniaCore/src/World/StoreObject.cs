using Pelbenia.Core.Game;

namespace Pelbenia.Core.World;

/// <summary>
/// A merchant: an area object with an item inventory, which a creature trades from.
/// Every percentage is a whole number.
/// </summary>
public sealed class StoreObject : GameObject
{
    public StoreObject(uint id, string tag) : base(id, ObjectKind.Store, tag)
    {
    }

    /// <summary>Markup on the store's selling price, in percent.</summary>
    public int MarkUp { get; set; }

    /// <summary>
    /// Markdown and the bonus values are whole-number percentages, like MarkUp.
    /// </summary>
    public int MarkDown { get; set; }

    public int BonusMarkUp { get; set; }

    public int BonusMarkDown { get; set; }

    /// <summary>
    /// Buy/sell bitmask (Buy=1, Sell=2); a store that both buys and sells is 3, the default.
    /// </summary>
    public int BuySellFlag { get; set; } = 3;

    /// <summary>
    /// The list the store trades from; it starts empty.
    /// </summary>
    public List<ItemObject> Inventory { get; } = [];

    /// <summary>
    /// The object that last opened this store, or the invalid object id when none.
    /// </summary>
    public uint LastOpener { get; set; } = GameWorld.Invalid;
}
