using System.Numerics;
using System.Text.Json;
using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Game;
using Pelbenia.Core.Rendering;
using Pelbenia.Core.Resources;

namespace Pelbenia.Core.World;

public sealed partial class GameWorld
{
    /// <summary>
    /// Puts the party together from the player's roster after the Party Select's Done. The game records the roster
    /// before closing the menu and acts on it once the menu is actually gone, so the NPCs it discards are gone soon
    /// after Done rather than exactly at it. A member added or re-added goes in at the <em>back</em> of the roster
    /// (<c>CSWCreature::JoinPartyGroup</c>), so a full form is the slots listed, in order, with the surplus cut off
    /// the end (<c>CSWSSCREEN_PartySelect::AcceptChanges</c>).
    /// </summary>
    public void CompletePartySelection(PartySelectionRequest request, IReadOnlyList<int> chosen)
    {
        // Chosen slots come before forced ones, duplicates are dropped, and only the first two
        // survive. With the choice [3, 5] and forced [1], the result is [3, 5], so the forced slot
        // is cut off the end. A slot the player is standing in for is never kept while the player
        // is swapped out.
        var slots = chosen.Concat(request.Forced).Distinct().Where(s => Party.Available.ContainsKey(s) && (!Party.PlayerSwappedOut || s != Party.ControlledNpc)).Take(2).ToList();
        // Departures are handled before any arrivals, so the roster has room before new members
        // are added. The list is copied and sorted first because RemovePartyMember changes
        // Party.Members while this loop runs.
        foreach (var slot in Party.Members.Where(s => !slots.Contains(s)).Order().ToList())
        {
            // The member always leaves the party; its creature is only destroyed if it isn't the player's.
            var member = _partyCreatures.GetValueOrDefault(slot);
            RemovePartyMember(slot);

            // A missing creature still has its NPC object entry removed. The player's own creature
            // keeps both its object and its entry.
            if (member is null || member != Player)
            {
                if (member is not null) Destroy(member);
                _npcObjects.Remove(slot);
            }
        }

        // With no leader and no player there is nothing to place arrivals next to. In that case
        // the exit script is skipped as well.
        if ((Leader ?? Player) is not { } anchor) return;
        // The facing is read once, so every arrival turns to the anchor's facing as it was before
        // the spawns.
        var facing = anchor.Facing;

        // Only slots not already in the party are spawned, in ascending order. This ordering is
        // what decides each one's place on the ring.
        foreach (var slot in slots.Where(s => !Party.Members.Contains(s)).Order().ToList())
        {
            // A slot whose NPC fails to spawn is skipped. The rest of the roster still goes in.
            if (SpawnAvailableNpc(slot, anchor.Position, facing) is not { } member) continue;
            // The member is placed before it joins, so the ring count below does not include it.
            PlaceNewMember(member, anchor, facing);
            // If the join is refused, the spawned creature is left standing and no actions are
            // cleared.
            if (!AddPartyMember(slot, member)) continue;

            // Clears whatever the spawn queued, so a new member starts with no actions.
            ClearAllActions(member);
        }

        // An empty exit script means there is nothing to run.
        if (request.ExitScript.Length > 0) RunGuiScript(request.ExitScript, Module.Id);
    }

    /// <summary>
    /// Places an NPC by the leader, turns it to face where the leader faces and releases its <c>OnSpawn</c>, the
    /// way <c>CSWSArea::AddParty</c> brings a creature into the world (the nearest point of a packed ring).
    /// </summary>
    internal void PlaceNewMember(CreatureObject member, CreatureObject leader, float? facing = null)
    {
        // Counts everyone but the newcomer and never goes below 1. A party holding only the
        // newcomer still asks for the first ring point, not point zero.
        var alreadyOut = Math.Max(1, PartyMembers.Count(m => m != member));
        member.Position = Following.NewMemberPoint(leader, member, alreadyOut);
        // Placed runs before the facing is set, so OnSpawn fires with the creature's position
        // already fixed.
        member.Placed();
        member.Facing = facing ?? leader.Facing;
    }

    /// <summary>
    /// The doctor's protection on the way over, seconds: long enough to carry it past a stray attacker, short
    /// enough that orders given since forget it.
    /// </summary>
    private const double PartyHealSeconds = 6;

    /// <summary>
    /// Whether a doctor's heal out-of-combat should keep its AI running (KotOR2 <c>kotor2.exe</c>:
    /// <c>UpdateDoctorBehavior</c>). The doctor has just been ordered to heal the leader, so the orders stand
    /// while the last order is recent enough; a stale chase is dropped on the way.
    /// </summary>
    internal bool PartyHealKeepsAiRunning(CreatureObject creature)
    {
        // A chase whose last order is older than PartyHealSeconds is dropped here. This happens
        // even when the AI keeps running for a fresh order.
        if (creature.PartyHealChase is { } chase && Time - chase.LastOrder > PartyHealSeconds) creature.PartyHealChase = null;
        // Exactly six seconds still counts as recent. Anything older clears the timestamp, so
        // later calls return false without comparing again.
        if (creature.PartyHealOrderedAt is not { } at || Time - at > PartyHealSeconds) { creature.PartyHealOrderedAt = null; return false; }
        return true;
    }

