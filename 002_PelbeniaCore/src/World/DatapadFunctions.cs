/*
 * Adds the DisplayDatapad engine function to a registry and returns that registry for chaining.
 */
using Pelbenia.Core.Scripting;

namespace Pelbenia.Core.World;

/// <summary>The datapad engine functions.</summary>
public static class DatapadFunctions
{
    /// <summary><c>DisplayDatapad</c> shows a datapad that still exists.</summary>
    public static EngineFunctionRegistry RegisterDatapads(this EngineFunctionRegistry r, GameWorld w)
    {
        r.Register("DisplayDatapad", c =>
        {
            var item = w.Get<ItemObject>(c.GetObject(0));
            // A handle resolving to no item, or a destroyed item, is skipped; the call still
            // returns void.
            if (item != null && !item.Destroyed)
            {
                w.DisplayDatapad(item);
            }
            return EngineResult.Void;
        });
        return r;
    }
}
