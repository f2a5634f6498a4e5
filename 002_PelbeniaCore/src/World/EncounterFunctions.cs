/*
 * Registers the script functions that read and change encounters, each looking up its object
 * through the world and returning either an integer or nothing. When a call names no encounter,
 * the setters change nothing and the getters return fixed fallback values.
 */
using Pelbenia.Core.Scripting;

namespace Pelbenia.Core.World;

public static class EncounterFunctions
{
    // Script functions that read and change encounters
    public static EngineFunctionRegistry RegisterEncounters(this EngineFunctionRegistry registry, GameWorld world)
    {
        // Getters take the encounter in argument 0, while setters take it in argument 1 with the
        // new value in argument 0, so these two lookups are not interchangeable.
        EncounterObject? Encounter(EngineCall context) => world.Get<EncounterObject>(context.GetObject(0));
        EncounterObject? Subject(EngineCall context) => world.Get<EncounterObject>(context.GetObject(1));

        registry.Register("GetEncounterActive", c =>
                EngineResult.Of(Encounter(c)?.Active ?? true ? 1 : 0));
        registry.Register("GetEncounterSpawnsMax", c =>
                EngineResult.Of(Encounter(c)?.Respawns ?? 1));
        registry.Register("GetEncounterSpawnsCurrent", c =>
                EngineResult.Of(Encounter(c)?.CurrentSpawns ?? 1));
        registry.Register("GetEncounterDifficulty", c =>
                EngineResult.Of(Encounter(c)?.Difficulty ?? 1));
        registry.Register("SetEncounterActive", c =>
            {
                EncounterObject? encounter = Subject(c);
                // Activity and difficulty changes go through the world, while the spawn counts
                // below are written straight to the properties.
                if (encounter != null)
                    world.SetEncounterActive(encounter, c.GetInt(0) != 0);
                return EngineResult.Void;
            });
        registry.Register("SetEncounterSpawnsMax", c =>
            {
                EncounterObject? encounter = Subject(c);
                if (encounter != null) encounter.Respawns = c.GetInt(0);
                return EngineResult.Void;
            });
        registry.Register("SetEncounterSpawnsCurrent", c =>
            {
                EncounterObject? encounter = Subject(c);
                if (encounter != null) encounter.CurrentSpawns = c.GetInt(0);
                return EngineResult.Void;
            });
        registry.Register("SetEncounterDifficulty", c =>
            {
                EncounterObject? encounter = Subject(c);
                if (encounter != null)
                    world.SetEncounterDifficulty(encounter, c.GetInt(0));
                return EngineResult.Void;
            });
        registry.Register("GetIsEncounterCreature", c =>
            {
                CreatureObject? creature = world.Get<CreatureObject>(c.GetObject(0));
                // Gives 1 only for a creature whose EncounterId is set; non-creatures and unknown
                // ids give 0.
                return EngineResult.Of(creature != null && creature.EncounterId != GameWorld.Invalid ? 1 : 0);
            });

        return registry;
    }
}
