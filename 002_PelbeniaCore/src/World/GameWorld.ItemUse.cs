/*
 * Handles item use and the visible state that goes with it. UseItem checks an item property and
 * adds a ScheduledAttack plus one CombatRoundAction. BeginItemUse turns a scheduled entry into
 * actions pushed to the front of the queue: approach, turn and cast. ReleaseItemCast launches any
 * projectile, posts the impact and consumes the item, and SpellImpact runs the impact script with
 * a SpellContext set. Blade power follows combat state, conversation overrides and hand changes,
 * using a cached per-appearance hand-hook lookup. Flourishes have a one-second cooldown and a
 * queue, and stores, the upgrade screen and the mini-game's input modes are handled too.
 */
using System.Numerics;
using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Formats.Layout;
using Pelbenia.Core.Game;
using Pelbenia.Core.Resources;
using Pelbenia.Core.World.MiniGames;

namespace Pelbenia.Core.World;

public sealed partial class GameWorld
{
    /// <summary>Schedules one use of an item property. Returns 1 when the use was queued, 0 when it was refused.</summary>
    public int UseItem(CreatureObject user, ItemObject item, int propertyIndex, GameObject? target, Vector3 point)
    {
        // The unsigned cast rejects a negative index and one past the end in a single comparison:
        // -1 becomes 4294967295, which is never below Count.
        if (item.Destroyed || (uint)propertyIndex >= (uint)item.Properties.Count) return 0;
        // A refusal by the inventory rules returns before ForfeitOnItemUse, unlike every later
        // exit.
        if (!InventoryRules.CanUseItem(this, user, item)) return 0;
        var property = item.Properties[propertyIndex];
        // Trap properties go to QueueSetMine instead of the attack schedule, and ForfeitOnItemUse
        // runs whether or not the mine was queued.
        if (property.Property == ItemPropertyRows.Trap)
        {
            bool queued = QueueSetMine(user, item, propertyIndex, target, point);
            ForfeitOnItemUse(user, item, true);
            return queued ? 1 : 0;
        }
        // Only a useable CastSpell property with upgrade type 255 is scheduled. Every
        // refusal still calls ForfeitOnItemUse before returning 0.
        if (property.Property != ItemPropertyRows.CastSpell || !property.Useable ||
            property.UpgradeType != 255)
        { ForfeitOnItemUse(user, item, true); return 0; }
        // ??= keeps an attempted target that is already set; a null target leaves it untouched.
        if (target is not null) user.AttemptedSpellTarget ??= target;
        // At most four entries are scheduled. A fifth is only traced, yet the rest of the method
        // still runs and returns 1. An entry with no target is aimed at the user.
        if (user.ScheduledAttacks.Count < 4)
            user.ScheduledAttacks.Add(new(target ?? user, Use: new(item, propertyIndex, property.Subtype, target, point)));
        else if (Trace) Log($"[trace] {user}: item use dropped, 4 actions already scheduled");
        // For the leader out of combat, pending actions are cleared before the round is added, so
        // the round is not queued behind them.
        if (ReferenceEquals(user, Leader) && !user.InCombat && user.Actions.Count > 0) ClearAllActions(user);
        // Only one CombatRoundAction is kept in the queue; a second use reuses the one already
        // there.
        if (!user.Actions.Any(a => a is CombatRoundAction)) user.Actions.AddLast(new CombatRoundAction());
        if (Trace) Log($"[trace] {user}: item use scheduled: {item.TemplateResRef} spell {property.Subtype} at {Describe(target?.Id ?? Invalid)} ({point.X:0.00}, {point.Y:0.00}, {point.Z:0.00})");
        // Success also forfeits, so every path past the rules check calls ForfeitOnItemUse exactly
        // once.
        ForfeitOnItemUse(user, item, true);
        return 1;
    }

    /// <summary>The player's order to use an item: enters combat mode first, then sends the use.</summary>
    public int OrderItemUse(CreatureObject user, ItemObject item, int propertyIndex, GameObject? target)
    {
        // Combat mode is entered before the use is sent, so SendItemUse sees the state it leaves.
        EnterCombatMode(user);
        return SendItemUse(user, item, propertyIndex, target);
    }

    /// <summary>Uses an item on a target, at the user's own position when it targets itself.
    /// Outside combat the user's actions are cleared first.</summary>
    public int SendItemUse(CreatureObject user, ItemObject item, int propertyIndex, GameObject? target)
    {
        // Out of combat the queue is cleared first, unless a conversation holds the creature busy.
        if (!user.InCombat) ClearActionsForCommand(user);
        // A self-target uses the user's own position. Any other target supplies its position, and
        // a null target falls back to the user's position while the target stays null.
        var result = target == user ? UseItem(user, item, propertyIndex, user, user.Position) : UseItem(user, item, propertyIndex, target, target?.Position ?? user.Position);
        // Any refusal from UseItem gives the cannot-use feedback, whatever check failed.
        if (result == 0) CannotUseItemFeedback(user);
        return result;
    }

