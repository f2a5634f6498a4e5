/*
 * Verifies saves in two directions and collects every mismatch as a readable line in a list rather
 * than stopping at the first. AsSaved compares a freshly loaded world with the raw GFF data in the
 * save: module object lists, player creature, inventory, party table, journal and globals.
 * LoadsBackTheSame writes the world to a temporary folder, reopens it through a caller-supplied
 * function, loads it and compares the two worlds field by field. Load has to run before AsSaved,
 * because the gold it captures is what AsSaved checks against PT_GOLD. Same and Seq add each
 * mismatch message to the shared problems list.
 */
using System.Numerics;
using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Game;
using Pelbenia.Core.Resources;
using Pelbenia.Core.World;

namespace Pelbenia.Core.SaveCheck;

/// <summary>
/// Checks that a loaded save puts the world back as it was saved, and that a save this world writes
/// reads back the same.
/// </summary>
public static class SaveLoadChecks
{
    /// <summary>
    /// The lines of a run's log that report a script error.
    /// </summary>
    public static List<string> ScriptErrors(IEnumerable<string> log) => log.Where(l => l.StartsWith("script error", StringComparison.Ordinal)).ToList();

    /// <summary>
    /// Loads the session's save and reports the player's gold as it stood right after loading.
    /// </summary>
    public static GameWorld Load(SaveSession session, out int goldAsLoaded)
    {
        // Stays -1 if the callback never runs, so the gold check then reports a mismatch instead
        // of passing on a default zero.
        var gold = -1;
        // Gold is read inside the callback, at the moment the session invokes it, so later updates
        // to the world cannot change the captured value.
        var world = session.Load(w => gold = w.GoldOf(w.Player));

        // An out parameter cannot be captured by a lambda, which is why the value goes through a
        // local.
        goldAsLoaded = gold;
        return world;
    }

    /// <summary>
    /// Runs the world for the given number of tenth-of-a-second steps.
    /// </summary>
    public static void Run(GameWorld world, int steps = 30)
    {
        // A zero or negative step count runs nothing; the default of 30 steps covers three seconds
        // of game time.
        for (var i = 0; i < steps; i++)
        {
            world.Update(1.0f / 10.0f);
        }
    }

