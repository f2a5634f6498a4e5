/*
 * Manages puppets, companion creatures held in numbered slots. Campaign records which slots are
 * available, which are in the party and their saved creature records; _pupObjects holds the live
 * creature per slot, and an owner is any member or player whose AssignedPup names the slot.
 * Joining and leaving spawn or despawn the assigned puppet, saves refresh the stored records, and
 * module load and placement bring puppets back beside their owners. The same class switches the
 * controlled character between the main character and available NPCs, moving gold, components and
 * chemicals across. It also keeps pause state as a bit set of sources and defers auto-pauses
 * around doors.
 */
using System.Numerics;
using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Game;

namespace Pelbenia.Core.World;

public sealed partial class GameWorld
{

    /// <summary>
    /// Looks up the slot by reference in the live map and returns NoSlot for null or for an
    /// unlinked object.
    /// </summary>
    public int PupSlotOf(GameObject? obj)
    {
        if (obj == null) return PartyTable.NoSlot;
        foreach (var (slot, pup) in _pupObjects)
        {
            if (ReferenceEquals(pup, obj)) return slot;
        }
        return PartyTable.NoSlot;
    }

    /// <summary>
    /// Party members are checked before the player, so if several claim a slot the first member
    /// found wins. Returns null before puppets are built or for a slot outside 0..PupSlots-1.
    /// </summary>
    public CreatureObject? PupOwner(int slot)
    {
        if (!PuppetsBuilt || slot is < 0 or >= PartyTable.PupSlots)
        {
            return null;
        }
        foreach (var mslot in Party.Members)
        {
            var member = PartyCreature(mslot);
            if (member != null && member.AssignedPup == slot)
            {
                return member;
            }
        }
        if (Player is { Destroyed: false } player && player.AssignedPup == slot)
        {
            return player;
        }
        return null;
    }

    public CreatureObject? PupOwnerOf(GameObject? puppet) =>
        PupOwner(PupSlotOf(puppet));

    /// <summary>
    /// The uint cast rejects negative slots in the same comparison as slots that are too large. The
    /// call also fails for an already available slot or for an object that is not a live creature.
    /// </summary>
    public bool AddAvailablePupByObject(int slot, GameObject obj)
    {
        if (!PuppetsBuilt || (uint)slot >= PartyTable.PupSlots
            || obj is not CreatureObject { Destroyed: false } creature || IsPupAvailable(slot))
        {
            return false;
        }

        // Only the first tuple element changes; AI is carried over. Faction and MovementRate
        // are set before PuppetEntry so that the stored record includes them.
        Campaign.AvailablePuppets[slot] = (1, Campaign.AvailablePuppets[slot].AI);
        creature.Faction = PartyPuppetFaction;
        creature.MovementRate = 6;
        Campaign.PuppetFiles[slot] = PuppetEntry(creature);
        return true;
    }

    /// <summary>
    /// Builds a temporary NPC only to capture its record, and drops it whatever
    /// AddAvailablePupByObject returns. Returns false if the template cannot be built.
    /// </summary>
    public bool AddAvailablePupByTemplate(int slot, string template)
    {
        if (!PuppetsBuilt || (uint)slot >= PartyTable.PupSlots || IsPupAvailable(slot))
        {
            return false;
        }
        var made = AreaPopulator.TransientNpc(this, template, null);
        if (made == null)
        {
            return false;
        }
        bool ok = AddAvailablePupByObject(slot, made);
        AreaPopulator.DropTransient(made);
        return ok;
    }

    /// <summary>
    /// Only NPC slots 0..11 that are available and have a creature can take a puppet. This only
    /// records the slot and spawns nothing.
    /// </summary>
    public bool AssignPup(int pup, int npc)
    {
        if (!IsPupAvailable(pup) || (uint)npc >= 12
            || !Party.Available.ContainsKey(npc) || NpcObject(npc) is not { } member)
        {
            return false;
        }

        member.AssignedPup = pup;
        return true;
    }

