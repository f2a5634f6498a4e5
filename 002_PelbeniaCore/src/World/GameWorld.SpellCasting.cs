using System.Numerics;
using System.Text;
using Pelbenia.Core.Formats.Erf;
using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Game;
using Pelbenia.Core.World;
using Pelbenia.Core.Formats.Tlk;

namespace Pelbenia.Core.World;

/// <summary>
/// The authoritative world state for a headless session: the merged game data, the player's creature
/// and the runtime-only world. This part holds spell casting and the lightsaber throw's effects.
/// </summary>
public sealed partial class GameWorld
{
    /// <summary>Posts the lightsaber throw's departure visual onto <paramref name="to"/>, after the delay.</summary>
    private void PostSaberDeparture(GameObject to, GameObject from, CreatureObject thrower, long delayMs)
    {
        Effect departure = new(EffectTypes.Visual) { Creator = thrower.Id };
        departure.Ints[0] = 6000;
        departure.Objects[0] = from.Id;
        departure.Objects[1] = thrower.Id;
        PostApplyEffect(to, departure, EffectDuration.Temporary, delayMs, "the lightsaber throw's hit");
    }

    /// <summary>Posts the lightsaber throw's damage and its impact visual onto the target, after the delay.</summary>
    private void PostSaberArrival(GameObject target, CreatureObject thrower, int amount, long delayMs)
    {
        Effect damage = new(EffectTypes.Damage) { Creator = thrower.Id, Exposed = false };
        damage.Ints[0] = amount;
        damage.Ints[1] = 4096;
        damage.Ints[6] = 1;
        PostApplyEffect(target, damage, EffectDuration.Temporary, delayMs, "the lightsaber throw's hit");
        // The impact visual is posted with the same delay as the damage, so both land on the same
        // tick.
        Effect impact = new(EffectTypes.Visual) { Creator = thrower.Id };
        impact.Ints[0] = SaberThrowImpactVisual;
        impact.Objects[0] = thrower.Id;
        PostApplyEffect(target, impact, EffectDuration.Instant, delayMs, "the lightsaber throw's hit");
    }

    /// <summary>Applies the effect once the delay has passed, if the target still exists then.</summary>
    private void PostApplyEffect(GameObject target, Effect effect, EffectDuration duration, long delayMs, string what = "the lightsaber throw's hit")
    {
        // Only the id is captured. The object is looked up again when the delay ends, so a target
        // that is gone or destroyed by then gets nothing.
        uint id = target.Id;
        // The delay is given in milliseconds and converted to seconds; 1500 ms becomes 1.5 s.
        AfterHit(delayMs / 1000f, what, () =>
        {
            GameObject? current = Get(id);
            if (current != null && !current.Destroyed) ApplyEffect(current, effect, duration, 0f, false);
        });
    }

    private static void RemoveLightsaberThrow(CreatureObject thrower)
    {
        thrower.ThrowingSaber = false;
    }

    /// <summary>Orders a creature to cast a spell: from the first Jedi class slot that affords it, else from a
    /// ready special ability (slot 254); a cheat cast uses no slot at all (255).</summary>
    public bool OrderCastSpell(CreatureObject caster, int spell, GameObject? target, Vector3 point, bool cheat, int metaMagic = 0, int domainLevel = 0, int pathType = 0, bool instant = false)
    {
        if (!caster.Commandable) return false;
        // A cheat cast keeps slot 255 and caster level 255, and later pays nothing.
        int classSlot = 255;
        int casterLevel = 255;
        if (!cheat)
        {
            // A Jedi class slot is preferred over a ready special ability of the same spell.
            if (CastClassSlot(caster, spell) is int slot) classSlot = slot;
            else if (SpecialAbilityRules.HasReady(caster, spell))
            { classSlot = 254; casterLevel = SpecialAbilityRules.CasterLevel(caster, spell); }
            else
            {
                if (Trace) Log($"[trace] {caster}: can't cast spell {spell}: no Jedi class slot affords it and no special ability of it is ready");
                return false;
            }
        }
        AddCastSpellActions(caster, new SpellCast(spell, classSlot, target, point, false, pathType, instant, domainLevel, metaMagic, false, -1, casterLevel, false));
        return true;
    }

