using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;

using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Resources;
using Pelbenia.Core.World.Commands;

namespace Pelbenia.Core.World;

/// <summary>A companion set aside from the party, built again from its template where it stands.</summary>
/// <remarks>Its gear, inventory, locals and plot flags are carried across to the rebuilt creature.</remarks>
public sealed class CompanionRejoin
{
    /// <summary>The player's equipment slots plus the two further slots an NPC can equip.</summary>
    private static readonly int[] GearSlots = [.. InventorySlots.Player, InventorySlots.RightWeapon2, InventorySlots.LeftWeapon2];

    /// <summary>The possessor id of an item that nobody holds.</summary>
    private const uint NoPossessor = 0x7F000000u;

    private readonly GameWorld world;

    /// <summary>Binds the rejoining to a world.</summary>
    public CompanionRejoin(GameWorld world) => this.world = world;

    /// <summary>Why <paramref name="slot"/>'s companion can't be built again right now — or null, it can.</summary>
    /// <remarks>Not mid-conversation, not for the leading slot, and not while a borrower other than the slot's own
    /// companion holds the slot.</remarks>
    public string? Refusal(int slot)
    {
        PartyTable party = world.Party;

        if (slot == -1) return "the player character can't rejoin";

        if (!party.Available.TryGetValue(slot, out PartyNpc? offer)) return $"slot {slot} isn't available";

        if (party.PlayerSwappedOut) return "not while another character is controlled (SwitchPlayerCharacter)";

        if (party.LeaderSlot == slot) return $"slot {slot} leads: give control to another member first (party.leader -1)";

        if (world.Conversation is { Ended: false }) return "not during a conversation";

        // The slot's own companion has to fill it — a transient borrower may be using it.
        string? usualTemplate = WorldConsole.UsualPartyTemplate(world, slot);
        string? slotTag = SlotTag(slot);
        // The borrower template's tag comes first, then the tag of the slot's object, then the
        // campaign entry.
        string? onSlot = world.Data.TryReadGff(offer.TemplateResRef, ResourceType.Utc)?.Root.GetString("Tag", "")
            ?? world.NpcObject(slot)?.Tag ?? world.Campaign.Npcs.GetValueOrDefault(slot)?.Tag;
        // Either a template match or a tag match is enough.
        bool rightfulOne = (usualTemplate?.Equals(offer.TemplateResRef, StringComparison.OrdinalIgnoreCase) == true)
            || (slotTag?.Equals(onSlot, StringComparison.OrdinalIgnoreCase) == true);
        if (!rightfulOne) return $"slot {slot} is borrowed by {offer.TemplateResRef} (not the slot's companion)";

        // The refusal applies only when neither the borrowed template nor the usual one can be
        // read.
        return TemplateFor(slot) is null ? $"slot {slot}: no template {offer.TemplateResRef}.utc{(usualTemplate is null ? "" : " or " + usualTemplate + ".utc")}" : null;
    }

    /// <summary>The slot's template, falling back to the usual one when the borrower's can't be read.</summary>
    private string? TemplateFor(int slot)
    {
        // This needs the slot to be in Available, which Refusal checks first.
        string borrowed = world.Party.Available[slot].TemplateResRef;
        if (world.Data.TryReadGff(borrowed, ResourceType.Utc) is not null) return borrowed;
        string? usual = WorldConsole.UsualPartyTemplate(world, slot);
        return usual is not null && world.Data.TryReadGff(usual, ResourceType.Utc) is not null ? usual : null;
    }