    /// <summary>Clears a creature's actions for a new command, unless a conversation holds it busy.</summary>
    public void ClearActionsForCommand(CreatureObject creature)
    {
        // While a conversation holds a busy action on the creature, nothing is cleared.
        if (!Conversation.HoldsBusyAction(creature)) ClearAllActions(creature);
    }

    /// <summary>The item use with its spell remapped to the user's launcher row, when it has one.</summary>
    private ItemUse WithLauncherRow(CreatureObject user, ItemUse use)
    {
        // The record is copied only when the remapped spell differs; otherwise the same instance
        // is returned.
        var spell = ItemSpells.RemapForLauncher(this, user, use.Spell);
        return spell != use.Spell ? use with { Spell = spell } : use;
    }

    private void CannotUseItemFeedback(CreatureObject user)
    {
        // The feedback text is looked up in the talk table by a fixed string reference each time.
        SendFeedback(user, Data.Tlk.GetString(CannotUseItemStrRef));
    }

    /// <summary>Starts a scheduled item use: checks the target is still there and still seen,
    /// then queues the cast, a turn toward the aim, and an approach when it is out of range.</summary>
    internal void BeginItemUse(CreatureObject user, ScheduledAttack scheduled)
    {
        // The remap is applied before any check, so every spells-table lookup below uses the
        // remapped row.
        var use = WithLauncherRow(user, scheduled.Use);
        var target = use.Target;
        // A dead creature target drops the use, unless it is destroyed or a party member; party
        // members stay targetable while dead.
        if (target is CreatureObject targeted && !target.Destroyed && targeted.IsDead && !IsPartyMember(targeted))
        {
            if (Trace) Log($"[trace] {user}: item use dropped, its target {target} is dead");
            return;
        }
        var spell = Data.Get2DA("spells");
        // Stealth ends only when the item and its property are still valid and the spell's
        // hostilesetting is nonzero.
        if (!use.Item.Destroyed && (uint)use.PropertyIndex < (uint)use.Item.Properties.Count &&
            (spell.GetInt(use.Spell, "hostilesetting") ?? 0) != 0) EndStealth(user, false);
        // A missing forcehostile value counts as 0, which makes the spell friendly.
        var friendly = (spell.GetInt(use.Spell, "forcehostile") ?? 0) < 1;
        var grenade = ItemSpells.IsGrenade(this, ItemSpells.ItemType(this, use.Item));
        // A friendly spell with nonzero hostilesetting that is not a grenade may only hit the
        // user. Other targets are dropped rather than refused, and the destroyed-target check
        // below is skipped for it.
        var selfOnly = friendly && (spell.GetInt(use.Spell, "hostilesetting") ?? 0) != 0 && !grenade;
        // Friendly grenades skip the sight check, but only outside TSL.
        var skipsSight = friendly && grenade && !IsTsl;
        if (selfOnly)
        {
            if (target is not null && target != user) target = null;
        }
        else if (target is not null && target.Destroyed)
        {
            if (Trace) Log($"[trace] {user}: item use spent, its target {target} no longer exists");
            return;
        }
        // A non-party user loses the use when it has no perception entry for the target. It also
        // loses it when the entry is both unseen and invisible; an unseen but visible target still
        // passes, because && binds tighter than ||.
        if (target is CreatureObject seen && seen != user && !skipsSight && !IsPartyMember(user) &&
            (!user.Perception.TryGetValue(seen.Id, out var perception) || !perception.Seen && perception.Invisible))
        {
            if (Trace) Log($"[trace] {user}: item use spent, it has lost its target {target}");
            return;
        }
        // With no object target the area is recorded as the attempted target.
        user.AttemptedSpellTarget = target ?? Area;
        var aim = target?.Position ?? use.Point;
        // Reach adds both personal spaces less 0.1 each. Spell range 10 with 0.5 spaces gives
        // 10.4, and 10.8 for a creature target.
        var range = ItemSpells.SpellRange(this, use.Spell) + user.CreaturePersonalSpace - 0.1f;
        if (target is CreatureObject tc && tc != user) range += tc.CreaturePersonalSpace - 0.1f;
        // AddFirst pushes onto the front, so items added later end up ahead. The final order is
        // MoveAction, then the object or point approach, then the turn, then the cast.
        user.Actions.AddFirst(new ItemCastAction(use with { Target = target }));
        user.Actions.AddFirst(new FaceTowardAction(aim, target) { GroupRequest = ActionQueue.JoinLastGroup });
        // Squared distances avoid a square root; at 12 units against 10.8, 144 exceeds 116.64, so
        // the approach is queued. A self-target never approaches.
        if (target != user && Vector3.DistanceSquared(user.Position, aim) > range * range)
        {
            // One CastReach instance is shared by both approach actions, so they see the same
            // reach state.
            var reach = new CastReach(true);
            if (target is not null)
            {
                user.Actions.AddFirst(new MoveToObjectAction(target, true, range) { GroupRequest = ActionQueue.JoinLastGroup, ExactRange = true, CastApproach = true, RepushedSlots = (0, 1), CastReach = reach });
            }
            else user.Actions.AddFirst(new MoveToPointCheckAction(aim, user.AreaId, true, range, true) { GroupRequest = ActionQueue.JoinLastGroup, CastReach = reach });
            user.Actions.AddFirst(new MoveAction(aim, true, range, target) { GroupRequest = ActionQueue.JoinLastGroup, CastApproach = true, CastReach = reach });
            // CastClosingStatus receives the squared distance, not the distance.
            CastClosingStatus(user, Vector3.DistanceSquared(user.Position, aim));
        }
    }

