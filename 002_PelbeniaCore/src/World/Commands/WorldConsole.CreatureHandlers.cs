/*
 * Handlers for the creature-facing TAG.* console commands: each reads its arguments from a
 * ConsoleCall, resolves a creature or object, drives the GameWorld (applying or removing effects,
 * ordering spell casts, item uses and thrown items) and returns a one-line report. Instant and
 * ApplyTimed are shared helpers for applying effects, and Sense builds its effect before handing
 * it to ApplyTimed. Inspect takes a world and creature directly and returns a multi-line state
 * dump instead of parsing arguments.
 */
using System;
using System.Linq;
using System.Numerics;
using Pelbenia.Core.World;

namespace Pelbenia.Core.World.Commands;

/// <summary>
/// Test console commands (TAG.*) over the game world.
/// </summary>
public static partial class WorldConsole
{
    /// <summary>
    /// Apply one immediate no-duration effect, returning TAG.*'s verb line.
    /// </summary>
    private static string Instant(ConsoleCall c, int type, string verb)
    {
        var target = c.Object();
        // The effect is applied with the Instant duration type and a duration of 0; the report
        // names c.Target rather than the resolved object.
        c.World.ApplyEffect(target, new Effect(type) { Creator = c.Creator },
            EffectDuration.Instant, 0, false);
        return $"{verb} {c.Target}";
    }

    /// <summary>
    /// Apply an effect for |ARG| seconds when given, permanently otherwise.
    /// </summary>
    private static void ApplyTimed(ConsoleCall c, GameObject target, Effect effect,
        int secondsArg)
    {
        // A value at index secondsArg makes the effect Temporary for c.Float(secondsArg) seconds;
        // without it the effect is Permanent with duration 0. For example, a trailing 30 gives
        // Temporary for 30 seconds.
        bool seconds = c.Has(secondsArg);
        c.World.ApplyEffect(target, effect,
            seconds ? EffectDuration.Temporary : EffectDuration.Permanent,
            seconds ? c.Float(secondsArg) : 0, false);
    }

    private static string Sense(ConsoleCall c)
    {
        var cr = c.Creature();
        var world = c.World;
        // Names match case-insensitively; anything unknown maps to -1, which the check below turns
        // into the usage line.
        int type = c.Arg(0).ToLowerInvariant() switch
        {
            "invisible" => EffectTypes.Invisibility,
            "seeinvisible" => EffectTypes.SeeInvisible,
            "ultravision" => EffectTypes.Ultravision,
            "trueseeing" => EffectTypes.TrueSeeing,
            "blind" => EffectTypes.Blindness,
            "darkness" => EffectTypes.Darkness,
            "silence" => EffectTypes.Silence,
            "deaf" => EffectTypes.Deaf,
            _ => -1,
        };
        if (type < 0)
        {
            return "TAG.sense invisible|seeinvisible|ultravision|trueseeing|blind|" +
                "darkness|silence|deaf [ARG] [SECONDS] | off";
        }
        if (c.Is(1, "off"))
        {
            // ToList materializes the distinct ids before any removal, so RemoveEffect never
            // changes the sequence being enumerated, and effects sharing an id are removed only
            // once.
            foreach (long id in cr.Effects.Where(e => e.Type == type).Select(e => e.Id).Distinct().ToList())
            {
                world.RemoveEffect(cr, id);
            }
            return $"{cr} effects cleared";
        }
        // Only invisibility and blindness take an integer argument at index 1, which pushes their
        // seconds to index 2. Without that argument blindness uses 16 and the rest use 1. For
        // example, 'blind 8 30' stores 8 in Ints[0] and lasts 30 seconds, while 'darkness 30'
        // lasts 30 seconds.
        bool timed = type is EffectTypes.Invisibility or EffectTypes.Blindness;
        int argument = timed && c.Has(1) ? c.Int(1)
            : type == EffectTypes.Blindness ? 16 : 1;
        // Invisibility gets an effect the world builds from the argument; every other type gets a
        // bare effect.
        var effect = type != EffectTypes.Invisibility
            ? new Effect(type) { Creator = c.Creator }
            : world.InvisibilityEffect(argument, c.Creator);
        if (type == EffectTypes.Blindness)
        {
            effect.Ints[0] = argument;
        }
        ApplyTimed(c, cr, effect, timed ? 2 : 1);
        return $"{cr} effects cleared";
    }