    /// <summary>Whether <paramref name="spell"/> is one of the heals a party doctor is ordered to cast.</summary>
    public static bool IsPartyHealSpell(int spell) => spell is 10 or 28 or 134;

    /// <summary>
    /// What a party doctor does when asked to heal (<c>kotor2.exe</c>: <c>UpdateDoctorBehavior</c>): heal who's
    /// hurt where they're standing, else run over to the leader. Given a plan once, the doctor keeps running it
    /// until it arrives or — when the order left no ground to make, or keeps failing — gives up for the rest of
    /// that effect.
    /// </summary>
    internal PartyHealDecision PartyHealPlan(CreatureObject caster, SpellCast cast)
    {
        // Only a talent-ordered, real, self-targeted cast of one of the three heal spells counts.
        // Anything else returns the default, which means no plan.
        if (!cast.TalentOrder || cast.Fake || cast.Target != caster || !IsPartyHealSpell(cast.Spell)) return default;
        if (!IsPartyMember(caster) || caster == Leader) return default;
        // A leader who is uninjured or in another area gets no approach. The ordered-at timestamp
        // is not refreshed in that case either.
        if (Leader is not { } leader || !IsInjured(leader) || leader.AreaId != caster.AreaId) return default;
        // The order is stamped before the reach test. A doctor that is already in reach therefore
        // keeps its AI running for PartyHealSeconds.
        caster.PartyHealOrderedAt = Time;

        // Within 13 metres there is no approach: the doctor casts from where it stands.
        if (!InjuredOutOfReach(caster, leader)) return default;

        var chase = caster.PartyHealChase;
        // A chase aimed at a different leader, or one not re-ordered for six seconds, is treated
        // as new. Its give-up state is discarded with it.
        if (chase is not null && (chase.Leader != leader.Id || Time - chase.LastOrder > PartyHealSeconds))
        {
            chase = null;
        }
        // A refused plan's lockout is refreshed by the same order that refreshes the chase, and lapses with it:
        // a doctor that can reach again stops agreeing that they cannot.
        if (chase is not null && chase.GaveUpAt is { } given && Time - given >= PartyHealSeconds) chase = null;
        // The doctor gives up when a path leg has failed or the chase has run for twice
        // PartyHealSeconds. With PartyHealSeconds at 6 that limit is 12 seconds. A chase that has
        // already given up is not re-stamped.
        if (chase is { GaveUpAt: null } && (chase.Leg is { Failed: true } || Time - chase.Started >= PartyHealSeconds * 2))
        {
            // This stamp starts the six-second lockout checked above.
            chase.GaveUpAt = Time;
            if (Trace) Log($"[trace] {Time:0.000}s {caster}: party heal: no way into reach of {leader}, giving up");
        }
        if (chase is { GaveUpAt: not null })
        {
            // Every repeated order while given up refreshes LastOrder. That keeps the lockout's
            // chase from going stale by age.
            chase.LastOrder = Time;
            // Giving up says the leader is not reachable, not that the party is out of heals: when someone is
            // hurt within reach of the doctor, the doctor does the healing without the run.
            return HealReachesInjured(caster) ? default : new PartyHealDecision(null, chase, true);
        }
        // A fresh chase records the leader and its start time, and that start time drives the
        // twelve-second limit.
        chase ??= new PartyHealChase(leader.Id, Time);
        chase.LastOrder = Time;
        // The chase is stored only on this path. A given-up chase stays on the caster without
        // being stored again.
        caster.PartyHealChase = chase;
        return new PartyHealDecision(leader, chase, false);
    }

    /// <summary>
    /// Whether <paramref name="injured"/> is too hurt and too far to fix, walking in to mend them. The reach is
    /// the one KotOR2's <c>FUN_005196e0</c> reads into its chase's leash: 13 metres, squared.
    /// </summary>
    internal bool InjuredOutOfReach(CreatureObject caster, CreatureObject injured) =>
        IsInjured(injured) && injured.AreaId == caster.AreaId && Vector3.DistanceSquared(caster.Position, injured.Position) > 169f;

    /// <summary>
    /// Droids and creatures that are dead or destroyed never count as injured. Injured means at
    /// least 1 hit point and below half the maximum: with a maximum of 40, 19 hit points qualifies
    /// and 20 does not. A maximum of zero or less never qualifies.
    /// </summary>
    private static bool IsInjured(CreatureObject member) =>
        !member.Destroyed && !member.IsDead && !EquipRules.IsDroid(member) && member.MaxHitPoints is > 0 and var max
        && member.CurrentHitPoints is > 0 && member.CurrentHitPoints < max / 2f;

    /// <summary>Whether someone it could heal is already within the doctor's place-cast reach, where to stand.</summary>
    private bool HealReachesInjured(CreatureObject caster) => PartyMembers.Take(3).Any(m =>
        IsInjured(m) && Vector3.DistanceSquared(caster.Position, m.Position) < 225f);

