using System.Globalization;
using System.Numerics;
using System.Text;
using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Formats.Walkmesh;
using Pelbenia.Core.Game;

namespace Pelbenia.Core.World;

/// <summary>
/// The running module: the party (the selection, who is with whom, where they stand) and the party's
/// shared counters.
/// </summary>
public sealed partial class GameWorld
{
    /// <summary>The party's creatures: the client order's slots, then the leader moved to the front with
    /// the others kept in their relative order; a destroyed slot drops out. Cached while the order is
    /// unchanged.</summary>
    public IReadOnlyList<CreatureObject> PartyMembers
    {
        get
        {
            // Both lists are reused scratch buffers; the array built at the end is the only thing
            // that leaves the getter.
            var members = _partyScratch;
            members.Clear();
            foreach (var slot in Party.ClientOrder)
            {
                var creature = PartyCreature(slot);
                // A creature bound to two slots, or the player appearing again, is listed only
                // once.
                if (creature != null && !members.Contains(creature))
                    members.Add(creature);
            }
            var result = members;
            var leader = Leader;
            if (leader != null)
            {
                var at = members.IndexOf(leader);
                // A leader missing from the client order, such as the player, goes in front
                // without disturbing the others.
                if (at < 0) members.Insert(0, leader);
                else if (at > 0)
                {
                    result = _partyRotated;
                    result.Clear();
                    // When the leader sits at index at, the list is read as a rotation starting
                    // there, so members ahead of him move to the back in order; with [A, B, L, C]
                    // the result is [L, C, A, B].
                    for (var i = 0; i < members.Count; i++) result.Add(members[(at + i) % members.Count]);
                }
            }
            // The cached array is handed back unchanged when every entry matches by reference, so
            // callers that hold the previous result see the same instance until the order really
            // changes.
            if (_partyMembers != null && _partyMembers.Length == result.Count)
            {
                var cached = true;
                for (var i = 0; i < result.Count && cached; i++) cached = _partyMembers[i] == result[i];
                if (cached) return _partyMembers;
            }
            return _partyMembers = [.. result];
        }
    }

    // Entry bookkeeping for the conversation caller's party.
    internal void ReviveDownedPartyForConversation(GameObject caller)
    {
        var party = PartyMembers;
        var anyStanding = false;
        // When the whole party is down nobody is revived; the revival only happens while at least
        // one member still stands.
        foreach (var member in party) anyStanding |= member.CurrentHitPoints > 0;
        if (!anyStanding) return;
        foreach (var member in party)
        {
            if (member.CurrentHitPoints >= 1) continue; // Not dead: untouched.
            var effect = new Effect((int)EffectType.Resurrection) { Creator = caller.Id };
            // The first integer of the resurrection effect is set to 2 for this revival.
            effect.Ints[0] = 2;
            ApplyEffect(member, effect, EffectDuration.Instant, 0f, false);
        }
    }

    /// <summary>Rebuild the party's client order from an arrival: the members are sorted by the squared
    /// 2D distance between each member's spawn point and the arrival point, the earlier member first
    /// at the same distance; a member with no spawn point counts as standing at the arrival.</summary>
    internal void RebuildPartyOrder(Vector3 arrival, IReadOnlyDictionary<int, Vector3> spawnPoints)
    {
        var arrival2 = new Vector2(arrival.X, arrival.Y);
        var keyed = new List<(int Slot, float Distance, int EntryOrder)>();
        for (var i = 0; i < Party.Members.Count; i++)
        {
            var slot = Party.Members[i];
            // A member with no recorded spawn point gets distance zero, which sorts him ahead of
            // anyone placed away from the arrival.
            var position = spawnPoints.TryGetValue(slot, out var spawn) ? spawn : arrival;
            // The squared distance is used because it ranks the same as the true distance without
            // a square root; Z is ignored, so members on different floors compare only by their X
            // and Y.
            keyed.Add((slot, Vector2.DistanceSquared(arrival2, new Vector2(position.X, position.Y)), i));
        }
        // Ties on distance fall back to the order in Party.Members, which keeps the sort
        // deterministic even though List.Sort is not stable.
        keyed.Sort((a, b) => a.Distance != b.Distance ? a.Distance.CompareTo(b.Distance) : a.EntryOrder.CompareTo(b.EntryOrder));
        Party.RebuildClientOrder(keyed.Select(o => o.Slot));
        // A party of one has no order worth logging.
        if (keyed.Count > 1) Log($"[party] module load: party order [{string.Join(", ", Party.ClientOrder)}] (the member nearer {arrival} first)");
    }

