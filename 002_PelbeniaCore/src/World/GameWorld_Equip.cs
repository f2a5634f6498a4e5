using System;
using System.Linq;
using Pelbenia.Core.Audio;
using Pelbenia.Core.Events;
using Pelbenia.Core.Game;

namespace Pelbenia.Core.World;

public sealed partial class GameWorld {
  private void RunPausedEquips() {
    if (!_equipQueued) {
      return;
    }
    // The flag is cleared before running, so anything queued during this pass sets it again for
    // the next one.
    _equipQueued = false;
    RunHeadEquips();
  }

  /// <summary>Runs only when something was queued since <paramref name="serialBefore"/>,
  /// and not while actions are running or the game is paused.</summary>
  private void RunDialogueEquips(int serialBefore) {
    // Returns early unless AddEquipItemAction or AddUnequipItemAction bumped the serial since the
    // caller read it. That call only happens when neither of them merged into an existing step or
    // went on the combat round.
    if (_equipQueueSerial == serialBefore || RunningActions || IsPaused) {
      return;
    }
    RunHeadEquips();
  }

  private void RunHeadEquips() {
    // Iterates a copy in a reused buffer, so running equips cannot change the collection being
    // walked. The buffer is cleared after the loop so it keeps no object alive between ticks.
    this.Snapshot(_pausedEquipBuffer);
    foreach (var c in _pausedEquipBuffer) {
      if (!c.Destroyed) {
        RunPausedEquips(c);
      }
    }
    _pausedEquipBuffer.Clear();
  }

  /// <summary>
  /// Runs the equip, unequip and weapon-switch actions at the head of the creature's
  /// queue. Yields after 16 so a queue that refills itself cannot starve the rest of the tick.
  /// </summary>
  public void RunPausedEquips(CreatureObject creature) {
    // A step that is still in the list after its update stays at the head, so nothing
    // queued meanwhile runs first.
    for (int n = 0; n < 16; n++) {
      var node = creature.Actions.First;
      if (node?.Value is not (EquipItemAction or UnequipItemAction or SwitchWeaponsAction)) {
        break;
      }
      node.Value.Update(this, creature, 0f);
      // The step is removed only if it is still in the list, so a step that already took itself
      // out is not removed a second time.
      if (creature.Actions.Holds(node)) {
        creature.Actions.Remove(node);
      }
    }
  }

  /// <summary>
  /// Queues an equip for as soon as the creature can get to it. Merges with a matching
  /// item or slot already queued. In combat the change goes on the creature's combat round.
  /// </summary>
  public bool AddEquipItemAction(CreatureObject creature, ItemObject item, int slot,
      bool toFront = false, bool noRound = false, bool instant = false,
      bool noCombatEntry = false) {
    // For helmet, armour and the two hands, an item the creature already wears anywhere is refused
    // outright, even for a different slot.
    if (slot is (int)EquipmentSlot.Helmet or (int)EquipmentSlot.Armour or (int)EquipmentSlot.RightHand or (int)EquipmentSlot.LeftHand
        && creature.Equipment.ContainsValue(item)) {
      return false;
    }

    if (!creature.Commandable) {
      return false;
    }

    // Counts as combat only when the creature is in combat and in combat state mode 1. In any
    // other mode the change is queued as a plain action.
    var inCombat = creature.InCombat && creature.CombatStateMode == 1;
    if (slot == (int)EquipmentSlot.Armour && inCombat) {
      SendFeedback(creature, Data.Tlk.GetString(ArmourEquipInCombatStrRef));
      return false;
    }

    if (!noRound) {
      // When the round already holds an equip (not an unequip) for this slot or this item, that
      // entry is rewritten to the new item and slot instead of adding a second one.
      var pending = creature.ScheduledAttacks.FindIndex(a =>
        a.Equip is { Unequip: false } e && (e.Slot == slot || e.Item == item));
      if (pending >= 0) {
        var old = creature.ScheduledAttacks[pending];
        creature.ScheduledAttacks[pending] = old with {Equip = old.Equip! with {Item = item, Slot = slot}};
        return true;
      }
    }

    foreach (var action in creature.Actions) {
      // Two equip actions for the same slot or item never meet in the queue.
      if (action is EquipItemAction queued && (queued.Slot == slot || queued.Item == item)) {
        queued.Merge(item, slot, instant, noCombatEntry);
        return true;
      }
    }

    // The round is shortened by RoundEquipMs, and the change is inserted at index 0 so it runs
    // before any attack already scheduled.
    if (inCombat && !noRound) {
      ShrinkRound(creature.Round, RoundEquipMs);
      creature.ScheduledAttacks.Insert(0, new ScheduledAttack(creature) {
        Equip = new EquipChange(item, slot, false, instant),
      });
      return true;
    }

    var equipAction = new EquipItemAction(item, slot, instant, noCombatEntry);
    // The flag and the serial are what let RunPausedEquips and RunDialogueEquips notice this new
    // action.
    _equipQueued = true;
    _equipQueueSerial++;
    if (toFront) {
      creature.Actions.AddFirst(equipAction);
    } else {
      creature.Actions.AddLast(equipAction);
    }
    return true;
  }