    /// <summary>Starts an item cast's combat round, unless one is already running; a grenade
    /// always engages and masters its target.</summary>
    private void ItemCastRound(CreatureObject user, ItemUse use, float total)
    {
        var round = user.Round;
        // A round that is already running is left as it is, and nothing below runs.
        if (round.Started) return;
        var creatureTarget = use.Target as CreatureObject;
        var engage = creatureTarget is not null && Engageable(user, creatureTarget);
        var master = engage && BecomesMaster(user, creatureTarget!);
        // A grenade forces both flags, even with a point target or a target that is not
        // engageable.
        if (ItemSpells.IsGrenade(this, ItemSpells.ItemType(this, use.Item))) engage = master = true;
        if (Trace) Log($"[trace] {Time:0.000}s item use round: {user} vs {use.Target?.ToString() ?? "a point"}, engaged {engage}, master {master}");
        // A point cast starts the round against the user itself.
        StartRound(user, use.Target ?? user, engage, master, false);
        MarkCastRound(user, use.Spell);
        // The round is paused for the cast's total time and then shrunk by the same amount.
        Pause(round, user, total, false);
        ShrinkRound(round, total);
    }
    /// <summary>The item's display name for the combat log, its resref or tag.</summary>
    private static string ItemName(ItemObject item) => item.TemplateResRef.Length > 0 ? item.TemplateResRef : item.Tag;
    /// <summary>Ends an item cast's windup: stops its clip and clears the spell targets.</summary>
    private void EndItemCast(ItemCastAction action, CreatureObject user)
    {
        SetServerIdle(user, false);
        // The clip is stopped only while it is still the cast's clip and the user lives, so a clip
        // that replaced it, or a dead creature's animation, is left alone.
        if (action.Clip is not null && user.Animation == action.Clip && !user.IsDead)
            user.PlayAnimation(null);
        user.AttemptedSpellTarget = null;
        user.SpellTarget = null;
        // Scheduled equips are flushed only after both spell targets are cleared.
        FlushScheduledEquips(user);
    }

    /// <summary>Releases an item cast's spell at the end of its windup: the projectile, if the
    /// spell has one, and the impact after its flight time.</summary>
    private void ReleaseItemCast(CreatureObject user, ItemUse use, Vector3 point, float elapsedMs)
    {
        // The release counts as an attack started in the current round.
        user.Round.AttacksStarted++;
        CastFeedback(user, use.Spell, use.Item);
        // Flight time in milliseconds comes from the distance to the impact point.
        var damageMs = ItemSpells.SpellFlightTimeMs(this, use.Spell, Vector3.Distance(user.Position, point));
        var spellTable = Data.Get2DA("spells");
        // A projectile is raised only when proj is nonzero and projmodel is non-empty. The model
        // name is lowercased, and 750 ms of flight is passed on as 0.75 s.
        if ((spellTable.GetInt(use.Spell, "proj") ?? 0) != 0 && spellTable.GetString(use.Spell, "projmodel") is { Length: > 0 } model)
            ProjectileLaunched?.Invoke(new(user, use.Spell, model.ToLowerInvariant(), ItemSpells.ProjectileType(spellTable.GetString(use.Spell, "projtype")), ItemSpells.SpawnPoint(spellTable.GetString(use.Spell, "projspwnpoint")), point, damageMs / 1000f));
        Log($"[combat] {user} releases {ItemName(use.Item)} at {elapsedMs:0} ms: impact in {damageMs} ms");
        PlayCastSound(user, use.Spell);
        // A spell that lands at a point has its impact posted with no target object.
        var target = ItemSpells.LandsAtPoint(this, use) ? null : use.Target;
        // The force cost is worked out at release time and carried to the impact.
        PostSpellImpact(user, use.Spell, target, point, use.Item, damageMs / 1000f, null, ForcePowers.FinalForceCost(this, user, use.Spell));
        // The item is consumed after the impact is posted, even though the impact lands later.
        ItemSpells.Consume(this, use.Item, use.PropertyIndex);
    }

