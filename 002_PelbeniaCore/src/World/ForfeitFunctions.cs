/*
 * Registers two script functions over campaign state: SetForfeitConditions stores its integer
 * argument as the forfeit conditions, and GetLastForfeitViolation returns the campaign's last
 * forfeit violation.
 */
using Pelbenia.Core.Game;
using Pelbenia.Core.Resources;
using Pelbenia.Core.Scripting;

namespace Pelbenia.Core.World;

/// <summary>
/// The forfeit engine functions: <c>SetForfeitConditions</c>
/// and <c>GetLastForfeitViolation</c>.
/// </summary>
public static class ForfeitFunctions
{
    public static EngineFunctionRegistry RegisterForfeit(
        this EngineFunctionRegistry r, GameWorld w)
    {
        r.Register("SetForfeitConditions", call =>
        {
            w.Campaign.ForfeitConditions = call.GetInt(0);
            return EngineResult.Void;
        });
        // The call's arguments are ignored.
        r.Register("GetLastForfeitViolation", _ =>
            EngineResult.Of(w.Campaign.LastForfeitViolation));
        return r;
    }
}
