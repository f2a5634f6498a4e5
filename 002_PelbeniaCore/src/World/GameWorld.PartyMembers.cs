using System.Numerics;
using System.Linq;
using System.Globalization;
using Pelbenia.Core.Formats;
using Pelbenia.Core.Formats.Walkmesh;
using Pelbenia.Core.Game;
using Pelbenia.Core.Formats.Gff;

namespace Pelbenia.Core.World;

/// <summary>The playable game world: loaded areas, connections between them, the live player creature, scripts
/// and dialogues. "Going through a transition" switches the current area.</summary>
public sealed partial class GameWorld {
    /// <summary>A clear spot behind the mover for another creature, searched in personal-space steps up to 4 units
    /// back from the end of the mover's path: walkable for that creature, out of the mover's way and clear of
    /// every blocker's footprint. Null when no step qualifies.</summary>
    private Vector3? SetDownSpot(CreatureObject mover, CreatureObject other, Vector2 start, Vector2 end, Vector2 moverFrom) {
        // Facing is an angle whose forward vector is (-sin, cos), so negating it points behind the
        // mover. For example, facing 0 gives forward (0, 1) and behind (0, -1).
        var behind = -new Vector2(-MathF.Sin(mover.Facing), MathF.Cos(mover.Facing));
        // The 0.1 floor keeps the loop advancing when a creature's personal space is zero or
        // negative.
        var step = MathF.Max(other.PersonalSpace, 0.1f);
        var blockers = CreatureCollision.Blockers(this, other);
        var z = other.Position.Z;
        // Distance 0, the path's end itself, is tried first. The small tolerance lets accumulated
        // float steps still reach 4: a step of 0.5 tries 9 spots, from 0 to 4.
        for (var distance = 0f; distance <= 4.0001f; distance += step) {
            var spot = end + behind * distance;
            var height = z;
            var walkmesh = Walkmesh;
            if (walkmesh != null && !walkmesh.IsPositionWalkable(spot, z, other.PersonalSpace, other.Size.Height, out height))
                continue;
            var contact = CreatureCollision.ContactDistance(other.CreaturePersonalSpace, mover);
            // The spot must clear both the mover's starting point and every point along its path,
            // or the set-down creature would stand in the mover's way.
            if (Vector2.Distance(spot, moverFrom) < contact || CreatureCollision.DistanceToSegment(spot, start, end) < contact)
                continue;
            var clear = true;
            foreach (var blocker in blockers) {
                // The creature being placed is among the blockers, so it is skipped rather than
                // counted against its own footprint.
                if (blocker != other && Vector2.Distance(GameGeometry.Flat(blocker.Position), spot) < CreatureCollision.ContactDistance(other.CreaturePersonalSpace, blocker)) {
                    clear = false;
                    break;
                }
            }
            if (clear) return new Vector3(spot, height);
        }
        return null;
    }

    /// <summary>A slot's live object: the player while it stands in for the controlled NPC, else the object the
    /// available-NPC list ties to the slot, else the slot's spawned party member; null when there is none.</summary>
    public CreatureObject? NpcObject(int slot) {
        // While the player is swapped out, the controlled NPC's slot resolves to the player
        // creature.
        if (Party.PlayerSwappedOut && slot == Party.ControlledNpc && Player is { Destroyed: false } swapped) return swapped;
        if (_npcObjects.TryGetValue(slot, out var npc) && !npc.Destroyed) return npc;
        // Slot -1 is refused here because PartyCreature(-1) would return the player.
        if (slot == -1 || !Party.Members.Contains(slot)) return null;
        return PartyCreature(slot);
    }

    /// <summary>Area transitions clear the actions of every live NPC slot object other than the player, and of
    /// the puppets.</summary>
    public void ClearNpcActionsForTransition() {
        // This scans the same 32 slots that AddPartyMember accepts.
        for (var slot = 0; slot < 32; slot++) {
            var npc = NpcObject(slot);
            if (npc != null && npc != Player) ClearAllActions(npc);
        }
        for (var pupSlot = 0; pupSlot < 3; pupSlot++) {
            var pup = PupObject(pupSlot);
            if (pup != null) ClearAllActions(pup);
        }
    }