    /// <summary>
    /// Compares a world loaded from a save with what the save file itself holds: the stored module's
    /// objects, the player, the party's items, gold and members, the journal and the global numbers.
    /// </summary>
    public static List<string> AsSaved(SaveSession session, GameWorld world, int goldAsLoaded)
    {
        var problems = new List<string>();
        // Autosaves are checked more loosely: a missing module state is allowed, player id and
        // global numbers are skipped, and position is measured against the start waypoint.
        var auto = session.Save.Kind == SaveKind.PcAutosave;

        // Null when the campaign holds no stored state for the last module; the object-list loop
        // below then has nothing to walk.
        var module = session.Campaign.ModuleStates.TryGetValue(session.Save.LastModule, out var state) ? state.Git.Root : null;

        if (module == null && !auto)
        {
            problems.Add("no " + session.Save.LastModule + ".sav for LASTMODULE");
        }

        // Each stored GFF list is paired with the object kind its entries must load as; a null
        // module yields an empty array, so the loop body never runs.
        foreach (var (list, kind) in module == null
            ? Array.Empty<(string, ObjectKind)>()
            : new[] { ("Creature List", ObjectKind.Creature), ("Door List", ObjectKind.Door), ("Placeable List", ObjectKind.Placeable), ("TriggerList", ObjectKind.Trigger), ("WaypointList", ObjectKind.Waypoint), ("SoundList", ObjectKind.Sound), ("StoreList", ObjectKind.Store) })
        {
            foreach (var entry in module.GetList(list))
            {
                // A missing ObjectId reads as 0 and is cast to uint to match world ids.
                var id = (uint)entry.GetInteger("ObjectId", 0);
                var live = world.Get<GameObject>(id);
                // An absent object is excused only when a load script destroyed it; an object that
                // exists is checked normally.
                if (live == null && session.DestroyedByLoadScripts.Contains(id))
                {
                    continue;
                }

                if (live == null)
                {
                    problems.Add($"{list} object {id} ({entry.GetString("Tag", "")}) missing");
                    continue;
                }

                // A wrong kind is reported, but the tag is still compared afterwards.
                if (live.Kind != kind)
                {
                    problems.Add($"{list} object {id} ({entry.GetString("Tag", "")}) is a {live.Kind}");
                }

                var tag = entry.GetString("Tag", "");
                // An empty saved tag skips the comparison, and tags are compared
                // case-insensitively.
                if (tag is { Length: > 0 } && !tag.Equals(live.Tag, StringComparison.OrdinalIgnoreCase))
                {
                    problems.Add($"{list} object {id}: tag '{live.Tag}', saved '{tag}'");
                }
            }
        }

        var creature = session.Save.PlayerCreature;
        var player = world.Player;

        if (!auto)
        {
            Same(problems, "player id", (uint)creature.GetInteger("ObjectId", 0), player.Id);
        }

        if (!player.IsPC)
        {
            problems.Add("player not IsPC");
        }

        if (auto)
        {
            // An autosave's player is measured from the module's start waypoint
            var here = world.FindByTag(session.Plan.StartWaypoint);
            // Only X and Y count, so height is ignored; a missing or non-waypoint start object
            // skips the check. A player 25 units from the waypoint is reported, one 19 units away
            // is not.
            if (here is { Kind: ObjectKind.Waypoint } && Vector2.Distance(new Vector2(here.Position.X, here.Position.Y), new Vector2(player.Position.X, player.Position.Y)) is var da and >= 20.0f)
            {
                problems.Add($"player at {player.Position}, STARTWAYPOINT '{session.Plan.StartWaypoint}' at {here.Position}");
            }
        }
        else
        {
            var saved = new Vector3(creature.GetFloat("XPosition", 0), creature.GetFloat("YPosition", 0), creature.GetFloat("ZPosition", 0));
            // Manual saves use a much tighter bound of 2.5 units from the saved coordinates.
            if (Vector2.Distance(new Vector2(saved.X, saved.Y), new Vector2(player.Position.X, player.Position.Y)) is var dp and >= 2.5f)
            {
                problems.Add($"player at {player.Position}, saved {saved}");
            }
        }

        // The expected value adds the gap between maximum and base hit points to the saved current
        // value: saved 30, MaxHitPoints 50, BaseHitPoints 45 gives 35.
        Same(problems, "player CurrentHitPoints", creature.GetInt("CurrentHitPoints", 0) + (player.MaxHitPoints - player.BaseHitPoints), player.CurrentHitPoints);
        // Classes are compared in saved order as (class, level) pairs, while feats are sorted on
        // both sides so their order does not matter.
        Seq(problems, "player classes", creature.GetList("ClassList").Select(c => (c.GetInt("Class", 0), c.GetInt("ClassLevel", 0))), player.Classes);
        Seq(problems, "player feats", creature.GetList("FeatList").Select(f => f.GetInt("Feat", 0)).Order(), player.Feats.Order());
        Seq(problems, "player skills", creature.GetList("SkillList").Select(s => s.GetInt("Rank", 0)), player.Skills);

        foreach (var item in creature.GetList("Equip_ItemList"))
        {
            // Each equipped entry is matched to a slot taken from its struct type; see Equipped.
            Equipped(problems, "player", player, item);
        }

        // May be null; every later use of it guards against that.
        var inventory = session.Save.Gff("inventory", ResourceType.Res);

        // Each party member with the creature the save holds for it, if any
        var lists = world.Party.Members.Select(slot => (slot, session.Save.AvailableNpc(slot))).ToList();
        // Reports each party slot whose availnpc creature is missing; the slot stays in lists with
        // a null creature so it is still checked for spawning below.
        foreach (var (slot, _) in lists.Where(n => n.Item2 == null))
        {
            problems.Add($"party member {slot}: no availnpc{slot}.utc");
        }

        var baseItems = world.Data.Get2DA("baseitems");
        var tsl = world.IsTsl;
        // Outside TSL every item is type 0. In TSL only itemtype 50 or 51 is returned, and a null
        // lookup fails the pattern and also falls to 0.
        int TypeOf(GffStruct i) => tsl && baseItems.GetInt(i.GetInt("BaseItem", 0), "itemtype") is 50 or 51 ? baseItems.GetInt(i.GetInt("BaseItem", 0), "itemtype")!.Value : 0;

        // Everything the party carries by the save: the inventory item list plus the item list of
        // each available NPC creature that exists.
        var carried = (inventory?.GetList("ItemList") ?? new GffList()).Concat(lists.Where(n => n.Item2 is not null).SelectMany(n => n.Item2!.GetList("ItemList"))).ToList();

        // The party table count plus the stack sizes of carried items of that type, capped at
        // 999,999,999. PT_ITEM_CHEMICAL 10 with chemical stacks 5 and 0 gives 10 + 5 + 1 = 16.
        long OwedFor(int type, ref GffStruct pt0) => Math.Min(pt0.GetInteger(type == 50 ? "PT_ITEM_CHEMICAL" : "PT_ITEM_COMPONEN", 0) + carried.Where(i => TypeOf(i) == type).Sum(SaveLoadChecks.Size), 999_999_999L);
        if (tsl)
        {
            // Copied to a local because OwedFor takes it by ref.
            var pt0 = session.Save.PartyTable;
            Same(problems, "party chemicals", OwedFor(50, ref pt0), world.ChemicalsOf(player));
            Same(problems, "party components", OwedFor(51, ref pt0), world.ComponentsOf(player));
        }

        // Live repository totals per lowercased tag, skipping destroyed items and summing
        // StackSize.
        var repository = world.RepositoryOf(player).Where(i => !i.Destroyed).GroupBy(i => i.Tag.ToLowerInvariant()).ToDictionary(g => g.Key, g => g.Sum(i => i.StackSize));
        // Saved totals use Size, so a zero stack counts as one; only type-0 items are included
        // because chemicals and components are counted separately above.
        var wanted = carried.Where(i => TypeOf(i) == 0).GroupBy(i => i.GetString("Tag", "").ToLowerInvariant()).ToDictionary(g => g.Key, g => g.Sum(SaveLoadChecks.Size));
        // Both sides are sorted by tag, so a mismatch shows up as specific (tag, count) pairs.
        Seq(problems, "party items (tag, count)", wanted.OrderBy(kv => kv.Key).Select(kv => (kv.Key, kv.Value)), repository.OrderBy(kv => kv.Key).Select(kv => (kv.Key, kv.Value)));

        if (inventory is not null)
        {
            // The entry-by-entry list check runs only when no companion carries items, because the
            // expected list is built from the inventory file alone.
            if (lists.All(n => n.Item2 is null || n.Item2.GetList("ItemList").Count == 0))
            {
                // Builds the list as the load should have produced it from type-0 inventory items;
                // it is compared with the live party items by tag, stack size and new flag, in
                // order.
                var mine = PartyListAtLoad.Build(world, inventory.GetList("ItemList").Where(i => TypeOf(i) == 0));
                Seq(problems, "party item list (tag, stack, new)", mine.Select(e => (e.Item1.GetString("Tag", "").ToLowerInvariant(), e.Item2, e.Item1.GetBool("NewItem", false))), Pelbenia.Core.World.InventoryRules.PartyItems(world).Select(i => (i.Tag.ToLowerInvariant(), i.StackSize, i.NewItem)));
            }
        }

        // After loading, items are expected in the party repository and not in the player's own
        // inventory.
        if (player.Inventory.Count != 0)
        {
            problems.Add($"player's own inventory holds {player.Inventory.Count} items");
        }

        // The repository's NewCount must equal the number of party items flagged new.
        Same(problems, "party NewCount", Pelbenia.Core.World.InventoryRules.PartyItems(world).Count(i => i.NewItem), world.PartyRepository.NewCount);

        // Every party slot is visited, including those without an availnpc creature; an unspawned
        // member is reported and its equipment check skipped.
        foreach (var (n, item) in lists)
        {
            var companion = world.PartyCreature(n);
            if (companion == null)
            {
                problems.Add($"party member {n} not spawned");
                continue;
            }

            if (companion.Inventory.Count != 0)
            {
                problems.Add($"party member {n}'s own inventory holds {companion.Inventory.Count} items");
            }

            // A null creature gives an empty list, so no equipment is checked for that member.
            foreach (var equipment in item?.GetList("Equip_ItemList") ?? new GffList())
            {
                Equipped(problems, $"party member {n}", companion, equipment);
            }
        }

        // Compared with the gold captured inside the load callback, not with gold after any later
        // update.
        Same(problems, "gold as loaded (PT_GOLD)", (int)session.Save.PartyTable.GetInteger("PT_GOLD", 0), goldAsLoaded);

        var pt = session.Save.PartyTable;

        Same(problems, "PT_XP_POOL", pt.GetInt("PT_XP_POOL", 0), world.Party.XpPool);
        // Any nonzero PT_SOLOMODE counts as true.
        Same(problems, "PT_SOLOMODE", pt.GetInt("PT_SOLOMODE", 0) != 0, world.Party.SoloMode);

        var members = pt.GetList("PT_MEMBERS").Select(m => m.GetInt("PT_MEMBER_ID", 0)).ToList();
        // The comparison is order-sensitive, so members in a different order are reported.
        Seq(problems, "party members", members, world.Party.Members);

        // The leader is whichever member the leader flag points at
        var leader = pt.GetList("PT_MEMBERS").Where(m => m.GetInt("PT_IS_LEADER", 0) != 0).Select(m => m.GetInt("PT_MEMBER_ID", 0)).DefaultIfEmpty(-1).First();
        // -1 when no member carries the leader flag; when several do, the first one listed wins.
        Same(problems, "leader slot", leader, world.Party.LeaderSlot);

        foreach (var slot in members.Where(s => world.PartyCreature(s) == null))
        {
            problems.Add($"PT_MEMBERS slot {slot} not spawned");
        }

        foreach (var e in pt.GetList("JNL_Entries"))
        {
            // A plot missing from the live journal yields a null state, which is reported as a
            // mismatch against the saved state.
            Same(problems, "journal " + e.GetString("JNL_PlotID", "") + " state", e.GetInt("JNL_State", 0), session.Campaign.Journal.Find(e.GetString("JNL_PlotID", ""))?.State);
        }

        // Global numbers are compared for manual saves only
        var globals = session.Save.Globals;
        var names = globals.GetList("CatNumber");
        // ValNumber is indexed by each name's position in CatNumber; each byte is read as sbyte,
        // so 255 compares as -1.
        var values = globals.Get<byte[]>("ValNumber", Array.Empty<byte>());
        // The !auto term in the condition ends the loop at once for autosaves.
        for (var i = 0; !auto && i < names.Count; i++)
        {
            var name = names[i].GetString("Name", "");
            // Only names the world declares as Number globals are compared.
            if (world.Globals.IsDeclared(name, "Number"))
            {
                Same(problems, "global number " + name, (sbyte)values[i], world.Globals.GetNumber(name));
            }
        }

        // A loader that finished normally should have cleared both its pending-load request and
        // its loading flag.
        if (session.Campaign.PendingLoad is not null)
        {
            problems.Add("Campaign.PendingLoad not cleared");
        }

        if (world.LoadingFromSave)
        {
            problems.Add("world.LoadingFromSave still set");
        }

        return problems;
    }

