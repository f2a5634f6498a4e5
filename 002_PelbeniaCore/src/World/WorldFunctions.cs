using System.Numerics;
using Pelbenia.Core.Scripting;

namespace Pelbenia.Core.World;

/// <summary>
/// The world's own builtins: objects and locations, the command queue (AssignCommand,
/// DelayCommand, the Action* orders), events and their context, locals and globals, and the
/// party, conversation, fade and module calls the world carries out. Registered after the basics
/// and before every other family. A script facing is in degrees, 0 along +X and
/// counter-clockwise; an object's in radians, 0 along +Y.
/// </summary>
public static class WorldFunctions
{
    private const uint Invalid = 0x7F000000u;

    /// <summary>An object's facing as a script reads it, in 0..360.</summary>
    public static float ToScriptFacing(float facing)
    {
        float degrees = (facing * (180f / MathF.PI) + 90f) % 360f;
        return degrees < 0f ? degrees + 360f : degrees;
    }

    /// <summary>A script facing as an object's.</summary>
    public static float FromScriptFacing(float degrees) => (degrees - 90f) * (MathF.PI / 180f);

    /// <summary>The unit vector of a script facing, as AngleToVector gives it.</summary>
    public static Vector3 FacingVector(float facing)
    {
        float radians = facing * (MathF.PI / 180f);
        return new Vector3(MathF.Cos(radians), MathF.Sin(radians), 0f);
    }

    /// <summary>The script facing of a vector, as VectorToAngle gives it: 0..360.</summary>
    public static float FacingFromVector(Vector3 vector)
    {
        float degrees = MathF.Atan2(vector.Y, vector.X) * (180f / MathF.PI);
        return degrees < 0f ? degrees + 360f : degrees;
    }

    private static EngineResult Location(ScriptLocation location) =>
        EngineResult.Of(ScriptValue.FromEngine(NwType.Location, location));

    private static ScriptLocation LocationOf(GameObject obj) =>
        new(obj.Position, ToScriptFacing(obj.Facing), obj.AreaId);

