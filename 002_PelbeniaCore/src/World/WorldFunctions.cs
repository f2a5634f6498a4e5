/*
 * Registers the world's script builtins on an EngineFunctionRegistry. Each builtin is a lambda
 * that captures the GameWorld, reads its arguments from the call context `c`, and either answers
 * an EngineResult or changes the world and answers Void. Facing converts both ways: script code
 * sees degrees (0 along +X, counter-clockwise), objects keep radians (0 along +Y), and the four
 * static helpers at the top do every conversion. Action* builtins append to the caller's action
 * queue, so they only take effect when the world later works through that queue. DelayCommand and
 * AssignCommand go through the world's scheduler instead.
 */
using System.Numerics;
using Pelbenia.Core.Scripting;

namespace Pelbenia.Core.World;

/// <summary>
/// The world's own builtins: objects and locations, the command queue (AssignCommand,
/// DelayCommand, the Action* orders), events and their context, locals and globals, doors, items,
/// gold, experience and the journal, and the party, conversation, fade and module calls the world
/// carries out; a call no world member carries stays unregistered. Registered after the basics
/// and before every other family. A script facing is in degrees, 0 along +X and
/// counter-clockwise; an object's in radians, 0 along +Y.
/// </summary>
public static class WorldFunctions
{
    /// <summary>
    /// Object id answered wherever a builtin needs an object id but has none, such as a missing
    /// area, a missing caller or a location whose area is gone.
    /// </summary>
    private const uint Invalid = 0x7F000000u;

    /// <summary>An object's facing as a script reads it, in 0..360.</summary>
    public static float ToScriptFacing(float facing)
    {
        // Converts radians to degrees, then adds 90 to move 0 from +Y to +X. For example, 0 rad
        // gives 90 and -π gives -180+90 = -90. C# `%` keeps the dividend's sign, so -90 stays -90
        // here, and 3π/2 gives 360 % 360 = 0.
        float degrees = (facing * (180f / MathF.PI) + 90f) % 360f;
        // Lifts the negative remainders into 0..360, so the -90 from -π reads 270.
        return degrees < 0f ? degrees + 360f : degrees;
    }

    /// <summary>A script facing as an object's.</summary>
    public static float FromScriptFacing(float degrees) => (degrees - 90f) * (MathF.PI / 180f);

    /// <summary>The unit vector of a script facing, as AngleToVector gives it.</summary>
    public static Vector3 FacingVector(float facing)
    {
        // No normalising is needed, because cosine and sine take any angle. For example, 450 gives
        // the same vector as 90.
        float radians = facing * (MathF.PI / 180f);
        // The vector is flat on the ground plane. A facing of 90 gives about (0, 1, 0) and 0 gives
        // (1, 0, 0).
        return new Vector3(MathF.Cos(radians), MathF.Sin(radians), 0f);
    }

    /// <summary>The script facing of a vector, as VectorToAngle gives it: 0..360.</summary>
    public static float FacingFromVector(Vector3 vector)
    {
        // Atan2 ignores Z and answers in -180..180. For example, (0, -1) gives -90 and (-1, 0)
        // gives 180.
        float degrees = MathF.Atan2(vector.Y, vector.X) * (180f / MathF.PI);
        // The -90 from (0, -1) becomes 270, so the result lands in 0..360 like ToScriptFacing's.
        return degrees < 0f ? degrees + 360f : degrees;
    }

    /// <summary>
    /// Wraps a ScriptLocation as a Location-typed engine value, so script code can only pass it
    /// back to builtins that unwrap it with GetEngine.
    /// </summary>
    private static EngineResult Location(ScriptLocation location) =>
        EngineResult.Of(ScriptValue.FromEngine(NwType.Location, location));

    /// <summary>
    /// The stored facing is already in script degrees. This is why every builtin that applies a
    /// location to an object calls FromScriptFacing first.
    /// </summary>
    private static ScriptLocation LocationOf(GameObject obj) =>
        new(obj.Position, ToScriptFacing(obj.Facing), obj.AreaId);