    /// <summary>A lockout's grace passed: the doctor heals where it stands once and stops running.</summary>
    internal void GiveUpPartyHeal(CreatureObject caster, PartyHealChase chase, int group)
    {
        // Keeps an existing give-up time, so the lockout is not pushed back.
        chase.GaveUpAt ??= Time;
        if (HealReachesInjured(caster))
        {
            if (Trace) Log($"[trace] {Time:0.000}s {caster}: party heal: the leader can't be reached; someone injured is in reach: casting here");
            return;
        }
        if (Trace) Log($"[trace] {Time:0.000}s {caster}: party heal: the leader can't be reached, skipping the heal");
        // Only reached when nobody hurt is within 15 metres. Otherwise the cast goes ahead on the
        // spot.
        GiveUpCastApproach(caster, group);
    }

    private void UpdateJoinApproach(CreatureObject member)
    {
        if (member.JoinApproach is not { } join) return;
        var target = join.Target;
        // A round that has begun, or a queue with no attack on the target any more, ends the join.
        if (member.Round.Started || !HasAttackOn(member, target)) { member.JoinApproach = null; return; }

        // The mark moves only when the member has covered at least the closing distance since the
        // last mark. Small shuffles do not count as progress.
        if (Vector3.DistanceSquared(member.Position, join.Mark) >= ClosingDistanceSquared)
        {
            join.Mark = member.Position;
            join.MarkTime = Time;
        }
        // The join is kept while the target is alive and the last real progress is under six
        // seconds old.
        if (!(target.Destroyed || target is CreatureObject { IsDead: true }) && Time - join.MarkTime < 6) return;

        if (Trace) Log($"[trace] {Time:0.000}s {member} drops its join on {target}: {(target.Destroyed || target is CreatureObject { IsDead: true } ? "gone" : "no ground made")}");
        member.JoinApproach = null;
        // The queued attack is cleared together with the join, so the member does not keep walking
        // at a target it gave up on.
        ClearAllActions(member);
    }

    private static bool HasAttackOn(CreatureObject member, GameObject target)
    {
        foreach (var action in member.Actions)
        {
            if (action is AttackAction attack && attack.Attack.Target == target) return true;
        }
        return false;
    }

    public ItemRepository PartyRepository
    {
        get
        {
            // Created on first read and owned by the leader at that moment. With no leader, the
            // fallback owner id is used. A later change of leader does not update this owner;
            // RestorePartyRepository sets it again.
            _partyRepository ??= new ItemRepository(pageLoads: true)
            {
                Owner = Leader?.Id ?? 0x7F000000u
            };
            return _partyRepository;
        }
    }

    /// <summary>Whether <paramref name="creature"/>'s items live in the campaign's party repository.</summary>
    public bool UsesPartyRepository(CreatureObject creature) => creature.PartyMemberFlag
                                                                || (ItemTabOpenInHub && IsAvailableNpcObject(creature));

    /// <summary>A sub-screen's item walk, which claims the unread not-owned items, is open only in the hub.</summary>
    private bool ItemTabOpenInHub => SubScreen is 1 or 2 && IsPartyHubModule;

    /// <summary>
    /// Only objects that map to a slot the roster currently lists as available qualify.
    /// </summary>
    private bool IsAvailableNpcObject(CreatureObject creature) => NpcSlotOf(creature) is { } slot && Party.Available.ContainsKey(slot);

    /// <summary>The repository an object claims the unread not-owned items into.</summary>
    public List<ItemObject> RepositoryOf(CreatureObject creature) => UsesPartyRepository(creature) ? PartyRepository.Items : creature.Inventory;

    /// <summary>
    /// Returns false when the item is not in whichever store the creature routes to.
    /// </summary>
    internal bool RemoveFromRepository(CreatureObject creature, ItemObject item)
        => UsesPartyRepository(creature) ? PartyRepository.Remove(item) : creature.Inventory.Remove(item);

    /// <summary>
    /// Takes an NPC's carried equipment, gold and bought supplies into the shared economy, the way KotOR2's
    /// <c>CSWCreature::AssignNewPartyMember</c> does (<c>kotor2.exe</c> @ 0x004ff7b0). The moved items aren't
    /// repacked there, and the added components and chemicals are capped only below at zero.
    /// </summary>
    public void AbsorbCreatureInventory(CreatureObject creature)
    {
        // Gold is added in 64 bits and clamped to the int range, so a sum past int.MaxValue
        // saturates instead of wrapping. The player's own gold is never added to itself.
        if (creature != Player && creature.Gold != 0 && Player is { } party)
            party.Gold = (int)Math.Clamp((long)party.Gold + creature.Gold, int.MinValue, int.MaxValue);
        if (creature != Player && Player is { } partyCounters)
        {
            // Components and chemicals are clamped to a floor of zero, so a creature holding a
            // negative count cannot push the party total below zero.
            partyCounters.Components = (int)Math.Clamp((long)partyCounters.Components + creature.Components, 0, int.MaxValue);
            partyCounters.Chemicals = (int)Math.Clamp((long)partyCounters.Chemicals + creature.Chemicals, 0, int.MaxValue);
        }

        // The list is copied and the inventory cleared before routing. AddToParty then cannot find
        // the item still in the creature's list, and the loop does not iterate a list that
        // changes.
        var carried = creature.Inventory.ToList();
        creature.Inventory.Clear();
        foreach (var item in carried)
        {
            if (item.Destroyed) continue;
            // The neutral possessor is set before routing, and AddToParty decides the item's final
            // place.
            item.Possessor = 0x7F000000u;
            ItemRules.AddToParty(this, item, null, fireEvents: true, repack: false, autoEquip: true);
        }
    }