    /// <summary>The first Jedi class slot that affords the spell and knows it at some level, or null.</summary>
    public int? CastClassSlot(CreatureObject caster, int spell)
    {
        // Classes are tried in slot order, so the earliest qualifying slot wins.
        for (int slot = 0; slot < caster.Classes.Count; slot++)
        { int cls = caster.Classes[slot].Item1; if (LevelRules.IsJediClass(Data, cls) && CanAffordSpell(caster, spell, slot) && LevelRules.PowerLevel(Data, spell, cls) != null) return slot; }
        return null;
    }

    public bool CanAffordSpell(CreatureObject caster, int spell, int slot)
    {
        // The cost doesn't depend on the slot. Any slot in range affords a spell equally, so only
        // the Jedi class and the known power level tell the slots apart.
        return slot >= 0 && slot < caster.Classes.Count
            && ForcePowers.CanAffordSpell(this, caster, CastCost(caster, spell));
    }

    public int CastCost(CreatureObject caster, int spell)
    {
        return ForcePowers.ForceCost(this, caster, spell, IsPartyMember(caster));
    }

    /// <summary>Orders a "fake" cast: a creature schedules it like any cast, a placeable queues it.</summary>
    public void OrderFakeCast(GameObject caster, int spell, GameObject? target, Vector3 point, int pathType)
    {
        // Slot 0 is never charged for a fake cast, because BeginCast skips the cost check for
        // fakes and UpdateSpellCast skips EndOfConjuring.
        SpellCast cast = new(spell, 0, target, point, true, pathType, false, 0, 0, false, -1, 0, false);
        if (caster is CreatureObject creature) { AddCastSpellActions(creature, cast); }
        else if (caster is PlaceableObject placeable) { placeable.Actions.AddLast(new PlaceableCastAction(cast)); }
    }

    public bool OrderPlaceableCast(PlaceableObject caster, int spell, GameObject? target, Vector3 point, int pathType)
    {
        if (!caster.Commandable) return false;
        // Slot 255 means the placeable never pays, and its impact is posted with a cost of 0.
        caster.Actions.AddLast(new PlaceableCastAction(new SpellCast(spell, 255, target, point, false, pathType, false, 0, 0, false, -1, 0, false)));
        return true;
    }

    public void AddCastSpellActions(CreatureObject caster, SpellCast cast)
    {
        // The instant flag is only logged here. The cast is still scheduled like any other.
        if (cast.Instant) LogOnce("ActionCastSpell: bInstantSpell isn't built (no vanilla use): cast normally");
        // At most 4 actions are scheduled. A fifth cast is dropped, and only a trace line records
        // it.
        if (caster.ScheduledAttacks.Count < 4)
        { caster.ScheduledAttacks.Add(new ScheduledAttack(cast.Target ?? caster, null, null, null, -1, null, null, cast, false, null, false)); }
        else if (Trace) { Log($"[trace] {caster}: cast of spell {cast.Spell} dropped, {4} actions already scheduled"); }
        // Only the first pending target is kept while earlier casts are still scheduled.
        if (caster.AttemptedSpellTarget == null) caster.AttemptedSpellTarget = cast.Target;
        // Adds a combat-round action only when none is queued, so there is never more than one.
        if (!caster.Actions.Any(a => a is CombatRoundAction)) caster.Actions.AddLast(new CombatRoundAction());
        if (Trace) { Log($"[trace] {caster}: {(cast.Fake ? "fake " : "")}cast of spell {cast.Spell} scheduled (class slot {cast.ClassSlot}) at {Describe(cast.Target?.Id ?? Invalid)} ({cast.Point.X:0.00}, {cast.Point.Y:0.00}, {cast.Point.Z:0.00})"); }
    }

