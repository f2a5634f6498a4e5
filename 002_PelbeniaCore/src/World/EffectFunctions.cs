using Pelbenia.Core.Scripting;

namespace Pelbenia.Core.World;

// The effect script functions: applying an effect to an object or at a place, the
// constructors of every effect type the world applies, linking, and walking, reading and
// removing the effects an object holds.
public static class EffectFunctions
{
    public static EngineFunctionRegistry RegisterEffects(this EngineFunctionRegistry r, GameWorld w)
    {
        // An effect is made by the caller, under the spell the caller is casting (-1 for none).
        Effect Made(EngineCall c, int type) => new(type) { Creator = c.Caller, SpellId = w.Get(c.Caller)?.Spell?.Spell ?? -1 };

        // ApplyEffectToObject(duration type, effect, target, seconds): a duration type outside
        // instant, temporary and permanent, a missing effect or a missing target does nothing.
        r.Register("ApplyEffectToObject", c =>
        {
            if (c.GetInt(0) is >= 0 and <= 2 && c.GetEngine(1) is Effect effect && w.ObjectArg(c, 2) is { Destroyed: false } target)
                w.ApplyEffect(target, effect, (EffectDuration)c.GetInt(0), c.GetFloat(3), fromScript: true);
            return EngineResult.Void;
        });
        // ApplyEffectAtLocation(duration type, effect, location, seconds): only the effect's visuals
        // play at the place, so the duration isn't kept.
        r.Register("ApplyEffectAtLocation", c =>
        {
            if (c.GetEngine(1) is Effect effect && c.GetEngine(2) is ScriptLocation location)
                w.ApplyEffectAt(location.Position, effect);
            return EngineResult.Void;
        });

        // EffectDamage(amount, damage type): the amount in Ints[0] and the type in Ints[1].
        r.Register("EffectDamage", c =>
        {
            var effect = Made(c, EffectTypes.Damage);
            effect.Ints[0] = c.GetInt(0);
            effect.Ints[1] = c.GetInt(1);
            return RulesFunctions.EffectOf(effect);
        });
        // EffectBeam(row, source, body node, miss): a visual drawn from the source's node to the
        // object it is applied to.
        r.Register("EffectBeam", c =>
        {
            var effect = Made(c, EffectTypes.Visual);
            effect.Ints[0] = c.GetInt(0);
            effect.Ints[1] = 1;
            effect.Ints[2] = c.GetInt(3) != 0 ? 1 : 0;
            effect.Ints[3] = c.GetInt(2);
            effect.Objects[0] = c.GetObject(1);
            return RulesFunctions.EffectOf(effect);
        });
        // A constructor whose script arguments go, in order, to the effect's ints at the given
        // slots; the race-bound kinds also mark every race in Ints[2].
        void Ints(string name, int type, params int[] slots) => r.Register(name, c => RulesFunctions.EffectOf(Filled(c, type, slots)));
        void AnyRace(string name, int type, params int[] slots) => r.Register(name, c =>
        {
            var effect = Filled(c, type, slots);
            effect.Ints[2] = w.NumRaces;
            return RulesFunctions.EffectOf(effect);
        });
        Effect Filled(EngineCall c, int type, int[] slots)
        {
            var effect = Made(c, type);
            for (int i = 0; i < slots.Length; i++)
                effect.Ints[slots[i]] = c.GetInt(i);
            return effect;
        }
        // A constructor without arguments: the type and a fixed first and second int.
        void Fixed(string name, int type, int int0 = 0, int int1 = 0) => r.Register(name, c =>
        {
            var effect = Made(c, type);
            effect.Ints[0] = int0;
            effect.Ints[1] = int1;
            return RulesFunctions.EffectOf(effect);
        });

        Ints("EffectHeal", EffectTypes.Heal, 0);
        // EffectDeath(spectacular, feedback, no fade-away).
        Ints("EffectDeath", EffectTypes.Death, 0, 1, 2);
        Ints("EffectTemporaryHitpoints", EffectTypes.TemporaryHitpoints, 0);
        Ints("EffectTemporaryForcePoints", EffectTypes.TemporaryForcePoints, 0);
        Ints("EffectDamageForcePoints", EffectTypes.DamageForcePoints, 0);
        Ints("EffectHealForcePoints", EffectTypes.HealForcePoints, 0);
        // Resistance (damage type, amount, limit) and reduction (amount, power, limit).
        Ints("EffectDamageResistance", EffectTypes.DamageResistance, 0, 1, 2);
        Ints("EffectDamageReduction", EffectTypes.DamageReduction, 0, 1, 2);
        Ints("EffectDamageImmunityIncrease", EffectTypes.DamageImmunityIncrease, 0, 1);
        Ints("EffectDamageImmunityDecrease", EffectTypes.DamageImmunityDecrease, 0, 1);
        Ints("EffectAbilityDecrease", EffectTypes.AbilityDecrease, 0, 1);
        // Attack and damage (amount, kind), skill (skill, amount) and armour class (amount, AC
        // kind, damage types): the kind goes to Ints[0] for armour class, the amount to Ints[1].
        AnyRace("EffectAttackIncrease", EffectTypes.AttackIncrease, 0, 1);
        AnyRace("EffectAttackDecrease", EffectTypes.AttackDecrease, 0, 1);
        AnyRace("EffectDamageIncrease", EffectTypes.DamageIncrease, 0, 1);
        AnyRace("EffectDamageDecrease", EffectTypes.DamageDecrease, 0, 1);
        AnyRace("EffectSkillIncrease", EffectTypes.SkillIncrease, 0, 1);
        AnyRace("EffectSkillDecrease", EffectTypes.SkillDecrease, 0, 1);
        AnyRace("EffectACIncrease", EffectTypes.ACIncrease, 1, 0, 5);
        AnyRace("EffectACDecrease", EffectTypes.ACDecrease, 1, 0, 5);
        Ints("EffectModifyAttacks", EffectTypes.ModifyAttacks, 0);
        Ints("EffectMovementSpeedIncrease", EffectTypes.MovementSpeedIncrease, 0);
        Ints("EffectMovementSpeedDecrease", EffectTypes.MovementSpeedDecrease, 0);
        Ints("EffectForceResistanceIncrease", EffectTypes.ForceResistanceIncrease, 0);
        Ints("EffectForceResistanceDecrease", EffectTypes.ForceResistanceDecrease, 0);
        Ints("EffectPoison", EffectTypes.Poison, 0);
        Ints("EffectMissChance", EffectTypes.MissChance, 0);
        Ints("EffectConcealment", 76, 0);
        Ints("EffectForceShield", EffectTypes.ForceShield, 0);
        Ints("EffectAssuredDeflection", EffectTypes.AssuredDeflection, 0);
        Ints("EffectForceBody", EffectTypes.ForceBody, 0);
        Ints("EffectFPRegenModifier", EffectTypes.ForceRegenModifier, 0);
        Ints("EffectVPRegenModifier", EffectTypes.VitalityRegenModifier, 0);
        Ints("EffectFactionModifier", EffectTypes.FactionModifierTsl, 0);

        Fixed("EffectEntangle", EffectTypes.Entangle);
        Fixed("EffectKnockdown", EffectTypes.Knockdown);
        Fixed("EffectHaste", EffectTypes.Haste);
        Fixed("EffectSlow", EffectTypes.Slow);
        Fixed("EffectForcePushed", EffectTypes.ForcePush);
        Fixed("EffectForceFizzle", EffectTypes.ForceFizzle);
        Fixed("EffectBodyFuel", EffectTypes.BodyFuel);
        Fixed("EffectFury", EffectTypes.Fury);
        Fixed("EffectForceSight", EffectTypes.ForceSight);
        Fixed("EffectSeeInvisible", EffectTypes.SeeInvisible);
        Fixed("EffectUltravision", EffectTypes.Ultravision);
        Fixed("EffectTrueSeeing", EffectTypes.TrueSeeing);
        Fixed("EffectBlindness", EffectTypes.Blindness, 16);
        Fixed("EffectDarkness", EffectTypes.Darkness);
        Fixed("EffectSilence", EffectTypes.Silence);
        Fixed("EffectDeaf", EffectTypes.Deaf);
        // The set states, in the world's state numbering; the cutscene forms ignore immunity.
        Fixed("EffectConfused", EffectTypes.SetState, EffectTypes.StateConfused);
        Fixed("EffectFrightened", EffectTypes.SetState, EffectTypes.StateFrightened);
        Fixed("EffectDroidStun", EffectTypes.SetState, EffectTypes.StateDroidStun);
        Fixed("EffectStunned", EffectTypes.SetState, EffectTypes.StateStunned);
        Fixed("EffectParalyze", EffectTypes.SetState, EffectTypes.StateParalyzed);
        Fixed("EffectChoke", EffectTypes.SetState, EffectTypes.StateChoke);
        Fixed("EffectHorrified", EffectTypes.SetState, EffectTypes.StateHorrified);
        Fixed("EffectWhirlWind", EffectTypes.SetState, EffectTypes.StateWhirlwind);
        Fixed("EffectCrush", EffectTypes.SetState, EffectTypes.StateCrushed);
        Fixed("EffectDroidConfused", EffectTypes.SetState, EffectTypes.StateDroidConfused);
        Fixed("EffectMindTrick", EffectTypes.SetState, EffectTypes.StateMindTricked);
        Fixed("EffectDroidScramble", EffectTypes.SetState, EffectTypes.StateDroidScrambled);
        Fixed("EffectCutSceneStunned", EffectTypes.SetState, EffectTypes.StateStunned, 1);
        Fixed("EffectCutSceneParalyze", EffectTypes.SetState, EffectTypes.StateParalyzed, 1);
        Fixed("EffectCutSceneHorrified", EffectTypes.SetState, EffectTypes.StateHorrified, 1);

        // EffectResurrection([percent of max hit points]): the first game declares no argument.
        r.Register("EffectResurrection", c =>
        {
            var effect = Made(c, EffectTypes.Resurrection);
            effect.Ints[0] = c.ArgumentCount > 0 ? c.GetInt(0) : 0;
            return RulesFunctions.EffectOf(effect);
        });
        // EffectRegenerate(amount, seconds): the interval is kept in milliseconds.
        r.Register("EffectRegenerate", c =>
        {
            var effect = Made(c, EffectTypes.Regenerate);
            effect.Ints[0] = c.GetInt(0);
            effect.Ints[1] = (int)(c.GetFloat(1) * 1000);
            return RulesFunctions.EffectOf(effect);
        });
        // EffectVisualEffect(row, miss): a visual on the object itself, the miss flag where
        // EffectBeam keeps it.
        r.Register("EffectVisualEffect", c =>
        {
            var effect = Made(c, EffectTypes.Visual);
            effect.Ints[0] = c.GetInt(0);
            effect.Ints[2] = c.GetInt(1) != 0 ? 1 : 0;
            return RulesFunctions.EffectOf(effect);
        });
        r.Register("EffectImmunity", c =>
        {
            var effect = w.ImmunityEffect(c.GetInt(0));
            effect.Creator = c.Caller;
            effect.SpellId = w.Get(c.Caller)?.Spell?.Spell ?? -1;
            return RulesFunctions.EffectOf(effect);
        });
        r.Register("EffectInvisibility", c =>
        {
            var effect = w.InvisibilityEffect(c.GetInt(0), c.Caller);
            effect.SpellId = w.Get(c.Caller)?.Spell?.Spell ?? -1;
            return RulesFunctions.EffectOf(effect);
        });
        // EffectForceResisted(source) and EffectForceJump(target): the object in Objects[0].
        r.Register("EffectForceResisted", c =>
        {
            var effect = Made(c, EffectTypes.ForceResisted);
            effect.Objects[0] = c.GetObject(0);
            return RulesFunctions.EffectOf(effect);
        });
        r.Register("EffectForceJump", c =>
        {
            var effect = Made(c, EffectTypes.ForceJump);
            effect.Objects[0] = c.GetObject(0);
            return RulesFunctions.EffectOf(effect);
        });
        // EffectLightsaberThrow(first, second, third target, advanced).
        r.Register("EffectLightsaberThrow", c =>
        {
            var effect = Made(c, EffectTypes.LightsaberThrow);
            for (int i = 0; i < 3; i++)
                effect.Objects[i] = c.GetObject(i);
            effect.Ints[0] = c.GetInt(3);
            return RulesFunctions.EffectOf(effect);
        });
        // EffectForcePushTargeted(location, ignore the direct line): a push away from the place.
        r.Register("EffectForcePushTargeted", c =>
        {
            var effect = Made(c, EffectTypes.ForcePush);
            effect.Ints[0] = 1;
            effect.Ints[1] = c.GetInt(1);
            if (c.GetEngine(0) is ScriptLocation location)
                effect.Position = location.Position;
            return RulesFunctions.EffectOf(effect);
        });
        // EffectLinkEffects(child, parent): the parent applies first, as the world's own links do.
        r.Register("EffectLinkEffects", c =>
        {
            var effect = Made(c, EffectTypes.Link);
            effect.Child1 = (c.GetEngine(1) as Effect)?.Copy();
            effect.Child2 = (c.GetEngine(0) as Effect)?.Copy();
            return RulesFunctions.EffectOf(effect);
        });

        // The effects a script sees on an object are the exposed ones, walked over a snapshot so
        // removing the current one doesn't skip the next; an invalid effect ends the walk.
        var walks = new Dictionary<uint, (List<Effect> Effects, int Next)>();
        EngineResult Step(uint id)
        {
            if (walks.TryGetValue(id, out var walk) && w.Get(id) is { } holder)
                while (walk.Next < walk.Effects.Count)
                {
                    var effect = walk.Effects[walk.Next++];
                    walks[id] = walk;
                    if (holder.Effects.Contains(effect))
                        return RulesFunctions.EffectOf(effect);
                }
            return RulesFunctions.EffectOf(new Effect(EffectTypes.Invalid));
        }
        r.Register("GetFirstEffect", c =>
        {
            walks[c.GetObject(0)] = (w.ObjectArg(c, 0)?.Effects.Where(e => e.Exposed).ToList() ?? [], 0);
            return Step(c.GetObject(0));
        });
        r.Register("GetNextEffect", c => Step(c.GetObject(0)));
        // RemoveEffect(object, effect): everything applied under the effect's id goes, the links'
        // children with it.
        r.Register("RemoveEffect", c =>
        {
            if (w.ObjectArg(c, 0) is { } target && c.GetEngine(1) is Effect effect && effect.Id != 0)
                w.RemoveEffect(target, effect.Id);
            return EngineResult.Void;
        });
        r.Register("GetIsEffectValid", c => ScriptArgs.Bool(c.GetEngine(0) is Effect { Type: not EffectTypes.Invalid }));
        r.Register("GetEffectType", c => EngineResult.Of((c.GetEngine(0) as Effect)?.ScriptType ?? 0));
        r.Register("GetEffectDurationType", c => EngineResult.Of((int)((c.GetEngine(0) as Effect)?.DurationType ?? 0)));
        r.Register("GetEffectSubType", c => EngineResult.Of((c.GetEngine(0) as Effect)?.Subtype ?? 0));
        r.Register("GetEffectCreator", c => ScriptArgs.LiveObject(w.Get((c.GetEngine(0) as Effect)?.Creator ?? GameWorld.Invalid)));
        r.Register("GetEffectSpellId", c => EngineResult.Of((c.GetEngine(0) as Effect)?.SpellId ?? -1));
        // MagicalEffect, SupernaturalEffect, ExtraordinaryEffect: a copy under the subtype.
        void Subtype(string name, int subtype) => r.Register(name, c =>
        {
            var effect = (c.GetEngine(0) as Effect ?? new Effect(EffectTypes.Invalid)).Copy();
            effect.Subtype = subtype;
            return RulesFunctions.EffectOf(effect);
        });
        Subtype("MagicalEffect", Effect.SubtypeMagical);
        Subtype("SupernaturalEffect", Effect.SubtypeSupernatural);
        Subtype("ExtraordinaryEffect", Effect.SubtypeExtraordinary);
        return r;
    }
}