    /// <summary>Puts the companion back in the party: spawned where it stood (or built detached when it wasn't in the area),
    /// rebuilt from its template, its gear re-equipped wherever it can go back (the rest to the party).</summary>
    /// <returns>The refusal when the companion can't be built; otherwise the result, whose creature is set only when the
    /// companion was standing in the area.</returns>
    public (CompanionRejoinResult? Result, string? Refusal) Run(int slot)
    {
        if (Refusal(slot) is { } refusal) return (null, refusal);

        PartyTable party = world.Party;
        PartyNpc offer = party.Available[slot];
        string template = TemplateFor(slot)!;
        CreatureObject? previous = world.NpcObject(slot);
        // The player's own creature is never used as the donor or destroyed. The detached creature
        // for the slot is used instead.
        if (previous == world.Player) previous = null;
        bool standing = previous is not null && !previous.Destroyed;
        bool inParty = party.Members.Contains(slot);
        // The seat and client order are taken before RemovePartyMember changes them, and they are
        // put back once the member rejoins.
        int seat = party.Members.IndexOf(slot);
        List<int> orderAtPlayer = PlayerFirst(party.ClientOrder);
        Vector3 foot = previous?.Position ?? default;
        float facing = previous?.Facing ?? 0;

        // The equipped gear under its slots and the inventory are carried across.
        CreatureObject? donor = standing ? previous : world.DetachedNpcCreature(slot);
        // This counts the items handed to the party, from the inventory and from gear that can't
        // go back on.
        int movedToGold = 0;
        List<(int Slot, ItemObject Item)> worn = [];
        PlotState? plot = null;
        if (donor is not null)
        {
            worn = TakeGear(donor, out movedToGold);
            // The locals and flags the template can't record.
            plot = PlotState.Of(donor);
        }
        // Read before the donor is destroyed below. Only in TSL, and only when the donor had two
        // classes and the template has one.
        RejoinSplit? split = world.IsTsl && donor is not null ? SplitOf(donor, template) : null;

        // Out of the area and party first, so the rebuild's join isn't a second join of the same member.
        if (inParty) world.RemovePartyMember(slot);
        if (donor is not null)
        {
            if (standing) world.Destroy(donor);
            else AreaPopulator.DestroyTemporary(world, donor);
        }

        // Read before the roster entry is removed, so the rebuilt entry keeps the old Selectable
        // flag.
        bool selectable = offer.Selectable;
        // These entries are cleared so that MakeNpcAvailable builds the companion from the
        // template and not from its old state.
        party.Available.Remove(slot);
        world.Campaign.Npcs.Remove(slot);
        world.Archetypes.Forget(slot);
        CreatureObject? rebuilt;
        // Auto-levelling is held during the rebuild only when a split is being carried, so the new
        // creature isn't levelled before CompleteSplit levels its first class up to the recorded
        // level.
        using (split.HasValue ? world.HoldAutoLevel() : null)
        {
            world.MakeNpcAvailable(slot, template, null, false);
            if (party.Available.TryGetValue(slot, out PartyNpc? restored)) restored.Selectable = selectable;
            rebuilt = standing ? world.SpawnAvailableNpc(slot, foot, facing) : world.DetachedNpcCreature(slot);
        }

        if (rebuilt is null)
        {
            world.Log($"[party] rejoin: slot {slot} ({template}) made available again, but no creature could be built");
            movedToGold += GiveToParty(worn.Select(w => w.Item));
            // No creature was built, so the level and experience are reported as 0 and the gear
            // goes to the party.
            return (new CompanionRejoinResult(slot, null, template, 0, 0, movedToGold, world.Archetypes.IsPending(slot), null, 0), null);
        }

        // The template's own items are cleared first, because Reequip skips any slot that is
        // already occupied.
        RemoveTemplateGear(rebuilt, standing);
        // A piece still wearable goes back on its slot; one not goes to the party rather than into the NPC's inventory.
        int reequipped = Reequip(rebuilt, worn, standing, ref movedToGold);
        // Locals and plot flags live on the creature, and the rebuild had a fresh one.
        plot?.ApplyTo(rebuilt, !world.IsTsl);

        // Only a companion that was standing and already in the party is added back.
        if (standing && inParty && world.AddPartyMember(slot, rebuilt))
        {
            // AddPartyMember may add the member at a different index. For example, if the member
            // sat at index 1 and comes back at index 3, it is moved back to 1. The Count check
            // keeps Insert within range.
            if (seat >= 0 && party.Members.IndexOf(slot) != seat && seat < party.Members.Count)
            {
                party.Members.Remove(slot);
                party.Members.Insert(seat, slot);
            }
            party.RebuildClientOrder(orderAtPlayer);
        }

        string? refitted = null;
        if (split.HasValue && party.Available.TryGetValue(slot, out PartyNpc? waiting))
        {
            waiting.RejoinSplit = split;
            // While the archetype choice is pending, the split stays on the roster for
            // CompleteSplit to apply later. Here it is only described.
            refitted = world.Archetypes.IsPending(slot) ? $"{ClassText(rebuilt.Classes[0].Class, split.Value.FirstLevel)} / {ClassText(split.Value.JediClass, 0)} after the archetype choice"
                : CompleteSplit(slot, rebuilt, standing);
        }
        // The state is saved before a detached rebuild is destroyed below. That is why the result
        // doesn't hold the detached creature.
        world.SaveNpcState(slot, rebuilt);   // the companion returns as it is now
        var result = new CompanionRejoinResult(slot, standing ? rebuilt : null, rebuilt.Name, LevelRules.TotalLevel(rebuilt), rebuilt.Experience, movedToGold,
            world.Archetypes.IsPending(slot), refitted, reequipped);
        if (!standing) AreaPopulator.DestroyTemporary(world, rebuilt);
        world.Log($"[party] rejoin: slot {slot} ({template}) rebuilt at level {result.Level}, {result.Experience} XP, {reequipped} item(s) kept, {movedToGold} to the party"
            + (result.ArchetypePending ? ", archetype pending" : "") + (refitted is not null ? ", split " + refitted : ""));
        return (result, null);
    }

