using System.Numerics;
using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.World;

namespace Pelbenia.Core.SaveCheck;

/// <summary>
/// What must be true about a world after it has been saved and reloaded (§11).
/// </summary>
/// <remarks>
/// Possessions and what the characters are must come back from the save as
/// they went into it: nothing of the player's own character, and nothing of a
/// party member.
/// </remarks>
public static class StateConservation
{
    /// <summary>
    /// Everything there is to carry from one moment to the next.
    /// </summary>
    /// <remarks>
    /// Holds one trip as well as a replay window: keep the snapshot taken
    /// before the trip and the one taken after, and compare the two.
    /// </remarks>
    public sealed class Snapshot
    {
        /// <summary>
        /// Every stack in every owner's hands, pockets or bags, on its own.
        /// Twice is twice even when the tags match.
        /// </summary>
        public List<OwnedItem> Items { get; } = [];

        /// <summary>
        /// What each character carries with it, apart from where its things
        /// sit: its classes, feats and powers, and which style it fights in.
        /// </summary>
        public Dictionary<string, CreatureFacts> Creatures { get; } = new(StringComparer.Ordinal);

        /// <summary>
        /// The party members whose state was read from their own template
        /// rather than from a live creature (§5.23).
        /// </summary>
        public HashSet<string> Carried { get; } = new(StringComparer.Ordinal);

        /// <summary>
        /// One object owned by more than one place, with the places.
        /// </summary>
        public List<string> Duplicates { get; } = [];
    }

    /// <summary>
    /// One stack, in whose hands and where on them.
    /// </summary>
    public readonly record struct OwnedItem(
        string Owner, string Place, string Tag, int Stack)
    {
        public override string ToString() => $"{Owner} {Place} '{Tag}' x{Stack}";
    }

    /// <summary>
    /// What a character is carrying on it rather than in its hands or bags:
    /// its classes, feats and powers, and which style it fights in. None of
    /// these are items, so nothing else in this comparison sees them.
    /// </summary>
    public sealed record CreatureFacts(
        string Classes, string Feats, string Powers, int AiStyle, int CurrentForm);

    /// <summary>
    /// Everything the world carries: the party repository, the player's
    /// things and each party member's, each with where it sits, and what each
    /// live character is apart from its things. A party member with no live
    /// creature is read from its template (§5.23).
    /// </summary>
    public static Snapshot Take(GameWorld world)
    {
        var snap = new Snapshot();

        // The stack a stored item holds: anything without a stack size
        // counts as one.
        int Stack(GffStruct at) => Math.Max(1, at.GetInt("StackSize"));
        // Maps an id to the first place it was seen. A later sighting is reported, and it is still
        // added to Items, so the exact comparison counts it twice.
        var seen = new Dictionary<uint, string>();
        void Item(string owner, string place, ItemObject item)
        {
            // Checked before the id is recorded, so a destroyed item can never make another one
            // look duplicated.
            if (item.Destroyed)
            {
                // Gone from its place, like an arrow that has been shot.
                return;
            }
            var here = owner + " " + place;
            if (!seen.TryAdd(item.Id, here))
            {
                snap.Duplicates.Add($"item {item.Id} '{item.Tag}' both in {seen[item.Id]} and {here}");
            }
            // Tags are lowercased, so a change of case alone is not reported. A stack size of zero
            // or less counts as one.
            snap.Items.Add(new OwnedItem(owner, place, item.Tag.ToLowerInvariant(), Math.Max(1, item.StackSize)));
        }

        // A live character: what it wears and carries, and what it is apart
        // from its things.
        void Creature(string owner, CreatureObject character)
        {
            // Sorted by slot, so Duplicates messages come out in the same order from run to run.
            foreach (var (slot, equipped) in character.Equipment.OrderBy(kv => kv.Key))
            {
                Item(owner, $"equip {slot}", equipped);
            }
            foreach (var carried in character.Inventory)
            {
                Item(owner, "inventory", carried);
            }
            // Feats and powers are sorted, so the same set always makes the same string. Classes
            // keep their own order, and a reordering reads as a change.
            snap.Creatures[owner] = new CreatureFacts(
                string.Join(" ", character.Classes.Select(c => $"{c.Item1}:{c.Item2}")),
                string.Join(" ", character.Feats.Order()),
                string.Join(" ", character.AllKnownPowers.Order()),
                character.AiStyle,
                character.CurrentForm);
        }

        // A character's own template, read for a party member with no live
        // creature (§5.23).
        void Templated(string owner, GffStruct state)
        {
            foreach (var slot in state.GetList("Equip_ItemList"))
            {
                snap.Items.Add(new OwnedItem(owner,
                    $"equip {BitOperations.TrailingZeroCount(slot.StructType)}",
                    slot.GetString("Tag").ToLowerInvariant(), Stack(slot)));
            }
            foreach (var p in state.GetList("ItemList"))
            {
                snap.Items.Add(new OwnedItem(owner,
                    ModuleSave.SecondSetSlot(p) is { } s ? $"equip {s}" : "inventory",
                    p.GetString("Tag").ToLowerInvariant(), Stack(p)));
            }
        }

        foreach (var item in world.PartyRepository.Items)
        {
            Item("party", "repository", item);
        }
        var player = world.Player;
        // A swapped-out player is read through the NPC slot it stands in.
        if (player is { Destroyed: false } && !world.Party.PlayerSwappedOut)
        {
            Creature("player", player);
        }
        // Only slots 0 to 31 are read.
        for (var slot = 0; slot < 32; slot += 1)
        {
            var who = $"npc {slot}";
            if (world.NpcObject(slot) is { } npc)
            {
                // The swapped-out player's creature is read from its template
                // below instead.
                if (!world.Party.PlayerSwappedOut || npc != world.Player)
                {
                    Creature(who, npc);
                    continue;
                }
            }
            // A party member with no live creature: its state is its template.
            if (world.Party.EntryOf(slot) is null
                || !world.Campaign.Npcs.TryGetValue(slot, out var state)
                || state.Source is not { } source)
            {
                continue;
            }
            snap.Carried.Add(who);
            Templated(who, source);
        }
        return snap;
    }

