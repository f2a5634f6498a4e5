/*
 * Registers two script functions that open upgrade screens, reading call arguments by position.
 * ShowUpgradeScreen treats the invalid-object id as no item, but returns without opening anything
 * if another id resolves to no item. The registry is returned for chaining.
 */
using Pelbenia.Core.Game;
using Pelbenia.Core.Scripting;

namespace Pelbenia.Core.World;

/// <summary>The script entries for the upgrade store.</summary>
public static class UpgradeFunctions
{
    private const uint InvalidObject = 0x7F000000;

    public static EngineFunctionRegistry RegisterUpgrades(
        this EngineFunctionRegistry r, GameWorld w)
    {
        r.Register("ShowUpgradeScreen", call =>
        {
            var itemId     = call.GetObject(0);
            var item       = itemId == InvalidObject ? null : w.Get<ItemObject>(itemId);
            if (itemId != InvalidObject && item is null) return EngineResult.Void;

            if (w.IsTsl)
            {
                // TSL also reads a creature at argument 1, two ints as flags where non-zero means
                // true, and a string, then passes the calling object last.
                w.ShowTslUpgradeScreen(item, w.Get<CreatureObject>(call.GetObject(1)),
                    call.GetInt(2) != 0, call.GetInt(3) != 0, call.GetString(4),
                    w.Get(call.Caller));
            }
            else
            {
                w.ShowUpgradeScreen(item);
            }
            return EngineResult.Void;
        });

        r.Register("ShowChemicalUpgradeScreen", call =>
        {
            w.ShowChemicalUpgradeScreen(w.Get<CreatureObject>(call.GetObject(0)), w.Get(call.Caller));
            return EngineResult.Void;
        });
        return r;
    }
}