    public PartyTable Party => Campaign.Party;
    public event Action<GameObject>? Spawned;
    public event Action<PartySelectionRequest>? PartySelectionRequested;
    public event Action? PartyChanged;
    internal void RaiseSpawned(GameObject obj) {
        if (obj is CreatureObject arrival) NoteArrival(arrival);
        Spawned?.Invoke(obj);
    }

    /// <summary>Assigning party cloaking/fighting mode: a refresh so non-controlled members reassert the new mode.</summary>
    public void SetRestrictMode(int mode) {
        // The refresh runs only for a new nonzero mode. Assigning 0 or the current mode just
        // stores it.
        if (mode != 0 && mode != RestrictMode) {
            RefreshPartyMembers(true);
        }
        RestrictMode = mode;
    }

    /// <summary>iplayer+0xB4 GetPlayerRestrictMode: the live mode a party member's engine type reads, 0 for a
    /// non-member.</summary>
    public int PlayerRestrictModeFor(GameObject creature) {
        return creature is CreatureObject c && IsPartyMember(c) ? RestrictMode : 0;
    }

    /// <summary>The area's client "unescapable" flag (the Are field SetUnescapable writes): walk-off 8034
    /// speakers stay put and talk beyond 20 units. The engine also keeps a party whose every walk-off member
    /// fell back only for a speaking walk-off member, never a talking 8024 one (FUN_005458a0, around
    /// 0x5458F0-6F, verified 2026-09-15; the 12034-only 0x545847 interrupt enqueue stays ported).</summary>
    public bool AreaUnescapable { get; set; }

    /// <summary>iarea+0x78 bit 0x08 (FUN_004e5ec0, AreDisableTransit; the Are DisableTransit field in the
    /// engine's make-or-load line 0x4e5f62): what IsAreaTransitionAllowed stands on, the AreaTransition
    /// opcode 5 case and the client Escape exit alike - script-planted only; nothing loads it from the ARE.</summary>
    public bool AreaDisableTransit { get; set; }

    /// <summary>iplayer+60: the double time before which a player click/typed command is refused;
    /// ScriptObject_DisableClicks raises it against the game clock (FUN_005dcdd0, 0x5DCDDA).</summary>
    public double NoClicksUntil { get; set; }

    /// <summary>
    /// The leader falls back to the player when the leader slot is -1, unspawned or destroyed.
    /// </summary>
    public CreatureObject Leader => Party.LeaderSlot != -1 && _partyCreatures.TryGetValue(Party.LeaderSlot, out var led) && !led.Destroyed ? led : Player!;

    /// <summary>FUN_005e1e20: overlapping overhead barks - a speaker within 6 units of the leader always shows,
    /// one 16 units or more from the leader never does, and in between it shows only within 6 units of another
    /// party member. A leader speaker and any speaker without live members always show.</summary>
    public bool BarkSpeakerInRange(GameObject speaker) {
        if (speaker.Destroyed) return false;
        var members = PartyMembers;
        var leader = Leader;
        // With no members the range rule has nothing to measure against, so the speaker shows.
        if (members.Count == 0 || leader is null) return true;
        const float Near = 6f, Far = 16f;   // threshold, threshold + 10
        // Squared distances are compared against squared thresholds. For example, a speaker 10
        // units from the leader gives 100: not under 36 and not at or over 256, so the other
        // members decide.
        var leaderDist = Vector3.DistanceSquared(speaker.Position, leader.Position);
        if (leaderDist < Near * Near) return true;
        if (leaderDist >= Far * Far) return false;
        for (var i = 0; i < members.Count; i++) {
            // The leader is skipped because its distance was already tested above.
            if (members[i] != leader && Vector3.DistanceSquared(speaker.Position, members[i].Position) < Near * Near)
                return true;
        }
        return false;
    }