    /// <summary>A scheduled action's turn: decides whether the spell will happen at all — still affordable
    /// (or its special ability still ready), its target perceived and in the caster's area — and whether the
    /// caster has to move within the spell's range first. <c>true</c> = a CastSpellAction now owns the
    /// exchange; <c>false</c> = the attempt fell through.</summary>
    internal bool BeginCast(CreatureObject caster, ScheduledAttack scheduled)
    {
        SpellCast cast = scheduled.Cast!;
        // Both targets are cleared before any check, so a failed attempt leaves neither one set.
        caster.AttemptedSpellTarget = null;
        caster.SpellTarget = null;
        string? failure = null;
        Pelbenia.Core.Formats.TwoDA.TwoDATable spells = Data.Get2DA("spells");
        GameObject? target = cast.Target;
        // Slot 255 is a cast from no slot; slot 254 is a special ability.
        if (!cast.Fake && !cast.Spontaneous && cast.ClassSlot != 255)
        {
            if (cast.ClassSlot == 254) { if (!SpecialAbilityRules.HasReady(caster, cast.Spell)) failure = "no special ability of it is ready"; }
            else if (!CanAffordSpell(caster, cast.Spell, cast.ClassSlot)) failure = $"can't afford it ({caster.ForcePointsWithTemporary} FP, cost {CastCost(caster, cast.Spell)}, slot {cast.ClassSlot})";
        }
        // A non-party caster must perceive a creature target, and see it if it is invisible.
        if (failure == null && !cast.Fake && target is CreatureObject targetCreature
            && target != caster && !IsPartyMember(caster)
            && (!caster.Perception.TryGetValue(targetCreature.Id, out PerceptionState tracked)
                || (!tracked.Seen && tracked.Invisible))) failure =
            !caster.Perception.TryGetValue(targetCreature.Id, out _)
                ? $"{targetCreature} isn't perceived" : $"{targetCreature} is invisible";
        // A module or area is never a valid cast target.
        if (failure == null && target != null && (target.Destroyed || target.Kind is ObjectKind.Module or ObjectKind.Area || target.AreaId != caster.AreaId))
        { failure = $"its target {target} is gone or elsewhere"; }
        // The unsigned compare rejects negative spell ids along with ids past the last row. The
        // same holds at 208 and 489.
        if (failure == null && ((uint)cast.Spell >= (uint)spells.RowCount || !HasArea(caster) || !caster.Commandable))
        { failure = !caster.Commandable ? "uncommandable" : "no such spell, or no area"; }
        // Pelbenia's party heal may redirect the cast or skip it (planned in another part).
        PartyHealDecision hopDecision = failure != null ? default : PartyHealPlan(caster, cast);
        if (hopDecision.Skip) failure = "Pelbenia's party heal: the injured leader can't be reached, and no one injured is in the heal's reach";
        // A failed attempt reports to Stalls with true. A successful one reports false, but only
        // for a non-fake cast.
        if (failure != null) { if (Trace) Log($"[trace] {caster}: {(cast.Fake ? "fake " : "")}cast of spell {cast.Spell} not begun: {failure}"); Stalls.CastBegun(caster, target, cast.Spell, true); return false; }
        if (!cast.Fake) Stalls.CastBegun(caster, target, cast.Spell, false);
        Vector3 aim = target?.Position ?? cast.Point;
        // The spell's range plus the caster's and the target's personal spaces, less 10 cm each.
        float spellReach = ItemSpells.SpellRange(this, cast.Spell) + caster.CreaturePersonalSpace - 0.1f;
        if (target is CreatureObject targetRing) { spellReach += targetRing.CreaturePersonalSpace - 0.1f; }
        // Each AddFirst lands in front of the last one. The run order is therefore: move, move-to
        // check, face, then cast. The face and cast actions always run; the movers only run when
        // out of reach.
        caster.Actions.AddFirst(new CastSpellAction(cast));
        caster.Actions.AddFirst(new FaceTowardAction(aim, target) { GroupRequest = ActionQueue.JoinLastGroup });
        // Squared distances are compared, so no square root is needed.
        if (Vector3.DistanceSquared(caster.Position, aim) > spellReach * spellReach)
        {
            // One CastReach instance is shared by all the movers of this approach.
            CastReach reach = new(true);
            if (target != null)
            { caster.Actions.AddFirst(new MoveToObjectAction(target, true, spellReach, null) { GroupRequest = ActionQueue.JoinLastGroup, ExactRange = true, CastApproach = true, RepushedSlots = (0, 1), CastReach = reach }); }
            else { caster.Actions.AddFirst(new MoveToPointCheckAction(aim, caster.AreaId, true, spellReach, true, true) { GroupRequest = ActionQueue.JoinLastGroup, CastReach = reach }); }
            caster.Actions.AddFirst(new MoveAction(aim, true, spellReach, target, null, null, false, false) { GroupRequest = ActionQueue.JoinLastGroup, CastApproach = true, CastReach = reach });
            CastClosingStatus(caster, Vector3.DistanceSquared(caster.Position, aim));
        }
        else if (hopDecision.Approach != null)
        { caster.Actions.AddFirst(new PartyHealApproachAction(hopDecision.Approach, hopDecision.Chase) { GroupRequest = ActionQueue.JoinLastGroup }); }
        // With no target, the area itself stands as the attempted target.
        caster.AttemptedSpellTarget = target ?? Area;
        return true;
    }

