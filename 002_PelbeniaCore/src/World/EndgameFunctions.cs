using Pelbenia.Core.Game;

namespace Pelbenia.Core.World;

/// <summary>The endgame-sequence engine calls: removing a party member, copying a head, surrender.</summary>
public static class EndgameFunctions
{
    public static Scripting.EngineFunctionRegistry RegisterEndgame(this Scripting.EngineFunctionRegistry r, GameWorld w)
    {
        // "Actions/Functions - RemoveFromParty" - CT 214: takes a creature off the party.
        r.Register("RemoveFromParty", c => { w.RemoveFromParty(ScriptArgs.ObjectArg(w, c, 0)); return Scripting.EngineResult.Void; });

        // "Actions/Combat - SurrenderByFaction" - CT 37: this object gives in to any enemy of the faction given.
        r.Register("SurrenderByFaction", c =>
        {
            // A caller that no longer resolves to an object makes this a no-op, and neither
            // integer argument is read.
            if (w.Get(c.Caller) is GameObject caller) w.SurrenderByFaction(caller, c.GetInt(0), c.GetInt(1));
            return Scripting.EngineResult.Void;
        });

        // "Actions/Functions - DuplicateHeadAppearance" - CT 83: copies the head appearance between two creatures.
        r.Register("DuplicateHeadAppearance", c =>
        {
            w.DuplicateHeadAppearance(ScriptArgs.ObjectArg(w, c, 0), ScriptArgs.ObjectArg(w, c, 1));
            return Scripting.EngineResult.Void;
        });

        // "Actions/Functions - GetLastPlayerDied" - CT 50.
        r.Register("GetLastPlayerDied", _ => Scripting.EngineResult.OfObject(w.LastPlayerDied));

        // "Actions/Functions - GetMinOneHP" - CT 755: whether a creature or a placeable is barred from reaching zero
        // hit points; 0 for anything else.
        r.Register("GetMinOneHP", c =>
        {
            GameObject o = ScriptArgs.ObjectArg(w, c, 0);
            // Creatures and placeables each keep their own MinOneHP flag. Every other object type,
            // and an unresolved one, reports 0.
            int held = o is CreatureObject cr ? (cr.MinOneHP ? 1 : 0)
                : o is SituatedObject sit ? (sit.MinOneHP ? 1 : 0)
                : 0; // any other type
            return Scripting.EngineResult.Of(held);
        });

        // "Actions/Functions - GetCheatCode" - CT 504: the code read is the Dance Dance Malak one; always 0 in TSL.
        r.Register("GetCheatCode", c => Scripting.EngineResult.Of(w.IsTsl || c.GetInt(0) != 0 || !CheatCodes.DanceDanceMalak ? 0 : 1));

        // The average reputation between the two creatures' factions.
        r.Register("GetFactionAverageReputation", c => Scripting.EngineResult.Of(w.FactionAverageReputation(
            ScriptArgs.ObjectArg(w, c, 0), ScriptArgs.ObjectArg(w, c, 1))));

        // The conversions: the module clock's minutes per hour at 60 seconds a minute, and 30 seconds per turn.
        r.Register("HoursToSeconds", c => Scripting.EngineResult.Of(w.ModuleClock.MinutesPerHour * (float)c.GetInt(0) * 60f));
        // This is a fixed 30 seconds per turn, unlike hours, which follow the module clock. 3
        // turns give 90.0.
        r.Register("TurnsToSeconds", c => Scripting.EngineResult.Of(c.GetInt(0) * 30f));

        // Unlocks every planet's songs in the options.
        r.Register("UnlockAllSongs", _ => { PlanetSongs.UnlockAll(w.Data.Options); return Scripting.EngineResult.Void; });
        return r;
    }
}