    /// <summary>The split its earlier self had, if any.</summary>
    /// <remarks>Only recorded when the template itself holds a single class.</remarks>
    private RejoinSplit? SplitOf(CreatureObject previous, string template)
    {
        if (previous.Classes.Count < 2) return null;
        bool singleClass = world.Data.TryReadGff(template, ResourceType.Utc) is { } utc && utc.Root.GetList("ClassList").Count == 1;
        // This records the level of the first class and the id of the second class.
        return singleClass ? new RejoinSplit(previous.Classes[0].Level, previous.Classes[1].Class) : null;
    }

    /// <summary>Re-splits a companion rebuilt from a single-class template: auto-levels it in its first class up to the
    /// recorded level while its experience pays for it, then adds the second class.</summary>
    /// <returns>A line of what it did, for the log; null when the slot has no split recorded.</returns>
    internal string CompleteSplit(int slot, CreatureObject creature, bool showText)
    {
        if (!world.Party.Available.TryGetValue(slot, out PartyNpc? roster) || roster.RejoinSplit is not { } split) return null!;
        // The split is cleared before it is applied, so it is only completed once.
        roster.RejoinSplit = null;

        // The creature's id is tied to the slot across the level-ups when no object holds it yet.
        bool tied = world.NpcObject(slot) is null;
        // The tie is always undone in the finally block, even if levelling throws.
        if (tied) world.SetAvailableNpcId(slot, creature);
        try
        {
            int initialLevels = 0;
            // The loop stops when the first class reaches the recorded level, when the experience
            // no longer covers the next level, or when a level-up fails. For example, with a
            // recorded level of 8 and experience for level 7 from level 6, it gains one level and
            // the text notes that it fell short of 8.
            while (creature.Classes.Count == 1 && creature.Classes[0].Level < split.FirstLevel
                && creature.Experience >= LevelRules.ExperienceNeeded(world.Data, LevelRules.TotalLevel(creature))
                && LevelRules.LevelUp(world, creature, AutoLevelRules.BuildRecord(world.Data, creature, world)))
                initialLevels++;
            int initialClass = creature.Classes[0].Class;
            int initialLevel = creature.Classes[0].Level;
            if (initialLevels > 0)
                world.Log($"[level] {creature} auto-levels to {ClassText(initialClass, initialLevel)} for its rejoin's split{(showText ? "" : " (not in the area)")}");
            LevelRules.AddMultiClass(world, creature, split.JediClass);
            // The second class is reported at level 0 if AddMultiClass didn't add it.
            string text = ClassText(initialClass, initialLevel) + " / " + ClassText(split.JediClass, creature.Classes.Count > 1 ? creature.Classes[^1].Level : 0) + " restored";
            if (initialLevel < split.FirstLevel)
                text += $" (the join's XP reaches {ClassText(initialClass, initialLevel)}, short of level {split.FirstLevel})";
            world.Log($"[party] rejoin: slot {slot} {text}");
            return text;
        }
        finally { if (tied) world.UntieNpcObject(slot, creature); }
    }