    /// <summary>The spawn point the campaign saved for a slot's NPC, placed on the walkmesh;
    /// <paramref name="arrival"/> when no saved position exists.</summary>
    private Vector3 TransitionSpawnPoint(int slot, CreatureObject creature, Vector3 arrival)
    {
        var source = Campaign.Npcs.GetValueOrDefault(slot)?.Source;
        // Only the X field is checked; a record that holds X but lacks Y or Z reads those as
        // whatever GetFloat returns for a missing field.
        if (source == null || !source.Contains("XPosition")) return arrival;
        return SavedMemberPosition(creature, new Vector3(source.GetFloat("XPosition"), source.GetFloat("YPosition"), source.GetFloat("ZPosition")), quiet: true);
    }

    /// <summary>A loaded member's standing spot - his own creature object's; null when it has none or
    /// it is the player's.</summary>
    private (Vector3 Position, float Facing)? LiveMemberSpot(int slot)
    {
        var creature = NpcObject(slot);
        // The player is excluded so that a slot bound to the player never supplies the player's
        // own spot as a companion's spot.
        return creature == null || creature == Player ? null : (creature.Position, creature.Facing);
    }

    /// <summary>The live creature a party slot is in; null when none is bound or it was destroyed.</summary>
    public CreatureObject PartyCreature(int slot) =>
        slot == -1 ? Player
        : _partyCreatures.TryGetValue(slot, out var creature) && !creature.Destroyed ? creature : null;

    /// <summary>The party slot a creature occupies; null when it is not a party member.</summary>
    public int? PartySlotOf(GameObject creature)
    {
        if (creature == Player) return -1;
        foreach (var (slot, member) in _partyCreatures)
            if (member == creature && Party.Members.Contains(slot)) return slot;
        return null;
    }

    /// <summary>Whether some party member still stands, the player included.</summary>
    public bool AnyPartyMemberStanding
    {
        get
        {
            foreach (var member in PartyMembers)
                if (!member.Destroyed && (member.CurrentHitPoints >= 1 || member.MaxHitPoints <= 0)) return true;
            return false;
        }
    }

    public bool IsPartyMember(GameObject creature)
    {
        if (creature == null) return false;
        if (creature == Player) return true;
        foreach (var slot in Party.Members)
        {
            if (_partyCreatures.TryGetValue(slot, out var member) && member == creature && !member.Destroyed)
                return true;
        }
        // The leader counts even when no joined slot holds him.
        return creature == Leader;
    }

    /// <summary>Add a party member, the creature bound to its slot. False when the party is full, for a slot
    /// out of range, not available or already joined, or when the creature is destroyed or bound to another
    /// slot.</summary>
    public bool AddPartyMember(int slot, CreatureObject creature)
    {
        // On KotOR 1 no one can join while the player is swapped out; KotOR 2 allows it.
        if (Party.PlayerSwappedOut && !IsTsl) return false;
        // The party holds at most two joined members besides the player, and slots run from 0 to
        // 31.
        if (Party.Members.Count >= 2 || slot < 0 || slot >= 32 || !Party.Available.ContainsKey(slot)
            || creature.Destroyed || Party.Members.Contains(slot) || TiedToOtherSlot(creature, slot)) return false;
        // The first member joining while the player is in stealth turns solo mode on.
        if (Party.Members.Count == 0 && Player is { } solo && InStealthMode(solo)) Party.SoloMode = true;
        Party.Members.Add(slot);
        _partyCreatures[slot] = creature;
        _npcObjects[slot] = creature;
        creature.PartyMemberFlag = true;
        // The order matters: the inventory is absorbed before default clothes are equipped, and
        // feats and alignment are brought up to date before the puppet joins and listeners hear of
        // the change.
        AbsorbCreatureInventory(creature);
        EquipDefaultClothes(creature);
        CatchUpCompanionFeats(creature);
        RecomputeCompanionAlignment(creature);
        JoinAssignedPuppet(creature);
        PartyChanged?.Invoke();
        return true;
    }

    /// <summary>Whether some other slot's NPC object is this creature - a party NPC never joins under a
    /// second slot.</summary>
    private bool TiedToOtherSlot(CreatureObject creature, int slot)
    {
        // All 32 slots are scanned, including slots that have not joined, so a creature tied to
        // any other slot's NPC object is refused.
        for (var other = 0; other < 32; other++)
            if (other != slot && NpcObject(other) == creature) return true;
        return false;
    }

