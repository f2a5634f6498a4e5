/*
 * Orders, checks and runs spell casts for creatures and placeables. An order picks a class slot (a
 * Jedi class slot, 254 for a ready special ability, 255 for a cheat or placeable cast) and builds
 * a SpellCast. For a creature, the cast joins the combat round's scheduled attacks, with a
 * CombatRoundAction to run them. BeginCast checks a scheduled cast and pushes the approach, turn
 * and CastSpellAction onto the front of the queue. UpdateSpellCast then steps that action through
 * conjure, cast and catch phases timed from the spells 2DA, paying at the end of conjuring, with
 * the caster's ForcePointsPaid flag making sure each cast pays once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Scripting;

namespace Pelbenia.Core.World;

public sealed partial class GameWorld
{
    /// <summary>Orders <paramref name="caster"/> to cast <paramref name="spell"/>: from a Jedi class
    /// slot that affords it, else from a ready special ability; a cheat cast needs neither.</summary>
    public bool OrderCastSpell(CreatureObject caster, int spell, GameObject? target, Vector3 point, bool cheat, int metaMagic = 0, int domainLevel = 0, int pathType = 0, bool instant = false)
    {
        // An uncommandable caster refuses the order and nothing is scheduled.
        if (!caster.Commandable)
        {
            return false;
        }
        // 255 is the no-slot marker: BeginCast skips its affordability check and EndOfConjuring
        // charges nothing for it, so a cheat cast keeps 255 and is free. casterLevel stays 255
        // unless a special ability supplies its own level.
        int classSlot = 255;
        int casterLevel = 255;
        if (!cheat)
        {
            // A Jedi class slot wins over a special ability when both could cast the spell.
            if (CastClassSlot(caster, spell) is int slot)
            {
                classSlot = slot;
            }
            else if (SpecialAbilityRules.HasReady(caster, spell))
            {
                // 254 marks a special-ability cast: BeginCast checks again that the ability is
                // ready, and EndOfConjuring marks it used at this caster level instead of spending
                // Force points.
                classSlot = 254;
                casterLevel = SpecialAbilityRules.CasterLevel(caster, spell);
            }
            else
            {
                if (Trace)
                {
                    Log($"[trace] {caster}: can't cast spell {spell}: no Jedi class slot affords it and no special ability of it is ready");
                }
                return false;
            }
        }
        AddCastSpellActions(caster, new SpellCast(spell, classSlot, target, point, false, pathType, instant, domainLevel, metaMagic, false, -1, casterLevel, false));
        // True means the cast was handed to AddCastSpellActions, even if that drops it because
        // four actions are already scheduled.
        return true;
    }

    /// <summary>The first of <paramref name="caster"/>'s Jedi class slots that affords the spell
    /// and has a power level for it.</summary>
    public int? CastClassSlot(CreatureObject caster, int spell)
    {
        // Slots are tried in class order and the first one that qualifies is returned; a creature
        // with no classes, or with no qualifying slot, gets null.
        for (int slot = 0; slot < caster.Classes.Count; slot++)
        {
            int classId = caster.Classes[slot].Item1;
            // CastCost doesn't depend on the slot, so affordability is the same for every valid
            // slot; what tells the slots apart is whether the class is a Jedi class and whether it
            // has a power level for the spell.
            if (LevelRules.IsJediClass(Data, classId) && CanAffordSpell(caster, spell, slot)
                && LevelRules.PowerLevel(Data, spell, classId).HasValue)
            {
                return slot;
            }
        }
        return null;
    }

    /// <summary>
    /// A negative or out-of-range slot is unaffordable before any cost is computed.
    /// </summary>
    public bool CanAffordSpell(CreatureObject caster, int spell, int slot) =>
        slot >= 0 && slot < caster.Classes.Count && ForcePowers.CanAffordSpell(this, caster, CastCost(caster, spell));

    /// <summary>
    /// The cost rule is told whether the caster is a party member.
    /// </summary>
    public int CastCost(CreatureObject caster, int spell) =>
        ForcePowers.ForceCost(this, caster, spell, IsPartyMember(caster));

    /// <summary>A cast that only looks like one: a creature schedules it, a placeable queues it.</summary>
    public void OrderFakeCast(GameObject caster, int spell, GameObject? target, Vector3 point, int pathType)
    {
        // A fake cast has its fake flag set and class slot 0. BeginCast skips the cost and
        // perception checks for it, and UpdateSpellCast only plays its sound instead of sending
        // it.
        SpellCast cast = new SpellCast(spell, 0, target, point, true, pathType, false, 0, 0, false, -1, 0, false);
        // Callers of any other object kind get no cast and no error.
        if (caster is CreatureObject creature)
        {
            AddCastSpellActions(creature, cast);
        }
        else if (caster is PlaceableObject placeable)
        {
            placeable.Actions.AddLast(new PlaceableCastAction(cast));
        }
    }

    public bool OrderPlaceableCast(PlaceableObject caster, int spell, GameObject? target, Vector3 point, int pathType)
    {
        if (!caster.Commandable)
        {
            return false;
        }
        // Slot 255 means the placeable pays no cost; the cast is appended, so it runs after
        // whatever the placeable already has queued.
        caster.Actions.AddLast(new PlaceableCastAction(new SpellCast(spell, 255, target, point, false, pathType, false, 0, 0, false, -1, 0, false)));
        return true;
    }

    /// <summary>Schedules the cast on the caster's combat round (at most four scheduled actions)
    /// and makes sure a combat round action runs it.</summary>
    public void AddCastSpellActions(CreatureObject caster, SpellCast cast)
    {
        // The instant flag is only logged here and the cast is scheduled as usual;
        // SendSpellCastAndFeedback still skips the log line and posts a zero cost for an instant
        // cast.
        if (cast.Instant)
        {
            LogOnce("ActionCastSpell: bInstantSpell isn't built (no vanilla use): cast normally");
        }
        // Four scheduled entries at most: any further cast is dropped, and the drop is logged only
        // when tracing.
        if (caster.ScheduledAttacks.Count < 4)
        {
            // A point cast is scheduled against the caster itself, so the entry always has an
            // object.
            caster.ScheduledAttacks.Add(new ScheduledAttack(cast.Target ?? caster, null, null, null, -1, null, null, cast, false, null));
        }
        else if (Trace)
        {
            Log($"[trace] {caster}: cast of spell {cast.Spell} dropped, 4 actions already scheduled");
        }
        // Only an empty attempted target is filled in, so an earlier pending one is kept.
        caster.AttemptedSpellTarget ??= cast.Target;
        // A single CombatRoundAction runs all scheduled entries, so one is added only when none is
        // queued.
        if (!caster.Actions.Any(action => action is CombatRoundAction))
        {
            caster.Actions.AddLast(new CombatRoundAction());
        }
        if (Trace)
        {
            Log($"[trace] {caster}: {(cast.Fake ? "fake " : "")}cast of spell {cast.Spell} scheduled (class slot {cast.ClassSlot}) at {Describe(cast.Target?.Id ?? 0x7F000000u)} ({cast.Point.X:0.00}, {cast.Point.Y:0.00}, {cast.Point.Z:0.00})");
        }
    }

    /// <summary>Starts a scheduled cast: checks it can go ahead, then queues the cast, the turn
    /// towards the target and, out of range, the approach (or the party heal's approach).</summary>
    internal bool BeginCast(CreatureObject caster, ScheduledAttack scheduled)
    {
        SpellCast cast = scheduled.Cast;
        // Both targets are cleared first; a failed begin leaves them unset, and a successful one
        // sets the attempted target again at the end.
        caster.AttemptedSpellTarget = null;
        caster.SpellTarget = null;
        string? reason = null;
        TwoDATable spells = Data.Get2DA("spells");
        GameObject? target = cast.Target;
        // Cost and readiness are checked again when the cast begins, against the caster's points
        // and abilities at that moment rather than at ordering time; slot 255, fake and
        // spontaneous casts skip this.
        if (!cast.Fake && !cast.Spontaneous && cast.ClassSlot != 255)
        {
            if (cast.ClassSlot == 254)
            {
                if (!SpecialAbilityRules.HasReady(caster, cast.Spell))
                {
                    reason = "no special ability of it is ready";
                }
            }
            else if (!CanAffordSpell(caster, cast.Spell, cast.ClassSlot))
            {
                reason = $"can't afford it ({caster.ForcePointsWithTemporary} FP, cost {CastCost(caster, cast.Spell)}, slot {cast.ClassSlot})";
            }
        }
        // Only a caster outside the party, aiming at another creature, needs to perceive its
        // target; party members and self-targets skip this.
        if (reason == null && !cast.Fake && target is CreatureObject creature && creature != caster && !IsPartyMember(caster))
        {
            if (!caster.Perception.TryGetValue(creature.Id, out var perception))
            {
                reason = $"{creature} isn't perceived";
            }
            else if (!perception.Seen && perception.Invisible)
            {
                reason = $"{creature} is invisible";
            }
        }
        // A destroyed target, a module or area object used as a target, or a target in another
        // area all stop the cast.
        if (reason == null && target != null
            && (target.Destroyed || target.Kind is ObjectKind.Module or ObjectKind.Area || target.AreaId != caster.AreaId))
        {
            reason = $"its target {target} is gone or elsewhere";
        }
        // The spell must be a row of the spells 2DA and the caster must be in the current area;
        // when several checks fail, the reason reports being uncommandable first.
        if (reason == null && (cast.Spell < 0 || cast.Spell >= spells.RowCount || !HasArea(caster) || !caster.Commandable))
        {
            reason = !caster.Commandable ? "uncommandable" : "no such spell, or no area";
        }
        // The party heal plan is consulted only when every other check passed; the default
        // decision neither skips nor approaches.
        PartyHealDecision heal = reason != null ? default : PartyHealPlan(caster, cast);
        if (heal.Skip)
        {
            reason = "Pelbenia's party heal: the injured leader can't be reached, and no one injured is in the heal's reach";
        }
        if (reason != null)
        {
            if (Trace)
            {
                Log($"[trace] {caster}: {(cast.Fake ? "fake " : "")}cast of spell {cast.Spell} not begun: {reason}");
            }
            // Stalls hears of every failed begin, fake or real, but of successful begins only for
            // real casts.
            Stalls.CastBegun(caster, target, cast.Spell, true);
            return false;
        }
        if (!cast.Fake)
        {
            Stalls.CastBegun(caster, target, cast.Spell, false);
        }
        Vector3 aim = target?.Position ?? cast.Point;
        // Range reaches surface to surface. For example, a spell range of 10 with personal spaces
        // of 0.5 (caster) and 0.4 (target) gives 10 + 0.5 − 0.1 + 0.4 − 0.1 = 10.7.
        float range = ItemSpells.SpellRange(this, cast.Spell) + caster.CreaturePersonalSpace - 0.1f;
        if (target is CreatureObject targetCreature)
        {
            range += targetCreature.CreaturePersonalSpace - 0.1f;
        }
        // Each AddFirst goes in front of the last, so the queue ends up as move, then the object
        // or point approach, then the turn, then the cast.
        caster.Actions.AddFirst(new CastSpellAction(cast));
        caster.Actions.AddFirst(new FaceTowardAction(aim, target) { GroupRequest = 65534 });
        // Squared distances are compared, so no square root is taken.
        if (Vector3.DistanceSquared(caster.Position, aim) > range * range)
        {
            // A single CastReach is shared by the two move actions queued for this approach.
            CastReach reach = new CastReach(true);
            if (target != null)
            {
                caster.Actions.AddFirst(new MoveToObjectAction(target, true, range, null)
                {
                    GroupRequest = 65534, ExactRange = true, CastApproach = true, RepushedSlots = (0, 1), CastReach = reach,
                });
            }
            else
            {
                caster.Actions.AddFirst(new MoveToPointCheckAction(aim, caster.AreaId, true, range, true, true) { GroupRequest = 65534, CastReach = reach });
            }
            caster.Actions.AddFirst(new MoveAction(aim, true, range, target, null, null, false, false) { GroupRequest = 65534, CastApproach = true, CastReach = reach });
            CastClosingStatus(caster, Vector3.DistanceSquared(caster.Position, aim));
        }
        else if (heal.Approach is { } injured)
        {
            caster.Actions.AddFirst(new PartyHealApproachAction(injured, heal.Chase) { GroupRequest = 65534 });
        }
        // A point cast records the area as its attempted target.
        caster.AttemptedSpellTarget = target ?? Area;
        return true;
    }

    /// <summary>
    /// False when there is no current area or the object is in a different one.
    /// </summary>
    private bool HasArea(GameObject obj) => Area is { } area && obj.AreaId == area.Id;

    /// <summary>The item-type mask of what <paramref name="creature"/> has equipped, for the
    /// spells' forbid / require item masks.</summary>
    public int EquippedItemMask(CreatureObject creature)
    {
        int mask = 0;
        TwoDATable baseItems = Data.Get2DA("baseitems");
        // All 18 equipment slots are checked; an empty slot or a destroyed item adds nothing.
        for (int slot = 0; slot < 18; slot++)
        {
            ItemObject? item = creature.Equipment.GetValueOrDefault(slot);
            if (item != null && !item.Destroyed)
            {
                // Each itemtype value maps to one bit, and 39, 40 and 41 share bit 64. Unmapped
                // types and rows without the column add 0. For example, items of types 31 and 40
                // give 1 | 64 = 65.
                mask |= baseItems.GetInt(item.BaseItem, "itemtype").GetValueOrDefault() switch
                {
                    31 => 1,
                    32 => 2,
                    33 => 4,
                    34 => 8,
                    35 => 16,
                    36 => 32,
                    39 or 40 or 41 => 64,
                    _ => 0,
                };
            }
        }
        return mask;
    }

    /// <summary>Why the cast can't go on, or null.</summary>
    private string? CastFailure(CreatureObject caster, SpellCast cast)
    {
        // UpdateSpellCast calls this on every update, so a caster or target that dies or goes down
        // mid-cast ends the cast.
        if (caster.IsDead || IsDowned(caster))
        {
            return "the caster is dead or downed";
        }
        TwoDATable spells = Data.Get2DA("spells");
        if (cast.Spell < 0 || cast.Spell >= spells.RowCount)
        {
            return "no such spell";
        }
        int equipped = EquippedItemMask(caster);
        int forbidden = spells.GetInt(cast.Spell, "forbiditemmask").GetValueOrDefault();
        // Any bit shared between the forbid mask and the equipped mask stops the cast.
        if ((forbidden & equipped) != 0)
        {
            return $"forbidden by an equipped item (mask 0x{forbidden:x} & 0x{equipped:x})";
        }
        int required = spells.GetInt(cast.Spell, "requireitemmask").GetValueOrDefault();
        // A zero mask requires nothing; otherwise one matching bit is enough. For example,
        // required 0x6 with equipped 0x2 passes.
        if (required != 0 && (required & equipped) == 0)
        {
            return $"a required item isn't equipped (mask 0x{required:x})";
        }
        // Only a destroyed target fails here; a point cast with no target passes.
        if (cast.Target is { Destroyed: true })
        {
            return "the target is gone";
        }
        if (cast.Target is CreatureObject target && (target.IsDead || IsDowned(target)))
        {
            return "the target is dead or downed";
        }
        return null;
    }

    /// <summary>The conjure clip for a spell's <c>castanim</c>.</summary>
    public static int ConjureAnimationId(string castAnim) => castAnim switch
    {
        "dark" => 10016,
        "up" => 11000,
        "throw" => 10162,
        _ => 10015,
    };

    /// <summary>The cast clip for a spell's <c>castanim</c>; none for the jump and monster casts.</summary>
    public static int? CastAnimationId(string castAnim) => castAnim switch
    {
        "dark" => 10018,
        "self" => 10017,
        "up" => 10019,
        "area" => 10020,
        "jump" or "monster" => null,
        "fury" => FuryCastAnimationId,
        "crush" => CrushCastAnimationId,
        "monsterfury" => MonsterFuryCastAnimationId,
        _ => OtherCastAnimationId,
    };

    /// <summary>The cast clip on <paramref name="caster"/>: the fury, crush and monster fury clips
    /// fall back to the plain cast clip where the caster's model has no row for them.</summary>
    private int? CastAnimationIdOn(CreatureObject caster, string castAnim)
    {
        int? id = CastAnimationId(castAnim);
        // Only these three clips fall back to the plain cast clip, and only when the caster's
        // model has no animation row for them.
        if ((id is MonsterFuryCastAnimationId or FuryCastAnimationId or CrushCastAnimationId)
            && !CombatRules.AnimationRow(this, caster, id.Value).HasValue)
        {
            return OtherCastAnimationId;
        }
        return id;
    }

    /// <summary>Whether the cast clip <paramref name="id"/> loops: all do except the fury and
    /// crush clips, which play once.</summary>
    private static bool CastClipLoops(int id) => id is not (FuryCastAnimationId or CrushCastAnimationId);

    /// <summary>Whether the spell keeps the caster's stealth.</summary>
    public static bool KeepsStealth(int spell) => spell switch
    {
        181 or 182 or 184 or 200 or 201 or 269 => true, _ => false,
    };

    /// <summary>Runs the caster's cast through its conjure, cast and catch phases; reports
    /// whether the action's done.</summary>
    internal bool UpdateSpellCast(CastSpellAction action, CreatureObject caster, float dt)
    {
        SpellCast cast = action.Cast;
        bool starting = !action.Started;
        if (starting)
        {
            // A resumed cast backdates its start past the pause.
            if (action.ResumeMs is float resume)
            {
                // GridTicks runs before the start time is backdated. A ResumeMs of 800 moves
                // StartTime back 0.8 s, so elapsed time picks up at 800 ms.
                action.GridTicks(this);
                action.StartTime -= resume / 1_000d;
                action.ResumeMs = null;
                // Restoring the paid flag stops EndOfConjuring from charging the resumed cast
                // again.
                if (action.Paid)
                {
                    caster.ForcePointsPaid = true;
                }
                Log($"[combat] {caster} resumes its cast of spell {cast.Spell} at {resume:0} ms (cost {(action.Paid ? "paid" : "not paid yet")}{(action.Sent ? ", cast sent" : "")})");
            }
        }
        action.ElapsedMs = action.GridElapsedMs(this);
        SetPartyStatus(caster, EngagedStrRef);
        // On failure, scheduled equips are flushed, the paid flag is cleared and true ends the
        // action.
        string? reason = CastFailure(caster, cast);
        if (reason != null)
        {
            if (Trace)
            {
                Log($"[trace] {caster}: {(cast.Fake ? "fake " : "")}cast of spell {cast.Spell} fails at {action.ElapsedMs:0} ms: {reason}");
            }
            FlushScheduledEquips(caster);
            caster.ForcePointsPaid = false;
            return true;
        }
        TwoDATable spells = Data.Get2DA("spells");
        if (starting)
        {
            // Timings are read once, when the action starts; a missing column reads as 0, so a
            // spell with no conjure time goes straight to its cast phase.
            action.Anim = (spells.GetString(cast.Spell, "castanim") ?? "").ToLowerInvariant();
            action.ConjureMs = spells.GetInt(cast.Spell, "conjtime") ?? 0;
            action.CastMs = spells.GetInt(cast.Spell, "casttime") ?? 0;
            action.CatchMs = spells.GetInt(cast.Spell, "catchtime") ?? 0;
            caster.Motion = CreatureMotion.Idle;
            caster.LastSpellForceCost = 0;
            Log($"[combat] {caster} {(cast.Fake ? "fake-casts" : "casts")} spell {cast.Spell} ({spells.GetString(cast.Spell, "label")}) at {cast.Target?.ToString() ?? $"({cast.Point.X:0.00}, {cast.Point.Y:0.00}, {cast.Point.Z:0.00})"}: {action.ConjureMs:0}/{action.CastMs:0}/{action.CatchMs:0} ms");
        }
        if (cast.Target is null)
        {
            Vector3 toPoint = cast.Point - caster.Position;
            // The caster turns only toward a point that lies at least 0.001 away horizontally
            // (squared, 1e-6); a point directly under it gives no direction, so the facing is
            // kept.
            if (toPoint.X * toPoint.X + toPoint.Y * toPoint.Y > 1e-6f)
            {
                caster.Facing = GameGeometry.FacingOf(toPoint);
            }
        }
        caster.SpellTarget = cast.Target ?? Area;
        // A real cast breaks the caster's own stealth unless the spell keeps it.
        if (!cast.Fake && !KeepsStealth(cast.Spell) && !DialogState)
        {
            EndStealth(caster, false);
        }
        // For example, conjure 1000, cast 500 and catch 300 ms give a total of 1800 ms.
        float totalMs = action.ConjureMs + action.CastMs + action.CatchMs;
        // CastRound runs on every update but only acts when the round hasn't started, or when it
        // isn't paused and no attack has started yet.
        CastRound(caster, cast, totalMs);
        float elapsed = action.ElapsedMs;
        if (elapsed < action.ConjureMs)
        {
            int id = ConjureAnimationId(action.Anim);
            // The clip is replayed only when it differs from the one last played.
            if (action.ClipId != id)
            {
                PlayCastClip(action, caster, id, false);
            }
            return false;
        }
        if (action.ConjureEndPending)
        {
            // While the flag is set, EndOfConjuring runs on each update past the conjure time. A
            // real cast that fails it (no area, or interrupted) ends the action, and a fake cast
            // skips the step altogether.
            if (!cast.Fake && !EndOfConjuring(action, caster))
            {
                return true;
            }
            // The flag is reset from the saved value, or else from whether the round is engaged.
            // If it stays true the step runs again, but ForcePointsPaid stops a second charge.
            action.ConjureEndPending = action.SavedConjureEndPending ?? caster.Round.Engaged;
            action.SavedConjureEndPending = null;
        }
        // The cast phase lasts until its time has passed and the cast has been sent, so even a
        // zero cast time sends the cast exactly once.
        if (elapsed < action.ConjureMs + action.CastMs || !action.Sent)
        {
            int? clip = CastAnimationIdOn(caster, action.Anim);
            if (clip is not null && action.ClipId != clip)
            {
                PlayCastClip(action, caster, clip.Value, CastClipLoops(clip.Value));
            }
            if (!action.Sent)
            {
                action.Sent = true;
                if (cast.Fake)
                {
                    PlayCastSound(caster, cast.Spell);
                }
                else
                {
                    // Once AttacksStarted is nonzero, CastRound's second branch stops pausing the
                    // round again for this cast.
                    caster.Round.AttacksStarted++;
                    SendSpellCastAndFeedback(caster, cast, action.FlightMs);
                }
            }
            return false;
        }
        // Past the cast phase the paid flag is cleared, so the next cast is charged again.
        caster.ForcePointsPaid = false;
        if (elapsed >= totalMs)
        {
            // If the whole length has already passed (no catch time, or a long update), the end
            // time is snapped up to at least totalMs worth of grid ticks.
            action.EndTime = action.StartTime + ReferenceFrameGrid.Seconds(ReferenceFrameGrid.TicksAtLeast((long)totalMs));
            SetServerIdle(caster, false);
            if (!caster.IsDead)
            {
                caster.PlayAnimation(null, true, false, 1f, null, null, true, ShowsOtherThanCastClip(action, caster), false);
            }
            return true;
        }
        // Otherwise the catch clip starts and the action ends anyway; the clip plays out without
        // it.
        PlayCastClip(action, caster, CatchAnimationId, false);
        if (Trace)
        {
            Log($"[trace] {caster}: cast of spell {cast.Spell} ends as its catch phase starts at {elapsed:0} ms");
        }
        return true;
    }

    /// <summary>The end of the conjure phase: pays the cost (Force points, or a special ability's
    /// use), and an entangled caster's cast is interrupted.</summary>
    private bool EndOfConjuring(CastSpellAction action, CreatureObject caster)
    {
        SpellCast cast = action.Cast;
        // False here makes UpdateSpellCast end a real cast.
        if (!HasArea(caster))
        {
            return false;
        }
        // Slot 255 pays nothing, and an already-paid cast (including a resumed one) isn't charged
        // again.
        if (cast.ClassSlot != 255 && !caster.ForcePointsPaid)
        {
            if (cast.ClassSlot != 254)
            {
                int cost = CastCost(caster, cast.Spell);
                int before = caster.CurrentForcePoints;
                int tempBefore = caster.TemporaryForcePoints;
                // SpendForcePoints returns how much of the cost came from hit points; the
                // temporary pool is logged only when it changed.
                int hpSpent = ForcePowers.SpendForcePoints(this, caster, cost);
                Log($"[combat] {caster} spends {cost} FP on spell {cast.Spell}: {before} → {caster.CurrentForcePoints}" + (tempBefore != caster.TemporaryForcePoints ? $" (temporary pool {tempBefore} → {caster.TemporaryForcePoints})" : "") + (hpSpent > 0 ? $" (Force Body: {hpSpent} of it from hit points, {caster.CurrentHitPoints} HP left)" : ""));
                if (EventHooked("ForcePointsSpent"))
                {
                    RaiseModEvent("ForcePointsSpent", new RuleInputs().Object("creature", caster.Id).Int("spell", cast.Spell).Int("cost", cost).Int("hitPoints", hpSpent));
                }
            }
            else if (!cast.Spontaneous)
            {
                // A spontaneous special-ability cast uses up nothing, but it is still marked paid
                // below.
                bool used = SpecialAbilityRules.MarkUsed(caster, cast.Spell, cast.CasterLevel);
                Log($"[combat] {caster} uses special ability {cast.Spell} (caster level {cast.CasterLevel}){(used ? "" : ": no entry of that level was ready")}");
            }
            caster.ForcePointsPaid = true;
        }
        // The action keeps the paid state so that a resumed cast can restore it.
        action.Paid = caster.ForcePointsPaid;
        // When this effect is present the cast is interrupted: the paid flag and spell target are
        // cleared, the caster goes back to idle, feedback is sent, and false ends the action.
        if (HasEffect(caster, FeatsTutorial))
        {
            Log($"[combat] {caster}'s cast of spell {cast.Spell} is interrupted: entangled");
            caster.ForcePointsPaid = false;
            caster.SpellTarget = null;
            SetServerIdle(caster, false);
            if (!caster.IsDead)
            {
                caster.PlayAnimation(null, true, false, 1f, null, null, true, ShowsOtherThanCastClip(action, caster), false);
            }
            SendFeedback(caster, Data.Tlk.GetString(0u), false);
            return false;
        }
        caster.SpellClassSlot = cast.ClassSlot;
        TwoDATable spells = Data.Get2DA("spells");
        Vector3 aim = cast.Target?.Position ?? cast.Point;
        // The flight time uses the distance at the end of conjuring and is passed on when the cast
        // is sent.
        action.FlightMs = ItemSpells.SpellFlightTimeMs(this, cast.Spell, Vector3.Distance(caster.Position, aim));
        return true;
    }

    private void PlayCastClip(CastSpellAction action, CreatureObject caster, int id, bool loop)
    {
        // This is worked out before ClipId changes, so it compares the caster's clip against the
        // previous cast clip.
        bool restore = ShowsOtherThanCastClip(action, caster);
        action.ClipId = id;
        action.ClipLoops = loop;
        string? clip = CombatRules.Clip(this, caster, id);
        if (clip is not null)
        {
            // A caster already playing a stationary one-shot keeps it: this fire-and-forget
            // clip is queued to follow it.
            if (!loop && restore && IsCreatureFireForget(caster, id) && caster.StationaryOneShotPlaying(this))
            {
                caster.ServerAnimation = id;
                QueueOneShot(caster, clip, id, false, false);
                return;
            }
            caster.PlayAnimation(clip, loop, false, 1f, null, id, true, restore, false);
        }
        // The clip is noted even when the caster's model has no clip for this id.
        NoteCastClip(caster, id, action.Cast.Spell);
    }

    /// <summary>Whether the caster shows a clip other than the action's cast clip.</summary>
    private static bool ShowsOtherThanCastClip(CastSpellAction action, CreatureObject caster) =>
        caster.AnimationId is not int current || current != action.ClipId;

    /// <summary>Puts <paramref name="creature"/> back in the action's cast loop (a move
    /// half-start can drop its loop for a seek clip): reports whether it's still casting.</summary>
    internal bool ReturnToCastLoop(CreatureObject creature)
    {
        // Null when the first action isn't a looping cast with a clip id, or when the model lacks
        // that clip.
        string? clip = CastLoopClip(creature);
        if (clip is null)
        {
            return false;
        }
        CreatureObject caster = creature;
        string text = clip;
        bool loops = true;
        bool restore = false;
        float scale = 1f;
        // CastLoopClip returns a clip only when the first action is a CastSpellAction, so this
        // cast always matches.
        int? clipId = ((CastSpellAction)creature.Actions.First!.Value).ClipId;
        caster.PlayAnimation(text, loops, restore, scale, null, clipId, true, false, true);
        return true;
    }

    /// <summary>The cast clip <paramref name="creature"/>'s cast action's clip id runs on
    /// <paramref name="creature"/> right now.</summary>
    public string? CastLoopClip(CreatureObject creature)
    {
        if (creature.Actions.First?.Value is CastSpellAction { ClipLoops: true, ClipId: int id })
        {
            return CombatRules.Clip(this, creature, id);
        }
        return null;
    }

    // Starts or pauses the caster's combat round for the cast's length, and an engaged
    // target's round with it.
    private void CastRound(CreatureObject caster, SpellCast cast, float total)
    {
        CombatRound round = caster.Round;
        CreatureObject? target = cast.Target as CreatureObject;
        // A cast on oneself has no second creature, so it never engages.
        CreatureObject? second = target == caster ? null : target;
        if (!round.Started)
        {
            bool engaged = second is { } otherHalf && Engageable(caster, otherHalf);
            // BecomesMaster picks which side leads the engagement, and the target's round later
            // gets the opposite role.
            bool masterSelf = engaged && BecomesMaster(caster, second!);
            StartRound(caster, cast.Target ?? caster, engaged, masterSelf, false, 0);
            MarkCastRound(caster, cast.Spell, cast.Fake);
            // The round is paused and shrunk by the cast's total length, so the cast fills that
            // part of the round.
            Pause(round, caster, total, false);
            ShrinkRound(round, total, false);
            round.ActionUnderway = true;
            // A fake cast never starts the target's round.
            if (engaged && !cast.Fake)
            {
                StartRound(second!, caster, true, !masterSelf, false, 0);
                Pause(second!.Round, second!, total, false);
                ShrinkRound(second.Round, total, false);
            }
        }
        else if (!round.Paused && round.AttacksStarted == 0)
        {
            MarkCastRound(caster, cast.Spell, cast.Fake);
            Pause(round, caster, total, false);
            ShrinkRound(round, total, false);
            round.ActionUnderway = true;
            // An engaged round also pauses the target's round, but only when the target is a
            // creature.
            if (round.Engaged && target is not null)
            {
                Pause(target.Round, target, total, false);
                ShrinkRound(target.Round, total, false);
            }
        }
    }

    /// <summary>Sends the cast (spell id on the payload, the target as the action's object, or
    /// the target point) with its feedback, projectile, sound and impact.</summary>
    private void SendSpellCastAndFeedback(CreatureObject caster, SpellCast cast, int flightMs)
    {
        // Instant casts leave no combat log line.
        if (!cast.Instant)
        {
            CastFeedback(caster, cast.Spell, null);
        }
        TwoDATable spells = Data.Get2DA("spells");
        GameObject? target = cast.Target;
        Vector3 aim = target?.Position ?? cast.Point;
        // A projectile spell travels as a rendered mesh (ProjModel from ProjSpwnPoint, a curve
        // of ProjType) from caster to target.
        if (spells.GetInt(cast.Spell, "proj").GetValueOrDefault() != 0)
        {
            string? projModel = spells.GetString(cast.Spell, "projmodel");
            if (projModel is { Length: > 0 })
            {
                ProjectileLaunched?.Invoke(new ProjectileLaunched(caster, cast.Spell,
                    projModel.ToLowerInvariant(),
                    ItemSpells.ProjectileType(spells.GetString(cast.Spell, "projtype")),
                    ItemSpells.SpawnPoint(spells.GetString(cast.Spell, "projspwnpoint")),
                    aim, flightMs / 1_000f));
            }
        }
        PlayCastSound(caster, cast.Spell);
        // Instant casts post a cost of 0 with the impact; flight time is converted from
        // milliseconds to seconds.
        int cost = cast.Instant ? 0 : ForcePowers.FinalForceCost(this, caster, cast.Spell);
        PostSpellImpact(caster, cast.Spell, target, cast.Point, null, flightMs / 1000f, null, cost);
    }

    /// <summary>A spell's combat log line, with the Force cost appended; an item-cast spell's
    /// cost is the item's and stays silent.</summary>
    public void CastFeedback(CreatureObject caster, int spell, ItemObject? item)
    {
        // A line is written only when the caster is in the current area, the player is the leader
        // and the player is within combat-log range of the caster.
        if (!HasArea(caster) || Player is not { } player || Leader != player
            || Vector3.DistanceSquared(player.Position, caster.Position) > CombatLogRangeSquared)
        {
            return;
        }
        // Numbers are formatted with the invariant culture, so the line's digits don't follow the
        // machine's locale.
        string N(int n) => n.ToString(CultureInfo.InvariantCulture);
        string name = item?.Name ?? AbilityText.PowerName(Data, spell);
        string text = Data.Tlk.GetString(UsesStrRef)
            .Replace("<CUSTOM0>", caster.Name, StringComparison.Ordinal)
            .Replace("<CUSTOM1>", name, StringComparison.Ordinal);
        // Item casts cost 0 here, so their line has no Force part.
        int cost = item is null ? CastCost(caster, spell) : 0;
        if (cost != 0)
        {
            int fp = ForcePowers.BaseForcePoints(Data, spell);
            // The part is the cost, then the base points with the difference. For example, base 20
            // and cost 25 give "25 (20 + 5 ", cost 15 gives "15 (20 - 5 ", and the adjustment text
            // and ")" follow.
            text += " " + Data.Tlk.GetString(ForcePointsSpentStrRef)
                + (cost >= fp ? $" {N(cost)} ({N(fp)} + {N(cost - fp)} " : $" {N(cost)} ({N(fp)} - {N(fp - cost)} ")
                + Data.Tlk.GetString(AlignmentAdjustmentStrRef) + ")";
        }
        CombatFeedback(text, true);
    }

    /// <summary>A placeable's spell: a measured time of flight to the target (a point, or the
    /// target's position), the cast sound and, unless it's fake, the spell impacts.</summary>
    internal void RunPlaceableCast(GameObject caster, SpellCast cast)
    {
        TwoDATable spells = Data.Get2DA("spells");
        if (cast.Spell < 0 || cast.Spell >= spells.RowCount)
        {
            return;
        }
        // When the target is destroyed or missing, the spell aims at the cast point instead.
        Vector3 aim = cast.Target is { Destroyed: false } creature ? creature.Position : cast.Point;
        int flightMs = ItemSpells.SpellFlightTimeMs(this, cast.Spell, Vector3.Distance(caster.Position, aim));
        Log($"[combat] {caster} {(cast.Fake ? "fake-casts" : "casts")} spell {cast.Spell} at {cast.Target?.ToString() ?? $"({aim.X:0.00}, {aim.Y:0.00}, {aim.Z:0.00})"}");
        PlayCastSound(caster, cast.Spell);
        // A placeable cast records no Force cost, and its impact is posted with cost 0.
        caster.LastSpellForceCost = 0;
        if (cast.Fake)
        {
            // A fake placeable cast ends after its sound, with no impact.
            return;
        }
        PostSpellImpact(caster, cast.Spell, cast.Target, cast.Point, null, flightMs / 1000f, null, 0);
    }

    internal ScriptRunBudget ScriptBudget => _scriptBudget;

    public int RunScriptVar { get; set; }
}