    /// <summary>
    /// What the second copy lost, or took that was not there (§5.21).
    /// </summary>
    /// <remarks>
    /// The exact comparison counts each stack by its owner, place, tag and
    /// size. <paramref name="byTag"/> asks the weaker question: that every
    /// tag is there in the same total amount as in the first copy, wherever.
    /// What each character is apart from its things is compared either way.
    /// </remarks>
    public static List<string> Compare(Snapshot before, Snapshot after, bool byTag = false)
    {
        var lost = new List<string>();
        // Only the second copy's duplicates are reported. Duplicates already in the first copy are
        // left to the caller.
        lost.AddRange(after.Duplicates.Select(d => "duplicated: " + d));
        Dictionary<OwnedItem, int> Counts(IEnumerable<OwnedItem> items) =>
            items.GroupBy(i => i).ToDictionary(p => p.Key, p => p.Count());
        if (byTag)
        {
            Dictionary<string, int> Totals(IEnumerable<OwnedItem> items) =>
                items.GroupBy(i => i.Tag).ToDictionary(g => g.Key,
                    g => g.Sum(i => i.Stack));
            var o = Totals(before.Items);
            var n = Totals(after.Items);
            // Tags on either side alone show with 0. A single stack of 20 arrows before and two
            // stacks of 10 after pass here, but the exact comparison reports "missing x20" and
            // "extra x10 (2)".
            foreach (var key in o.Keys.Union(n.Keys).Order())
            {
                var was = o.GetValueOrDefault(key);
                var now = n.GetValueOrDefault(key);
                if (was != now)
                {
                    lost.Add($"item '{key}': {now} after, {was} before");
                }
            }
        }
        else
        {
            var old = Counts(before.Items);
            var nw = Counts(after.Items);
            foreach (var item in old.Keys.Union(nw.Keys)
                         .OrderBy(i => i.ToString(), StringComparer.Ordinal))
            {
                var was = old.GetValueOrDefault(item);
                var now = nw.GetValueOrDefault(item);
                if (was > now)
                {
                    lost.Add($"missing: {item}" + (was - now > 1 ? $" ({was - now} of {was})" : ""));
                }
                else if (now > was)
                {
                    lost.Add($"extra: {item}" + (now - was > 1 ? $" ({now - was})" : ""));
                }
            }
        }
        string Diff(string was, string now)
        {
            var o = was.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var n = now.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Except is a set difference, so a repeated entry lost once, as in "1 2 2" against "1
            // 2", gives empty lists even though the strings differ.
            return $"lost [{string.Join(" ", o.Except(n))}], gained [{string.Join(" ", n.Except(o))}]";
        }
        // A party member read from its template is carried, not forgotten (§5.23).
        foreach (var (owner, was) in before.Creatures)
        {
            if (!after.Creatures.TryGetValue(owner, out var now))
            {
                // A carried owner's facts are not compared, though its items still are, through
                // Items.
                if (!after.Carried.Contains(owner))
                {
                    lost.Add($"{owner}: gone (no creature and no carried state)");
                }
                continue;
            }
            if (was.Classes != now.Classes)
            {
                lost.Add($"{owner} classes: [{now.Classes}], before [{was.Classes}]");
            }
            if (was.Feats != now.Feats)
            {
                lost.Add($"{owner} feats: {Diff(was.Feats, now.Feats)}");
            }
            if (was.Powers != now.Powers)
            {
                lost.Add($"{owner} powers: {Diff(was.Powers, now.Powers)}");
            }
            if (was.AiStyle != now.AiStyle)
            {
                lost.Add($"{owner} AI style: {now.AiStyle}, before {was.AiStyle}");
            }
            if (was.CurrentForm != now.CurrentForm)
            {
                lost.Add($"{owner} current form: {now.CurrentForm}, before {was.CurrentForm}");
            }
        }
        return lost;
    }

