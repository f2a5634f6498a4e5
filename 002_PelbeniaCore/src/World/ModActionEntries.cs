/*
 * Puts mod-declared action entries on the bar and runs their scripts. Append picks the entries for
 * one box, asks each entry's shownIf hook for Hidden, Shown or Dimmed, and adds an ActionBarEntry
 * that carries the original tuple. Use later receives that tuple, counts the use and dispatches
 * the entry's script. Both hooks get the same inputs from Inputs, and the HookPoint fields declare
 * those hooks and their value names. AddToSignature feeds the use counter and the clock into the
 * bar's hash.
 */
using System;
using System.Collections.Generic;
using Pelbenia.Core.Game;
using Pelbenia.Core.Mods;
using Pelbenia.Core.Scripting;

namespace Pelbenia.Core.World
{
    /// <summary>
    /// What a mod did to the action bar: <c>actionEntries[]</c>
    /// (<see cref="ModManifest.ActionEntries"/>), each one box of the bar, and
    /// what it does when used - which is a script hook.
    /// </summary>
    public static class ModActionEntries
    {
        /// <summary>
        /// The hook <c>shownIf</c> fires: <c>leader</c>, <c>entry</c> (its
        /// <c>id</c>), and <c>box</c>. The value is <see cref="Shown"/>,
        /// <see cref="Dimmed"/>, or <see cref="Hidden"/>; no value is shown.
        /// </summary>
        public const string ShownName = "ActionEntryShown";

        /// <summary>
        /// <c>used</c>: <c>leader</c>, <c>entry</c> (its <c>id</c>), and
        /// <c>box</c> - the same inputs as <see cref="ShownName"/>.
        /// </summary>
        public const string UseName = "ActionEntryUse";

        /// <summary>The <c>shownIf</c> value: left off the bar.</summary>
        public const int Hidden = 0;

        /// <summary>Its <c>shownIf</c> value: pressed like a stock entry.</summary>
        public const int Shown = 1;

        /// <summary>Its <c>shownIf</c> value: drawn grey, unclickable.</summary>
        public const int Dimmed = 2;

        /// <summary>
        /// The actions the mod puts on its <paramref name="box"/>, in its order,
        /// appended to <paramref name="into"/>: hidden ones left out, dimmed ones
        /// kept.
        /// </summary>
        public static void Append(GameWorld world, CreatureObject leader, int box,
            IReadOnlyList<(ModActionEntry Entry, string Mod, string Script)> entries,
            List<ActionBarEntry> into)
        {
            foreach (var modEntry in entries)
            {
                var (entry, module, script) = modEntry;
                // Entries for other boxes are skipped, which keeps the mod's own order for this
                // box.
                if (entry.Box != box) continue;

                var state = Shown;

                // Without a shownIf the entry is Shown. With one, a null result becomes 0, which
                // is Hidden.
                if (entry.ShownIf is { } shown)
                    state = world.RunModValue(ShownName,
                        Inputs(leader, entry), leader.Id, shown, module, script, Shown).GetValueOrDefault();
                // Any value other than 1 or 2 drops the entry, just as Hidden does.
                if (state is not (Shown or Dimmed)) continue;

                // Only a Shown entry is created enabled; a Dimmed one is added but disabled.
                into.Add(new ActionBarEntry(null,
                    // The talk table's string for its strref, else the given
                    // text, else the action's id.
                    entry.NameStrRef is { } strref
                        ? GameText.Display(world.Data.Install.Game, world.Data.Tlk.GetString(strref))
                        : entry.NameText ?? entry.Id,
                    state == Shown, 0)
                {
                    // Entries without an icon fall back to i_useitemm. ModEntry keeps the tuple so
                    // Use can get it back.
                    Icon = entry.Icon ?? "i_useitemm",
                    ModEntry = modEntry
                });
            }
        }

        /// <summary>Runs the script of a used entry, counting the use.</summary>
        public static void Use(GameWorld world, CreatureObject leader,
            (ModActionEntry Entry, string Mod, string Script) modEntry)
        {
            var (entry, module, script) = modEntry;
            // The counter rises before the script runs, so a use is counted even when dispatch
            // returns false. Only a true result is logged.
            world.ModActionUses++;
            if (world.RunModDispatch(UseName, Inputs(leader, entry), leader.Id, entry.Script, module, script))
                world.Log($"mod {module}/{script}: actionEntry {entry.Id} used by {leader}: runs '{entry.Script}'");
        }

        /// <summary>
        /// The part of the bar's signature that mod action entries change.
        /// </summary>
        public static void AddToSignature(GameWorld world, ref HashCode hash)
        {
            hash.Add(world.ModActionUses);
            // Only whole seconds count: Time 12.1 and 12.9 hash alike, but 13.0 does not. The hash
            // therefore changes once per second and after every use.
            hash.Add((long)System.Math.Floor(world.Time));
        }

        /// <summary>
        /// The inputs are leader, entry and box, matching the parameters declared in ShownPoint and
        /// UsePoint.
        /// </summary>
        static RuleInputs Inputs(CreatureObject leader, ModActionEntry entry) => new RuleInputs()
            .Object("leader", leader.Id)
            .String("entry", entry.Id)
            .Int("box", entry.Box);

        public static readonly HookEnum ShownValues = new("shown-if", "shownIf values",
            new[]
            {
                (Hidden, "hidden"),
                (Shown, "shown"),
                (Dimmed, "dimmed")
            }, true);

        /// <summary>
        /// ValueValues ties the shownIf results to the names listed in ShownValues.
        /// </summary>
        public static readonly HookPoint ShownPoint = HookParts.Dispatch(
            ShownName,
            "An action entry's shownIf, as the bar is built",
            "leader",
            HookParts.Object("leader"),
            HookParts.String("entry", "its id"),
            HookParts.Int("box")) with
        {
            ValueValues = ShownValues
        };

        public static readonly HookPoint UsePoint = HookParts.Dispatch(
            UseName,
            "An action entry used",
            "leader",
            HookParts.Object("leader"),
            HookParts.String("entry", "its id"),
            HookParts.Int("box"));
    }
}