    /// <summary>Tie a slot's NPC object cache to the given creature.</summary>
    public void SetAvailableNpcId(int slot, CreatureObject creature)
    {
        // Out-of-range slots are ignored without error.
        if (slot < 0 || slot >= 32) return;
        _npcObjects[slot] = creature;
    }

    /// <summary>Drop a destroyed creature from the party and NPC caches: a destroyed leader other than the
    /// player hands the lead on first, and the slot that held it loses its object.</summary>
    public void DestroyObjectPartyStep(GameObject obj)
    {
        if (obj is not CreatureObject creature) return;
        // The lead is handed on before the creature leaves the tables, while it can still be found
        // as the current leader.
        if (creature == Leader && creature != Player) SwitchPartyLeader(1, true);
        int? npcId = null;
        foreach (var (slot, member) in _npcObjects)
            if (member == creature) { npcId = slot; break; }
        if (npcId != null) _npcObjects.Remove(npcId.Value);
        ClearPupLinkOf(creature);
        // Only the first matching slot is removed; the early return also avoids changing the
        // dictionary while it is being enumerated.
        foreach (var (slot, member) in _partyCreatures)
        {
            if (member != creature) continue;
            _partyCreatures.Remove(slot);
            if (Party.LeaderSlot == slot)
            {
                Party.LeaderSlot = -1; // The repository follows the player back.
                if (Player is { } p) SetPartyRepositoryOwner(p);
            }
            Log($"[party] {creature} destroyed by script: slot {slot} loses its object");
            PartyChanged?.Invoke();
            return;
        }
    }

    /// <summary>A creature's gold: a party member's is the player's.</summary>
    public int GoldOf(CreatureObject creature) => IsPartyMember(creature) && Player != null ? Player.Gold : creature.Gold;

    /// <summary>Add to a creature's gold: a party member's goes to the player's - the one wallet.</summary>
    public void AddGold(CreatureObject creature, int amount)
    {
        var target = IsPartyMember(creature) ? Player ?? creature : creature;
        // The sum is taken in long so that adding to a value near int.MaxValue cannot wrap; the
        // result stays between 0 and 999,999,999, so a large negative amount bottoms out at 0.
        target.Gold = (int)Math.Clamp((long)target.Gold + amount, 0, 999_999_999L);
    }

    /// <summary>Set a creature's gold: a party member's goes to the player's.</summary>
    public void SetGold(CreatureObject creature, int amount)
        => (IsPartyMember(creature) ? Player ?? creature : creature).Gold = Math.Clamp(amount, 0, 999_999_999);

    /// <summary>Zero a spawned party member's own component and chemical counts; the party's counts are
    /// the player's.</summary>
    private static void ForgetSavedPartyCounters(CreatureObject member)
    {
        // A spawned member's own counters are zeroed because the counts in use are the player's;
        // anything left on the member would otherwise sit unused and could be read when he leaves
        // the party.
        member.Components = 0;
        member.Chemicals = 0;
    }

    /// <summary>The creature a party member's counts file under: the player's, the one wallet.</summary>
    private CreatureObject CounterHolder(CreatureObject creature)
        => IsPartyMember(creature) ? Player ?? creature : creature;

    /// <summary>The components counter: a party member's is the player's.</summary>
    public int ComponentsOf(CreatureObject creature) => CounterHolder(creature).Components;

    /// <summary>The chemicals counter: a party member's is the player's.</summary>
    public int ChemicalsOf(CreatureObject creature) => CounterHolder(creature).Chemicals;

    /// <summary>Set the components counter: a party member's goes to the player's - the one wallet.</summary>
    public void SetItemComponents(CreatureObject creature, int value)
        => CounterHolder(creature).Components = Math.Clamp(value, 0, 999_999_999);

    /// <summary>Set the chemicals counter: a party member's goes to the player's - the one wallet.</summary>
    public void SetItemChemicals(CreatureObject creature, int value)
        => CounterHolder(creature).Chemicals = Math.Clamp(value, 0, 999_999_999);

    /// <summary>
    /// Add components to the party's one wallet (the creature's own when it is not a party member);
    /// returns the actual change, with an optional feedback line.
    /// </summary>
    public int AddItemComponents(CreatureObject creature, int amount, bool feedback)
    {
        var before = ComponentsOf(creature);
        // The long sum caps at 999,999,999 before narrowing; a negative total is then clamped to 0
        // by the setter.
        SetItemComponents(creature, (int)Math.Min((long)before + amount, 999_999_999));
        // The change is measured after clamping, so it can be smaller than the amount asked for,
        // or negative; from 999,999,990, adding 20 gives 9.
        var change = ComponentsOf(creature) - before;
        if (feedback) CounterFeedback(creature, AcquiredComponentsStrRef, change);
        return change;
    }