  /// <summary>
  /// Draws the creature into combat state after a hand slot changed, unless the change
  /// was instant or a dialogue is running.
  /// </summary>
  internal void EquipItemCombatEntry(CreatureObject creature, int slot, bool instant = false) {
    if (slot is not ((int)EquipmentSlot.RightHand or (int)EquipmentSlot.LeftHand)
        || instant || DialogState) {
      return;
    }
    SetCombatState(creature, true, 2);
  }

  /// <summary>
  /// False when the action was refused (armour cannot be unequipped in combat).
  /// An unequip of an item already queued for unequipping only updates that one.
  /// </summary>
  /// <param name="merge">Null chooses per game: merging everywhere but in TSL.</param>
  public bool AddUnequipItemAction(CreatureObject creature, ItemObject item,
      bool toFront = false, bool noRound = false, bool instant = false, bool? merge = null) {
    if (!creature.Equipment.ContainsValue(item) || !creature.Commandable) {
      return false;
    }

    var inCombat = creature.InCombat && creature.CombatStateMode == 1;
    if (inCombat && creature.Equipment.GetValueOrDefault((int)EquipmentSlot.Armour) == item) {
      SendFeedback(creature, Data.Tlk.GetString(ArmourUnequipInCombatStrRef));
      return false;
    }

    // An unequip of this item already scheduled on the round counts as success, and nothing is
    // added.
    if (!noRound && creature.ScheduledAttacks.Exists(a => a.Equip is { Unequip: true } e && e.Item == item)) {
      return true;
    }

    foreach (var action in creature.Actions) {
      // Without this a second unequip of the same item would be queued.
      if (action is UnequipItemAction queued && queued.Item == item) {
        queued.Instant = instant;
        return true;
      }
    }

    if (inCombat && !noRound) {
      // The slot is looked up before scheduling, because the round entry records where the item
      // was worn.
      var held = creature.Equipment.First(kv => kv.Value == item);
      ShrinkRound(creature.Round, RoundEquipMs);
      creature.ScheduledAttacks.Insert(0, new ScheduledAttack(creature) {
        Equip = new EquipChange(item, held.Key, true, instant),
      });
      return true;
    }

    // With merge left null, the value is true everywhere except TSL.
    var unequipAction = new UnequipItemAction(item, instant, merge ?? !IsTsl);
    _equipQueued = true;
    _equipQueueSerial++;
    if (toFront) {
      creature.Actions.AddFirst(unequipAction);
    } else {
      creature.Actions.AddLast(unequipAction);
    }
    return true;
  }

  /// <summary>
  /// Runs a change scheduled on the combat round through RunUnequip or RunEquip and
  /// holds the creature's round for RoundEquipMs.
  /// </summary>
  internal void RunRoundEquip(CreatureObject creature, ScheduledAttack scheduled, EquipChange equip) {
    var round = creature.Round;
    Pause(round, creature, RoundEquipMs);
    round.ActionUnderway = true;
    round.Underway = scheduled;

    if (equip.Unequip) {
      RunUnequip(creature, equip.Item, instant: equip.Instant);
    } else {
      RunEquip(creature, equip.Item, equip.Slot, equip.Instant);
    }
  }

