/*
 * Registers the pazaak script functions: PlayPazaak forwards its five arguments to the world and
 * returns nothing, and GetLastPazaakResult reads the result stored on the campaign.
 */
using Pelbenia.Core.Game;
using Pelbenia.Core.Resources;
using Pelbenia.Core.Scripting;
using Pelbenia.Core.World;

namespace Pelbenia.Core.World;

/// <summary>
/// The two pazaak engine functions: <c>PlayPazaak</c> and
/// <c>GetLastPazaakResult</c>.
/// </summary>
public static class PazaakFunctions
{
    public static EngineFunctionRegistry RegisterPazaak(
        this EngineFunctionRegistry r, GameWorld w)
    {
        r.Register("PlayPazaak", call =>
        {
            w.PlayPazaak(
                call.GetInt(0),
                call.GetString(1),
                call.GetInt(2),
                call.GetInt(3) != 0,
                call.GetObject(4));
            return EngineResult.Void;
        });
        r.Register("GetLastPazaakResult", _ =>
            EngineResult.Of(w.Campaign.LastPazaakResult));
        return r;
    }
}
