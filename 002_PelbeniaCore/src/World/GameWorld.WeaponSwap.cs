/*
 * Handles several parts of the loaded area's live state: loot bags dropped by creatures or
 * containers, surrender and faction changes, perception refreshes, extra on-hit effects from
 * combat feats, and swaps between a creature's two weapon sets. SpawnBodyBag builds a bag outside
 * any area and hands it to PostBodyBag, and AddBodyBagToArea later places it in the current area.
 * The feat helpers only append effects to the caller's onHit list, except TryKnockdown, which also
 * calls LandState. Weapon swaps run from RequestWeaponSwap through HandleCombatRoundInputCommand
 * to a queued action that ends in SwitchWeapons.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Formats.Layout;
using Pelbenia.Core.Formats.Walkmesh;
using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Game;
using Pelbenia.Core.Scripting;

namespace Pelbenia.Core.World;

/// <summary>
/// Live state of the loaded area
/// </summary>
public sealed partial class GameWorld
{
    /// <summary>
    /// Reads the "corpse" column of the bodybag 2DA for the row. A missing cell counts as 0, which
    /// means not a corpse.
    /// </summary>
    private bool IsCorpseRow(int row)
    {
        return Data.Get2DA("bodybag").GetInt(row, "corpse").GetValueOrDefault() != 0;
    }

    /// <summary>
    /// Returns null when the source is in no area, no area is loaded, the source is neither a
    /// creature nor a placeable, or a creature is not a corpse and has no loot and no gold. The bag
    /// is created with AreaId Invalid, and its items are moved out of the source into the bag.
    /// </summary>
    public PlaceableObject? SpawnBodyBag(GameObject source)
    {
        if (source.AreaId == Invalid || Area == null)
        {
            return null;
        }
        TwoDATable bodyBag = Data.Get2DA("bodybag");
        List<ItemObject> items = new List<ItemObject>();
        int gold = 0;
        bool corpse = false;
        int sourceRow;
        int appearance;
        if (source is CreatureObject foe)
        {
            // The creature's own BodyBagRow wins for the corpse test. When it is 0, the body_bag
            // column of its appearance row is used instead. For example, BodyBagRow 0 with
            // body_bag 3 reads the corpse flag from bodybag row 3.
            sourceRow = foe.BodyBagRow;
            int creatureRow = Data.Get2DA("appearance").GetInt(foe.AppearanceType, "body_bag") ?? 0;
            corpse = IsCorpseRow((sourceRow != 0) ? sourceRow : creatureRow);
            // Only slots 0 up to BodyBagSlots - 1 are scanned. Empty, null, non-droppable and
            // destroyed items are left on the creature.
            for (int slot = 0; slot < BodyBagSlots; slot++)
            {
                if (!foe.Equipment.TryGetValue(slot, out var worn) || worn == null || !worn.Dropable || worn.Destroyed)
                {
                    continue;
                }
                items.Add(worn);
            }
            items.AddRange(Enumerable.Where(foe.Inventory, (ItemObject i) => i != null && i.Dropable && !i.Destroyed));
            gold = foe.Gold;
            // An empty, non-corpse creature gets no bag at all. A corpse still gets one even when
            // it carries nothing.
            if (!corpse && items.Count == 0 && gold <= 0)
            {
                return null;
            }
            // Appearance falls back in order: the source row, then the appearance-derived row,
            // then BackpackAppearance.
            appearance = bodyBag.GetInt(sourceRow, "appearance") ?? bodyBag.GetInt(creatureRow, "appearance") ?? BackpackAppearance;
        }
        else
        {
            // A placeable source keeps every non-destroyed item, without any Dropable check. Its
            // gold stays 0 and corpse stays false.
            if (!(source is PlaceableObject container))
            {
                return null;
            }
            sourceRow = container.Template.BodyBag;
            items.AddRange(Enumerable.Where(container.Inventory, (ItemObject i) => !i.Destroyed));
            appearance = bodyBag.GetInt(sourceRow, "appearance") ?? BackpackAppearance;
        }
        TwoDATable placeables = Data.Get2DA("placeables");
        // The name strref comes from the bodybag row first, then from the placeables 2DA strref
        // column of the chosen appearance.
        int? nameStrref = bodyBag.GetInt(sourceRow, "name") ?? placeables.GetInt(appearance, "strref");
        // True when the bag will hold neither items nor gold.
        bool hollow = items.Count == 0 && gold <= 0;
        // A missing or negative strref gives an empty name and no TLK lookup.
        string bagName = ((!(nameStrref is int s) || s < 0) ? "" : Data.Tlk.GetString((uint)s));
        // An empty corpse is the only case that passes false as the third argument. Any corpse
        // passes false in the two arguments just before the appearance.
        PlaceableTemplate template = new PlaceableTemplate(bagName, true, !(corpse && hollow), false, false, "", "", null, 18, false, "", false, !corpse, !corpse, appearance);
        CreatureObject? creatureSource = source as CreatureObject;
        // Add supplies the new object id to the factory. The bag links back to the creature
        // through Corpse, or to Invalid for a placeable source.
        PlaceableObject bag = Add((uint id) => new PlaceableObject(id, BodyBagTag)
        {
            Name = template.Name,
            Template = template,
            Description = Data.Tlk.GetString(BodyBagDescriptionStrRef),
            IsBodyBag = true,
            IsCorpse = corpse,
            Corpse = creatureSource?.Id ?? Invalid
        });
        // The GFF source mirrors the name and description strrefs. A missing name is stored as
        // (uint)(-1), which is 4294967295.
        bag.Source = new GffStruct().Set("LocName", GffFieldType.LocString, new LocString
        {
            StringRef = (uint)((nameStrref is int v2 && v2 >= 0) ? v2 : (-1))
        }).Set("Description", GffFieldType.LocString, new LocString
        {
            StringRef = BodyBagDescriptionStrRef
        }).Set("OpenLockDC", GffFieldType.Byte, (byte)18)
            .Set("Static", GffFieldType.Byte, (byte)0);
        // Only bags from non-creature sources are marked visible.
        bag.IsBodyBagVisible = creatureSource == null;
        bag.TrapType = 0;
        bag.TrapDisarmDC = 15;
        bag.TrapDetectable = bag.TrapDisarmable = bag.TrapOneShot = true;
        bag.OpenLockDiff = 1;
        bag.OpenLockDiffMod = 0;
        bag.Faction = 1;
        bag.HitPoints = (bag.CurrentHitPoints = BodyBagHitPoints);
        bag.Fortitude = BodyBagFortitude;
        // The Rancor appearance gets its own hardness. ApplyHardness then runs with that value.
        bag.Hardness = ((appearance == RancorBagAppearance) ? RancorBagHardness : BodyBagHardness);
        ApplyHardness(bag);
        bag.Model = placeables.GetString(appearance, "modelname") ?? "";
        bag.Position = source.Position;
        bag.Facing = source.Facing;
        // The bag is kept outside every area here. AddBodyBagToArea assigns the area id later.
        bag.AreaId = Invalid;
        // For a creature source, each item is removed from its equipment slot and from its
        // inventory before it goes into the bag. Breaking right after Remove keeps the foreach
        // from continuing over a changed dictionary.
        foreach (ItemObject item in items)
        {
            if (creatureSource != null)
            {
                foreach (KeyValuePair<int, ItemObject> equipped in creatureSource.Equipment)
                {
                    if (equipped.Value == item)
                    {
                        creatureSource.Equipment.Remove(equipped.Key);
                        break;
                    }
                }
                creatureSource.Inventory.Remove(item);
                item.Possessor = Invalid;
            }
            // merge: false keeps each moved item as its own entry instead of folding it into an
            // existing stack.
            ItemRules.AddToInventory(item, bag, merge: false);
        }
        // Gold becomes one credits item whose stack size equals the gold, so 250 gold gives a
        // stack of 250. The creature's gold is set to 0 even when Create returns null.
        if (gold > 0 && creatureSource != null)
        {
            ItemObject credits = ItemRules.Create(this, CreditsTemplate, gold);
            if (credits != null)
            {
                credits.StackSize = gold;
                ItemRules.AddToInventory(credits, bag, merge: false);
            }
            creatureSource.Gold = 0;
        }
        if (Trace)
        {
            Log($"[trace] {Time:0.00}s body bag {bag} for {source}: placeables row {appearance} ({bag.Model}), {bag.Inventory.Count} item(s){(corpse ? ", corpse" : "")}");
        }
        PostBodyBag(bag);
        return bag;
    }

    /// <summary>
    /// Does nothing for a destroyed bag or when no area object is loaded. Items get the area id
    /// too, so they are counted in the same area as their bag.
    /// </summary>
    private void AddBodyBagToArea(PlaceableObject bag)
    {
        if (bag.Destroyed || Area is not GameObject area)
        {
            return;
        }
        bag.AreaId = area.Id;
        foreach (ItemObject item in bag.Inventory)
        {
            item.AreaId = area.Id;
        }
        AreaPopulator.AttachFootprint(this, bag);
        // Only corpse bags push creatures out of their footprint. The footprint must be attached
        // first so the push has a shape to clear.
        if (bag.IsCorpse)
        {
            PushCreaturesOutOfBag(bag);
        }
        RaiseSpawned(bag);
    }

    /// <summary>
    /// A hidden body bag whose corpse creature is still in CorpseRing uses CorpseSoundRow. Every
    /// other container uses the row from its placeable template.
    /// </summary>
    internal int? CloseSoundRow(PlaceableObject container)
    {
        if (container != null && container.IsBodyBag && !container.IsBodyBagVisible
            && _objects.TryGetValue(container.Corpse, out var corpse)
            && corpse is CreatureObject creature && CorpseRing.Contains(creature))
        {
            return CorpseSoundRow;
        }
        return ObjectSoundRules.PlaceableRow(Data, container.Template);
    }

    /// <summary>
    /// The creature's BodyBag is cleared only while it still points at this bag, so a link to a
    /// newer bag stays intact.
    /// </summary>
    private void ClearCorpseLink(PlaceableObject bag)
    {
        if (bag.IsBodyBag && _objects.TryGetValue(bag.Corpse, out var owner) && owner is CreatureObject creature
            && creature.BodyBag == bag.Id)
        {
            creature.BodyBag = Invalid;
        }
    }
    /// <summary>
    /// Counts nesting, so simulation stays on until the counter drops back to 0.
    /// </summary>
    public bool Simulating => _simulating > 0;

    /// <summary>
    /// Each call raises the counter and returns a scope bound to this world.
    /// </summary>
    internal SimulationScope BeginSimulation()
    {
        _simulating++;
        return new SimulationScope(this);
    }

    /// <summary>
    /// Ends combat and clears effects for the creature, then for each living enemy in its area
    /// within SurrenderRange. The faction change comes last because Factions.IsEnemy at the enemy
    /// test still needs the creature's old faction; changing it earlier would find no foes.
    /// </summary>
    public void Surrender(CreatureObject creature, bool keepOwn)
    {
        if (Trace)
        {
            Log($"[trace] {creature}: surrenders{(keepOwn ? " (keeping its own effects)" : "")}");
        }
        CancelCombat(creature);
        ClearEffects(creature, keepOwn);
        List<CreatureObject> foes = new List<CreatureObject>();
        foreach (GameObject obj in Objects)
        {
            if (obj is CreatureObject foe && foe != creature && !foe.Destroyed && foe.AreaId == creature.AreaId
                && Vector3.Distance(foe.Position, creature.Position) <= SurrenderRange && Factions.IsEnemy(this, creature, foe))
            {
                foes.Add(foe);
            }
        }
        // Sorting by X fixes the order in which foes are processed, so the result does not depend
        // on the order of Objects.
        foes.Sort((CreatureObject a, CreatureObject b) => a.Position.X.CompareTo(b.Position.X));
        foreach (CreatureObject foe in foes)
        {
            CancelCombat(foe);
            ClearEffects(foe, keepOwn);
        }
        creature.Faction = 5;
    }

    /// <summary>
    /// Moves each creature in self's area whose stored faction is from into faction to. Each moved
    /// creature then rebuilds its perception under the new faction.
    /// </summary>
    public void ChangeFactionByFaction(GameObject self, int from, int to)
    {
        foreach (CreatureObject creature in CreaturesByFaction(self, from, to))
        {
            JoinFaction(creature, to);
            PerceiveAfresh(creature);
        }
    }

    /// <summary>
    /// On top of the faction move, each creature leaves combat, drops its actions, and makes anyone
    /// targeting it stop.
    /// </summary>
    public void SurrenderByFaction(GameObject self, int from, int to)
    {
        foreach (CreatureObject creature in CreaturesByFaction(self, from, to))
        {
            JoinFaction(creature, to);
            SetCombatState(creature, false, 1);
            ClearAllActions(creature);
            BreakCombatWithAll(creature);
        }
    }

    /// <summary>
    /// Gives an empty list when to is outside the faction matrix (for example to ==
    /// FactionMatrix.Count) or when self's area cannot be resolved to an area object. An area
    /// passed as self is its own area.
    /// </summary>
    private List<CreatureObject> CreaturesByFaction(GameObject self, int from, int to)
    {
        List<CreatureObject> list = new List<CreatureObject>();
        if (to < 0 || to >= FactionMatrix.Count)
        {
            return list;
        }
        uint areaId = ((self.Kind == ObjectKind.Area) ? self.Id : self.AreaId);
        if (Get(areaId) is not { Kind: ObjectKind.Area })
        {
            return list;
        }
        foreach (GameObject o in Objects)
        {
            // Matches on StoredFaction, so party-side creatures count as faction 0 unless a
            // private faction is recorded for them.
            if (o is CreatureObject candidate && !candidate.Destroyed && candidate.AreaId == areaId && StoredFaction(candidate) == from)
            {
                list.Add(candidate);
            }
        }
        return list;
    }

    /// <summary>
    /// Each other creature in the same area that attacks, casts at, or recently acted hostile
    /// toward the creature, including attempts, leaves combat and drops the actions that target it.
    /// </summary>
    private void BreakCombatWithAll(CreatureObject creature)
    {
        foreach (GameObject obj in Objects)
        {
            if (obj is not CreatureObject other || other == creature || other.Destroyed || other.AreaId != creature.AreaId)
            {
                continue;
            }
            if (other.AttemptedAttackTarget != creature && other.AttackTarget != creature && other.AttemptedSpellTarget != creature && other.SpellTarget != creature && other.LastHostileActor != creature)
            {
                continue;
            }
            SetCombatState(other, false, 1);
            RemoveActionsTargeting(other, creature);
        }
    }

    /// <summary>Forgets whom the creature attacks and casts at, and whom it only tried to.</summary>
    public void ClearCombatTargets(CreatureObject creature)
    {
        creature.AttackTarget = creature.AttemptedAttackTarget = null;
        creature.SpellTarget = creature.AttemptedSpellTarget = null;
    }

    /// <summary>Ends the creature's fight: its actions, its combat state and its targets.</summary>
    internal void CancelCombat(CreatureObject creature)
    {
        ClearAllActions(creature);
        SetCombatState(creature, false, 1);
        ClearCombatTargets(creature);
    }

    /// <summary>
    /// A private faction recorded for the creature wins. Without one, the PC, Leader, Player and
    /// party members read as 0, and everyone else reads their Faction field.
    /// </summary>
    internal int StoredFaction(CreatureObject creature)
    {
        if (!_privateFactions.TryGetValue(creature.Id, out int own))
        {
            if (!creature.IsPC && creature != Leader && creature != Player && !IsPartyMember(creature))
            {
                return creature.Faction;
            }
            return 0;
        }
        return own;
    }

    /// <summary>
    /// Rebuilds the creature's perception from scratch against each live creature in its area. The
    /// ranges are computed once for the whole sweep, and the party flag is set only when both sides
    /// are party members. The sweep timer restarts afterwards.
    /// </summary>
    public void PerceiveAfresh(CreatureObject creature)
    {
        ClearPerceptionList(creature);
        var (geoRange, seeRange) = PerceptionRanges(creature);
        bool partySide = IsPartyMember(creature);
        foreach (GameObject obj in Objects)
        {
            if (obj is CreatureObject other && other != creature && !other.Destroyed && other.AreaId == creature.AreaId)
            {
                PerceivePair(creature, other, partySide && IsPartyMember(other), geoRange, seeRange);
            }
        }
        creature.PerceptionTimer = PerceptionSweepInterval(creature);
    }

    /// <summary>
    /// Empties the perception map but restores the creature's entry about itself if one existed.
    /// </summary>
    private static void ClearPerceptionList(CreatureObject creature)
    {
        bool selfKnown = creature.Perception.TryGetValue(creature.Id, out PerceptionState self);
        creature.Perception.Clear();
        if (selfKnown)
        {
            creature.Perception[creature.Id] = self;
        }
    }

    /// <summary>
    /// PCs are left alone. Dead creatures only have their list emptied, and living ones get a full
    /// PerceiveAfresh.
    /// </summary>
    internal void PerceiveAfterHold(CreatureObject creature)
    {
        if (creature.IsPC)
        {
            return;
        }
        if (creature.DeathApplied || creature.IsDead)
        {
            ClearPerceptionList(creature);
        }
        else
        {
            PerceiveAfresh(creature);
        }
    }

    /// <summary>
    /// True when the creature has any of the three Assassin Protocol feats.
    /// </summary>
    private static bool HasAssassinProtocol(CreatureObject creature)
    {
        if (!creature.HasFeat(AssassinProtocolFeat) && !creature.HasFeat(AssassinProtocol2Feat))
        {
            return creature.HasFeat(AssassinProtocol3Feat);
        }
        return true;
    }

    private void StrikeFeatEffects(CreatureObject attacker, GameObject target, AttackOutcome outcome, List<Effect> onHit)
    {
        // The highest strike feat decides the dice, and lower feats are then ignored. The damage
        // effect is added on every unarmed hit against a creature, whatever the slow outcome.
        int strikeDice = (attacker.HasFeat(GravitonicStrikeFeat) ? 3 : (attacker.HasFeat(ElectricalStrikeFeat) ? 2 : (attacker.HasFeat(RepulsorStrikeFeat) ? 1 : 0)));
        // No effect at all without a strike feat, on a non-unarmed attack, on a miss, or against a
        // non-creature target.
        if (strikeDice == 0 || !UnarmedAttack(attacker) || !CombatRules.Hits(outcome.Result) || target is not CreatureObject foe)
        {
            return;
        }
        Effect damage = new Effect(EffectTypes.Damage)
        {
            Creator = attacker.Id,
            DurationType = EffectDuration.Instant
        };
        // Rolls strikeDice d6, so three dice give 3 to 18.
        damage.Ints[0] = BasicFunctions.Roll(Random, strikeDice, 6);
        damage.Ints[1] = 128;
        damage.Ints[6] = 1;
        onHit.Add(damage);
        Effect slow = new Effect(EffectTypes.MovementSpeedDecrease)
        {
            Creator = attacker.Id,
            DurationType = EffectDuration.Temporary,
            Duration = StrikeSlowSeconds
        };
        slow.Ints[0] = 50;
        if (IsImmuneToEffect(foe, slow))
        {
            return;
        }
        // Slow chance is 5 + 5 per die: 10% with one die, 15% with two, 20% with three. The roll
        // is drawn only for targets that are not immune.
        if (Random.Next(100) >= 5 + 5 * strikeDice)
        {
            return;
        }
        // The save DC is attacker level plus 15, so a level-10 attacker sets DC 25. A save result
        // of 0 lets the slow through.
        int dc = LevelRules.Level(Data, attacker) + 15;
        if (RecordSave(SavingThrows.Roll(this, foe, 1, dc, 0, attacker, -1, ModRuleTerms.SaveSource.Attack)) == 0)
        {
            onHit.Add(slow);
        }
    }

    /// <summary>
    /// The chance comes from the highest Echani feat: 20, 15 or 10 percent. It only applies to an
    /// unarmed hit on a creature. The save DC is attacker level plus 15.
    /// </summary>
    private void EchaniStrikeEffect(CreatureObject attacker, GameObject target, AttackOutcome outcome, List<Effect> onHit)
    {
        int chance = (attacker.HasFeat(MasterEchaniStrikeFeat) ? 20 : (attacker.HasFeat(ImprovedEchaniStrikeFeat) ? 15 : (attacker.HasFeat(EchaniStrikeFeat) ? 10 : 0)));
        if (chance != 0 && CombatRules.Hits(outcome.Result) && target is CreatureObject foe && UnarmedAttack(attacker))
        {
            TryKnockdown(attacker, foe, LevelRules.Level(Data, attacker) + 15, chance, onHit);
        }
    }

    private void AssassinProtocolEffect(CreatureObject attacker, GameObject target, AttackOutcome outcome, List<Effect> onHit)
    {
        // Only weapon classes 5, 6 and 7 qualify.
        if (CombatRules.WeaponClass(this, attacker) is not (5 or 6 or 7))
        {
            return;
        }
        int rank = (attacker.HasFeat(AssassinProtocol3Feat) ? 3 : (attacker.HasFeat(AssassinProtocol2Feat) ? 2 : (attacker.HasFeat(AssassinProtocolFeat) ? 1 : 0)));
        // Needs outcome 2 and a 20 percent roll. Unlike the strike feats, this roll is drawn
        // before the immunity check.
        if (rank == 0 || outcome.Result != 2 || target is not CreatureObject foe || Random.Next(100) >= 20)
        {
            return;
        }
        Effect effect = new Effect(EffectTypes.AssassinProtocol)
        {
            Creator = attacker.Id,
            DurationType = EffectDuration.Instant
        };
        effect.Ints[0] = rank;
        if (IsImmuneToEffect(foe, effect))
        {
            return;
        }
        // DC is level plus 10, so a level-8 attacker sets DC 18. A failed save (result 0) lets the
        // effect through.
        int dc = LevelRules.Level(Data, attacker) + 10;
        if (RecordSave(SavingThrows.Roll(this, foe, 1, dc, 0, attacker, -1, ModRuleTerms.SaveSource.Attack)) == 0)
        {
            onHit.Add(effect);
        }
    }

    /// <summary>
    /// Returns false unless the feat is in PowerBlast or PowerAttack and the outcome is 2 against a
    /// creature. Passing chance 100 means only immunity and the save decide the knockdown.
    /// </summary>
    private bool PowerCriticalKnockdown(CreatureObject attacker, GameObject target, int feat, AttackOutcome outcome, List<Effect> onHit)
    {
        bool blast = SpecialAttacks.PowerBlast.Contains(feat);
        if (!blast && !SpecialAttacks.PowerAttack.Contains(feat))
        {
            return false;
        }
        if (outcome.Result != 2 || target is not CreatureObject foe)
        {
            return false;
        }
        // Blast uses Dexterity and attack uses Strength. At level 10 with a +3 modifier the DC is
        // 16.
        int dc = LevelRules.Level(Data, attacker) + 2 * CharacterRules.Modifier(attacker, blast ? Ability.Dexterity : Ability.Strength);
        return TryKnockdown(attacker, foe, dc, 100, onHit);
    }

    /// <summary>
    /// Any hit on a creature adds a visual effect and a ShieldBreaker marker. ApplyShieldBreaker
    /// does the actual removal.
    /// </summary>
    private void ShieldBreakerEffects(CreatureObject attacker, GameObject target, AttackOutcome outcome, List<Effect> onHit)
    {
        if (!CombatRules.Hits(outcome.Result) || target is not CreatureObject)
        {
            return;
        }
        Effect mask = new Effect(EffectTypes.Visual)
        {
            Creator = attacker.Id,
            DurationType = EffectDuration.Instant
        };
        mask.Ints[0] = 8001;
        onHit.Add(mask);
        onHit.Add(new Effect(EffectTypes.ShieldBreaker)
        {
            Creator = attacker.Id,
            DurationType = EffectDuration.Instant
        });
    }

    /// <summary>
    /// Checks run in order: MarkApplication, immunity, saving throw, then the chance roll. The
    /// random number is drawn only when chance is below 100 and the save has failed. On success it
    /// adds the knockdown and lands StateKnockedDown.
    /// </summary>
    private bool TryKnockdown(CreatureObject attacker, CreatureObject defender, int dc, int chance, List<Effect> onHit)
    {
        Effect knockdown = new Effect(EffectTypes.ForcePush)
        {
            Creator = attacker.Id,
            DurationType = EffectDuration.Temporary,
            Duration = OnHitKnockdownSeconds
        };
        MarkApplication();
        if (IsImmuneToEffect(defender, knockdown))
        {
            return false;
        }
        if (RecordSave(SavingThrows.Roll(this, defender, 1, dc, 0, attacker, -1, ModRuleTerms.SaveSource.Attack)) != 0)
        {
            return false;
        }
        if (chance < 100 && Random.Next(100) >= chance)
        {
            return false;
        }
        onHit.Add(knockdown);
        LandState(StateKnockedDown);
        return true;
    }

    private bool UnarmedAttack(CreatureObject attacker)
    {
        // Attack types 7 and 8 count as unarmed.
        return CombatRules.AttackType(this, attacker) is 7 or 8;
    }

    /// <summary>
    /// Scans from the first DamageResistance effect and stops at the first effect whose type is
    /// greater. It removes resistances whose Ints[4] is 1.
    /// </summary>
    private void ApplyShieldBreaker(GameObject target)
    {
        if (target is not CreatureObject foe)
        {
            return;
        }
        List<Effect> effects = foe.Effects;
        for (int i = effects.FindIndex((Effect e) => e.Type == EffectTypes.DamageResistance); i >= 0 && i < effects.Count && effects[i].Type <= EffectTypes.DamageResistance; i++)
        {
            Effect shield = effects[i];
            if (shield.Type == EffectTypes.DamageResistance && shield.Ints[4] == 1)
            {
                if (Trace)
                {
                    Log($"[trace] shield breaker: {foe} loses shield #{shield.Id}");
                }
                RemoveEffect(foe, shield.Id);
            }
        }
    }

    private void ApplyAssassinProtocol(GameObject target, Effect effect)
    {
        if (target is not CreatureObject foe)
        {
            return;
        }
        // Rank 1 drains a quarter of current hit points, rank 2 a third, and rank 3 half. Any
        // other rank drains nothing.
        int tenth = effect.Ints[0] switch
        {
            1 => 4,
            2 => 3,
            3 => 2,
            _ => 0,
        };
        if (tenth == 0)
        {
            return;
        }
        // Integer division: 60 HP at rank 2 loses 20. A rank-3 target at 1 HP gets 0, so no damage
        // effect is applied.
        int drain = foe.CurrentHitPoints / tenth;
        if (drain > 0)
        {
            Effect damage = new Effect(EffectTypes.Damage)
            {
                Creator = effect.Creator
            };
            damage.Ints[0] = drain;
            damage.Ints[1] = 16;
            damage.Ints[6] = 1;
            ApplyEffect(foe, damage, EffectDuration.Instant, 0f);
        }
    }
    /// <summary>
    /// Weapon sets are on for TSL or when the data feature flag is set.
    /// </summary>
    public bool WeaponSetsEnabled => IsTsl || Data.Features.WeaponSets;

    /// <summary>
    /// Refused when the creature is null, a restrict mode is active, or weapon sets are off. Each
    /// accepted request starts a 1000 ms cooldown: a request at 5000 ms blocks further requests
    /// until 6000 ms. Sent is returned even when the swap is only deferred into the combat round.
    /// </summary>
    public WeaponSwapRequest RequestWeaponSwap(CreatureObject creature, long realMs, bool immediate = false)
    {
        if (creature == null || RestrictMode != 0 || !WeaponSetsEnabled)
        {
            return WeaponSwapRequest.Restricted;
        }
        if (realMs < creature.WeaponSwapReadyMs)
        {
            return WeaponSwapRequest.CoolingDown;
        }
        creature.WeaponSwapReadyMs = realMs + 1000;
        HandleCombatRoundInputCommand(creature, immediate);
        return WeaponSwapRequest.Sent;
    }

    /// <summary>
    /// Returns true when the swap is queued as the creature's sole action. Returns false when the
    /// creature cannot be commanded or when the swap is deferred into its scheduled attacks.
    /// </summary>
    internal bool HandleCombatRoundInputCommand(CreatureObject creature, bool immediate)
    {
        if (!creature.Commandable)
        {
            return false;
        }
        if (immediate)
        {
            QueueSwitchWeapons(creature);
            return true;
        }
        // An idle Leader outside combat has its actions cleared, so the swap below runs at once
        // instead of waiting.
        if (!creature.InCombat && creature.ScheduledAttacks.Count == 0 && creature == Leader)
        {
            ClearAllActions(creature);
        }
        if (creature.Actions.Count == 0)
        {
            QueueSwitchWeapons(creature);
            return true;
        }
        // At most 4 scheduled attacks are kept. A swap beyond that is dropped and only traced.
        if (creature.ScheduledAttacks.Count < 4)
        {
            creature.ScheduledAttacks.Add(new ScheduledAttack(creature, null, null, null, -1, null, null, null, SwitchWeapons: true));
        }
        else if (Trace)
        {
            Log($"[trace] {creature}: weapon swap dropped, {4} actions already scheduled");
        }
        // Makes sure exactly one CombatRoundAction is queued to consume the scheduled swap,
        // without adding a duplicate.
        bool roundAlready = false;
        foreach (ObjectAction queued in creature.Actions)
        {
            roundAlready |= queued is CombatRoundAction;
        }
        if (!roundAlready)
        {
            creature.Actions.AddLast(new CombatRoundAction());
        }
        return false;
    }

    /// <summary>
    /// hands is true when either main weapon slot holds an item, and set2 when either second-set
    /// slot does. Equip means only set 2 is filled, Unequip means only the hands are, and Switch
    /// covers both filled or both empty.
    /// </summary>
    public static WeaponSwapOutcome SwapOutcomeFor(CreatureObject creature)
    {
        bool hands = creature.Equipment.GetValueOrDefault(InventorySlots.RightWeapon) != null || creature.Equipment.GetValueOrDefault(InventorySlots.LeftWeapon) != null;
        bool set2 = (creature.Equipment.GetValueOrDefault(InventorySlots.RightWeapon2) ?? creature.Equipment.GetValueOrDefault(InventorySlots.LeftWeapon2)) != null;
        if (hands != set2)
        {
            if (!hands)
            {
                return WeaponSwapOutcome.Equip;
            }
            return WeaponSwapOutcome.Unequip;
        }
        return WeaponSwapOutcome.Switch;
    }

    /// <summary>
    /// Appends the swap after any existing actions, sets the equip-queue flag and raises its serial
    /// on each call.
    /// </summary>
    public void ActionSwitchWeapons(CreatureObject creature)
    {
        creature.Actions.AddLast(new SwitchWeaponsAction());
        _equipQueued = true;
        _equipQueueSerial++;
    }

    /// <summary>
    /// Clears the queue first so the swap is the only action.
    /// </summary>
    private void QueueSwitchWeapons(CreatureObject creature)
    {
        ClearAllActions(creature);
        ActionSwitchWeapons(creature);
    }

    /// <summary>
    /// Reads all four slots before any change, unequips every item with set 2 going first, then
    /// re-equips crosswise so the old set 2 goes to the hands and the old hands go to set 2.
    /// Scheduled attacks are dropped because they were planned for the old weapons.
    /// </summary>
    internal void SwitchWeapons(CreatureObject creature)
    {
        if (!WeaponSetsEnabled)
        {
            return;
        }
        ClearAllActions(creature);
        ItemObject primary = creature.Equipment.GetValueOrDefault(InventorySlots.RightWeapon);
        ItemObject secondary = creature.Equipment.GetValueOrDefault(InventorySlots.LeftWeapon);
        ItemObject primary2 = creature.Equipment.GetValueOrDefault(InventorySlots.RightWeapon2);
        ItemObject secondary2 = creature.Equipment.GetValueOrDefault(InventorySlots.LeftWeapon2);
        creature.ScheduledAttacks.Clear();
        if (Trace)
        {
            Log($"[trace] {Time:0.000}s {creature}: weapon swap: hands {primary?.TemplateResRef ?? "-"}/{secondary?.TemplateResRef ?? "-"}, set 2 {primary2?.TemplateResRef ?? "-"}/{secondary2?.TemplateResRef ?? "-"}");
        }
        // The clip is skipped when set 2 holds a weapon or when the Leader's DriveSpeed is above
        // 0.
        bool playerIsMoving = primary2 != null || secondary2 != null || (Leader?.DriveSpeed > 0f);
        using (HandChanges(playerIsMoving ? HandChange.SkipClip : HandChange.None))
        {
            UnequipForSwap(creature, secondary2);
            UnequipForSwap(creature, primary2);
            UnequipForSwap(creature, secondary);
            UnequipForSwap(creature, primary);
        }
        EquipForSwap(creature, primary2, InventorySlots.RightWeapon);
        EquipForSwap(creature, secondary2, InventorySlots.LeftWeapon);
        EquipForSwap(creature, primary, InventorySlots.RightWeapon2);
        EquipForSwap(creature, secondary, InventorySlots.LeftWeapon2);
        // After the swap, a creature in combat mode 1 whose last target still exists attacks
        // again. SwapReattack may pick a different target.
        if (creature.InCombat && creature.CombatStateMode == 1
            && creature.LastAttackTarget is GameObject struck && Get(struck.Id) != null)
        {
            ScheduledAttack planned = SwapReattack(creature, struck);
            RequestAttack(creature, planned.Target, planned);
        }
    }

    /// <summary>
    /// Keeps the last target unless the feature flag is on, the creature does not approach, and the
    /// last target is a creature beyond its maximum range. In that case the creature switches to
    /// its last attacker if that attacker is alive, not downed, seen, hostile, and in reach.
    /// </summary>
    internal ScheduledAttack SwapReattack(CreatureObject creature, GameObject last)
    {
        if (!Data.Features.AiSwapTargetsAttacker || !AttackAction.NoApproach(this, creature)
            || last is not CreatureObject struck || AttackAction.WithinMaxRange(this, creature, struck))
        {
            return new ScheduledAttack(last);
        }
        if (creature.LastAttacker is CreatureObject attacker && attacker != last && attacker != creature
            && Get(attacker.Id) != null && !attacker.Destroyed && !attacker.IsDead && !IsDowned(attacker)
            && creature.Perception.TryGetValue(attacker.Id, out PerceptionState seen) && seen.Seen
            && Factions.IsEnemy(this, creature, attacker))
        {
            var (range, maxRange) = AttackAction.RangeTo(this, creature, attacker);
            if (!AttackAction.BeyondMaxRange(range, maxRange))
            {
                if (Trace)
                {
                    Log($"[trace] {Time:0.000}s {creature}: weapon swap re-attacks its attacker {attacker}, {last} out of reach");
                }
                creature.LastHostileTarget = attacker;
                return new ScheduledAttack(attacker);
            }
            // An attacker no more than 1 m beyond maximum range is still taken if the straight
            // line to it is walkable. The attacker is passed as the final argument, which marks
            // the step in.
            if (!AttackAction.BeyondMaxRange(range, maxRange + 1f) && SwapStepClear(creature, attacker))
            {
                if (Trace)
                {
                    Log($"[trace] {Time:0.000}s {creature}: weapon swap re-attacks its attacker {attacker} with a step in ({range:0.00} m, max {maxRange:0.00}), {last} out of reach");
                }
                creature.LastHostileTarget = attacker;
                return new ScheduledAttack(attacker, null, null, null, -1, null, null, null, SwitchWeapons: false, attacker);
            }
        }
        if (Trace)
        {
            var (currentRange, currentMax) = AttackAction.RangeTo(this, creature, struck);
            string attackerState = ((creature.LastAttacker is CreatureObject lastAttacker && lastAttacker != last)
                ? $"last attacker {lastAttacker}{(Factions.IsEnemy(this, creature, lastAttacker) ? "" : " not an enemy")}{(creature.Perception.TryGetValue(lastAttacker.Id, out PerceptionState attackerSight) && attackerSight.Seen ? "" : " unseen")}{((lastAttacker.IsDead || IsDowned(lastAttacker)) ? " dead or down" : "")} at {AttackAction.RangeTo(this, creature, lastAttacker).Item1:0.00} m, max {AttackAction.RangeTo(this, creature, lastAttacker).Item2:0.00}{(SwapStepClear(creature, lastAttacker) ? "" : ", line blocked")}"
                : "no other last attacker");
            Log($"[trace] {Time:0.000}s {creature}: weapon swap re-attacks {last} out of reach ({currentRange:0.00} m, max {currentMax:0.00}), no attacker to take instead: {attackerState}");
        }
        return new ScheduledAttack(last);
    }

    /// <summary>
    /// Without a walkmesh the step counts as clear. The attacker's position is reduced to X and Y,
    /// and the test uses the creature's personal space as the width.
    /// </summary>
    private bool SwapStepClear(CreatureObject creature, CreatureObject attacker)
    {
        if (Walkmesh is not AreaWalkmesh mesh)
        {
            return true;
        }
        return mesh.LineWalkable(creature.Position, new Vector2(attacker.Position.X, attacker.Position.Y), creature.PersonalSpace);
    }

    /// <summary>
    /// Skips null items and items no longer equipped, so an item counts once even if two captured
    /// slots referred to it.
    /// </summary>
    private void UnequipForSwap(CreatureObject creature, ItemObject? item)
    {
        if (item != null && creature.Equipment.ContainsValue(item))
        {
            ItemRules.Unequip(this, creature, item);
            PlayItemInventorySound(creature, item);
        }
    }

    /// <summary>
    /// A refused equip only logs under trace. The item stays in the inventory.
    /// </summary>
    private void EquipForSwap(CreatureObject creature, ItemObject? item, int slot)
    {
        if (item != null && !RunEquip(creature, item, slot) && Trace)
        {
            Log($"[trace] {creature}: weapon swap: {item.TemplateResRef} refused for slot {slot}, stays in the inventory");
        }
    }
    /// <summary>
    /// Stored in Conversations. This property only forwards reads and writes to it.
    /// </summary>
    public int DialogCameraCount
    {
        get
        {
            return Conversations.DialogCameraCount;
        }
        set
        {
            Conversations.DialogCameraCount = value;
        }
    }

    /// <summary>
    /// Setting the same state does nothing. State 0 resets the animation. Any other state plays a
    /// looping null animation, interrupts the idle behaviour and records the state.
    /// </summary>
    internal void HoldPose(CreatureObject creature, int state)
    {
        if (state != creature.HeldPoseState)
        {
            if (state == 0)
            {
                if (creature.HeldPoseState != 0)
                {
                    ResetAnimationState(creature);
                }
                return;
            }
            creature.PlayAnimation(null, loop: true, overlay: false, 1f);
            creature.IdleState.Interrupt();
            creature.HeldPoseState = state;
        }
    }

    /// <summary>
    /// Resets held poses for party members only. Other creatures keep their poses.
    /// </summary>
    internal void ReleaseContentPoses()
    {
        foreach (GameObject obj in Objects)
        {
            if (obj is CreatureObject creature && creature.HeldPoseState != 0 && IsPartyMember(creature))
            {
                ResetAnimationState(creature);
            }
        }
    }

    /// <summary>
    /// Returns the subtitle option as it is set.
    /// </summary>
    public static bool LoadSubtitles(GameOptions options)
    {
        return options.Game.Subtitles;
    }
    /// <summary>
    /// Stored in Conversations, and only this class can set it.
    /// </summary>
    public bool DevicesActive
    {
        get
        {
            return Conversations.DevicesActive;
        }
        private set
        {
            Conversations.DevicesActive = value;
        }
    }
}
