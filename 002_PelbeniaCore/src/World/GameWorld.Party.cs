using System.Numerics;
using Pelbenia.Core.Data;
using Pelbenia.Core.Data.Kotor;
using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Game;

namespace Pelbenia.Core.World;

/// <summary>
/// Party handling: companion puppets, solo mode, and switching the player character.
/// </summary>
public sealed partial class GameWorld
{
    /// <summary>Spawns the puppet assigned to a joining member and adds it to the party.</summary>
    private void JoinAssignedPuppet(CreatureObject member)
    {
        // A member with no assigned puppet carries -1; nothing is spawned for it, and nothing
        // happens before the puppets are built.
        if (!PuppetsBuilt || member.AssignedPup == -1)
        {
            return;
        }

        int pup = member.AssignedPup;
        // The member's own position and facing seed the spawn, so the puppet appears where its
        // owner joined; personal state is always allowed here.
        CreatureObject copy = SpawnAvailablePup(pup, member.Position, member.Facing, allowPersonalState: true);
        AddPartyPuppet(pup, copy);
    }

    /// <summary>Removes and despawns the puppet assigned to a leaving member.</summary>
    private void LeaveWithPuppet(CreatureObject member)
    {
        // Leaving also requires the puppet to be in the campaign's list, so a puppet that was
        // never registered is neither removed nor despawned.
        if (!PuppetsBuilt || member.AssignedPup == -1 || !Campaign.Puppets.Contains(member.AssignedPup))
        {
            return;
        }

        int pup = member.AssignedPup;
        // The puppet leaves the party before it is despawned.
        RemovePartyPuppet(pup);
        DespawnPup(pup);
    }

    /// <summary>
    /// Restores the campaign's puppets on a module load; a puppet's saved personal
    /// state is used only when not loading from a save.
    /// </summary>
    public void RestorePuppetsOnModuleLoad()
    {
        if (!PuppetsBuilt)
        {
            return;
        }

        foreach (int pup in Campaign.Puppets)
        {
            // When loading from a save, the puppet's personal state is not applied; the saved
            // world state takes its place.
            CreatureObject? spawned = SpawnAvailablePup(pup, null, 0f,
                allowPersonalState: !LoadingFromSave);
            // A null or destroyed spawn is skipped silently; only live puppets are marked as
            // puppets and logged.
            if (spawned is not null && !spawned.Destroyed)
            {
                spawned.IsPuppet = true;
                Log($"[party] puppet {pup} restored: {spawned} at {spawned.Position}");
            }
        }
    }

    /// <summary>Places each puppet that has an owner beside that owner, facing the same way.</summary>
    private void PlacePuppetsBesideOwners()
    {
        if (!PuppetsBuilt)
        {
            return;
        }

        foreach (int pup in Campaign.Puppets)
        {
            CreatureObject? owner = PupOwner(pup);
            if (owner is null)
            {
                continue;
            }

            CreatureObject? copy = PupObject(pup);
            if (copy is not null)
            {
                // SafeLocation moves the puppet off the owner's own spot to a free place sized for
                // the puppet, so the two do not overlap.
                copy.Position = SafeLocation(owner.Position, copy.Size, copy);
                // Placed runs after the position is set, so it sees the final spot; the facing is
                // copied afterwards.
                copy.Placed();
                copy.Facing = owner.Facing;
            }
        }
    }

    /// <summary>Unlinks the puppet that belongs to <paramref name="creature"/>, when it is going away.</summary>
    private void ClearPupLinkOf(CreatureObject creature)
    {
        if (!PuppetsBuilt)
        {
            return;
        }

        // A negative slot means the creature owns no puppet, and the table is left as it is.
        int slot = PupSlotOf(creature);
        if (slot >= 0)
        {
            _pupObjects.Remove(slot);
        }
    }