    public IReadOnlyList<CreatureObject> PartyMembers {
        get {
            var scratch = _partyScratch;
            scratch.Clear();
            foreach (var slot in Party.ClientOrder) {
                var member = PartyCreature(slot);
                // A creature reachable through more than one slot is listed only once.
                if (member != null && !scratch.Contains(member)) scratch.Add(member);
            }
            var ordered = scratch;
            var leader = Leader;
            if (leader != null) {
                var leaderIndex = scratch.IndexOf(leader);
                // A leader missing from the client order, such as the player falling back as
                // leader, is put at the front.
                if (leaderIndex < 0) scratch.Insert(0, leader);
                else if (leaderIndex > 0) {
                    // This rotates rather than moves the leader to the front, so the members keep
                    // their cyclic order. For example, [A, B, C] with leader C becomes [C, A, B].
                    ordered = _partyRotated;
                    ordered.Clear();
                    for (var i = 0; i < scratch.Count; i++) ordered.Add(scratch[(leaderIndex + i) % scratch.Count]);
                }
            }
            var cached = _partyMembers;
            // When the order is unchanged, the same array is returned, so repeated reads don't
            // allocate. Any change produces a new array, and an array already handed out never
            // changes.
            if (cached != null && cached.Length == ordered.Count) {
                var same = true;
                for (var i = 0; i < ordered.Count && same; i++) same = cached[i] == ordered[i];
                if (same) return cached;
            }
            return _partyMembers = ordered.ToArray();
        }
    }

    /// <summary>FUN_00459300 / FUN_004e8760: pressed conversation reaches faulted members only when a live
    /// member exists; verified against LAB_0045959e-LAB_00459579 in both executables on 2026-09-16.</summary>
    internal void ReviveDownedPartyForConversation(GameObject caller) {
        var members = PartyMembers;
        var anyAlive = false;
        foreach (var member in members) anyAlive |= member.CurrentHitPoints > 0;
        // When every member is down, nobody is revived.
        if (!anyAlive) return;
        foreach (var member in members) {
            if (member.CurrentHitPoints > 0) continue;
            var revive = new Effect(EffectTypes.Resurrection) { Creator = caller.Id };
            revive.Ints[0] = 2;
            ApplyEffect(member, revive, EffectDuration.Instant, 0f, false);
        }
    }

    /// <summary>FUN_00509fa0 orders nonplayer slots by squared distance from the player's spawn point,
    /// with member storage order breaking equal distances.</summary>
    internal void RebuildPartyOrder(Vector3 arrival, IReadOnlyDictionary<int, Vector3> spawnPoints) {
        var arrivalXy = new Vector2(arrival.X, arrival.Y);
        var ranked = new List<(int Slot, float Distance, int Storage)>();
        for (var storage = 0; storage < Party.Members.Count; storage++) {
            var slot = Party.Members[storage];
            var point = spawnPoints.TryGetValue(slot, out var spawned) ? spawned : arrival;
            ranked.Add((slot, Vector2.DistanceSquared(arrivalXy, new Vector2(point.X, point.Y)), storage));
        }
        // Ties fall back to storage order, so equal distances always rank the same way. A member
        // without a spawn point is measured at the arrival itself, distance 0, and so ranks first.
        ranked.Sort((a, b) => a.Distance != b.Distance ? a.Distance.CompareTo(b.Distance) : a.Storage.CompareTo(b.Storage));
        Party.RebuildClientOrder(ranked.Select(o => o.Slot));
        if (ranked.Count > 1)
            Log($"[party] module load: party order [{string.Join(", ", Party.ClientOrder)}] (the member nearer {arrival} first)");
    }

    /// <summary>FUN_004c0010 teleports an untransformed TSL member to its recorded room. That record is the
    /// same Player.ifo position/orientation block used by the FUN_004c07d0 loader at 0x4c09b5-0x4c09dd.</summary>
    private (Vector3 Position, float Facing) SavedMemberSpot(int slot) {
        var state = Campaign.Npcs.GetValueOrDefault(slot);
        var src = state?.Source;
        // With no saved state the member goes to the origin, facing the player's way.
        if (src is null) return (Vector3.Zero, Player!.Facing);
        var position = new Vector3(
            src.GetFloat("XPosition"),
            src.GetFloat("YPosition"),
            src.GetFloat("ZPosition"));
        var x = src.GetFloat("XOrientation");
        var y = src.GetFloat("YOrientation");
        // A zero orientation vector has no direction, so the player's facing is used.
        return (position, x != 0 || y != 0 ? GitFile.FacingFromVector(x, y) : Player!.Facing);
    }

