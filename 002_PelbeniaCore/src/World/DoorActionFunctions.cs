using Pelbenia.Core.Scripting;

namespace Pelbenia.Core.World;

/// <summary>Script functions that test and perform actions on doors and placeables.</summary>
public static class DoorActionFunctions
{
    // The action codes the scripts pass.
    public const int Open = 0, Unlock = 1, Bash = 2, Ignore = 3, Knock = 4;
    public const int KnockSpell = 93;

    /// <summary>Whether doing the action to the object is possible from the caller's perspective.</summary>
    public static bool IsPossible(GameWorld world, CreatureObject caller, GameObject obj, int action)
    {
        // Each state is read from the door or the placeable template, so the action switch below
        // treats both kinds the same way.
        bool opened, locked, keyRequired, plot;
        int openDC;

        if (obj is DoorObject door && !door.Template.Static)
        {
            // This holds when OpenState is 0, and the Open case requires it. The name reads as the
            // reverse of what Open tests.
            opened = door.OpenState == 0;
            locked = door.Locked;
            keyRequired = door.Template.KeyRequired;
            plot = door.Plot;
            openDC = door.Template.OpenLockDC;
        }
        else if (obj is PlaceableObject placeable && !placeable.Template.Static)
        {
            // For placeables the value comes from the server animation id rather than from a
            // separate open flag.
            opened = placeable.ServerAnimation == 10076;
            locked = placeable.Locked;
            keyRequired = placeable.Template.KeyRequired;
            plot = placeable.Plot;
            openDC = placeable.Template.OpenLockDC;
        }
        else
        {
            // Static doors and placeables, and any other object kind, make every action
            // impossible, including Ignore.
            return false; // statics can't be opened, closed, knocked, broken
        }

        switch (action)
        {
            case Open:   // already open isn't possible, nor is opening one that's locked
                return opened && !locked;

            case Unlock: // locked but can be opened with security
                // A key-only lock can never be picked, whatever the skill.
                if (!locked || keyRequired) return false;
                int securitySkill = CharacterRules.SkillRank(world, caller, Skill.Security);
                // Needs at least one rank, and rank plus 20 must reach the DC. For example, rank 5
                // passes a DC of 25 but fails a DC of 26.
                return securitySkill >= 1 && securitySkill + 20 >= openDC;

            case Bash: // not plot
                return !plot;

            case Ignore:
                return true;

            case Knock: // not plot, no key required, and the caller knows the spell
                // Unlike Unlock, Knock does not check whether the object is locked.
                return !plot && !keyRequired && ForcePowers.HasSpell(world, caller, KnockSpell);

            default:
                return false;
        }
    }

    /// <summary>Performs the action: opening queues a door action, unlocking queues a security
    /// action followed by opening, bashing requests an attack, ignoring marks the door, and
    /// knocking queues the Knock cast.</summary>
    public static void Perform(GameWorld world, CreatureObject caller, GameObject obj, int action)
    {
        // Other object kinds are dropped silently, so callers may pass any object.
        if (obj is not (DoorObject or PlaceableObject)) return;

        switch (action)
        {
            case Open:   // open normal
                if (obj is DoorObject toOpen)
                    caller.Actions.AddFirst(new DoorAction(toOpen, true));
                else
                    world.LogOnce("DoPlaceableObjectAction OPEN isn't built");
                break;

            // AddFirst pushes to the front, so the security action added second runs before the
            // door action. Swapping the two calls would try to open before unlocking.
            case Unlock: // unlock first and then open
                if (obj is DoorObject toUnlock)
                    caller.Actions.AddFirst(new DoorAction(toUnlock, true));

                caller.Actions.AddFirst(new SecurityAction(obj));
                break;

            case Bash:   // attack it to force it open
                world.RequestAttack(caller, obj);
                break;

            case Ignore:
                if (obj is DoorObject toIgnore) caller.IgnoredDoor = toIgnore;
                break;

            case Knock:  // queue the Knock spell on the object
                // This repeats the plot check from IsPossible, because Perform can be called
                // without testing first. It also requires that the caller can pay for the cast.
                if (obj is not SituatedObject { Plot: true } && world.CanAffordSpell(caller, KnockSpell, 0))
                {
                    world.AddCastSpellActions(caller, new SpellCast(KnockSpell, 0, obj, obj.Position));
                }
                break;

            default:
                break;
        }
    }

    /// <summary>Registers GetIsDoorActionPossible / GetIsPlaceableObjectActionPossible /
    /// DoDoorAction / DoPlaceableObjectAction.</summary>
    public static EngineFunctionRegistry RegisterDoorActions(this EngineFunctionRegistry r, GameWorld w)
    {
        // A missing caller or target reports 0 rather than failing the script.
        r.Register("GetIsDoorActionPossible", c =>
        {
            CreatureObject? caller = w.Get<CreatureObject>(c.Caller);
            GameObject? target = w.Get(c.GetObject(0));
            return EngineResult.Of(caller != null && target != null && IsPossible(w, caller, target, c.GetInt(1)) ? 1 : 0);
        });

        // Uses the same test as the door variant, because IsPossible works out the object kind
        // itself.
        r.Register("GetIsPlaceableObjectActionPossible", c =>
        {
            CreatureObject? caller = w.Get<CreatureObject>(c.Caller);
            GameObject? target = w.Get(c.GetObject(0));
            return EngineResult.Of(caller != null && target != null && IsPossible(w, caller, target, c.GetInt(1)) ? 1 : 0);
        });

        r.Register("DoDoorAction", c =>
        {
            CreatureObject? caller = w.Get<CreatureObject>(c.Caller);
            GameObject? target = w.Get(c.GetObject(0));
            // Destroyed targets are skipped. The Get functions do not make this check.
            if (caller != null && target is { Destroyed: false })
                Perform(w, caller, target, c.GetInt(1));
            return EngineResult.Void;
        });

        r.Register("DoPlaceableObjectAction", c =>
        {
            CreatureObject? caller = w.Get<CreatureObject>(c.Caller);
            GameObject? target = w.Get(c.GetObject(0));
            if (caller != null && target is { Destroyed: false })
                Perform(w, caller, target, c.GetInt(1));
            return EngineResult.Void;
        });

        return r;
    }
}