    /// <summary>
    /// Gives a party member with no apparel its default clothes. The item is added to the creature's inventory
    /// and equipped there, fired and not repacking. Each copy is one possession: an existing default in the party
    /// repository is equipped before any is created. Called once the holder has joined.
    /// </summary>
    public void EquipDefaultClothes(CreatureObject creature)
    {
        if (!creature.NeedsDefaultClothes) return;
        // The flag is cleared first, so this runs only once per creature, even when the apparel
        // slot is already filled.
        creature.NeedsDefaultClothes = false;
        if (creature.Equipment.ContainsKey(1)) return;  // The apparel slot is already filled.

        // A default already in the repository is reused before a new one is created. This keeps
        // one copy per wearer instead of multiplying them.
        var existing = PartyRepository.Items.Find(i => !i.Destroyed && i.Tag.Equals(DefaultClothesTemplate, StringComparison.OrdinalIgnoreCase));
        if (existing is null && ItemRules.Create(this, DefaultClothesTemplate, 1, null, false) is { } created)
        {
            existing = created;
            // Only newly created defaults are made undroppable. A reused copy keeps its own flag.
            existing.Dropable = false;
        }
        else if (existing is not null)
        {
            // The item is taken out of the repository before it is equipped, so it is not held in
            // both places.
            PartyRepository.Remove(existing);
        }
        if (existing is not null) ItemRules.Equip(this, creature, existing, 1, true, false);
    }

    /// <summary>
    /// Puts items into the campaign's party economy through the repository router; each item that lands there is
    /// marked as the player's.
    /// </summary>
    internal void RestoreToParty(IEnumerable<ItemObject> items)
    {
        // A copy is walked because AddToParty may change the source collection.
        foreach (var item in items.ToList())
        {
            if (item.Destroyed) continue;
            item.Possessor = 0x7F000000u;
            // The player's id is set only when AddToParty accepted the item. A refused item keeps
            // the neutral possessor.
            if (ItemRules.AddToParty(this, item, null, fireEvents: false, repack: false, autoEquip: true) && Player is { } player) item.Possessor = player.Id;
        }
    }

    /// <summary>
    /// Builds the campaign's party repository: the global <c>savenfo.gff</c>'s <c>PARTYINVENTORY</c> supplies its
    /// items, the party members' default clothes are created, and the resulting pool is flagged at once.
    /// </summary>
    public void RestorePartyRepository()
    {
        var items = new List<ItemObject>();
        foreach (var state in Campaign.PartyInventory)
        {
            if (state.Create(this, null) is { } restored) items.Add(restored);
        }

        // The flag is reset in finally, so a throw while restoring cannot leave counter conversion
        // silenced.
        SilentCounterConversion = true;
        try { RestoreToParty(items); } finally { SilentCounterConversion = false; }

        // The second weapon set: each restored item that belongs to it goes back into its slot.
        if (Player is { } player && WeaponSetsEnabled) foreach (var item in items)
        {
            // This runs after RestoreToParty, so an item already routed into the party is then
            // moved to its second-set slot.
            if (!item.Destroyed && ModuleSave.SecondSetSlot(item.Source) is { } slot) ItemRules.RestoreSecondSetItem(this, player, item, slot);
        }
        // The player is absorbed as well. Its gold and counters are skipped by the player check
        // inside, but its items still move into the repository.
        if (Player is { } playerAbsorbed) AbsorbCreatureInventory(playerAbsorbed);
        foreach (var member in SpawnedPartyNpcs()) AbsorbCreatureInventory(member);

        // Default clothes go through the same path as any other spawning creature's, so the repository owns them.
        foreach (var slot in Party.Members)
        {
            // Members with no spawned creature are skipped, and they get their clothes when they
            // spawn.
            if (_partyCreatures.TryGetValue(slot, out var creature)) EquipDefaultClothes(creature);
        }

        // The new count is taken after all additions, so the whole restored pool counts as flagged
        // at once.
        PartyRepository.NewCount = PartyRepository.CountFlagged();
        PartyRepository.Owner = (Leader ?? Player)?.Id ?? 0x7F000000u;
        if (Leader is { } leader && leader != Player)
        {
            // When someone other than the player leads, every item is re-marked as the leader's.
            // This overrides the player id set during restore.
            foreach (var item in PartyRepository.Items) item.Possessor = leader.Id;
        }
    }

