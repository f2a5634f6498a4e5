/*
 * Applies damage to doors and placeables and decides what happens when they break. It also picks
 * and builds a weapon's on-hit effects, and removes destroyed objects with the fades, body bags
 * and notices each kind needs. DamageObject reduces the hit, lowers hit points and fires the
 * damage script later through Defer. A target that reaches death goes to Break, which opens doors
 * and containers or applies an instant type-19 effect to other placeables. KillObject sets
 * DeathApplied and posts a destroy event two seconds later. DestroyEvent reads DeathApplied and
 * any scripted countdown to choose each fade.
 */
using System.Globalization;
using System.Numerics;
using Pelbenia.Core.Audio;
using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Game;

namespace Pelbenia.Core.World
{
    /// <summary>
    /// Damage and breaking of doors and placeables, item-driven on-hit effects, and the departure
    /// of destroyed objects and corpses.
    /// </summary>
    public sealed partial class GameWorld
    {
        /// <summary>Raised when a corpse is to fade out.</summary>
        public event Action<CorpseFade>? CorpseFading;

        /// <summary>
        /// When true, DestroyEvent turns any scripted destroy that would fade into a no-fade copy
        /// before acting on it.
        /// </summary>
        public bool SceneHidden { get; set; }

        /// <summary>
        /// Plot targets never lose hit points, but they still run the clip, events and script even
        /// at zero damage. Non-negative damage to them becomes 0. The feedback line shows the
        /// logged amount, which is taken before reduction. For example, 10 damage that resistance
        /// cuts to 6 takes 6 hit points but reads "for 10 damage". With alreadyReduced set,
        /// immunity, resistance, reduction and the clip are all skipped, so the caller must pass
        /// the final amount.
        /// </summary>
        internal void DamageObject(SituatedObject target, int amount, int damageType, GameObject? creator, bool alreadyReduced, int? loggedAmount = null)
        {
            if (target.Destroyed || target.IsDead) return;
            bool plot = target.Plot;
            // A negative amount is left as it is here; only the immunity step below clamps it to
            // zero for plot targets.
            if (plot && amount >= 0) amount = 0;
            if (amount == 0 && !plot) return;
            int logged = plot ? 0 : loggedAmount ?? amount;
            CreatureObject? attacker = creator as CreatureObject;
            if (!alreadyReduced)
            {
                amount = DoDamageImmunity(target, attacker, amount, damageType, false, null);
                if (plot) amount = Math.Max(0, amount);
                amount = DoDamageResistance(target, attacker, amount, damageType, false, null, -1, null);
                // Damage reduction applies only when the damage type shares a bit with the mask
                // 16391; other types pass through immunity and resistance alone.
                if ((damageType & 16391) != 0)
                    amount = DoDamageReduction(target, attacker, amount, 0, false, null);
                PlayDamageClip(target);
            }
            if (creator != null && creator == Leader) RaiseFloatingText(target, FloatingTextKind.Damage, amount);
            if (!plot)
            {
                target.CurrentHitPoints -= amount;
                // MinOneHP stops hit points at 1, so such targets do not fall below 1 from damage.
                if (target.MinOneHP && target.CurrentHitPoints < 1) target.CurrentHitPoints = 1;
            }
            ObjectDamaged?.Invoke(target, creator, amount);
            Log($"[combat] {creator?.ToString() ?? "nothing"} damages {target} for {amount} ({target.CurrentHitPoints}/{target.HitPoints} left)");
            int damage = amount;
            // The OnDamaged script, the last damager and the hostile actor are set later, so the
            // deferred code first checks that the target still exists.
            Defer(() =>
            {
                if (target.Destroyed) return;
                target.LastDamager = creator;
                SetHostileActor(target, creator);
                if (Trace) Log($"[trace] {target} OnDamaged ({damage} from {creator})");
                FireEvent(target, "OnDamaged", new EventContext { LastDamager = creator?.Id ?? ObjectSelf.ObjectInvalid });
            });
            if (attacker != null && CombatLogReaches(attacker))
                CombatFeedback($"{attacker.Name} damages {target.Name} for {logged} damage", false);
            // Break runs once hit points have dropped far enough for IsDead. Because Break makes
            // doors and containers plot, later hits on them take no hit points.
            if (target.IsDead) Break(target, creator, attacker);
        }