    /// <summary>
    /// A live puppet is reused and moved either to the given position or to where it already
    /// stands. Otherwise one is spawned from the stored record at the stored placement, unless a
    /// position is given. A destroyed live puppet comes back unmoved, so callers check Destroyed.
    /// Resurrection applies only to a newly spawned puppet below 1 hit point.
    /// </summary>
    public CreatureObject? SpawnAvailablePup(int slot, Vector3? position, float facing, bool resurrect)
    {
        if (!IsPupAvailable(slot))
        {
            return null;
        }
        CreatureObject pup;
        Vector3 stored;
        float storedFacing;
        if (_pupObjects.TryGetValue(slot, out var existing))
        {
            if (existing.Destroyed)
            {
                return existing;
            }
            pup = existing;
            stored = position ?? pup.Position;
            storedFacing = position != null ? facing : pup.Facing;
        }
        else
        {
            if (!Campaign.PuppetFiles.TryGetValue(slot, out var file))
            {
                return null;
            }
            (stored, storedFacing) = StoredPlacement(file);
            stored = position ?? stored;
            storedFacing = position != null ? facing : storedFacing;

            pup = AreaPopulator.SpawnSavedCreature(this, file, stored, storedFacing);
            if (resurrect && pup.CurrentHitPoints < 1)
            {
                ApplyEffect(pup, new Effect(EffectTypes.Resurrection),
                    EffectDuration.Instant, 0f, false);
            }
            _pupObjects[slot] = pup;
        }

        MoveLiveSpawn(pup, stored, storedFacing);
        return pup;
    }

    /// <summary>
    /// A zero orientation vector gives no direction, so it maps straight to facing 0.
    /// </summary>
    private static (Vector3 Position, float Facing) StoredPlacement(GffStruct s)
    {
        Vector3 position = new(s.GetFloat("XPosition"), s.GetFloat("YPosition"),
            s.GetFloat("ZPosition"));
        float orientationX = s.GetFloat("XOrientation");
        float orientationY = s.GetFloat("YOrientation");
        float facing = orientationX == 0f && orientationY == 0f
            ? 0f : GitFile.FacingFromVector(orientationX, orientationY);
        return (position, facing);
    }

    /// <summary>
    /// At most two puppets can be in the party at once. The slot must be available and not yet in
    /// the party, and the creature must not be linked to another slot. The new creature replaces
    /// any live object the slot held.
    /// </summary>
    public bool AddPartyPuppet(int slot, GameObject? obj)
    {
        var pups = Campaign.Puppets;
        if (pups.Count >= 2 || !IsPupAvailable(slot)
            || obj is not CreatureObject { Destroyed: false } creature || pups.Contains(slot)
            || _pupObjects.Any(it => it.Key != slot && ReferenceEquals(it.Value, obj)))
        {
            return false;
        }

        pups.Add(slot);
        _pupObjects[slot] = creature;
        creature.IsPuppet = true;
        Log($"[party] {creature} joins as puppet {slot}");
        return true;
    }

    /// <summary>
    /// Effects and the puppet flag are cleared before saving, so the stored record describes the
    /// creature outside the party; its actions are kept. The slot leaves the party even when no
    /// live object exists.
    /// </summary>
    public bool RemovePartyPuppet(int slot)
    {
        if (!Campaign.Puppets.Contains(slot))
        {
            return false;
        }
        if (IsPupAvailable(slot) && PupObject(slot) is { } pup)
        {
            ClearEffects(pup, false);
            pup.IsPuppet = false;
            SavePupState(slot, clearActions: false);
        }
        Campaign.Puppets.Remove(slot);
        return true;
    }

    /// <summary>
    /// Slots still in the party are refused, so RemovePartyPuppet must run first, as
    /// LeaveWithPuppet does. Returns true even when nothing was live.
    /// </summary>
    public bool DespawnPup(int slot)
    {
        if ((uint)slot >= PartyTable.PupSlots || Campaign.Puppets.Contains(slot))
        {
            return false;
        }
        if (_pupObjects.Remove(slot, out var pup) && !pup.Destroyed)
        {
            Destroy(pup);
        }
        return true;
    }

    /// <summary>
    /// A slot with no live puppet keeps its last stored record.
    /// </summary>
    public void SavePupState(int slot, bool clearActions)
    {
        if (!PuppetsBuilt || PupObject(slot) is not { } pup)
        {
            return;
        }
        if (clearActions)
        {
            ClearAllActions(pup);
        }
        Campaign.PuppetFiles[slot] = PuppetEntry(pup);
    }

    public void SaveAllPupStates(bool clearActions)
    {
        if (!PuppetsBuilt)
        {
            return;
        }
        for (int i = 0; i < PartyTable.PupSlots; i++)
        {
            SavePupState(i, clearActions);
        }
    }