    /// <summary>Add chemicals to the party's one wallet (the creature's own when it is not a party
    /// member); returns the actual change, with an optional feedback line.</summary>
    public int AddItemChemicals(CreatureObject creature, int amount, bool feedback)
    {
        var before = ChemicalsOf(creature);
        SetItemChemicals(creature, (int)Math.Min((long)before + amount, 999_999_999));
        var change = ChemicalsOf(creature) - before;
        if (feedback) CounterFeedback(creature, AcquiredChemicalsStrRef, change);
        return change;
    }

    /// <summary>Silence every counter conversion's acquired line.</summary>
    internal bool SilentCounterConversion { get; set; }

    /// <summary>The acquired feedback line for a counter gain: sent only for a positive amount, with the
    /// amount in place of <c>&lt;CUSTOM0&gt;</c>.</summary>
    internal void CounterFeedback(GameObject recipient, uint strRef, int change)
    {
        // Losses and zero changes never produce a line, and the silence flag suppresses gains as
        // well.
        if (change <= 0 || recipient == null || SilentCounterConversion) return;
        // The placeholder is replaced with an ordinal, invariant-culture number, so it is never
        // grouped with separators.
        SendFeedback(recipient, Data.Tlk.GetString(strRef).Replace("<CUSTOM0>", change.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal), false);
    }

    /// <summary>Remove a party member; false for a slot not joined. The creature stays in the area.</summary>
    public bool RemovePartyMember(int slot) => RemovePartyMember(slot, switchLoop: false);

    /// <summary>The leader switch loop's removal: it may take a member off a party the player has
    /// swapped out of.</summary>
    internal bool RemovePartyMember(int slot, bool switchLoop)
    {
        if (IsTsl)
        {
            // On KotOR 2 a companion's state is saved even for a slot that is only available and
            // not joined; that slot then reports false after its state has been saved.
            if (Party.Members.Count == 0 || !Party.Available.ContainsKey(slot)) return false;
            var live = _partyCreatures.GetValueOrDefault(slot) ?? NpcObject(slot);
            // The player's own creature is saved only when it is the controlled NPC's slot.
            if (live != null && !live.Destroyed && (live != Player || slot == Party.ControlledNpc))
            {
                ClearEffects(live, false);
                LeaveWithPuppet(live);
                SaveNpcState(slot, live);
            }
            if (!Party.Members.Contains(slot)) return false;
        }
        else
        {
            // Only the leader switch loop may remove a member while the player is swapped out on
            // KotOR 1.
            if (Party.PlayerSwappedOut && !switchLoop) return false;
            if (!Party.Members.Contains(slot) || !Party.Available.ContainsKey(slot)) return false;
            // The companion's effects clear on leaving; the player's stay.
            if ((_partyCreatures.GetValueOrDefault(slot) ?? NpcObject(slot)) is { Destroyed: false } leaving && leaving != Player)
                ClearEffects(leaving, false);
        }
        Party.Members.Remove(slot);
        // An empty party leaves solo mode.
        if (Party.Members.Count == 0) SetSoloMode(false, false);
        if (_partyCreatures.TryGetValue(slot, out var creature)) creature.PartyMemberFlag = false;
        _partyCreatures.Remove(slot);
        // A leaving leader hands the lead back to the player along with the party repository.
        if (Party.LeaderSlot == slot)
        {
            Party.LeaderSlot = -1; // The repository follows the player back.
            if (Player is { } p) SetPartyRepositoryOwner(p);
        }
        PartyChanged?.Invoke();
        return true;
    }

    /// <summary>Whether a slot is with the party: joined, or (KotOR 2) the controlled NPC while the player
    /// is swapped out.</summary>
    public bool IsNpcPartyMember(int slot) =>
        Party.Members.Contains(slot) || IsTsl && Party.PlayerSwappedOut && slot == Party.ControlledNpc;