        /// <summary>
        /// A door plays animation 10014 only while shut and still. A placeable plays it only while
        /// its server animation is 10076, and then resumes its open animation through Defer; every
        /// other state gets no clip.
        /// </summary>
        private void PlayDamageClip(SituatedObject target)
        {
            if (target is DoorObject door)
            {
                if (door.OpenState != 0 || door.Moving) return;
                door.RequestAnimation(10014);
                return;
            }
            if (target is not PlaceableObject placeable) return;
            if (placeable.ServerAnimation == 10076)
            {
                placeable.SetAnimation(10014, placeable.AnimationSpeed);
                Defer(() => ResumeOpenAnimation(placeable));
            }
        }

        /// <summary>
        /// A door is opened toward the side facing the breaker, or toward itself when there is no
        /// creator. A container with an inventory is unlocked, but its window is only scheduled
        /// when the leader stands within 3 m, checked as squared distance above 9. When there is no
        /// leader, BreakOpen still runs but no window opens. Any other placeable receives an
        /// instant type-19 effect with Ints[1] set to 1. In every case the attacking creature's
        /// actions are cleared.
        /// </summary>
        private void Break(SituatedObject target, GameObject? creator, CreatureObject? creatorCreature)
        {
            switch (target)
            {
                case DoorObject door:
                {
                    door.Plot = true;
                    door.Locked = false;
                    GameObject opener = creator ?? door;
                    if (Trace) Log($"[trace] {Time:0.00}s {door} breaks open for {opener}");
                    OpenDoor(door, opener, door.OpenSideFor(opener.Position));
                    break;
                }
                case PlaceableObject container when container.Template?.HasInventory == true:
                {
                    container.Plot = true;
                    container.Locked = false;
                    CreatureObject? character = Leader;
                    if (character != null && Vector3.DistanceSquared(character.Position, container.Position) > 9f)
                    {
                        if (Trace) Log($"[trace] {Time:0.00}s {container} breaks open; {character} is beyond 3 m, so it stays shut");
                        break;
                    }
                    if (Trace) Log($"[trace] {Time:0.00}s {container} breaks open; its window opens for {character} in 1 s");
                    Defer(() => BreakOpen(container));
                    // The window opens one second later, and OpenBrokenContainer checks the
                    // container's state again at that point.
                    if (character != null) After(1f, () => OpenBrokenContainer(container, character));
                    break;
                }
                case PlaceableObject placeable:
                {
                    if (Trace) Log($"[trace] {Time:0.00}s {placeable} breaks: it dies");
                    var death = new Effect(19) { Creator = creator?.Id ?? ObjectSelf.ObjectInvalid };
                    death.Ints[1] = 1;
                    ApplyEffect(placeable, death, EffectDuration.Instant, 0f, false);
                    break;
                }
            }
            if (creatorCreature != null && !creatorCreature.Destroyed) ClearAllActions(creatorCreature);
        }

        /// <summary>
        /// While a conversation is running the container is not opened. It only gets server
        /// animation 10076, which is the state PlayDamageClip looks for. Otherwise IsOpen is set
        /// and ContainerOpened is raised right away, before the deferred OnOpen script runs.
        /// </summary>
        private void OpenBrokenContainer(PlaceableObject container, CreatureObject character)
        {
            if (container.Destroyed || container.IsOpen || !container.Template.HasInventory) return;
            if (Conversation is { Ended: false })
            {
                container.SetAnimation(10076, container.AnimationSpeed);
                return;
            }
            if (Trace) Log($"[trace] {Time:0.00}s broken {container} opens for {character}");
            Defer(() =>
            {
                if (!container.Destroyed)
                    FireEvent(container, "OnOpen", new EventContext { LastOpenedBy = character.Id });
            });
            container.IsOpen = true;
            ContainerOpened?.Invoke(container, character);
        }