  public bool RunEquip(CreatureObject creature, ItemObject item, int slot, bool instant = false,
      bool noCombatEntry = false) {
    if (creature.IsDead || creature.DeathApplied || item.Destroyed ||
        creature.Equipment.GetValueOrDefault(slot) == item) {
      return false;
    }

    // The item has to be the creature's own or sit in the repository it uses.
    if (item.Possessor != creature.Id && !RepositoryOf(creature).Contains(item)) {
      return false;
    }

    if (item.NonEquippable || !ItemLimitations.CanEquip(this, creature, item)) {
      return false;
    }

    // The requested slot is kept, because FitWeaponSlot may move the item to another slot through
    // ref.
    var asked = slot;
    int four = ItemRules.FitWeaponSlot(this, creature, item, ref slot);
    // A result of 0 means the weapon fits no slot. A result of 3 clears HandSlots and 4 clears
    // SecondSetSlots before the equip.
    if (four == 0) {
      return false;
    }

    if (!ItemRules.FitsSlot(this, item, slot) || creature.Equipment.GetValueOrDefault(slot) == item) {
      return false;
    }
    // The hands are emptied first, together as one change.
    if (four is 3 or 4) {
      // All hand removals share one HandChanges scope, so with instant set they all carry the
      // Instant flag, and the previous context returns when the scope is disposed.
      using var __ = HandChanges(instant ? HandChange.Instant : default);
      foreach (var clear in four == 3 ? HandSlots : SecondSetSlots) {
        // The item being equipped is skipped, so it is not unequipped from a hand it already
        // holds.
        if (creature.Equipment.GetValueOrDefault(clear) is {} moved && moved != item) {
          ItemRules.Unequip(this, creature, moved);
        }
      }
    }

    if (slot is (int)EquipmentSlot.Helmet or (int)EquipmentSlot.Armour or (int)EquipmentSlot.Gloves
        or (int)EquipmentSlot.LeftWrist or (int)EquipmentSlot.RightWrist or (int)EquipmentSlot.Implant or (int)EquipmentSlot.Belt
        && creature.Equipment.ContainsKey(slot) && ItemRules.AllowedSlots(this, item).Contains(slot)) {
      SendFeedback(creature, Data.Tlk.GetString(EquippedItemSwappedOutStrRef));
    }

    // Only one item from a stack is equipped. The rest stays behind, and the inventory screen's
    // pending preview is pointed at the split-off item.
    if (item.StackSize > 1) {
      var stack = item;
      item = ItemRules.Split(this, item, 1);
      if (creature.GuiPendingEquip is {} live && live.Item2 == stack) {
        creature.GuiPendingEquip = (live.Slot, item);
      }
    }

    bool equipped = ItemRules.Equip(this, creature, item, slot, instant: instant);
    if (equipped) {
      FollowPendingPreview(creature, item, asked, slot);
      EquipItemCombatEntry(creature, slot, instant || noCombatEntry);
    }
    if (Trace) {
      Log($"[trace] equip {creature.Tag} {item.TemplateResRef} slot {slot}{(equipped ? "" : " refused")}");
    }
    return equipped;
  }

  // Keeps the inventory screen's pending preview on the item when it landed in another slot.
  private static void FollowPendingPreview(CreatureObject creature, ItemObject item, int asked, int landed) {
    if (landed != asked && creature.GuiPendingEquip is {} live && live.Slot == asked && live.Item == item) {
      creature.GuiPendingEquip = (landed, item);
    }
  }

  public void RunUnequip(CreatureObject creature, ItemObject item, bool merge = true, bool instant = false) {
    if (creature.IsDead || creature.DeathApplied || !creature.Equipment.ContainsValue(item)) {
      return;
    }

    // Taking off the right-hand weapon moves an off-hand weapon across to the right hand.
    using var __ = HandChanges(instant ? HandChange.Instant : default);
    // This is worked out before the unequip, while the right hand still holds the item. A
    // left-hand item moves across only when its base weapontype is nonzero.
    var carried = creature.Equipment.GetValueOrDefault((int)EquipmentSlot.RightHand) == item
        && creature.Equipment.GetValueOrDefault((int)EquipmentSlot.LeftHand) is {} lh
        && lh.BaseInt(Data, "weapontype").GetValueOrDefault() != 0 ? lh : null;

    ItemRules.Unequip(this, creature, item, merge);

    if (!instant) {
      PlayItemInventorySound(creature, item);
    }
    if (Trace) {
      Log($"[trace] unequip {creature.Tag} {item.TemplateResRef} at {Time:0.000}s");
    }

    // Only if the off-hand weapon is still where it was.
    if (carried is not null && creature.Equipment.GetValueOrDefault((int)EquipmentSlot.LeftHand) == carried) {
      ItemRules.Unequip(this, creature, carried);
      if (!instant) {
        PlayItemInventorySound(creature, carried);
      }
      // The move into the right hand is never instant, so it can still draw the creature into
      // combat state.
      if (ItemRules.Equip(this, creature, carried, (int)EquipmentSlot.RightHand, instant: false)) {
        EquipItemCombatEntry(creature, (int)EquipmentSlot.RightHand);
      }
      if (Trace) {
        Log($"[trace] {creature.Tag} off-hand {carried.TemplateResRef} moves to the right hand");
      }
    }
  }