    /// <summary>
    /// Make a party NPC unavailable. KotOR 2 removes the member and forgets the spawned NPC first; KotOR 1
    /// keeps a joined member's entry in the cleared-members table. False for a slot with no NPC defined.
    /// </summary>
    public bool RemoveAvailableNpc(int slot)
    {
        if (IsTsl)
        {
            // RemovePartyMember returns false for a slot that is not joined, so a slot that is
            // only available is still forgotten and removed here.
            RemovePartyMember(slot);
            ForgetSpawnedNpc(slot);
            return Party.Available.Remove(slot);
        }
        if (!Party.Available.Remove(slot, out var npc)) return false;
        // A joined member's NPC entry is kept in the cleared-members table; he stays in
        // Party.Members.
        if (Party.Members.Contains(slot)) Party.ClearedMembers[slot] = npc;
        return true;
    }

    /// <summary>
    /// Take a member out of the party and despawn his creature.
    /// False when the slot is still joined or no creature is found to take out.
    /// </summary>
    public bool RemoveNpcFromPartyToBase(int slot)
    {
        var creature = _partyCreatures.GetValueOrDefault(slot) ?? NpcObject(slot);
        // If the slot is still joined after the removal, DespawnNpc refuses it and the creature is
        // left in place.
        RemovePartyMember(slot);
        return DespawnNpc(slot, creature);
    }

    /// <summary>Destroy an unjoined slot's creature and forget the slot's NPC object.</summary>
    private bool DespawnNpc(int slot, CreatureObject known)
    {
        if (slot < 0 || slot >= 32 || Party.Members.Contains(slot)) return false;
        // The slot's live NPC object takes priority; the creature passed in is used only if it has
        // not been destroyed.
        var creature = NpcObject(slot) ?? (known is { Destroyed: false } ? known : null);
        _npcObjects.Remove(slot); // A later spawn binds afresh.
        if (creature == null) return false;
        Destroy(creature);
        return true;
    }

    /// <summary>The scripts' SetPartyLeader: -1 first resurrects each dead player-controlled party member.</summary>
    public bool ScriptSetPartyLeader(int npc)
    {
        if (npc != -1) return SetPartyLeader(npc);
        // The list is copied because resurrection can change the party while the loop runs.
        foreach (var member in PartyMembers.ToList())
            if (member.PartyMemberFlag && member.IsPC && member.IsDead)
                ApplyEffect(member, new Effect((int)EffectType.Resurrection), EffectDuration.Instant, 0f, false);
        SetPartyLeader(-1);
        return true;
    }

    /// <summary>
    /// Put a member at the head of the party. False for a slot with no creature or not joined; on a
    /// change the new leader takes over perception, following, combat mode, the journal and the party
    /// repository.
    /// </summary>
    public bool SetPartyLeader(int slot)
    {
        // Slot -1 needs no membership check; any other slot must be joined and have a live
        // creature.
        if (PartyCreature(slot) == null || slot != -1 && !Party.Members.Contains(slot)) return false;
        // Setting the same leader again skips the handover but still raises PartyChanged.
        var changed = Party.LeaderSlot != slot;
        var previous = Leader;
        Party.LeaderSlot = slot;
        if (changed)
        {
            if (Leader is { } leader)
            {
                // Perception is handed over first, before the follow and combat state are rebuilt
                // around the new leader.
                HandOverPerception(previous, leader);
                Following.LeaderChanged(leader);
                RemoveFirstFollow(leader);
                CombatModeLeaderChanged(leader);
                ResendJournal();
                SetPartyRepositoryOwner(leader);
                ShowLeaderStatus(leader);
            }
        }
        PartyChanged?.Invoke();
        return true;
    }

    /// <summary>Remove the first follow action in the leader's queue.</summary>
    private static void RemoveFirstFollow(CreatureObject leader)
    {
        for (var node = leader.Actions.First; node != null; node = node.Next)
        {
            // Only the first FollowLeaderAction is removed; any later follow actions stay in the
            // queue.
            if (node.Value is not FollowLeaderAction) continue;
            leader.Actions.Remove(node);
            FollowCleared(leader);
            return;
        }
    }

    /// <summary>Spawn an available NPC at a position: a living NPC object is moved there, else the saved
    /// creature or the template is spawned. Returns null when neither a saved creature nor its template
    /// resolves.</summary>
    public CreatureObject SpawnAvailableNpc(int slot, Vector3 position, float facing)
    {
        // A living NPC object is reused rather than respawned, which keeps his current state; only
        // the faction, experience, feats and alignment are brought up to date.
        if (Party.EntryOf(slot) != null && NpcObject(slot) is { } living)
        {
            TakePlayerFaction(living);
            MoveLiveSpawn(living, position, facing);
            CatchUpExperience(slot, living);
            CatchUpCompanionFeats(living);
            RecomputeCompanionAlignment(living);
            return living;
        }
        var spawn = NpcObject(slot, position, facing, out bool fromSave);
        if (spawn == null) return null;
        TakePlayerFaction(spawn);
        // A saved creature that comes back dead outside a save load is resurrected.
        if (fromSave && !LoadingFromSave && spawn.IsDead)
            ApplyEffect(spawn, new Effect((int)EffectType.Resurrection), EffectDuration.Instant, 0f, false);
        CatchUpExperience(slot, spawn);
        CatchUpCompanionFeats(spawn);
        RecomputeCompanionAlignment(spawn);
        return spawn;
    }

