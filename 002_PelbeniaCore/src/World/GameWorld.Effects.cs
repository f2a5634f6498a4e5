/*
 * Applies and removes effects on game objects and on points in the world, and moves creatures that
 * a push has put into forced motion. An effect placed at a location is split into its parts, and
 * only its visual parts play, and only near the leader or player. A set-state effect raises
 * HighestState, and through EnterState it replaces the creature's type 9 current-state effects
 * with a new one plus derived effects; RemoveState later re-enters the highest set state still
 * left. A force push sets ForcedDestination and applies a set-state rest effect; each update,
 * UpdateForcedMovement steps the creature toward that destination until it arrives or is blocked,
 * and then EndForcedMovement clears it. The scratch list _forcedBlockers is filled by
 * CreatureCollision.Blockers and cleared after each use, so calls that share it must not overlap.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Game;

namespace Pelbenia.Core.World {
    public sealed partial class GameWorld {
        /// <summary>
        /// Works on effect.Copy(), which is given one fresh id from _nextEffectId that every part
        /// shares. Type 30 parts play at the point, type 31 parts only log, and other part types do
        /// nothing here.
        /// </summary>
        public void ApplyEffectAt(Vector3 position, Effect effect) {
            // A composite (type 40) is split into its parts.
            static IEnumerable<Effect> Parts(Effect i) => i.Type == 40
                ? new[] { i.Child1, i.Child2 }.OfType<Effect>().SelectMany(Parts)
                : (IEnumerable<Effect>)new[] { i };
            var copy = effect.Copy();
            copy.Id = _nextEffectId++;
            var observer = Leader ?? Player;
            // With no leader or player, the visual still plays. PlayVisualAt does the opposite in
            // that case.
            bool themAt = observer == null || Vector3.Distance(observer.Position, position) <= SurrenderRange;
            // Parts recurses, so composite(A, composite(B, null)) yields A and then B; a null
            // child is dropped by OfType.
            foreach (var part in Parts(copy)) {
                if (part.Type == 30) {
                    if (themAt) RaiseVisualEffect(new VisualEffectPlayed(copy.Id, part.Ints[0], null!, position, false, null, 0, false, null, true, null, null));
                }
                else if (part.Type == 31) LogOnce("ApplyEffectAtLocation: area-of-effect objects aren't implemented");
            }
        }

        // A visual effect played at a point, with no object to play on.
        public void PlayVisualAt(Vector3 position, int row) {
            var observer = Leader ?? Player;
            // With no observer, nothing plays. Each call takes its own id from _nextEffectId.
            if (observer == null || Vector3.Distance(observer.Position, position) > SurrenderRange) {
                return;
            }
            RaiseVisualEffect(new VisualEffectPlayed(_nextEffectId++, row, null!, position, false, null, 0, false, null, true, null, null));
        }

        // Returns whether the effect stays.
        private bool ApplyVisual(GameObject target, Effect effect) {
            int row = effect.Ints[0];
            bool evenIfCrosshair = effect.Ints[2] != 0;
            var visuals = Data.Get2DA("visualeffects");
            int rowIndex = visuals.FindRow(row.ToString(CultureInfo.InvariantCulture));
            // timed needs the row to be in visualeffects with Type_FD equal to "D" in any case, a
            // non-instant duration, and Ints[2] equal to zero. durable also covers a row that is
            // missing from the table: a missing row with a temporary duration gives timed false
            // and durable true, so the effect is kept but no duration visual is flagged.
            bool timed = !evenIfCrosshair && effect.DurationType != EffectDuration.Instant
                && rowIndex >= 0 && string.Equals(visuals.GetString(rowIndex, "Type_FD"), "D", StringComparison.OrdinalIgnoreCase);
            bool durable = timed || (rowIndex < 0 && !evenIfCrosshair && effect.DurationType != EffectDuration.Instant);
            // The secondary object is looked up when Ints[1] is set or when IsBeamProgFx reports
            // the row. It is the first object slot, falling back to the creator.
            var to = effect.Ints[1] != 0 || IsBeamProgFx(visuals, rowIndex) ? (Get(effect.Objects[0]) ?? Get(effect.Creator)) : null;
            bool credit = effect.Ints[1] != 0;
            // When Ints[1] is set, a creature, placeable or door target still has the visual
            // raised. Any other target returns durable at once, and no visual is raised.
            if (credit && (target is CreatureObject || target is PlaceableObject || target is DoorObject)) credit = false;
            if (credit) return durable;
            // A duration visual effect of a row visual only runs once per target.
            if (timed && IsRowVisual(effect)) {
                if (ShowsRow(target, row)) return timed;
                (target.ShownVisuals ??= new(1))[row] = effect.Id;
            }
            RaiseVisualEffect(new VisualEffectPlayed(effect.Id, row, target, target.Position, timed, to, effect.Ints[3], evenIfCrosshair,
                null, false, Get(effect.Objects[0]), Get(effect.Objects[1])));
            return durable;
        }

        // A speed increase below 100 is raised by 100 before it is applied.
        private static void ApplySpeedIncrease(GameObject target, Effect effect) {
            // Ints[0] is changed in place: 50 becomes 150, giving MovementFactorClamped × 1.5,
            // while 120 stays 120. RemoveSpeedEffect reads this stored value, and non-creatures
            // get the value raised as well.
            if (effect.Ints[0] < 100) effect.Ints[0] += 100;
            if (target is CreatureObject creature) creature.MovementFactor = creature.MovementFactorClamped * effect.Ints[0] / 100f;
        }

        // A speed decrease cuts movement by the percentage.
        private bool ApplySpeedDecrease(GameObject target, Effect effect) {
            // Non-creatures keep the effect with no change. The effect is dropped (returns false)
            // when Refuses says so, when the cut is 100 or more, or for a plot creature. A cut of
            // 30 gives MovementFactorClamped × 0.7.
            if (target is not CreatureObject creature) return true;
            if (Refuses(creature, effect, 24, 0)
                || effect.Ints[0] >= 100 || creature.Plot) return false;
            creature.MovementFactor = creature.MovementFactorClamped * (1f - effect.Ints[0] / 100f);
            return true;
        }

        private static void RemoveSpeedEffect(GameObject target) {
            if (target is not CreatureObject creature) return;
            // Starts from 1 and is set directly from the sum of the creature's remaining type 28
            // and type 29 effects. With none left, the factor becomes 1.
            var remaining = 1f;
            // The factor is rebuilt from every speed effect still on the creature: +50 and -30
            // give 1.2. An increase holds its raised value (150 for +50), so the 100 comes off.
            foreach (var other in creature.Effects) {
                if (other.Type == 28) remaining += (other.Ints[0] - 100) / 100f;
                else if (other.Type == 29) remaining -= other.Ints[0] / 100f;
            }
            creature.MovementFactor = remaining;
        }

        private void ApplyDeath(GameObject target, Effect effect) {
            if (target is CreatureObject creature) {
                // The refusal check runs only when every condition holds. A plot creature, a
                // MinOneHP creature, one already dead, a subtype other than 8, a missing creator
                // or a spell id of -1 each go straight to Kill.
                if (!creature.Plot && !creature.MinOneHP && !creature.DeathApplied
                    && effect.Subtype == 8 && Get(effect.Creator) != null && effect.SpellId != -1
                    && Refuses(creature, effect, 32, 127)) return;
                // Ints[0] and Ints[2] become Kill's two flags.
                Kill(creature, Get(effect.Creator), effect.Ints[0] != 0, effect.Ints[2] != 0);
            }
            else if (target is SituatedObject situated) KillObject(situated, Get(effect.Creator));
            else LogOnce($"EffectDeath on a {target.Kind} isn't implemented");
        }

        private void ApplyDamage(GameObject target, Effect effect) {
            if (target is CreatureObject creature) {
                // A dead creature takes nothing, not even a Damage call.
                if (creature.IsDead) return;
                var from = Get(effect.Creator);
                // A plot creature starts from 0 but still runs the adjustments below. A non-plot
                // creature with an amount of 0 skips them. When Ints[6] is nonzero, all three
                // adjustments are skipped and Damage's last flag is false.
                int amount = creature.Plot ? 0 : effect.Ints[0];
                if (amount is not 0 || creature.Plot) {
                    if (effect.Ints[6] == 0) {
                        amount = DoDamageImmunity(creature, from, amount, effect.Ints[1], false);
                        // For a plot creature, any negative result of the immunity step is raised
                        // to 0 before resistance.
                        if (creature.Plot) amount = Math.Max(0, amount);
                        amount = DoDamageResistance(creature, from, amount, effect.Ints[1], false);
                        // Reduction runs only when Ints[1] shares any bit with 16391.
                        if ((effect.Ints[1] & 16391) != 0)
                            amount = DoDamageReduction(creature, from, amount, 0, false, null);
                    }
                }
                // A nonzero Ints[7] turns two of Damage's flags false. Damage always receives both
                // the adjusted amount and the raw Ints[0].
                var overruled = effect.Ints[7] != 0;
                Damage(creature, amount, from, true, !overruled, !overruled,
                    effect.Ints[1], null, effect.Ints[0], effect.Ints[6] == 0);
            }
            else if (target is SituatedObject situated)
                DamageObject(situated, effect.Ints[0], effect.Ints[1], Get(effect.Creator),
                    effect.Ints[6] != 0);
            else LogOnce($"EffectDamage on a {target.Kind} isn't implemented");
        }

        // Healing adds its amount, capped at the maximum, with a feedback line; the Force point
        // variant counts the temporary points in before capping.
        private void ApplyHeal(GameObject target, Effect effect) {
            // Ints[1] equal to 54 selects Force points instead of hit points. A dead target gets
            // neither.
            if (target is CreatureObject creature && !creature.IsDead && effect.Ints[1] == 54) {
                var before = creature.CurrentForcePoints;
                // Temporary points are added before the cap. Current 10, temporary 5, heal 3 and
                // max 30 give 18 and a reported gain of 8; a heal of 20 is capped at 30, a gain of
                // 20. A drop is reported as 0.
                creature.CurrentForcePoints = Math.Min(
                    creature.CurrentForcePoints + creature.TemporaryForcePoints + effect.Ints[0], creature.MaxForcePoints);
                var gained = Math.Max(0, creature.CurrentForcePoints - before);
                SendFeedback(creature, HealLine(ForcePointsRegainedStrRef, creature, gained),
                    ImmunityTypes.IsCombatFeedback(AssassinProtocolFeat));
            }
            else if (target is CreatureObject healed && !healed.IsDead) {
                var before = healed.CurrentHitPoints;
                healed.CurrentHitPoints = Math.Min(healed.MaxHitPoints, healed.CurrentHitPoints + effect.Ints[0]);
                var gained = healed.CurrentHitPoints - before;
                // Healed fires with the actual gain, which is 0 at full health, even when the
                // feedback lines are suppressed.
                Healed?.Invoke(healed, gained);
                // A nonzero Ints[2] suppresses both feedback lines.
                if (effect.Ints[2] != 0) return;
                var line = HealLine(HealedFeedbackStrRef, healed, gained);
                SendFeedback(healed, line, false);
                // The creator receives the same line only if it is a creature other than the one
                // healed.
                if (Get(effect.Creator) is CreatureObject healer && !ReferenceEquals(healer, healed)) SendFeedback(healer, line, false);
            }
        }

        // The placeholders are the target's name and the number.
        private string HealLine(uint strRef, CreatureObject creature, int amount)
            => Data.Tlk.GetString(strRef)
                .Replace("<CUSTOM0>", creature.Name, StringComparison.Ordinal)
                .Replace("<CUSTOM1>", amount.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal);

        // Revives a creature that has been left for dead: health back, at least 1 and the requested
        // percentage. It does nothing to anyone not dead.
        private void ApplyResurrection(GameObject target, Effect effect) {
            // DeathApplied is the gate. A creature below 1 hit point without it is left as it is.
            if (target is not CreatureObject creature || !creature.DeathApplied) return;
            creature.DeathApplied = false;
            // This is an integer percentage of the maximum: max 80 at 25 gives 20, and max 3 at 10
            // gives 0, which is raised to 1. Ints[0] below 1 gives 1. Hit points already at 1 or
            // more are kept.
            if (creature.CurrentHitPoints < 1) creature.CurrentHitPoints = effect.Ints[0] < 1
                ? 1 : Math.Max(1, creature.MaxHitPoints * effect.Ints[0] / 100);
            ClearAllActions(creature);
            creature.Commandable = true;
            creature.DeathAnimationId = null;
            SetServerIdle(creature, false);
            creature.PlayAnimation(null, true, false, 1f, null, null, true, false, false);
            // Temporary type 57 effects are removed. After each removal the scan restarts at index
            // 0, because RemoveEffect may shift or drop other entries, so none is skipped.
            for (int i = 0; i < creature.Effects.Count; i++) {
                var e = creature.Effects[i];
                if (e.Type == 57 && e.DurationType == EffectDuration.Temporary) { RemoveEffect(creature, e.Id); i = -1; }
            }
        }

        private bool ApplyState(GameObject target, Effect effect) {
            // Non-creatures and dead creatures keep the effect, and nothing is done to them.
            if (target is not CreatureObject creature || creature.IsDead) return true;
            if (StateRefused(creature, effect)) return false;
            // The derived type 23 effect is applied even when the state does not exceed
            // HighestState. A lower or equal state only stays on the creature, where RemoveState
            // can pick it up later.
            ApplyCore(creature, DerivedEffect(effect, 23, -257));
            int state = effect.Ints[0];
            if (state > creature.HighestState) {
                creature.HighestState = state;
                EnterState(creature, effect);
            }
            if (state == 5 && effect.Ints[1] == 1 && AiIgnoresCutsceneFrozen) DropAiPicksOn(creature);
            return true;
        }

        private bool StateRefused(CreatureObject creature, Effect effect) {
            // A nonzero Ints[1] skips the general immunity check and the checks guarded by !status
            // below.
            bool status = effect.Ints[1] != 0;
            if (!status && IsImmuneToEffect(creature, effect)) return true;
            var from = Get<CreatureObject>(effect.Creator);
            var feats = creature.AllFeats;
            bool usersGroup = IsTsl && feats.Contains(200);
            // Each state pairs an immunity test with the string reference used for feedback. & and
            // | bind before &&, so state 8 reads !status && (feat 98 | usersGroup). The single |
            // makes IsImmune run even when usersGroup is true. State 18 is tested only under
            // TslRules.Powers, and any other state is never refused here.
            var (refused, strRef) = effect.Ints[0] switch {
                6 => (IsImmune(creature, 13, from), 135),
                5 => (!status && (IsImmune(creature, 6, from) || feats.Contains(100)), 130),
                4 => (!status && (IsImmune(creature, 12, from) || feats.Contains(99) || feats.Contains(100)), 138),
                1 => (IsImmune(creature, 16, from), 137),
                2 => (IsImmune(creature, 4, from) | usersGroup, 128),
                8 => (!status && feats.Contains(98) | usersGroup, 227),
                18 when TslRules.Powers(Data) => (IsImmune(creature, 1, from), 132),
                _ => (false, 0)
            };
            if (refused) ImmunityFeedback(strRef, creature, effect.Creator);
            return refused;
        }

        // The push is away from the origin (the effect's position, or else the pusher), the body
        // turned the way it is hit.
        private bool ApplyForcePush(GameObject target, Effect effect) {
            // Without a creature target and an existing creator, the push is kept but does
            // nothing.
            if (target is not CreatureObject creature || Get(effect.Creator) is not { } pusher) return true;
            // A nonzero Ints[0] makes effect.Position the origin.
            var from = effect.Ints[0] != 0 ? effect.Position : pusher.Position;
            var away = new Vector2(creature.Position.X - from.X, creature.Position.Y - from.Y);
            // A creature standing on the origin is neither turned nor given the rest effect.
            if (away.LengthSquared() < 1e-12f) return true;                  // no direction to push in
            away = Vector2.Normalize(away);
            // Atan2(x, -y) gives 0 for a push along (0, -1) and π/2 for a push along (1, 0). A
            // dead creature is turned but not moved.
            creature.Facing = MathF.Atan2(away.X, -away.Y);
            if (!creature.IsDead) {
                var destination = ForcePushDestination(creature, away, effect.Ints[1] != 0);
                if (Trace) Log($"[trace] {creature}: force push from ({creature.Position.X:0.00}, {creature.Position.Y:0.00}) to ({destination.X:0.00}, {destination.Y:0.00})");
                creature.ForcedDestination = destination;
                // Setting ForcedSince to Time makes UpdateForcedMovement discard the time of the
                // step in which the push began.
                creature.ForcedSince = Time;
                creature.MovementElapsed = 0f;
                creature.ForcedAhead = 0f;
                creature.ForcedSpeed = ForcePushSpeed;
                creature.ForcedAirborne = false;
                JumpLandings.Release(creature);
            }
            // The rest effect is a type 8 set-state holding state 9 under the push's id, applied
            // to dead creatures too. A temporary push lends its duration; any other duration type
            // gives 0.
            var rest = new Effect(8) {
                DurationType = EffectDuration.Temporary,
                Duration = effect.DurationType == EffectDuration.Temporary ? effect.Duration : 0f,
                Creator = effect.Creator, SpellId = effect.SpellId, Subtype = effect.Subtype,
                Id = effect.Id, Exposed = false
            };
            rest.Ints[0] = 9;
            ApplyCore(creature, rest);
            return true;
        }

        private void RemoveForcePush(CreatureObject pushed) {
            pushed.AttackTarget = null;
            // The type 23 restriction lasts ForcePushRestrictionSeconds under its own fresh id,
            // once the attack target is cleared.
            var restriction = new Effect(23) {
                DurationType = EffectDuration.Temporary, Duration = ForcePushRestrictionSeconds, Id = _nextEffectId++
            };
            restriction.Ints[0] = -351;
            ApplyCore(pushed, restriction);
        }

        // The push covers 5 m, cut short by the walkmesh and by other creatures unless told otherwise.
        private Vector3 ForcePushDestination(CreatureObject creature, Vector2 away, bool ignoreLine) {
            var position = creature.Position;
            // The distance is always 5 m from the current spot. For example, from (2, 3) along (1,
            // 0) the end is (7, 3).
            var end = new Vector2(position.X, position.Y) + away * 5f;
            // When the line is ignored or there is no walkmesh, Z is kept and nothing can cut the
            // push short.
            if (ignoreLine || Walkmesh == null) return new Vector3(end, position.Z);
            return LineStopPoint(creature, end);
        }

        /// <summary>
        /// Same as the full overload with no object skipped and non-inclusive testing; the clear
        /// result is discarded.
        /// </summary>
        internal Vector3 LineStopPoint(CreatureObject creature, Vector2 target)
            => LineStopPoint(creature, target, null!, false, out _);

        // How far along a straight line the creature gets: the walkmesh is walked in 0.1 m steps,
        // stopping a little short of a wall, and the first creature in the way stops it there.
        internal Vector3 LineStopPoint(CreatureObject creature, Vector2 target, GameObject skip, bool inclusive, out bool clear) {
            var start = creature.Position;
            var from = new Vector2(start.X, start.Y);
            clear = false;
            var walkmesh = Walkmesh;
            // A start off the room floor gives no movement, and clear stays false.
            if (walkmesh != null && !walkmesh.HasRoomFloor(from, start.Z)) return start;
            float distance = Vector2.Distance(from, target);
            // A target within 1e-6 counts as already reached and clear.
            if (distance < 1e-6f) {
                clear = true;
                return start;
            }
            var end = target;
            float height = start.Z;
            bool reached = true;
            if (walkmesh != null) {
                // Steps are at most 0.1 m. The -0.001 keeps an exact multiple from gaining a step
                // through float error: 0.5 m gives 5 steps and 1.23 m gives 13.
                int steps = Math.Max(1, (int)MathF.Ceiling(distance / 0.1f - 0.001f));
                int standing = 0;
                for (int step = 1; step <= steps; step++) {
                    // Each step needs standing room for PersonalSpace at the previous step's
                    // height. The first failing step ends the walk.
                    if (!walkmesh.CanStand(Vector2.Lerp(from, target, step / (float)steps), height, creature.PersonalSpace, out float stepHeight)) break;
                    height = stepHeight;
                    standing = step;
                }
                if (standing == 0) return start;
                reached = standing == steps;
                // When blocked partway, travel is the standing fraction minus PushWallBackOff, but
                // never below 0. For example, 7 of 13 steps over 1.23 m gives about 0.662 m minus
                // the back-off.
                float travel = reached ? distance : MathF.Max(0f, standing * distance / steps - PushWallBackOff);
                end = from + (target - from) / distance * travel;
            }
            // Creatures are tested only along the walkable part of the line. A non-null skip is
            // excluded and also sets a flag. The scratch list must be cleared right after.
            var hit = CreatureCollision.Test(CreatureCollision.Blockers(this, creature, _forcedBlockers), from, end, creature, skip, null, skip != null, inclusive);
            _forcedBlockers.Clear();
            if (hit is { } contact) {
                // Starting inside another creature gives no movement at all.
                if (contact.StartInside) return start;
                end = contact.Contact;
            }
            else clear = reached;
            if (walkmesh == null) return new Vector3(end, start.Z);
            // Ground is searched within 0.6 of the last step's height. If none is found, that
            // height is used.
            return walkmesh.TryGetHeight(end, height, out float ground, 0.6f) ? new Vector3(end, ground) : new Vector3(end, height);
        }

        private void UpdateForcedMovement(CreatureObject creature) {
            if (creature.ForcedDestination == null) return;
            // A dead creature, or a party member below 1 hit point, is not moved and keeps its
            // destination.
            if (creature.IsDead || creature.CurrentHitPoints < 1 && IsPartyMember(creature)) return;
            float elapsed = creature.TakeMovementElapsed(0f);
            if (creature.ForcedSince == Time) elapsed = 0f;
            // ForcedAhead absorbs elapsed time before any movement. With 0.2 ahead and 0.5
            // elapsed, 0.3 s of movement remains and ForcedAhead drops to 0.
            if (creature.ForcedAhead > 0f) {
                float ahead = MathF.Min(elapsed, creature.ForcedAhead);
                creature.ForcedAhead -= ahead;
                elapsed -= ahead;
            }
            StepForcedMovement(creature, elapsed);
        }

        private void StepForcedMovement(CreatureObject creature, float elapsed) {
            if (creature.ForcedDestination is not { } destination) return;
            var from = new Vector2(creature.Position.X, creature.Position.Y);
            var to = new Vector2(destination.X, destination.Y);
            float remaining = Vector2.Distance(from, to);
            // A creature already within 0.0001 m of the destination ends the move.
            if (remaining < 0.0001f) {
                EndForcedMovement(creature);
                return;
            }
            // Speed 10, elapsed 0.05 and 2 m remaining give a 0.5 m step, which places next a
            // quarter of the way along.
            float step = MathF.Min(remaining, creature.ForcedSpeed * elapsed);
            if (step <= 0f) return;
            bool arrives = step >= remaining;
            var next = arrives ? to : from + (to - from) * (step / remaining);
            CreatureHit? hit = null;
            // Airborne moves skip the creature test. The landing is projected onto the path, and
            // once this step reaches it the creature lands there and the move ends. With no
            // landing, the fallback of from gives along = 0, so the creature stays put and the
            // move ends.
            if (creature.ForcedAirborne) {
                var landing = AirborneLanding(creature, creature.ForcedFrom, to).GetValueOrDefault(from);
                float along = Vector2.Dot(landing - from, to - from) / remaining;
                if (along <= step) {
                    next = along > 0f ? landing : from;
                    arrives = true;
                    if (Trace && next != to) Log($"[trace] {creature}: Force Jump landing taken, comes down {Vector2.Distance(next, to):0.00} m short");
                }
            }
            else hit = CreatureCollision.Test(CreatureCollision.Blockers(this, creature, _forcedBlockers), from, next, creature, null, null, false, false);
            // AirborneLanding fills the scratch list without clearing it, so it is cleared here
            // for both branches.
            _forcedBlockers.Clear();
            if (hit is { } blocked) {
                if (Trace) Log($"[trace] {creature}: forced move stopped by {blocked.Blocker}");
                EndForcedMovement(creature);
                return;
            }
            // An object on the piece from the current position to next ends the move before the
            // creature is placed.
            if (Walkmesh is { } walkmesh && PathWalker.ObjectOnPiece(walkmesh, creature, creature.Position, next)) {
                if (Trace) Log($"[trace] {creature}: forced move stopped by an object");
                EndForcedMovement(creature);
                return;
            }
            bool atDestination = arrives && next == to;
            // Reaching the exact destination takes its Z. Otherwise the code uses ground within
            // 0.6 of the current Z, or keeps the current Z.
            float z = atDestination ? destination.Z : creature.Position.Z;
            if (!atDestination && Walkmesh is { } ground && ground.TryGetHeight(next, creature.Position.Z, out float height, 0.6f)) z = height;
            creature.Position = new Vector3(next, z);
            if (arrives) EndForcedMovement(creature);
        }

        // The spot nearest the jump's target, stepping back towards its start in 0.05 m steps,
        // where no other creature is in the way.
        private Vector2? AirborneLanding(CreatureObject creature, Vector2 from, Vector2 to) {
            var blockers = CreatureCollision.Blockers(this, creature, _forcedBlockers);
            float distance = Vector2.Distance(from, to);
            // Walks from the target back toward the start. For 0.12 m, steps is 3 and the spots
            // are the target, 0.05 m back, 0.10 m back, and then exactly from. A zero distance
            // tries only from, without dividing by zero.
            for (int steps = (int)MathF.Ceiling(distance / 0.05f), step = 0; step <= steps; step++) {
                var spot = step >= steps ? from : to + (from - to) * (step * 0.05f / distance);
                bool free = true;
                foreach (var other in blockers) {
                    // A spot is free only if every blocker is at least its contact distance away.
                    // null is returned only when even the start is blocked.
                    float contact = CreatureCollision.ContactDistance(creature.CreaturePersonalSpace, other);
                    if (Vector2.DistanceSquared(new Vector2(other.Position.X, other.Position.Y), spot) < contact * contact) {
                        free = false;
                        break;
                    }
                }
                if (free) return spot;
            }
            return null;
        }

        private void EndForcedMovement(CreatureObject creature) {
            if (Trace) Log($"[trace] {creature}: forced move ends at ({creature.Position.X:0.00}, {creature.Position.Y:0.00}) after {Time - creature.ForcedSince:0.000} s");
            creature.ForcedDestination = null;
            // Only an airborne move holds a landing to release.
            if (creature.ForcedAirborne) {
                creature.ForcedAirborne = false;
                JumpLandings.Release(creature);
            }
        }

        internal static Effect DerivedEffect(Effect source, int type, int int0 = 0, int int1 = 0) {
            // The derived effect shares the source's timing, creator, spell, subtype and id, is
            // not exposed, and carries only Ints[0] and Ints[1].
            var derived = new Effect(type) {
                DurationType = source.DurationType, Duration = source.Duration, Creator = source.Creator,
                SpellId = source.SpellId, Subtype = source.Subtype, Id = source.Id, Exposed = false,
                ExpiresAt = source.ExpiresAt
            };
            derived.Ints[0] = int0;
            derived.Ints[1] = int1;
            return derived;
        }

        // Entering a state clears the older current states first, so a newly assigned state replaces
        // the previous one instead of standing beside it.
        private void EnterState(CreatureObject creature, Effect setState) {
            RemoveCurrentStates(creature);
            int state = setState.Ints[0];
            // The new current-state effect is innate, has a fresh id and carries the state number.
            var current = new Effect(9) {
                DurationType = EffectDuration.Innate, Creator = setState.Creator, SpellId = setState.SpellId,
                Subtype = setState.Subtype, Id = _nextEffectId++, Exposed = false
            };
            current.Ints[0] = state;
            ApplyCore(creature, current);
            // State 4 always counts, while states 18 and 19 count only under TslRules.Powers; &&
            // binds before ||.
            bool stunLike = state == 4
                || TslRules.Powers(Data) && state is 18 or 19;
            if (stunLike) {
                ApplyCore(creature, Derived(23, -3, 0));
                ApplyCore(creature, DerivedVisual(2002));
            }
            else switch (state) {
                case 15 when TslRules.Powers(Data): ApplyCore(creature, Derived(23, -3, 0)); break;
                case 2: ApplyCore(creature, DerivedDefault()); break;
                case 3:
                    ApplyCore(creature, DerivedVisual(1007));
                    ApplyCore(creature, DerivedDefault());
                    ApplyCore(creature, Derived(23, -3, 0));
                    break;
                case 5: ApplyCore(creature, Derived(23, -15, 0)); break;
                case 6: ApplyCore(creature, Derived(23, -351, 0)); break;
                case 7:
                case 8:
                case 9:
                case 10:
                    ApplyCore(creature, Derived(23, -3, 0));
                    break;
            }
        }

        private void ApplyCurrentState(GameObject target, Effect effect) {
            if (target is not CreatureObject creature) return;
            // Every state except 9, the one ApplyForcePush's rest effect carries, wipes actions,
            // scheduled attacks and motion. Commandable is set true for the clearing and false
            // after it. The snapshot is taken before the wipe so NoteStateWipe sees what was lost.
            if (effect.Ints[0] != 9) {
                creature.Commandable = true;
                var snapshot = ActionDiagnostics.Snapshot(creature);
                ClearAllActions(creature);
                ActionDiagnostics.NoteStateWipe(this, creature, effect.Ints[0], snapshot);
                creature.ScheduledAttacks.Clear();
                creature.Motion = CreatureMotion.Idle;
                creature.Commandable = false;
            }
            if (Trace) Log($"[trace] {creature}: state {effect.Ints[0]} (idle {(IdleRules.StateIdleId(effect.Ints[0], TslRules.Powers(Data)) is { } idle ? idle.ToString() : "normal")})");
            // State 13 skips the animation reset.
            if (effect.Ints[0] != 13) ResetSetStateAnimation(creature, effect.Ints[0]);
        }

        private void ResetSetStateAnimation(CreatureObject creature, int state) {
            // A state with a loop animation flushes the queue to it before the reset.
            if (IdleRules.StateLoopId(this, creature, state) is { } loop) {
                FlushAnimationQueue(creature, loop);
            }
            ResetAnimationState(creature);
        }

        // A creature's held pose, back to first frame: nothing queued, the state animation playing,
        // and the idle state restarting once it is gone.
        internal static void ResetAnimationState(CreatureObject creature) {
            // HeldPoseState is reset even for a dead creature; everything after it is skipped for
            // one.
            creature.HeldPoseState = 0;
            if (creature.IsDead) return;
            creature.ServerAnimation = ServerIdleId(creature);
            // A state one-shot is queued in preference. Otherwise the animation restarts, the idle
            // state is interrupted and the idle loop is requested.
            if (creature.World is { } world && IdleRules.StateOneShotId(world, creature, creature.HighestState) is { } oneShot) {
                world.QueueStateOneShot(creature, oneShot);
            }
            else {
                creature.PlayAnimation(null, true, false, 1f, null, null, true, true, false);
                creature.IdleState.Interrupt();
                if (creature.World is { } w) w.LoopRequested(creature, IdleRules.IdleAnimationId(w, creature), false);
            }
        }

        private void RemoveCurrentStates(CreatureObject creature) {
            for (int i = 0; i < creature.Effects.Count; i++) {
                // Restarting at index 0 after each removal keeps shifted entries from being
                // skipped.
                if (creature.Effects[i].Type == 9) { RemoveEffect(creature, creature.Effects[i].Id); i = -1; }
            }
        }

        // Removing a state falls back to the highest of the set-state effects still on the creature.
        private void RemoveState(CreatureObject creature) {
            creature.Commandable = true;
            // HighestState is zeroed first, so the state re-entered comes only from type 8 effects
            // still in the list. With states 4 and 6 left, 6 is entered and HighestState becomes
            // 6.
            creature.HighestState = 0;
            RemoveCurrentStates(creature);
            Effect best = null;
            foreach (var other in creature.Effects) {
                if (other.Type == 8) {
                    if (best == null || other.Ints[0] > best.Ints[0]) best = other;
                }
            }
            // With no set state left, or with DeathApplied, the creature stays commandable at
            // state 0.
            if (best != null && !creature.DeathApplied) {
                creature.Commandable = false;
                creature.HighestState = best.Ints[0];
                EnterState(creature, best);
            }
        }

        /// <summary>
        /// Removes every type 8 effect holding state 18 or 19, restarting the scan after each
        /// removal.
        /// </summary>
        internal void RemoveSetStates18And19(CreatureObject creature) {
            for (int i = 0; i < creature.Effects.Count; i++) {
                var effect = creature.Effects[i];
                if (effect.Type == 8 && effect.Ints[0] is 18 or 19) {
                    if (Trace) Log($"[trace] {creature}: set-state {effect.Ints[0]} ends");
                    RemoveEffect(creature, effect.Id);
                    i = -1;
                }
            }
        }

        private void RemoveCurrentState(CreatureObject creature, Effect effect) {
            // Nothing runs for a creature with DeathApplied.
            if (creature.DeathApplied) return;
            int state = effect.Ints[0];
            if (EndRunsEndRound(state, TslRules.Powers(Data))) {
                FireEvent(creature, "ScriptEndRound", null);
            }
            if (EndRunsEndRound(state, TslRules.Powers(Data)) || state is 12 or 13) ResetSetStateAnimation(creature, state);
            // Only a non-PC has its perception timer reset to 0.
            if (!creature.IsPC) creature.PerceptionTimer = 0f;
        }

        // The states whose end runs the end-of-round script.
        internal static bool EndRunsEndRound(int state, bool tsl)
            => state is 1 or (>= 3 and <= 10) || tsl && state is >= 14 and <= 19;
    }
}