        /// <summary>
        /// Plot targets ignore the kill, and MinOneHP targets are put back to 1 hit point. Any
        /// other target gets DeathApplied and plays animation 10072. It then runs OnDeath through
        /// Defer and is queued for destruction two seconds later with the killer's id.
        /// </summary>
        private void KillObject(SituatedObject target, GameObject? creator)
        {
            if (target.Plot) return;
            if (target.MinOneHP)
            {
                target.CurrentHitPoints = 1;
                return;
            }
            ClearAllActions(target);
            target.DeathApplied = true;
            if (Trace) Log($"[trace] {Time:0.00}s {target} dies (killer {creator})");
            switch (target)
            {
                case PlaceableObject placeable:
                    ContainerWindowsClosed?.Invoke(placeable);
                    placeable.SetAnimation(10072, placeable.AnimationSpeed);
                    break;
                case DoorObject door:
                    door.EnterDestroyedState();
                    door.RequestAnimation(10072);
                    // A door's transition partner gets its own instant type-19 effect unless it is
                    // already destroyed or is this same door.
                    if (TransitionTarget(door) is DoorObject partner && !partner.IsDestroyedState && partner != door)
                    {
                        var death = new Effect(19) { Creator = creator?.Id ?? ObjectSelf.ObjectInvalid };
                        ApplyEffect(partner, death, EffectDuration.Instant, 0f, false);
                    }
                    break;
            }
            uint killer = creator?.Id ?? ObjectSelf.ObjectInvalid;
            Defer(() =>
            {
                if (target.Destroyed) return;
                target.LastKiller = creator;
                // The death animation is set again when the deferred step runs, just before
                // OnDeath fires.
                if (target is PlaceableObject dying) dying.SetAnimation(10072, dying.AnimationSpeed);
                FireEvent(target, "OnDeath", new EventContext { LastKiller = killer });
            });
            PostDestroyEvent(target, 2f, killer, null, false);
        }

        /// <summary>
        /// A plot victim always clears its hostile actor. A null or destroyed actor leaves the
        /// previous value as it is. A non-creature, a dead creature, or a party member below 1 hit
        /// point clears the value. Only a living creature is recorded.
        /// </summary>
        internal void SetHostileActor(SituatedObject victim, GameObject? actor)
        {
            if (victim.Plot)
            {
                victim.LastHostileActor = null;
                return;
            }
            if (actor == null || actor.Destroyed) return;
            if (actor is not CreatureObject creature || creature.IsDead || (creature.CurrentHitPoints < 1 && IsPartyMember(creature)))
            {
                victim.LastHostileActor = null;
                return;
            }
            victim.LastHostileActor = creature;
        }

        /// <summary>Seconds an on-hit effect lasts, by subtype.</summary>
        private static float OnHitSeconds(int subtype, int rounds)
        {
            // Subtypes 0 to 5 last three seconds per round, so 2 rounds give 6 s. A result of 0
            // means the duration hook is not asked.
            switch (subtype)
            {
                case 0: case 1: case 2: case 3: case 4: case 5:
                    return rounds * 3.0f;
                case 6:
                    return 30.0f;
                case 11:
                    return 0.1f;
                default:
                    return 0.0f;
            }
        }