    /// <summary>On KotOR 2 a spawned party NPC takes the player's faction.</summary>
    private void TakePlayerFaction(CreatureObject npc)
    {
        if (IsTsl && Player is { } host && host != npc) npc.Faction = host.Faction;
    }

    /// <summary>Move a living party member to a spawn point: his actions cleared, placed on the walkmesh
    /// (or at the origin when there is no floor), in the current area.</summary>
    internal void MoveLiveSpawn(CreatureObject creature, Vector3 point, float facing)
    {
        ClearAllActions(creature);
        // A point with no walkmesh room under it sends the creature to the origin rather than
        // leaving it off the floor.
        creature.Position = Walkmesh != null && Walkmesh.HasRoomUnder(point) ? SafeLocation(point, creature.Size, creature) : Vector3.Zero;
        // Without an area, the creature gets the fixed area id 0x7F000000.
        creature.AreaId = Area?.Id ?? 0x7F000000u;
        creature.Placed();
        creature.Facing = facing;
        if (Trace) Log($"[trace] {Time:0.000}s {creature}: live spawn moved to {creature.Position}");
    }

    /// <summary>Spawn a slot's creature: the saved one when the campaign holds it for the same template,
    /// the template's otherwise; null when neither resolves.</summary>
    internal CreatureObject NpcObject(int slot, Vector3 position, float facing, out bool fromSave)
    {
        fromSave = false;
        var npc = Party.EntryOf(slot);
        if (npc == null) return null; // A slot with no NPC defined.
        // A saved state made for a different template is ignored, compared case-insensitively, so
        // the template is spawned fresh.
        var state = Campaign.Npcs.TryGetValue(slot, out var known) && known.Template.Equals(npc.TemplateResRef, StringComparison.OrdinalIgnoreCase) ? known : null;
        var source = state?.Source;
        if (source != null)
        {
            fromSave = true;
            var saved = AreaPopulator.SpawnSavedCreature(this, source, position, facing);
            _npcObjects[slot] = saved;
            return saved;
        }
        var spawn = AreaPopulator.SpawnCreature(this, npc.TemplateResRef, position, facing, c =>
        {
            // Default clothes are turned off inside the spawn callback, before the slot settings
            // are applied.
            c.NeedsDefaultClothes = false;
            if (state != null) state.ApplyTo(this, c);
            else ApplyTemplateSlot(npc, c, false);
        });
        if (spawn == null)
        {
            Log($"SpawnAvailableNPC: slot {slot}: no template {npc.TemplateResRef}.utc and no saved creature: not spawned");
            return null;
        }
        _npcObjects[slot] = spawn;
        return spawn;
    }

    /// <summary>Apply a slot's settings to a template spawn: an absorbed inventory is discarded (only
    /// marked destroyed for a transient spawn), then the minimum-health, plot and experience overrides and
    /// the join state.</summary>
    internal void ApplyTemplateSlot(PartyNpc npc, CreatureObject c, bool transient)
    {
        if (npc.ItemsAbsorbed)
        {
            foreach (var item in c.Inventory)
            {
                // A transient spawn only marks its items destroyed and does not run Destroy on
                // them.
                if (transient) item.Destroyed = true;
                else Destroy(item);
            }
            c.Inventory.Clear();
        }
        if (npc.MinOneHP is { } minOneHP) c.MinOneHP = minOneHP;
        if (npc.Plot is { } plot) c.Plot = plot;
        if (npc.Experience is { } xp) c.Experience = xp;
        ApplyJoinedState(npc, c);
    }

    /// <summary>Bring in the party's members: their creatures spawn, then the party is placed.</summary>
    public void SpawnParty()
    {
        SpawnPartyMembers();
        PlaceSpawnedParty();
    }

