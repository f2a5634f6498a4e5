/*
 * Registers script functions over the world's stealth XP state and its area map. Each handler
 * reads its arguments from the call context, acts on the world captured at registration, and
 * returns either nothing or an int. The stealth XP handlers all share one object, fetched once
 * here.
 */
using System.Numerics;
using Pelbenia.Core.Scripting;

namespace Pelbenia.Core.World;

/// <summary>
/// The stealth-interior XP and interactive-map-reveal family: the stateless
/// readers/writers over <see cref="StealthXP"/> the engine calls, and the
/// map reveal of <see cref="AreaMap"/>.
/// </summary>
public static class StealthFunctions
{
    public static EngineFunctionRegistry RegisterStealth(this EngineFunctionRegistry r, GameWorld w)
    {
        // Read once at registration, so later calls keep using this instance rather than reading
        // w.StealthXP again.
        var stealth = w.StealthXP;

        // ---- stealth XP ----

        r.Register("AwardStealthXP", _ => { w.AwardStealthXP(); return EngineResult.Void; });
        r.Register("GetStealthXPEnabled", _ => EngineResult.Of(stealth.Enabled ? 1 : 0));
        r.Register("SetStealthXPEnabled", c => { stealth.Enabled = c.GetInt(0) != 0; return EngineResult.Void; });
        // The stored values are cast to int for scripts, and the decrement setter casts the
        // script's int to uint.
        r.Register("GetMaxStealthXP", _ => EngineResult.Of((int)stealth.Max));
        r.Register("SetMaxStealthXP", c => { stealth.SetMax(c.GetInt(0)); return EngineResult.Void; });
        r.Register("GetCurrentStealthXP", _ => EngineResult.Of((int)stealth.Current));
        r.Register("SetCurrentStealthXP", c => { stealth.SetCurrent(c.GetInt(0)); return EngineResult.Void; });
        r.Register("GetStealthXPDecrement", _ => EngineResult.Of((int)stealth.Loss));
        r.Register("SetStealthXPDecrement", c => { stealth.Loss = (uint)c.GetInt(0); return EngineResult.Void; });

        // Only stealth and demolitions are handled; any other skill is logged once.
        r.Register("ActionUseSkill", c =>
        {
            // The caller must be a creature and the skill number 0 to 7; otherwise nothing happens
            // and nothing is logged.
            if (w.Get<CreatureObject>(c.Caller) is { } s && c.GetInt(0) is >= 0 and < 8)
            {
                switch ((Skill)c.GetInt(0))
                {
                    case Skill.Stealth:
                        w.UseSkill(s, Skill.Stealth);
                        break;
                    case Skill.Demolitions:
                        // Argument 1 is resolved to the target object through the world, and
                        // argument 2 is passed through unchanged.
                        w.UseDemolitions(s, w.Get(c.GetObject(1)), c.GetInt(2));
                        break;
                    default:
                        w.LogOnce($"ActionUseSkill: skill {c.GetInt(0)} isn't implemented");
                        break;
                }
            }
            return EngineResult.Void;
        });

        r.Register("RevealMap", c =>
        {
            // With no current map the call does nothing.
            if (w.Map == null)
            {
                return EngineResult.Void;
            }
            int radius = c.GetInt(1);
            // A radius of -1 reveals the whole map; any other radius, such as 10, reveals that
            // distance around the point in argument 0.
            if (radius == -1)
            {
                w.Map.RevealAll();
            }
            else
            {
                w.Map.Reveal(c.GetVector(0), radius);
            }
            return EngineResult.Void;
        });
        return r;
    }
}