    /// <summary>Whether the object is in the current area.</summary>
    private bool HasArea(GameObject obj) { GameObject? area = Area; return area != null && obj.AreaId == area.Id; }

    /// <summary>The item-restriction bits of the creature's equipped items, by their base item's type.</summary>
    public int EquippedItemMask(CreatureObject creature)
    {
        int mask = 0;
        var baseItems = Data.Get2DA("baseitems");
        for (int slot = 0; slot < 18; slot++)
        {
            ItemObject? item = creature.Equipment.GetValueOrDefault(slot);
            if (item == null || item.Destroyed) continue;
            // The bits are ORed across all slots. For example, item types 31 and 33 together give
            // 1 | 4 = 5. Types 39 to 41 all share one bit.
            mask |= baseItems.GetInt(item.BaseItem, "itemtype") switch
            { 31 => 1, 32 => 2, 33 => 4, 34 => 8, 35 => 16, 36 => 32, 39 or 40 or 41 => ForfeitNoLightsaber, _ => 0 };
        }
        return mask;
    }

    private string? CastFailure(CreatureObject caster, SpellCast cast)
    {
        if (caster.IsDead || IsDowned(caster)) return "the caster is dead or downed";
        Pelbenia.Core.Formats.TwoDA.TwoDATable spells = Data.Get2DA("spells");
        if ((uint)cast.Spell >= (uint)spells.RowCount) return "no such spell";
        // A spell forbidden by an equipped item, or needing one that isn't equipped.
        int itemMask = EquippedItemMask(caster);
        int forbidMask = spells.GetInt(cast.Spell, "forbiditemmask") ?? 0;
        // Any overlap between the forbid mask and the equipped bits fails the cast.
        if ((forbidMask & itemMask) != 0) return $"forbidden by an equipped item (mask 0x{forbidMask:x} & 0x{itemMask:x})";
        int requireMask = spells.GetInt(cast.Spell, "requireitemmask") ?? 0;
        // A requirement of 0 asks for nothing. Otherwise any one required bit is enough: a
        // required 0x6 with an equipped 0x4 passes.
        if (requireMask != 0 && (requireMask & itemMask) == 0) return $"a required item isn't equipped (mask 0x{requireMask:x})";
        if (cast.Target != null && cast.Target.Destroyed) return "the target is gone";
        if (cast.Target is CreatureObject targetCreature)
        { if (targetCreature.IsDead || IsDowned(targetCreature)) return "the target is dead or downed"; }
        return null;
    }

    /// <summary>The conjure-phase animation id for a spell's cast animation.</summary>
    public static int ConjureAnimationId(string castAnim) => castAnim switch
    { "dark" => 10016, "up" => 11000, "throw" => 10162, _ => 10015 };

    /// <summary>The cast-phase animation id for a spell's cast animation; null for "jump" and "monster".</summary>
    public static int? CastAnimationId(string castAnim) => castAnim switch
    {
        "dark" => 10018, "self" => 10017, "up" => 10019, "area" => 10020,
        "jump" or "monster" => null,
        "fury" => FuryCastAnimationId,
        "crush" => CrushCastAnimationId,
        "monsterfury" => MonsterFuryCastAnimationId,
        _ => OtherCastAnimationId,
    };

    /// <summary>The cast animation for this caster: the force fury, force crush and monster fury clips fall
    /// back to the "other" clip when the caster has no animation row for them.</summary>
    private int? CastAnimationIdOn(CreatureObject caster, string castAnim)
    {
        int? id = CastAnimationId(castAnim);
        // Only the fury, crush and monster-fury ids can fall back. Any of them is non-null, so
        // reading Value is sound here.
        bool special = id is MonsterFuryCastAnimationId or FuryCastAnimationId or CrushCastAnimationId;
        if (!special || CombatRules.AnimationRow(this, caster, id!.Value) != null) return id;
        return OtherCastAnimationId;
    }

    /// <summary>Every cast clip loops except the force fury and force crush ones.</summary>
    private static bool CastClipLoops(int id) => id is not (FuryCastAnimationId or CrushCastAnimationId);

    /// <summary>Spells whose cast doesn't end the caster's stealth.</summary>
    public static bool KeepsStealth(int spell) => spell is 181 or 182 or 184 or 200 or 201 or 269;