    /// <summary>Re-links the available NPCs and the remote to the creatures bearing their tags.</summary>
    public void RebuildPartyTable()
    {
        if (!PuppetsBuilt)
        {
            return;
        }
        // The slot index doubles as the NPC id, so the order of RebuildPartyTableTags must match
        // the NPC slots.
        for (int slot = 0; slot < RebuildPartyTableTags.Length; slot++)
        {
            GameObject? creature = FindByTag(RebuildPartyTableTags[slot]);
            // Only slots that are available get re-linked; a tag that is found for an unavailable
            // slot is ignored.
            if (creature is not null && Party.Available.ContainsKey(slot))
            {
                if (creature is CreatureObject npc)
                {
                    SetAvailableNpcId(slot, npc);
                }
                else
                {
                    // A tag found on something that is not a creature clears the slot rather than
                    // leaving a stale link.
                    _npcObjects.Remove(slot);
                }
            }
        }

        GameObject? remote = FindByTag(RemoteTag);
        // Puppet slot 0 is the remote's; it is re-linked only while that puppet is available.
        if (remote is not null && IsPupAvailable(0))
        {
            if (remote is CreatureObject remoteCreature)
            {
                _pupObjects[0] = remoteCreature;
            }
            else
            {
                _pupObjects.Remove(0);
            }
        }
    }

    /// <summary>Sets solo mode; leaving it refreshes the party members first unless told not to.</summary>
    public void SetSoloMode(bool on, bool refresh = true)
    {
        // The refresh runs before the flag is cleared, while solo mode is still on.
        if (!on && refresh)
        {
            RefreshPartyMembers(false);
        }

        Party.SoloMode = on;
    }

    /// <summary>Turns solo mode on or off and runs the solo toggle script.</summary>
    public void ToggleSoloMode()
    {
        // The script runs with no caller object.
        const uint invalidId = 0x7F000000u;
        SetSoloMode(!Party.SoloMode);
        RunScript(SoloToggleScript, invalidId);
    }

    /// <summary>
    /// Whether the solo mode query may show: there are other party members, no dialog
    /// runs, no transition is pending or loading, and the leader is alive and, if in the
    /// party, not unconscious.
    /// </summary>
    public bool CanShowSoloModeQuery()
    {
        // Any dialog that has not ended blocks the query; a conversation that has ended does not.
        if (PartyMembers.Count <= 1 || Conversation is { Ended: false } || TransitionPending || Loading)
        {
            return false;
        }

        CreatureObject? leader = Leader;
        // The hit-point test applies only to a leader in the party, so a leader outside the party
        // that is at 0 HP may still see the query.
        return leader is not null && !leader.IsDead && (leader.CurrentHitPoints >= 1 || !IsPartyMember(leader));
    }

    /// <summary>The string reference the solo mode query shows, depending on where it was raised.</summary>
    public int SoloModeQueryStrRef(bool fromStealth)
    {
        if (fromStealth)
        {
            // A query raised from stealth always gets the stealth text, whatever the current mode.
            return SoloQueryStealth;
        }

        if (!Party.SoloMode)
        {
            return SoloQueryTurnOn;
        }

        CreatureObject? leader = Leader;
        // With solo mode already on, a stealthed leader gets a different turn-off text.
        return leader is not null && InStealthMode(leader)
            ? SoloQueryTurnOffStealthed
            : SoloQueryTurnOff;
    }

