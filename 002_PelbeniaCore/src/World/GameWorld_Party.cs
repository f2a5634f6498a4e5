using System.Numerics;
using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Game;
using Pelbenia.Core.Resources;

namespace Pelbenia.Core.World;

/// <summary>The player's party: saved members, the party screen, party heals, the shared repository, and the status line.</summary>
public sealed partial class GameWorld
{
    // ---------- saved parties ----------

    /// <summary>
    /// Spawns the saved party members before the player is placed, at their live spots or where the
    /// save left them, then restores the shared repository and the puppets.
    /// </summary>
    public void SpawnSavedPartyMembers()
    {
        if (Player is null)
        {
            return;
        }

        var spot = PlayerStoredStart;
        var members = new Dictionary<int, Vector3>();
        // The loop walks a copy because a slot that fails to spawn is removed from Party.Members
        // inside it.
        foreach (var slot in Party.Members.ToList())
        {
            if (!Party.Available.ContainsKey(slot))
            {
                continue;
            }

            // Without a live spot or a saved state, a member stands at the player's stored start
            // facing the player's way.
            var saved = Campaign.Npcs.GetValueOrDefault(slot)?.Source;
            var position = spot;
            float facing = Player.Facing;
            if (LiveMemberSpot(slot) is { } live)
            {
                (position, facing) = live;
            }
            else if (saved is not null)
            {
                position = new Vector3(saved.GetFloat("XPosition"), saved.GetFloat("YPosition"), saved.GetFloat("ZPosition"));
                var x = saved.GetFloat("XOrientation");
                var y = saved.GetFloat("YOrientation");
                // A zero orientation vector keeps the default facing instead of being converted.
                if (x != 0 || y != 0)
                {
                    facing = GitFile.FacingFromVector(x, y);
                }
            }

            var member = SpawnAvailableNpc(slot, position, facing);
            if (member is null)
            {
                Log($"save load: party member slot {slot} could not be spawned: dropped from the party");
                Party.RemoveMember(slot);
                continue;
            }
            _partyCreatures[slot] = member;
            member.PartyMemberFlag = true;
            ForgetSavedPartyCounters(member);
            // The adjusted position, not the raw one, is what the party order is rebuilt from.
            member.Position = SavedMemberPosition(member, position, false);
            members[slot] = member.Position;
            member.Facing = facing;
            member.Commandable = true;
            ClearAllActions(member);
            PlaceWithoutSubareaEvents(member);
            // A member joins the id remap only when its save holds BrObjectId.
            if (saved is not null && saved.Contains("BrObjectId"))
            {
                (SavedIdRemap ??= [])[(uint)saved.GetInteger("BrObjectId")] = member;
            }
        }

        // The repository is restored after every member is spawned and recorded in
        // _partyCreatures, because it absorbs the spawned NPCs' inventories and dresses the
        // members found there.
        RebuildPartyOrder(spot, members);
        LinkControlledNpc();
        RestorePartyRepository();
        RestorePuppetsOnModuleLoad();
        // The remap lasts for the whole load; the deferred run clears it once it has consumed it.
        SavedIdRemap ??= [];
    }

    /// <summary>
    /// Places the party in formation after the leader has landed, sets the chosen leader, and puts
    /// the saved queues back.
    /// </summary>
    public void FinishSavedParty(int leaderSlot)
    {
        if (Player is null)
        {
            return;
        }
        // A leader slot with no spawned creature is cleared before formation.
        if (Party.LeaderSlot != -1 && !_partyCreatures.ContainsKey(Party.LeaderSlot))
        {
            Party.LeaderSlot = -1;
        }
        PlacePartyInFormation();
        PartyChanged?.Invoke();
        // A requested leader that was not spawned is ignored.
        if (leaderSlot != -1 && _partyCreatures.ContainsKey(leaderSlot))
        {
            SetPartyLeader(leaderSlot); // the original sets the chosen member as leader after placing them
        }

        RestoreSavedPartyQueues();
    }