        /// <summary>
        /// The weapon's on-hit properties that fire on this hit: iprp_onhitdur gives chance and
        /// rounds where iprp_onhit asks for it, rule hooks may rewrite chance, DC and duration,
        /// and a successful save stops the property. Null where nothing fired.
        /// </summary>
        private List<Effect>? OnHitProperties(CreatureObject attacker, CreatureObject target, bool offHand,
            List<HitFeedbackLine> lines, ref int lastSave)
        {
            // A property counts only when its Property is 32, it is installed, and its subtype
            // lies between 0 and the limit: 11 when IsTsl is set, otherwise OnHitInstantDeath.
            // Each hook receives the inputs from OnHitInputs plus its own key. lastSave keeps the
            // result of the last save rolled.
            ItemObject? weapon = CombatRules.OnHitWeapon(this, attacker, offHand);
            if (weapon == null) return null;
            List<Effect>? applied = null;
            int table = 0;
            int rounds = 0;
            int maxSubtype = IsTsl ? 11 : OnHitInstantDeath;
            foreach (ItemProperty property in weapon.Properties)
            {
                if (property.Property != 32) continue;
                if (!weapon.IsInstalled(property)) continue;
                if (property.Subtype < 0 || property.Subtype > maxSubtype) continue;
                int row = property.Subtype;
                OnHitRow roll = OnHitRows[row];
                if (row is >= 6 and <= 7 or >= OnHitInstantDeath and <= 11) table = 100;
                // When the iprp_onhit row's param1resref is 1, the property's Param1Value picks
                // the iprp_onhitdur row for chance and rounds. A missing cell keeps the current
                // value.
                bool stepped = TryGet2DA("iprp_onhit")?.GetInt(row, "param1resref") == 1;
                if (stepped)
                {
                    TwoDATable? durations = TryGet2DA("iprp_onhitdur");
                    if (durations != null)
                    {
                        table = durations.GetInt(property.Param1Value, "effectchance") ?? table;
                        rounds = durations.GetInt(property.Param1Value, "durationrounds") ?? rounds;
                    }
                }
                int chance = RuleHooked("OnHitChance")
                    ? RunRuleHook("OnHitChance", OnHitInputs(attacker, target, weapon, property, offHand).Int("chance", table), table)
                    : table;
                // Timed rows need a positive chance and rounds and then a roll. Untimed rows fire
                // outright at 100 and otherwise roll. Random.Next(100) gives 0 to 99, so a chance
                // of 25 fires on 25 of the 100 values.
                if (!(roll.Timed ? chance > 0 && rounds > 0 && Random.Next(100) < chance
                                 : chance == 100 || Random.Next(100) < chance))
                    continue;
                if (roll.SaveKind != 0)
                {
                    int dc = OnHitDc(property);
                    if (RuleHooked("OnHitSaveDc"))
                        dc = Math.Max(0, RunRuleHook("OnHitSaveDc",
                                         OnHitInputs(attacker, target, weapon, property, offHand).Int("dc", dc).Int("saveKind", roll.SaveKind).Int("saveType", roll.SaveType), dc));
                    lastSave = SavingThrows.Roll(this, target, roll.SaveKind, dc, roll.SaveType, attacker,
                        source: ModRuleTerms.SaveSource.OnHit);
                    // Any non-zero save result skips this property, and no effects are added for
                    // it.
                    if (lastSave != 0) continue;
                }
                float seconds = OnHitSeconds(row, rounds);
                if (seconds > 0f && RuleHooked("OnHitDuration"))
                    seconds = Math.Max(0.0f, RunRuleHook("OnHitDuration",
                        OnHitInputs(attacker, target, weapon, property, offHand).Int("rounds", rounds).Float("seconds", seconds), seconds));
                if (Trace) Log($"[trace] on-hit row {row} of {weapon.Tag} fires on {target}: chance {chance}, rounds {rounds}, {seconds} s");
                // The list is created on the first property that fires. OnHitEffects may add
                // nothing, for example on a race mismatch, so the Count check below returns null
                // for an empty list.
                OnHitEffects(attacker, target, property, seconds, lines, applied ??= new List<Effect>());
            }
            return applied is { Count: > 0 } ? applied : null;
        }