    /// <summary>
    /// Unlike SavePupState, this accepts any live creature without the slot being available, and it
    /// always clears actions.
    /// </summary>
    public void SavePupByObject(int slot, GameObject? obj)
    {
        if (!PuppetsBuilt || (uint)slot >= PartyTable.PupSlots
            || obj is not CreatureObject { Destroyed: false } creature)
        {
            return;
        }

        ClearAllActions(creature);
        Campaign.PuppetFiles[slot] = PuppetEntry(creature);
    }

    private GffStruct PuppetEntry(CreatureObject creature) => ModuleSave.PuppetEntry(this, creature);

    /// <summary>
    /// The puppet spawns at the member's position and facing. AddPartyPuppet rejects a null or
    /// destroyed result, which leaves the party unchanged.
    /// </summary>
    private void JoinAssignedPuppet(CreatureObject member)
    {
        if (!PuppetsBuilt || member.AssignedPup == PartyTable.NoSlot)
        {
            return;
        }
        int slot = member.AssignedPup;
        var pup = SpawnAvailablePup(slot, member.Position, member.Facing, resurrect: true);
        AddPartyPuppet(slot, pup);
    }

    private void LeaveWithPuppet(CreatureObject member)
    {
        if (!PuppetsBuilt || member.AssignedPup == PartyTable.NoSlot
            || !Campaign.Puppets.Contains(member.AssignedPup))
        {
            return;
        }
        int slot = member.AssignedPup;
        RemovePartyPuppet(slot);
        DespawnPup(slot);
    }

    /// <summary>
    /// Resurrection is skipped when loading from a save, keeping the saved hit points. The flag is
    /// set directly because these slots are already listed, and AddPartyPuppet would refuse them.
    /// </summary>
    public void RestorePuppetsOnModuleLoad()
    {
        if (!PuppetsBuilt)
        {
            return;
        }
        foreach (var slot in Campaign.Puppets)
        {
            var pup = SpawnAvailablePup(slot, null, 0f, resurrect: !LoadingFromSave);
            if (pup is { Destroyed: false })
            {
                pup.IsPuppet = true;
                Log($"[party] puppet {slot} restored: {pup} at {pup.Position}");
            }
        }
    }

    /// <summary>
    /// A puppet with no owner keeps its position. An owned one is moved to what SafeLocation
    /// returns for the owner's position and the puppet's size, marked placed, then given the
    /// owner's facing.
    /// </summary>
    private void PlacePuppetsBesideOwners()
    {
        if (!PuppetsBuilt)
        {
            return;
        }
        foreach (var slot in Campaign.Puppets)
        {
            var owner = PupOwner(slot);
            if (owner == null)
            {
                continue;
            }
            if (PupObject(slot) is { } pup)
            {
                pup.Position = SafeLocation(owner.Position, pup.Size, pup, 10f, false);
                pup.Placed();
                pup.Facing = owner.Facing;
            }
        }
    }

    private void ClearPupLinkOf(CreatureObject creature)
    {
        // Only a non-negative slot is unlinked; the creature itself is left as is.
        if (PuppetsBuilt && PupSlotOf(creature) is >= 0 and var slot)
        {
            _pupObjects.Remove(slot);
        }
    }

    /// <summary>
    /// Index i of the tag array is NPC slot i, and it is refreshed only when that slot is
    /// available. A tagged object that is not a creature drops the link. Puppet slot 0 is relinked
    /// the same way from RemoteTag. Tags that match nothing leave links unchanged.
    /// </summary>
    public void RebuildPartyTable()
    {
        if (!PuppetsBuilt)
        {
            return;
        }
        for (int i = 0; i < RebuildPartyTableTags.Length; i++)
        {
            var npc = FindByTag(RebuildPartyTableTags[i]);
            if (npc != null && Party.Available.ContainsKey(i))
            {
                if (npc is CreatureObject creature)
                {
                    SetAvailableNpcId(i, creature);
                }
                else
                {
                    _npcObjects.Remove(i);
                }
            }
        }
        if (FindByTag(RemoteTag) is { } mission && IsPupAvailable(0))
        {
            if (mission is CreatureObject creature)
            {
                _pupObjects[0] = creature;
            }
            else
            {
                _pupObjects.Remove(0);
            }
        }
    }