    /// <summary>
    /// Puts each member's saved queue back once the leader has been set, then resolves what
    /// <see cref="ModuleSave.ResolveAfterParty"/> still holds and drops the id remap.
    /// </summary>
    private void RestoreSavedPartyQueues()
    {
        // The remap is made non-null for the deferred actions even when no member had a saved id.
        SavedIdRemap ??= [];
        ModuleSave.RestoreDeferredPlayerActions(this);
        foreach (var slot in Party.Members)
        {
            if (!_partyCreatures.TryGetValue(slot, out var member))
            {
                continue;
            }
            var saved = Campaign.Npcs.GetValueOrDefault(slot)?.Source;
            if (saved is null)
            {
                continue;
            }

            // The saved queue goes first; whatever the member arrived running follows it.
            var kept = member.Actions.ToList();
            member.Actions.Clear();
            ModuleSave.RestorePartyMemberActions(this, member, saved, $"availnpc{slot}", "kept on load: Pelbenia's fix of 11.3");
            foreach (var action in kept)
            {
                member.Actions.AddLast(action);
            }
        }
        ModuleSave.ResolveAfterParty(this, Objects.ToList());
        // The remap is valid only during the load and is dropped once everything is resolved.
        SavedIdRemap = null;
    }

    // ---------- the party screen's handoffs ----------

    /// <summary>
    /// Asks for the party selection screen. <paramref name="fromScript"/> marks a script call; the
    /// forced members are the valid, available ones among <paramref name="force1"/> and
    /// <paramref name="force2"/>.
    /// </summary>
    public void RequestPartySelection(string exitScript, int force1, int force2, bool fromScript = true)
    {
        if (PartySelectionRefused(fromScript))
        {
            Log($"[party] party selection refused (controlled NPC {Party.ControlledNpc}, unescapable {AreaUnescapable}, from script {fromScript})");
            return;
        }
        // Negative, unavailable and repeated slots are removed. For example, (3, 3) gives [3], and
        // (-1, 5) gives [5] when slot 5 is available.
        var forced = new[] { force1, force2 }.Where(s => s >= 0 && Party.Available.ContainsKey(s)).Distinct().ToList();
        var request = new PartySelectionRequest(exitScript, forced, fromScript);
        // Only script calls may be deferred to the area.
        if (fromScript && Archetypes.DeferPartySelection(request))
        {
            return; // the area opens the prompt itself when it is done
        }
        ShowPartySelection(request);
    }

    /// <summary>
    /// Hands the prompt to the frontend, or, without one, builds it and completes it with the
    /// forced members.
    /// </summary>
    internal void ShowPartySelection(PartySelectionRequest request)
    {
        // A frontend handler takes over completely. Without one, the choice is just the forced
        // members.
        if (PartySelectionRequested is not null)
        {
            PartySelectionRequested(request);
            return;
        }
        OpenPartySelection(request);
        CompletePartySelection(request, request.Forced);
    }

    /// <summary>
    /// Saves the live NPCs' states (unless the player is swapped out), then builds the prompt.
    /// </summary>
    public PartySelection OpenPartySelection(PartySelectionRequest request, int? slots = null)
    {
        // States are saved only while the player is in the party. Slots 0 to 31 are checked.
        if (!Party.PlayerSwappedOut)
        {
            for (int slot = 0; slot < 32; slot++)
            {
                if (!Party.Available.ContainsKey(slot))
                {
                    continue;
                }
                var npc = LiveNpcObject(slot);
                if (npc is not null)
                {
                    SaveNpcState(slot, npc);
                }
            }
            SaveAllPupStates(false);
        }
        var offTabs = IsTsl ? TslPartyTabBlock(request.FromScript) : 0;
        return new PartySelection(Party, request, slots ?? PartyScreenSlots, offTabs);
    }

    /// <summary>
    /// The call is refused with the player swapped out, no live player or area, or a call that is
    /// not from a script while the area can't be left.
    /// </summary>
    public bool PartySelectionRefused(bool fromScript) =>
        Party.PlayerSwappedOut || Player is null || Player.Destroyed || Area is null || (AreaUnescapable && !fromScript);

    /// <summary>How many party seats the installed game shows.</summary>
    public int PartyScreenSlots => Party.ScreenSlots(Data.Install.Game);