    /// <summary>
    /// The lambdas keep `w` for as long as the registry holds them. The registry is returned so
    /// further Register* calls can chain.
    /// </summary>
    public static EngineFunctionRegistry RegisterWorld(this EngineFunctionRegistry r, GameWorld w)
    {
        // ---- objects ----

        r.Register("GetModule", _ => EngineResult.OfObject(w.Module.Id));
        // If there is no leader, LiveObject gets null and the script receives an invalid object.
        r.Register("GetFirstPC", _ => ScriptArgs.LiveObject(w.Leader));
        // The second argument picks which tagged match is wanted: 0 is the first, 1 the next, and
        // so on. GetNearestObjectByTag walks the same index below.
        r.Register("GetObjectByTag", c => ScriptArgs.LiveObject(w.FindByTag(c.GetString(0), c.GetInt(1))));
        // The object must both resolve and not be flagged Destroyed. An object still awaiting
        // removal therefore already reads as invalid.
        r.Register("GetIsObjectValid", c => ScriptArgs.Bool(ScriptArgs.ObjectArg(w, c, 0) is { Destroyed: false }));
        // A missing object reads as the empty tag, not as an error.
        r.Register("GetTag", c => EngineResult.Of(ScriptArgs.ObjectArg(w, c, 0)?.Tag ?? ""));
        // OBJECT_TYPE_INVALID for a missing object.
        r.Register("GetObjectType", c => EngineResult.Of(ScriptArgs.ObjectArg(w, c, 0) is { } o ? GameWorld.ObjectTypeBit(o) : 32767));
        // The area is looked up through the world rather than trusting AreaId. A stale area id
        // therefore answers Invalid, not a dead id.
        r.Register("GetArea", c => EngineResult.OfObject(
            ScriptArgs.ObjectArg(w, c, 0) is { } o && w.Get(o.AreaId) is { } area ? area.Id : Invalid));
        // The position is the object's full Vector3, Z included. Missing objects read as the
        // origin.
        r.Register("GetPosition", c => EngineResult.Of(ScriptArgs.ObjectArg(w, c, 0)?.Position ?? Vector3.Zero));
        // Converts the object's radians to script degrees. A missing object reads 0.
        r.Register("GetFacing", c => EngineResult.Of(ScriptArgs.ObjectArg(w, c, 0) is { } o ? ToScriptFacing(o.Facing) : 0f));
        // Turns the caller, not an argument. The script decides which object turns by running the
        // call under that object's caller, for example through AssignCommand.
        r.Register("SetFacing", c =>
        {
            // Converts script degrees back to object radians before either branch applies them.
            float facing = FromScriptFacing(c.GetFloat(0));
            // A creature turns through SnapFacing, so its own facing logic sees the change. Other
            // objects only get the field written.
            if (w.Get(c.Caller) is CreatureObject creature) creature.SnapFacing(facing);
            else if (w.Get(c.Caller) is { } obj) obj.Facing = facing;
            // Answers Void, even when the caller no longer resolves and nothing turned.
            return EngineResult.Void;
        });
        // Distances are measured on the ground plane; objects in two areas are 0 apart.
        r.Register("GetDistanceBetween", c =>
            EngineResult.Of(ScriptArgs.ObjectArg(w, c, 0) is { } a && ScriptArgs.ObjectArg(w, c, 1) is { } b && a.AreaId == b.AreaId
                ? GameGeometry.Distance2D(a.Position, b.Position) : 0f));
        // Unlike GetDistanceBetween, this answers -1 when the caller or target is missing or in
        // another area. A script can therefore tell "apart" from "touching".
        r.Register("GetDistanceToObject", c =>
            EngineResult.Of(w.Get(c.Caller) is { } self && ScriptArgs.ObjectArg(w, c, 0) is { } o && self.AreaId == o.AreaId
                ? GameGeometry.Distance2D(self.Position, o.Position) : -1f));
        // The destruction is posted as an event, not done at once. Argument 1 is the delay, and
        // arguments 2 and 3 go into ScriptedDestroy.
        r.Register("DestroyObject", c =>
        {
            // Only objects not already flagged Destroyed get an event. A second DestroyObject on
            // the same object is dropped here.
            if (ScriptArgs.ObjectArg(w, c, 0) is { Destroyed: false } o)
                w.PostDestroyEvent(o, c.GetFloat(1), c.Caller, new ScriptedDestroy(c.GetInt(2) != 0, c.GetFloat(3)));
            // Nothing is answered to the script; it only learns of the removal when the object
            // later stops resolving.
            return EngineResult.Void;
        });

        // The controlled character is the one a script sees as the PC, as GetFirstPC gives it.
        r.Register("GetIsPC", c => ScriptArgs.Bool(ScriptArgs.ObjectArg(w, c, 0) is { } o && o == w.Leader));
        // HitPointsOf gives a (current, maximum) pair or null. Objects without hit points, and
        // missing objects, both read 0.
        r.Register("GetCurrentHitPoints", c =>
            EngineResult.Of(ScriptArgs.ObjectArg(w, c, 0) is { } o ? GameWorld.HitPointsOf(o)?.Item1 ?? 0 : 0));
        // Reads the second item of the same pair as GetCurrentHitPoints.
        r.Register("GetMaxHitPoints", c =>
            EngineResult.Of(ScriptArgs.ObjectArg(w, c, 0) is { } o ? GameWorld.HitPointsOf(o)?.Item2 ?? 0 : 0));
        // Through the base, so a save keeps it; a PC's maximum comes from its level records.
        r.Register("SetMaxHitPoints", c =>
        {
            // The out value that SetMaxHitPointsThroughBase gives back is discarded. The script
            // gets Void whatever happened.
            if (ScriptArgs.CreatureArg(w, c, 0) is { } creature) LevelRules.SetMaxHitPointsThroughBase(w.Data, creature, c.GetInt(1), out _);
            return EngineResult.Void;
        });
        // Death is decided by GameWorld.IsDeadObject, not by reading hit points here.
        r.Register("GetIsDead", c => ScriptArgs.Bool(ScriptArgs.ObjectArg(w, c, 0) is { } o && GameWorld.IsDeadObject(o)));
        // Non-plot types and missing objects read false.
        r.Register("GetPlotFlag", c => ScriptArgs.Bool(ScriptArgs.ObjectArg(w, c, 0) is { } o && GameWorld.IsPlot(o)));
        // Only creatures, situated objects and items carry a Plot flag. Any other type, and a
        // missing object, falls through the switch unchanged.
        r.Register("SetPlotFlag", c =>
        {
            // Any nonzero argument counts as true, so 5 sets the flag just as 1 does.
            bool plot = c.GetInt(1) != 0;
            switch (ScriptArgs.ObjectArg(w, c, 0))
            {
                // If CreatureObject derived from SituatedObject, case order would matter, because
                // the first matching case wins.
                case CreatureObject creature: creature.Plot = plot; break;
                case SituatedObject situated: situated.Plot = plot; break;
                case ItemObject item: item.Plot = plot; break;
            }
            // Answers Void whichever case was taken.
            return EngineResult.Void;
        });
        // A missing object reads false, the same as a non-commandable one.
        r.Register("GetCommandable", c => ScriptArgs.Bool(ScriptArgs.ObjectArg(w, c, 0) is { Commandable: true }));
        // The flag comes first and the object second, which is the reverse of most setters here.
        r.Register("SetCommandable", c =>
        {
            // Clearing Commandable makes every Action* builtin below that checks `Commandable:
            // true` ignore that object as caller.
            if (ScriptArgs.ObjectArg(w, c, 1) is { } o) o.Commandable = c.GetInt(0) != 0;
            // Answers Void even when argument 1 named no object.
            return EngineResult.Void;
        });
        // By OBJECT_TYPE_*: a creature goes to a safe spot near the location; any other type
        // answers the invalid object.
        r.Register("CreateObject", c =>
        {
            // Without a location there is nothing to place, so the script gets the invalid object
            // before the template is read.
            if (c.GetEngine(2) is not ScriptLocation l) return ScriptArgs.LiveObject(null);
            // The template is passed unchanged to whichever spawner the type picks.
            string template = c.GetString(1);
            // Converted once and shared by every branch of the switch.
            float facing = FromScriptFacing(l.Facing);
            // Type 1 spawns a creature, 2 puts an item on the floor, 32 a waypoint, 64 a placeable
            // and 128 a store. Any other value, such as 3, yields null. Only the creature is moved
            // to a SafeLocation sized by its template; the others use the exact position.
            return ScriptArgs.LiveObject(c.GetInt(0) switch
            {
                1 => AreaPopulator.SpawnCreature(w, template,
                    w.SafeLocation(l.Position, AreaPopulator.CreatureSize(w, template), null), facing),
                2 => FloorItems.Create(w, template, l.Position, facing),
                32 => AreaPopulator.SpawnWaypoint(w, template, l.Position, facing),
                64 => AreaPopulator.SpawnPlaceable(w, template, l.Position, facing),
                128 => AreaPopulator.SpawnStore(w, template, l.Position, facing),
                _ => null,
            });
        });
        // The nth (from 1) nearest other object with the tag in the target's area.
        r.Register("GetNearestObjectByTag", c =>
        {
            // Argument 1 is the object to measure from. Without it, no search is made.
            if (ScriptArgs.ObjectArg(w, c, 1) is not { } from) return ScriptArgs.LiveObject(null);
            // Collects every candidate first, because the nth nearest needs them all sorted.
            var found = new List<GameObject>();
            // Walks FindByTag from index 0 upward until it answers null, which is the same
            // indexing GetObjectByTag exposes.
            for (int i = 0; w.FindByTag(c.GetString(0), i) is { } o; i++)
                if (o != from && o.AreaId == from.AreaId) found.Add(o);
            // Sorts by ground-plane distance from `from`. List.Sort isn't stable, so equally
            // distant matches can come back in either order.
            found.Sort((a, b) => GameGeometry.Distance2D(a.Position, from.Position).CompareTo(GameGeometry.Distance2D(b.Position, from.Position)));
            // The nth argument counts from 1. For example, 1 takes index 0. An n of 0 or one
            // beyond the count gives index -1 or past the end, and ElementAtOrDefault answers
            // null.
            return ScriptArgs.LiveObject(found.ElementAtOrDefault(c.GetInt(2) - 1));
        });
        // The persistent object, the OBJECT_TYPE_* bits and the zone.
        r.Register("GetFirstInPersistentObject", c => ScriptArgs.LiveObject(w.ObjectInPersistent(true, c.GetObject(0), c.GetInt(1), c.GetInt(2))));
        // Same call as GetFirstInPersistentObject with `false`. The world keeps the iteration
        // position between the two.
        r.Register("GetNextInPersistentObject", c => ScriptArgs.LiveObject(w.ObjectInPersistent(false, c.GetObject(0), c.GetInt(1), c.GetInt(2))));
        // Takes no index; the world picks the waypoint.
        r.Register("GetWaypointByTag", c => ScriptArgs.LiveObject(w.GetWaypointByTag(c.GetString(0))));
        // Missing objects read -1.
        r.Register("GetStandardFaction", c => EngineResult.Of(ScriptArgs.ObjectArg(w, c, 0) is { } o ? w.FactionIdOf(o) : -1));
        // Only creatures can change faction; other object types are ignored.
        r.Register("ChangeToStandardFaction", c =>
        {
            // The faction number is handed to JoinFaction without any range check here.
            if (ScriptArgs.CreatureArg(w, c, 0) is { } creature) w.JoinFaction(creature, c.GetInt(1));
            // Answers Void either way.
            return EngineResult.Void;
        });

        // ---- locations ----

        r.Register("GetLocation", c => ScriptArgs.ObjectArg(w, c, 0) is { } o
            ? Location(LocationOf(o)) : Location(new ScriptLocation(Vector3.Zero, 0f, Invalid)));
        // Arguments come as area, position, facing. The facing is stored as given in script
        // degrees, unnormalised, so 450 stays 450 until it is applied.
        r.Register("Location", c => Location(new ScriptLocation(c.GetVector(1), c.GetFloat(2), c.GetObject(0))));
        // A non-location argument reads as the origin.
        r.Register("GetPositionFromLocation", c =>
            EngineResult.Of(c.GetEngine(0) is ScriptLocation l ? l.Position : Vector3.Zero));
        // Answers the stored script degrees unchanged, so a facing built with Location(…, 450)
        // reads back 450.
        r.Register("GetFacingFromLocation", c => EngineResult.Of(c.GetEngine(0) is ScriptLocation l ? l.Facing : 0f));
        // Like GetArea, the area id is confirmed through the world, so a location in an unloaded
        // or missing area answers Invalid.
        r.Register("GetAreaFromLocation", c =>
            EngineResult.OfObject(c.GetEngine(0) is ScriptLocation l && w.Get(l.Area) is { } area ? area.Id : Invalid));
        // Unlike GetDistanceBetween, this never compares areas, so two locations in different
        // areas still get a distance.
        r.Register("GetDistanceBetweenLocations", c =>
            EngineResult.Of(c.GetEngine(0) is ScriptLocation a && c.GetEngine(1) is ScriptLocation b
                ? GameGeometry.Distance2D(a.Position, b.Position) : 0f));

        // ---- commands ----

        // The assigned command runs once the running script is done, with the target as its caller.
        r.Register("AssignCommand", c =>
        {
            // Scheduled with zero delay, so the command waits for the scheduler instead of running
            // inside this script. The closure's caller is rebound to the target, which is also
            // passed as the owner of the scheduled entry.
            if (c.GetAction(1) is { } closure) w.Schedule(0f, closure.WithCaller(c.GetObject(0)), c.GetObject(0));
            // A non-action second argument is silently ignored.
            return EngineResult.Void;
        });
        // Unlike AssignCommand, the closure keeps the caller it was captured with. The running
        // caller is passed as the scheduled entry's owner.
        r.Register("DelayCommand", c =>
        {
            // The delay is the first argument and is passed unchecked, so a negative or zero delay
            // goes to Schedule as given.
            if (c.GetAction(1) is { } closure) w.Schedule(c.GetFloat(0), closure, c.Caller);
            // Answers Void whether or not anything was scheduled.
            return EngineResult.Void;
        });
        // Wraps the closure as an ordinary queued action, so it runs only after everything already
        // in the caller's queue.
        r.Register("ActionDoCommand", c =>
        {
            // Non-commandable callers don't queue, and the closure is dropped.
            if (w.Get(c.Caller) is { Commandable: true } self && c.GetAction(0) is { } closure)
                self.Actions.AddLast(new DoCommandAction(closure));
            // Answers Void in both cases.
            return EngineResult.Void;
        });
        // Goes through the world rather than clearing Actions directly. It also ignores
        // Commandable, so a non-commandable caller is still cleared.
        r.Register("ClearAllActions", c =>
        {
            // Only acts when the caller still resolves to an object.
            if (w.Get(c.Caller) is { } self) w.ClearAllActions(self);
            // Answers Void.
            return EngineResult.Void;
        });
        // The script variable holds for the run and reads back through GetRunScriptVar; -1 when not given.
        r.Register("ExecuteScript", c =>
        {
            // Saves the enclosing run's value so that nested ExecuteScript calls each see their
            // own variable.
            int outer = w.RunScriptVar;
            // The third argument is optional. With only two arguments, GetRunScriptVar inside the
            // run reads -1.
            w.RunScriptVar = c.ArgumentCount > 2 ? c.GetInt(2) : -1;
            // Runs synchronously, with argument 1 as the caller, before this builtin returns.
            w.RunScript(c.GetString(0), c.GetObject(1));
            // Restores the outer value after the inner script finishes, so the calling script
            // reads its own value again.
            w.RunScriptVar = outer;
            // Answers Void.
            return EngineResult.Void;
        });
        // Reads whatever value is current. Outside any ExecuteScript run, that is whatever was
        // last restored.
        r.Register("GetRunScriptVar", _ => EngineResult.Of(w.RunScriptVar));
        // Queues a wait of the given duration behind the caller's existing actions.
        r.Register("ActionWait", c =>
        {
            // Non-commandable callers are skipped.
            if (w.Get(c.Caller) is { Commandable: true } self) self.Actions.AddLast(new WaitAction(c.GetFloat(0)));
            // Answers Void.
            return EngineResult.Void;
        });
        // Both animation builtins share ScriptPlayAnimation and differ only in the final flag:
        // false here, true for PlayAnimation.
        r.Register("ActionPlayAnimation", c =>
        {
            // Arguments are the animation number and then two floats, all passed through
            // unchanged. Commandable isn't checked.
            if (w.Get(c.Caller) is { } self) w.ScriptPlayAnimation(self, c.GetInt(0), c.GetFloat(1), c.GetFloat(2), false);
            // Answers Void.
            return EngineResult.Void;
        });
        // The same call as ActionPlayAnimation with the final flag true.
        r.Register("PlayAnimation", c =>
        {
            // Commandable isn't checked here either.
            if (w.Get(c.Caller) is { } self) w.ScriptPlayAnimation(self, c.GetInt(0), c.GetFloat(1), c.GetFloat(2), true);
            // Answers Void.
            return EngineResult.Void;
        });
        // Unlike the other Action* builtins, the queueing is left to the world, and this lambda
        // doesn't check Commandable itself.
        r.Register("ActionMoveToObject", c =>
        {
            // The caller must be a creature. The target can be any live object.
            if (ScriptArgs.CallerCreature(w, c) is { } self && ScriptArgs.ObjectArg(w, c, 0) is { } target)
                w.QueueMoveToObject(self, target, c.GetInt(1) != 0, c.GetFloat(2));
            // Answers Void.
            return EngineResult.Void;
        });
        // Queues a walk to the location's position. The location's facing and area are ignored.
        r.Register("ActionMoveToLocation", c =>
        {
            // Needs a commandable creature caller and a real location. Otherwise nothing is
            // queued.
            if (ScriptArgs.CallerCreature(w, c) is { Commandable: true } self && c.GetEngine(0) is ScriptLocation l)
            {
                // A heartbeat's walk to a random spot around the leader is an escort move.
                var move = new MoveAction(l.Position, c.GetInt(1) != 0, 0f);
                // The move is built before it is queued so the escort tracker can register this
                // exact action object with the caller and target point.
                w.Escorts.Recognise(c.Caller, l.Position, move);
                // Queued last, behind whatever the creature is already doing.
                self.Actions.AddLast(move);
            }
            // Answers Void.
            return EngineResult.Void;
        });
        // The float argument goes straight into FollowOwnerAction.
        r.Register("ActionFollowOwner", c =>
        {
            // Only a commandable creature caller is given the follow.
            if (ScriptArgs.CallerCreature(w, c) is { Commandable: true } self) self.Actions.AddLast(new FollowOwnerAction(c.GetFloat(0)));
            // Answers Void.
            return EngineResult.Void;
        });
        // The jump aims at the target's position when queued. The target is also passed along, and
        // argument 1 sets lineBack. The facing is null, so no facing comes from here.
        r.Register("ActionJumpToObject", c =>
        {
            // Both a commandable creature caller and a live target are required.
            if (ScriptArgs.CallerCreature(w, c) is { Commandable: true } self && ScriptArgs.ObjectArg(w, c, 0) is { } target)
                self.Actions.AddLast(new JumpAction(target.Position, null, lineBack: c.GetInt(1) != 0, target: target));
            // Answers Void.
            return EngineResult.Void;
        });
        // Unlike ActionJumpToObject, the location's facing is converted and passed, so the
        // creature also turns.
        r.Register("ActionJumpToLocation", c =>
        {
            // Requires a commandable creature caller and a real location.
            if (ScriptArgs.CallerCreature(w, c) is { Commandable: true } self && c.GetEngine(0) is ScriptLocation l)
                self.Actions.AddLast(new JumpAction(l.Position, FromScriptFacing(l.Facing)));
            // Answers Void.
            return EngineResult.Void;
        });
        // The jump goes ahead of anything queued.
        r.Register("JumpToLocation", c =>
        {
            // No Commandable check, so this jump reaches even a creature whose queue refuses
            // Action* orders.
            if (ScriptArgs.CallerCreature(w, c) is { } self && c.GetEngine(0) is ScriptLocation l)
                self.Actions.AddFirst(new JumpAction(l.Position, FromScriptFacing(l.Facing)));
            // Answers Void.
            return EngineResult.Void;
        });
        // Goes ahead of the queue like JumpToLocation, but aims at the target's position and
        // passes the target and lineBack on.
        r.Register("JumpToObject", c =>
        {
            // Also has no Commandable check.
            if (ScriptArgs.CallerCreature(w, c) is { } self && ScriptArgs.ObjectArg(w, c, 0) is { } target)
                self.Actions.AddFirst(new JumpAction(target.Position, null, lineBack: c.GetInt(1) != 0, target: target));
            // Answers Void.
            return EngineResult.Void;
        });
        // The three integer arguments after the target are handed to the world unchanged.
        r.Register("CutsceneAttack", c =>
        {
            // Requires a creature caller and any live target. Commandable isn't checked.
            if (ScriptArgs.CallerCreature(w, c) is { } self && ScriptArgs.ObjectArg(w, c, 0) is { } target)
                w.CutsceneAttack(self, target, c.GetInt(1), c.GetInt(2), c.GetInt(3));
            // Answers Void.
            return EngineResult.Void;
        });

        // Only a DoorObject target is accepted, because Get<DoorObject> gives nothing for a
        // placeable.
        r.Register("ActionOpenDoor", c =>
        {
            // A commandable caller of any object type may queue this, not just a creature.
            if (w.Get(c.Caller) is { Commandable: true } self && w.Get<DoorObject>(c.GetObject(0)) is { } door)
                self.Actions.AddLast(new ObjectDoorAction(door, true));
            // Answers Void.
            return EngineResult.Void;
        });
        // The same as ActionOpenDoor with the flag false.
        r.Register("ActionCloseDoor", c =>
        {
            // Requires a commandable caller and a door target.
            if (w.Get(c.Caller) is { Commandable: true } self && w.Get<DoorObject>(c.GetObject(0)) is { } door)
                self.Actions.AddLast(new ObjectDoorAction(door, false));
            // Answers Void.
            return EngineResult.Void;
        });
        // Unlike the door actions, any live object is accepted as the target.
        r.Register("ActionLockObject", c =>
        {
            // Requires a commandable caller.
            if (w.Get(c.Caller) is { Commandable: true } self && ScriptArgs.ObjectArg(w, c, 0) is { } target)
                self.Actions.AddLast(new LockAction(target));
            // Answers Void.
            return EngineResult.Void;
        });
        // The caller turns toward the point when its turn in the queue comes.
        r.Register("SetFacingPoint", c =>
        {
            // The direction is worked out now from the creature's current position. If it moves
            // before the action runs, it still turns to the angle computed here.
            if (ScriptArgs.CallerCreature(w, c) is { Commandable: true } self)
                self.Actions.AddLast(new FaceAction(GameGeometry.FacingOf(c.GetVector(0) - self.Position)));
            // Answers Void.
            return EngineResult.Void;
        });
        // Queues the string reference number, so the bark waits its turn in the queue.
        r.Register("ActionBarkString", c =>
        {
            // Only a commandable caller queues the bark.
            if (w.Get(c.Caller) is { Commandable: true } self) self.Actions.AddLast(new BarkStringAction(c.GetInt(0)));
            // Answers Void.
            return EngineResult.Void;
        });
        // The action carries no arguments.
        r.Register("ActionResumeConversation", c =>
        {
            // Only a commandable caller queues it.
            if (w.Get(c.Caller) is { Commandable: true } self) self.Actions.AddLast(new ResumeConversationAction());
            // Answers Void.
            return EngineResult.Void;
        });
        // The object to talk to, the dialog, private, the conversation type, whether to ignore the
        // start range, up to six participants the dialog may play without, then whether the leader
        // speaks for the party; the arguments after those are not read.
        r.Register("ActionStartConversation", c =>
        {
            // A non-commandable caller, or a talk target that doesn't resolve, ends the call
            // before any of the party settings below are touched.
            if (w.Get(c.Caller) is not { Commandable: true } self || ScriptArgs.ObjectArg(w, c, 0) is not { } other)
                return EngineResult.Void;
            // The constructor order differs from the argument order. It takes dialog (1), target,
            // ignore-range (4), private (2) and type (3).
            self.Actions.AddLast(new StartConversationAction(c.GetString(1), other.Id, c.GetInt(4) != 0, c.GetInt(2) != 0, c.GetInt(3)));
            // The world is told a conversation is pending as soon as it is queued, not when the
            // action runs.
            w.NoteConversationQueued();
            // Reads arguments 5 through 10 only, and only as many as were passed. A call with 7
            // arguments reads 5 and 6.
            for (int i = 5; i < Math.Min(c.ArgumentCount, 11); i++)
                if (c.GetString(i) is { Length: > 0 } name) w.ConversationIgnoredObjects.Add(name);
            // Written only when argument 11 was given. Otherwise the world keeps its previous
            // ConversationUseLeader.
            if (c.ArgumentCount > 11) w.ConversationUseLeader = c.GetInt(11) != 0;
            // Answers Void.
            return EngineResult.Void;
        });

        // ---- events ----

        r.Register("EventUserDefined", c =>
            EngineResult.Of(ScriptValue.FromEngine(NwType.Event, new ScriptEvent(c.GetInt(0)))));
        // The event argument's engine type picks the path. A user-defined event signals its
        // number, a spell-cast event goes to SpellCastAt, and any other value is ignored.
        r.Register("SignalEvent", c =>
        {
            // Without a live target, no event of either kind is sent.
            if (ScriptArgs.ObjectArg(w, c, 0) is { } target)
            {
                // Only the number is taken from the user event value; the value itself isn't kept.
                if (c.GetEngine(1) is ScriptEvent user) w.SignalUserDefined(target, user.UserDefinedNumber);
                else if (c.GetEngine(1) is SpellCastAtEvent spell) w.SpellCastAt(target, spell);
            }
            // Answers Void.
            return EngineResult.Void;
        });
        // Reads the running event's context, so outside a user-defined event it reports whatever
        // the context holds.
        r.Register("GetUserDefinedEventNumber", _ => EngineResult.Of(w.CurrentEvent.UserDefinedEventNumber));
        // The caller's own records: a trigger's or area's last enterer stands for its clicker too.
        r.Register("GetEnteringObject", c => ScriptArgs.LiveObject(w.Get(w.Get(c.Caller)?.LastEntered ?? Invalid)));
        // Reads the same LastEntered field as GetEnteringObject. A missing caller looks up
        // Invalid.
        r.Register("GetClickingObject", c => ScriptArgs.LiveObject(w.Get(w.Get(c.Caller)?.LastEntered ?? Invalid)));
        // Uses the caller's LastExited record.
        r.Register("GetExitingObject", c => ScriptArgs.LiveObject(w.Get(w.Get(c.Caller)?.LastExited ?? Invalid)));
        // Uses the caller's LastUsedBy record.
        r.Register("GetLastUsedBy", c => ScriptArgs.LiveObject(w.Get(w.Get(c.Caller)?.LastUsedBy ?? Invalid)));
        // Uses the caller's LastDisturber record.
        r.Register("GetLastDisturbed", c => ScriptArgs.LiveObject(w.Get(w.Get(c.Caller)?.LastDisturber ?? Invalid)));
        // Uses the caller's LastDisturbedItem record.
        r.Register("GetInventoryDisturbItem", c => ScriptArgs.LiveObject(w.Get(w.Get(c.Caller)?.LastDisturbedItem ?? Invalid)));
        // A missing caller reads 0.
        r.Register("GetInventoryDisturbType", c => EngineResult.Of(w.Get(c.Caller)?.LastDisturbType ?? 0));
        // The running event's own context.
        r.Register("GetLastOpenedBy", _ => ScriptArgs.LiveObject(w.Get(w.CurrentEvent.LastOpenedBy)));
        // These read CurrentEvent, so they answer for whichever event is running now, not for the
        // caller's stored records.
        r.Register("GetLastClosedBy", _ => ScriptArgs.LiveObject(w.Get(w.CurrentEvent.LastClosedBy)));
        r.Register("GetLastKiller", _ => ScriptArgs.LiveObject(w.Get(w.CurrentEvent.LastKiller)));
        r.Register("GetBlockingDoor", _ => ScriptArgs.LiveObject(w.Get(w.CurrentEvent.BlockingDoor)));
        r.Register("GetLastSpeaker", _ => ScriptArgs.LiveObject(w.Get(w.CurrentEvent.LastSpeaker)));
        // Answers a number, not an object.
        r.Register("GetListenPatternNumber", _ => EngineResult.Of(w.CurrentEvent.ListenPatternNumber));
        r.Register("GetLastPerceived", _ => ScriptArgs.LiveObject(w.Get(w.CurrentEvent.LastPerceived)));
        // The four perception flags describe only the event being handled.
        r.Register("GetLastPerceptionSeen", _ => ScriptArgs.Bool(w.CurrentEvent.PerceptionSeen));
        r.Register("GetLastPerceptionHeard", _ => ScriptArgs.Bool(w.CurrentEvent.PerceptionHeard));
        r.Register("GetLastPerceptionVanished", _ => ScriptArgs.Bool(w.CurrentEvent.PerceptionVanished));
        r.Register("GetLastPerceptionInaudible", _ => ScriptArgs.Bool(w.CurrentEvent.PerceptionInaudible));
        // The target, then the perceiver: its perception list as it stands.
        r.Register("GetObjectSeen", c => ScriptArgs.Bool(ScriptArgs.CreatureArg(w, c, 1) is { } perceiver
            && ScriptArgs.ObjectArg(w, c, 0) is { } o && GameWorld.SeenBy(perceiver, o)));
        // Looks the target up by id in the perceiver's perception list. A target not in the list
        // reads the entry's default.
        r.Register("GetObjectHeard", c => ScriptArgs.Bool(ScriptArgs.CreatureArg(w, c, 1) is { } perceiver
            && ScriptArgs.ObjectArg(w, c, 0) is { } o && perceiver.Perception.GetValueOrDefault(o.Id).Heard));
        // The item, item-from, item-lost and lost-by values come from the running event's context.
        r.Register("GetModuleItemAcquired", _ => ScriptArgs.LiveObject(w.Get(w.CurrentEvent.ItemAcquired)));
        r.Register("GetModuleItemAcquiredFrom", _ => ScriptArgs.LiveObject(w.Get(w.CurrentEvent.ItemAcquiredFrom)));
        r.Register("GetModuleItemLost", _ => ScriptArgs.LiveObject(w.Get(w.CurrentEvent.ItemLost)));
        r.Register("GetModuleItemLostBy", _ => ScriptArgs.LiveObject(w.Get(w.CurrentEvent.ItemLostBy)));
        // Parameters 1 to 5; any other index reads 0.
        r.Register("GetScriptParameter", c =>
            EngineResult.Of(c.GetInt(0) is >= 1 and <= 5 and var i ? w.CurrentEvent.ScriptParameters[i - 1] : 0));
        // A single string parameter. There is no index as there is for the numeric ones.
        r.Register("GetScriptStringParameter", _ => EngineResult.Of(w.CurrentEvent.ScriptStringParameter));

        // ---- locals: booleans and numbers by index, within the game's table sizes ----

        r.Register("GetLocalBoolean", c =>
            ScriptArgs.Bool(ScriptArgs.ObjectArg(w, c, 0) is { } o && o.LocalBooleans.GetValueOrDefault(c.GetInt(1))));
        // Writes are bounded by this game's boolean table size. Reads aren't checked; an unset
        // index reads false.
        r.Register("SetLocalBoolean", c =>
        {
            // A negative or too-large index is rejected below, not clamped.
            int index = c.GetInt(1);
            // The table size comes from the install's game, so the same index can be valid in one
            // game and dropped in another.
            if (ScriptArgs.ObjectArg(w, c, 0) is { } o && index >= 0 && index < LocalTable.Booleans(w.Data.Install.Game))
                o.LocalBooleans[index] = c.GetInt(2) != 0;
            // Answers Void even when the write was dropped.
            return EngineResult.Void;
        });
        // A number is stored as a signed byte and read back unsigned: -1 reads 255.
        r.Register("GetLocalNumber", c =>
            EngineResult.Of(ScriptArgs.ObjectArg(w, c, 0) is { } o ? o.LocalNumbers.GetValueOrDefault(c.GetInt(1)) & 255 : 0));
        // Only the low byte is kept. For example, 200 is stored as -56 and reads back 200, while
        // 300 keeps only its low byte and reads 44.
        r.Register("SetLocalNumber", c =>
        {
            // The index is range-checked below against LocalTable.Numbers.
            int index = c.GetInt(1);
            // Out-of-range indexes and missing objects make the write a no-op.
            if (ScriptArgs.ObjectArg(w, c, 0) is { } o && index >= 0 && index < LocalTable.Numbers(w.Data.Install.Game))
                o.LocalNumbers[index] = (sbyte)c.GetInt(2);
            // Answers Void.
            return EngineResult.Void;
        });

        // ---- globals ----

        r.Register("GetGlobalBoolean", c => ScriptArgs.Bool(w.Globals.GetBoolean(c.GetString(0))));
        // All global storage and name handling belong to w.Globals; these lambdas only move
        // arguments in and out.
        r.Register("SetGlobalBoolean", c => { w.Globals.SetBoolean(c.GetString(0), c.GetInt(1) != 0); return EngineResult.Void; });
        r.Register("GetGlobalNumber", c => EngineResult.Of(w.Globals.GetNumber(c.GetString(0))));
        r.Register("SetGlobalNumber", c => { w.Globals.SetNumber(c.GetString(0), c.GetInt(1)); return EngineResult.Void; });
        // Increment and Decrement take the step as their second argument.
        r.Register("IncrementGlobalNumber", c => { w.Globals.IncrementNumber(c.GetString(0), c.GetInt(1)); return EngineResult.Void; });
        r.Register("DecrementGlobalNumber", c => { w.Globals.DecrementNumber(c.GetString(0), c.GetInt(1)); return EngineResult.Void; });
        r.Register("GetGlobalString", c => EngineResult.Of(w.Globals.GetString(c.GetString(0))));
        // Answers Void.
        r.Register("SetGlobalString", c => { w.Globals.SetString(c.GetString(0), c.GetString(1)); return EngineResult.Void; });
        // A stored location keeps no area; it reads back in the current one.
        r.Register("GetGlobalLocation", c =>
        {
            // The facing is kept as a direction vector, not an angle.
            var (position, facing) = w.Globals.GetLocation(c.GetString(0));
            // FacingVector and FacingFromVector round-trip, so a stored 90 reads about 90 again. A
            // stored 450 reads 90. With no current area, the location carries Invalid.
            return Location(new ScriptLocation(position, FacingFromVector(facing), w.Area?.Id ?? Invalid));
        });
        // Stores position and direction only. The location's area is dropped.
        r.Register("SetGlobalLocation", c =>
        {
            // A non-location argument stores nothing.
            if (c.GetEngine(1) is ScriptLocation l) w.Globals.SetLocation(c.GetString(0), l.Position, FacingVector(l.Facing));
            // Answers Void.
            return EngineResult.Void;
        });

        // ---- doors and placeables ----

        r.Register("GetLocked", c => ScriptArgs.Bool(ScriptArgs.ObjectArg(w, c, 0) switch
        {
            DoorObject door => door.Locked,
            PlaceableObject placeable => placeable.Locked,
            _ => false,
        }));
        // The setter goes through DebugCommands.SetLocked for any object type. The getter only
        // recognises doors and placeables.
        r.Register("SetLocked", c =>
        {
            // A missing object is ignored.
            if (ScriptArgs.ObjectArg(w, c, 0) is { } o) DebugCommands.SetLocked(o, c.GetInt(1) != 0);
            // Answers Void.
            return EngineResult.Void;
        });
        // Only doors and placeables have an open state. Anything else reads closed.
        r.Register("GetIsOpen", c => ScriptArgs.Bool(ScriptArgs.ObjectArg(w, c, 0) switch
        {
            DoorObject door => door.IsOpen,
            PlaceableObject placeable => placeable.IsOpen,
            _ => false,
        }));

        // ---- items ----

        // The template, the object, the stack size and, where declared, whether to hide the message.
        r.Register("CreateItemOnObject", c => ScriptArgs.ObjectArg(w, c, 1) is { } owner
            ? ScriptArgs.LiveObject(w.CreateItemOnObject(c.GetString(0), c.GetInt(2), owner, c.ArgumentCount > 3 && c.GetInt(3) != 0))
            : ScriptArgs.LiveObject(null));
        // At once: the item leaves its holder for the receiver's inventory.
        r.Register("GiveItem", c =>
        {
            // The item must be an ItemObject, and the receiver any live object.
            if (w.Get<ItemObject>(c.GetObject(0)) is { } item && ScriptArgs.ObjectArg(w, c, 1) is { } to)
            {
                // The previous holder is read before Detach so that it can still be passed to
                // AddToInventory as the source.
                var from = w.Get(item.Possessor);
                // Removes the item from its current holder first, so it is never in two
                // inventories at once.
                ItemRules.Detach(item, w);
                // The second flag is true only when the receiver is a creature. The last argument
                // is the holder found above.
                ItemRules.AddToInventory(item, to, false, to is CreatureObject, true, true, from);
            }
            // Answers Void.
            return EngineResult.Void;
        });
        // Only a give into a container is an action the world carries.
        r.Register("ActionGiveItem", c =>
        {
            // The receiver must be a placeable. Any other target makes the call do nothing.
            if (ScriptArgs.CallerCreature(w, c) is { } self && w.Get<ItemObject>(c.GetObject(0)) is { } item
                && w.Get<PlaceableObject>(c.GetObject(1)) is { } container)
                w.AddGiveItemAction(self, item, container, 0);
            // Answers Void.
            return EngineResult.Void;
        });
        // Carried items first, then the equipped ones; tags match in any case.
        r.Register("GetItemPossessedBy", c =>
        {
            // Can be null. InventoryOf's result is null-conditioned, and the equipment step only
            // runs for a creature.
            var owner = ScriptArgs.ObjectArg(w, c, 0);
            // The tag is compared in Tagged below.
            string tag = c.GetString(1);
            // Destroyed items never match, even if still listed.
            bool Tagged(ItemObject i) => !i.Destroyed && i.Tag.Equals(tag, StringComparison.OrdinalIgnoreCase);
            // Equipment is searched only when the inventory search answers null, whether there is
            // no inventory or no match.
            return ScriptArgs.LiveObject(ItemRules.InventoryOf(owner)?.FirstOrDefault(Tagged)
                ?? (owner as CreatureObject)?.Equipment.Values.FirstOrDefault(Tagged));
        });
        // A missing item, or one whose Possessor doesn't resolve, gives the invalid object.
        r.Register("GetItemPossessor", c => ScriptArgs.LiveObject(w.Get(w.Get<ItemObject>(c.GetObject(0))?.Possessor ?? Invalid)));
        // A missing item reads 0.
        r.Register("GetItemStackSize", c => EngineResult.Of(w.Get<ItemObject>(c.GetObject(0))?.StackSize ?? 0));
        // `== true` turns the null from a missing item into false.
        r.Register("GetItemHasItemProperty", c =>
            ScriptArgs.Bool(w.Get<ItemObject>(c.GetObject(0))?.HasItemPropertyForScript(c.GetInt(1)) == true));
        // The slot number comes first and the creature second.
        r.Register("GetItemInSlot", c =>
            ScriptArgs.LiveObject(ScriptArgs.CreatureArg(w, c, 1)?.Equipment.GetValueOrDefault(c.GetInt(0))));
        // Argument 1 is the slot and argument 2 the instant flag.
        r.Register("ActionEquipItem", c =>
        {
            // Requires a creature caller. Commandable isn't checked.
            if (ScriptArgs.CallerCreature(w, c) is { } self && w.Get<ItemObject>(c.GetObject(0)) is { } item)
                w.AddEquipItemAction(self, item, c.GetInt(1), instant: c.GetInt(2) != 0);
            // Answers Void.
            return EngineResult.Void;
        });
        // Argument 1 is the instant flag.
        r.Register("ActionUnequipItem", c =>
        {
            // Requires a creature caller and an item.
            if (ScriptArgs.CallerCreature(w, c) is { } self && w.Get<ItemObject>(c.GetObject(0)) is { } item)
                w.AddUnequipItemAction(self, item, instant: c.GetInt(1) != 0);
            // Answers Void.
            return EngineResult.Void;
        });
        // The template and the location; the item lies on the floor there.
        r.Register("CreateItemOnFloor", c => ScriptArgs.LiveObject(c.GetEngine(1) is ScriptLocation l
            ? FloorItems.Create(w, c.GetString(0), l.Position, FromScriptFacing(l.Facing)) : null));
        // Argument 1 is passed as a flag into the melee choice.
        r.Register("ActionEquipMostDamagingMelee", c =>
        {
            // Only creature callers choose a weapon.
            if (ScriptArgs.CallerCreature(w, c) is { } self)
                WeaponChoice.EquipMostDamagingMelee(w, self, ScriptArgs.ObjectArg(w, c, 0)!, c.GetInt(1) != 0);
            // Answers Void.
            return EngineResult.Void;
        });
        // The ranged choice takes no flag.
        r.Register("ActionEquipMostDamagingRanged", c =>
        {
            // Only creature callers choose a weapon.
            if (ScriptArgs.CallerCreature(w, c) is { } self) WeaponChoice.EquipMostDamagingRanged(w, self, ScriptArgs.ObjectArg(w, c, 0)!);
            // Answers Void.
            return EngineResult.Void;
        });

        // ---- gold, experience and journal ----

        r.Register("GetGold", c => EngineResult.Of(ScriptArgs.CreatureArg(w, c, 0) is { } creature ? w.GoldOf(creature) : 0));
        // The credits notification is raised only when AddGoldWithFeedback answers nonzero, and it
        // carries that answer rather than the requested amount.
        r.Register("GiveGoldToCreature", c =>
        {
            // The amount is argument 1 and is passed unchanged, so a negative grant goes through
            // AddGoldWithFeedback as a negative change.
            if (ScriptArgs.CreatureArg(w, c, 0) is { } creature && w.AddGoldWithFeedback(creature, c.GetInt(1)) is var given and not 0)
                w.Notify(NotificationType.Credits, given);
            // Answers Void.
            return EngineResult.Void;
        });
        // The argument order is reversed from GiveGoldToCreature: the amount is argument 0 and the
        // creature argument 1.
        r.Register("TakeGoldFromCreature", c =>
        {
            // The amount is negated, so taking 50 passes -50. Its nonzero answer is what the
            // notification carries.
            if (ScriptArgs.CreatureArg(w, c, 1) is { } creature && w.AddGoldWithFeedback(creature, -c.GetInt(0)) is var taken and not 0)
                w.Notify(NotificationType.Credits, taken);
            // Answers Void.
            return EngineResult.Void;
        });
        // Non-creatures and missing objects read 0.
        r.Register("GetXP", c => EngineResult.Of(ScriptArgs.CreatureArg(w, c, 0)?.Experience ?? 0));
        // Sets the amount through the world rather than writing Experience directly.
        r.Register("SetXP", c =>
        {
            // Only creatures are accepted.
            if (ScriptArgs.CreatureArg(w, c, 0) is { } creature) w.SetExperience(creature, c.GetInt(1));
            // Answers Void.
            return EngineResult.Void;
        });
        // A party member's award is the party's, with the plot-XP notification.
        r.Register("GiveXPToCreature", c =>
        {
            // Non-creatures get nothing.
            if (ScriptArgs.CreatureArg(w, c, 0) is not { } creature) return EngineResult.Void;
            // The amount is used by both branches below.
            int amount = c.GetInt(1);
            // An outsider gets the award on its own through AwardExperience.
            if (!w.IsPartyMember(creature)) w.AwardExperience(creature, amount, XpSource.Script);
            else
            {
                // Only a positive award is announced. The party award below still runs for zero or
                // negative amounts.
                if (amount > 0) w.NotifyPlotXp(amount, XpSource.Script);
                // The whole party gets the amount, not just the named member.
                w.AddPartyXP(amount, XpSource.Script);
            }
            // Answers Void.
            return EngineResult.Void;
        });
        // The plot.2da row of that label gives its xp at the whole percent, rounded up as
        // NodePlotXP rounds; an unknown label gives nothing.
        r.Register("GivePlotXP", c =>
        {
            // The plot table is read on every call, with no caching here.
            var plots = w.Data.Get2DA("plot");
            // Worked in long so the product can't overflow, and rounded up by +99. For example, xp
            // 150 at 50 gives 7599/100 = 75, and xp 15 at 10 gives 249/100 = 2. A missing xp cell
            // counts as 0.
            if (plots.Find("label", c.GetString(0)) is { } row
                && ((long)(plots.GetInt(row, "xp") ?? 0) * c.GetInt(1) + 99) / 100 is var xp and > 0)
            {
                // Cast back to int. Unlike GiveXPToCreature, the party award is made first and
                // then announced, with the extra true flag.
                w.AddPartyXP((int)xp, XpSource.Plot, true);
                // Runs only when the rounded xp is positive, so a 0 or negative percentage awards
                // and shows nothing.
                w.NotifyPlotXp((int)xp, XpSource.Plot);
            }
            // Answers Void.
            return EngineResult.Void;
        });
        r.Register("AddJournalQuestEntry", c =>
        {
            // Argument 2 becomes a flag.
            w.AddJournalQuestEntry(c.GetString(0), c.GetInt(1), c.GetInt(2) != 0);
            // Answers Void.
            return EngineResult.Void;
        });
        // Removes the entry by its tag alone.
        r.Register("RemoveJournalQuestEntry", c => { w.RemoveJournalQuestEntry(c.GetString(0)); return EngineResult.Void; });
        // Reads the state from the world's journal.
        r.Register("GetJournalEntry", c => EngineResult.Of(w.Journal.StateOf(c.GetString(0))));
        // Reads from the journal table, not the player's journal, so it answers whether or not the
        // quest has been started.
        r.Register("GetJournalQuestExperience", c => EngineResult.Of(w.JournalTable.QuestExperience(c.GetString(0))));
        // Answers whether the world showed the level-up screen.
        r.Register("ShowLevelUpGUI", _ => ScriptArgs.Bool(w.ShowLevelUpGui()));

        // ---- conversation and text ----

        r.Register("BeginConversation", c => w.Get(c.Caller) is { } self
            ? ScriptArgs.Bool(w.BeginConversation(self, c.GetString(0), c.GetObject(1))) : ScriptArgs.Bool(false));
        // Delivered through the world at once. It isn't queued, and Commandable isn't checked.
        r.Register("SpeakString", c =>
        {
            // The integer argument is passed unchanged to SpeakString.
            if (w.Get(c.Caller) is { } self) w.SpeakString(self, c.GetString(0), c.GetInt(1));
            // Answers Void.
            return EngineResult.Void;
        });
        // The token number and text are stored by the world.
        r.Register("SetCustomToken", c => { w.SetCustomToken(c.GetInt(0), c.GetString(1)); return EngineResult.Void; });
        // Shows the string reference over the object named by argument 0.
        r.Register("DisplayFeedBackText", c =>
        {
            // Only a live object gets feedback text.
            if (ScriptArgs.ObjectArg(w, c, 0) is { } o) w.DisplayFeedbackText(o, c.GetInt(1));
            // Answers Void.
            return EngineResult.Void;
        });

        // Null outside a conversation, which gives the invalid object.
        r.Register("GetPCSpeaker", _ => ScriptArgs.LiveObject(w.Conversation?.DialogPc));
        // A missing object reads false.
        r.Register("IsInConversation", c => ScriptArgs.Bool(ScriptArgs.ObjectArg(w, c, 0) is { } o && Conversation.IsInConversation(o)));
        // No bark while a conversation runs; an invalid speaker barks as the module, out of range.
        r.Register("BarkString", c =>
        {
            // Barks when there is no conversation or the conversation has Ended. A speaker that
            // doesn't resolve falls back to w.Module.
            if (w.Conversation is not { Ended: false }) w.BarkStrRef(ScriptArgs.ObjectArg(w, c, 0) ?? w.Module, c.GetInt(1));
            // Answers Void.
            return EngineResult.Void;
        });
        // Ignored when no conversation runs.
        r.Register("SetDialogPlaceableCamera", c => { w.Conversation?.SetPlaceableCamera(c.GetInt(0)); return EngineResult.Void; });
        // Forwarded to the world unchanged.
        r.Register("CancelPostDialogCharacterSwitch", _ => { w.CancelPostDialogCharacterSwitch(); return EngineResult.Void; });
        // Argument 1 becomes the lock flag for a live object.
        r.Register("SetLockOrientationInDialog", c =>
        {
            // Missing objects are ignored.
            if (ScriptArgs.ObjectArg(w, c, 0) is { } o) w.SetLockOrientationInDialog(o, c.GetInt(1) != 0);
            // Answers Void.
            return EngineResult.Void;
        });
        // Follows the same pattern as the orientation lock, for head-follow.
        r.Register("SetLockHeadFollowInDialog", c =>
        {
            // Missing objects are ignored.
            if (ScriptArgs.ObjectArg(w, c, 0) is { } o) w.SetLockHeadFollowInDialog(o, c.GetInt(1) != 0);
            // Answers Void.
            return EngineResult.Void;
        });

        // ---- party ----

        r.Register("IsNPCPartyMember", c => ScriptArgs.Bool(w.IsNpcPartyMember(c.GetInt(0))));
        // The party builtins pass slot numbers straight to the world and answer its booleans.
        r.Register("RemoveNPCFromPartyToBase", c => ScriptArgs.Bool(w.RemoveNpcFromPartyToBase(c.GetInt(0))));
        r.Register("SetPartyLeader", c => ScriptArgs.Bool(w.ScriptSetPartyLeader(c.GetInt(0))));
        // The creature is argument 1. A non-creature answers false without calling AddPartyMember.
        r.Register("AddPartyMember", c =>
            ScriptArgs.Bool(ScriptArgs.CreatureArg(w, c, 1) is { } creature && w.AddPartyMember(c.GetInt(0), creature)));
        r.Register("RemovePartyMember", c => ScriptArgs.Bool(w.RemovePartyMember(c.GetInt(0))));
        // Reuses the creature's own TemplateResRef along with the creature itself.
        r.Register("AddAvailableNPCByObject", c => ScriptArgs.Bool(ScriptArgs.CreatureArg(w, c, 1) is { } creature
            && w.MakeNpcAvailable(c.GetInt(0), creature.TemplateResRef, creature)));
        // Only the template is passed.
        r.Register("AddAvailableNPCByTemplate", c => ScriptArgs.Bool(w.MakeNpcAvailable(c.GetInt(0), c.GetString(1))));
        // Answers the world's boolean.
        r.Register("RemoveAvailableNPC", c => ScriptArgs.Bool(w.RemoveAvailableNpc(c.GetInt(0))));
        // A non-creature argument is ignored.
        r.Register("SetAvailableNPCId", c =>
        {
            // Takes a slot and a creature.
            if (ScriptArgs.CreatureArg(w, c, 1) is { } creature) w.SetAvailableNpcId(c.GetInt(0), creature);
            // Answers Void.
            return EngineResult.Void;
        });
        // The location's facing is converted into radians for the spawn.
        r.Register("SpawnAvailableNPC", c => ScriptArgs.LiveObject(c.GetEngine(1) is ScriptLocation l
            ? w.SpawnAvailableNpc(c.GetInt(0), l.Position, FromScriptFacing(l.Facing)) : null));
        // Asks only whether the slot key exists. Its Selectable value isn't consulted.
        r.Register("IsAvailableCreature", c => ScriptArgs.Bool(w.Party.Available.ContainsKey(c.GetInt(0))));
        // Passes the object unchecked, possibly null.
        r.Register("IsObjectPartyMember", c => ScriptArgs.Bool(w.IsPartyMember(ScriptArgs.ObjectArg(w, c, 0))));
        // Index 0 is the leader.
        r.Register("GetPartyMemberByIndex", c => ScriptArgs.LiveObject(w.PartyMembers.ElementAtOrDefault(c.GetInt(0))));
        // Counts the same collection that GetPartyMemberByIndex indexes. An out-of-range index
        // answers null.
        r.Register("GetPartyMemberCount", _ => EngineResult.Of(w.PartyMembers.Count));
        // Requests the selection screen with three arguments.
        r.Register("ShowPartySelectionGUI", c =>
        {
            // Forwarded unchanged.
            w.RequestPartySelection(c.GetString(0), c.GetInt(1), c.GetInt(2));
            // Answers Void.
            return EngineResult.Void;
        });
        // Answers the world's boolean.
        r.Register("SwitchPlayerCharacter", c => ScriptArgs.Bool(w.SwitchPlayerCharacter(c.GetInt(0))));
        // Any nonzero argument turns solo mode on.
        r.Register("SetSoloMode", c => { w.SetSoloMode(c.GetInt(0) != 0); return EngineResult.Void; });
        // Reads influence for the given slot.
        r.Register("GetInfluence", c => EngineResult.Of(w.GetInfluence(c.GetInt(0))));
        // Set replaces the value, while ModifyInfluence below passes a change.
        r.Register("SetInfluence", c => { w.SetInfluence(c.GetInt(0), c.GetInt(1)); return EngineResult.Void; });
        // The change is forwarded unchanged.
        r.Register("ModifyInfluence", c => { w.ModifyInfluence(c.GetInt(0), c.GetInt(1)); return EngineResult.Void; });
        // Answers the world's boolean.
        r.Register("AddAvailablePUPByTemplate", c => ScriptArgs.Bool(w.AddAvailablePupByTemplate(c.GetInt(0), c.GetString(1))));
        // A missing object answers false without asking the world.
        r.Register("AddAvailablePUPByObject", c =>
            ScriptArgs.Bool(ScriptArgs.ObjectArg(w, c, 1) is { } o && w.AddAvailablePupByObject(c.GetInt(0), o)));
        // Takes two slot numbers.
        r.Register("AssignPUP", c => ScriptArgs.Bool(w.AssignPup(c.GetInt(0), c.GetInt(1))));
        // The final false is fixed here.
        r.Register("SpawnAvailablePUP", c => ScriptArgs.LiveObject(c.GetEngine(1) is ScriptLocation l
            ? w.SpawnAvailablePup(c.GetInt(0), l.Position, FromScriptFacing(l.Facing), false) : null));
        // May pass a null object to the world.
        r.Register("AddPartyPuppet", c => ScriptArgs.Bool(w.AddPartyPuppet(c.GetInt(0), ScriptArgs.ObjectArg(w, c, 1))));
        // A null object is passed on as is.
        r.Register("GetPUPOwner", c => ScriptArgs.LiveObject(w.PupOwnerOf(ScriptArgs.ObjectArg(w, c, 0))));
        // Takes the mode only.
        r.Register("SetPlayerRestrictMode", c => { w.SetRestrictMode(c.GetInt(0)); return EngineResult.Void; });
        // A missing object reads 0.
        r.Register("GetPlayerRestrictMode", c =>
            EngineResult.Of(ScriptArgs.ObjectArg(w, c, 0) is { } o ? w.PlayerRestrictModeFor(o) : 0));
        // Any object with a slot other than PartyTable.NoSlot counts as a puppet.
        r.Register("GetIsPuppet", c => ScriptArgs.Bool(w.PupSlotOf(ScriptArgs.ObjectArg(w, c, 0)) != PartyTable.NoSlot));
        // Forwarded with no arguments.
        r.Register("RebuildPartyTable", _ => { w.RebuildPartyTable(); return EngineResult.Void; });
        // May pass a null object.
        r.Register("SavePUPByObject", c => { w.SavePupByObject(c.GetInt(0), ScriptArgs.ObjectArg(w, c, 1)); return EngineResult.Void; });
        // Selectability is stored on the available entry; a slot that isn't available has none.
        r.Register("SetNPCSelectability", c =>
        {
            // TryGetValue means the setting is skipped for a slot that has no available entry.
            if (w.Party.Available.TryGetValue(c.GetInt(0), out var entry)) entry.Selectable = c.GetInt(1) != 0;
            // Answers Void.
            return EngineResult.Void;
        });
        // Stores the raw integer, not a flag.
        r.Register("DisableMap", c => { w.Party.DisableMap = c.GetInt(0); return EngineResult.Void; });

        // ---- area, screen and module ----

        r.Register("SetAreaFogColor", c =>
        {
            // The colour comes from arguments 1 to 3 as a Vector3.
            w.SetAreaFogColor(new Vector3(c.GetFloat(1), c.GetFloat(2), c.GetFloat(3)));
            // Answers Void.
            return EngineResult.Void;
        });
        // Arguments are two floats, then a colour from arguments 2 to 4.
        r.Register("SetGlobalFadeIn", c =>
        {
            // The colour is built from arguments 2 to 4.
            w.SetGlobalFadeIn(c.GetFloat(0), c.GetFloat(1), new Vector3(c.GetFloat(2), c.GetFloat(3), c.GetFloat(4)));
            // Answers Void.
            return EngineResult.Void;
        });
        // Uses the same argument layout as the fade-in, but goes through RaiseFade with true.
        r.Register("SetGlobalFadeOut", c =>
        {
            // The colour is built from arguments 2 to 4.
            w.RaiseFade(true, c.GetFloat(0), c.GetFloat(1), new Vector3(c.GetFloat(2), c.GetFloat(3), c.GetFloat(4)));
            // Answers Void.
            return EngineResult.Void;
        });
        // Forwarded with no arguments.
        r.Register("SetFadeUntilScript", _ => { w.SetFadeUntilScript(); return EngineResult.Void; });
        // The effect number is argument 0.
        r.Register("EnableVideoEffect", c => { w.ScriptEnableVideoEffect(c.GetInt(0)); return EngineResult.Void; });
        // Takes no argument.
        r.Register("DisableVideoEffect", _ => { w.ScriptDisableVideoEffect(); return EngineResult.Void; });
        // The module, the waypoint, then up to six movies; empty names are no movies.
        r.Register("StartNewModule", c =>
        {
            // Built before the call, so the world gets only non-empty names.
            var movies = new List<string>();
            // Reads at most arguments 2 through 7, and only as many as were passed.
            for (int i = 2; i < Math.Min(c.ArgumentCount, 8); i++)
                if (c.GetString(i) is { Length: > 0 } movie) movies.Add(movie);
            // Module, waypoint, then the movie list, which may be empty.
            w.StartNewModule(c.GetString(0), c.GetString(1), movies);
            // Answers Void.
            return EngineResult.Void;
        });
        // The flag is argument 0.
        r.Register("EndGame", c => { w.RequestEndGame(c.GetInt(0) != 0); return EngineResult.Void; });
        // Sets the cut-off as the world's current time plus the given span, so a later call
        // replaces an earlier one rather than extending it.
        r.Register("NoClicksFor", c => { w.NoClicksUntil = w.Time + c.GetFloat(0); return EngineResult.Void; });
        // Forwarded unchanged.
        r.Register("SetInputClass", c => { w.SetInputClass(c.GetInt(0)); return EngineResult.Void; });
        // Reads the world's flag.
        r.Register("GetAreaUnescapable", _ => ScriptArgs.Bool(w.AreaUnescapable));
        // Any nonzero argument sets it.
        r.Register("SetAreaUnescapable", c => { w.AreaUnescapable = c.GetInt(0) != 0; return EngineResult.Void; });
        // Answers the world's current sub-screen value.
        r.Register("GetSubScreenID", _ => EngineResult.Of(w.SubScreen));
        // Served by the game after this frame.
        r.Register("DoSinglePlayerAutoSave", _ => { w.Autosave.RequestScriptAutosave(); return EngineResult.Void; });
        // The module's time of day at the world's time.
        r.Register("GetTimeHour", _ => EngineResult.Of(w.ModuleClock.GetHour(ModuleClock.WorldMs(w.Time))));
        // Like GetTimeHour, each time part is read at the world's time converted by
        // ModuleClock.WorldMs.
        r.Register("GetTimeMinute", _ => EngineResult.Of(w.ModuleClock.GetMinute(ModuleClock.WorldMs(w.Time))));
        r.Register("GetTimeSecond", _ => EngineResult.Of(w.ModuleClock.GetSecond(ModuleClock.WorldMs(w.Time))));
        r.Register("GetTimeMillisecond", _ => EngineResult.Of(w.ModuleClock.GetMillisecond(ModuleClock.WorldMs(w.Time))));
        // Takes hour, minute, second and millisecond.
        r.Register("SetTime", c =>
        {
            // The current world time is passed so the clock can anchor the new time of day to this
            // moment.
            w.ModuleClock.SetTime(c.GetInt(0), c.GetInt(1), c.GetInt(2), c.GetInt(3), ModuleClock.WorldMs(w.Time));
            // Answers Void.
            return EngineResult.Void;
        });
        // Returned for chaining after every family member is registered.
        return r;
    }
}
