using Pelbenia.Core.Scripting;

namespace Pelbenia.Core.World;

/// <summary>
/// Pelbenia's own script functions: the held pose, the readers and writers of
/// the current rule hook's state, and party helpers.
/// </summary>
public static class PelbeniaFunctions
{
    public static EngineFunctionRegistry RegisterPelbenia(this EngineFunctionRegistry r, GameWorld world)
    {
        // Holds a creature in the disabled pose (1) or in none.
        r.Register("PelbeniaSetHeldPose", c =>
        {
            if (world.Get<CreatureObject>(c.GetObject(0)) is { } member)
            {
                // Any value other than 1 clears the held pose.
                world.HoldPose(member, c.GetInt(1) == 1 ? PelbeniaScriptFunctions.PoseDisabled : PelbeniaScriptFunctions.PoseNone);
            }
            return EngineResult.Void;
        });

        // The readers of the current rule hook's state: outside a rule hook
        // they read empty, zero or an invalid object.
        r.Register("PelbeniaGetRuleName", _ => EngineResult.Of(world.CurrentRule?.Rule ?? ""));
        r.Register("PelbeniaGetRuleInt", c => EngineResult.Of(world.CurrentRule?.Inputs.GetInt(c.GetString(0)) ?? 0));
        r.Register("PelbeniaGetRuleFloat", c => EngineResult.Of(world.CurrentRule?.Inputs.GetFloat(c.GetString(0)) ?? 0f));
        r.Register("PelbeniaGetRuleObject", c =>
        {
            var frame = world.CurrentRule;
            // An invalid object is returned outside a rule hook, and also when the hook fired
            // without that input.
            return EngineResult.OfObject(frame == null ? GameWorld.Invalid : frame.Inputs.GetObject(c.GetString(0)));
        });
        r.Register("PelbeniaGetRuleString", c => EngineResult.Of(world.CurrentRule?.Inputs.GetString(c.GetString(0)) ?? ""));
        // A float rule's value truncates toward zero, so 2.9 reads as 2.
        r.Register("PelbeniaGetRuleValue", _ => EngineResult.Of(world.CurrentRule?.ValueAsInt ?? 0));
        r.Register("PelbeniaGetRuleValueFloat", _ => EngineResult.Of(world.CurrentRule?.ValueAsFloat ?? 0f));
        // Sets the current rule's value; outside a rule hook nothing is set
        // and a trace line is logged.
        r.Register("PelbeniaSetRuleValue", c =>
        {
            if (world.CurrentRule is { } frame)
            {
                // On an event rule the setter does nothing and logs no trace line.
                frame.Set(c.GetInt(0));
            }
            else if (world.Trace)
            {
                world.Log("[trace] PelbeniaSetRuleValue outside a rule hook: nothing set");
            }
            return EngineResult.Void;
        });
        r.Register("PelbeniaSetRuleValueFloat", c =>
        {
            if (world.CurrentRule is { } frame)
            {
                frame.Set(c.GetFloat(0));
            }
            else if (world.Trace)
            {
                world.Log("[trace] PelbeniaSetRuleValueFloat outside a rule hook: nothing set");
            }
            return EngineResult.Void;
        });
        // The member's roster slot, -1 for a non-member.
        r.Register("PelbeniaGetPartyMemberSlot", c =>
        {
            var obj = world.Get(c.GetObject(0));
            // A missing object and a non-member both give -1.
            return EngineResult.Of(obj == null ? -1 : world.PartySlotOf(obj) ?? -1);
        });
        // Gathers the party around the leader.
        r.Register("PelbeniaPlacePartyInFormation", _ =>
        {
            world.GatherParty();
            return EngineResult.Void;
        });
        return r;
    }
}
