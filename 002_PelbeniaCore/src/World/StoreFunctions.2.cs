/*
 * Registers two script engine functions on the registry and returns it for chaining: OpenStore
 * opens a store for a creature, and GetGoldPieceValue reports an item's value.
 */
using Pelbenia.Core.Game;
using Pelbenia.Core.Scripting;

namespace Pelbenia.Core.World;

/// <summary>Store-related public engine functions.</summary>
public static class StoreFunctions
{
    public static EngineFunctionRegistry RegisterStores(this EngineFunctionRegistry r, GameWorld w)
    {
        r.Register("OpenStore", c =>
        {
            // When argument 0 is not a store, nothing opens and the call still returns void.
            if (w.Get<StoreObject>(c.GetObject(0)) is { } store)
                w.OpenStore(store, w.Get<CreatureObject>(c.GetObject(1)),
                    c.GetInt(2), c.GetInt(3));
            return EngineResult.Void;
        });
        r.Register("GetGoldPieceValue", c =>
        {
            var item = w.Get<ItemObject>(c.GetObject(0));
            // A missing item yields 0, just as plot items do in StoreRules.Value.
            return EngineResult.Of(item != null ? StoreRules.Value(w.Data, item) : 0);
        });
        return r;
    }
}