    /// <summary>Runs a spell's impact script as the caster, with the spell's target, point and
    /// item set while it runs. A creature, placeable or door target in the caster's area takes
    /// the impact at its own position.</summary>
    public void SpellImpact(GameObject caster, int spell, GameObject? target, Vector3 point, ItemObject? item, string? impactScript = null, int forceCost = 0)
    {
        // A destroyed caster gets nothing, not even the force cost record.
        if (caster.Destroyed) return;
        caster.LastSpellForceCost = forceCost;
        // Only a live creature, placeable or door target in the caster's area moves the point; a
        // null target fails the type test.
        if (target is CreatureObject or PlaceableObject or DoorObject && !target.Destroyed && target.AreaId == caster.AreaId)
            point = target.Position;
        // An explicit impact script overrides the spells table's entry.
        var script = impactScript ?? Data.Get2DA("spells").GetString(spell, "impactscript");
        Log($"[combat] spell {spell} impact for {caster} at ({point.X:0.00}, {point.Y:0.00}, {point.Z:0.00}){(script is { Length: > 0 } ? ": " + script : "")}");
        // With no script the impact is only logged, but the force cost stays recorded.
        if (script is not { Length: > 0 }) return;
        // The context is cleared in finally, so it never outlives the script, even if the script
        // throws.
        caster.Spell = new SpellContext(spell, target, point, item);
        try
        {
            RunScript(script, caster.Id, null);
        }
        finally
        {
            caster.Spell = null;
        }
    }

    /// <summary>Tells a target a spell was cast at it: records the caster and spell, marks a
    /// harmful caster hostile, and fires the target's spell-cast-at event.</summary>
    public void SpellCastAt(GameObject target, SpellCastAtEvent spell)
    {
        if (target.Destroyed) return;
        var caster = Get(spell.Caster);
        // A situated target records the raw caster id. Other targets record it only when it
        // resolves to a creature, and Invalid otherwise.
        target.LastSpellCaster = target is SituatedObject ? spell.Caster : caster is CreatureObject casterCreature ? casterCreature.Id : Invalid;
        target.LastSpell = spell.Spell;
        target.LastSpellHarmful = spell.Harmful;
        if (Trace) Log($"[trace] spell {spell.Spell} cast at {target} by {Describe(spell.Caster)}{(spell.Harmful ? " (harmful)" : "")}");
        // Situated objects take hostility and their own event, then return before the creature
        // handling.
        if (target is SituatedObject situated)
        {
            if (spell.Harmful)
            {
                SetHostileActor(situated, caster);
                if (caster is CreatureObject attacker)
                {
                    SetExcitedDuration(attacker, 2);
                    RemoveInvisibilityAndSanctuary(attacker);
                }
            }
            FireEvent(situated, "OnSpellCastAt", null);
            return;
        }
        if (target is not CreatureObject creature) return;
        if (spell.Harmful) SetHostileActor(creature, caster);
        // Dead creatures get no event. Party members at 0 hit points are skipped too, while
        // non-party creatures at 0 still get it.
        if (!creature.IsDead && (creature.CurrentHitPoints >= 1 || !IsPartyMember(creature)))
            FireEvent(creature, "ScriptSpellAt", null);
        // A harmful creature caster signals combat both ways after the target's event has fired.
        if (spell.Harmful && caster is CreatureObject hostile)
        {
            SignalCombatToFaction(hostile, creature);
            SetExcitedDuration(hostile, 2);
            SignalCombatToFaction(creature, hostile);
            RemoveInvisibilityAndSanctuary(hostile);
        }
    }

    /// <summary>Which hand hooks a creature's body model draws, cached per appearance and
    /// armor base item; null when there is no appearance table or no model.</summary>
    private BodyHooks? HooksOf(CreatureObject owner)
    {
        // The table check runs once; false is cached, so a missing table is never checked again.
        _appearanceTable ??= Data.Resources.Contains(new ResourceId("appearance", ResourceType.TwoDA));
        if (_appearanceTable == false) return null;
        (int, int)? armor = owner.Equipment.TryGetValue(InventorySlots.Body, out var worn) ? (worn.BaseItem, worn.TextureVariation) : null;
        (int, int) key = (owner.AppearanceType, armor?.Item1 ?? -1);
        _bodyHooks ??= new Dictionary<(int, int), BodyHooks?>();
        // A cached null is also returned, so a failed lookup is not retried.
        if (_bodyHooks.TryGetValue(key, out var cached)) return cached;
        BodyHooks? hooks = null;
        var appearance = ObjectAppearance.ForCreature(Data, owner.AppearanceType, owner.TextureVariation, armor, owner.DuplicatingHead, owner.UseBackupHead);
        if (appearance?.Model is { Length: > 0 } modelName && CachedModel(modelName) is { } model)
        {
            var supermodelHooks = false;
            var current = model;
            // The supermodel chain is walked up to 16 levels. It stops at the first ancestor with
            // either hand node, or at a parent that does not load.
            for (var depth = 0; depth < 16 && !supermodelHooks && current.HasSupermodel; depth++)
            {
                var parent = CachedModel(current.SupermodelName);
                if (parent is null) break;
                supermodelHooks = ItemVisibility.HasOwnNode(parent, "rhand") || ItemVisibility.HasOwnNode(parent, "lhand");
                current = parent;
            }
            // Left and right come only from the model's own nodes; the third flag says an ancestor
            // has one.
            hooks = new BodyHooks(ItemVisibility.HasOwnNode(model, "rhand"), ItemVisibility.HasOwnNode(model, "lhand"), supermodelHooks);
        }
        // Null is cached as well.
        _bodyHooks[key] = hooks;
        return hooks;
    }