    /// <summary>
    /// Turning solo mode off refreshes the party members first unless refresh is false; turning it
    /// on only sets the flag.
    /// </summary>
    public void SetSoloMode(bool on, bool refresh = true)
    {
        if (!on && refresh)
        {
            RefreshPartyMembers(false);
        }
        Party.SoloMode = on;
    }

    /// <summary>
    /// The script runs after the flag flips, so it sees the new mode.
    /// </summary>
    public void ToggleSoloMode()
    {
        SetSoloMode(!Party.SoloMode);
        RunScript(SoloToggleScript, Invalid);
    }

    /// <summary>
    /// Needs more than one member and no running conversation, transition or load. The leader must
    /// then be alive and have at least 1 hit point, unless the leader is not a party member.
    /// </summary>
    public bool CanShowSoloModeQuery()
    {
        if (PartyMembers.Count <= 1 || (Conversation is { Ended: false })
            || TransitionPending || Loading)
        {
            return false;
        }
        return Leader is { IsDead: false } leader && (leader.CurrentHitPoints >= 1 || !IsPartyMember(leader));
    }

    /// <summary>
    /// Outside stealth, solo mode picks the off string according to whether the leader is
    /// stealthed; with solo mode off, the turn-on string is used.
    /// </summary>
    public int SoloModeQueryStrRef(bool fromStealth)
    {
        if (!fromStealth)
        {
            return Party.SoloMode
                ? (Leader is { } leader && InStealthMode(leader) ? SoloQueryTurnOffStealthed : SoloQueryTurnOff)
                : SoloQueryTurnOn;
        }
        return SoloQueryStealth;
    }

    /// <summary>
    /// NoSlot means switch back to the main character, and the currently controlled NPC is a no-op
    /// success; any other slot must be 0..31 and available. A live NPC that is not the player is
    /// reused, otherwise one is built at the old player's place and entered into the area. Gold is
    /// read before the handover, the vacated slot is unlinked, and every party member is removed
    /// before the new player is linked.
    /// </summary>
    public bool SwitchPlayerCharacter(int npc)
    {
        if (Player is not { } old || Area == null)
        {
            return false;
        }
        var party = Party;
        if (npc == PartyTable.NoSlot)
        {
            return SwitchBackToMainCharacter(old);
        }
        if (npc == party.ControlledNpc)
        {
            return true;
        }
        if (npc is < 0 or >= 32 || !party.Available.ContainsKey(npc))
        {
            Log($"SwitchPlayerCharacter({npc}): refused (not an available NPC slot, or already the player)");
            return false;
        }

        var newPlayer = LiveNpcObject(npc);
        bool spawnedNow = newPlayer == null;
        newPlayer ??= NpcObject(npc, old.Position, old.Facing, out _);
        if (newPlayer == null)
        {
            Log($"SwitchPlayerCharacter({npc}): the NPC could not be built: refused");
            return false;
        }
        if (spawnedNow)
        {
            _spawnedNpcs[npc] = newPlayer;
        }

        // The main character's record is taken only on the first swap; later swaps save the
        // outgoing NPC's state instead.
        if (!party.PlayerSwappedOut)
        {
            Campaign.SwappedOutPlayer = ModuleSave.SwappedPlayerEntry(this, old);
        }
        else
        {
            old.IsPC = false;
            SaveNpcState(party.ControlledNpc, old);
        }

        if (spawnedNow)
        {
            EnterAreaAsSwitched(newPlayer);
        }
        int gold = old.Gold;

        int vacated = party.ControlledNpc;
        if (vacated != PartyTable.NoSlot)
        {
            _partyCreatures.Remove(vacated);
        }
        party.ControlledNpc = npc;
        HandOverPlayer(old, newPlayer, gold);
        RemoveAndDespawnMembers();

        _partyCreatures[npc] = newPlayer;
        Log($"[party] SwitchPlayerCharacter({npc}): {newPlayer} is the player character, {old} gone");
        PartyChanged?.Invoke();
        return true;
    }