    /// <summary>
    /// Writes the world to a temporary save, reads it back, and compares every stored object, the player,
    /// the party and the persistent state with the world that was written; then runs the reloaded world
    /// and reports its script errors.
    /// </summary>
    public static List<string> LoadsBackTheSame(SaveSession first, GameWorld world, Func<string, SaveSession> open)
    {
        var problems = new List<string>();
        // Modules that are not included in saves produce no problems and no temporary folder.
        if (!ModuleSave.IncludeInSave(world.Data, first.Save.LastModule))
        {
            return problems;
        }

        // A unique folder for each call; the finally block removes it whatever happens.
        var folder = Path.Combine(Path.GetTempPath(), "pelbenia-saves-" + Guid.NewGuid().ToString("N"));
        try
        {
            var dir = SaveGameWriter.Write(world, first.Save.LastModule, folder, "round trip");
            // The folder name returned by the writer must equal this fixed string.
            Same(problems, "written folder", "000002 - Game1", Path.GetFileName(dir));

            // Disposed when the try block ends, which comes before the finally deletes the folder
            // it reads from.
            using var second = open(dir);
            Same(problems, "save name", "round trip", second.Save.Name);
            if (second.Save.PelbeniaData == null)
            {
                problems.Add("no pelbenia.res stamp matching the savenfo");
            }

            // Goes through Load so gold is captured the same way as in AsSaved.
            var loaded = Load(second, out var gold);
            // Only objects that ModuleSave counts as stored are expected to come back.
            foreach (var source in world.Objects.Where(o => ModuleSave.IsStored(world, o)))
            {
                var back = loaded.Get(source.Id);
                if (back == null)
                {
                    if (!second.DestroyedByLoadScripts.Contains(source.Id))
                    {
                        problems.Add($"{source} missing after the round trip");
                    }

                    continue;
                }

                var what = $"{source.Kind} {source.Id} ({source.Tag})";
                Same(problems, what + " kind", source.Kind, back.Kind);
                Same(problems, what + " tag", source.Tag, back.Tag);
                // Only true booleans and nonzero numbers are compared, so a variable stored as
                // false or 0 matches one that is absent.
                Seq(problems, what + " local booleans", source.LocalBooleans.Where(kv => kv.Value).Select(kv => kv.Key).Order(), back.LocalBooleans.Where(kv => kv.Value).Select(kv => kv.Key).Order());
                Seq(problems, what + " local numbers", source.LocalNumbers.Where(kv => kv.Value != 0).OrderBy(kv => kv.Key), back.LocalNumbers.Where(kv => kv.Value != 0).OrderBy(kv => kv.Key));
                Seq(problems, what + " listed effects", Effects(source), Effects(back));
                // The reloaded action queue is cut to the source's length, so extra actions queued
                // after loading are allowed, but missing or different ones are reported.
                Seq(problems, what + " actions", source.Actions.Select(a => a.ActionId), back.Actions.Take(source.Actions.Count).Select(a => a.ActionId));
            }

            // Fewer delayed commands after reloading is a problem; more is allowed.
            if (loaded.DelayedCommands.Count < world.DelayedCommands.Count)
            {
                problems.Add($"{loaded.DelayedCommands.Count} DelayCommands, written {world.DelayedCommands.Count}");
            }

            Same(problems, "pending destroys", world.PendingDestroys.Count, loaded.PendingDestroys.Count);

            Same(problems, "player id", world.Player.Id, loaded.Player.Id);
            // Uses a full 3D distance here, with a bound of 2.0 units.
            if (Vector3.Distance(world.Player.Position, loaded.Player.Position) >= 2.0f)
            {
                problems.Add($"player at {loaded.Player.Position}, written {world.Player.Position}");
            }

            Seq(problems, "player classes", world.Player.Classes, loaded.Player.Classes);
            Same(problems, "player MaxHitPoints", world.Player.MaxHitPoints, loaded.Player.MaxHitPoints);
            Same(problems, "player CurrentHitPoints", world.Player.CurrentHitPoints, loaded.Player.CurrentHitPoints);
            Seq(problems, "player feats", world.Player.Feats.Order(), loaded.Player.Feats.Order());
            Seq(problems, "player skills", world.Player.Skills, loaded.Player.Skills);
            Seq(problems, "player equipment", world.Player.Equipment.OrderBy(kv => kv.Key).Select(kv => (kv.Key, kv.Value.Tag)), loaded.Player.Equipment.OrderBy(kv => kv.Key).Select(kv => (kv.Key, kv.Value.Tag)));
            Seq(problems, "party items", Items(world), Items(loaded));
            Same(problems, "gold", world.GoldOf(world.Player), gold);
            Seq(problems, "party members", world.Party.Members, loaded.Party.Members);
            Same(problems, "leader slot", world.Party.LeaderSlot, loaded.Party.LeaderSlot);
            Same(problems, "solo mode", world.Party.SoloMode, loaded.Party.SoloMode);
            Same(problems, "XP pool", world.Party.XpPool, loaded.Party.XpPool);
            Seq(problems, "available NPCs", world.Party.Available.Keys.Order(), loaded.Party.Available.Keys.Order());

            Seq(problems, "global numbers", world.Globals.Numbers.OrderBy(kv => kv.Key), loaded.Globals.Numbers.OrderBy(kv => kv.Key));
            Seq(problems, "global booleans", world.Globals.Booleans.Where(kv => kv.Value).Select(kv => kv.Key).Order(), loaded.Globals.Booleans.Where(kv => kv.Value).Select(kv => kv.Key).Order());
            Seq(problems, "journal", world.Campaign.Journal.Entries.Select(e => (e.Tag, e.State, e.Stamp)), loaded.Campaign.Journal.Entries.Select(e => (e.Tag, e.State, e.Stamp)));
            // The written side adds the current module, since the reloaded campaign should also
            // hold it. Keys are lowercased and deduplicated so that case differences are ignored.
            Seq(problems, "stored modules", world.Campaign.ModuleStates.Keys.Append(first.Save.LastModule).Select(k => k.ToLowerInvariant()).Distinct().Order(), loaded.Campaign.ModuleStates.Keys.Select(k => k.ToLowerInvariant()).Order());
            Seq(problems, "tutorials shown", world.Campaign.TutorialsShown.Order(), loaded.Campaign.TutorialsShown.Order());

            // Like delayed commands, only a drop in feedback lines is reported.
            if (loaded.Messages.Feedback.Count < world.Messages.Feedback.Count)
            {
                problems.Add($"{loaded.Messages.Feedback.Count} feedback lines, written {world.Messages.Feedback.Count}");
            }

            // Runs the reloaded world for the default 30 steps, then reports the session log's
            // script errors with a "reload" prefix.
            Run(loaded);
            problems.AddRange(ScriptErrors(second.Log).Select(l => "reload " + l));
        }
        finally
        {
            // The folder may not exist if writing failed before creating it.
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }
        }