    /// <summary>A cast action's tick: conjure, then cast (paying and sending the cast once), then catch.
    /// <c>true</c> = the action is over.</summary>
    internal bool UpdateSpellCast(CastSpellAction action, CreatureObject caster, float dt)
    {
        SpellCast cast = action.Cast;
        bool first = !action.Started;
        if (first && action.ResumeMs is float resumeMs)
        {
            action.GridTicks(this);
            // Moves the start back by the time already spent, so the elapsed time picks up where
            // the cast stopped. For example, resuming at 1500 ms puts the start 1.5 s earlier, and
            // this tick reads 1500 ms.
            action.StartTime -= resumeMs / 1000d;
            action.ResumeMs = null;
            // Restores the paid flag, so EndOfConjuring doesn't charge the Force Points a second
            // time for a resumed cast.
            if (action.Paid) caster.ForcePointsPaid = true;
            Log($"[combat] {caster} resumes its cast of spell {cast.Spell} at {resumeMs:0} ms (cost {(action.Paid ? "paid" : "not paid yet")}{(action.Sent ? ", cast sent" : "")})");
        }
        action.ElapsedMs = action.GridElapsedMs(this);
        SetPartyStatus(caster, EngagedStrRef);
        // Rechecked on every tick, so a caster or target that dies or is downed mid-cast ends the
        // action.
        string? failure = CastFailure(caster, cast);
        if (failure != null)
        {
            if (Trace) Log($"[trace] {caster}: {(cast.Fake ? "fake " : "")}cast of spell {cast.Spell} fails at {action.ElapsedMs:0} ms: {failure}");
            FlushScheduledEquips(caster);
            caster.ForcePointsPaid = false;
            return true;
        }
        Pelbenia.Core.Formats.TwoDA.TwoDATable spells = Data.Get2DA("spells");
        if (first)
        {
            // Lower-cased so the clip switches match regardless of case. A missing value becomes
            // "" and falls through to the default clips.
            action.Anim = (spells.GetString(cast.Spell, "castanim") ?? "").ToLowerInvariant();
            action.ConjureMs = spells.GetInt(cast.Spell, "conjtime") ?? 0;
            action.CastMs = spells.GetInt(cast.Spell, "casttime") ?? 0;
            action.CatchMs = spells.GetInt(cast.Spell, "catchtime") ?? 0;
            caster.Motion = CreatureMotion.Idle;
            // Reset at the start so an earlier cast's cost doesn't carry into this one.
            caster.LastSpellForceCost = 0;
            Log($"[combat] {caster} {(cast.Fake ? "fake-casts" : "casts")} spell {cast.Spell} ({spells.GetString(cast.Spell, "label")}) at {cast.Target?.ToString() ?? $"({cast.Point.X:0.00}, {cast.Point.Y:0.00}, {cast.Point.Z:0.00})"}: {action.ConjureMs:0}/{action.CastMs:0}/{action.CatchMs:0} ms");
        }
        GameObject? target = cast.Target;
        if (target == null)
        {
            Vector3 toPoint = cast.Point - caster.Position;
            // The facing only turns when the point is more than 1 mm away horizontally (1e-6 is
            // 0.001 squared). Height is ignored, and a zero vector never sets the facing.
            if (toPoint.X * toPoint.X + toPoint.Y * toPoint.Y > 1e-06f) caster.Facing = GameGeometry.FacingOf(toPoint);
        }
        caster.SpellTarget = target ?? Area;
        // Stealth isn't ended by a fake cast, by a stealth-keeping spell, or during dialog.
        if (!cast.Fake && !KeepsStealth(cast.Spell) && !DialogState) EndStealth(caster, false);
        // For example, conjure 500 ms, cast 1000 ms and catch 500 ms give a total of 2000 ms.
        float total = action.ConjureMs + action.CastMs + action.CatchMs;
        CastRound(caster, cast, total);
        float elapsed = action.ElapsedMs;
        if (elapsed < action.ConjureMs)
        {
            int conjureClip = ConjureAnimationId(action.Anim);
            // The clip is only played when it changes, so it isn't restarted on every tick.
            if (action.ClipId != conjureClip) PlayCastClip(action, caster, conjureClip, false);
            return false;
        }
        if (action.ConjureEndPending)
        {
            // A fake cast skips EndOfConjuring entirely. It pays nothing, has no entangle check,
            // and keeps the action's preset flight time.
            if (!cast.Fake && !EndOfConjuring(action, caster)) return true;
            action.ConjureEndPending = action.SavedConjureEndPending ?? caster.Round.Engaged;
            action.SavedConjureEndPending = null;
        }
        // The cast phase holds until the cast has been sent, even past its time. Every cast
        // therefore sends its feedback and impact exactly once before the catch phase starts.
        if (elapsed < action.ConjureMs + action.CastMs || !action.Sent)
        {
            if (CastAnimationIdOn(caster, action.Anim) is int castClip && action.ClipId != castClip)
                PlayCastClip(action, caster, castClip, CastClipLoops(castClip));
            if (!action.Sent)
            {
                action.Sent = true;
                if (cast.Fake) PlayCastSound(caster, cast.Spell);
                else { caster.Round.AttacksStarted++; SendSpellCastAndFeedback(caster, cast, action.FlightMs); }
            }
            return false;
        }
        // Cleared once the cast phase is over, so the caster's next cast pays again.
        caster.ForcePointsPaid = false;
        if (elapsed >= total)
        {
            // The end time is snapped up to the frame grid. A total that falls between ticks ends
            // on the next tick.
            action.EndTime = action.StartTime + ReferenceFrameGrid.Seconds(ReferenceFrameGrid.TicksAtLeast((long)total));
            SetServerIdle(caster, false);
            if (!caster.IsDead) caster.PlayAnimation(null, true, false, 1f, null, null, true, ShowsOtherThanCastClip(action, caster), false);
            return true;
        }
        PlayCastClip(action, caster, CatchAnimationId, false);
        if (Trace) Log($"[trace] {caster}: cast of spell {cast.Spell} ends as its catch phase starts at {elapsed:0} ms");
        return true;
    }