    /// <summary>
    /// Carries out a choice: members not chosen leave in slot order and their objects are destroyed,
    /// newcomers are spawned beside the leader, and the exit script runs last.
    /// </summary>
    public void CompletePartySelection(PartySelectionRequest request, IReadOnlyList<int> chosen)
    {
        // Chosen slots come before forced ones, so the cap of two keeps the player's picks first.
        // For example, chosen [4, 1] with forced [7] gives [4, 1]. While the player is swapped
        // out, the controlled NPC is never kept.
        var slots = chosen.Concat(request.Forced).Distinct()
            .Where(s => Party.Available.ContainsKey(s) && !(Party.PlayerSwappedOut && s == Party.ControlledNpc))
            .Take(2).ToList(); // only two NPCs may be in the party at a time

        // Leavers go in ascending slot order. A copy is walked because removal changes
        // Party.Members.
        foreach (var slot in Party.Members.Where(s => !slots.Contains(s)).Order().ToList())
        {
            var creature = _partyCreatures.GetValueOrDefault(slot);
            RemovePartyMember(slot);
            // A leaving slot whose creature is the player keeps its object and its _npcObjects
            // entry.
            if (creature is null || creature != Player)
            {
                if (creature is not null)
                {
                    Destroy(creature);
                }
                _npcObjects.Remove(slot);
            }
        }

        var leader = Leader ?? Player;
        if (leader is null)
        {
            // This return also skips the exit script.
            return; // nobody on the field to host the join
        }
        var facing = leader.Facing;
        // Only slots not already in the party are spawned, in ascending order.
        foreach (var slot in slots.Where(s => !Party.Members.Contains(s)).Order().ToList())
        {
            var member = SpawnAvailableNpc(slot, leader.Position, facing);
            if (member is null)
            {
                continue;
            }
            PlaceNewMember(member, leader, facing);
            if (AddPartyMember(slot, member))
            {
                // Actions are cleared only for a member that was actually added.
                ClearAllActions(member);
            }
        }

        if (request.ExitScript.Length > 0)
        {
            RunGuiScript(request.ExitScript, Module.Id);
        }
    }

    /// <summary>Puts a joining member at the formation's next point beside the leader.</summary>
    internal void PlaceNewMember(CreatureObject member, CreatureObject leader, float? facing = null)
    {
        // Other members are counted without the newcomer, with a floor of 1, so a leader alone
        // gives 1.
        var others = Math.Max(1, PartyMembers.Count(m => m != member));
        member.Position = Following.NewMemberPoint(leader, member, others);
        member.Placed();
        member.Facing = facing ?? leader.Facing;
    }

    // ---------- party heals ----------

    /// <summary>
    /// Whether a party heal ordered in the last six seconds still keeps the member's AI running;
    /// stale orders and chases are dropped.
    /// </summary>
    internal bool PartyHealKeepsAiRunning(CreatureObject creature)
    {
        // A stale chase is dropped on its own clock, whatever the order time says.
        if (creature.PartyHealChase is { } chase && Time - chase.LastOrder > 6)
        {
            creature.PartyHealChase = null;
        }
        if (creature.PartyHealOrderedAt is not { } orderedAt)
        {
            return false;
        }
        // Up to and including six seconds the order keeps the AI running. An older order is
        // cleared so it stops counting.
        if (Time - orderedAt <= 6)
        {
            return true;
        }
        creature.PartyHealOrderedAt = null;
        return false;
    }

    public static bool IsPartyHealSpell(int spell) => spell is 10 or 28 or 134;