    /// <summary>A class by name at a level.</summary>
    private string ClassText(int classId, int level) => $"{AbilityText.ClassName(world.Data, classId)} {level}";

    /// <summary>Takes every piece of equipped gear off a set-aside companion, and hands its inventory to the party.</summary>
    private List<(int Slot, ItemObject Item)> TakeGear(CreatureObject creature, out int moved)
    {
        var worn = new List<(int Slot, ItemObject Item)>();

        foreach (int gearSlot in GearSlots)
        {
            // Destroyed gear is dropped. Gear that is kept loses its possessor before its holder
            // is destroyed.
            if (creature.Equipment.Remove(gearSlot, out ItemObject? item) && !item.Destroyed)
            {
                item.Possessor = NoPossessor;
                worn.Add((gearSlot, item));
            }
        }

        // The items are copied before the inventory is cleared.
        List<ItemObject> carried = [.. creature.Inventory];
        creature.Inventory.Clear();
        moved = GiveToParty(carried);
        if (worn.Count > 0 || carried.Count > 0) creature.RaiseEquipmentChanged();
        return worn;
    }

    /// <summary>The rejoin's equip pass: each piece back on its old slot if the receiver can still wear it — the rest go
    /// to the party.</summary>
    private int Reequip(CreatureObject creature, List<(int Slot, ItemObject Item)> worn, bool live, ref int moved)
    {
        int reequipped = 0;
        List<ItemObject> leftBehind = [];
        foreach ((int gearSlot, ItemObject item) in worn)
            if (!creature.Equipment.ContainsKey(gearSlot) && EquipRules.CanEquipItem(world, creature, item, gearSlot)
                && ItemRules.Equip(world, creature, item, gearSlot, false, false)) reequipped++;
            else leftBehind.Add(item);
        moved += GiveToParty(leftBehind);
        // Item effects are only synced on a creature that is in the area.
        if (reequipped > 0 && live) world.SyncEquippedItemEffects(creature, false);
        if (leftBehind.Count > 0) world.Log($"[party] rejoin: {creature} can't equip {string.Join(", ", leftBehind.Select(i => i.TemplateResRef))}: to the party");
        return reequipped;
    }

    /// <summary>Releases whatever gear a creature still holds that it can no longer equip — strips it into the party and
    /// returns what came off (empty when nothing did).</summary>
    /// <remarks>Released gear is kept, not destroyed.</remarks>
    internal static List<ItemObject> ReleaseUnusableGear(GameWorld world, CreatureObject creature, bool live)
    {
        List<ItemObject> released = [];
        // The items are collected first and removed afterwards, so the equipment isn't changed
        // while it is being read.
        foreach (int gearSlot in GearSlots)
            if (creature.Equipment.TryGetValue(gearSlot, out ItemObject? item) && !item.Destroyed
                && !EquipRules.CanEquipItem(world, creature, item, gearSlot)) released.Add(item);
        if (released.Count == 0) return released;

        foreach (ItemObject item in released)
        {
            if (live) ItemRules.Detach(item, world);
            foreach (int gearSlot in GearSlots)
                if (creature.Equipment.TryGetValue(gearSlot, out ItemObject? held) && held == item) creature.Equipment.Remove(gearSlot);
        }
        // A fresh instance is made because GiveToParty is an instance method.
        new CompanionRejoin(world).GiveToParty(released);
        if (live) world.SyncEquippedItemEffects(creature, false);
        creature.RaiseEquipmentChanged();
        world.Log($"[party] {creature} can't equip {string.Join(", ", released.Select(i => i.TemplateResRef))} any more: to the party");
        return released;
    }