    /// <summary>Whether the body has a hook to hang the item on in the hand that shows it.</summary>
    public bool HandItemHung(CreatureObject owner, ItemObject item)
    {
        // The slot-4 check comes first, so left is tested only when right failed.
        var right = KeptHands.Shown(owner, 4) == item;
        var left = !right && KeptHands.Shown(owner, 5) == item;
        // Without hook data the item counts as hung.
        if (HooksOf(owner) is not { } hooks) return true;
        if (right) return hooks.Right;
        if (left) return hooks.Left;
        // An item in neither hand counts as hung when either hook exists.
        return hooks.Right || hooks.Left;
    }

    /// <summary>Whether a humanoid's ready stance shows empty hands although it holds something:
    /// its hooks come from a supermodel and neither held item's hand has its own hook.</summary>
    public bool ReadyStanceHoldsNothing(CreatureObject creature)
    {
        var right = KeptHands.Shown(creature, 4);
        var left = KeptHands.Shown(creature, 5);
        if (right is null && left is null) return false;
        // Only bodies whose hooks come from a supermodel qualify.
        if (HooksOf(creature) is not { SupermodelHooks: true } hooks) return false;
        // Any held item whose own hand has a hook rules this out.
        if (right is not null && hooks.Right || left is not null && hooks.Left) return false;
        return VisualTurning.IsHumanoid(this, creature);
    }

    /// <summary>Whether the clip hides equipped items, per the animations table.</summary>
    internal bool ClipHidesEquippedItems(string clip)
    {
        // The set is built once. Without an animations table it stays empty, and every clip
        // returns false.
        _hidingClips ??= Data.Resources.Contains(new ResourceId("animations", ResourceType.TwoDA))
            ? ItemVisibility.HidingClips(Data.Get2DA("animations"))
            : new HashSet<string>();
        return _hidingClips.Contains(clip);
    }

    /// <summary>
    /// Raised for each actual power change, after the item's power fields are set.
    /// </summary>
    public event Action<LightsaberPowerChange>? LightsaberPowerChanged;

    /// <summary>Whether a module is loading; a held tutorial is delivered when loading ends.</summary>
    public bool Loading
    {
        get => _loading;
        set
        {
            // Only a change from true to false delivers the held tutorial, and that runs after the
            // field is updated.
            var finished = _loading && !value;
            _loading = value;
            if (finished) DeliverHeldTutorial();
        }
    }

    /// <summary>Turns a powered blade on or off, unless an override or the creature's death forbids it.</summary>
    public void SetBladePowered(CreatureObject owner, ItemObject item, bool powered, bool force, bool transition, bool silent)
    {
        // force bypasses only the override. Powering on is still refused after death, and while
        // loading unless a fade runs.
        if (!force && owner.LightsaberOverride) return;
        if (powered && owner.DeathApplied) return;
        if (powered && Loading && !IsFadeRunning) return;
        // Items that are not powered blades, or that are already in the requested state, raise no
        // event.
        if (!LightsaberRules.IsPowered(this, item) || item.Powered == powered) return;
        item.Powered = powered;
        item.PowerTransition = transition;
        item.PowerChangedAt = Time;
        // With no listener and no trace, hung is true without a hook lookup, because ||
        // short-circuits.
        var hung = LightsaberPowerChanged is null && !Trace || HandItemHung(owner, item);
        if (Trace) Log($"[trace] {owner}: {item} {(powered ? "powered" : "off")}{(transition ? " (transition)" : "")}{(silent ? " (silent)" : "")}{(hung ? "" : " (no hand hook: unheard)")}");
        LightsaberPowerChanged?.Invoke(new LightsaberPowerChange(owner, item, powered, transition, silent, hung));
    }

    /// <summary>
    /// Every item in a hand slot is passed on; SetBladePowered ignores those that are not powered
    /// blades.
    /// </summary>
    public void SetHandBladesPowered(CreatureObject owner, bool powered, bool force, bool transition, bool silent)
    {
        foreach (var slot in LightsaberRules.HandSlots)
            if (owner.Equipment.TryGetValue(slot, out var held))
                SetBladePowered(owner, held, powered, force, transition, silent);
    }