    private Vector3 TransitionSpawnPoint(CreatureObject creature, Vector3 saved) => SavedMemberPosition(creature, saved, quiet: true);

    /// <summary>The position and facing of a slot's live object other than the player; null when there is none.</summary>
    private (Vector3 Position, float Facing)? LiveMemberSpot(int slot) {
        var npc = NpcObject(slot);
        if (npc == null || npc == Player) return null;
        return (npc.Position, npc.Facing);
    }

    /// <summary>The member's engine object (the player's own for slot -1); null when not spawned.</summary>
    public CreatureObject? PartyCreature(int slot) {
        if (slot == -1) return Player;
        return _partyCreatures.TryGetValue(slot, out var member) && !member.Destroyed ? member : null;
    }

    /// <summary>The party slot a creature fills: -1 for the player, null for a non-member.</summary>
    public int? PartySlotOf(GameObject creature) {
        if (creature == Player) return -1;
        foreach (var (slot, member) in _partyCreatures) {
            // A creature still mapped to a slot that is no longer a member is not reported.
            if (member == creature && Party.Members.Contains(slot)) return slot;
        }
        return null;
    }

    public bool AnyPartyMemberStanding {
        get {
            foreach (var member in PartyMembers) {
                // A creature with no positive maximum hit points always counts as standing.
                if (!member.Destroyed && (member.CurrentHitPoints >= 1 || member.MaxHitPoints <= 0)) return true;
            }
            return false;
        }
    }

    public bool IsPartyMember(GameObject? creature) {
        if (creature == null) return false;
        if (creature == Player) return true;
        foreach (var slot in Party.Members) {
            if (_partyCreatures.TryGetValue(slot, out var member) && member == creature && !member.Destroyed) return true;
        }
        // The leader counts as a member even when it is found by no slot.
        return creature == Leader;
    }

    public bool AddPartyMember(int slot, CreatureObject creature) {
        if (Party.PlayerSwappedOut && !IsTsl) return false;
        // The party holds at most two members besides the player. A creature already tied to
        // another NPC slot can't join under a second one.
        if (Party.Members.Count >= 2 || slot < 0 || slot >= 32 || !Party.Available.ContainsKey(slot) || creature.Destroyed
            || Party.Members.Contains(slot) || TiedToOtherSlot(creature, slot)) return false;
        // Solo mode is set only when the first member joins while the player is in stealth.
        if (Party.Members.Count == 0 && Player is { } player && InStealthMode(player)) {
            Party.SoloMode = true;
        }
        Party.Members.Add(slot);
        _partyCreatures[slot] = creature;
        _npcObjects[slot] = creature;
        creature.PartyMemberFlag = true;
        AbsorbCreatureInventory(creature);
        EquipDefaultClothes(creature);
        CatchUpCompanionFeats(creature);
        RecomputeCompanionAlignment(creature);
        JoinAssignedPuppet(creature);
        // The event is raised last, so listeners see the member fully set up.
        PartyChanged?.Invoke();
        return true;
    }

    private bool TiedToOtherSlot(CreatureObject creature, int slot) {
        for (var other = 0; other < 32; other++) {
            if (other != slot && NpcObject(other) == creature) return true;
        }
        return false;
    }

    public void SetAvailableNpcId(int slot, CreatureObject creature) {
        if (slot < 0 || slot >= 32) return;
        _npcObjects[slot] = creature;
    }

    internal void UntieNpcObject(int slot, CreatureObject creature) {
        if (_npcObjects.TryGetValue(slot, out var tied) && tied == creature) _npcObjects.Remove(slot);
    }

