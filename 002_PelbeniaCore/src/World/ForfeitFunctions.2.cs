/*
 * Binds two forfeit engine functions to the campaign: one stores the script's integer argument as
 * the forfeit conditions, the other reads back the last recorded violation.
 */
using Pelbenia.Core.Scripting;

namespace Pelbenia.Core.World;

/// <summary>The forfeit engine functions.</summary>
public static class ForfeitFunctions
{
    /// <summary>Registers <c>SetForfeitConditions</c> and <c>GetLastForfeitViolation</c>.</summary>
    public static EngineFunctionRegistry RegisterForfeit(this EngineFunctionRegistry r, GameWorld w)
    {
        r.Register("SetForfeitConditions",
            c => { w.Campaign.ForfeitConditions = c.GetInt(0); return EngineResult.Void; });
        r.Register("GetLastForfeitViolation", _ => EngineResult.Of(w.Campaign.LastForfeitViolation));
        return r;
    }
}
