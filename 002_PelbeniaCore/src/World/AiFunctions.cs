/*
 * Registers NWScript engine functions by name, each a lambda that closes over one game world and
 * reads its arguments from the call context by position. Most creature calls resolve argument 0
 * through ScriptArgs.CreatureArg and fall back to a default (0, -1, false, an invalid object or no
 * effect) when that yields null. PlaySound and ActionRandomWalk append an action to the caller's
 * queue, so their effect comes later, while the other calls read or write world, campaign or
 * creature state at once. Several names are registered as no-ops or fixed zeros.
 */
using System.Numerics;
using Pelbenia.Core.Scripting;

namespace Pelbenia.Core.World;

/// <summary>NWScript engine functions for the party-AI and creature scripts. They cover combat
/// styles and behaviour flags, line of sight, force point costs, alignment, and queued actions.</summary>
public static class AiFunctions
{
    public static EngineFunctionRegistry RegisterAi(this EngineFunctionRegistry r, GameWorld w)
    {
        // Reads through w.PartyStyles.ScriptStyle rather than the AiStyle field that SetNPCAIStyle
        // writes.
        r.Register("GetNPCAIStyle", c => { var o = ScriptArgs.CreatureArg(w, c, 0); return EngineResult.Of(o != null ? w.PartyStyles.ScriptStyle(o) : 0); });
        // The script int is cast to ushort before it is stored.
        r.Register("SetNPCAIStyle", c => { var o = ScriptArgs.CreatureArg(w, c, 0); if (o != null) o.AiStyle = (ushort)c.GetInt(1); return EngineResult.Void; });
        r.Register("SetHealTarget", c => { var o = ScriptArgs.CreatureArg(w, c, 0); if (o != null) o.HealTarget = c.GetObject(1); return EngineResult.Void; });
        r.Register("GetHealTarget", c => { var o = ScriptArgs.CreatureArg(w, c, 0); return EngineResult.OfObject(o?.HealTarget ?? ScriptObjects.Invalid); });
        r.Register("SetCreatureAILevel", _ => EngineResult.Void);
        r.Register("ResetCreatureAILevel", _ => EngineResult.Void);
        // True only when the creature exists and its action queue is non-null and holds at least
        // one action.
        r.Register("GetCombatActionsPending", c => { var o = ScriptArgs.CreatureArg(w, c, 0); return ScriptArgs.Bool(o?.Actions is { Count: > 0 }); });
        r.Register("SetKeepStealthInDialog", c => { w.Campaign.KeepStealthInDialog = c.GetInt(0); return EngineResult.Void; });
        r.Register("SetForceAlwaysUpdate", c => { var o = ScriptArgs.CreatureArg(w, c, 0); if (o != null) o.ForceAlwaysUpdate = c.GetInt(1) != 0; return EngineResult.Void; });
        // The flag is inverted: passing 0 sets WillNotRender, and any other value clears it.
        r.Register("EnableRendering", c => { var o = ScriptArgs.CreatureArg(w, c, 0); if (o != null) o.WillNotRender = c.GetInt(1) == 0; return EngineResult.Void; });
        // Only the current party leader can report true, and only while moving at a run.
        r.Register("IsRunning", c => { var o = ScriptArgs.CreatureArg(w, c, 0); return ScriptArgs.Bool(o != null && ReferenceEquals(o, w.Leader) && o.MovingAtRun); });
        r.Register("IsStealthed", c => { var o = ScriptArgs.CreatureArg(w, c, 0); return ScriptArgs.Bool(o?.StealthMode == true); });
        r.Register("GetSpellBaseForcePointCost", c => EngineResult.Of(AiBehaviours.SpellBaseForcePointCost(w.Data, c.GetInt(0))));
        r.Register("HasLineOfSight", c => ScriptArgs.Bool(w.HasLineOfSight(c.Caller, c.GetVector(0), c.GetVector(1), c.GetObject(2), c.GetObject(3))));
        // A null creature returns the zero vector and records nothing with the escort tracker.
        r.Register("GetRandomDestination", c =>
        {
            var o = ScriptArgs.CreatureArg(w, c, 0);
            if (o == null) return EngineResult.Of(Vector3.Zero);
            int kind = c.GetInt(1);
            var pos = w.RandomDestination(o, kind);
            // The chosen point is noted against both the caller and the creature before it is
            // returned.
            w.Escorts.NoteRandomDestination(c.Caller, o, pos);
            return EngineResult.Of(pos);
        });
        r.Register("GetIsDebilitated", c => { var o = ScriptArgs.CreatureArg(w, c, 0); return ScriptArgs.Bool(o != null && CharacterRules.IsDebilitated(w, o)); });
        // Formats the id as lowercase hex with no prefix, so an id of 255 gives ff.
        r.Register("ObjectToString", c => EngineResult.Of(c.GetObject(0).ToString("x"))); // hex form
        r.Register("GetUserActionsPending", _ => EngineResult.Of(0));
        r.Register("GetLastAttackAction", c => EngineResult.Of(ScriptArgs.CreatureArg(w, c, 0)?.LastAttackAction ?? 0));
        r.Register("GetLastCombatFeatUsed", c => EngineResult.Of(ScriptArgs.CreatureArg(w, c, 0)?.LastCombatFeatUsed ?? 0));
        r.Register("GetLastAttackResult", _ => EngineResult.Of(0));
        // Acts on the script's caller, not on an argument, and the sound is dropped when the
        // caller is missing or not commandable.
        r.Register("PlaySound", c =>
        {
            var self = w.Get(c.Caller); // a scripted action on the caller itself
            if (self is { Commandable: true }) self.Actions.AddLast(new PlaySoundAction(c.GetString(0)));
            return EngineResult.Void;
        });
        // GetFirst and GetNext make the same ObjectInArea call and differ only in the leading
        // flag, true or false.
        r.Register("GetFirstObjectInArea", c => ScriptArgs.LiveObject(w.ObjectInArea(true, c.GetObject(0), c.GetInt(1), c.Caller)));
        r.Register("GetNextObjectInArea", c => ScriptArgs.LiveObject(w.ObjectInArea(false, c.GetObject(0), c.GetInt(1), c.Caller)));
        r.Register("PlayRoomAnimation", c => { w.PlayRoomAnimation(c.GetString(0), c.GetInt(1)); return EngineResult.Void; });
        r.Register("ActionRandomWalk", c =>
        {
            // only a commandable creature in a known area starts a random walk
            if (w.Get(c.Caller) is CreatureObject { Commandable: true } creature && w.Get(creature.AreaId) != null)
                creature.Actions.AddLast(new RandomWalkAction(creature.Position, creature.AreaId));
            return EngineResult.Void;
        });
        r.Register("GetGoodEvilValue", c => EngineResult.Of(ScriptArgs.CreatureArg(w, c, 0)?.GoodEvil ?? -1));
        // A missing creature gives -1; otherwise 50 maps to 1 and 60 maps to 2.
        r.Register("GetAlignmentGoodEvil", c => EngineResult.Of(ScriptArgs.CreatureArg(w, c, 0) is { } a ? AlignmentGoodEvil(a.GoodEvil) : -1));
        r.Register("AdjustAlignment", c =>
        {
            // The fourth argument is optional; with only three arguments the flag passed on is
            // false.
            if (ScriptArgs.CreatureArg(w, c, 0) is { } a) w.AdjustAlignment(a, c.GetInt(1), c.GetInt(2), c.ArgumentCount > 3 && c.GetInt(3) != 0);
            return EngineResult.Void;
        });
        r.Register("SetGoodEvilValue", c =>
        {
            if (ScriptArgs.CreatureArg(w, c, 0) is { } a) w.SetGoodEvilValue(a, c.GetInt(1));
            return EngineResult.Void;
        });
        // Returning the registry lets registration calls be chained.
        return r;
    }

    /// <summary>GetAlignmentGoodEvil: maps a 0-100 value to a third. A value of 40 or less is
    /// dark (3), a value below 60 is neutral (1), and anything higher is light (2).</summary>
    public static int AlignmentGoodEvil(int goodEvil) => goodEvil > 40 ? (goodEvil >= 60 ? 2 : 1) : 3;
}