    /// <summary>A scripted destroy: hands leadership back, unties the object from its NPC slot and its puppet,
    /// and takes it out of the spawned party.</summary>
    public void DestroyObjectPartyStep(GameObject obj) {
        if (obj is not CreatureObject creature) return;
        // Leadership goes back to the player while the creature can still be found as leader,
        // before its ties are removed.
        if (creature == Leader && creature != Player) SwitchPartyLeader(1, true);
        foreach (var (slot, npc) in _npcObjects) {
            if (npc == creature) {
                // Only the first slot tied to this creature is untied; the loop stops right after
                // removing it.
                _npcObjects.Remove(slot);
                break;
            }
        }
        ClearPupLinkOf(creature);
        foreach (var (slot, member) in _partyCreatures) {
            if (member != creature) continue;
            _partyCreatures.Remove(slot);
            // When the destroyed member led, the player takes back leadership, the excited timer
            // and the party repository.
            if (Party.LeaderSlot == slot) {
                Party.LeaderSlot = -1;
                CarryExcitedTimer(creature, Player);
                if (Player is { } player) SetPartyRepositoryOwner(player);
            }
            Log($"[party] {creature} destroyed by script: slot {slot} loses its object");
            PartyChanged?.Invoke();
            return;
        }
    }

    /// <summary>Party members share the player's gold.</summary>
    public int GoldOf(CreatureObject creature) {
        var holder = IsPartyMember(creature) && Player is { } player ? player : creature;
        return holder.Gold;
    }

    public void AddGold(CreatureObject creature, int amount) {
        var holder = IsPartyMember(creature) && Player is { } player ? player : creature;
        // The sum is taken in long so adding to a large balance can't overflow int. For example,
        // 999999000 + 5000 clamps to 999999999, and a large negative amount stops at 0.
        holder.Gold = (int)Math.Clamp((long)holder.Gold + amount, 0L, MaxGold);
    }

    public void SetGold(CreatureObject creature, int amount) {
        var holder = IsPartyMember(creature) && Player is { } player ? player : creature;
        holder.Gold = Math.Clamp(amount, 0, MaxGold);
    }

    private static void ForgetSavedPartyCounters(CreatureObject member) {
        member.Components = 0;
        member.Chemicals = 0;
    }

    public bool ItemCountersExist => IsTsl;

    /// <summary>Party members share the player's component and chemical counters.</summary>
    private CreatureObject CounterHolder(CreatureObject creature) {
        return IsPartyMember(creature) && Player is { } player ? player : creature;
    }

    public int ComponentsOf(CreatureObject creature) => CounterHolder(creature).Components;

    public int ChemicalsOf(CreatureObject creature) => CounterHolder(creature).Chemicals;

    public void SetItemComponents(CreatureObject creature, int value) {
        CounterHolder(creature).Components = Math.Clamp(value, 0, MaxItemCounter);
    }

    public void SetItemChemicals(CreatureObject creature, int value) {
        CounterHolder(creature).Chemicals = Math.Clamp(value, 0, MaxItemCounter);
    }

    /// <summary>Adds components and returns the actual change, announcing a gain when asked.</summary>
    public int AddItemComponents(CreatureObject creature, int amount, bool feedback) {
        var before = ComponentsOf(creature);
        // The change reported is what actually landed after clamping. For example, 999999990 plus
        // 100 reports 9, and a negative amount reports a negative change, which gets no feedback.
        SetItemComponents(creature, (int)Math.Min((long)before + amount, MaxItemCounter));
        var change = ComponentsOf(creature) - before;
        if (feedback) CounterFeedback(creature, AcquiredComponentsStrRef, change);
        return change;
    }

    /// <summary>Adds chemicals and returns the actual change, announcing a gain when asked.</summary>
    public int AddItemChemicals(CreatureObject creature, int amount, bool feedback) {
        var before = ChemicalsOf(creature);
        SetItemChemicals(creature, (int)Math.Min((long)before + amount, MaxItemCounter));
        var change = ChemicalsOf(creature) - before;
        if (feedback) CounterFeedback(creature, AcquiredChemicalsStrRef, change);
        return change;
    }

    internal bool SilentCounterConversion { get; set; }

    internal void CounterFeedback(GameObject recipient, uint strRef, int change) {
        // Only real gains are announced, and nothing is announced while a silent conversion is
        // running.
        if (change <= 0 || recipient == null || SilentCounterConversion) return;
        // The number is written in the invariant culture, and the token is matched ordinally.
        var text = Data.Tlk.GetString(strRef).Replace("<CUSTOM0>", change.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal);
        SendFeedback(recipient, text, false);
    }

    public bool RemovePartyMember(int slot) => RemovePartyMember(slot, false);