    /// <summary>
    /// Hands the player's seat to a party NPC: the NPC is built in place if absent,
    /// gold and materials hand over, and the player's old creature is despawned.
    /// Slot -1 brings the main character back; the seat's own NPC succeeds at once;
    /// a slot that is out of range or not available is refused.
    /// </summary>
    public bool SwitchPlayerCharacter(int npc)
    {
        CreatureObject? old = Player;
        if (old is null || Area is null)
        {
            return false;
        }

        PartyTable party = Party;
        if (npc == -1)
        {
            return SwitchBackToMainCharacter(old);
        }

        // Asking for the NPC that already holds the seat succeeds without changing anything.
        if (npc == party.ControlledNpc)
        {
            return true;
        }

        // Valid NPC slots run from 0 to 31, and the slot must be available in the party table.
        if (npc < 0 || npc >= 32 || !party.Available.ContainsKey(npc))
        {
            Log($"SwitchPlayerCharacter({npc}): refused (not an available NPC slot, or already the player)");
            return false;
        }

        // An NPC object that is the player itself counts as absent, so a fresh one is built for
        // it.
        CreatureObject? existing = LiveNpcObject(npc);
        bool wasAbsent = existing is null;
        CreatureObject? incoming = existing
            ?? NpcObject(npc, old.Position, old.Facing, out _);
        if (incoming is null)
        {
            Log($"SwitchPlayerCharacter({npc}): the NPC could not be built: refused");
            return false;
        }

        if (wasAbsent)
        {
            // Only a newly built NPC is recorded as spawned; an existing one is already tracked.
            _spawnedNpcs[npc] = incoming;
        }

        // On the first swap the main character is saved as a template so it can be restored later.
        // When an NPC already holds the seat, its state is stored under its slot instead.
        if (!party.PlayerSwappedOut)
        {
            Campaign.SwappedOutPlayer = ModuleSave.SwappedPlayerEntry(this, old);
        }
        else
        {
            old.IsPC = false;
            SaveNpcState(party.ControlledNpc, old);
        }

        if (wasAbsent)
        {
            // Only a newly built creature needs to enter the area; an existing one is already
            // there.
            EnterAreaAsSwitched(incoming);
        }

        // Gold is read before HandOverPlayer clears it on the old creature.
        int gold = old.Gold;
        int priorNpc = party.ControlledNpc;
        if (priorNpc != -1)
        {
            // The previous NPC's link is removed before ControlledNpc changes, because afterwards
            // its slot is no longer known.
            _partyCreatures.Remove(priorNpc);
        }

        party.ControlledNpc = npc;
        HandOverPlayer(old, incoming, gold);
        // The party is emptied after the handover so that Player already points at the incoming
        // creature and is spared. The new NPC is linked after that, so the purge does not destroy
        // it.
        RemoveAndDespawnMembers();
        _partyCreatures[npc] = incoming;
        Log($"[party] SwitchPlayerCharacter({npc}): {incoming} is the player character, {old} gone");
        PartyChanged?.Invoke();
        return true;
    }

    /// <summary>
    /// Brings the main character back into the player seat: the seat holder's state is
    /// stored as the NPC it was, and the saved main character is built in its place;
    /// with nobody swapped in there is nothing to bring back.
    /// </summary>
    private bool SwitchBackToMainCharacter(CreatureObject old)
    {
        PartyTable party = Party;
        // With the main character already in the seat, there is nothing to restore, and the call
        // succeeds.
        if (!party.PlayerSwappedOut)
        {
            return true;
        }

        GffStruct? template = Campaign.SwappedOutPlayer;
        if (template is null)
        {
            Log("SwitchPlayerCharacter(-1): no pc.utc to bring the main character back from: refused");
            return false;
        }

        int npc = party.ControlledNpc;
        old.IsPC = false;
        // The NPC's state is saved while ControlledNpc still names its slot, so the saved entry
        // counts it as a party member.
        SaveNpcState(npc, old);
        party.ControlledNpc = -1;
        _partyCreatures.Remove(npc);
        CreatureObject incoming = AreaPopulator.SavedCreature(
            this, template, null, interactive: true, playerBody: true);
        incoming.Position = old.Position;
        incoming.Facing = old.Facing;
        // The restored main character is marked as already spawned, so its spawn script does not
        // run again.
        incoming.SpawnScriptFired = true;
        // The main character gets a new switched-player id rather than its earlier one.
        OriginalPlayerId = Conversations.DialogLocks.NextSwitchedPlayerId();
        RaiseSpawned(incoming);
        EnterAreaAsSwitched(incoming);
        int gold = old.Gold;
        HandOverPlayer(old, incoming, gold);
        RemoveAndDespawnMembers();
        Log($"[party] SwitchPlayerCharacter(-1): {incoming} is the player character again, {old} (slot {npc}) gone");
        PartyChanged?.Invoke();
        return true;
    }