    /// <summary>
    /// What the Party Select's dialog shows about a slot, which depends on where the NPC occurs: a vacant one is
    /// the template's own record, while an available one has had its name and class switched to its current form
    /// at the location whose script added it (<c>SetAvailableNPCId</c>).
    /// </summary>
    public PartySelectionNpc? PartySelectionInfo(int slot)
    {
        if (!Party.Available.TryGetValue(slot, out var availability)) return null;

        // A live party creature is preferred, then a spawned NPC that is not destroyed.
        if ((PartyCreature(slot) ?? (_spawnedNpcs.TryGetValue(slot, out var spawned) && !spawned.Destroyed ? spawned : null)) is { } member)
        {
            return Info(member.Name, member.Classes, member.PortraitId, member.GoodEvil, member.Source);
        }
        // The saved state is used only while it still belongs to the same template. A slot
        // re-pointed at another template falls through to reading that template.
        if (Campaign.Npcs.TryGetValue(slot, out var state)
            && state.Template.Equals(availability.TemplateResRef, StringComparison.OrdinalIgnoreCase))
        {
            return state.Source is { } utcs ? Info(utcs) : Info(state.Name, state.Classes, state.PortraitId, state.GoodEvil, null);
        }
        // A template that cannot be read gives no entry at all.
        if (Data.TryReadGff(availability.TemplateResRef, ResourceType.Utc)?.Root is not { } utc) return null;
        return Info(utc);
    }

    private PartySelectionNpc Info(GffStruct utc)
    {
        // Missing class or level fields read as 0.
        var classes = utc.GetList("ClassList").Select(c => (Class: c.GetInt("Class", 0), Level: c.GetInt("ClassLevel", 0))).ToList();
        // Missing fields fall back to a portrait of -1 and a GoodEvil of 50, the middle value. A
        // portrait of -1 means the Portrait string is used.
        return Info(CreatureTemplate.Read(utc, Data).Name, classes, utc.GetInt("PortraitId", -1), utc.GetInt("GoodEvil", 50), utc);
    }

    private PartySelectionNpc Info(string name, IReadOnlyList<(int Class, int Level)> classes, int portraitId, int goodEvil, GffStruct? source)
    {
        var level = 0;
        // The shown level is the sum of all class levels: a 4 in one class and a 3 in another
        // shows 7.
        foreach (var (_, classLevel) in classes) level += classLevel;
        // The last class listed is the one shown. An empty list gives -1.
        return new PartySelectionNpc(
            name,
            level,
            classes.Count > 0 ? classes[^1].Class : -1,
            portraitId is >= 0 and < 0xFFFE
                ? ObjectAppearance.PortraitTexture(Data, portraitId)
                : source?.GetString("Portrait") is { Length: > 0 } resRef ? resRef : null,
            goodEvil);
    }

    /// <summary>
    /// The NPC to draw for a vacant party slot's row. An available one is drawn from the creature it has, which
    /// is also what tells the player a row can be had before they've seen the location that offers it.
    /// </summary>
    public CreatureObject? PartySelectionCreature(int slot)
    {
        if (!Party.Available.TryGetValue(slot, out var availability)) return null;

        if ((PartyCreature(slot) ?? (_spawnedNpcs.TryGetValue(slot, out var spawned) && !spawned.Destroyed ? spawned : null)) is { } member)
            return member;

        // The template is read once. It supplies the texture variation even when a saved state is
        // used.
        var template = Data.TryReadGff(availability.TemplateResRef, ResourceType.Utc)?.Root;

        if (Campaign.Npcs.TryGetValue(slot, out var state) && string.Equals(state.Template, availability.TemplateResRef, StringComparison.OrdinalIgnoreCase))
        {
            // A texture variation stored on the saved copy wins, then the template's, then 1.
            if (state.Source is { } utcs) return DisplayCreature(utcs, utcs.GetInt("TextureVar", template?.GetInt("TextureVar", 1) ?? 1));

            // Display creatures have id 0 and are not placed in the world.
            var creature = new CreatureObject(0, state.Tag.Length > 0 ? state.Tag : template?.GetString("Tag") ?? "")
            {
                TextureVariation = template?.GetInt("TextureVar", 1) ?? 1,
                AppearanceType = state.Appearance,
                GoodEvil = state.GoodEvil
            };
            foreach (var (equipSlot, equipped) in state.Equipment)
            {
                var uti = equipped.Source
                    ?? Data.TryReadGff(equipped.Template, ResourceType.Uti)?.Root;
                // Items that cannot be read are left off, so the slot is drawn empty.
                if (DisplayItem(uti) is { } shown) creature.Equipment[equipSlot] = shown;
            }
            return creature;
        }

        return template is not null ? DisplayCreature(template, template.GetInt("TextureVar", 1)) : null;
    }