    /// <summary>
    /// Lets the ticks and the scripts it fires run to quiescence.
    /// </summary>
    /// <remarks>
    /// Long enough for a heartbeat a trigger or blueprint may have added, so the
    /// scripts a single action runs are in the world whose state is being
    /// compared rather than in a pass afterwards that the fresh world never
    /// gets.
    /// </remarks>
    public static void Settle(GameWorld world, float seconds = 5f)
    {
        // Each step advances 0.1 seconds, so the default runs about fifty updates. A value of zero
        // or less runs none.
        for (var elapsed = 0f; elapsed < seconds; elapsed += 0.1f)
        {
            world.Update(0.1f);
        }
    }

    /// <summary>
    /// Acts on <paramref name="world"/>, writes what changed as a save and
    /// plays that save back from scratch.
    /// </summary>
    /// <remarks>
    /// Removes its scratch folder afterwards.
    /// </remarks>
    /// <param name="loaded">
    /// What a caller wants of the reloaded world besides the comparison.
    /// </param>
    /// <param name="settle">
    /// How long the reloaded world is allowed to come to rest before the
    /// snapshot is taken.
    /// </param>
    public static List<string> AcrossSaveAndLoad(
        GameWorld world,
        string module,
        Func<string, SaveSession> open,
        Action<GameWorld>? loaded = null,
        float settle = 5f)
    {
        var before = Take(world);
        var lost = new List<string>(before.Duplicates.Select(d => "before the save, duplicated: " + d));
        // A fresh name per call, so sessions running in one process never write into the same
        // folder.
        var folder = Path.Combine(Path.GetTempPath(), "pelbenia-endstate-" + Guid.NewGuid().ToString("N"));
        try
        {
            var display = SaveGameWriter.Write(world, module, folder, "end state");
            // Disposed at the end of the try block, before the folder is removed. Disposing it
            // also disposes its resources, including any bundle that open shared into it.
            using var session = open(display);
            var reloaded = session.Load();
            Settle(reloaded, settle);
            // Always the exact comparison, never by tag.
            lost.AddRange(Compare(before, Take(reloaded)));
            lost.AddRange(SaveLoadChecks.ScriptErrors(session.Log).Select(l => "reload " + l));
            // Runs after the snapshot, so what the callback does to the world cannot change the
            // result.
            loaded?.Invoke(reloaded);
        }
        finally
        {
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, recursive: true);
            }
        }
        return lost;
    }
}