    /// <summary>The end of the conjure phase: pays the Force Points (or uses up the special ability), checks
    /// that the caster isn't entangled, and works out the projectile's flight time. <c>false</c> = the cast
    /// ends here.</summary>
    private bool EndOfConjuring(CastSpellAction action, CreatureObject caster)
    {
        SpellCast cast = action.Cast;
        if (!HasArea(caster)) return false;
        // Slot 255 never pays. ForcePointsPaid stops a second charge within the same cast.
        if (cast.ClassSlot != 255 && !caster.ForcePointsPaid)
        {
            if (cast.ClassSlot != 254)
            {
                int cost = CastCost(caster, cast.Spell);
                int before = caster.CurrentForcePoints;
                int temporaryBefore = caster.TemporaryForcePoints;
                int fromHitPoints = ForcePowers.SpendForcePoints(this, caster, cost);
                Log(string.Concat($"[combat] {caster} spends {cost} FP on spell {cast.Spell}: {before} → {caster.CurrentForcePoints}",
                    temporaryBefore != caster.TemporaryForcePoints ? $" (temporary pool {temporaryBefore} → {caster.TemporaryForcePoints})" : "",
                    fromHitPoints > 0 ? $" (Force Body: {fromHitPoints} of it from hit points, {caster.CurrentHitPoints} HP left)" : ""));
                if (EventHooked("ForcePointsSpent"))
                    RaiseModEvent("ForcePointsSpent", new RuleInputs().Object("creature", caster.Id).Int("spell", cast.Spell).Int("cost", cost).Int("hitPoints", fromHitPoints));
            }
            else if (!cast.Spontaneous)
            {
                bool marked = SpecialAbilityRules.MarkUsed(caster, cast.Spell, cast.CasterLevel);
                Log($"[combat] {caster} uses special ability {cast.Spell} (caster level {cast.CasterLevel}){(marked ? "" : ": no entry of that level was ready")}");
            }
            caster.ForcePointsPaid = true;
        }
        // Kept on the action so a resumed cast knows whether its cost was already paid.
        action.Paid = caster.ForcePointsPaid;
        // Payment happens above this check, so an entangled caster has already paid when its cast
        // is stopped here.
        if (HasEffect(caster, EffectTypes.Entangle))
        {
            Log($"[combat] {caster}'s cast of spell {cast.Spell} is interrupted: entangled");
            caster.ForcePointsPaid = false;
            caster.SpellTarget = null;
            SetServerIdle(caster, false);
            if (!caster.IsDead) caster.PlayAnimation(null, true, false, 1f, null, null, true, ShowsOtherThanCastClip(action, caster), false);
            SendFeedback(caster, Data.Tlk.GetString(0u), false);
            return false;
        }
        caster.SpellClassSlot = cast.ClassSlot;
        Vector3 impact = cast.Target?.Position ?? cast.Point;
        // The flight time is worked out from the distance at the end of the conjure phase, not
        // from the distance when the cast was ordered.
        action.FlightMs = ItemSpells.SpellFlightTimeMs(this, cast.Spell, Vector3.Distance(caster.Position, impact));
        return true;
    }