    /// <summary>The first part of <see cref="SpawnParty"/>: each member's creature spawns at his live spot
    /// or the player's, a member that can not be spawned is dropped, and the party order is rebuilt
    /// against the arrival.</summary>
    public void SpawnPartyMembers()
    {
        if (Player == null) return;
        var arrival = Player.Position;
        var spawnPoints = new Dictionary<int, Vector3>();
        // The members are iterated over a copy, because members that fail to spawn are removed
        // during the loop.
        foreach (var slot in Party.Members.ToList())
        {
            // Without a loaded creature of his own, a member spawns on the player's spot.
            var spot = LiveMemberSpot(slot) ?? (Player.Position, Player.Facing);
            var spawned = SpawnAvailableNpc(slot, spot.Position, spot.Facing);
            if (spawned is { } spawn)
            {
                _partyCreatures[slot] = spawn;
                spawn.PartyMemberFlag = true;
                ForgetSavedPartyCounters(spawn);
                // The spawn point used for ordering comes from the campaign's saved position, not
                // from the spot where the creature actually spawned.
                spawnPoints[slot] = TransitionSpawnPoint(slot, spawn, arrival);
            }
            else
            {
                Log($"party: member slot {slot} could not be spawned: dropped from the party");
                Party.Members.Remove(slot);
            }
        }
        // The order is rebuilt only after every failed member has been dropped, so it never lists
        // a slot that has no creature.
        RebuildPartyOrder(arrival, spawnPoints);
        LinkControlledNpc();
        RestorePartyRepository();
        RestorePuppetsOnModuleLoad();
    }

    /// <summary>The second part of <see cref="SpawnParty"/>: a leader slot without a creature falls back
    /// to the player, and the party is placed in formation.</summary>
    public void PlaceSpawnedParty()
    {
        if (Player == null) return;
        // A leader slot whose creature failed to spawn falls back to the player before formation
        // placement.
        if (Party.LeaderSlot != -1 && !_partyCreatures.ContainsKey(Party.LeaderSlot)) Party.LeaderSlot = -1;
        PlacePartyInFormation(true);
        PartyChanged?.Invoke();
    }

    /// <summary>A saved member's position on the walkmesh; the origin when there is no floor under it.</summary>
    internal Vector3 SavedMemberPosition(CreatureObject creature, Vector3 position, bool quiet = false)
    {
        if (Walkmesh != null && Walkmesh.HasRoomUnder(position))
            return SafeLocation(position, creature.Size, creature);
        if (!quiet) Log($"save load: no walkmesh under party member {creature} at {position}: placed at (0, 0, 0) (0x004bb600)");
        return Vector3.Zero;
    }

    /// <summary>A save load's party spawn: each member's creature spawns at his live spot, else where the
    /// save says it stood, else at the player; a member that can not be spawned is dropped. Each saved
    /// object id is mapped to the spawned member.</summary>
    public void SpawnSavedPartyMembers()
    {
        if (Player == null) return;
        var arrival = Player.Position;
        var spawnPoints = new Dictionary<int, Vector3>();
        foreach (var slot in Party.Members.ToList())
        {
            var source = Campaign.Npcs.GetValueOrDefault(slot)?.Source;
            var position = Player.Position;
            var facing = Player.Facing;
            // A loaded member's own creature wins over the saved point.
            if (LiveMemberSpot(slot) is (var spotPosition, var spotFacing)) { position = spotPosition; facing = spotFacing; }
            else if (source != null)
            {
                position = new Vector3(source.GetFloat("XPosition"), source.GetFloat("YPosition"), source.GetFloat("ZPosition"));
                var xOrient = source.GetFloat("XOrientation");
                var yOrient = source.GetFloat("YOrientation");
                // A zero orientation vector carries no facing, so the player's facing is kept.
                if (xOrient != 0f || yOrient != 0f) facing = GitFile.FacingFromVector(xOrient, yOrient);
            }
            var member = SpawnAvailableNpc(slot, position, facing);
            if (member == null)
            {
                Log($"save load: party member slot {slot} could not be spawned: dropped from the party");
                Party.Members.Remove(slot); continue;
            }
            _partyCreatures[slot] = member;
            member.PartyMemberFlag = true;
            ForgetSavedPartyCounters(member);
            // The walkmesh check runs after the spawn; a member with no floor under him is moved
            // to the origin.
            member.Position = SavedMemberPosition(member, position);
            spawnPoints[slot] = member.Position;
            member.Facing = facing;
            member.Commandable = true;
            ClearAllActions(member);
            PlaceWithoutSubareaEvents(member);
            // The saved object id maps to the spawned member.
            if (source != null && source.Contains("BrObjectId"))
                (SavedIdRemap ??= [])[(uint)source.GetInteger("BrObjectId")] = member;
        }
        RebuildPartyOrder(arrival, spawnPoints);
        LinkControlledNpc();
        RestorePartyRepository();
        RestorePuppetsOnModuleLoad();
        // The map is left empty rather than null even when no member carried an id, which signals
        // that the party spawn has run.
        SavedIdRemap ??= [];
    }