        /// <summary>
        /// These are the inputs shared by every on-hit rule hook; each caller adds its own keys,
        /// such as "chance", "dc" or "seconds".
        /// </summary>
        private static RuleInputs OnHitInputs(CreatureObject attacker, CreatureObject target, ItemObject item, ItemProperty property, bool offHand)
            => new RuleInputs()
                .Object("attacker", attacker.Id).Object("target", target.Id).Object("item", item.Id)
                .Int("subtype", property.Subtype).Int("costValue", property.CostValue).Int("param1Value", property.Param1Value)
                .Int("offHand", offHand ? 1 : 0);

        /// <summary>
        /// The save DC from the table iprp_costtable names for on-hit properties, looked up by
        /// the property's cost value; 20 where there is none.
        /// </summary>
        private int OnHitDc(ItemProperty property)
        {
            // The table name read from the OnHitCostTable row is lowercased before lookup. A
            // missing table, an empty name or a missing value cell all give 20.
            string? name = TryGet2DA("iprp_costtable")?.GetString(OnHitCostTable, "name");
            if (name is { Length: > 0 })
            {
                int? fromTable = TryGet2DA(name.ToLowerInvariant())?.GetInt(property.CostValue, "value");
                if (fromTable is { } value) return value;
            }
            return 20;
        }

        /// <summary>
        /// The effects an on-hit property adds by subtype, and the drained ability's feedback.
        /// </summary>
        private void OnHitEffects(CreatureObject attacker, CreatureObject target, ItemProperty property,
            float seconds, List<HitFeedbackLine> lines, List<Effect> list)
        {
            // Subtypes 0 to 4 each build one timed state bundle, and 0 and 5 add an instant visual
            // first. Subtype 6 adds two timed bundles and a drain feedback line for the ability in
            // Param1Value. Subtype 8 applies only when the target's race equals Param1Value.
            // Subtype 9 and any other unlisted subtype add nothing.
            switch (property.Subtype)
            {
                case 0:
                    list.Add(OnHitInstantVisual(attacker, 94));
                    list.Add(OnHitState(attacker, seconds, 6, SecurityToolItemType, 7, 207));
                    break;
                case 1:
                    list.Add(OnHitState(attacker, seconds, 4, 29, 208, 207));
                    break;
                case 2:
                    list.Add(OnHitState(attacker, seconds, 5, 15, 232, 82, 207));
                    break;
                case 3:
                    list.Add(OnHitState(attacker, seconds, 1, 17, 208, 207));
                    break;
                case 4:
                    list.Add(OnHitState(attacker, seconds, 2, 6, 218, 207));
                    break;
                case 5:
                    list.Add(OnHitInstantVisual(attacker, WookieeEnduranceFeat));
                    list.Add(OnHitBundle(attacker, EffectDuration.Temporary, seconds, 8,
                        OnHitPart(3, 0, 0), OnHitPart(30, 207, 0),
                        OnHitPart(67, PoisonedSoundSet, 0)));
                    break;
                case 6:
                    list.Add(OnHitBundle(attacker, EffectDuration.Temporary, seconds, 0, OnHitPart(30, 91, 0)));
                    list.Add(OnHitBundle(attacker, EffectDuration.Temporary, seconds, ItemPropertyImmunity,
                        OnHitPart(37, property.Param1Value, 1), OnHitPart(67, PoisonedSoundSet, 0)));
                    lines.Add(new HitFeedbackLine(OnHitDrainLine(target, property.Param1Value, seconds)));
                    break;
                case 7:
                    list.Add(OnHitBundle(attacker, EffectDuration.Permanent, 0.0f, 8,
                        OnHitPart(35, property.Param1Value, 0), OnHitPart(67, PartyPuppetFaction, 0)));
                    break;
                case 8:
                    if (target.Race != property.Param1Value) break;
                    list.Add(OnHitInstantVisual(attacker, 50));
                    list.Add(OnHitDeath(attacker));
                    break;
                case 10:
                    list.Add(OnHitDeath(attacker));
                    break;
                case 11:
                    list.Add(OnHitBundle(attacker, EffectDuration.Temporary, seconds, 0, OnHitPart(60, 0, 0)));
                    break;
            }
        }