    /// <summary>
    /// Does nothing and succeeds if no swap is active. The controlled NPC is saved, and the main
    /// character is rebuilt from its stored record at the NPC's position with a new original-player
    /// id, then entered and handed over as in the NPC switch.
    /// </summary>
    private bool SwitchBackToMainCharacter(CreatureObject old)
    {
        var party = Party;
        if (!party.PlayerSwappedOut)
        {
            return true;
        }
        var file = Campaign.SwappedOutPlayer;
        if (file == null)
        {
            Log("SwitchPlayerCharacter(-1): no pc.utc to bring the main character back from: refused");
            return false;
        }
        int oldSlot = party.ControlledNpc;

        old.IsPC = false;
        SaveNpcState(oldSlot, old);
        party.ControlledNpc = PartyTable.NoSlot;
        _partyCreatures.Remove(oldSlot);

        var newPlayer = AreaPopulator.SavedCreature(this, file, null, true, true);
        newPlayer.Position = old.Position;
        newPlayer.Facing = old.Facing;
        newPlayer.SpawnScriptFired = true;
        OriginalPlayerId = DialogLocks.NextSwitchedPlayerId();
        RaiseSpawned(newPlayer);

        EnterAreaAsSwitched(newPlayer);
        int gold = old.Gold;
        HandOverPlayer(old, newPlayer, gold);
        RemoveAndDespawnMembers();

        Log($"[party] SwitchPlayerCharacter(-1): {newPlayer} is the player character again, {old} (slot {oldSlot}) gone");
        PartyChanged?.Invoke();
        return true;
    }

    /// <summary>
    /// Walks backwards because removal shrinks the list, and the bound check covers a removal that
    /// takes more than one entry. The player is never destroyed, and an NPC link is dropped only if
    /// it points at this same creature.
    /// </summary>
    private void RemoveAndDespawnMembers()
    {
        for (int i = Party.Members.Count - 1; i >= 0; i--)
        {
            if (i >= Party.Members.Count)
            {
                continue;
            }
            int slot = Party.Members[i];
            var creature = PartyCreature(slot);
            RemovePartyMember(slot, true);
            if (creature != null && !ReferenceEquals(creature, Player))
            {
                if (_npcObjects.TryGetValue(slot, out var referenced)
                    && ReferenceEquals(referenced, creature))
                {
                    _npcObjects.Remove(slot);
                }
                Destroy(creature);
            }
        }
    }

    /// <summary>
    /// Returns null when the slot's object is the current player, so the caller treats it as
    /// needing a fresh build.
    /// </summary>
    private CreatureObject? LiveNpcObject(int slot)
    {
        if (NpcObject(slot) is not { } npc)
        {
            return null;
        }
        return ReferenceEquals(npc, Player) ? null : npc;
    }

    /// <summary>
    /// The template comes from the party entry, then the campaign's NPC state, then the creature
    /// itself. Members and the controlled NPC get party-member records and others get party-NPC
    /// records, with joining XP defaulting to 0.
    /// </summary>
    internal void SaveNpcState(int slot, CreatureObject creature)
    {
        var entry = Party.EntryOf(slot);
        var state = CreatureState.Of(creature);
        state.Template = entry?.TemplateResRef ?? Campaign.Npcs.GetValueOrDefault(slot)?.Template
            ?? creature.TemplateResRef;
        state.Source = Party.Members.Contains(slot) || slot == Party.ControlledNpc
            ? ModuleSave.PartyMemberEntry(this, creature, entry?.JoiningXP ?? 0)
            : ModuleSave.PartyNpcEntry(this, creature, entry?.JoiningXP ?? 0);
        Campaign.Npcs[slot] = state;
    }

    private void EnterAreaAsSwitched(CreatureObject creature)
    {
        // With no area, AreaId becomes Invalid and no enter event fires, but placement still
        // happens.
        creature.AreaId = Area?.Id ?? Invalid;
        PlaceWithoutSubareaEvents(creature);
        if (Area != null)
        {
            FireAreaEnter(creature);
        }
    }

    /// <summary>
    /// The excited timer is carried from the leader before anything changes. Gold, components and
    /// chemicals are zeroed on the old creature before it is destroyed and set on the new one; then
    /// the leader slot, perception, following, combat mode, journal and repository owner all switch
    /// to the new player.
    /// </summary>
    private void HandOverPlayer(CreatureObject old, CreatureObject next, int gold)
    {
        CarryExcitedTimer(Leader, next);
        old.IsPC = false;
        old.PartyMemberFlag = false;
        int oldComponents = old.Components;
        int oldChemicals = old.Chemicals;
        old.Gold = 0;
        old.Components = 0;
        old.Chemicals = 0;
        Destroy(old);

        next.IsPC = true;
        next.Gold = gold;
        next.Components = oldComponents;
        next.Chemicals = oldChemicals;
        Player = next;
        Party.LeaderSlot = PartyTable.NoSlot;
        HandOverPerception(null, next);
        Following.LeaderChanged(next);
        RemoveFirstFollow(next);
        CombatModeLeaderChanged(next);
        ResendJournal();
        SetPartyRepositoryOwner(next);
    }