    /// <summary>
    /// Decides what an ordered party heal does about its caster: when the injured leader is out of
    /// reach, the caster is sent to the leader, until the chase gives up.
    /// </summary>
    internal PartyHealDecision PartyHealPlan(CreatureObject caster, SpellCast cast)
    {
        // Only talent-ordered, real, self-targeted party heal spells are considered.
        if (!cast.TalentOrder || cast.Fake || cast.Target != caster || !IsPartyHealSpell(cast.Spell))
        {
            return default;
        }
        if (caster == Leader || !IsPartyMember(caster))
        {
            return default;
        }
        var leader = Leader;
        if (leader is null || !IsInjured(leader) || leader.AreaId != caster.AreaId)
        {
            return default;
        }
        // The order time is stamped once the leader needs healing, even when the leader is already
        // in reach. This keeps the caster's AI running for the next six seconds.
        caster.PartyHealOrderedAt = Time;
        // 169 is 13 squared, so only a leader more than 13 units away is chased.
        if (!InjuredOutOfReach(caster, leader))
        {
            return default;
        }

        var chase = caster.PartyHealChase;
        // A chase is dropped when it was for another leader or has had no order for over six
        // seconds.
        if (chase is not null && (chase.Leader != leader.Id || Time - chase.LastOrder > 6))
        {
            chase = null;
        }
        // Six seconds after giving up, the caster may start a fresh chase.
        if (chase?.GaveUpAt is { } gaveUpAt && Time - gaveUpAt >= 6)
        {
            chase = null;
        }
        // A chase gives up when its movement leg has failed or twelve seconds have passed since it
        // began.
        if (chase is { GaveUpAt: null } && (chase.Leg is { Failed: true } || Time - chase.Started >= 12))
        {
            chase.GaveUpAt = Time;
            if (Trace)
            {
                Log($"[trace] {Time:0.000}s {caster}: party heal: no way into reach of {leader}, giving up");
            }
        }
        if (chase is { GaveUpAt: not null })
        {
            chase.LastOrder = Time;
            // After giving up, the heal is cast in place if someone injured is in reach. Otherwise
            // the decision carries no target and the give-up flag.
            return HealReachesInjured(caster) ? default : new PartyHealDecision(null, chase, true);
        }

        chase ??= new PartyHealChase(leader.Id, Time);
        chase.LastOrder = Time;
        caster.PartyHealChase = chase;
        return new PartyHealDecision(leader, chase, false);
    }

    internal bool InjuredOutOfReach(CreatureObject caster, CreatureObject injured) =>
        IsInjured(injured) && injured.AreaId == caster.AreaId && Vector3.DistanceSquared(caster.Position, injured.Position) > 169f;

    /// <summary>
    /// A droid, a dead creature or one with no maximum never counts as injured. With a maximum of
    /// 40, current points 1 to 19 count, and 20 does not.
    /// </summary>
    private static bool IsInjured(CreatureObject member) =>
        !member.Destroyed && !member.IsDead && !EquipRules.IsDroid(member) && member.MaxHitPoints > 0
        && member.CurrentHitPoints > 0 && member.CurrentHitPoints < member.MaxHitPoints * 0.5f;