    /// <summary>Plays a cast clip and records it on the action; a one-shot clip is queued instead while a
    /// stationary one-shot is still playing.</summary>
    private void PlayCastClip(CastSpellAction action, CreatureObject caster, int id, bool loop)
    {
        bool showsOther = ShowsOtherThanCastClip(action, caster);
        action.ClipId = id;
        action.ClipLoops = loop;
        string? clip = CombatRules.Clip(this, caster, id);
        if (clip != null)
        {
            // Rather than cut short a stationary one-shot that is still playing, a non-looping
            // cast clip is queued behind it.
            if (!loop && showsOther && IsCreatureFireForget(caster, id) && caster.StationaryOneShotPlaying(this))
            {
                caster.ServerAnimation = id;
                QueueOneShot(caster, clip, id, false, false);
                return;
            }
            caster.PlayAnimation(clip, loop, false, 1f, null, id, true, showsOther, false);
        }
        NoteCastClip(caster, id, action.Cast.Spell);
    }

    /// <summary>Whether the caster shows an animation other than the action's current cast clip.</summary>
    private static bool ShowsOtherThanCastClip(CastSpellAction action, CreatureObject caster) =>
        caster.AnimationId is not int current || current != action.ClipId;

    /// <summary>Replays the current cast's looping clip, if there is one.</summary>
    internal bool ReturnToCastLoop(CreatureObject creature)
    {
        string? clip = CastLoopClip(creature);
        if (clip == null) return false;
        // The cast works because CastLoopClip is only non-null when the first action is a
        // CastSpellAction.
        creature.PlayAnimation(clip, true, false, 1f, null, ((CastSpellAction)creature.Actions.First!.Value).ClipId, true, false, true);
        return true;
    }

    /// <summary>The looping clip the current cast's action plays, or null.</summary>
    public string? CastLoopClip(CreatureObject creature) =>
        (creature.Actions.First?.Value as CastSpellAction) is { ClipLoops: true, ClipId: int id }
            ? CombatRules.Clip(this, creature, id) : null;

    private void CastRound(CreatureObject caster, SpellCast cast, float total)
    {
        CombatRound round = caster.Round;
        CreatureObject? targetCreature = cast.Target as CreatureObject;
        // A self-targeted cast engages no one.
        CreatureObject? engager = targetCreature == caster ? null : targetCreature;
        if (!round.Started)
        {
            bool engaged = engager != null && Engageable(caster, engager);
            bool casterMaster = engaged && BecomesMaster(caster, engager!);
            StartRound(caster, cast.Target ?? caster, engaged, casterMaster, false, 0);
            MarkCastRound(caster, cast.Spell, cast.Fake);
            Pause(round, caster, total, false);
            ShrinkRound(round, total, false);
            round.ActionUnderway = true;
            if (engaged && !cast.Fake)   // a fake cast doesn't engage the target
            {
                // The target's round is started with the master role reversed.
                StartRound(engager!, caster, true, !casterMaster, false, 0);
                Pause(engager!.Round, engager, total, false);
                ShrinkRound(engager.Round, total, false);
            }
        }
        else if (!round.Paused && round.AttacksStarted == 0)
        {
            // A new, non-attack action by an idle creature: pause for the action's own duration.
            MarkCastRound(caster, cast.Spell, cast.Fake);
            Pause(round, caster, total, false);
            ShrinkRound(round, total, false);
            round.ActionUnderway = true;
            if (round.Engaged && engager != null)
            { Pause(engager.Round, engager, total, false); ShrinkRound(engager.Round, total, false); }
        }
    }