    public static EngineFunctionRegistry RegisterWorld(this EngineFunctionRegistry r, GameWorld w)
    {
        // ---- objects ----

        r.Register("GetModule", _ => EngineResult.OfObject(w.Module.Id));
        r.Register("GetFirstPC", _ => ScriptArgs.LiveObject(w.Leader));
        r.Register("GetObjectByTag", c => ScriptArgs.LiveObject(w.FindByTag(c.GetString(0), c.GetInt(1))));
        r.Register("GetIsObjectValid", c => ScriptArgs.Bool(ScriptArgs.ObjectArg(w, c, 0) is { Destroyed: false }));
        r.Register("GetTag", c => EngineResult.Of(ScriptArgs.ObjectArg(w, c, 0)?.Tag ?? ""));
        // OBJECT_TYPE_INVALID for a missing object.
        r.Register("GetObjectType", c => EngineResult.Of(ScriptArgs.ObjectArg(w, c, 0) is { } o ? GameWorld.ObjectTypeBit(o) : 32767));
        r.Register("GetArea", c => EngineResult.OfObject(
            ScriptArgs.ObjectArg(w, c, 0) is { } o && w.Get(o.AreaId) is { } area ? area.Id : Invalid));
        r.Register("GetPosition", c => EngineResult.Of(ScriptArgs.ObjectArg(w, c, 0)?.Position ?? Vector3.Zero));
        r.Register("GetFacing", c => EngineResult.Of(ScriptArgs.ObjectArg(w, c, 0) is { } o ? ToScriptFacing(o.Facing) : 0f));
        r.Register("SetFacing", c =>
        {
            float facing = FromScriptFacing(c.GetFloat(0));
            if (w.Get(c.Caller) is CreatureObject creature) creature.SnapFacing(facing);
            else if (w.Get(c.Caller) is { } obj) obj.Facing = facing;
            return EngineResult.Void;
        });
        // Distances are measured on the ground plane; objects in two areas are 0 apart.
        r.Register("GetDistanceBetween", c =>
            EngineResult.Of(ScriptArgs.ObjectArg(w, c, 0) is { } a && ScriptArgs.ObjectArg(w, c, 1) is { } b && a.AreaId == b.AreaId
                ? GameGeometry.Distance2D(a.Position, b.Position) : 0f));
        r.Register("GetDistanceToObject", c =>
            EngineResult.Of(w.Get(c.Caller) is { } self && ScriptArgs.ObjectArg(w, c, 0) is { } o && self.AreaId == o.AreaId
                ? GameGeometry.Distance2D(self.Position, o.Position) : -1f));
        r.Register("DestroyObject", c =>
        {
            if (ScriptArgs.ObjectArg(w, c, 0) is { Destroyed: false } o)
                w.PostDestroyEvent(o, c.GetFloat(1), c.Caller, new ScriptedDestroy(c.GetInt(2) != 0, c.GetFloat(3)));
            return EngineResult.Void;
        });

        // ---- locations ----

        r.Register("GetLocation", c => ScriptArgs.ObjectArg(w, c, 0) is { } o
            ? Location(LocationOf(o)) : Location(new ScriptLocation(Vector3.Zero, 0f, Invalid)));
        r.Register("Location", c => Location(new ScriptLocation(c.GetVector(1), c.GetFloat(2), c.GetObject(0))));
        r.Register("GetPositionFromLocation", c =>
            EngineResult.Of(c.GetEngine(0) is ScriptLocation l ? l.Position : Vector3.Zero));
        r.Register("GetFacingFromLocation", c => EngineResult.Of(c.GetEngine(0) is ScriptLocation l ? l.Facing : 0f));
        r.Register("GetAreaFromLocation", c =>
            EngineResult.OfObject(c.GetEngine(0) is ScriptLocation l && w.Get(l.Area) is { } area ? area.Id : Invalid));
        r.Register("GetDistanceBetweenLocations", c =>
            EngineResult.Of(c.GetEngine(0) is ScriptLocation a && c.GetEngine(1) is ScriptLocation b
                ? GameGeometry.Distance2D(a.Position, b.Position) : 0f));

        // ---- commands ----

        // The assigned command runs once the running script is done, with the target as its caller.
        r.Register("AssignCommand", c =>
        {
            if (c.GetAction(1) is { } closure) w.Schedule(0f, closure, c.GetObject(0));
            return EngineResult.Void;
        });
        r.Register("DelayCommand", c =>
        {
            if (c.GetAction(1) is { } closure) w.Schedule(c.GetFloat(0), closure, c.Caller);
            return EngineResult.Void;
        });
        r.Register("ActionDoCommand", c =>
        {
            if (w.Get(c.Caller) is { Commandable: true } self && c.GetAction(0) is { } closure)
                self.Actions.AddLast(new DoCommandAction(closure));
            return EngineResult.Void;
        });
        r.Register("ClearAllActions", c =>
        {
            if (w.Get(c.Caller) is { } self) w.ClearAllActions(self);
            return EngineResult.Void;
        });
        r.Register("ExecuteScript", c =>
        {
            w.RunScript(c.GetString(0), c.GetObject(1));
            return EngineResult.Void;
        });
        r.Register("ActionWait", c =>
        {
            if (w.Get(c.Caller) is { Commandable: true } self) self.Actions.AddLast(new WaitAction(c.GetFloat(0)));
            return EngineResult.Void;
        });
        r.Register("ActionPlayAnimation", c =>
        {
            if (w.Get(c.Caller) is { } self) w.ScriptPlayAnimation(self, c.GetInt(0), c.GetFloat(1), c.GetFloat(2), false);
            return EngineResult.Void;
        });
        r.Register("PlayAnimation", c =>
        {
            if (w.Get(c.Caller) is { } self) w.ScriptPlayAnimation(self, c.GetInt(0), c.GetFloat(1), c.GetFloat(2), true);
            return EngineResult.Void;
        });
        r.Register("ActionMoveToObject", c =>
        {
            if (ScriptArgs.CallerCreature(w, c) is { } self && ScriptArgs.ObjectArg(w, c, 0) is { } target)
                w.QueueMoveToObject(self, target, c.GetInt(1) != 0, c.GetFloat(2));
            return EngineResult.Void;
        });
        r.Register("ActionMoveToLocation", c =>
        {
            if (ScriptArgs.CallerCreature(w, c) is { Commandable: true } self && c.GetEngine(0) is ScriptLocation l)
                self.Actions.AddLast(new MoveAction(l.Position, c.GetInt(1) != 0, 0f));
            return EngineResult.Void;
        });
        r.Register("ActionJumpToObject", c =>
        {
            if (ScriptArgs.CallerCreature(w, c) is { Commandable: true } self && ScriptArgs.ObjectArg(w, c, 0) is { } target)
                self.Actions.AddLast(new JumpAction(target.Position, null, lineBack: c.GetInt(1) != 0, target: target));
            return EngineResult.Void;
        });
        r.Register("ActionJumpToLocation", c =>
        {
            if (ScriptArgs.CallerCreature(w, c) is { Commandable: true } self && c.GetEngine(0) is ScriptLocation l)
                self.Actions.AddLast(new JumpAction(l.Position, FromScriptFacing(l.Facing)));
            return EngineResult.Void;
        });
        // The jump goes ahead of anything queued.
        r.Register("JumpToLocation", c =>
        {
            if (ScriptArgs.CallerCreature(w, c) is { } self && c.GetEngine(0) is ScriptLocation l)
                self.Actions.AddFirst(new JumpAction(l.Position, FromScriptFacing(l.Facing)));
            return EngineResult.Void;
        });
        r.Register("JumpToObject", c =>
        {
            if (ScriptArgs.CallerCreature(w, c) is { } self && ScriptArgs.ObjectArg(w, c, 0) is { } target)
                self.Actions.AddFirst(new JumpAction(target.Position, null, lineBack: c.GetInt(1) != 0, target: target));
            return EngineResult.Void;
        });
        r.Register("CutsceneAttack", c =>
        {
            if (ScriptArgs.CallerCreature(w, c) is { } self && ScriptArgs.ObjectArg(w, c, 0) is { } target)
                w.CutsceneAttack(self, target, c.GetInt(1), c.GetInt(2), c.GetInt(3));
            return EngineResult.Void;
        });

        // ---- events ----

        r.Register("EventUserDefined", c =>
            EngineResult.Of(ScriptValue.FromEngine(NwType.Event, new ScriptEvent(c.GetInt(0)))));
        r.Register("SignalEvent", c =>
        {
            if (ScriptArgs.ObjectArg(w, c, 0) is { } target)
            {
                if (c.GetEngine(1) is ScriptEvent user) w.SignalUserDefined(target, user.UserDefinedNumber);
                else if (c.GetEngine(1) is SpellCastAtEvent spell) w.SpellCastAt(target, spell);
            }
            return EngineResult.Void;
        });
        r.Register("GetUserDefinedEventNumber", _ => EngineResult.Of(w.CurrentEvent.UserDefinedEventNumber));
        // The caller's own records: a trigger's or area's last enterer stands for its clicker too.
        r.Register("GetEnteringObject", c => ScriptArgs.LiveObject(w.Get(w.Get(c.Caller)?.LastEntered ?? Invalid)));
        r.Register("GetClickingObject", c => ScriptArgs.LiveObject(w.Get(w.Get(c.Caller)?.LastEntered ?? Invalid)));
        r.Register("GetExitingObject", c => ScriptArgs.LiveObject(w.Get(w.Get(c.Caller)?.LastExited ?? Invalid)));
        r.Register("GetLastUsedBy", c => ScriptArgs.LiveObject(w.Get(w.Get(c.Caller)?.LastUsedBy ?? Invalid)));
        r.Register("GetLastDisturbed", c => ScriptArgs.LiveObject(w.Get(w.Get(c.Caller)?.LastDisturber ?? Invalid)));
        r.Register("GetInventoryDisturbItem", c => ScriptArgs.LiveObject(w.Get(w.Get(c.Caller)?.LastDisturbedItem ?? Invalid)));
        r.Register("GetInventoryDisturbType", c => EngineResult.Of(w.Get(c.Caller)?.LastDisturbType ?? 0));
        // The running event's own context.
        r.Register("GetLastOpenedBy", _ => ScriptArgs.LiveObject(w.Get(w.CurrentEvent.LastOpenedBy)));
        r.Register("GetLastClosedBy", _ => ScriptArgs.LiveObject(w.Get(w.CurrentEvent.LastClosedBy)));
        r.Register("GetLastKiller", _ => ScriptArgs.LiveObject(w.Get(w.CurrentEvent.LastKiller)));
        r.Register("GetBlockingDoor", _ => ScriptArgs.LiveObject(w.Get(w.CurrentEvent.BlockingDoor)));
        r.Register("GetLastSpeaker", _ => ScriptArgs.LiveObject(w.Get(w.CurrentEvent.LastSpeaker)));
        r.Register("GetListenPatternNumber", _ => EngineResult.Of(w.CurrentEvent.ListenPatternNumber));
        r.Register("GetLastPerceived", _ => ScriptArgs.LiveObject(w.Get(w.CurrentEvent.LastPerceived)));
        r.Register("GetLastPerceptionSeen", _ => ScriptArgs.Bool(w.CurrentEvent.PerceptionSeen));
        r.Register("GetLastPerceptionHeard", _ => ScriptArgs.Bool(w.CurrentEvent.PerceptionHeard));
        r.Register("GetLastPerceptionVanished", _ => ScriptArgs.Bool(w.CurrentEvent.PerceptionVanished));
        r.Register("GetLastPerceptionInaudible", _ => ScriptArgs.Bool(w.CurrentEvent.PerceptionInaudible));
        r.Register("GetModuleItemAcquired", _ => ScriptArgs.LiveObject(w.Get(w.CurrentEvent.ItemAcquired)));
        r.Register("GetModuleItemAcquiredFrom", _ => ScriptArgs.LiveObject(w.Get(w.CurrentEvent.ItemAcquiredFrom)));
        r.Register("GetModuleItemLost", _ => ScriptArgs.LiveObject(w.Get(w.CurrentEvent.ItemLost)));
        r.Register("GetModuleItemLostBy", _ => ScriptArgs.LiveObject(w.Get(w.CurrentEvent.ItemLostBy)));
        // Parameters 1 to 5; any other index reads 0.
        r.Register("GetScriptParameter", c =>
            EngineResult.Of(c.GetInt(0) is >= 1 and <= 5 and var i ? w.CurrentEvent.ScriptParameters[i - 1] : 0));
        r.Register("GetScriptStringParameter", _ => EngineResult.Of(w.CurrentEvent.ScriptStringParameter));

        // ---- locals: booleans and numbers by index, within the game's table sizes ----

        r.Register("GetLocalBoolean", c =>
            ScriptArgs.Bool(ScriptArgs.ObjectArg(w, c, 0) is { } o && o.LocalBooleans.GetValueOrDefault(c.GetInt(1))));
        r.Register("SetLocalBoolean", c =>
        {
            int index = c.GetInt(1);
            if (ScriptArgs.ObjectArg(w, c, 0) is { } o && index >= 0 && index < LocalTable.Booleans(w.Data.Install.Game))
                o.LocalBooleans[index] = c.GetInt(2) != 0;
            return EngineResult.Void;
        });
        // A number is stored as a signed byte and read back unsigned: -1 reads 255.
        r.Register("GetLocalNumber", c =>
            EngineResult.Of(ScriptArgs.ObjectArg(w, c, 0) is { } o ? o.LocalNumbers.GetValueOrDefault(c.GetInt(1)) & 255 : 0));
        r.Register("SetLocalNumber", c =>
        {
            int index = c.GetInt(1);
            if (ScriptArgs.ObjectArg(w, c, 0) is { } o && index >= 0 && index < LocalTable.Numbers(w.Data.Install.Game))
                o.LocalNumbers[index] = (sbyte)c.GetInt(2);
            return EngineResult.Void;
        });

        // ---- globals ----

        r.Register("GetGlobalBoolean", c => ScriptArgs.Bool(w.Globals.GetBoolean(c.GetString(0))));
        r.Register("SetGlobalBoolean", c => { w.Globals.SetBoolean(c.GetString(0), c.GetInt(1) != 0); return EngineResult.Void; });
        r.Register("GetGlobalNumber", c => EngineResult.Of(w.Globals.GetNumber(c.GetString(0))));
        r.Register("SetGlobalNumber", c => { w.Globals.SetNumber(c.GetString(0), c.GetInt(1)); return EngineResult.Void; });
        r.Register("IncrementGlobalNumber", c => { w.Globals.IncrementNumber(c.GetString(0), c.GetInt(1)); return EngineResult.Void; });
        r.Register("DecrementGlobalNumber", c => { w.Globals.DecrementNumber(c.GetString(0), c.GetInt(1)); return EngineResult.Void; });
        r.Register("GetGlobalString", c => EngineResult.Of(w.Globals.GetString(c.GetString(0))));
        r.Register("SetGlobalString", c => { w.Globals.SetString(c.GetString(0), c.GetString(1)); return EngineResult.Void; });
        // A stored location keeps no area; it reads back in the current one.
        r.Register("GetGlobalLocation", c =>
        {
            var (position, facing) = w.Globals.GetLocation(c.GetString(0));
            return Location(new ScriptLocation(position, FacingFromVector(facing), w.Area?.Id ?? Invalid));
        });
        r.Register("SetGlobalLocation", c =>
        {
            if (c.GetEngine(1) is ScriptLocation l) w.Globals.SetLocation(c.GetString(0), l.Position, FacingVector(l.Facing));
            return EngineResult.Void;
        });

        // ---- conversation and text ----

        r.Register("BeginConversation", c => w.Get(c.Caller) is { } self
            ? ScriptArgs.Bool(w.BeginConversation(self, c.GetString(0), c.GetObject(1))) : ScriptArgs.Bool(false));
        r.Register("SpeakString", c =>
        {
            if (w.Get(c.Caller) is { } self) w.SpeakString(self, c.GetString(0), c.GetInt(1));
            return EngineResult.Void;
        });
        r.Register("SetCustomToken", c => { w.SetCustomToken(c.GetInt(0), c.GetString(1)); return EngineResult.Void; });
        r.Register("DisplayFeedBackText", c =>
        {
            if (ScriptArgs.ObjectArg(w, c, 0) is { } o) w.DisplayFeedbackText(o, c.GetInt(1));
            return EngineResult.Void;
        });

        // ---- party ----

        r.Register("IsNPCPartyMember", c => ScriptArgs.Bool(w.IsNpcPartyMember(c.GetInt(0))));
        r.Register("RemoveNPCFromPartyToBase", c => ScriptArgs.Bool(w.RemoveNpcFromPartyToBase(c.GetInt(0))));
        r.Register("SetPartyLeader", c => ScriptArgs.Bool(w.ScriptSetPartyLeader(c.GetInt(0))));

        // ---- area, screen and module ----

        r.Register("SetAreaFogColor", c =>
        {
            w.SetAreaFogColor(new Vector3(c.GetFloat(1), c.GetFloat(2), c.GetFloat(3)));
            return EngineResult.Void;
        });
        r.Register("SetGlobalFadeIn", c =>
        {
            w.SetGlobalFadeIn(c.GetFloat(0), c.GetFloat(1), new Vector3(c.GetFloat(2), c.GetFloat(3), c.GetFloat(4)));
            return EngineResult.Void;
        });
        r.Register("SetGlobalFadeOut", c =>
        {
            w.RaiseFade(true, c.GetFloat(0), c.GetFloat(1), new Vector3(c.GetFloat(2), c.GetFloat(3), c.GetFloat(4)));
            return EngineResult.Void;
        });
        r.Register("SetFadeUntilScript", _ => { w.SetFadeUntilScript(); return EngineResult.Void; });
        r.Register("EnableVideoEffect", c => { w.ScriptEnableVideoEffect(c.GetInt(0)); return EngineResult.Void; });
        r.Register("DisableVideoEffect", _ => { w.ScriptDisableVideoEffect(); return EngineResult.Void; });
        // The module, the waypoint, then up to six movies; empty names are no movies.
        r.Register("StartNewModule", c =>
        {
            var movies = new List<string>();
            for (int i = 2; i < Math.Min(c.ArgumentCount, 8); i++)
                if (c.GetString(i) is { Length: > 0 } movie) movies.Add(movie);
            w.StartNewModule(c.GetString(0), c.GetString(1), movies);
            return EngineResult.Void;
        });
        return r;
    }
}