    /// <summary>The second part of <see cref="SpawnSavedPartyMembers"/>: the party is placed, the saved
    /// leader takes the lead, and the members' saved action queues are restored.</summary>
    public void FinishSavedParty(int leaderSlot)
    {
        if (Player == null) return;
        if (Party.LeaderSlot != -1 && !_partyCreatures.ContainsKey(Party.LeaderSlot)) Party.LeaderSlot = -1;
        PlacePartyInFormation();
        PartyChanged?.Invoke();
        // The saved leader is set after formation placement, so the handover sees placed
        // creatures.
        if (leaderSlot != -1 && _partyCreatures.ContainsKey(leaderSlot)) SetPartyLeader(leaderSlot);
        RestoreSavedPartyQueues();
    }

    /// <summary>Rebuild each loaded member's action queue from his saved record, the actions queued since
    /// the spawn kept after it; then the saved object ids are resolved and the id map is dropped.</summary>
    private void RestoreSavedPartyQueues()
    {
        SavedIdRemap ??= [];
        ModuleSave.RestoreDeferredPlayerActions(this);
        foreach (var slot in Party.Members)
        {
            if (!_partyCreatures.TryGetValue(slot, out var member)) continue;
            if (Campaign.Npcs.GetValueOrDefault(slot)?.Source is not { } source) continue;
            // Actions queued since the spawn are put after the restored saved actions, so the
            // saved queue runs first.
            var queued = member.Actions.ToList();
            member.Actions.Clear();
            ModuleSave.RestorePartyMemberActions(this, member, source, $"availnpc{slot}", "kept on load: Pelbenia's fix of 11.3");
            foreach (var action in queued) member.Actions.AddLast(action);
        }
        ModuleSave.ResolveAfterParty(this, Objects.ToList());
        // Once the ids are resolved the map is dropped, so later spawns are not remapped.
        SavedIdRemap = null;
    }

    /// <summary>Ask for the party selection screen with up to two forced available slots. A refused
    /// request is logged and dropped; without a listener the selection opens and completes at once.</summary>
    public void RequestPartySelection(string exitScript, int force1, int force2, bool fromScript = true)
    {
        if (PartySelectionRefused(fromScript)) { Log($"[party] party selection refused (controlled NPC {Party.ControlledNpc}, unescapable {AreaUnescapable}, from script {fromScript})"); return; }
        // Forced slots that are negative, not available, or repeated are dropped, so the list
        // holds at most two distinct slots.
        var available = new[] { force1, force2 }.Where(s => s >= 0 && Party.Available.ContainsKey(s)).Distinct().ToList();
        var request = new PartySelectionRequest(exitScript, available, fromScript);
        if (PartySelectionRequested != null) PartySelectionRequested(request);
        else
        {
            // Headless: no selection screen to show - the selection completes on the spot.
            OpenPartySelection(request);
            CompletePartySelection(request, available);
        }
    }

    /// <summary>
    /// Open the party selection: unless the player is swapped out, each available NPC's live state is
    /// saved first, with the puppets'.
    /// </summary>
    public PartySelection OpenPartySelection(PartySelectionRequest request, int? slots = null)
    {
        if (!Party.PlayerSwappedOut)
        {
            // The states are saved before the selection is built, so the screen works from
            // up-to-date NPC records.
            for (var slot = 0; slot < 32; slot++)
                if (Party.Available.ContainsKey(slot) && LiveNpcObject(slot) is { } live) SaveNpcState(slot, live);
            SaveAllPupStates(false);
        }
        return new PartySelection(Party, request, slots ?? PartyScreenSlots);
    }

    /// <summary>Whether party selection is refused: the player swapped out, missing or destroyed, no area,
    /// or an unescapable area for a request not from a script.</summary>
    public bool PartySelectionRefused(bool fromScript) =>
        Party.PlayerSwappedOut || Player is not { Destroyed: false } || Area == null
        || AreaUnescapable && !fromScript;

    /// <summary>How many slots the party selection screen holds for the installed game.</summary>
    public int PartyScreenSlots => Party.ScreenSlots(Data.Install.Game);
}