    private CreatureObject DisplayCreature(GffStruct utc, int textureVariation)
    {
        var creature = new CreatureObject(0, utc.GetString("Tag")) { TextureVariation = textureVariation, AppearanceType = utc.GetInt("Appearance_Type", 0), GoodEvil = utc.GetInt("GoodEvil", 50) };
        foreach (var entry in utc.GetList("Equip_ItemList"))
        {
            // Each entry's struct type is a single-bit slot mask: a type of 0x10 gives slot 4.
            var slot = BitOperations.TrailingZeroCount(entry.StructType);

            // An entry that carries BaseItem is itself the item. Otherwise it names a resource to
            // read.
            var item = entry.Contains("BaseItem") ? entry
                : entry.GetString("EquippedRes") is { Length: > 0 } resRef ? Data.TryReadGff(resRef, ResourceType.Uti)?.Root : null;
            // A struct type of 0 has no bit set and would map to slot 32, so it is skipped.
            if (entry.StructType != 0 && DisplayItem(item) is { } it) creature.Equipment[slot] = it;
        }
        return creature;
    }

    private static ItemObject? DisplayItem(GffStruct? uti)
    {
        if (uti is null) return null;
        return new ItemObject(0, "") { BaseItem = uti.GetInt("BaseItem", 0), ModelVariation = uti.GetInt("ModelVariation", 1), TextureVariation = uti.GetInt("TextureVar", 1) };
    }

    /// <summary>The overhead line (<see cref="HudMessageLine"/>), which holds a timed message, a status text and combat's string box until being told otherwise.</summary>
    public HudMessageLine CombatLine => _combatLine ??= new HudMessageLine(Data.Install.Game);

    /// <summary>
    /// Depends only on the installed game, so it is the same value for every creature.
    /// </summary>
    public int EngagedStrRef => HudMessageLine.EngagedStrRefFor(Data.Install.Game);

    /// <summary>
    /// A stored zero means no specific status, and the engaged string is shown instead.
    /// </summary>
    public int PartyStatus(CreatureObject creature) => creature.PartyStatusStrRef != 0 ? creature.PartyStatusStrRef : EngagedStrRef;

    /// <summary>
    /// Sets a member's per-creature status text, and shows it as the line since the leader is the member whose
    /// status the line follows.
    /// </summary>
    public void SetPartyStatus(CreatureObject creature, int strRef)
    {
        if (!IsPartyMember(creature)) return;
        // The change test runs before the store, so the trace fires only when the visible status
        // really differs.
        var changed = PartyStatus(creature) != strRef;
        creature.PartyStatusStrRef = strRef;
        // Only the leader's status reaches the line. Other members keep theirs silently until they
        // lead.
        if (creature == Leader) ShowCombatStatus(strRef);
        if (changed && Trace) Log($"[trace] {Time:0.000}s party status of {creature}: {strRef}{(creature == Leader ? " (shown)" : "")}");
    }

    /// <summary>Shows a combat-line string, telling the line whether an auto-pause holds the game.</summary>
    public void ShowCombatStatus(int strRef) => CombatLine.Set(strRef, (PausedBy & PauseSource.AutoPause) != 0);

    public void PushCombatStatus()
    {
        if (Leader is not { CombatMode: true } member) return;
        var status = PartyStatus(member);
        // The engaged default is not pushed, so an idle combat-mode leader does not overwrite what
        // the line already shows.
        if (status != EngagedStrRef) ShowCombatStatus(status);
    }

    /// <summary>A timed line counts down and falls back to the leader's combat status when it runs out.</summary>
    public void TickCombatLine(float dt)
    {
        var line = CombatLine;
        if (!line.Timed) return;
        line.Tick(dt);
        // Still timed means it has not expired yet. Only the tick that ends the timer falls
        // through.
        if (line.Timed) return;
        // Resets the leader to engaged. Because the leader leads, this also redraws the line.
        if (Leader is { } leader) SetPartyStatus(leader, EngagedStrRef);
    }

    private void ShowLeaderStatus(CreatureObject leader)
    {
        if (leader.CombatMode) ShowCombatStatus(PartyStatus(leader));
    }

    /// <summary>
    /// Reverts a creature's <see cref="PartyStatus"/> to the engaged string, once a rest, an arrival or an
    /// action's cleanup ends what it stated.
    /// </summary>
    internal static void FollowCleared(CreatureObject creature) => creature.PartyStatusStrRef = 0;

    private const int StrRefClosingOn = 42477;

    /// <summary>
    /// Closing on a target: a caster still out of range states that it is closing on it.
    /// </summary>
    internal void CastClosingStatus(CreatureObject caster, float distanceSquared)
    {
        // Within the closing distance the caster's status is left as it is.
        if (distanceSquared > ClosingDistanceSquared) SetPartyStatus(caster, StrRefClosingOn);
    }

    private bool PuppetsBuilt => IsTsl;

    /// <summary>
    /// The unsigned cast rejects negative slots as well as slots of 3 and above.
    /// </summary>
    public bool IsPupAvailable(int slot) => PuppetsBuilt && (uint)slot < 3 && Campaign.AvailablePuppets[slot].Status != 0;

    /// <summary>The puppet attached to a party member's object: the campaign's own object, or the member's copy in an area's creature list.</summary>
    public CreatureObject? PupLink(int slot) => _pupObjects.GetValueOrDefault(slot);