    /// <summary>
    /// While an NPC is controlled, the player creature is also registered under that NPC's slot.
    /// </summary>
    private void LinkControlledNpc()
    {
        if (Party.PlayerSwappedOut && Player is { } current)
        {
            _partyCreatures[Party.ControlledNpc] = current;
        }
    }

    public PauseSource PausedBy { get; private set; }

    public bool IsPaused => PausedBy != PauseSource.None;

    public void SetAutoPause(AutoPauseTrigger trigger, bool enabled)
    {
        AutoPauseOverrides.Set(trigger, enabled);
        AutoPause.SetEnabled(trigger, enabled);
    }

    public void ApplyOptions(GameOptions options)
    {
        AutoPause = AutoPauseOptions.Load(options);
        AutoPauseOverrides.ApplyTo(AutoPause);
        TutorialPopups = LoadTutorialPopups(options);
        CombatMovement = LoadCombatMovement(options);
        Subtitles = LoadSubtitles(options);
        ApplyAutoLevelOption(options.Game.AutoLevelUpNpcs);
    }

    public event Action? PauseChanged;

    /// <summary>
    /// Returns early only when the source bit is already set and the reason is unchanged. The
    /// listed UI sources add their bit but keep the shown reason, while other sources replace it.
    /// PauseChanged fires whenever the early check passes.
    /// </summary>
    public void Pause(PauseSource source, int reason = PausedStrRef)
    {
        if ((PausedBy & source) == source && PauseReason == reason)
        {
            return;
        }
        PausedBy |= source;
        if (source is not (PauseSource.Menu or PauseSource.Movie or PauseSource.Container
            or PauseSource.StatusSummary or PauseSource.Store or PauseSource.Raw
            or PauseSource.Upgrade or PauseSource.GalaxyMap or PauseSource.Console
            or PauseSource.Datapad or PauseSource.TutorialHold or PauseSource.Report
            or PauseSource.MessageBox or PauseSource.Archetype))
        {
            PauseReason = reason;
        }
        PauseChanged?.Invoke();
    }

    /// <summary>
    /// Only changes the reason shown for an existing pause.
    /// </summary>
    public void ShowPauseReason(int reason)
    {
        if (!IsPaused || PauseReason == reason)
        {
            return;
        }
        PauseReason = reason;
        PauseChanged?.Invoke();
    }

    /// <summary>
    /// Clears only the given bits, so other sources keep the game paused.
    /// </summary>
    public void Unpause(PauseSource source)
    {
        if ((PausedBy & source) == 0)
        {
            return;
        }
        PausedBy &= ~source;
        PauseChanged?.Invoke();
    }

    /// <summary>
    /// If either the player or the auto-pause bit is set, both are cleared and other sources
    /// remain; otherwise a player pause starts with the default reason.
    /// </summary>
    public void TogglePlayerPause()
    {
        if ((PausedBy & (PauseSource.Player | PauseSource.AutoPause)) != 0)
        {
            PausedBy &= ~(PauseSource.Player | PauseSource.AutoPause);
            PauseChanged?.Invoke();
            return;
        }
        Pause(PauseSource.Player, PausedStrRef);
    }

