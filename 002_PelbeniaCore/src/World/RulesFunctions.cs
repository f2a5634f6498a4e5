using Pelbenia.Core.Scripting;

namespace Pelbenia.Core.World;

// Core gameplay-rules script functions: difficulty, creature attribute access /
// adjustment, saving throws, the common effect constructors, the surrender
// family, factions and party, and small engine queries.
public static class RulesFunctions
{
    // The first game's difficulty value: option 0 gives 1, option 2 gives 4,
    // anything else gives 2.
    public static int K1GameDifficulty(int option) => option switch { 0 => 1, 2 => 4, _ => 2 };

    // The second game uses the module file name; the first game uses the
    // module's Mod_Name localized string from its .ifo, "" when absent.
    public static string ModuleName(GameWorld w) => w.IsTsl
        ? ModuleFileName(w.Data.Resources.CurrentModule)
        : w.ModuleIfoSource?.GetLocString("Mod_Name")?.Resolve(w.Data.Tlk) ?? "";

    // Debilitation caps the dexterity modifier at zero; other abilities and
    // healthy creatures keep their modifier.
    public static int AbilityModifier(GameWorld world, CreatureObject creature, Ability ability)
    {
        int mod = CharacterRules.Modifier(creature, ability);
        // Only the dexterity modifier is capped, and only from above: a debilitated creature with
        // a modifier of +3 gets 0, while one with -2 keeps -2.
        return ability == Ability.Dexterity && CharacterRules.IsDebilitated(world, creature) ? Math.Min(mod, 0) : mod;
    }

    // The module name after the first colon, or the whole name when it has
    // none; "" for no module.
    public static string ModuleFileName(string module)
    {
        if (module == null) return "";
        int colon = module.IndexOf(':');
        // "dir:name" gives "name"; a colon as the last character gives "". The name is split at
        // the first colon, so any later colons stay in the result.
        return colon < 0 ? module : module[(colon + 1)..];
    }

    internal static EngineResult EffectOf(Effect effect) => EngineResult.Of(ScriptValue.FromEngine(NwType.Effect, effect));