        return problems;
    }

    private static void Equipped(List<string> problems, string who, CreatureObject creature, GffStruct item)
    {
        // The slot is the index of the lowest set bit in the struct type, so a struct type of 16
        // maps to slot 4.
        var slot = BitOperations.TrailingZeroCount(item.StructType);
        var tag = item.GetString("Tag", "");

        if (!creature.Equipment.TryGetValue(slot, out var live))
        {
            problems.Add($"{who} slot {slot}: nothing equipped, saved '{tag}'");
        }
        else if (!tag.Equals(live.Tag, StringComparison.OrdinalIgnoreCase))
        {
            problems.Add($"{who} slot {slot}: '{live.Tag}', saved '{tag}'");
        }
    }

    private static void Same<T>(List<string> problems, string what, T expected, T actual)
    {
        // Uses the default comparer, so reference types without their own equality compare by
        // reference.
        if (!EqualityComparer<T>.Default.Equals(expected, actual))
        {
            problems.Add($"{what}: {actual}, expected {expected}");
        }
    }

    private static void Seq<T>(List<string> problems, string what, IEnumerable<T> expected, IEnumerable<T> actual)
    {
        // Both sequences are materialized once because they are enumerated several times below.
        var a = expected.ToList();
        var b = actual.ToList();
        if (a.SequenceEqual(b))
        {
            return;
        }

        // Names what is missing, what is extra and where the lists first part ways, not just the counts
        var missing = a.Except(b).Take(6).ToList();
        // Except is a set difference that ignores duplicates, so both lists can be empty even when
        // the sequences differ.
        var extra = b.Except(a).Take(6).ToList();
        var at = 0;
        // Stops at the first unequal index or at the end of the shorter list.
        while (at < a.Count && at < b.Count && EqualityComparer<T>.Default.Equals(a[at], b[at]))
        {
            at++;
        }

        // Expected [a, a, b] and actual [a, b] have no missing or extra items and report "order or
        // counts differ; first difference at 1: [b], expected [a, b]".
        problems.Add($"{what}: {b.Count} entries, expected {a.Count}"
            + (missing.Count > 0 ? "; missing [" + string.Join(", ", missing) + "]" : "")
            + (extra.Count > 0 ? "; extra [" + string.Join(", ", extra) + "]" : "")
            + (missing.Count == 0 && extra.Count == 0 ? "; order or counts differ" : "")
            + $"; first difference at {at}: [{string.Join(", ", b.Skip(at).Take(3))}], expected [{string.Join(", ", a.Skip(at).Take(3))}]");
    }

    // A saved item's stack size, counting an empty stack as one
    private static int Size(GffStruct i) => Math.Max(1, i.GetInt("StackSize", 1));

    /// <summary>
    /// Only exposed temporary or permanent effects count; sorting the (Id, Type) pairs makes the
    /// comparison independent of order.
    /// </summary>
    private static List<(long, int)> Effects(GameObject o) => o.Effects.Where(e => e.Exposed && e.DurationType is EffectDuration.Temporary or EffectDuration.Permanent).Select(e => (e.Id, e.Type)).Order().ToList();

    /// <summary>
    /// Live, non-destroyed party items summed by lowercased tag and sorted, so two worlds can be
    /// compared pair by pair.
    /// </summary>
    private static List<(string, int)> Items(GameWorld w) => w.PartyRepository.Items.Where(i => !i.Destroyed).GroupBy(i => i.Tag.ToLowerInvariant()).Select(g => (g.Key, g.Sum(i => i.StackSize))).OrderBy(x => x.Item1).ToList();
}
