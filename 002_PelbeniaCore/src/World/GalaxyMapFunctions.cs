using Pelbenia.Core.Scripting;

namespace Pelbenia.Core.World;

/// <summary>
/// Script access to the galaxy map: showing it, and the planets'
/// selectable and available flags.
/// </summary>
public static class GalaxyMapFunctions
{
    public static EngineFunctionRegistry RegisterGalaxyMap(this EngineFunctionRegistry r, GameWorld w)
    {
        r.Register("ShowGalaxyMap", c => { w.ShowGalaxyMap(c.GetInt(0)); return EngineResult.Void; });
        // Argument 0 is the planet, argument 1 the value to set; the available flag below takes
        // the same order.
        r.Register("SetPlanetSelectable", c => { w.Party.SetPlanetSelectable(c.GetInt(0), c.GetInt(1)); return EngineResult.Void; });
        r.Register("GetPlanetSelectable", c => EngineResult.Of(w.Party.GetPlanetSelectable(c.GetInt(0))));
        r.Register("SetPlanetAvailable", c => { w.Party.SetPlanetAvailable(c.GetInt(0), c.GetInt(1)); return EngineResult.Void; });
        r.Register("GetPlanetAvailable", c => EngineResult.Of(w.Party.GetPlanetAvailable(c.GetInt(0))));

        // The planet the galaxy map last had selected.
        r.Register("GetSelectedPlanet", _ => EngineResult.Of(w.Party.GalaxyMapSelected));
        return r;
    }
}