    /// <summary>Whether one of the first three party members is injured and within the heal's reach.</summary>
    private bool HealReachesInjured(CreatureObject caster)
    {
        var members = PartyMembers;
        // Only the first three party members count. Their reach is under 15 units (225 is 15
        // squared), a little wider than the 13 units that start a chase.
        for (int i = 0; i < members.Count && i < 3; i++)
        {
            var member = members[i];
            if (IsInjured(member) && Vector3.DistanceSquared(caster.Position, member.Position) < 225f)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>Ends a chase: the heal is cast where the caster stands if it reaches someone, otherwise skipped.</summary>
    internal void GiveUpPartyHeal(CreatureObject caster, PartyHealChase chase, int group)
    {
        // An earlier give-up time is kept.
        chase.GaveUpAt ??= Time;
        if (HealReachesInjured(caster))
        {
            if (Trace)
            {
                Log($"[trace] {Time:0.000}s {caster}: party heal: the leader can't be reached; someone injured is in reach: casting here");
            }
            return;
        }
        if (Trace)
        {
            Log($"[trace] {Time:0.000}s {caster}: party heal: the leader can't be reached, skipping the heal");
        }
        GiveUpCastApproach(caster, group);
    }

    // ---------- joining an attack ----------

    /// <summary>
    /// Drops a member's approach to join an attack once its round has started, the attack is gone,
    /// the target is gone, or it has made no ground for six seconds.
    /// </summary>
    private void UpdateJoinApproach(CreatureObject member)
    {
        if (member.JoinApproach is not { } approach)
        {
            return;
        }
        var target = approach.Target;
        if (member.Round.Started || !HasAttackOn(member, target))
        {
            member.JoinApproach = null;
            return;
        }
        // The mark moves only once the member has covered the closing distance from it. Less
        // progress for six seconds drops the join.
        if (Vector3.DistanceSquared(member.Position, approach.Mark) >= ClosingDistanceSquared)
        {
            approach.Mark = member.Position;
            approach.MarkTime = Time;
        }
        // A destroyed or dead target drops the join at once, without waiting out the six seconds.
        var gone = target.Destroyed || target is CreatureObject { IsDead: true };
        if (!gone && Time - approach.MarkTime < 6)
        {
            return;
        }
        if (Trace)
        {
            Log($"[trace] {Time:0.000}s {member} drops its join on {target}: {(gone ? "gone" : "no ground made")}");
        }
        member.JoinApproach = null;
        ClearAllActions(member);
    }

    private static bool HasAttackOn(CreatureObject member, GameObject target)
    {
        foreach (var action in member.Actions)
        {
            if (action is AttackAction attack && attack.Attack.Target == target)
            {
                return true;
            }
        }
        return false;
    }

    // ---------- the shared repository ----------

    /// <summary>Gets or creates the party's repository, owned by the leader.</summary>
    public ItemRepository PartyRepository => _partyRepository ??= new ItemRepository(true) { Owner = Leader?.Id ?? Invalid };

    /// <summary>
    /// Party members keep their items in the shared repository, and so do the available NPCs while
    /// the items tab is open in a party hub.
    /// </summary>
    public bool UsesPartyRepository(CreatureObject creature) =>
        creature.PartyMemberFlag || ItemTabOpenInHub && IsAvailableNpcObject(creature);

    private bool ItemTabOpenInHub => SubScreen is 1 or 2 && IsPartyHubModule;

    private bool IsAvailableNpcObject(CreatureObject creature) => NpcSlotOf(creature) is { } s && Party.Available.ContainsKey(s);

    /// <summary>
    /// The repository a creature's items live in: the party's shared repository for its members and
    /// the available NPCs, otherwise the creature's own packs.
    /// </summary>
    public List<ItemObject> RepositoryOf(CreatureObject creature) =>
        UsesPartyRepository(creature) ? PartyRepository.Items : creature.Inventory;

    /// <summary>Removes a held item from wherever its holder is kept.</summary>
    internal bool RemoveFromRepository(CreatureObject creature, ItemObject item) =>
        UsesPartyRepository(creature) ? PartyRepository.Remove(item) : creature.Inventory.Remove(item);

    /// <summary>
    /// Folds a creature's own inventory into the party's: gold and the two crafting counters go to
    /// the player, the items to the shared repository.
    /// </summary>
    public void AbsorbCreatureInventory(CreatureObject creature)
    {
        if (creature != Player && creature.Gold != 0 && Player is not null)
        {
            // The sum is widened to long and clamped, so overflow pins at int.MaxValue instead of
            // wrapping. For example, int.MaxValue plus 10 stays int.MaxValue.
            Player.Gold = (int)Math.Clamp(Player.Gold + (long)creature.Gold, int.MinValue, int.MaxValue);
        }
        if (creature != Player && Player is not null)
        {
            // Unlike gold, the crafting counters never go below zero.
            Player.Components = (int)Math.Clamp(Player.Components + (long)creature.Components, 0, int.MaxValue);
            Player.Chemicals = (int)Math.Clamp(Player.Chemicals + (long)creature.Chemicals, 0, int.MaxValue);
        }
        // The list is copied because the inventory is cleared before its items are handed to the
        // party. Destroyed items are dropped.
        var items = creature.Inventory.ToList();
        creature.Inventory.Clear();
        foreach (var item in items)
        {
            if (item.Destroyed)
            {
                continue;
            }
            item.Possessor = Invalid;
            ItemRules.AddToParty(this, item, null, true, false, true, false, null);
        }
    }

    /// <summary>
    /// A party member flagged for default clothes gets them in the body slot: the repository's spare
    /// if there is one, otherwise a new, undroppable set.
    /// </summary>
    public void EquipDefaultClothes(CreatureObject creature)
    {
        if (!creature.NeedsDefaultClothes)
        {
            return;
        }
        // The flag is one-shot: it is cleared even when the slot is already filled or no clothes
        // can be made.
        creature.NeedsDefaultClothes = false;
        if (creature.Equipment.ContainsKey(InventorySlots.Body))
        {
            return;
        }
        var clothes = PartyRepository.Items.Find(i => !i.Destroyed && i.Tag.Equals(DefaultClothesTemplate, StringComparison.OrdinalIgnoreCase));
        if (clothes is null)
        {
            clothes = ItemRules.Create(this, DefaultClothesTemplate, 1, null, false);
            if (clothes is null)
            {
                return;
            }
            // Only a newly made set is undroppable. A spare taken from the repository keeps its
            // setting.
            clothes.Dropable = false;
        }
        else
        {
            // The spare leaves the repository before it is equipped, so it is not held in both
            // places.
            PartyRepository.Remove(clothes);
        }
        ItemRules.Equip(this, creature, clothes, InventorySlots.Body, true, false);
    }

    internal void RestoreToParty(IEnumerable<ItemObject> items)
    {
        foreach (var item in items.ToList())
        {
            if (item.Destroyed)
            {
                continue;
            }
            item.Possessor = Invalid;
            // The player becomes the possessor only when the item was actually added.
            if (ItemRules.AddToParty(this, item, null, false, false, true, false, null))
            {
                item.Possessor = Player?.Id ?? Invalid;
            }
        }
    }

    public void RestorePartyRepository()
    {
        var loaded = new List<ItemObject>();
        foreach (var saved in Campaign.PartyInventory)
        {
            var item = saved.Create(this, null);
            if (item is not null)
            {
                loaded.Add(item);
            }
        }
        // With weapon sets enabled, a saved second-set item goes back into its set's slot.
        if (Player is { } setOwner && WeaponSetsEnabled)
        {
            // Items that go back into a second-set slot are removed from the list so they are not
            // also added to the repository.
            loaded.RemoveAll(item => ModuleSave.SecondSetSlot(item.Source) is { } sslot
                && ItemRules.RestoreSecondSetItem(this, setOwner, item, sslot, false));
        }
        // The finally block clears the flag even if restoring throws, so later additions are not
        // left silent.
        SilentCounterConversion = true;
        try
        {
            RestoreToParty(loaded);
        }
        finally
        {
            SilentCounterConversion = false;
        }
        // The player's items and every spawned party NPC's are part of the repository too.
        if (Player is { } player)
        {
            AbsorbCreatureInventory(player);
        }
        foreach (var creature in SpawnedPartyNpcs())
        {
            AbsorbCreatureInventory(creature);
        }
        foreach (var slot in Party.Members)
        {
            if (_partyCreatures.TryGetValue(slot, out var creature))
            {
                EquipDefaultClothes(creature);
            }
        }
        PartyRepository.NewCount = PartyRepository.CountFlagged();
        PartyRepository.Owner = (Leader ?? Player)?.Id ?? Invalid;
        // Items are moved to the leader only when the leader is not the player.
        if (Leader is { } leader && leader != Player) // ownership of the items follows the leader
        {
            foreach (var item in PartyRepository.Items)
            {
                item.Possessor = leader.Id;
            }
        }
    }

    // ---------- the party screen's members ----------

    public PartySelectionNpc? PartySelectionInfo(int slot)
    {
        if (!Party.Available.TryGetValue(slot, out var party))
        {
            return null;
        }
        var creature = PartyCreature(slot)
            ?? (_spawnedNpcs.TryGetValue(slot, out var npc) && !npc.Destroyed ? npc : null);
        if (creature is not null)
        {
            return Info(creature.Name, creature.Classes, creature.PortraitId, creature.GoodEvil, creature.Source);
        }
        // A saved state is trusted only when its template matches the party table's, ignoring
        // case. Otherwise the template file is read, and a missing file gives null.
        if (Campaign.Npcs.TryGetValue(slot, out var saved) && saved.Template.Equals(party.TemplateResRef, StringComparison.OrdinalIgnoreCase))
        {
            return saved.Source is { } source ? Info(source) : Info(saved.Name, saved.Classes, saved.PortraitId, saved.GoodEvil, null);
        }
        var utc = Data.TryReadGff(party.TemplateResRef, ResourceType.Utc)?.Root;
        return utc is null ? null : Info(utc);
    }

    private PartySelectionNpc Info(GffStruct utc)
    {
        var classes = utc.GetList("ClassList")
            .Select(c => (c.GetInt("Class"), c.GetInt("ClassLevel"))).ToList();
        return Info(CreatureTemplate.Read(utc, Data).Name, classes, utc.GetInt("PortraitId", -1), utc.GetInt("GoodEvil", 50), utc);
    }

    private PartySelectionNpc Info(string name, IReadOnlyList<(int Class, int Level)> classes, int portraitId, int goodEvil, GffStruct? source)
    {
        // The level is the sum of class levels, so (a, 4) and (b, 3) give 7. The class shown is
        // the last entry, or -1 when there is none.
        var level = 0;
        foreach (var (_, l) in classes)
        {
            level += l;
        }
        // Portrait ids from 0 to 65533 use the portrait table. Any other id falls back to a
        // non-empty custom Portrait string, or none.
        var texture = portraitId >= 0 && portraitId < 65534
            ? ObjectAppearance.PortraitTexture(Data, portraitId)
            : source?.GetString("Portrait") is { Length: > 0 } custom ? custom : null;
        return new PartySelectionNpc(name, level, classes.Count > 0 ? classes[^1].Class : -1, texture, goodEvil);
    }

    public CreatureObject? PartySelectionCreature(int slot)
    {
        if (!Party.Available.TryGetValue(slot, out var party))
        {
            return null;
        }
        var existing = PartyCreature(slot)
            ?? (_spawnedNpcs.TryGetValue(slot, out var npc) && !npc.Destroyed ? npc : null);
        if (existing is not null)
        {
            return existing;
        }
        // Off stage: the saved state is the model when it matches the party table's template,
        // otherwise the template itself.
        var root = Data.TryReadGff(party.TemplateResRef, ResourceType.Utc)?.Root;
        if (Campaign.Npcs.TryGetValue(slot, out var saved) && saved.Template.Equals(party.TemplateResRef, StringComparison.OrdinalIgnoreCase))
        {
            if (saved.Source is { } source)
            {
                // Texture variation comes from the saved state, then the template, then 1.
                return DisplayCreature(source, source.GetInt("TextureVar", root?.GetInt("TextureVar", 1) ?? 1));
            }
            var display = new CreatureObject(0, saved.Tag.Length > 0 ? saved.Tag : root?.GetString("Tag") ?? "")
            {
                TextureVariation = root?.GetInt("TextureVar", 1) ?? 1,
                AppearanceType = saved.Appearance, GoodEvil = saved.GoodEvil
            };
            foreach (var (slotBit, state) in saved.Equipment)
            {
                var item = state.Source ?? (Data.TryReadGff(state.Template, ResourceType.Uti)?.Root);
                if (DisplayItem(item) is { } itemObject)
                {
                    display.Equipment[slotBit] = itemObject;
                }
            }
            return display;
        }
        return root is not null ? DisplayCreature(root, root.GetInt("TextureVar", 1)) : null;
    }

    /// <summary>A creature built the way a UTC spawn is, from its own struct (and its loadout).</summary>
    private CreatureObject DisplayCreature(GffStruct utc, int textureVariation)
    {
        var creature = new CreatureObject(0, utc.GetString("Tag", "")) { TextureVariation = textureVariation };
        creature.AppearanceType = utc.GetInt("Appearance_Type");
        creature.GoodEvil = utc.GetInt("GoodEvil", 50);
        foreach (var entry in utc.GetList("Equip_ItemList"))
        {
            // The equip slot is the lowest set bit of the struct type: 0x10 gives 4. Type 0 is
            // skipped because it has no set bit.
            var slotBit = System.Numerics.BitOperations.TrailingZeroCount(entry.StructType);
            // An entry holding BaseItem is the item itself. Otherwise the item is read from its
            // EquippedRes reference.
            var item = entry.Contains("BaseItem") ? entry : entry.GetString("EquippedRes") is { Length: > 0 } resref
                ? Data.TryReadGff(resref, ResourceType.Uti)?.Root : null;
            if (entry.StructType != 0 && DisplayItem(item) is { } itemObject)
            {
                creature.Equipment[slotBit] = itemObject;
            }
        }
        return creature;
    }

    private static ItemObject? DisplayItem(GffStruct? uti) => uti is null ? null : new ItemObject(0, "")
    {
        BaseItem = uti.GetInt("BaseItem"), ModelVariation = uti.GetInt("ModelVariation", 1),
        TextureVariation = uti.GetInt("TextureVar", 1)
    };

    // ---------- the combat status line ----------

    /// <summary>The combat status line, created for the installed game on first use.</summary>
    public HudMessageLine CombatLine => _combatLine ??= new HudMessageLine(Data.Install.Game);

    public int EngagedStrRef => HudMessageLine.EngagedStrRefFor(Data.Install.Game);

    /// <summary>The battle status line drawn for a party member.</summary>
    public int PartyStatus(CreatureObject creature) =>
        creature.PartyStatusStrRef != 0 ? creature.PartyStatusStrRef : EngagedStrRef;

    /// <summary>Changes a member's battle status line, and the shown one if they lead.</summary>
    public void SetPartyStatus(CreatureObject creature, int strRef)
    {
        if (!IsPartyMember(creature))
        {
            return;
        }
        // The comparison uses the effective status before writing, so only real changes are
        // traced. The leader's line is shown either way.
        var changed = PartyStatus(creature) != strRef;
        creature.PartyStatusStrRef = strRef;
        if (creature == Leader)
        {
            ShowCombatStatus(strRef);
        }
        if (changed && Trace)
        {
            Log($"[trace] {Time:0.000}s party status of {creature}: {strRef}{(creature == Leader ? " (shown)" : "")}");
        }
    }

    /// <summary>Shows a line, frozen while the game is auto-paused.</summary>
    public void ShowCombatStatus(int strRef) => CombatLine.Set(strRef, (PausedBy & PauseSource.AutoPause) != 0);

    /// <summary>Shows the leader's own status again when the leader is in combat and has one.</summary>
    public void PushCombatStatus()
    {
        if (Leader is not { CombatMode: true } leader)
        {
            return;
        }
        var status = PartyStatus(leader);
        // The engaged line is not pushed again.
        if (status != EngagedStrRef)
        {
            ShowCombatStatus(status);
        }
    }

    /// <summary>
    /// Advances a timed line; once it runs out, the leader's status goes back to the engaged line.
    /// </summary>
    public void TickCombatLine(float dt)
    {
        var line = CombatLine;
        // Untimed lines are not ticked.
        if (!line.Timed)
        {
            return;
        }
        line.Tick(dt);
        if (!line.Timed && Leader is { } leader)
        {
            SetPartyStatus(leader, EngagedStrRef);
        }
    }

    private void ShowLeaderStatus(CreatureObject leader)
    {
        if (leader.CombatMode)
        {
            ShowCombatStatus(PartyStatus(leader));
        }
    }

    /// <summary>Whatever status a creature shows ends with the thing it was showing it about.</summary>
    internal static void FollowCleared(CreatureObject creature) => creature.PartyStatusStrRef = 0;

    /// <summary>A caster still further off than the closing distance shows the closing status.</summary>
    internal void CastClosingStatus(CreatureObject caster, float distanceSquared)
    {
        // Exactly at the closing distance the status stays unchanged.
        if (distanceSquared > ClosingDistanceSquared)
        {
            SetPartyStatus(caster, 42477);
        }
    }

    // ---------- puppets ----------

    private bool PuppetsBuilt => IsTsl;

    /// <summary>
    /// The uint cast rejects negative slots, leaving 0 to 2.
    /// </summary>
    public bool IsPupAvailable(int slot) => PuppetsBuilt && (uint)slot < 3 && Campaign.AvailablePuppets[slot].Item1 != 0;

    /// <summary>The puppet object kept for a slot, if any.</summary>
    public CreatureObject? PupLink(int slot) => _pupObjects.GetValueOrDefault(slot);

    /// <summary>The spawned puppet in a slot, if any.</summary>
    public CreatureObject? PupObject(int slot) => _pupObjects.TryGetValue(slot, out var pup) && !pup.Destroyed ? pup : null;
}