    /// <summary>Gives items to the party's shared inventory, skipping destroyed ones.</summary>
    /// <returns>How many went across.</returns>
    private int GiveToParty(IEnumerable<ItemObject> items)
    {
        int given = 0;
        foreach (ItemObject item in items)
        {
            if (item.Destroyed) continue;
            item.Possessor = NoPossessor;
            ItemRules.AddToParty(world, item, null, false, false, true, false, null);
            given++;
        }
        return given;
    }

    /// <summary>Takes the template's gear and inventory off the rebuilt creature for good; the gear the companion had before
    /// is re-equipped afterwards.</summary>
    private void RemoveTemplateGear(CreatureObject creature, bool live)
    {
        List<ItemObject> stripped = [];
        foreach (int gearSlot in GearSlots)
            if (creature.Equipment.TryGetValue(gearSlot, out ItemObject? item)) stripped.Add(item);
        stripped.AddRange(creature.Inventory);
        if (stripped.Count == 0) return;

        foreach (ItemObject item in stripped)
        {
            if (live) ItemRules.Detach(item, world);
            foreach (int gearSlot in GearSlots)
                if (creature.Equipment.TryGetValue(gearSlot, out ItemObject? held) && held == item) creature.Equipment.Remove(gearSlot);
            creature.Inventory.Remove(item);
            // A creature outside the area only gets the Destroyed flag on its items.
            if (live) world.Destroy(item);
            else item.Destroyed = true;
        }
        if (live) world.SyncEquippedItemEffects(creature, false);
        creature.RaiseEquipmentChanged();
    }

    /// <summary>The party in client order, rotated so the player comes first.</summary>
    private static List<int> PlayerFirst(IReadOnlyList<int> order)
    {
        // The player is -1. When the player is missing, IndexOf gives -1, which is clamped to 0 so
        // there is no rotation. For example, [2, -1, 5] becomes [-1, 5, 2].
        int at = Math.Max(0, order.ToList().IndexOf(-1));
        return [.. order.Skip(at), .. order.Take(at)];
    }

    /// <summary>The slot's tag off the game data's npc.2da — null where the asset is absent.</summary>
    private string? SlotTag(int slot)
    {
        try { return world.Data.Get2DA("npc").GetString(slot, "tag"); }
        catch (FileNotFoundException) { return null; }
    }

    /// <summary>The locals and flags a creature carries that its template doesn't record.</summary>
    private sealed record PlotState(Dictionary<int, bool> Booleans, Dictionary<int, int> Numbers, Dictionary<string, object> Named,
        bool MinOneHP, bool Plot, int GoodEvil)
    {
        /// <summary>A copy of the creature's current state.</summary>
        public static PlotState Of(CreatureObject creature) => new(
            new Dictionary<int, bool>(creature.LocalBooleans),
            new Dictionary<int, int>(creature.LocalNumbers),
            new Dictionary<string, object>(creature.NamedLocals, StringComparer.Ordinal),
            creature.MinOneHP, creature.Plot, creature.GoodEvil);

        /// <summary>Writes the state onto a creature; the alignment only when <paramref name="goodEvil"/> is set.</summary>
        public void ApplyTo(CreatureObject creature, bool goodEvil)
        {
            // Keys only the rebuilt creature has are kept; shared keys take the donor's values.
            foreach ((int key, bool value) in Booleans) creature.LocalBooleans[key] = value;
            foreach ((int key, int value) in Numbers) creature.LocalNumbers[key] = value;
            foreach ((string key, object value) in Named) creature.NamedLocals[key] = value;
            creature.MinOneHP = MinOneHP;
            creature.Plot = Plot;
            if (goodEvil) creature.GoodEvil = GoodEvil;
        }
    }
}