    internal void CombatStateChanged(CreatureObject creature)
    {
        if (creature.IsDead || creature.DeathApplied) return;
        // Blades follow InCombat without force, so a lightsaber override holds them.
        SetHandBladesPowered(creature, creature.InCombat, false, true, false);
    }

    internal void PowerDownOnDeath(CreatureObject creature)
    {
        // force overrides the lightsaber override, and powering off is not blocked by
        // DeathApplied.
        SetHandBladesPowered(creature, false, true, true, false);
    }

    /// <summary>Ends a conversation's lightsaber override once the creature has been out of
    /// conversation and combat for eight seconds.</summary>
    private void UpdateConversationOverride(CreatureObject creature)
    {
        // A conversation override ends on its own once the lightsaber override is gone.
        if (!creature.ConversationOverride) return;
        if (!creature.LightsaberOverride)
        {
            creature.ConversationOverride = false;
            return;
        }
        // Any conversation or combat refreshes the busy time, restarting the eight-second wait.
        if (Conversation is not null || creature.InCombat)
        {
            creature.ConversationOverrideBusyAt = Time;
            return;
        }
        // Busy last at 100.0 means release at 108.0 or later.
        if (Time - creature.ConversationOverrideBusyAt < 8) return;
        creature.ConversationOverride = false;
        creature.LightsaberOverride = false;
        if (Trace) Log($"[trace] {Time:0.000}s {creature}: the conversation's lightsaber override ends");
        // Blades then follow the creature's combat state again.
        SetHandBladesPowered(creature, creature.InCombat, false, true, false);
    }

    internal void HandItemChanged(CreatureObject creature, ItemObject? removed, ItemObject? added, bool instant = false)
    {
        // A removed blade powers off with a transition, except when instant or when it is the
        // destroyed hand item.
        if (removed is not null) SetBladePowered(creature, removed, false, false, !instant && removed != DestroyedHandItem, false);
        if (added is null) return;
        ReplayLoopingClipForWeapon(creature);
        // The added blade powers on only when no holster rule claims the hand change.
        if (!HolsterRules.HolstersHandChange(this, creature)) SetBladePowered(creature, added, true, false, !instant, false);
    }

    /// <summary>Restarts a looping clip in the variant that fits the newly held weapon.</summary>
    internal void ReplayLoopingClipForWeapon(CreatureObject creature)
    {
        var clip = creature.Animation;
        // Only looping clips with a known id are replayed.
        if (clip is null || !creature.AnimationLoops || creature.AnimationId is not int id) return;
        var replacement = CombatRules.Clip(this, creature, id);
        // No variant, or the same clip, leaves the animation untouched.
        if (replacement is null || replacement == clip) return;
        if (Trace) Log($"[trace] {creature}: weapon changed, {id} {clip} -> {replacement}");
        creature.PlayAnimation(replacement, true, creature.AnimationOverlay, creature.AnimationRate, null, id, true, false, true);
    }

    internal void BodyRebuilt(CreatureObject creature)
    {
        foreach (var slot in LightsaberRules.HandSlots)
            if (creature.Equipment.TryGetValue(slot, out var held))
                SetBladePowered(creature, held, creature.InCombat, false, true, slot == InventorySlots.RightWeapon);
    }

    public void PowerOffForEquipScreen(CreatureObject creature, ItemObject removed)
    {
        // No force, no transition, not silent; an override still blocks it.
        SetBladePowered(creature, removed, false, false, false, false);
    }

    /// <summary>
    /// A flourish for the leader counts as a key press.
    /// </summary>
    public bool Flourish(CreatureObject leader, bool moving) => FlourishWeapon(leader, moving, true);

    /// <summary>Draws and flourishes the creature's weapon, at most once a second. A downed
    /// creature only takes the cooldown.</summary>
    public bool FlourishWeapon(CreatureObject creature, bool moving, bool key)
    {
        var now = RealClockMs();
        // The cooldown uses the real clock, not game time. Refusals before the last line leave it
        // unchanged.
        if (now < creature.WeaponSwapReadyMs) return false;
        // Down means dead, death applied, or a party member below 1 hit point.
        var down = creature.IsDead || creature.DeathApplied || creature.CurrentHitPoints < 1 && IsPartyMember(creature);
        if (!down)
        {
            // Key flourishes are refused when RestrictMode is not 0.
            if (key && RestrictMode != 0) return false;
            if (FlourishRefusesClass(CombatRules.WeaponClass(this, creature))) return false;
            SetHandBladesPowered(creature, true, false, true, false);
            SetCombatState(creature, true, 2, false);
            // A script flourish is noted in an ongoing conversation only when the HolsterWeapons
            // option is on.
            if (!key && Conversation is { Ended: false } conversation && Data.Options.Pelbenia.HolsterWeapons)
                conversation.NoteScriptFlourish(creature);
            if (moving)
            {
                if (CombatRules.Clip(this, creature, MovingFlourishId) is { } clip)
                    creature.PlayAnimation(clip, false, true, 1f, null, null, true, false, true);
            }
            else if (creature.Presentation.QueuedFlourishes.Count > 0 || creature.Animation is not null && !creature.AnimationLoops)
                creature.Presentation.QueuedFlourishes.Enqueue((Time, WeaponFlourishId));
            else StartQueuedClip(creature, WeaponFlourishId, FlourishSeconds);
        }
        // The one-second cooldown is set even for a downed creature.
        creature.WeaponSwapReadyMs = now + 1000;
        if (Trace) Log($"[trace] {Time:0.000}s {creature}: flourish{(key ? " (key)" : "")}{(down ? " (down: no clip)" : "")}");
        return true;
    }