  /// <summary>An equip asked for from the inventory screen, optionally taking another item
  /// off first. The order of the two actions depends on the game.</summary>
  public bool EquipFromGui(CreatureObject creature, ItemObject item, int slot, ItemObject? unequipFirst = null) {
    ClearForGui(creature);
    bool queued;
    // In TSL both actions go to the front. The unequip is added after the equip, so it ends up at
    // the head and runs first. Elsewhere the unequip is appended first and so also runs first.
    if (IsTsl) {
      queued = AddEquipItemAction(creature, item, slot, toFront: true, noRound: true);
      if (unequipFirst is not null) {
        AddUnequipItemAction(creature, unequipFirst, toFront: true, noRound: true, instant: true, merge: true);
      }
    } else {
      if (unequipFirst is not null) {
        AddUnequipItemAction(creature, unequipFirst, noRound: true, instant: true, merge: true);
      }
      queued = AddEquipItemAction(creature, item, slot, noRound: true, noCombatEntry: true);
    }
    RequeueAttackAfterGuiEquip(creature);
    return queued;
  }

  public bool UnequipFromGui(CreatureObject creature, ItemObject item, bool clear = true) {
    if (clear) {
      ClearForGui(creature);
    }
    // Only in TSL does the unequip go to the front of the queue.
    bool queued = AddUnequipItemAction(creature, item, toFront: IsTsl, noRound: true);
    RequeueAttackAfterGuiEquip(creature);
    return queued;
  }

  private void ClearForGui(CreatureObject creature) {
    if (!creature.Commandable) {
      return;
    }
    ClearAllActions(creature);
    creature.ScheduledAttacks.Clear();
  }

  /// <summary>Puts a creature in combat back onto its last target once the screen's
  /// change has been queued.</summary>
  private void RequeueAttackAfterGuiEquip(CreatureObject creature) {
    // Nothing is queued when the last target no longer resolves to an object.
    if (!creature.InCombat || creature.LastAttackTarget is not {} target || Get(target.Id) is null) {
      return;
    }
    if (IsTsl) {
      GuiDirectReattack(creature, target);
      return;
    }
    RequestAttack(creature, target, null, false);
  }

  /// <summary>Fires OnUsed on the placeable, recording who used it.</summary>
  public void UsePlaceable(PlaceableObject placeable, GameObject user) {
    placeable.LastUsedBy = user.Id;

    FireEvent(placeable, "OnUsed", new EventContext { LastUsedBy = user.Id });
  }

  /// <summary>Clears the creature's actions and queues a use of the placeable.</summary>
  public void OrderUseObject(CreatureObject user, PlaceableObject placeable) {
    ClearActionsForCommand(user);
    if (!user.Commandable) {
      return;
    }
    if (Trace) {
      Log($"[trace] {Time:0.00}s {user} ordered to use {placeable}");
    }
    user.Actions.AddLast(new UseObjectAction(placeable));
  }

  internal void ItemUnacquired(ItemObject item, GameObject lostBy) {
    Defer(() => FireEvent(Module, "Mod_OnUnAqreItem", new EventContext {
      ItemLost = item.Id, ItemLostBy = lostBy.Id,
    }));
  }

  public void ItemAcquired(ItemObject item, GameObject? from = null) {
    Defer(() => FireEvent(Module, "Mod_OnAcquirItem", new EventContext {
      ItemAcquired = item.Id,
      ItemAcquiredFrom = from?.Id ?? 0x7F000000u,
    }));
  }

  public void TakeItem(PlaceableObject container, ItemObject item, CreatureObject taker) {
    if (!container.Inventory.Contains(item)) {
      return;
    }
    // The acquire event is fired here only outside the party repository flow. In that flow the
    // disturber is the player when there is one.
    bool accepted = ItemRules.AddToInventory(item, taker, true, true, true, true, container);
    bool flow = UsesPartyRepository(taker);
    if (!flow) {
      ItemAcquired(item, container);
    }
    if (accepted && !container.Template.DieWhenEmpty) {
      uint disturber = flow ? Player?.Id ?? taker.Id : taker.Id;
      // Type 1 is used for a take. The event is skipped for containers whose template dies when
      // empty, and when the add was not accepted.
      Defer(() => DispatchInventoryDisturbed(container, disturber, item.Id, 1));
    }
  }

  /// <summary>
  /// Moves the given count of the item into the container (zero is the whole stack) and
  /// fires OnInvDisturbed(0) on the container afterwards.
  /// </summary>
  public void PutItem(PlaceableObject container, ItemObject item, CreatureObject giver, int count = 0) {
    if (!HoldsForGive(giver, item)) {
      return;
    }
    // The holder is read before the split and the move, because afterwards the item no longer
    // belongs to the giver.
    uint disturber = ItemFeedbackHolder(item)?.Id ?? giver.Id;
    ItemLostFeedback(item);
    item = ItemRules.Split(this, item, count);
    bool moved = ItemRules.AddToInventory(item, container, false, false, true, false, null);
    Defer(() => FireEvent(Module, "Mod_OnUnAqreItem", new EventContext {
      ItemLost = item.Id, ItemLostBy = giver.Id,
    }));
    if (moved && !container.Template.DieWhenEmpty) {
      // Type 0 is used for a put, in contrast with the 1 in TakeItem.
      Defer(() => DispatchInventoryDisturbed(container, disturber, item.Id, 0));
    }
  }