    /// <summary>After the cast — real, or a "fake" one: the cast's feedback message, the projectile
    /// broadcast when the spell launches one, the cast sound, and the impact posted by
    /// <see cref="PostSpellImpact"/>.</summary>
    private void SendSpellCastAndFeedback(CreatureObject caster, SpellCast cast, int flightMs)
    {
        // An instant cast sends no "uses" line.
        if (!cast.Instant) CastFeedback(caster, cast.Spell, null);
        Pelbenia.Core.Formats.TwoDA.TwoDATable spells = Data.Get2DA("spells");
        GameObject? target = cast.Target;
        Vector3 impact = target?.Position ?? cast.Point;
        // A projectile needs both a non-zero proj value and a non-empty model.
        if ((spells.GetInt(cast.Spell, "proj") ?? 0) != 0 && spells.GetString(cast.Spell, "projmodel") is { Length: > 0 } projectile)
        { ProjectileLaunched?.Invoke(new ProjectileLaunched(caster, cast.Spell, projectile.ToLowerInvariant(), ItemSpells.ProjectileType(spells.GetString(cast.Spell, "projtype")), ItemSpells.SpawnPoint(spells.GetString(cast.Spell, "projspwnpoint")), impact, flightMs / 1000f)); }
        PlayCastSound(caster, cast.Spell);
        // An instant cast carries no Force cost into the impact.
        int castCost = cast.Instant ? 0 : ForcePowers.FinalForceCost(this, caster, cast.Spell);
        PostSpellImpact(caster, cast.Spell, target, cast.Point, null, flightMs / 1000f, null, castCost);
    }

    /// <summary>The "uses" line (StrRef 32292) for a cast, followed by the Force Points line when the cast
    /// costs any, sent to the combat log when the caster is in the area, the player leads the party and the
    /// caster is within combat-log range of the player.</summary>
    public void CastFeedback(CreatureObject caster, int spell, ItemObject? item)
    {
        // Invariant formatting keeps the digits free of local culture settings.
        static string N(int n) => n.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // Nothing is sent unless the player leads the party and the caster is in the area and
        // within combat-log range.
        if (!HasArea(caster) || Player == null || Leader != Player || Vector3.DistanceSquared(Player.Position, caster.Position) > CombatLogRangeSquared) return;
        string powerName = item?.Name ?? AbilityText.PowerName(Data, spell);
        string line = Data.Tlk.GetString(UsesStrRef)
            .Replace("<CUSTOM0>", caster.Name, StringComparison.Ordinal).Replace("<CUSTOM1>", powerName, StringComparison.Ordinal);
        // A cast from an item costs no Force Points.
        int cost = item == null ? CastCost(caster, spell) : 0;
        // The cost, its base, and the signed alignment adjustment.
        if (cost != 0) { int baseCost = ForcePowers.BaseForcePoints(Data, spell); line += " " + Data.Tlk.GetString(ForcePointsSpentStrRef) + (cost >= baseCost ? $" {N(cost)} ({N(baseCost)} + {N(cost - baseCost)} " : $" {N(cost)} ({N(baseCost)} - {N(baseCost - cost)} ") + Data.Tlk.GetString(AlignmentAdjustmentStrRef) + ")"; }
        CombatFeedback(line, true);
    }

    /// <summary>A placeable's cast — its turn on the queue (there is no movement).</summary>
    internal void RunPlaceableCast(GameObject caster, SpellCast cast)
    {
        Pelbenia.Core.Formats.TwoDA.TwoDATable spells = Data.Get2DA("spells");
        if ((uint)cast.Spell >= (uint)spells.RowCount) return;
        // A destroyed target no longer gives the impact position, and the cast point is used
        // instead.
        GameObject? target = cast.Target is { Destroyed: false } t ? t : null;
        Vector3 impact = target?.Position ?? cast.Point;
        int flightMs = ItemSpells.SpellFlightTimeMs(this, cast.Spell, Vector3.Distance(caster.Position, impact));
        Log($"[combat] {caster} {(cast.Fake ? "fake-casts" : "casts")} spell {cast.Spell} at {cast.Target?.ToString() ?? $"({impact.X:0.00}, {impact.Y:0.00}, {impact.Z:0.00})"}");
        PlayCastSound(caster, cast.Spell);
        caster.LastSpellForceCost = 0;
        if (cast.Fake) return;                 // a fake cast: no impact, and no effects applied
        PostSpellImpact(caster, cast.Spell, cast.Target, cast.Point, null, flightMs / 1000f, null, 0);
    }

    internal Pelbenia.Core.Scripting.ScriptRunBudget ScriptBudget => _scriptBudget;

    public int RunScriptVar { get; set; }
}
