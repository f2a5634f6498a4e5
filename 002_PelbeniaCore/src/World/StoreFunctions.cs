using Pelbenia.Core.Scripting;

namespace Pelbenia.Core.World;

/// <summary>
/// Script functions for stores: open a store, and the three gold-value queries.
/// </summary>
public static class StoreFunctions
{
    /// <summary>
    /// A missing item is worth 0.
    /// </summary>
    private static int PieceValue(GameWorld w, EngineCall c) =>
        w.Get<ItemObject>(c.GetObject(0)) is { } item ? StoreRules.Value(w.Data, item) : 0;

    public static EngineFunctionRegistry RegisterStores(this EngineFunctionRegistry r, GameWorld w)
    {
        // The two int args are passed on to OpenStore as the caller's overrides.
        r.Register("OpenStore", c =>
        {
            var store = w.Get<StoreObject>(c.GetObject(0));
            // A missing store does nothing; the customer may be null.
            if (store is not null) w.OpenStore(store, w.Get<CreatureObject>(c.GetObject(1)), c.GetInt(2), c.GetInt(3));
            return EngineResult.Void;
        });
        // The value queries share the item's value; a missing item is worth 0, and the chemical value is a twentieth of it.
        r.Register("GetGoldPieceValue", c => EngineResult.Of(PieceValue(w, c)));
        r.Register("GetItemComponentPieceValue", c => EngineResult.Of(PieceValue(w, c)));
        // Integer division: a value of 59 gives 2, and anything under 20 gives 0.
        r.Register("GetChemicalPieceValue", c => EngineResult.Of((int)((uint)PieceValue(w, c) / 20)));
        return r;
    }
}