  /// <summary>
  /// The object's standard event path with the three disturb fields set
  /// first so a script reading them inside the handler sees these values.
  /// </summary>
  public void DispatchInventoryDisturbed(GameObject obj, uint disturber, uint item, int type) {
    // The three fields are written before FireEvent, so the handler reads this call's values.
    obj.LastDisturber = disturber;
    obj.LastDisturbType = type;
    obj.LastDisturbedItem = item;
    FireEvent(obj, "OnInvDisturbed", null);
  }

  bool HoldsForGive(CreatureObject giver, ItemObject item)
    => !item.Destroyed && RepositoryOf(giver).Contains(item);

  /// <summary>Queues a give of the item into a container. Count zero is the whole stack.</summary>
  public bool AddGiveItemAction(CreatureObject giver, ItemObject item, PlaceableObject? container, int count) {
    if (!giver.Commandable || !HoldsForGive(giver, item)) {
      return false;
    }
    giver.Actions.AddLast(new GiveItemAction(item, container, count) {
      GroupRequest = 65534,
    });
    return true;
  }

  /// <summary>Steps a give at the head of the queue once while the game is paused.</summary>
  public void StepPausedGive(CreatureObject creature) {
    if (!IsPaused || creature.Actions.First is not {} node || node.Value is not GiveItemAction give) {
      return;
    }
    // The node is removed only when Update reports it finished and it is still in the list.
    if (give.Update(this, creature, 0f) && creature.Actions.Holds(node)) {
      creature.Actions.Remove(node);
    }
  }

  /// <summary>How the equip or unequip being run was asked for, for the hand-change clip.</summary>
  internal HandChange HandChangeContext { get; private set; }

  /// <summary>Adds the flags for the duration of the scope and restores the previous
  /// context when it is disposed.</summary>
  internal HandChangeScope HandChanges(HandChange flags) {
    var scope = new HandChangeScope(this, HandChangeContext);
    // The flags are ORed into the context, so nested scopes add to each other. Disposal restores
    // the context captured before this call.
    HandChangeContext |= flags;
    return scope;
  }

  /// <summary>Set for the duration of removing an item that is being destroyed.</summary>
  internal ItemObject? DestroyedHandItem { get; private set; }
  internal DestroyedItemScope DestroyingItem(ItemObject item) {
    var scope = new DestroyedItemScope(this, DestroyedHandItem);
    DestroyedHandItem = item;
    return scope;
  }

  /// <summary>
  /// Records a hand's item on first touch so the clip at the end compares the whole
  /// move, and records whether the move carried a reason to play the clip at all.
  /// </summary>
  internal void RecordHandChange(CreatureObject creature, int slot, ItemObject? removed, bool instant) {
    // Bit 1 stands for the right hand and bit 2 for the left. Any slot other than RightHand is
    // treated as the left hand.
    int bit = slot == (int)EquipmentSlot.RightHand ? 1 : 2;
    bool destroying = removed is not null && removed == DestroyedHandItem;
    // An item being destroyed is recorded as an empty hand, and such a change never asks for a
    // clip.
    if (destroying) {
      removed = null;
    }
    if (creature.HandClipChanged == 0) {
      _handClipCreatures.Add(creature);
    }
    // Only the first touch records the before-item. For example, if a sword goes out, then an axe
    // in, then the axe out, the clip compares the final hand against the sword.
    if ((creature.HandClipChanged & bit) == 0) {
      creature.HandClipChanged |= bit;
      if (bit == 1) {
        creature.HandClipRightBefore = removed;
      } else {
        creature.HandClipLeftBefore = removed;
      }
    }

    // The per-call instant flag is added to the scope's context. Either Instant or SkipClip
    // suppresses the clip.
    var context = HandChangeContext | (instant ? HandChange.Instant : default);
    KeepHandItem(creature, bit, removed, (context & HandChange.AiPick) != 0);
    if (destroying || (context & (HandChange.Instant | HandChange.SkipClip)) != 0) {
      return;
    }
    if ((context & HandChange.AiPick) != 0) {
      creature.HandClipFromPick = true;
      return;
    }
    creature.HandClipEligible = true;
  }

