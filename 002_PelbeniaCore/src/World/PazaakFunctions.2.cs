using Pelbenia.Core.Scripting;

namespace Pelbenia.Core.World;

/// <summary>
/// The pazaak engine functions: a script starts a match through the game world and
/// later reads the result the campaign recorded.
/// </summary>
public static class PazaakFunctions
{
    /// <summary><c>PlayPazaak</c> runs a match through <c>GameWorld.PlayPazaak</c>;
    /// <c>GetLastPazaakResult</c> returns the campaign's last recorded result.</summary>
    public static EngineFunctionRegistry RegisterPazaak(this EngineFunctionRegistry r, GameWorld w)
    {
        r.Register("PlayPazaak", c =>
        {
            // Operand 3 is a boolean passed as an int: any nonzero value counts as true.
            w.PlayPazaak(c.GetInt(0), c.GetString(1), c.GetInt(2), c.GetInt(3) != 0,
                c.GetObject(4));
            // The match outcome is not returned here; a script reads it later through
            // GetLastPazaakResult.
            return EngineResult.Void;
        });
        r.Register("GetLastPazaakResult", _ => EngineResult.Of(w.Campaign.LastPazaakResult));
        return r;
    }
}