    internal bool RemovePartyMember(int slot, bool switchLoop) {
        // In TSL the leaving object's effects are cleared and its state saved whenever the slot is
        // available, even if it turns out not to be a member and false is returned.
        if (IsTsl) {
            if (Party.Members.Count == 0 || !Party.Available.ContainsKey(slot)) return false;
            var leaving = _partyCreatures.GetValueOrDefault(slot) ?? NpcObject(slot);
            if (leaving != null && !leaving.Destroyed && (leaving != Player || slot == Party.ControlledNpc)) {
                ClearEffects(leaving, false);
                LeaveWithPuppet(leaving);
                SaveNpcState(slot, leaving);
            }
            if (!Party.Members.Contains(slot)) return false;
        } else {
            // Outside TSL a swapped-out player blocks removal, except when called from the switch
            // loop.
            if (Party.PlayerSwappedOut && !switchLoop) return false;
            if (!Party.Members.Contains(slot)) return false;
            if (!Party.Available.ContainsKey(slot)) return false;
            var leaving = _partyCreatures.GetValueOrDefault(slot) ?? NpcObject(slot);
            if (leaving != null && !leaving.Destroyed && leaving != Player) ClearEffects(leaving, false);
        }
        Party.RemoveMember(slot);
        // An emptied party always leaves solo mode.
        if (Party.Members.Count == 0) SetSoloMode(false, false);
        // The member is read before it is removed from the map, because it is still needed to
        // carry the excited timer. It is null when the slot had no spawned creature.
        if (_partyCreatures.TryGetValue(slot, out var member)) member.PartyMemberFlag = false;
        _partyCreatures.Remove(slot);
        if (Party.LeaderSlot == slot) {
            Party.LeaderSlot = -1;
            CarryExcitedTimer(member, Player);
            if (Player is { } player) SetPartyRepositoryOwner(player);
        }
        PartyChanged?.Invoke();
        return true;
    }

    public bool IsNpcPartyMember(int slot) {
        return Party.Members.Contains(slot) || IsTsl && Party.PlayerSwappedOut && slot == Party.ControlledNpc;
    }

    public bool RemoveAvailableNpc(int slot) {
        if (!Party.Available.Remove(slot, out var npc)) return false;
        // A member whose available entry is removed keeps its entry in ClearedMembers.
        if (Party.Members.Contains(slot)) Party.ClearedMembers[slot] = npc;
        return true;
    }

    public bool RemoveNpcFromPartyToBase(int slot) {
        var known = _partyCreatures.GetValueOrDefault(slot) ?? NpcObject(slot);
        // The slot's object is captured before removal, because removal drops it from
        // _partyCreatures. Removal has to come first, because DespawnNpc refuses a slot that is
        // still a member.
        RemovePartyMember(slot);
        return DespawnNpc(slot, known);
    }

    private bool DespawnNpc(int slot, CreatureObject? known) {
        if (slot < 0 || slot >= 32 || Party.Members.Contains(slot)) return false;
        var npc = NpcObject(slot) ?? (known != null && !known.Destroyed ? known : null);
        // The slot's tie is removed even when there is nothing to destroy.
        _npcObjects.Remove(slot);
        if (npc == null) return false;
        Destroy(npc);
        return true;
    }

    /// <summary>Slot -1 hands leadership back to the player after reviving dead player-controlled members.</summary>
    public bool ScriptSetPartyLeader(int npc) {
        if (npc != -1) return SetPartyLeader(npc);
        foreach (var member in PartyMembers.ToList()) {
            if (member.PartyMemberFlag && member.IsPC && member.IsDead)
                ApplyEffect(member, new Effect(EffectTypes.Resurrection), EffectDuration.Instant, 0f, false);
        }
        SetPartyLeader(-1);
        return true;
    }