    // Registers the rules functions on the given registry; creature arguments
    // that are missing or out of range give 0 or do nothing.
    public static EngineFunctionRegistry RegisterRules(this EngineFunctionRegistry r, GameWorld w)
    {
        // effect constructor shared by the effect functions: creator and spell of the caller
        Effect EffectSource(EngineCall c, int type) => new(type) { Creator = c.Caller, SpellId = w.Get(c.Caller)?.Spell?.Spell ?? -1 };

        // Ability indexes outside 0..5 give 0 rather than casting an undefined Ability value.
        r.Register("GetAbilityScore", c => EngineResult.Of(ScriptArgs.CreatureArg(w, c, 0) is { } creature && c.GetInt(1) is >= 0 and <= 5
            ? creature.EffectiveAbility((Ability)c.GetInt(1)) : 0));
        r.Register("AdjustCreatureAttributes", c => { if (ScriptArgs.CreatureArg(w, c, 0) is { } creature) w.AdjustAbilityBase(creature, c.GetInt(1), c.GetInt(2)); return EngineResult.Void; });
        r.Register("ModifyFortitudeSavingThrowBase", c => { if (ScriptArgs.CreatureArg(w, c, 0) is { } creature) w.ModifySaveBase(creature, GameWorld.SaveBase.Fortitude, c.GetInt(1)); return EngineResult.Void; });
        r.Register("ModifyReflexSavingThrowBase", c => { if (ScriptArgs.CreatureArg(w, c, 0) is { } creature) w.ModifySaveBase(creature, GameWorld.SaveBase.Reflex, c.GetInt(1)); return EngineResult.Void; });
        r.Register("ModifyWillSavingThrowBase", c => { if (ScriptArgs.CreatureArg(w, c, 0) is { } creature) w.ModifySaveBase(creature, GameWorld.SaveBase.Will, c.GetInt(1)); return EngineResult.Void; });
        // Only the low byte of the stored option counts. The second game returns it as is, and the
        // first game maps it: a stored 0x102 is read as 2 and gives 4.
        r.Register("GetGameDifficulty", _ => EngineResult.Of(w.IsTsl ? w.Data.Options.Game.Difficulty & 0xff : K1GameDifficulty(w.Data.Options.Game.Difficulty & 0xff)));
        // Unlike GetAbilityScore, the ability comes first and the creature second.
        r.Register("GetAbilityModifier", c => EngineResult.Of(ScriptArgs.CreatureArg(w, c, 1) is { } creature && c.GetInt(0) is >= 0 and <= 5
            ? AbilityModifier(w, creature, (Ability)c.GetInt(0)) : 0));

        // The temporary ability effect and the two saving-throw effects.
        r.Register("EffectAbilityIncrease", c =>
        {
            var effect = EffectSource(c, EffectTypes.AbilityIncrease);
            // An ability index outside 0..5 falls back to ability 0 instead of rejecting the
            // effect.
            effect.Ints[0] = c.GetInt(0) is >= 0 and <= 5 ? c.GetInt(0) : 0;
            effect.Ints[1] = c.GetInt(1);
            return EffectOf(effect);
        });
        EngineResult Save(EngineCall c, int type)
        {
            var effect = EffectSource(c, type);
            // The script's first two arguments swap places in the effect: the amount goes to slot
            // 0 and the save type to slot 1. A save type outside 0..3 becomes 0.
            effect.Ints[0] = c.GetInt(1);
            effect.Ints[1] = c.GetInt(0) is >= 0 and <= 3 ? c.GetInt(0) : 0;
            effect.Ints[2] = c.GetInt(2);
            // Each saving-throw effect records the world's race count when it is built.
            effect.Ints[3] = w.NumRaces;
            return EffectOf(effect);
        }
        r.Register("EffectSavingThrowIncrease", c => Save(c, EffectTypes.SavingThrowIncrease));
        r.Register("EffectSavingThrowDecrease", c => Save(c, EffectTypes.SavingThrowDecrease));

        r.Register("EffectSleep", c =>
        {
            var effect = EffectSource(c, EffectTypes.SetState);
            effect.Ints[0] = 6; // Effect Sleep
            return EffectOf(effect);
        });

        // EffectDisguise(<int Type>): effect type 62.
        r.Register("EffectDisguise", c =>
        {
            var effect = EffectSource(c, EffectTypes.Disguise);
            effect.Ints[0] = c.GetInt(0);
            return EffectOf(effect);
        });

        // Surrender functions: the caller must be a live non-PC creature; the
        // queued action form also needs it to be commandable.
        CreatureObject? Hostile_Caller(EngineCall c)
        {
            // Missing ids, non-creatures and PCs all give null, so every surrender function
            // quietly does nothing for them.
            if (w.Get<CreatureObject>(c.Caller) is not { } surrenderer || surrenderer.IsPC) return null;
            return surrenderer;
        }
        r.Register("SurrenderToEnemies", c =>
        {
            // The false/true flag is the only difference from SurrenderRetainBuffs.
            if (Hostile_Caller(c) is { } surrenderer) w.Surrender(surrenderer, false);
            return EngineResult.Void;
        });
        r.Register("SurrenderRetainBuffs", c =>
        {
            if (Hostile_Caller(c) is { } surrenderer) w.Surrender(surrenderer, true);
            return EngineResult.Void;
        });
        r.Register("ActionSurrenderToEnemies", c =>
        {
            // A non-commandable creature gets no queued action, and no error is raised.
            if (Hostile_Caller(c) is { Commandable: true } surrenderer)
                surrenderer.Actions.AddLast(new SurrenderAction());
            return EngineResult.Void;
        });

        r.Register("GetLoadFromSaveGame", _ => ScriptArgs.Bool(w.LoadingFromSave));
        // Only the exact value 1 reports content as available.
        r.Register("GetIsLiveContentAvailable", c => ScriptArgs.Bool(c.GetInt(0) == 1));

        // Joins the first creature to the second creature's faction; both must
        // be live PCs.
        r.Register("AddToParty", c =>
        {
            // Both arguments must resolve to PCs. Otherwise no faction changes.
            if (ScriptArgs.CreatureArg(w, c, 0) is { } party && party.IsPC
                && ScriptArgs.CreatureArg(w, c, 1) is { } added && added.IsPC)
                w.JoinFaction(party, w.FactionIdOf(added));
            return EngineResult.Void;
        });
        r.Register("ChangeFactionByFaction", c =>
        {
            // The faction that changes is the caller's, not an argument's.
            if (w.Get(c.Caller) is { } faction) w.ChangeFactionByFaction(faction, c.GetInt(0), c.GetInt(1));
            return EngineResult.Void;
        });
        r.Register("GetFactionEqual", c =>
        {
            // A missing object gives -1 for its side.
            int a = w.Get(c.GetObject(0)) is { } first ? w.FactionIdOf(first) : -1;
            int b = w.Get(c.GetObject(1)) is { } second ? w.FactionIdOf(second) : -1;
            // The a >= 0 test keeps two missing objects, both -1, from comparing equal.
            return ScriptArgs.Bool(a >= 0 && a == b);
        });
        r.Register("GetModuleFileName", _ => EngineResult.Of(ModuleFileName(w.Data.Resources.CurrentModule)));
        r.Register("GetModuleName", _ => EngineResult.Of(ModuleName(w)));
        r.Register("DisableHealthRegen", c => { w.DisableHealthRegen(c.GetInt(0)); return EngineResult.Void; });
        // A missing or non-creature argument gives 0.
        r.Register("GetObjectPersonalSpace", c => EngineResult.Of(ScriptArgs.CreatureArg(w, c, 0)?.CreaturePersonalSpace ?? 0f));

        // Small engine queries.
        r.Register("IsMeditating", _ => EngineResult.Of(0));
        r.Register("IsInTotalDefense", _ => EngineResult.Of(0));
        r.Register("GetIsXBox", _ => EngineResult.Of(0));
        return r;
    }
}

// Shared argument helpers of the engine function handlers.
internal static class ScriptArgs
{
    // Object argument: a stale or unknown id resolves to null.
    internal static GameObject? ObjectArg(this GameWorld world, EngineCall c, int parameter) => world.Get(c.GetObject(parameter));

    // A creature argument: null for a missing object id or a non-creature.
    internal static CreatureObject? CreatureArg(this GameWorld world, EngineCall c, int parameter) => world.Get<CreatureObject>(c.GetObject(parameter));
    internal static CreatureObject? CallerCreature(this GameWorld world, EngineCall c) => world.Get<CreatureObject>(c.Caller);

    internal static EngineResult Bool(bool value) => EngineResult.Of(value ? 1 : 0);

    // A live object id (not destroyed), else the invalid object id, so scripts
    // can check `GetX() != OBJECT_INVALID`.
    internal static EngineResult LiveObject(GameObject? o) => EngineResult.OfObject(o is { Destroyed: false } ? o.Id : GameWorld.Invalid);
}