    /// <summary>A puppet's creature, once one has been spawned for it this run.</summary>
    public CreatureObject? PupObject(int slot) => _pupObjects.TryGetValue(slot, out var pup) && !pup.Destroyed ? pup : null;

    /// <summary>The puppet slot whose creature <paramref name="obj"/> is, or -1.</summary>
    public int PupSlotOf(GameObject? obj)
    {
        if (obj is null) return -1;
        foreach (var (slot, pup) in _pupObjects)
        {
            if (pup == obj) return slot;
        }
        return -1;
    }

    /// <summary>
    /// The creature a puppet is assigned to render "on" (<c>FUN_00506c40</c>, <c>kotor2.exe</c>): a party member
    /// takes precedence, else the player.
    /// </summary>
    public CreatureObject? PupOwner(int slot)
    {
        // The same unsigned guard keeps PupSlotOf's -1 from indexing.
        if (!PuppetsBuilt || (uint)slot >= 3) return null;
        foreach (var member in Party.Members)
        {
            // Party members are checked before the player, so a member bound to the slot wins.
            if (PartyCreature(member) is { } creature && creature.AssignedPup == slot) return creature;
        }
        return Player is { Destroyed: false } player && player.AssignedPup == slot ? player : null;
    }

    public CreatureObject? PupOwnerOf(GameObject? puppet) => PupOwner(PupSlotOf(puppet));

    /// <summary>
    /// Makes a puppet slot recruitable and binds its puppet-sheet entry to the object now standing for it
    /// (<c>AddAvailablePUP</c>, <c>0x00505ea0</c>): faction 23, move rate 6, and its puppet-sheet entry.
    /// </summary>
    public bool AddAvailablePupByObject(int slot, GameObject obj)
    {
        // An already available slot is refused, so a second call does not rebind or overwrite its
        // entry.
        if (!PuppetsBuilt || (uint)slot >= 3 || obj is not CreatureObject creature || obj.Destroyed || IsPupAvailable(slot)) return false;
        // Only the status is set to 1. The vacant half of the pair is kept.
        Campaign.AvailablePuppets[slot] = ((byte)1, Campaign.AvailablePuppets[slot].Vacant);
        creature.Faction = PartyPuppetFaction;
        creature.MovementRate = 6;
        // The entry is taken after faction and move rate are set, so the saved sheet carries them.
        Campaign.PuppetFiles[slot] = PuppetEntry(creature);
        return true;
    }

    /// <summary>
    /// Recruits a puppet from a template by building the NPC only to read it (<c>cs300oebasicnpc → FUN_004eced0 →
    /// AddAvailablePUP</c>), slot-guarded. A module that wants the built body attached to its object calls
    /// <see cref="AddAvailablePupByObject"/> directly.
    /// </summary>
    public bool AddAvailablePupByTemplate(int slot, string template)
    {
        if (!PuppetsBuilt || (uint)slot >= 3 || IsPupAvailable(slot)) return false;
        // The body exists only to be read and is dropped after, whether the add succeeded or not.
        if (AreaPopulator.TransientNpc(this, template) is not { } built) return false;
        var added = AddAvailablePupByObject(slot, built);
        AreaPopulator.DropTransient(built);
        return added;
    }

    /// <summary>
    /// Binds a puppet to a party NPC: only the slot is validated, the creature's identity isn't checked against
    /// <c>available_puppets</c> (<c>FUN_00506c80</c>). The link persists on the creature, not in the campaign.
    /// </summary>
    public bool AssignPup(int pup, int npc)
    {
        // The NPC index must be below 12, available and have an object. Which puppet it gets is
        // not checked further.
        if (!IsPupAvailable(pup) || (uint)npc >= 12 || !Party.Available.ContainsKey(npc) || NpcObject(npc) is not { } creature) return false;
        creature.AssignedPup = pup;
        return true;
    }

    /// <summary>
    /// Spawns a puppet backing slot at the given spot, creating it from its puppet-sheet entry on first spawn, or
    /// moves the backing it already has. <paramref name="facing"/> is in degrees, KotOR2's unit.
    /// </summary>
    public CreatureObject? SpawnAvailablePup(int slot, Vector3? position, float facing, bool resurrect)
    {
        if (!IsPupAvailable(slot)) return null;
        CreatureObject creature;
        Vector3 target;
        if (_pupObjects.TryGetValue(slot, out var existing))
        {
            // A destroyed backing is returned as it is, neither respawned nor moved.
            if (existing.Destroyed) return existing;
            creature = existing;
            target = position ?? creature.Position;
            // With no position given, the creature stays where it is and keeps its current facing.
            if (position is null) facing = creature.Facing;
        }
        else
        {
            if (!Campaign.PuppetFiles.TryGetValue(slot, out var saved)) return null;
            var (savedPosition, savedFacing) = StoredPlacement(saved);
            target = position ?? savedPosition;
            if (position is null) facing = savedFacing;
            creature = AreaPopulator.SpawnSavedCreature(this, saved, target, facing);
            // Resurrection is applied only on first spawn, and only when asked for with the
            // creature below 1 hit point.
            if (resurrect && creature.CurrentHitPoints < 1) ApplyEffect(creature, new Effect(EffectType.Resurrection), EffectDuration.Instant, 0, false);
            _pupObjects[slot] = creature;
        }
        MoveLiveSpawn(creature, target, facing);
        return creature;
    }