    internal bool FlourishRefusesClass(int weaponClass)
    {
        // Weapon classes 1 and 8 are always refused; other classes need a flourish row in the
        // game's table.
        if (weaponClass is 1 or 8) return true;
        return !(IsTsl
            ? AnimationIds.TslRow(WeaponFlourishId, weaponClass, true, false, false)
            : AnimationIds.Row(WeaponFlourishId, weaponClass, true)).HasValue;
    }

    private void StartQueuedClip(CreatureObject creature, int id, float seconds)
    {
        var clip = CombatRules.Clip(this, creature, id);
        if (clip is null) return;
        // Playback rate is 1.5 divided by the time, so 0.75 s plays at rate 2 for 0.75 s.
        creature.PlayAnimation(clip, false, false, 1.5f / seconds, seconds, null, true, false, true);
        // The serial lets ShowsFlourish tell whether this clip is still the one playing.
        creature.Presentation.FlourishSerial = creature.AnimationSerial;
    }

    /// <summary>Whether the creature is still playing the flourish it last started.</summary>
    internal bool ShowsFlourish(CreatureObject creature)
    {
        // Another clip, no clip, or a looping clip means no flourish.
        if (creature.Presentation.FlourishSerial != creature.AnimationSerial || creature.Animation is not { } clip || creature.AnimationLoops) return false;
        // Without a set duration, the clip's own length is used.
        return Time - creature.AnimationStarted < (creature.AnimationDuration ?? CreatureAnimationLength(creature, clip));
    }

    private void UpdateQueuedFlourishes(CreatureObject creature)
    {
        var queue = creature.Presentation.QueuedFlourishes;
        if (queue.Count == 0) return;
        // Death clears all queued flourishes.
        if (creature.IsDead || creature.DeathApplied)
        {
            queue.Clear();
            return;
        }
        // Moving drops only weapon flourishes and keeps other queued clips.
        if (creature.Moving)
        {
            DropQueuedFlourishes(queue);
            return;
        }
        if (creature.Animation is not null && !creature.AnimationLoops) return;
        var (queuedAt, id) = queue.Dequeue();
        // Waiting shortens the clip. With FlourishSeconds at 1.5, half a second queued leaves 1.0,
        // and two seconds leaves the 0.05 floor.
        StartQueuedClip(creature, id, MathF.Max(0.05f, FlourishSeconds - (float)(Time - queuedAt)));
    }

    private static void DropQueuedFlourishes(Queue<(double, int)> queue)
    {
        // The count is taken first, so re-queued entries are not visited again and their order is
        // kept.
        for (int count = queue.Count, i = 0; i < count; i++)
        {
            var entry = queue.Dequeue();
            if (entry.Item2 != WeaponFlourishId) queue.Enqueue(entry);
        }
    }

    /// <summary>
    /// Raised after the mark-ups are clamped and before the deferred open event.
    /// </summary>
    public event Action<StoreObject, CreatureObject?>? StoreRequested;

    /// <summary>Opens a store for a customer with clamped bonus mark-ups, then fires the
    /// store's open event on the next deferred pass.</summary>
    public void OpenStore(StoreObject store, CreatureObject? customer, int bonusMarkUp = 0, int bonusMarkDown = 0)
    {
        // Both bonuses are clamped by the store rules before anyone sees them.
        store.BonusMarkUp = StoreRules.ClampBonus(bonusMarkUp);
        store.BonusMarkDown = StoreRules.ClampBonus(bonusMarkDown);
        if (Trace) Log($"[trace] OpenStore {store} for {customer?.ToString() ?? "nobody"} (+{store.BonusMarkUp}/{store.BonusMarkDown})");
        StoreRequested?.Invoke(store, customer);
        // The opener is taken at call time: the leader, else the player, else Invalid.
        var opener = Leader?.Id ?? Player?.Id ?? Invalid;
        Defer(() =>
        {
            // A store destroyed before the deferred pass gets no opener and no event.
            if (store.Destroyed) return;
            store.LastOpener = opener;
            FireEvent(store, "OnOpenStore", new EventContext { LastOpenedBy = opener });
        });
    }