  void KeepHandItem(CreatureObject creature, int bit, ItemObject? removed, bool fromPick) {
    if (!fromPick) {
      // Any change that is not an AI pick drops both kept items.
      creature.KeptRight = creature.KeptLeft = null;
      return;
    }
    if (removed is null) {
      return;
    }
    if (creature.KeptRight is null && creature.KeptLeft is null && !_keptHandCreatures.Contains(creature)) {
      _keptHandCreatures.Add(creature);
    }
    if (bit == 1) {
      creature.KeptRight = removed;
    } else {
      creature.KeptLeft = removed;
    }
  }

  /// <summary>Gives up kept hand items of creatures that no longer hold any, are gone,
  /// or have no equip on its way.</summary>
  void EndKeptHands() {
    // The loop runs backwards because entries are removed with RemoveAt while it walks.
    for (int i = _keptHandCreatures.Count - 1; i >= 0; i--) {
      var creature = _keptHandCreatures[i];
      bool held = creature.KeptRight is not null || creature.KeptLeft is not null;
      if (!held || creature.Destroyed || !KeptHands.Active(creature)) {
        _keptHandCreatures.RemoveAt(i);
        creature.KeptRight = creature.KeptLeft = null;
        if (held) {
          if (Trace) {
            Log($"[trace] {Time:0.000}s {creature}: kept hand item given up, no equip on its way");
          }
          creature.RaiseHandsShownChanged();
        }
      }
    }
  }

  /// <summary>
  /// Whether the recorded move changed a hand and the clip is one the creature can
  /// actually play.
  /// </summary>
  internal bool HandChangeClipWanted(CreatureObject creature) {
    if (creature.IsDead || creature.DeathApplied) {
      return false;
    }
    // A pick's clip is dropped while another equip for a hand is still pending.
    if (!creature.HandClipEligible && (!creature.HandClipFromPick || HandEquipPending(creature))) {
      return false;
    }
    // There is a change only when a touched hand now holds something different from what it held
    // before the first touch.
    bool changed = ((creature.HandClipChanged & 1) != 0
        && creature.Equipment.GetValueOrDefault((int)EquipmentSlot.RightHand) != creature.HandClipRightBefore)
      || ((creature.HandClipChanged & 2) != 0
        && creature.Equipment.GetValueOrDefault((int)EquipmentSlot.LeftHand) != creature.HandClipLeftBefore);
    if (!changed) {
      return false;
    }
    string? name = CombatRules.Clip(this, creature, HandChangeClipId);
    return name is not null && CreatureHasAnimation(creature, name);
  }

  /// <summary>
  /// Whether an equip into either hand is still scheduled on the round or queued as an action.
  /// </summary>
  static bool HandEquipPending(CreatureObject creature) {
    foreach (var a in creature.ScheduledAttacks) {
      if (a.Equip is { Unequip: false, Slot: (int)EquipmentSlot.RightHand or (int)EquipmentSlot.LeftHand }) {
        return true;
      }
    }
    foreach (var a in creature.Actions) {
      if (a is EquipItemAction { Slot: (int)EquipmentSlot.RightHand or (int)EquipmentSlot.LeftHand }) {
        return true;
      }
    }
    return false;
  }

  internal void ResolveHandChanges(bool paused) {
    if (_keptHandCreatures.Count > 0) {
      EndKeptHands();
    }
    // A clip held over from while the game was paused plays now.
    if (!paused && _handClipDeferred.Count > 0) {
      // Entries whose flag was cleared since they were added are skipped. The list is emptied
      // after one pass.
      for (int i = 0; i < _handClipDeferred.Count; i++) {
        var creature = _handClipDeferred[i];
        if (!creature.HandClipDeferred) {
          continue;
        }
        creature.HandClipDeferred = false;
        if (!creature.Destroyed && !creature.IsDead && !creature.DeathApplied) {
          PlayHandChangeClip(creature);
        }
      }
      _handClipDeferred.Clear();
    }

    if (_handClipCreatures.Count == 0) {
      return;
    }
    for (int i = 0; i < _handClipCreatures.Count; i++) {
      var creature = _handClipCreatures[i];
      // No clip plays while loading. The record is still reset.
      bool wanted = !Loading && !creature.Destroyed && HandChangeClipWanted(creature);
      // Cleared whatever happens, so the next move starts its own record and decision.
      creature.HandClipChanged = 0;
      creature.HandClipRightBefore = creature.HandClipLeftBefore = null;
      creature.HandClipEligible = creature.HandClipFromPick = false;
      if (wanted) {
        if (!paused) {
          PlayHandChangeClip(creature);
        } else if (!creature.HandClipDeferred) {
          creature.HandClipDeferred = true;
          _handClipDeferred.Add(creature);
          if (Trace) {
            Log($"[trace] {Time:0.000}s {creature}: hand-change clip held for the pause");
          }
        }
      }
    }
    _handClipCreatures.Clear();
  }