        private static Effect OnHitDeath(CreatureObject attacker)
        {
            // Subtype 0 and Ints[1] set to 1 are the same values Break uses for its instant
            // type-19 effect.
            var effect = new Effect(19) { Creator = attacker.Id, Subtype = 0 };
            effect.Ints[1] = 1;
            return effect;
        }

        private static Effect OnHitState(CreatureObject attacker, float seconds, int state, int icon, params int[] visuals)
        {
            // The array holds a type-8 state part, one type-30 part per visual and a type-67 icon
            // part last. For example, three visuals give five parts, which are bundled as a
            // temporary effect with subtype 8.
            var parts = new Effect[visuals.Length + 2];
            parts[0] = OnHitPart(8, state);
            for (int index = 0; index < visuals.Length; index++) parts[index + 1] = OnHitPart(30, visuals[index]);
            parts[^1] = OnHitPart(67, icon);
            return OnHitBundle(attacker, EffectDuration.Temporary, seconds, 8, parts);
        }

        private static Effect OnHitInstantVisual(CreatureObject attacker, int row)
            => OnHitBundle(attacker, EffectDuration.Instant, 0, 0, OnHitPart(30, row));

        private static Effect OnHitPart(int type, int int0 = 0, int int1 = 0)
        {
            var effect = new Effect(type);
            effect.Ints[0] = int0;
            effect.Ints[1] = int1;
            return effect;
        }

        private static Effect OnHitBundle(CreatureObject attacker, EffectDuration duration, float seconds, int subtype, params Effect[] parts)
        {
            // Parts fold from the left into type-40 links, so a, b, c become link(link(a, b), c).
            // A single part is returned without a link, and an empty array throws on parts[0].
            // Creator, spell, duration and subtype are set on the root before Propagate. The spell
            // is -1 when the attacker has no current spell.
            Effect chain = parts[0];
            for (int index = 1; index < parts.Length; index++)
                chain = new Effect(40) { Child1 = chain, Child2 = parts[index] };
            chain.Creator = attacker.Id;
            chain.SpellId = attacker.Spell?.Spell ?? -1;
            chain.DurationType = duration;
            chain.Duration = seconds;
            chain.Subtype = subtype;
            chain.Propagate();
            return chain;
        }

        /// <summary>
        /// The drain feedback line with target name, ability name, and duration filled in.
        /// </summary>
        private string OnHitDrainLine(CreatureObject target, int ability, float seconds)
        {
            // Only ability indexes 0 to 5 have a name string; any other index leaves CUSTOM1
            // empty.
            uint? stat = ability switch
            {
                0 => 211,
                1 => 212,
                2 => 213,
                3 => 215,
                4 => 214,
                5 => 216,
                _ => null,
            };
            string line = Data.Tlk.GetString(OnHitDrainStrRef)
                .Replace("<CUSTOM0>", target.Name, StringComparison.Ordinal)
                .Replace("<CUSTOM1>", stat.HasValue ? Data.Tlk.GetString(stat.Value) : "", StringComparison.Ordinal);
            // CUSTOM2 is always "1". CUSTOM3 is the seconds cut to a whole number in invariant
            // culture, so 30 s gives "30" and 0.1 s gives "0".
            return line.Replace("<CUSTOM2>", "1", StringComparison.Ordinal)
                .Replace("<CUSTOM3>", ((int)seconds).ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal);
        }

        /// <summary>The corpse's body bag while it stands in an area; null otherwise.</summary>
        public PlaceableObject? BodyBagOf(CreatureObject corpse)
        {
            // The result is null when there is no bag id, when the id finds no placeable, or when
            // the bag has no area.
            var bag = corpse.BodyBag != ObjectSelf.ObjectInvalid ? Get<PlaceableObject>(corpse.BodyBag) : null;
            return bag is { AreaId: not ObjectSelf.ObjectInvalid } ? bag : null;
        }