    /// <summary>
    /// Passes null for the category screen.
    /// </summary>
    public event Action<ItemObject?>? UpgradeScreenRequested;

    public bool UpgradeScreenShown { get; private set; }

    /// <summary>Asks the host to show the upgrade screen for an item, or the category screen
    /// for none; refused while one is shown or nobody listens.</summary>
    public bool ShowUpgradeScreen(ItemObject? item)
    {
        // Refused while shown, with no listener, or for a destroyed item; null is allowed.
        if (UpgradeScreenShown || UpgradeScreenRequested is null || item is { Destroyed: true }) return false;
        if (Trace) Log("[trace] ShowUpgradeScreen " + (item?.ToString() ?? "(category screen)"));
        // The flag is set before the handler runs, so a re-entrant call is refused, and it stays
        // set until UpgradeScreenClosed.
        UpgradeScreenShown = true;
        UpgradeScreenRequested(item);
        return true;
    }

    public void UpgradeScreenClosed()
    {
        UpgradeScreenShown = false;
    }

    public MiniGameWorld? MiniGame { get; private set; }

    /// <summary>
    /// True only for a started mini-game in mode 1.
    /// </summary>
    public bool InMiniGame => MiniGame is { Started: true } && MiniGameInputMode == 1;

    /// <summary>The mini-game's input mode: 0 none, 1 playing, 3 conversation.</summary>
    public int MiniGameInputMode { get; private set; }

    private void MiniGameConversationStarted()
    {
        // Entering conversation needs a started mini-game and does nothing when already in mode 3.
        if (MiniGame is not { Started: true } || MiniGameInputMode == 3) return;
        MiniGameInputMode = 3;
        Log("mini-game: input mode 3 (conversation)");
    }

    private void MiniGameConversationEnded()
    {
        // Only a return from mode 3 resumes the mini-game.
        if (MiniGame is not { Started: true } miniGame || MiniGameInputMode != 3) return;
        MiniGameInputMode = 1;
        miniGame.Resume();
        Log("mini-game: input mode 1 (the conversation ended)");
    }

    public void SetInputClass(int mode)
    {
        // Values from 0 to 5 pass this check, but 2, 4 and 5 reach default and change nothing,
        // without a log.
        if (mode is < 0 or > 5 || mode == MiniGameInputMode) return;
        switch (mode)
        {
            case 0:
                MiniGameInputMode = 0;
                // Mode 0 also discards any latched input.
                _miniGameInput = default;
                break;
            case 1:
                // Mode 1 needs a started mini-game and otherwise returns without logging.
                if (MiniGame is not { Started: true } miniGame) return;
                MiniGameInputMode = 1;
                miniGame.Resume();
                break;
            case 3:
                MiniGameInputMode = 3;
                break;
            default:
                return;
        }
        Log($"mini-game: input mode {mode} (SetInputClass)");
    }

    /// <summary>Takes the mini-game's input; fire, accelerate and brake presses are kept until read.</summary>
    public void SetMiniGameInput(MiniGameInput input)
    {
        // Presses are OR-ed with the pending ones, so a press between reads is not lost; the other
        // fields are replaced.
        var fire = _miniGameInput.Fire || input.Fire;
        var accelerate = _miniGameInput.Accelerate || input.Accelerate;
        var brake = _miniGameInput.Brake || input.Brake;
        _miniGameInput = input;
        _miniGameInput.Fire = fire;
        _miniGameInput.Accelerate = accelerate;
        _miniGameInput.Brake = brake;
    }

    /// <summary>Loads the area's mini-game, if it has one that works.</summary>
    public MiniGameWorld? LoadMiniGame(GffStruct areRoot, LytFile layout)
    {
        var settings = AreMiniGame.Read(areRoot);
        if (settings is null) return null;
        var miniGame = new MiniGameWorld(this, settings);
        // MiniGame is set before Load runs, and reset to null if Load fails.
        MiniGame = miniGame;
        if (!miniGame.Load(layout))
        {
            Log("mini-game: no player or player track; the area has no working mini-game");
            MiniGame = null;
            return null;
        }
        // Create scripts run here when the module load event has already fired, or in
        // AfterModuleLoadEvent otherwise, whichever comes second.
        if (_moduleLoadFired) miniGame.RunCreateScripts();
        return miniGame;
    }

    private void AfterModuleLoadEvent()
    {
        // Set before the scripts run, so a mini-game loaded afterwards runs its own at once.
        _moduleLoadFired = true;
        MiniGame?.RunCreateScripts();
    }

    public void StartMiniGame()
    {
        var miniGame = MiniGame;
        if (miniGame is null) return;
        miniGame.Start();
        // An ongoing conversation that takes input starts the game in mode 3 rather than 1.
        MiniGameInputMode = ConversationTakesInput ? 3 : 1;
    }
}