    /// <summary>
    /// Dialog state or game over blocks everything; a disabled trigger is blocked next, as is a
    /// party-killed trigger while its cooldown is positive. An open door window on an unpaused game
    /// defers the pause and closes the window, and since arming is refused while a deferral is
    /// pending, further triggers pause at once.
    /// </summary>
    public void TriggerAutoPause(AutoPauseTrigger trigger)
    {
        bool throttled = trigger == AutoPauseTrigger.PartyKilled && _partyKilledPauseCooldown > 0f;
        if (Trace)
        {
            Log($"[trace] {Time:0.00}s auto-pause {trigger}" +
                (AutoPause.IsEnabled(trigger) ? (throttled ? " (cooldown)" : "") : " (off)") +
                (DialogState ? " (dialog state)" : "") +
                (GameOver ? " (game over)" : ""));
        }
        if (DialogState || GameOver)
        {
            return;
        }
        if (!AutoPause.IsEnabled(trigger) || throttled)
        {
            return;
        }
        if (AutoPauseDoorWindow > 0f && !IsPaused)
        {
            AutoPauseDeferredFor = AutoPauseDeferSeconds;
            AutoPauseDoorWindow = 0f;
            DeferredAutoPause = trigger;
            if (Trace)
            {
                Log($"[trace] {Time:0.00}s auto-pause {trigger} deferred " +
                    $"{1f:0.0}s (door window)");
            }
            return;
        }
        PauseFor(trigger);
    }

    /// <summary>
    /// A party-killed pause starts the cooldown, and any trigger up to EnemySighted also ends the
    /// activation hold.
    /// </summary>
    private void PauseFor(AutoPauseTrigger trigger)
    {
        Pause(PauseSource.AutoPause, AutoPauseOptions.ReasonStrRef(trigger, Data.Install.Game));
        if (EndsActivationHold(trigger))
        {
            EndActivationHold();
        }
        if (trigger == AutoPauseTrigger.PartyKilled)
        {
            _partyKilledPauseCooldown = PartyKilledPauseCooldownSeconds;
        }
    }

    /// <summary>
    /// Depends on enum order: every trigger up to EnemySighted ends the activation hold.
    /// </summary>
    internal static bool EndsActivationHold(AutoPauseTrigger trigger) =>
        trigger <= AutoPauseTrigger.EnemySighted;

    /// <summary>
    /// Seconds left in which an auto-pause is deferred instead of applied; 0 means closed.
    /// </summary>
    public float AutoPauseDoorWindow { get; private set; }

    public float AutoPauseDeferredFor { get; private set; }

    public AutoPauseTrigger? DeferredAutoPause { get; private set; }

    /// <summary>
    /// Arming is refused while a deferred pause is counting down or pending.
    /// </summary>
    public void ArmAutoPauseDoorWindow()
    {
        if (AutoPauseDeferredFor > 0f || DeferredAutoPause is not null)
        {
            return;
        }
        AutoPauseDoorWindow = AutoPauseDoorWindowSeconds;
        if (Trace)
        {
            Log($"[trace] {Time:0.00}s auto-pause door window armed " +
                $"({5f:0.0}s)");
        }
    }

    /// <summary>
    /// Nothing counts down while paused. A deferral runs first: when it reaches zero in combat mode
    /// it stays pending and is rechecked each tick with the timer below zero. Otherwise the trigger
    /// is taken and applied, or dropped if dialog or game over holds. The door window counts down,
    /// floored at 0, only when no deferral is pending.
    /// </summary>
    private void TickAutoPauseDoorWindow(float dt)
    {
        if (IsPaused)
        {
            return;
        }
        if (AutoPauseDeferredFor > 0f || DeferredAutoPause is not null)
        {
            AutoPauseDeferredFor -= dt;
            if (AutoPauseDeferredFor > 0f)
            {
                return;
            }
            if (InCombatMode)
            {
                if (Trace)
                {
                    Log($"[trace] {Time:0.00}s auto-pause {DeferredAutoPause} deferred: dropped (combat mode), kept");
                }
                return;
            }
            var deferred = DeferredAutoPause;
            DeferredAutoPause = null;
            if (Trace)
            {
                Log($"[trace] {Time:0.00}s auto-pause {deferred} deferred: due" +
                    (DialogState ? " (dialog state)" : "") +
                    (GameOver ? " (game over)" : ""));
            }
            if (!DialogState && !GameOver && deferred is { } trigger)
            {
                PauseFor(trigger);
            }
            return;
        }
        if (AutoPauseDoorWindow > 0f)
        {
            AutoPauseDoorWindow = Math.Max(0f, AutoPauseDoorWindow - dt);
        }
    }

    /// <summary>
    /// The cooldown can go below zero, since TriggerAutoPause only tests for a value above zero.
    /// </summary>
    private void TickPartyKilledCooldown(float dt)
    {
        if (_partyKilledPauseCooldown > 0f)
        {
            _partyKilledPauseCooldown -= dt;
        }
    }
}
