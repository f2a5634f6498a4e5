/*
 * Puts items on a creature and takes them off, in three ways: at once, as a queued action, or as
 * an equip change scheduled at the front of the combat round. AddEquipItemAction and
 * AddUnequipItemAction decide which way; RunEquip and RunUnequip make the actual change through
 * ItemRules. Hand changes are recorded per creature during a frame and settled later by
 * ResolveHandChanges, which may play, hold or skip a hand-change clip. Item moves between
 * creatures and containers fire the module acquire and unacquire events and the container disturb
 * event through Defer, and load-time merges can be held and replayed in order. The _equipQueued
 * flag and _equipQueueSerial counter are shared with the paused-equip runners.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Pelbenia.Core.Audio;
using Pelbenia.Core.Game;

namespace Pelbenia.Core.World;

public sealed partial class GameWorld
{
    /// <summary>
    /// Returns true whenever the request is absorbed, whether merged, scheduled or queued. It
    /// returns false only on the early refusals: already worn in one of four slots, not
    /// commandable, or body armour during combat mode 1.
    /// </summary>
    public bool AddEquipItemAction(CreatureObject creature, ItemObject item, int slot,
        bool toFront = false, bool noRound = false, bool instant = false, bool noCombatEntry = false)
    {
        // For the head, body, right and left weapon slots, an item already worn in any slot is refused; other
        // slots go on.
        if (slot is InventorySlots.Head or InventorySlots.Body or InventorySlots.RightWeapon or InventorySlots.LeftWeapon
            && creature.Equipment.ContainsValue(item))
        {
            return false;
        }
        if (!creature.Commandable)
        {
            return false;
        }
        // Combat mode 1 while in combat is the case where equips go through the round instead of
        // the action queue.
        var combatEquip = creature.InCombat && creature.CombatStateMode == 1;
        if (slot == InventorySlots.Body && combatEquip)
        {
            SendFeedback(creature, Data.Tlk.GetString(ArmourEquipInCombatStrRef), false);
            return false;
        }

        // An equip already waiting in the round takes over the new item and slot.
        if (!noRound)
        {
            // Only pending equips are matched, not unequips, and a match on either the slot or the
            // same item counts. Scheduling the same item for two slots therefore collapses into
            // one entry whose slot is the latest one asked for.
            var pendingIndex = creature.ScheduledAttacks.FindIndex(
                a => a.Equip is { Unequip: false } e && (e.Slot == slot || ReferenceEquals(e.Item, item)));
            if (pendingIndex >= 0)
            {
                var pending = creature.ScheduledAttacks[pendingIndex];
                // The record is replaced with a with-copy at the same index, so the entry keeps
                // its place in the round order.
                creature.ScheduledAttacks[pendingIndex] = pending with
                {
                    Equip = pending.Equip! with { Item = item, Slot = slot },
                };
                return true;
            }
        }

        // A queued EquipItemAction for the same slot or item is merged, so repeated clicks do not
        // stack several equips.
        foreach (var action in creature.Actions)
        {
            if (action is EquipItemAction equip)
            {
                if (equip.Slot == slot || ReferenceEquals(equip.Item, item))
                {
                    equip.Merge(item, slot, instant, noCombatEntry);
                    return true;
                }
            }
        }
        // The round is shortened by the equip time, and the change is put at index 0 so it runs
        // before any attack already scheduled.
        if (combatEquip && !noRound)
        {
            ShrinkRound(creature.Round, RoundEquipMs, true);
            creature.ScheduledAttacks.Insert(0, new ScheduledAttack(creature, null, null, null, -1, null,
                new EquipChange(item, slot, false, instant), null, false, null, false));
            return true;
        }
        var queued = new EquipItemAction(item, slot, instant, noCombatEntry);
        // The flag wakes the next RunPausedEquips pass; the serial lets RunDialogueEquips notice
        // that something was queued since it took its snapshot.
        _equipQueued = true;
        _equipQueueSerial++;
        if (toFront)
        {
            creature.Actions.AddFirst(queued);
        }
        else
        {
            creature.Actions.AddLast(queued);
        }
        return true;
    }

    /// <summary>
    /// An equip into either hand enters combat, unless it was instant or a
    /// conversation is running.
    /// </summary>
    internal void EquipItemCombatEntry(CreatureObject creature, int slot, bool instant = false)
    {
        // A slot outside both weapon slots, an instant change or a running dialog all leave the
        // combat state as it is.
        if ((slot != InventorySlots.RightWeapon && slot != InventorySlots.LeftWeapon) || instant || DialogState)
        {
            return;
        }
        SetCombatState(creature, true, 2, false);
    }

    public bool AddUnequipItemAction(CreatureObject creature, ItemObject item,
        bool toFront = false, bool noRound = false, bool instant = false, bool? merge = null)
    {
        // Refuses items the creature does not wear and creatures that cannot take commands.
        if (!creature.Equipment.ContainsValue(item) || !creature.Commandable)
        {
            return false;
        }
        var combatUnequip = creature.InCombat && creature.CombatStateMode == 1;
        // Only the item in the body slot is blocked during combat; other worn items can still be
        // removed.
        if (combatUnequip && ReferenceEquals(creature.Equipment.GetValueOrDefault(InventorySlots.Body), item))
        {
            SendFeedback(creature, Data.Tlk.GetString(ArmourUnequipInCombatStrRef), false);
            return false;
        }
        // An unequip of this item already in the round makes the request a no-op that still
        // reports success.
        if (!noRound && creature.ScheduledAttacks.Exists(
                a => a.Equip is { Unequip: true } e && ReferenceEquals(e.Item, item)))
        {
            return true;
        }
        foreach (var action in creature.Actions)
        {
            // A queued unequip of the same item only takes on the new instant setting.
            if (action is UnequipItemAction unequip && ReferenceEquals(unequip.Item, item))
            {
                unequip.Instant = instant;
                return true;
            }
        }
        if (combatUnequip && !noRound)
        {
            // The slot key is looked up from the worn item, because EquipChange needs a slot even
            // for an unequip.
            var slot = creature.Equipment.First(kv => ReferenceEquals(kv.Value, item));
            ShrinkRound(creature.Round, RoundEquipMs, true);
            creature.ScheduledAttacks.Insert(0, new ScheduledAttack(creature, null, null, null, -1, null,
                new EquipChange(item, slot.Key, true, instant), null, false, null, false));
            return true;
        }
        // When the caller gives no merge value, the default is true unless IsTsl is set.
        var queued = new UnequipItemAction(item, instant, merge ?? !IsTsl);
        _equipQueued = true;
        _equipQueueSerial++;
        if (toFront)
        {
            creature.Actions.AddFirst(queued);
        }
        else
        {
            creature.Actions.AddLast(queued);
        }
        return true;
    }

    /// <summary>
    /// Runs one scheduled equip change as the round's current action. The round is paused for
    /// RoundEquipMs and marked underway with this record before the change is applied. An unequip
    /// from the round always merges.
    /// </summary>
    internal void RunRoundEquip(CreatureObject creature, ScheduledAttack scheduled, EquipChange equip)
    {
        var round = creature.Round;
        Pause(round, creature, RoundEquipMs, false);
        round.ActionUnderway = true;
        round.Underway = scheduled;
        if (equip.Unequip)
        {
            RunUnequip(creature, equip.Item, true, equip.Instant);
        }
        else
        {
            RunEquip(creature, equip.Item, equip.Slot, equip.Instant, false);
        }
    }

    /// <summary>
    /// Checks run in this order: the creature is alive and the item exists and is not already in
    /// the slot; the item is reachable; it can be equipped; it fits a weapon slot, which may move
    /// the slot. Returns ItemRules.Equip's result, or false on any refusal.
    /// </summary>
    public bool RunEquip(CreatureObject creature, ItemObject item, int slot,
        bool instant = false, bool noCombatEntry = false)
    {
        // Comparing against the asked slot here and again after FitWeaponSlot covers an item
        // already sitting in either the requested slot or the slot it was moved to.
        if (creature.IsDead || creature.DeathApplied ||
            item.Destroyed || creature.Equipment.GetValueOrDefault(slot) == item)
        {
            return false;
        }
        // The item must be somewhere the creature can take it from: carried,
        // or among the party's stock.
        if (item.Possessor != creature.Id && !RepositoryOf(creature).Contains(item))
        {
            return false;
        }
        if (item.NonEquippable
            || !ItemLimitations.CanEquip(this, creature, item, true))
        {
            return false;
        }
        // The requested slot is kept so FollowPendingPreview can tell whether FitWeaponSlot moved
        // the item elsewhere.
        var asked = slot;
        var weaponClass = ItemRules.FitWeaponSlot(this, creature, item, ref slot);
        if (weaponClass == 0 || !ItemRules.FitsSlot(this, item, slot) ||
            creature.Equipment.GetValueOrDefault(slot) == item)
        {
            return false;
        }
        // The displaced weapons are unequipped first, so the target finds its slot empty.
        if (weaponClass is 3 or 4)
        {
            // The hand-change scope stays open for the whole foreach, so each displacing unequip
            // is recorded with the instant flag when the equip is instant.
            using var _ = HandChanges(instant ? HandChange.Instant : HandChange.None);
            foreach (var other in weaponClass == 3 ? HandSlots : SecondSetSlots)
            {
                // The item being equipped is skipped, so an item held in one of these hand slots
                // is not taken off on its way to the target.
                if (creature.Equipment.GetValueOrDefault(other) is { } displaced &&
                    !ReferenceEquals(displaced, item))
                {
                    ItemRules.Unequip(this, creature, displaced, true);
                }
            }
        }
        // The swap message is sent only for the listed armour-type slots, and only when something
        // already occupies the slot and the item is allowed there.
        if (slot is InventorySlots.Head or InventorySlots.Body or InventorySlots.Hands or InventorySlots.LeftArm
                or InventorySlots.RightArm or InventorySlots.Implant or InventorySlots.Belt
            && creature.Equipment.ContainsKey(slot) && ItemRules.AllowedSlots(this, item).Contains(slot))
        {
            SendFeedback(creature, Data.Tlk.GetString(EquippedItemSwappedOutStrRef), false);
        }
        // For a stack of more than one, a single item is split off and equipped, and the rest
        // stays behind. A GUI preview that named the whole stack is pointed at the split item so
        // it keeps tracking what is actually worn.
        if (item.StackSize > 1)
        {
            var stack = item;
            item = ItemRules.Split(this, item, 1);
            if (creature.GuiPendingEquip is { } pending && ReferenceEquals(pending.Item2, stack))
            {
                creature.GuiPendingEquip = (pending.Item1, item);
            }
        }
        var ok = ItemRules.Equip(this, creature, item, slot, true, instant);
        if (ok)
        {
            FollowPendingPreview(creature, item, asked, slot);
            // Passing instant or noCombatEntry as the instant argument suppresses entering combat
            // for GUI equips and instant changes alike.
            EquipItemCombatEntry(creature, slot, instant || noCombatEntry);
        }
        if (Trace)
        {
            Log($"[trace] equip {creature.Tag} {item.TemplateResRef} slot {slot}{(ok ? "" : " refused")}");
        }
        return ok;
    }

    /// <summary>
    /// A preview that points at the requested slot follows it to where the
    /// item landed.
    /// </summary>
    private static void FollowPendingPreview(CreatureObject creature, ItemObject item, int asked, int landed)
    {
        // Example: asked slot 4, FitWeaponSlot lands the item in slot 5, and the preview holds (4,
        // item). It becomes (5, item). A preview for another slot or item is left alone.
        if (landed != asked && creature.GuiPendingEquip is { } pending
                            && pending.Item1 == asked && ReferenceEquals(pending.Item2, item))
        {
            creature.GuiPendingEquip = (landed, item);
        }
    }

    public void RunUnequip(CreatureObject creature, ItemObject item,
        bool merge = true, bool instant = false)
    {
        // Dead creatures and items not worn are ignored silently; the method returns nothing, so
        // callers cannot see the refusal.
        if (creature.IsDead || creature.DeathApplied || !creature.Equipment.ContainsValue(item))
        {
            return;
        }
        // Every hand change made inside this method, including the off-hand move, is recorded
        // under this scope's flags.
        using var _ = HandChanges(instant ? HandChange.Instant : HandChange.None);
        // Unequipping the right hand moves a weapon held in the left hand over
        // to the right one.
        var shieldInRight = false;
        if (ReferenceEquals(creature.Equipment.GetValueOrDefault(InventorySlots.RightWeapon), item)
            && creature.Equipment.GetValueOrDefault(InventorySlots.LeftWeapon) is { } offHand)
        {
            // The off-hand item counts only when its base row has a nonzero weapontype. It is
            // captured before the unequip, because the unequip may change what the left slot
            // holds.
            shieldInRight = offHand.BaseInt(Data, "weapontype").GetValueOrDefault() != 0;
        }
        var shield = shieldInRight ? creature.Equipment[InventorySlots.LeftWeapon] : null;
        ItemRules.Unequip(this, creature, item, merge);
        if (!instant)
        {
            PlayItemInventorySound(creature, item);
        }
        if (Trace)
        {
            Log($"[trace] unequip {creature.Tag} {item.TemplateResRef} at {Time:0.000}s");
        }
        // The move happens only if the captured item is still in the left slot after the first
        // unequip. Its re-equip into the right hand is never instant, but the sounds respect the
        // caller's instant flag.
        if (shield != null && ReferenceEquals(creature.Equipment.GetValueOrDefault(InventorySlots.LeftWeapon), shield))
        {
            ItemRules.Unequip(this, creature, shield, true);
            if (!instant)
            {
                PlayItemInventorySound(creature, shield);
            }
            if (ItemRules.Equip(this, creature, shield, InventorySlots.RightWeapon, true, false))
            {
                EquipItemCombatEntry(creature, InventorySlots.RightWeapon, false);
            }
            if (Trace)
            {
                Log($"[trace] {creature.Tag} off-hand {shield.TemplateResRef} moves to the right hand");
            }
        }
    }

    /// <summary>
    /// Wears an item from the inventory screen, optionally unequipping the
    /// item it displaces.
    /// </summary>
    public bool EquipFromGui(CreatureObject creature, ItemObject item, int slot, ItemObject? unequipFirst = null)
    {
        // Clearing first means the new queue entries start from an empty queue, unless the
        // creature is not commandable, in which case nothing is cleared.
        ClearForGui(creature);
        bool ok;
        if (IsTsl)
        {
            // With IsTsl, both actions go to the front. The unequip is added second so it ends up
            // ahead: queue [X] becomes [E, X] and then [U, E, X].
            ok = AddEquipItemAction(creature, item, slot, toFront: true, noRound: true);
            if (unequipFirst != null)
            {
                AddUnequipItemAction(creature, unequipFirst, toFront: true, noRound: true, instant: true, merge: true);
            }
        }
        else
        {
            // The displaced item leaves first, then the equip follows it.
            if (unequipFirst != null)
            {
                // Added at the back in order, the unequip runs before the equip; the equip also
                // skips combat entry.
                AddUnequipItemAction(creature, unequipFirst, toFront: false, noRound: true, instant: true, merge: true);
            }
            ok = AddEquipItemAction(creature, item, slot, toFront: false, noRound: true, noCombatEntry: true);
        }
        // After the queue was cleared, an attack on the last target is requested again so combat
        // resumes after the change.
        RequeueAttackAfterGuiEquip(creature);
        return ok;
    }

    /// <summary>Stows a worn item from the inventory screen.</summary>
    public bool UnequipFromGui(CreatureObject creature, ItemObject item, bool clear = true)
    {
        if (clear)
        {
            ClearForGui(creature);
        }
        // The unequip goes to the front only when IsTsl is set; otherwise it goes to the end of
        // the queue.
        var ok = AddUnequipItemAction(creature, item, toFront: IsTsl, noRound: true);
        RequeueAttackAfterGuiEquip(creature);
        return ok;
    }

    /// <summary>Runs the equips, unequips and weapon switches at the head of the creature's queue.</summary>
    public void RunPausedEquips(CreatureObject creature)
    {
        // At most 16 equip-type actions are run in one call, which bounds the loop if actions keep
        // landing at the head.
        for (var i = 0; i < 16; i++)
        {
            var node = creature.Actions.First;
            if (node?.Value is not (EquipItemAction or UnequipItemAction or SwitchWeaponsAction))
            {
                break;
            }
            // A zero time step runs the action outright. The node is removed afterwards only if it
            // is still in the list, since the action may already have removed itself or cleared
            // the queue.
            node.Value.Update(this, creature, 0f);
            if (creature.Actions.Holds(node))
            {
                creature.Actions.Remove(node);
            }
        }
    }

    /// <summary>
    /// Runs only when something was queued since the last pass; the flag is reset before running so
    /// equips queued during the run trigger a later pass.
    /// </summary>
    private void RunPausedEquips()
    {
        if (!_equipQueued)
        {
            return;
        }
        _equipQueued = false;
        RunHeadEquips();
    }

    private void RunDialogueEquips(int serialBefore)
    {
        // Runs only if an equip was queued after the serial was captured, and only while actions
        // are not already running and the game is not paused.
        if (_equipQueueSerial == serialBefore || RunningActions || IsPaused)
        {
            return;
        }
        RunHeadEquips();
    }

    private void RunHeadEquips()
    {
        // The creatures are copied into a reused buffer first, so equips that create or destroy
        // objects do not change the collection being walked. The buffer is cleared at the end for
        // the next call.
        this.Snapshot<CreatureObject>(_pausedEquipBuffer);
        foreach (var creature in _pausedEquipBuffer)
        {
            if (!creature.Destroyed)
            {
                RunPausedEquips(creature);
            }
        }
        _pausedEquipBuffer.Clear();
    }

    private void ClearForGui(CreatureObject creature)
    {
        if (!creature.Commandable)
        {
            return;
        }
        ClearAllActions(creature);
        creature.ScheduledAttacks.Clear();
    }

    private void RequeueAttackAfterGuiEquip(CreatureObject creature)
    {
        // Nothing is requeued unless the creature is in combat and its last attack target still
        // resolves through Get.
        if (!creature.InCombat || creature.LastAttackTarget is not { } target || Get(target.Id) == null)
        {
            return;
        }
        // The re-attack is dropped only when the target is neither still hostile nor a friend of
        // the creature.
        if (!LastTargetStillHostile(creature, target) && !Factions.IsFriend(this, target, creature))
        {
            if (Trace)
            {
                Log($"[trace] {Time:0.000}s {creature}: no re-attack after the equip on {target}, not hostile to it");
            }
            return;
        }
        if (IsTsl)
        {
            GuiDirectReattack(creature, target);
            return;
        }
        RequestAttack(creature, target, null, false);
    }

    /// <summary>Sets LastUsed and fires OnUsed.</summary>
    public void UsePlaceable(PlaceableObject placeable, GameObject user)
    {
        // LastUsedBy is set on the object and in the event context, so the OnUsed handler can read
        // it from either.
        placeable.LastUsedBy = user.Id;
        FireEvent(placeable, "OnUsed", new EventContext { LastUsedBy = user.Id });
    }

    /// <summary>
    /// Clears the user's actions and queues a use action toward the
    /// placeable; the caller runs the queue.
    /// </summary>
    public void OrderUseObject(CreatureObject user, PlaceableObject placeable)
    {
        // Actions are cleared before the commandable check, so a non-commandable user still loses
        // its queue but gets no use action.
        ClearActionsForCommand(user);
        if (!user.Commandable)
        {
            return;
        }
        if (Trace)
        {
            Log($"[trace] {Time:0.00}s {user} ordered to use {placeable}");
        }
        user.Actions.AddLast(new UseObjectAction(placeable));
    }

    internal void ItemUnacquired(ItemObject item, GameObject lostBy)
    {
        // The module event is deferred rather than fired inside the inventory change that caused
        // it.
        Defer(() => FireEvent(Module, "Mod_OnUnAqreItem", new EventContext
        {
            ItemLost = item.Id,
            ItemLostBy = lostBy.Id,
        }));
    }

    /// <summary>
    /// Starts collecting load-time acquire events in a fresh list; the returned hold object is the
    /// handle for the collection.
    /// </summary>
    internal LoadAcquireHold HoldLoadAcquires()
    {
        _loadAcquires = new List<(ItemObject, GameObject)>();
        _holdingLoadAcquires = true;
        return new LoadAcquireHold(this);
    }

    internal void LoadMergeAcquired(ItemObject stack, GameObject holder)
    {
        // While a hold is active, both events are stored in order; otherwise both are fired at
        // once as deferred events.
        if (_holdingLoadAcquires && _loadAcquires != null)
        {
            // The merge fires the event twice.
            _loadAcquires.Add((stack, holder));
            _loadAcquires.Add((stack, holder));
        }
        else
        {
            ItemAcquired(stack, holder);
            ItemAcquired(stack, holder);
        }
    }

    private void PostLoadAcquires()
    {
        // The list is detached before replay, so acquires raised during the replay are not
        // appended to the list being walked. Replay keeps the recorded order, duplicates included.
        var held = _loadAcquires;
        if (held == null)
        {
            return;
        }
        _loadAcquires = null;
        foreach (var (stack, holder) in held)
        {
            ItemAcquired(stack, holder);
        }
    }

    /// <summary>Fires the module's acquire event, deferred.</summary>
    public void ItemAcquired(ItemObject item, GameObject? from = null)
    {
        Defer(() => FireEvent(Module, "Mod_OnAcquirItem", new EventContext
        {
            ItemAcquired = item.Id,
            ItemAcquiredFrom = from?.Id ?? Invalid,
        }));
    }

    /// <summary>
    /// A player takes an item: added to the taker's inventory, the acquire
    /// event when the taker does not use the party's stock, and OnInvDisturbed
    /// on the container with LastDisturbType 1 when it is still there.
    /// </summary>
    public void TakeItem(PlaceableObject container, ItemObject item, CreatureObject taker)
    {
        // Only an item still in this container can be taken; a second take of the same item does
        // nothing.
        if (!container.Inventory.Contains(item))
        {
            return;
        }
        var taken = ItemRules.AddToInventory(item, taker, true, true, true, true, container);
        // A taker using the party's stock gets no acquire event from this method.
        var seen = UsesPartyRepository(taker);
        if (!seen)
        {
            ItemAcquired(item, container);
        }
        if (taken && !container.Template.DieWhenEmpty)
        {
            // For party-stock takers the disturber is the player if there is one, otherwise the
            // taker.
            var disturber = seen ? Player?.Id ?? taker.Id : taker.Id;
            Defer(() => DispatchInventoryDisturbed(container, disturber, item.Id, 1));
        }
    }

    /// <summary>
    /// A player puts an item into a container: the item leaves the giver, is
    /// added to the container, the module's unacquire event fires, then
    /// OnInvDisturbed with LastDisturbType 0.
    /// </summary>
    public void PutItem(PlaceableObject container, ItemObject item, CreatureObject giver, int count = 0)
    {
        // The giver must still hold the item in its repository and the item must not be destroyed.
        if (!HoldsForGive(giver, item))
        {
            return;
        }
        // The disturber is read before the item is moved and split, while its possessor still
        // names the current holder, falling back to the giver.
        var disturber = ItemFeedbackHolder(item)?.Id ?? giver.Id;
        ItemLostFeedback(item);
        // The split result replaces item, so the unacquire and disturb events name the item that
        // actually went into the container.
        item = ItemRules.Split(this, item, count);
        var put = ItemRules.AddToInventory(item, container, false, false, true, false, null);
        Defer(() => FireEvent(Module, "Mod_OnUnAqreItem", new EventContext
        {
            ItemLost = item.Id,
            ItemLostBy = giver.Id,
        }));
        if (put && !container.Template.DieWhenEmpty)
        {
            Defer(() => DispatchInventoryDisturbed(container, disturber, item.Id, 0));
        }
    }

    /// <summary>Sets the disturb stack fields and fires OnInvDisturbed on the object.</summary>
    public void DispatchInventoryDisturbed(GameObject obj, uint disturber, uint item, int type)
    {
        // The disturb fields are set before the event fires, because handlers read them from the
        // object.
        obj.LastDisturber = disturber;
        obj.LastDisturbType = type;
        obj.LastDisturbedItem = item;
        FireEvent(obj, "OnInvDisturbed", null);
    }

    private bool HoldsForGive(CreatureObject giver, ItemObject item)
        => !item.Destroyed && RepositoryOf(giver).Contains(item);

    /// <summary>
    /// A player gives an item to a container: queues the move at the end of
    /// the giver's actions.
    /// </summary>
    public bool AddGiveItemAction(CreatureObject giver, ItemObject item,
        PlaceableObject container, int count)
    {
        if (!giver.Commandable || !HoldsForGive(giver, item))
        {
            return false;
        }
        // The give is queued as an all-team group request; it is not run here. StepPausedGive or
        // the normal action update runs it.
        giver.Actions.AddLast(new GiveItemAction(item, container, count)
        {
            GroupRequest = TeamActionGroup.AllTeam,
        });
        return true;
    }

    /// <summary>Steps a give at the front of the creature's queue while the game is paused.</summary>
    public void StepPausedGive(CreatureObject creature)
    {
        // Does nothing unless the game is paused and a give heads the queue.
        if (!IsPaused)
        {
            return;
        }
        var node = creature.Actions.First;
        if (node?.Value is not GiveItemAction give)
        {
            return;
        }
        // The node is removed only when Update reports the give finished and the node is still in
        // the list.
        if (give.Update(this, creature, 0f) && creature.Actions.Holds(node))
        {
            creature.Actions.Remove(node);
        }
    }

    internal HandChange HandChangeContext { get; private set; }

    /// <summary>
    /// The current context is stored in the returned scope before the flags are OR-ed in, so nested
    /// scopes add to the outer flags. Callers hold it in a using block.
    /// </summary>
    internal HandChangeScope HandChanges(HandChange flags)
    {
        var scope = new HandChangeScope(this, HandChangeContext);
        HandChangeContext |= flags;
        return scope;
    }

    internal ItemObject? DestroyedHandItem { get; private set; }

    /// <summary>
    /// The previous destroyed item goes into the scope before the new one is set, matching the
    /// pattern of HandChanges.
    /// </summary>
    internal DestroyedItemScope DestroyingItem(ItemObject item)
    {
        var scope = new DestroyedItemScope(this, DestroyedHandItem);
        DestroyedHandItem = item;
        return scope;
    }

    /// <summary>
    /// Bit 1 is the right hand and bit 2 any other slot. Only the first change to a hand in a frame
    /// records what it held before. Example: sword to axe, then axe to sword, records sword as
    /// before, so HandChangeClipWanted sees no change.
    /// </summary>
    internal void RecordHandChange(CreatureObject creature, int slot, ItemObject? removed, bool instant)
    {
        var bit = slot == InventorySlots.RightWeapon ? 1 : 2;
        // An item being destroyed is recorded as an empty hand and never makes the creature
        // eligible for the clip.
        var destroyed = removed != null && ReferenceEquals(removed, DestroyedHandItem);
        if (destroyed)
        {
            removed = null;
        }
        // A creature joins the frame list only on its first change, since HandChanged is still
        // zero then.
        if (creature.HandClipChanged == 0)
        {
            _handClipCreatures.Add(creature);
        }
        if ((creature.HandClipChanged & bit) == 0)
        {
            creature.HandClipChanged |= bit;
            if (bit == 1)
            {
                creature.HandClipRightBefore = removed;
            }
            else
            {
                creature.HandClipLeftBefore = removed;
            }
        }
        if (IsConversationParticipant(creature))
        {
            creature.HandClipInConversation = true;
        }
        // The per-call instant flag is combined with the enclosing scope's flags.
        var context = HandChangeContext | (instant ? HandChange.Instant : HandChange.None);
        KeepHandItem(creature, bit, removed, (context & HandChange.AiPick) != 0);
        // A destroyed item, an instant change or SkipClip still updates the record but earns no
        // clip; AI picks earn a conditional one.
        if (destroyed || (context & (HandChange.Instant | HandChange.SkipClip)) != 0)
        {
            return;
        }
        if ((context & HandChange.AiPick) != 0)
        {
            creature.HandClipFromPick = true;
            return;
        }
        creature.HandClipEligible = true;
    }

    private void KeepHandItem(CreatureObject creature, int bit, ItemObject? removed, bool fromPick)
    {
        // Any change that is not an AI pick drops both kept items.
        if (!fromPick)
        {
            creature.KeptRight = creature.KeptLeft = null;
            return;
        }
        if (removed == null)
        {
            return;
        }
        // The creature is registered once, when it gets its first kept item.
        if (creature.KeptRight == null && creature.KeptLeft == null && !_keptHandCreatures.Contains(creature))
        {
            _keptHandCreatures.Add(creature);
        }
        if (bit == 1)
        {
            creature.KeptRight = removed;
            return;
        }
        creature.KeptLeft = removed;
    }

    private void EndKeptHands()
    {
        // Walks backwards so RemoveAt does not skip the next entry.
        for (var i = _keptHandCreatures.Count - 1; i >= 0; i--)
        {
            var creature = _keptHandCreatures[i];
            var kept = creature.KeptRight != null || creature.KeptLeft != null;
            // Entries are released when nothing is kept, the creature is gone, or KeptHands no
            // longer reports it active. Only a release that actually dropped an item raises the
            // display change.
            if (!kept || creature.Destroyed || !KeptHands.Active(creature))
            {
                _keptHandCreatures.RemoveAt(i);
                creature.KeptRight = creature.KeptLeft = null;
                if (kept)
                {
                    if (Trace)
                    {
                        Log($"[trace] {Time:0.000}s {creature}: kept hand item given up, no equip on its way");
                    }
                    creature.RaiseHandsShownChanged();
                }
            }
        }
    }

    internal bool HandChangeClipWanted(CreatureObject creature)
    {
        if (creature.IsDead || creature.DeathApplied)
        {
            return false;
        }
        // A creature qualifies if it is eligible outright, or if its change came from an AI pick
        // and no hand equip is still pending in the round or the queue.
        if (!creature.HandClipEligible && (!creature.HandClipFromPick || HandEquipPending(creature)))
        {
            return false;
        }
        var right = creature.Equipment.GetValueOrDefault(InventorySlots.RightWeapon);
        var left = creature.Equipment.GetValueOrDefault(InventorySlots.LeftWeapon);
        // A hand counts as changed only if it was touched this frame and now holds a different
        // object than before.
        var rightChanged = (creature.HandClipChanged & 1) != 0 && !ReferenceEquals(right, creature.HandClipRightBefore);
        var leftChanged = (creature.HandClipChanged & 2) != 0 && !ReferenceEquals(left, creature.HandClipLeftBefore);
        if (!rightChanged && !leftChanged)
        {
            return false;
        }
        // In a conversation, the clip is skipped when every changed hand is now empty, so putting
        // weapons away during dialogue plays nothing.
        if (creature.HandClipInConversation
            && (!rightChanged || right == null) && (!leftChanged || left == null))
        {
            if (Trace)
            {
                Log($"[trace] {Time:0.000}s {creature}: hand-change clip skipped (hand emptied in a conversation)");
            }
            return false;
        }
        var clip = CombatRules.Clip(this, creature, HandChangeClipId);
        // Needs both a clip id resolved by CombatRules and that animation present on the creature.
        return clip != null && CreatureHasAnimation(creature, clip);
    }

    private bool IsConversationParticipant(CreatureObject creature)
    {
        var conversation = Conversation;
        // A creature counts if it joined the current, unended conversation or fills any of its
        // owner, PC, speaker or listener roles.
        return conversation != null && !conversation.Ended
            && (ReferenceEquals(creature.JoinedDialogue, conversation)
                || ReferenceEquals(conversation.Owner, creature)
                || ReferenceEquals(conversation.DialogPc, creature)
                || ReferenceEquals(conversation.Speaker, creature)
                || ReferenceEquals(conversation.Listener, creature));
    }

    /// <summary>
    /// Looks for a pending equip, not an unequip, into either weapon slot, first in the round and
    /// then in the action queue.
    /// </summary>
    private static bool HandEquipPending(CreatureObject creature)
    {
        foreach (var scheduled in creature.ScheduledAttacks)
        {
            if (scheduled.Equip is { Unequip: false, Slot: InventorySlots.RightWeapon or InventorySlots.LeftWeapon })
            {
                return true;
            }
        }
        foreach (var action in creature.Actions)
        {
            if (action is EquipItemAction { Slot: InventorySlots.RightWeapon or InventorySlots.LeftWeapon })
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Order matters. Kept hands are ended first, clips held during a pause are flushed once
    /// unpaused, and then this frame's changes are judged.
    /// </summary>
    internal void ResolveHandChanges(bool paused)
    {
        if (_keptHandCreatures.Count > 0)
        {
            EndKeptHands();
        }
        if (!paused && _handClipDeferred.Count > 0)
        {
            for (var i = 0; i < _handClipDeferred.Count; i++)
            {
                var deferred = _handClipDeferred[i];
                // The per-creature flag is checked so a creature released elsewhere is not played
                // twice.
                if (deferred.HandClipDeferred)
                {
                    deferred.HandClipDeferred = false;
                    if (!deferred.Destroyed && !deferred.IsDead && !deferred.DeathApplied)
                    {
                        PlayHandChangeClip(deferred);
                    }
                }
            }
            _handClipDeferred.Clear();
        }
        if (_handClipCreatures.Count == 0)
        {
            return;
        }
        for (var i = 0; i < _handClipCreatures.Count; i++)
        {
            var creature = _handClipCreatures[i];
            // The judgement is taken before the per-frame record is reset; the reset happens
            // whether or not a clip is wanted, so the next frame starts clean.
            var wanted = !Loading && !creature.Destroyed && HandChangeClipWanted(creature);
            creature.HandClipChanged = 0;
            creature.HandClipRightBefore = creature.HandClipLeftBefore = null;
            creature.HandClipEligible = creature.HandClipFromPick = creature.HandClipInConversation = false;
            if (!wanted)
            {
                continue;
            }
            // While paused, a wanted clip is held and listed once, to be played by the flush on
            // the first unpaused call.
            if (paused)
            {
                if (!creature.HandClipDeferred)
                {
                    creature.HandClipDeferred = true;
                    _handClipDeferred.Add(creature);
                    if (Trace)
                    {
                        Log($"[trace] {Time:0.000}s {creature}: hand-change clip held for the pause");
                    }
                }
                continue;
            }
            PlayHandChangeClip(creature);
        }
        _handClipCreatures.Clear();
    }

    internal void PlayHandChangeClip(CreatureObject creature)
    {
        // A holstering hand change plays no clip.
        if (HolsterRules.HolstersHandChange(this, creature))
        {
            if (Trace)
            {
                Log($"[trace] {Time:0.000}s {creature}: hand-change clip skipped (holstered)");
            }
            return;
        }
        string outcome;
        if (AttackHoldsOffDraw(creature))
        {
            outcome = $"held off by {creature.Animation}";
        }
        else if (Leader is { DriveSpeed: > 0f })
        {
            var overlay = CombatRules.Clip(this, creature, MovingFlourishId);
            if (overlay != null)
            {
                creature.PlayAnimation(overlay, false, true, 1f, null, null, true, false, true);
            }
            outcome = $"moving overlay {overlay ?? "(none)"}";
        }
        else
        {
            // A pending flourish, movement or a non-looping animation in progress makes the clip
            // wait in QueuedFlourishes with the current time, instead of cutting in.
            if (creature.Presentation.QueuedFlourishes.Count > 0 ||
                creature.Moving ||
                (creature.Animation != null && !creature.AnimationLoops))
            {
                creature.Presentation.QueuedFlourishes.Enqueue((Time, HandChangeClipId));
                outcome = "queued behind the one-shot showing";
            }
            else
            {
                StartQueuedClip(creature, HandChangeClipId, 1.5f);
                outcome = creature.Animation ?? "(none)";
            }
        }
        if (Trace)
        {
            Log($"[trace] {Time:0.000}s {creature}: hand-change clip {outcome}");
        }
    }

    /// <summary>
    /// Returns a string reference for the refusal message when an item was already used this round
    /// in combat mode; returns null in every other case.
    /// </summary>
    public int? UseItemFromInventory(CreatureObject user, ItemObject item)
    {
        if (user.InCombat && user.CombatMode && user.ItemUseTimerMs > 0)
        {
            return InventoryRules.OneItemPerRoundStrRef;
        }
        if (IsTsl)
        {
            user.SpellTarget = user;
        }

        // The first CastSpell property supplies the spell id through its subtype. Without
        // one, or with a destroyed item, only ForfeitOnItemUse runs.
        var index = item.Properties.FindIndex(p => p.Property == ItemPropertyRows.CastSpell);
        // Items without a CastSpell property or destroyed items cast nothing; only
        // ForfeitOnItemUse runs.
        if (index < 0 || item.Destroyed)
        {
            ForfeitOnItemUse(user, item, false);
            return null;
        }
        var spellId = item.Properties[index].Subtype;
        Log($"[combat] {user} uses {item.TemplateResRef} (spell {spellId}) from the inventory");
        CastFeedback(user, spellId, item);
        CastMessageWithoutSound(user, spellId);
        // The charge is consumed before the spell takes effect, using the same property index that
        // supplied the spell id.
        ItemSpells.Consume(this, item, index);
        if (user.InCombat)
        {
            // The one-use-per-round timer is armed only in combat, and that is the case the guard
            // at the top refuses.
            user.ItemUseTimerMs = InventoryRules.ItemUseTimerMs;
        }

        // The spell targets the user at its own position, with the item as its source.
        SpellImpact(user, spellId, user, user.Position, item, null, 0);
        ForfeitOnItemUse(user, item, false);
        return null;
    }

    internal void PlayItemInventorySound(CreatureObject creature, ItemObject item)
    {
        // Sounds play only for the leader, for items the client already knows by this frame, and
        // never for the hand item being destroyed.
        if (creature != Leader || item.ClientKnownFrom > ServerFrame
            || item == DestroyedHandItem)
        {
            return;
        }
        var resRef = InventorySoundRules.ResRef(Data, item);
        if (resRef != null)
        {
            PlaySoundAt(resRef, creature.Position, SoundGroup.Gui, creature, "inventory sound", true, null, null);
        }
    }

    /// <summary>Plays the inventory sound for an item its possessor still wears.</summary>
    internal void PlayWornRemovalSound(ItemObject item)
    {
        // Plays only if the possessor resolves to a creature that still has the item in its
        // equipment.
        if (
            Get(item.Possessor) is CreatureObject { Equipment: var equipment } possessor
            && equipment.ContainsValue(item)
        )
        {
            PlayItemInventorySound(possessor, item);
        }
    }

    /// <summary>
    /// Creates an item on the object; a party member is told of the item it
    /// received unless the message is hidden.
    /// </summary>
    public ItemObject? CreateItemOnObject(string resRef, int stackSize, GameObject owner, bool hideMessage = false)
    {
        // A notice is sent only when the create merged into an existing item, the message is not
        // hidden, and the owner is a party creature. The merged item and received count from the
        // call feed the notice.
        var created = ItemRules.CreateOnObject(this, resRef, stackSize, owner, out var merged, out var received,
            true, owner is CreatureObject, true);
        if (merged != null && !hideMessage && IsPartyCreature(owner))
        {
            NotifyItemReceived(merged, received);
        }
        return created;
    }

    /// <summary>
    /// Returns null when the possessor does not resolve to a creature, for example a container.
    /// </summary>
    internal CreatureObject? ItemFeedbackHolder(ItemObject item)
        => Get(item.Possessor) as CreatureObject;
}