    /// <summary>
    /// Removes every party member and destroys their creatures, other than the player's,
    /// unlinking a destroyed creature from its NPC slot.
    /// </summary>
    private void RemoveAndDespawnMembers()
    {
        // The loop walks backwards because RemovePartyMember shrinks the list. The bounds check
        // skips an index made stale if a removal dropped more than one entry.
        for (int i = Party.Members.Count - 1; i >= 0; i--)
        {
            if (i >= Party.Members.Count)
            {
                continue;
            }

            int slot = Party.Members[i];
            CreatureObject? creature = PartyCreature(slot);
            RemovePartyMember(slot, true);
            // The player's creature is removed from the member list but never destroyed.
            if (creature is not null && !ReferenceEquals(creature, Player))
            {
                // The NPC slot is unlinked only when it still points at this same creature, so a
                // newer object in that slot is kept.
                if (_npcObjects.TryGetValue(slot, out CreatureObject? stored)
                    && ReferenceEquals(stored, creature))
                {
                    _npcObjects.Remove(slot);
                }

                Destroy(creature);
            }
        }
    }

    /// <summary>The NPC object that stands in for a slot, unless that is the player character, which is not one of them.</summary>
    private CreatureObject? LiveNpcObject(int slot)
    {
        CreatureObject? creature = NpcObject(slot);
        return creature is null || ReferenceEquals(creature, Player) ? null : creature;
    }

    /// <summary>Stores an NPC's state in the campaign, with its template and its save entry.</summary>
    private void SaveNpcState(int slot, CreatureObject creature)
    {
        PartyNpc? entry = Party.EntryOf(slot);
        CreatureState state = CreatureState.Of(creature);
        bool inParty = Party.Members.Contains(slot) || slot == Party.ControlledNpc;
        // The template is chosen in this order: the party entry's template, then the campaign's
        // stored one, then the creature's own.
        state.Template = entry?.TemplateResRef
            ?? Campaign.Npcs.GetValueOrDefault(slot)?.Template
            ?? creature.TemplateResRef;
        // Members, including the NPC in the seat, are saved as party-member entries; other NPCs
        // are saved as party-NPC entries. JoiningXP is 0 when there is no party entry.
        state.Source = inParty
            ? ModuleSave.PartyMemberEntry(this, creature, entry?.JoiningXP ?? 0)
            : ModuleSave.PartyNpcEntry(this, creature, entry?.JoiningXP ?? 0);
        Campaign.Npcs[slot] = state;
    }

    /// <summary>
    /// Brings a built creature into the player's area without subarea events, firing
    /// the area's enter event when there is an area.
    /// </summary>
    private void EnterAreaAsSwitched(CreatureObject creature)
    {
        // With no area, the creature gets the invalid id 0x7F000000 and no enter event fires.
        creature.AreaId = Area?.Id ?? 0x7F000000u;
        PlaceWithoutSubareaEvents(creature);
        if (Area is not null)
        {
            FireAreaEnter(creature);
        }
    }

    /// <summary>
    /// Carries the switch out: gold, components and chemicals change hands, the old
    /// creature is destroyed, and the player and companion helpers are retargeted.
    /// </summary>
    private void HandOverPlayer(CreatureObject old, CreatureObject next, int gold)
    {
        old.IsPC = false;
        // Components and chemicals are read before they are zeroed, and then carried to the new
        // creature.
        int components = old.Components;
        int chemicals = old.Chemicals;
        // The old creature's holdings are cleared before Destroy, so whatever Destroy does with
        // the creature's contents does not also keep this money and material.
        old.Gold = 0;
        old.Components = 0;
        old.Chemicals = 0;
        old.PartyMemberFlag = false;
        Destroy(old);
        next.IsPC = true;
        next.Gold = gold;
        next.Components = components;
        next.Chemicals = chemicals;
        Player = next;
        // The leader slot is reset to -1, because the player now leads.
        Party.LeaderSlot = -1;
        // The steps after this retarget perception, followers, combat mode, the journal and the
        // party repository to the new player, so they all run after Player is set.
        HandOverPerception(null, next);
        Following.LeaderChanged(next);
        RemoveFirstFollow(next);
        CombatModeLeaderChanged(next);
        ResendJournal();
        SetPartyRepositoryOwner(next);
    }

    /// <summary>Makes the player character the creature behind its own party slot once a switched-in member takes the seat.</summary>
    private void LinkControlledNpc()
    {
        if (Party.PlayerSwappedOut && Player is not null)
        {
            // Once the seat is held by a switched-in NPC, that NPC's own party slot resolves to
            // the player creature.
            _partyCreatures[Party.ControlledNpc] = Player;
        }
    }
}
