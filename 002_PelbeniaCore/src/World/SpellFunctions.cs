/*
 * Binds the spell, talent, shape-search and saving-throw script functions to the registry by name,
 * each as a lambda that closes over the world `w`. Every handler reads its arguments by position
 * from the `EngineCall`, resolves object ids through the world, and wraps its answer in an
 * `EngineResult`. Talents cross the script boundary as `NwType.Talent` engine values:
 * `TalentResult` builds them and `TalentOf` reads them back. The spell queries read the caller's
 * running spell context, and the saves pass that spell's id on to `SavingThrows`.
 */
using System.Numerics;
using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Scripting;

namespace Pelbenia.Core.World;

/// <summary>
/// The spell and talent engine functions bound against a
/// <see cref="GameWorld"/>.
/// </summary>
public static class SpellFunctions
{
    /// <summary>`RegisterSpells` fills the talent / spell accessors,
    /// `ActionUseTalentOnObject` / `...AtLocation`, the `EventSpellCastAt`
    /// constructor, the shape queries, the feat forms, and the three
    /// saves.</summary>
    public static EngineFunctionRegistry RegisterSpells(this EngineFunctionRegistry r, GameWorld w)
    {
        // The fallback object id for a missing item, area or caster, and for a shape search given
        // no location.
        uint invalid = GameWorld.Invalid;                        // OBJECT_INVALID

        // Each constructor fixes the talent type and takes argument 0 as its id, leaving `Item`
        // invalid and `PropertyIndex` at -1.
        r.Register("TalentSpell", c => TalentResult(new Talent(Talent.Spell, c.GetInt(0))));
        r.Register("TalentFeat", c => TalentResult(new Talent(Talent.Feat, c.GetInt(0))));
        r.Register("TalentSkill", c => TalentResult(new Talent(Talent.Skill, c.GetInt(0))));
        // A non-talent argument reads as `Talent.None`, so this returns 0.
        r.Register("GetIdFromTalent", c => EngineResult.Of(TalentOf(c, 0).Id));
        r.Register("GetTypeFromTalent", c => EngineResult.Of(TalentOf(c, 0).Type));
        r.Register("GetCategoryFromTalent", c => EngineResult.Of(TalentRules.Category(w, TalentOf(c, 0))));
        // `IsValid` only tests `Type != -1`, so both `Talent.None` and `Talent.NotFound` answer
        // false.
        r.Register("GetIsTalentValid", c => ScriptArgs.Bool(TalentOf(c, 0).IsValid));

        r.Register("GetCreatureHasTalent", c =>
        {
            // The creature is argument 1; a missing or non-creature object answers false without
            // consulting `TalentRules`.
            var creature = ScriptArgs.CreatureArg(w, c, 1);
            return ScriptArgs.Bool(creature != null && TalentRules.CreatureHasTalent(w, creature, TalentOf(c, 0)));
        });

        r.Register("GetCreatureTalentRandom", c =>
        {
            // The random form is the same `FindTalent` search as the best form, with its three
            // extra filters passed as -1.
            var creature = ScriptArgs.CreatureArg(w, c, 1);
            return TalentResult(creature != null
                ? TalentRules.FindTalent(w, creature, c.GetInt(0), -1, -1, -1)
                : Talent.NotFound);
        });

        r.Register("GetCreatureTalentBest", c =>
        {
            // The creature is argument 2 here; arguments 0, 1, 4 and 5 feed the search, and
            // argument 3 is not read.
            var creature = ScriptArgs.CreatureArg(w, c, 2);
            return TalentResult(creature != null
                ? TalentRules.FindTalent(w, creature, c.GetInt(0), c.GetInt(1), c.GetInt(4), c.GetInt(5))
                : Talent.NotFound);
        });

        r.Register("ActionUseTalentOnObject", c =>
        {
            // A caller that is not a creature makes the call a no-op.
            var creature = ScriptArgs.CallerCreature(w, c);
            if (creature != null)
                w.UseTalentOnObject(creature, TalentOf(c, 0), ScriptArgs.ObjectArg(w, c, 1));
            return EngineResult.Void;
        });

        r.Register("ActionUseTalentAtLocation", c =>
        {
            var creature = ScriptArgs.CallerCreature(w, c);
            // Argument 1 must be a location engine value; anything else skips the action.
            if (creature != null && c.GetEngine(1) is ScriptLocation location)
                w.UseTalentAtLocation(creature, TalentOf(c, 0), location.Position);
            return EngineResult.Void;
        });

        // Answers -1 when the caller is unknown or has no running spell.
        r.Register("GetSpellId", c => EngineResult.Of(w.Get(c.Caller)?.Spell?.Spell ?? -1));
        r.Register("GetSpellTargetObject", c => ScriptArgs.LiveObject(w.Get(c.Caller)?.Spell?.Target));
        r.Register("GetSpellCastItem", c =>
            EngineResult.OfObject(w.Get(c.Caller)?.Spell?.Item?.Id ?? invalid));
        r.Register("GetSpellTargetLocation", c =>
        {
            var caller = w.Get(c.Caller);
            // With no spell context the point is the zero vector; facing falls to 0 without a
            // caller, and the area id to invalid without an area.
            var position = caller?.Spell?.Point ?? new System.Numerics.Vector3();
            return EngineResult.Of(ScriptValue.FromEngine(NwType.Location,
                new ScriptLocation(position, caller == null ? 0 : WorldFunctions.ToScriptFacing(caller.Facing),
                    w.Area?.Id ?? invalid)));
        });
        r.Register("GetAttemptedSpellTarget", c =>
            ScriptArgs.LiveObject(ScriptArgs.CallerCreature(w, c)?.AttemptedSpellTarget));
        r.Register("GetSpellTarget", c =>
            ScriptArgs.LiveObject(w.Get(c.GetObject(0)) is CreatureObject source ? source.SpellTarget : null));
        // The stored caster id is looked up again, so a caster the world no longer resolves reads
        // as invalid.
        r.Register("GetLastSpellCaster", c =>
            EngineResult.OfObject(w.Get(c.Caller)?.LastSpellCaster is { } caster ? w.Get(caster)?.Id ?? invalid : invalid));
        // The stored spell id, -1 when absent, passes through `K1SpellParents.ForProgram` with the
        // running program before it is returned.
        r.Register("GetLastSpell", c => EngineResult.Of(
            K1SpellParents.ForProgram(w.Data, c.Vm.RunningProgram, w.Get(c.Caller)?.LastSpell ?? -1)));
        r.Register("GetLastSpellHarmful", c => ScriptArgs.Bool(w.Get(c.Caller)?.LastSpellHarmful ?? false));
        // Any nonzero argument 2 marks the event harmful.
        r.Register("EventSpellCastAt", c => EngineResult.Of(ScriptValue.FromEngine(NwType.Event,
            new SpellCastAtEvent(c.GetObject(0), c.GetInt(1), c.GetInt(2) != 0))));

        // Shape type, size, origin, the spell-target mask, the direction
        // vector — no object argument, and no self-skip.
        EngineResult ShapeSearch(EngineCall c, bool first)
        {
            // A non-location origin returns invalid without calling `ObjectInShape`; argument 3 is
            // never read.
            if (c.GetEngine(2) is not ScriptLocation origin) return EngineResult.OfObject(invalid);
            return ScriptArgs.LiveObject(w.ObjectInShape(first, c.GetInt(0), c.GetFloat(1),
                origin.Position, c.GetInt(4), c.GetVector(5), self: c.Caller));
        }

        // Both calls share `ObjectInShape`, where the flag picks starting a search versus
        // continuing it.
        r.Register("GetFirstObjectInShape", c => ShapeSearch(c, first: true));
        r.Register("GetNextObjectInShape", c => ShapeSearch(c, first: false));

        r.Register("GetHasFeat", c => ScriptArgs.Bool(ScriptArgs.CreatureArg(w, c, 1)?.HasFeat(c.GetInt(0)) ?? false));
        r.Register("GrantFeat", c =>
        {
            var creature = ScriptArgs.CreatureArg(w, c, 1);
            if (creature != null) w.GrantFeat(creature, c.GetInt(0));
            return EngineResult.Void;
        });

        // The caller's running spell, or -1 when it has none.
        int CallerSpell(EngineCall c)
        {
            // Feeds the running spell's id into each save roll.
            var context = w.Get(c.Caller)?.Spell;
            return context?.Spell ?? -1;
        }

        EngineResult Save(EngineCall c, int kind)
        {
            // Answers 0 without rolling when argument 0 is not a creature.
            var creature = ScriptArgs.CreatureArg(w, c, 0);
            return EngineResult.Of(creature == null
                ? 0
                : SavingThrows.Roll(w, creature, kind, c.GetInt(1), c.GetInt(2),
                    ScriptArgs.CreatureArg(w, c, 3), CallerSpell(c), ModRuleTerms.SaveSource.Script));
        }

        r.Register("FortitudeSave", c => Save(c, SavingThrows.Fortitude));
        r.Register("ReflexSave", c => Save(c, SavingThrows.Reflex));
        r.Register("WillSave", c => Save(c, SavingThrows.Will));

        // Returned so registrations can be chained.
        return r;
    }

    internal static EngineResult TalentResult(Talent talent) =>
        EngineResult.Of(ScriptValue.FromEngine(NwType.Talent, talent));

    /// <summary>The talent argument as built, or <see cref="Talent.None"/>
    /// on any other value.</summary>
    internal static Talent TalentOf(EngineCall c, int p) => c.GetEngine(p) as Talent ?? Talent.None;
}
