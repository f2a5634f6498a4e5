/*
 * Registers the script engine's trap routines against a world, answering each from the object
 * whose id is the first operand. A trigger is looked up first through TrapOf; a door or placeable,
 * through TrapTargetOf, is the fallback for routines that support both, so a trigger's value wins
 * whenever the id resolves to one. Unresolved ids give 0, -1, an empty string or the invalid
 * object id instead of failing. Routines that change state hand off to GameWorld methods, and
 * GetReflexAdjustedDamage combines a reflex save, the Evasion feat and an optional rule hook.
 */
using Pelbenia.Core.Game;
using Pelbenia.Core.Scripting;

namespace Pelbenia.Core.World;

// The stock trap routines, answered from the world's triggers, doors and placeables.
public static class TrapFunctions
{
    /// <summary>
    /// Placed in the first integer of the visual effect applied when a reflex save succeeds.
    /// </summary>
    public const int ReflexSaveVisual = 4000;

    // The Evasion feat.
    public const int EvasionFeat = 125;

    public static EngineFunctionRegistry RegisterTraps(this EngineFunctionRegistry registry, GameWorld world)
    {
        // The fallback only runs when no trigger resolves, since a trigger's false is not null;
        // either missing object yields 0.
        registry.Register("GetTrapDisarmable", context =>
            EngineResult.Of((TrapOf(world, context.GetObject(0))?.TrapDisarmable
                ?? TrapTargetOf(world, context.GetObject(0))?.TrapDisarmable) is true ? 1 : 0));
        registry.Register("GetTrapDetectable", context =>
            EngineResult.Of((TrapOf(world, context.GetObject(0))?.TrapDetectable
                ?? TrapTargetOf(world, context.GetObject(0))?.TrapDetectable) is true ? 1 : 0));
        // Only triggers track detectors, so a door or placeable id always answers 0.
        registry.Register("GetTrapDetectedBy", context
            => EngineResult.Of(world.Get<TriggerObject>(context.GetObject(0))?.DetectedBy
                .Contains(context.GetObject(1)) == true ? 1 : 0));
        // Only triggers keep a flagged state and a creator: a door or placeable trap reports 0 and
        // the invalid id here.
        registry.Register("GetTrapFlagged", context =>
            EngineResult.Of(TrapOf(world, context.GetObject(0))?.Flagged == true ? 1 : 0));
        // Returns -1 when the id resolves to neither a trigger nor a trapped object.
        registry.Register("GetTrapBaseType", context =>
            EngineResult.Of(TrapOf(world, context.GetObject(0))?.TrapType
                ?? TrapTargetOf(world, context.GetObject(0))?.TrapType ?? -1));
        registry.Register("GetTrapOneShot", context =>
            EngineResult.Of((TrapOf(world, context.GetObject(0))?.TrapOneShot
                ?? TrapTargetOf(world, context.GetObject(0))?.TrapOneShot) is true ? 1 : 0));
        registry.Register("GetTrapCreator", context =>
            EngineResult.OfObject(TrapOf(world, context.GetObject(0))?.CreatorId ?? GameWorld.Invalid));
        // A trigger with a null key name falls through to the door and placeable check, which then
        // yields an empty string.
        registry.Register("GetTrapKeyTag", context
            => EngineResult.Of(world.Get<TriggerObject>(context.GetObject(0))?.KeyName
                ?? (TrapTargetOf(world, context.GetObject(0)) switch
                {
                    DoorObject door => door.Template.KeyName,
                    PlaceableObject placeable => placeable.Template.KeyName,
                    _ => "",
                })));
        // The DC is computed by the world for whichever object resolves, and is 0 when none does.
        registry.Register("GetTrapDisarmDC", context
            => EngineResult.Of(world.Get<TriggerObject>(context.GetObject(0)) is { } trigger
                ? world.TrapDisarmDC(trigger)
                : TrapTargetOf(world, context.GetObject(0)) is { } target
                    ? world.TrapDisarmDC(target)
                    : 0));
        registry.Register("GetTrapDetectDC", context
            => EngineResult.Of(world.Get<TriggerObject>(context.GetObject(0)) is { } trigger
                ? world.TrapDetectDC(trigger)
                : TrapTargetOf(world, context.GetObject(0)) is { } target
                    ? world.TrapDetectDC(target)
                    : 0));
        // No detection event is tracked, so this always returns the invalid object.
        registry.Register("GetLastTrapDetected", _
            => EngineResult.OfObject(GameWorld.Invalid));
        registry.Register("GetIsTrapped", context => EngineResult.Of(Flag(
            world.Get<TriggerObject>(context.GetObject(0)) is { } trigger
                ? trigger.IsTrap
                : TrapTargetOf(world, context.GetObject(0))?.TrapFlag)));
        // Both the start object and the integer operand are passed straight to the world's search;
        // no match gives the invalid object.
        registry.Register("GetNearestTrapToObject", context
            => EngineResult.OfObject(world.NearestTrap(world.Get(context.GetObject(0)), context.GetInt(1))?.Id
                ?? GameWorld.Invalid));
        registry.Register("SetTrapDetectedBy", context =>
        {
            // Returns 1 only when the first id is a trigger and the second is a creature; any
            // other pair changes nothing.
            if (world.Get<TriggerObject>(context.GetObject(0)) is not { } trigger
                || world.Get<CreatureObject>(context.GetObject(1)) is not { } detector)
            {
                return EngineResult.Of(0);
            }

            world.AddTrapDetector(trigger, detector);
            return EngineResult.Of(1);
        });
        // SetTrapDisabled is overloaded on its first operand: a door or placeable has its own
        // trap disabled; otherwise a trap trigger is.
        registry.Register("SetTrapDisabled", context =>
        {
            // A door or placeable is checked before a trigger, and a trigger must be flagged as a
            // trap; anything else is a silent no-op.
            if (TrapTargetOf(world, context.GetObject(0)) is { } target)
            {
                world.SetObjectTrapDisabled(target, context.Caller);
            }
            else if (world.Get<TriggerObject>(context.GetObject(0)) is { IsTrap: true } trigger)
            {
                world.SetTrapDisabled(trigger, context.Caller);
            }

            return EngineResult.Void;
        });
        registry.Register("DetonateMine", context =>
        {
            if (world.Get<TriggerObject>(context.GetObject(0)) is { } trigger)
            {
                world.DetonateMine(trigger, context.Caller);
            }

            return EngineResult.Void;
        });
        registry.Register("SpawnMine", context =>
        {
            // Without a location as the second operand nothing is spawned; the remaining integer
            // and object operands are passed through unchanged.
            if (context.GetEngine(1) is ScriptLocation location)
            {
                world.SpawnMine(
                    context.GetInt(0), location.Position,
                    context.GetInt(2), context.GetInt(3), context.GetObject(4));
            }

            return EngineResult.Void;
        });
        registry.Register("GetOwnerDemolitionsSkill", context
            => EngineResult.Of(GameWorld.OwnerDemolitionsSkill(world.Get(context.GetObject(0)))));
        registry.Register("GetReflexAdjustedDamage", context =>
        {
            var damage = context.GetInt(0);
            // A non-creature target gets the damage back untouched, with no save roll, visual
            // effect or hook.
            if (world.Get<CreatureObject>(context.GetObject(1)) is not { } target)
            {
                return EngineResult.Of(damage);
            }

            var versus = world.Get<CreatureObject>(context.GetObject(4));
            // The spell is the caller's current spell, or -1 when the caller has none.
            int spell = world.Get(context.Caller)?.Spell?.Spell ?? -1;
            int saveResult = SavingThrows.Roll(
                world, target, SavingThrows.Reflex, context.GetInt(2), context.GetInt(3),
                versus, spell, ModRuleTerms.SaveSource.Script);
            int adjusted = damage;
            // On a successful save the damage is halved with integer division, so 15 becomes 7;
            // with feat rules on and Evasion, it drops to 0.
            if (saveResult != 0)
            {
                adjusted = TslRules.Feats(world.Data) && target.HasFeat(EvasionFeat)
                    ? 0
                    : damage / 2;
                var effect = new Effect(EffectTypes.Visual) { Creator = context.Caller };
                effect.Ints[0] = ReflexSaveVisual;
                // The visual effect is applied before the hook runs, so it stays even if the hook
                // changes the result.
                world.ApplyEffect(target, effect, EffectDuration.Instant, 0f, false);
            }

            // A rule hook, when installed, decides the outcome from the same terms.
            if (world.RuleHooked("ReflexAdjustedDamage"))
            {
                // The hook gets the original damage and save terms, with the locally computed
                // value passed last, and its return replaces that value.
                adjusted = world.RunRuleHook("ReflexAdjustedDamage", new RuleInputs()
                    .Object("creature", target.Id)
                    .Object("versus", versus?.Id ?? GameWorld.Invalid)
                    .Int("damage", damage)
                    .Int("dc", context.GetInt(2))
                    .Int("saveType", context.GetInt(3))
                    .Int("spell", spell)
                    .Int("saveResult", saveResult),
                    adjusted);
            }

            return EngineResult.Of(adjusted);
        });
        return registry;
    }

    /// <summary>
    /// Maps true to 1, and both false and null to 0, for routines whose lookups may find no object.
    /// </summary>
    internal static int Flag(bool? value) => value is true ? 1 : 0;

    /// <summary>
    /// Only trigger objects are returned; any other type, or an unknown id, gives null.
    /// </summary>
    private static TriggerObject? TrapOf(GameWorld world, uint index)
    {
        return world.Get<TriggerObject>(index);
    }

    // A door or placeable, the objects that carry a trap of their own.
    private static SituatedObject? TrapTargetOf(GameWorld world, uint index)
    {
        var target = world.Get(index);
        // Any other object type, or an unknown id, gives null, which callers treat as "no trap
        // here".
        return target is DoorObject or PlaceableObject ? (SituatedObject)target : null;
    }
}