    private static string Cast(ConsoleCall c)
    {
        var world = c.World;
        var self = c.Creature();
        int spell = c.Int(0);
        // cheat means the last word is 'cheat'. With exactly two words, as in '5 cheat', index 1
        // is that word, so the target falls back to the caster; '5 npc cheat' targets npc.
        bool cheat = c.Is(c.Count - 1, "cheat") && c.Count >= 2;
        var target = c.Has(1) && (!cheat || c.Count != 2) ? c.Object(1) : self;
        // The console cast's guard: an interactive order over an idle creature clears
        // it first.
        int? caster = cheat ? 255 : world.CastClassSlot(self, spell);
        // A cheat cast uses the fixed slot 255. Queued actions are cleared only when the creature
        // is out of combat and CastClassSlot returned a slot.
        if (!self.InCombat && caster.HasValue)
        {
            world.ClearActionsForCommand(self);
        }
        if (!world.OrderCastSpell(self, spell, target, default, cheat, 0, 0, 0, false))
        {
            // Shows the spell's guardian/consular/sentinel columns from spells.2da, with ****
            // where a column has no string.
            string classes() => string.Join("/", new[] { "guardian", "consular", "sentinel" }
                .Select(cl => world.Data.Get2DA("spells").GetString(spell, cl) ?? "****"));
            return $"{self} can't cast spell {spell} " +
                $"({(self.Commandable ? $"no Jedi class slot affords it: " +
                    $"{self.ForcePointsWithTemporary} FP, cost {world.CastCost(self, spell)}, " +
                    $"spells.2da {classes()}" : "uncommandable")})";
        }
        return $"{self} casts spell {spell} at {target} (class slot {caster}, " +
            $"cost {world.CastCost(self, spell)}, {self.ForcePointsWithTemporary} FP)";
    }

    private static string UseItemOn(ConsoleCall c)
    {
        var world = c.World;
        var self = c.Creature();
        string name = c.Arg(0);
        var target = c.Object(1);
        // The inventory proper, falling back to the detached repository.
        string itemName(ItemObject i) =>
            i.TemplateResRef.Length > 0 ? i.TemplateResRef : i.Tag;
        // Equipped items are searched before the repository, and the first match wins. Names are
        // compared case-sensitively here, unlike in Throw.
        var item = self.Equipment.Values.FirstOrDefault(i => itemName(i) == name)
            ?? world.RepositoryOf(self).FirstOrDefault(i => itemName(i) == name);
        if (item == null)
        {
            return $"{self} has no item '{name}'";
        }
        var slot = item.Properties.FirstOrDefault();
        // Only the first property is checked, so an item whose cast-spell property comes later is
        // rejected.
        if (slot is not { Property: ItemSpells.CastSpellProperty })
        {
            return $"{itemName(item)}'s first property casts no spell";
        }
        // A hostilesetting that is present and non-zero puts the user into combat mode before the
        // use; a blank or 0 entry does not.
        if (world.Data.Get2DA("spells").GetInt(slot.Subtype, "hostilesetting") is not (null or 0))
        {
            world.EnterCombatMode(self);
        }
        int result = world.SendDroidItemUse(self, item, target);
        return $"{self} uses {itemName(item)} (spell {slot.Subtype}) on {target}: {result}";
    }

    private static string Throw(ConsoleCall c)
    {
        var world = c.World;
        var self = c.Creature();
        string template = c.Arg(0);
        var target = c.Object(1);
        // Matches non-destroyed repository items by template resref, or by tag when the resref is
        // empty, ignoring case. Failing that, one item is created from the template for this
        // creature.
        var item = world.RepositoryOf(self).FirstOrDefault(i => !i.Destroyed &&
            (i.TemplateResRef.Equals(template, StringComparison.OrdinalIgnoreCase) ||
             i.TemplateResRef.Length == 0 && i.Tag.Equals(template, StringComparison.OrdinalIgnoreCase)))
            ?? ItemRules.Create(world, template, 1, self, false);
        if (item == null)
        {
            return $"no item '{template}'";
        }
        // Unlike UseItemOn, any property may supply the spell, not just the first.
        var slot = item.Properties.Find(p => p.Property == ItemSpells.CastSpellProperty);
        if (slot == null)
        {
            return $"{item.Name} casts no spell";
        }
        // 'hud' orders the item use by the property's index. Otherwise the spell goes straight
        // through UseTalentOnObject as a spell talent, with GameWorld.Invalid and -1 as its other
        // fields.
        if (c.Is(2, "hud"))
        {
            int result = world.OrderItemUse(self, item, item.Properties.IndexOf(slot), target);
            return $"{self} orders {item.Name} (spell {slot.Subtype}) at {target}: {result}";
        }
        world.UseTalentOnObject(self, new Talent(Talent.Spell, slot.Subtype, GameWorld.Invalid, -1), target);
        return $"{self} throws {item.Name} (spell {slot.Subtype}) at {target}";
    }

    private static string Inspect(GameWorld world, CreatureObject c)
    {
        var round = c.Round;
        // Attacks show their target while other actions show only their type name; scheduled
        // entries show the cast spell, prefixed Fake for fake casts, or just the target.
        string text =
            $"{c} at {c.Position} hp {c.CurrentHitPoints}/{c.MaxHitPoints}" +
            (c.TemporaryHitPoints > 0 ? $" +{c.TemporaryHitPoints} temporary" : "") +
            $" motion {c.Motion} anim {c.Animation} commandable {c.Commandable} " +
            $"inCombat {c.InCombat} weapon {DebugCommands.HandItem(c, InventorySlots.RightWeapon)} left " +
            $"{DebugCommands.HandItem(c, InventorySlots.LeftWeapon)}\n" +
            $"  actions: {string.Join(", ", c.Actions.Select(a => a is AttackAction attack ? $"Attack({attack.Attack.Target})" : a.GetType().Name))}\n" +
            $"  scheduled: {string.Join(", ", c.ScheduledAttacks.Select(a => a.Cast is { } cast ? $"{(cast.Fake ? "Fake" : "")}Cast({cast.Spell} at {a.Target})" : a.Target.ToString()))}\n" +
            $"  force: {c.CurrentForcePoints}/{c.MaxForcePoints} FP, classes " +
            $"[{string.Join(", ", c.Classes.Select(k => $"{k.Item1}:{k.Item2}"))}], known " +
            $"[{string.Join(", ", c.AllKnownPowers)}], last power {c.LastForcePowerUsed}\n" +
            $"  round: started {round.Started} timer {round.TimerMs:0}/{round.RoundLengthMs:0} " +
            $"paused {round.Paused} ({round.PauseMs:0} ms, by {round.PausedBy}, held {round.PauseHeld}) " +
            $"engaged {round.Engaged} master {round.IsMaster} ({round.Master}) " +
            $"slave {round.Slave} attacks {round.AttacksStarted} underway {round.ActionUnderway}\n" +
            $"  targets: attempted {c.AttemptedAttackTarget} attack {c.AttackTarget} last {c.LastAttackTarget}; " +
            $"combat mode {world.InCombatMode}";
        var leader = world.Leader;
        // The leader line is left out when there is no leader or the creature is the leader.
        // Otherwise it gives the perception state toward the leader ('no' when there is none), the
        // distance to one decimal, and line of sight.
        return leader is null || leader == c ? text :
            $"{text}\n  leader: perceived {(c.Perception.TryGetValue(leader.Id, out var state) ? state.ToString() : "no")} " +
            $"at {Vector3.Distance(c.Position, leader.Position):0.0} m, sight line {world.LineOfSight(c, leader)}";
    }
}