  /// <summary>Plays the hand-change clip: skipped when holstered, held off by an attack's
  /// draw, replaced by the moving overlay while the leader moves, queued behind a
  /// one-shot that is showing, and otherwise started at once.</summary>
  internal void PlayHandChangeClip(CreatureObject creature) {
    if (HolsterRules.HolstersHandChange(this, creature)) {
      if (Trace) {
        Log($"[trace] {Time:0.000}s {creature}: hand-change clip skipped (holstered)");
      }
      return;
    }
    string how;
    // The branches are checked in order. Holstered wins, then an attack's draw, then a moving
    // leader, then a queued one-shot.
    if (AttackHoldsOffDraw(creature)) {
      how = "held off by " + creature.Animation;
    } else if ((Leader is {DriveSpeed: > 0f} leader)) {
      string? name = CombatRules.Clip(this, creature, MovingFlourishId);
      if (name is not null) {
        creature.PlayAnimation(name, looping: false, fromStart: true);
      }
      how = "moving overlay " + (name ?? "(none)");
    } else if (creature.Presentation.QueuedFlourishes.Count > 0 || creature.Moving
        || (creature.Animation is not null && !creature.AnimationLoops)) {
      creature.Presentation.QueuedFlourishes.Enqueue((Time, HandChangeClipId));
      how = "queued behind the one-shot showing";
    } else {
      // The clip is started with 1.5.
      StartQueuedClip(creature, HandChangeClipId, 1.5f);
      how = creature.Animation ?? "(none)";
    }
    if (Trace) {
      Log($"[trace] {Time:0.000}s {creature}: hand-change clip {how}");
    }
  }

  /// <summary>
  /// Casts the spell an item carries from the inventory, with the user as the target.
  /// Returns a string reference when the use is refused.
  /// </summary>
  public int? UseItemFromInventory(CreatureObject user, ItemObject item) {
    // In combat the use is rejected outright while a use is still recovering.
    if (user.InCombat && user.CombatMode && user.ItemUseTimerMs > 0f) {
      // 42409 is the string reference returned to the caller for this refusal.
      return 42409;
    }
    if (IsTsl) {
      user.SpellTarget = user;
    }
    int i = item.Properties.FindIndex(p => p.Property == ItemPropertyRows.CastSpell);
    if (i < 0 || item.Destroyed) {
      ForfeitOnItemUse(user, item, loaded: false);
      return null;
    }

    int id = item.Properties[i].Subtype;
    Log($"[combat] {user} uses {item.TemplateResRef} (spell {id}) from the inventory");
    CastFeedback(user, id, item);
    CastMessageWithoutSound(user, id);
    ItemSpells.Consume(this, item, i);
    if (user.InCombat) {
      // The 3000 ms recovery is set only in combat, and only combat checks it at the top of this
      // method.
      user.ItemUseTimerMs = 3000f;
    }
    SpellImpact(user, id, user, user.Position, item);
    ForfeitOnItemUse(user, item, loaded: false);
    return null;
  }

  /// <summary>The inventory sound for an item, played for the leader only.</summary>
  internal void PlayItemInventorySound(CreatureObject creature, ItemObject item) {
    // The sound is skipped for non-leaders, for items the client does not know yet at this frame,
    // and for an item being destroyed.
    if (creature != Leader || item.ClientKnownFrom > ServerFrame || item == DestroyedHandItem) {
      return;
    }
    string? clip = InventorySoundRules.ResRef(Data, item);
    if (clip is not null) {
      PlaySoundAt(clip, creature.Position, SoundGroup.Gui, creature, "inventory sound");
    }
  }

  /// <summary>
  /// Plays the inventory sound when the item leaves a slot its possessor actually wears.
  /// </summary>
  internal void PlayWornRemovalSound(ItemObject item) {
    if (Get(item.Possessor) is CreatureObject {Equipment: var slots} wearer && slots.ContainsValue(item)) {
      PlayItemInventorySound(wearer, item);
    }
  }

  /// <summary>
  /// The script's create item. A party creature is told about the item it received
  /// through <see cref="NotifyItemReceived"/>, unless <paramref name="hideMessage"/> is set in TSL.
  /// </summary>
  public ItemObject CreateItemOnObject(string resRef, int stackSize, GameObject owner, bool hideMessage = false) {
    var item = ItemRules.CreateOnObject(this, resRef, stackSize, owner, out var resolved, out int created,
      fireEvents: true, partyWorld: owner is CreatureObject, silent: true);
    // hideMessage has an effect only in TSL.
    bool silent = hideMessage && IsTsl;

    if (resolved is not null && !silent && IsPartyCreature(owner)) {
      NotifyItemReceived(resolved, created);
    }
    return item;
  }