    private static (Vector3 Position, float Facing) StoredPlacement(GffStruct s)
    {
        var position = new Vector3(s.GetFloat("XPosition"), s.GetFloat("YPosition"), s.GetFloat("ZPosition"));
        var x = s.GetFloat("XOrientation");
        var y = s.GetFloat("YOrientation");
        // A zero orientation vector has no direction, so it falls back to a facing of 0.
        return (position, x != 0 || y != 0 ? GitFile.FacingFromVector(x, y) : 0);
    }

    /// <summary>
    /// <c>AddPartyPuppet</c> (<c>FUN_00506b60</c>): the slot must be recruitable and the object not already in the
    /// campaign's puppet list, which caps at two entries. Returns whether it was added.
    /// </summary>
    public bool AddPartyPuppet(int slot, GameObject obj)
    {
        var puppets = Campaign.Puppets;
        // The campaign list caps at two puppets, and a slot already listed is refused.
        if (puppets.Count >= 2 || !IsPupAvailable(slot) || obj is not CreatureObject creature || obj.Destroyed || puppets.Contains(slot)) return false;

        // Already a teammate under another slot? Each teammate backs one file, so a creature can't back two.
        foreach (var (other, pup) in _pupObjects)
        {
            if (other != slot && pup == creature) return false;
        }

        puppets.Add(slot);
        _pupObjects[slot] = creature;
        // Marked after it is listed, so a refused add never flags the creature.
        creature.IsPuppet = true;
        Log($"[party] {creature} joins as puppet {slot}");
        return true;
    }

    /// <summary>
    /// <c>RemovePartyPuppet</c> (<c>FUN_00506c00</c>): set <see cref="CreatureObject.IsPuppet"/> false and clear its
    /// effects, which tears the puppet's force power and aura VFX down. The link and the stored puppet-sheet entry
    /// survive, so the same teammate can be re-added. A slot not in the party's puppet list returns false before
    /// anything runs.
    /// </summary>
    public bool RemovePartyPuppet(int slot)
    {
        if (!Campaign.Puppets.Contains(slot)) return false;
        // Effects are cleared before the flag is dropped and the state saved. The stored entry
        // then records the puppet without its puppet effects.
        if (IsPupAvailable(slot) && PupObject(slot) is { } creature)
        {
            ClearEffects(creature);
            creature.IsPuppet = false;
            SavePupState(slot, clearActions: false);
        }
        // Delisted even when no live creature exists, so the slot can be despawned afterwards.
        Campaign.Puppets.Remove(slot);
        return true;
    }

    /// <summary>
    /// <c>FUN_00506e60</c>: despawns a puppet's creature, but only once it is not in the party's puppet list.
    /// The puppet-sheet entry survives for the next respawn.
    /// </summary>
    public bool DespawnPup(int slot)
    {
        // Slots still listed are refused. Removing from the list first is what allows a despawn.
        if ((uint)slot >= 3 || Campaign.Puppets.Contains(slot)) return false;
        // The link is dropped whether or not the creature was already destroyed.
        if (_pupObjects.Remove(slot, out var pup) && !pup.Destroyed) Destroy(pup);
        return true;
    }

    /// <summary>
    /// <c>SavePUPToGlobal</c> / <c>FUN_00505f20</c> (<c>kotor2.exe</c>): refreshes a puppet's puppet-sheet entry from its
    /// live state, run both before a save is written and when a teammate is dismissed. An addable puppet that was
    /// never spawned writes nothing.
    /// </summary>
    public void SavePupState(int slot, bool clearActions)
    {
        if (!PuppetsBuilt) return;
        // With no live creature nothing is written, so the previously stored entry remains.
        if (PupObject(slot) is not { } creature) return;

        if (clearActions) ClearAllActions(creature);
        Campaign.PuppetFiles[slot] = PuppetEntry(creature);
    }

    /// <summary>
    /// <c>0x005459d0</c>: runs <see cref="SavePupState"/> over all three backing slots, so every instance a
    /// campaign may carry is captured and the unspawned ones keep the body they already have.
    /// </summary>
    public void SaveAllPupStates(bool clearActions)
    {
        if (!PuppetsBuilt) return;
        for (var slot = 0; slot < 3; slot++) SavePupState(slot, clearActions);
    }

    /// <summary>As <see cref="SavePupState"/>, for a puppet whose backing object <paramref name="obj"/> is known.</summary>
    public void SavePupByObject(int slot, GameObject? obj)
    {
        if (!PuppetsBuilt || (uint)slot >= 3 || obj is not CreatureObject creature || obj.Destroyed) return;
        // Actions are always cleared here before the entry is taken.
        ClearAllActions(creature);
        Campaign.PuppetFiles[slot] = PuppetEntry(creature);
    }

    private GffStruct PuppetEntry(CreatureObject creature) => ModuleSave.PuppetEntry(this, creature);
}