    public bool SetPartyLeader(int slot) {
        // Slot -1 passes here whenever the player exists, since PartyCreature(-1) returns the
        // player.
        if (PartyCreature(slot) == null || slot != -1 && !Party.Members.Contains(slot)) return false;
        // The change and the previous leader are both read before the slot is overwritten. The
        // hand-over steps run only on a change, but PartyChanged is raised either way.
        var changed = Party.LeaderSlot != slot;
        var previous = Leader;
        Party.LeaderSlot = slot;
        if (changed) {
            var leader = Leader;
            if (leader != null) {
                HandOverPerception(previous, leader);
                CarryExcitedTimer(previous, leader);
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

    private static void RemoveFirstFollow(CreatureObject leader) {
        for (var node = leader.Actions.First; node != null; node = node.Next) {
            if (node.Value is FollowLeaderAction) {
                // Only the first follow action is dropped, because a new leader has no one to
                // follow.
                leader.Actions.Remove(node);
                FollowCleared(leader);
                return;
            }
        }
    }

    /// <summary>Moves a slot's live object to the given spot, or spawns it from its saved state or template;
    /// null when the slot is not available or cannot be spawned.</summary>
    public CreatureObject? SpawnAvailableNpc(int slot, Vector3 position, float facing) {
        if (!Party.Available.ContainsKey(slot)) return null;
        var live = NpcObject(slot);
        if (live != null) {
            TakePlayerFaction(live);
            MoveLiveSpawn(live, position, facing);
            CatchUpExperience(slot, live);
            CatchUpCompanionFeats(live);
            RecomputeCompanionAlignment(live);
            return live;
        }
        var spawned = NpcObject(slot, position, facing, out var fromSave);
        if (spawned == null) return null;
        TakePlayerFaction(spawned);
        // A dead member restored from save is revived, except while a save game is loading.
        if (fromSave && !LoadingFromSave && spawned.IsDead)
            ApplyEffect(spawned, new Effect(EffectTypes.Resurrection), EffectDuration.Instant, 0f, false);
        CatchUpExperience(slot, spawned);
        CatchUpCompanionFeats(spawned);
        RecomputeCompanionAlignment(spawned);
        return spawned;
    }

    private void TakePlayerFaction(CreatureObject npc) {
        if (IsTsl && Player is { } player && player != npc) npc.Faction = player.Faction;
    }

    internal void MoveLiveSpawn(CreatureObject creature, Vector3 point, float facing) {
        ClearAllActions(creature);
        var walkmesh = Walkmesh;
        // With no room under the point, the creature goes to the origin rather than being searched
        // for a spot.
        creature.Position = walkmesh != null && walkmesh.HasRoomUnder(point)
            ? SafeLocation(point, creature.Size, creature, 20f, false)
            : Vector3.Zero;
        creature.AreaId = Area?.Id ?? Invalid;
        creature.Placed();
        creature.Facing = facing;
        if (Trace) Log($"[trace] {Time:0.000}s {creature}: live spawn moved to {creature.Position}");
    }

    /// <summary>Spawns an available slot's creature, from its saved state when that matches the slot's template,
    /// else from the template, and ties it to the slot.</summary>
    internal CreatureObject? NpcObject(int slot, Vector3 position, float facing, out bool fromSave) {
        fromSave = false;
        if (!Party.Available.TryGetValue(slot, out var npc)) return null;
        // A saved state is used only when its template matches the slot's template, ignoring case.
        // Otherwise the creature is built fresh.
        var state = Campaign.Npcs.TryGetValue(slot, out var saved) && saved.Template.Equals(npc.TemplateResRef, StringComparison.OrdinalIgnoreCase) ? saved : null;
        var source = state?.Source;
        if (source != null) {
            fromSave = true;
            var restored = AreaPopulator.SpawnSavedCreature(this, source, position, facing);
            _npcObjects[slot] = restored;
            return restored;
        }
        var created = AreaPopulator.SpawnCreature(this, npc.TemplateResRef, position, facing, creature => {
            creature.NeedsDefaultClothes = false;
            // A saved state without a source is applied over the template creature, in place of
            // the slot's template settings.
            if (state != null) state.ApplyTo(this, creature);
            else ApplyTemplateSlot(npc, creature, false);
        });
        if (created == null) {
            Log($"SpawnAvailableNPC: slot {slot}: no template {npc.TemplateResRef}.utc and no saved creature: not spawned");
            return null;
        }
        _npcObjects[slot] = created;
        return created;
    }

    /// <summary>A slot's creature built outside the area, not tied to the slot.</summary>
    internal CreatureObject? DetachedNpcCreature(int slot) {
        if (!Party.Available.TryGetValue(slot, out var npc)) return null;
        var state = Campaign.Npcs.TryGetValue(slot, out var saved) && saved.Template.Equals(npc.TemplateResRef, StringComparison.OrdinalIgnoreCase) ? saved : null;
        var source = state?.Source;
        if (source != null) return AreaPopulator.SavedCreature(this, source, null, false, false);
        var creature = AreaPopulator.TemporaryCreature(this, npc.TemplateResRef);
        if (creature == null) return null;
        creature.NeedsDefaultClothes = false;
        if (state != null) state.ApplyTo(this, creature);
        else ApplyTemplateSlot(npc, creature, true);
        return creature;
    }

    internal void ApplyTemplateSlot(PartyNpc npc, CreatureObject creature, bool transient) {
        if (npc.ItemsAbsorbed) {
            foreach (var item in creature.Inventory) {
                // A transient creature's items are only marked destroyed, not run through Destroy.
                if (transient) item.Destroyed = true;
                else Destroy(item);
            }
            creature.Inventory.Clear();
        }
        if (npc.MinOneHP is { } minOneHp) creature.MinOneHP = minOneHp;
        if (npc.Plot is { } plot) creature.Plot = plot;
        if (npc.Experience is { } experience) creature.Experience = experience;
        ApplyJoinedState(npc, creature);
    }

    public void SpawnParty() {
        SpawnPartyMembers();
        PlaceSpawnedParty();
    }

    /// <summary>Spawns each available party member at its live or saved spot, drops a member that cannot be
    /// spawned, and rebuilds the party order around the player's stored start.</summary>
    public void SpawnPartyMembers() {
        if (Player == null) return;
        var player = PlayerStoredStart;
        var savedSpawnPoints = new Dictionary<int, Vector3>();
        // The loop iterates over a copy because a member that fails to spawn is removed from
        // Party.Members inside it.
        foreach (var slot in Party.Members.ToList()) {
            if (!Party.Available.ContainsKey(slot)) continue;
            var live = LiveMemberSpot(slot);
            var (position, facing) = live ?? SavedMemberSpot(slot);
            var spawned = SpawnAvailableNpc(slot, position, facing);
            if (spawned != null) {
                _partyCreatures[slot] = spawned;
                spawned.PartyMemberFlag = true;
                // The counters are zeroed because party members read the player's shared counters,
                // and a restored member's own values would never be used.
                ForgetSavedPartyCounters(spawned);
                // A member found live keeps its spot. Only a saved spot is snapped to the
                // walkmesh, and it can end at the origin.
                if (live is null) {
                    spawned.Position = TransitionSpawnPoint(spawned, position);
                    spawned.Facing = facing;
                }
                // These are the points RebuildPartyOrder ranks against the player's stored start.
                savedSpawnPoints[slot] = spawned.Position;
            } else {
                Log($"party: member slot {slot} could not be spawned: dropped from the party");
                Party.RemoveMember(slot);
            }
        }
        // The order must be rebuilt before the controlled NPC is linked and the repository and
        // puppets are restored.
        RebuildPartyOrder(player, savedSpawnPoints);
        LinkControlledNpc();
        RestorePartyRepository();
        RestorePuppetsOnModuleLoad();
    }

    /// <summary>The tail: drop a stale leader, place the party on the arrival footprint and raise the
    /// party-changed event.</summary>
    public void PlaceSpawnedParty() {
        if (Player == null) return;
        // A leader slot without a spawned creature is cleared before the formation is placed.
        if (Party.LeaderSlot != -1 && !_partyCreatures.ContainsKey(Party.LeaderSlot)) {
            Party.LeaderSlot = -1;
        }
        PlacePartyInFormation(true);
        PartyChanged?.Invoke();
    }

    internal Vector3 SavedMemberPosition(CreatureObject creature, Vector3 position, bool quiet = false) {
        var walkmesh = Walkmesh;
        // A 20-unit personal space is used for the spot search.
        if (walkmesh != null && walkmesh.HasRoomUnder(position))
            return SafeLocation(position, creature.Size, creature, 20f, false);
        if (!quiet)
            Log($"save load: no walkmesh under party member {creature} at {position}: placed at (0, 0, 0) (0x004bb600)");
        return Vector3.Zero;
    }
}