  /// <summary>The creature an item's feedback lines go to: its possessor, when that is a creature.</summary>
  internal CreatureObject? ItemFeedbackHolder(ItemObject item)
    => Get(item.Possessor) as CreatureObject;

  /// <summary>Sets the item's possessor, sending the lost and acquired lines when
  /// <paramref name="feedback"/> is set and firing the module's acquire events when
  /// <paramref name="events"/> is set.</summary>
  internal void SetItemPossessor(ItemObject item, CreatureObject? possessor,
      bool feedback, bool events = false, GameObject? from = null, bool sameEvent = false) {
    // When there is no possessor, 0x7F000000 is stored as the id.
    uint id = possessor?.Id ?? 0x7F000000u;

    if (item.Possessor == id) {
      // An acquisition that lands where the item already sits is still complete.
      if (sameEvent && possessor is not null) {
        ItemAcquired(item, from);
      }
      return;
    }

    var previous = Get(item.Possessor) as CreatureObject;

    // The order matters. The unacquire event and the lost line come first, then the possessor
    // changes, then the acquired line and event, then the mod events. Unacquire fires only when
    // both sides are creatures.
    if (events && previous is not null && possessor is not null) {
      ItemUnacquired(item, previous);
    }
    if (feedback && previous is not null) {
      SendFeedback(previous, ItemLine(LostItemStrRef, item));
    }

    item.Possessor = id;

    if (feedback && possessor is not null) {
      SendFeedback(possessor, ItemLine(AcquiredItemStrRef, item));
    }
    if (events && possessor is not null) {
      ItemAcquired(item, from);
    }
    if (feedback && previous is not null) {
      ItemModEvent("ItemLost", item, previous, false);
    }
    if (feedback && possessor is not null) {
      ItemModEvent("ItemAcquired", item, possessor, true);
    }
  }

  void ItemModEvent(string name, ItemObject item, CreatureObject owner, bool newEntry) {
    if (!EventHooked(name)) {
      return;
    }
    var inputs = new RuleInputs()
      .Object("item", item.Id)
      .Object("owner", owner.Id)
      .Int("count", item.StackSize);
    if (name == "ItemAcquired") {
      inputs.Int("newEntry", newEntry ? 1 : 0);
    }
    RaiseModEvent(name, inputs);
  }

  /// <summary>Makes the creature the owner of the shared repository and the possessor of
  /// every item in it; items it already possessed fire the acquire event again.</summary>
  internal void SetPartyRepositoryOwner(CreatureObject owner) {
    var repository = PartyRepository;
    repository.Owner = owner.Id;
    foreach (var item in repository.Items) {
      if (item.Destroyed) {
        continue;
      }
      // Items the owner already possessed fire the acquire event again. Other items only change
      // possessor, with no event.
      if (item.Possessor == owner.Id) {
        ItemAcquired(item);
      } else {
        item.Possessor = owner.Id;
      }
    }
  }

  /// <summary>Sends the lost line to the item's holder.</summary>
  internal void ItemLostFeedback(ItemObject item) {
    if (ItemFeedbackHolder(item) is not {} owner) {
      return;
    }
    SendFeedback(owner, ItemLine(LostItemStrRef, item));
    ItemModEvent("ItemLost", item, owner, false);
  }

  /// <summary>
  /// The acquired line, sent only for a new entry, and the acquire mod event.
  /// </summary>
  internal void ItemAcquiredFeedback(ItemObject item, CreatureObject acquirer, bool newEntry) {
    if (newEntry) {
      SendFeedback(acquirer, ItemLine(AcquiredItemStrRef, item));
    }
    ItemModEvent("ItemAcquired", item, acquirer, newEntry);
  }


  internal string ItemLine(uint strRef, ItemObject item)
    => Data.Tlk.GetString(strRef).Replace("<CUSTOM0>", item.Name, StringComparison.Ordinal);

  /// <summary>
  /// The credits line for a transfer, naming the absolute amount. A zero change or an
  /// unknown recipient prints nothing.
  /// </summary>
  internal void CreditsFeedback(GameObject? recipient, int change) {
    if (change == 0 || recipient is null) {
      return;
    }
    // The line is picked by sign and printed with the absolute amount. For example, -250 uses 1494
    // and shows 250.
    uint id = change > 0 ? 1493u : 1494u;
    SendFeedback(recipient, Data.Tlk.GetString(id).Replace("<CUSTOM0>", Math.Abs(change).ToString()));
  }
}