        /// <summary>
        /// Removes a destroyed object after what its kind leaves behind: a dead creature's bag and
        /// corpse fade, a placeable's bag and fade, a destroyed transition door that stays, a
        /// trap's explosion sound, an item's unequip and loss notice.
        /// </summary>
        /// <param name="obj">The object being destroyed.</param>
        /// <param name="scripted">The script's countdown, null where the fade is the game's own.</param>
        public void DestroyEvent(GameObject obj, ScriptedDestroy? scripted = null)
        {
            // An object that is already destroyed is skipped. The PC, non-destroyable creatures
            // and flagged party members return before Destroy, so they stay. A destroyed
            // transition door also stays, leaving only the obstacles. Every other case falls
            // through to Destroy.
            if (obj.Destroyed) return;
            if (SceneHidden && scripted is { NoFade: false } pending) scripted = pending with { NoFade = true };
            switch (obj)
            {
                case CreatureObject creature:
                    if (creature.IsPC || !creature.Destroyable || creature.PartyMemberFlag) return;
                    // Only a dead creature that is not in the party gets a body bag and corpse
                    // handling. A creature that is alive, or in the party, only fades when a
                    // script asks for a fade.
                    if (!IsPartyMember(creature) && creature.IsDead)
                    {
                        creature.BodyBag = SpawnBodyBag(creature)?.Id ?? ObjectSelf.ObjectInvalid;
                        KeepCorpse(creature, scripted);
                    }
                    else if (scripted is { NoFade: false } alive)
                    {
                        if (Trace) Log($"[trace] {Time:0.00}s {creature} destroyed alive: fades after {alive.DelayUntilFade:0.##}s over 2s");
                        CorpseFading?.Invoke(new CorpseFade(creature, Math.Max(0.0f, alive.DelayUntilFade), 2.0f));
                    }
                    break;
                case PlaceableObject placeable:
                    if (placeable.IsOpen) ContainerWindowsClosed?.Invoke(placeable);
                    // A bag is spawned only when the placeable still holds an item that is not
                    // destroyed.
                    if (placeable.Inventory.Exists(item => !item.Destroyed)) SpawnBodyBag(placeable);
                    FadeCorpseOfBag(placeable);
                    // A scripted destroy with NoFade raises no fade. Without a script, only a
                    // placeable with DeathApplied, which KillObject sets, fades right away.
                    if (scripted is { NoFade: false } countdown)
                        RaisePlaceableFading(placeable, Math.Max(0.0f, countdown.DelayUntilFade));
                    else if (placeable.DeathApplied && scripted == null)
                        RaisePlaceableFading(placeable, 0.0f);
                    break;
                case DoorObject { DeathApplied: true, IsAreaTransition: true } door:
                    if (Trace) Log($"[trace] {Time:0.00}s destroyed transition door {door} leaves the obstacles and stays");
                    door.RemoveFromObstacles();
                    door.EnterDestroyedState();
                    return;
                case TriggerObject { IsTrap: true, DeleteStyle: 1 } trap:
                    string? explosion = Data.Get2DA("traps").GetString(trap.TrapType, "explosionsound");
                    // The explosion sound plays at the area's client position, or at the trap's
                    // own position when the trap has no area.
                    PlaySoundAt(explosion, trap.Area?.ClientPosition() ?? trap.Position,
                        SoundGroup.SingleShotPositional, trap, "trap explosion");
                    break;
                case ItemObject item:
                    // The lost notice is sent only for scripted destroys.
                    RemoveDestroyedItem(item, scripted != null);
                    break;
            }
            Destroy(obj);
        }

