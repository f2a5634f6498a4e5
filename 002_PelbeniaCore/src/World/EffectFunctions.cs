using Pelbenia.Core.Scripting;

namespace Pelbenia.Core.World;

// The effect script functions: applying an effect to an object or at a place,
// and the damage and beam effect constructors.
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
        return r;
    }
}