        /// <summary>
        /// The scope returned by DestroyingItem stays open until the method ends. Possessor is read
        /// for both the unequip and the notice before Detach runs. Unequip happens only when the
        /// possessor is a creature that still has the item in its equipment.
        /// </summary>
        private void RemoveDestroyedItem(ItemObject item, bool lostNotice)
        {
            using GameWorld.DestroyedItemScope destroyable = DestroyingItem(item);
            if (Get(item.Possessor) is CreatureObject holder && holder.Equipment.ContainsValue(item))
                RunUnequip(holder, item, silent: false, raiseUnequip: false);
            ItemLostFeedback(item);
            if (lostNotice && IsPartyCreature(Get(item.Possessor)))
                Notify(NotificationType.ItemLost);
            ItemRules.Detach(item, this);
        }

        private void FadeCorpseOfBag(PlaceableObject bag)
        {
            // The corpse fades only when its BodyBag still points back to this bag. A corpse whose
            // link points elsewhere is left alone.
            if (!bag.IsCorpse || !_objects.TryGetValue(bag.Corpse, out var found)
                || found is not CreatureObject creature || creature.BodyBag != bag.Id) return;
            if (Trace) Log($"[trace] {Time:0.00}s {bag} destroyed: its corpse {creature} fades over 2s");
            CorpseFading?.Invoke(new CorpseFade(creature, 0.0f, 2.0f));
        }

        private void RaisePlaceableFading(PlaceableObject placeable, float delay)
        {
            if (Trace) Log($"[trace] {Time:0.00}s {placeable} destroyed: fades after {delay:0.##}s over 2s");
            PlaceableFading?.Invoke(new PlaceableFade(placeable, delay, 2.0f));
        }

        /// <summary>
        /// A fresh corpse fades as the script or the appearance 2DA's fadedelayondeath says;
        /// otherwise, unless its body-bag row is a corpse row, it joins the corpse ring and may
        /// push the oldest corpse out.
        /// </summary>
        private void KeepCorpse(CreatureObject corpse, ScriptedDestroy? scripted)
        {
            // A script decides first: NoFade gives a zero-length fade with no delay, and otherwise
            // its delay is clamped at zero.
            if (scripted is { } script)
            {
                CorpseFading?.Invoke(script.NoFade
                    ? new CorpseFade(corpse, 0.0f, 0.0f)
                    : new CorpseFade(corpse, Math.Max(0.0f, script.DelayUntilFade), 2.0f));
                return;
            }
            TwoDATable appearance = Data.Get2DA("appearance");
            // fadedelayondeath is read in milliseconds, so 5000 becomes a 5 s delay before the 2 s
            // fade.
            if (appearance.GetFloat(corpse.AppearanceType, "fadedelayondeath") is { } delayMs)
            {
                CorpseFading?.Invoke(new CorpseFade(corpse, Math.Max(0.0f, delayMs) / 1000.0f, 2.0f));
                return;
            }
            // A creature whose body_bag row is marked as a corpse row keeps its corpse without
            // joining the ring. Any other corpse goes into the ring, and a corpse pushed out of
            // the ring is evicted.
            if (IsCorpseRow(appearance.GetInt(corpse.AppearanceType, "body_bag") ?? 0)) return;
            if (CorpseRing.Push(corpse) is { } evicted) Evict(evicted);
        }

        /// <summary>
        /// A corpse pushed out of the ring: its bag is shown and the corpse fades after a second.
        /// </summary>
        private void Evict(CreatureObject corpse)
        {
            // The bag is shown only when the id finds a placeable; the corpse fades either way.
            if (corpse.BodyBag != ObjectSelf.ObjectInvalid) Get<PlaceableObject>(corpse.BodyBag)?.Show();
            if (Trace) Log($"[trace] {Time:0.00}s corpse {corpse} leaves the ring{(corpse.BodyBag != ObjectSelf.ObjectInvalid ? ", its bag shown" : "")}");
            CorpseFading?.Invoke(new CorpseFade(corpse, 1.0f, 2.0f));
        }

        /// <summary>
        /// A missing bodybag cell counts as 0, so that row is not a corpse row.
        /// </summary>
        private bool IsCorpseRow(int row) => (Data.Get2DA("bodybag").GetInt(row, "corpse") ?? 0) != 0;
    }
}
