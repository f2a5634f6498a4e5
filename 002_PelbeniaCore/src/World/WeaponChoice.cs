using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Pelbenia.Core.Game;

namespace Pelbenia.Core.World;

// how a creature picks the weapon it fights with: of everything it carries
// that it can wield, the one that scores best against whatever it has drawn on
public static class WeaponChoice
{
    /// <summary>
    /// Only this script name, compared ignoring case, lets a creature draw before its first attack.
    /// </summary>
    private const string GenericAiScript = "k_ai_master";

    /// <summary>
    /// A creature whose AI style equals this value never draws here.
    /// </summary>
    private const int MeleeAttackStyle = 2;

    // the score a ranged pick has to beat when no gun is drawn
    public const int RangedStartScore = -30;

    public static void DrawForFirstAttack(GameWorld world, CreatureObject creature,
        GameObject target, string script)
    {
        // only the generic AI script draws, for a creature outside the party
        // with nothing in the right hand and no fight already under way
        if (!world.Data.Features.AiDrawsForFirstAttack
            || !script.Equals(GenericAiScript, StringComparison.OrdinalIgnoreCase)
            || creature.AiStyle == MeleeAttackStyle
            || target is not CreatureObject
            || world.IsPartyMember(creature)
            || creature.Equipment.GetValueOrDefault(InventorySlots.RightWeapon) is not null
            || creature.AttackTarget is not null || creature.AttemptedAttackTarget is not null)
        {
            return;
        }

        // Class ids 3 to 5 and 11 to 16 count as having blasters; such a creature skips the ranged
        // draw even when the target is far.
        var hasBlasters = creature.Classes.Any(c => c.Item1 is >= 3 and <= 5 or >= 11 and <= 16);

        // More than 3 units away, a creature without those classes tries a gun first; when no gun
        // is queued it falls through to the melee check.
        if (Vector3.Distance(creature.Position, target.Position) > 3f && !hasBlasters)
        {
            // beyond striking distance a gun is drawn first when there is one
            if (EquipMostDamagingRanged(world, creature, null) != 0)
            {
                // A gun swap was queued, so no melee pick follows.
                return;
            }
        }

        // Only Rodians fall back to drawing a melee weapon; any other race draws nothing when no
        // gun was queued.
        if (creature.Race == (int)Race.Rodian)
        {
            EquipMostDamagingMelee(world, creature, null, offHand: false);
        }
    }

    // the carried weapon for a melee attack: of the non-ranged weapons we carry,
    // the one that scores best in the given hand.  Kept when nothing scores
    // above what is drawn.
    public static ItemObject EquipMostDamagingMelee(GameWorld world, CreatureObject creature,
        GameObject versus, bool offHand)
    {
        // The off hand scores in the left-hand slot, everything else in the right.
        int slot = offHand ? InventorySlots.LeftWeapon : InventorySlots.RightWeapon;
        var current = creature.Equipment.GetValueOrDefault(slot);

        // a firearm drawn in the hand is put away, and for the main hand the
        // off-hand weapon with it
        if (current is not null && IsRanged(world, current))
        {
            // The unequips run inside an AI-pick hand change so they are marked as made by the AI.
            using (world.HandChanges(HandChange.AiPick))
            {
                ItemRules.Unequip(world, creature, current);
                // Putting away the main-hand gun also empties the left hand, so no off-hand weapon
                // is left paired with an empty main hand.
                if (!offHand && creature.Equipment.GetValueOrDefault(InventorySlots.LeftWeapon) is { } sisterWeapon)
                {
                    ItemRules.Unequip(world, creature, sisterWeapon);
                }
            }
            // The stowed gun no longer counts as drawn, so any melee weapon that scores at least
            // zero can replace it.
            current = null;
        }

        // for an empty off hand, a one-handed main-hand weapon counts as
        // what is drawn
        if (offHand && current is null
            && creature.Equipment.GetValueOrDefault(InventorySlots.RightWeapon) is { } main
            && ItemRules.BaseColumn(world, main, "weaponwield") == CombatWield.OneHanded)
        {
            // A one-handed main weapon stands in as drawn, so a pick equal to it queues no swap.
            current = main;
        }

        ItemObject? best = null;
        // Starting at zero means a weapon whose score is negative is never picked.
        int bestScore = 0;
        // Set once any weapon was scored, so the combat entry is refreshed only after a trial
        // equip.
        bool triedOn = false;

        void Consider(ItemObject item, GameObject? against)
        {
            // Destroyed items, non-weapons, guns and items the slot will not take are never
            // scored.
            if (item.Destroyed || ItemRules.BaseColumn(world, item, "weapontype") == (int)WeaponType.None
                || IsRanged(world, item) || !CanEquip(world, creature, item, slot))
            {
                return;
            }

            triedOn = true;

            // Runs before scoring; its effect on the creature is whatever the world does for a
            // trial equip.
            world.ForfeitOnEquip(creature, item, slot);

            // Ties go to the later item because of >=; the drawn weapon is scored last in
            // ConsiderCarried, so on a tie it wins and no swap is made.
            int score = MeleeDamageScore(world, creature, item, against, slot);

            // the latest item reaching the best score so far wins
            if (score >= bestScore)
            {
                (best, bestScore) = (item, score);
            }
        }

        void ConsiderCarried(GameObject? against)
        {
            // The repository is copied first so the loop is not disturbed if scoring changes it.
            foreach (var item in world.RepositoryOf(creature).ToList())
            {
                Consider(item, against);
            }

            // the wielded weapon is scored too, in its own slot
            if (current is not null && ReferenceEquals(creature.Equipment.GetValueOrDefault(slot), current))
            {
                // Scored only while it is still in the slot; a stowed gun was set to null above.
                Consider(current, against);
            }
        }

        ConsiderCarried(versus);

        // nothing scored against the target: score again without one
        if (best is null && versus is not null)
        {
            // This second pass runs only when a target was given and nothing scored at least zero
            // against it.
            ConsiderCarried(null);
        }

        if (triedOn)
        {
            // Refreshes the slot's combat entry after the trial equips inside scoring.
            world.EquipItemCombatEntry(creature, slot, false);
        }

        // keep what is drawn when nothing scores above it
        if (best is null || ReferenceEquals(best, current))
        {
            return null;
        }

        // The swap is queued as an action, not made at once.
        world.AddEquipItemAction(creature, best, slot);
        return best;
    }

    // the firearm for a ranged attack: of the guns we carry that we can equip,
    // the one with the best attack modifier.  The drawn gun is scored first and
    // kept on a tie; any other gun has to beat the starting score.  Returns 1
    // when a swap is queued, 0 otherwise.
    public static int EquipMostDamagingRanged(GameWorld world, CreatureObject creature, GameObject versus)
    {
        var drawn = creature.Equipment.GetValueOrDefault(InventorySlots.RightWeapon);
        // Only a gun in the right hand is drawn for this comparison; a melee weapon there is
        // scored against the starting score.
        var drawnGun = drawn is not null && IsRanged(world, drawn) ? drawn : null;

        // any left-hand weapon is put away before scoring
        var offHand = creature.Equipment.GetValueOrDefault(InventorySlots.LeftWeapon);
        if (offHand is not null)
        {
            using (world.HandChanges(HandChange.AiPick))
            {
                ItemRules.Unequip(world, creature, offHand);
            }
        }

        ItemObject? best = drawnGun;
        // With no drawn gun any gun must score above -30; with one it must beat that gun's own
        // score.
        int bestScore = drawnGun is not null ? RangedAttackScore(world, creature, drawnGun, versus) : RangedStartScore;

        foreach (var item in world.RepositoryOf(creature).ToList())
        {
            if (item.Destroyed || ItemRules.BaseColumn(world, item, "weapontype") == (int)WeaponType.None
                || !IsRanged(world, item) || !CanEquip(world, creature, item, InventorySlots.RightWeapon))
            {
                continue;
            }

            // The combat entry is refreshed before each trial so each gun is scored on the same
            // footing.
            world.EquipItemCombatEntry(creature, InventorySlots.RightWeapon, false);
            world.ForfeitOnEquip(creature, item, InventorySlots.RightWeapon);
            int score = RangedAttackScore(world, creature, item, versus);
            // A strict > keeps the earlier item on a tie, so the drawn gun stays unless beaten.
            if (score > bestScore)
            {
                (best, bestScore) = (item, score);
            }
        }

        if (drawn is not null)
        {
            // After the trials the drawn item's entry and equip handling are applied again.
            world.EquipItemCombatEntry(creature, InventorySlots.RightWeapon, false);
            world.ForfeitOnEquip(creature, drawn, InventorySlots.RightWeapon);
        }

        // keep what is drawn when nothing scores above it
        if (best is null || ReferenceEquals(best, drawnGun))
        {
            // Nothing better than what is drawn: no swap, and 0 tells the caller none was queued.
            return 0;
        }

        world.AddEquipItemAction(creature, best, InventorySlots.RightWeapon);
        return 1;
    }

    // the damage a swing with this weapon in the slot rolls, plus the damage
    // bonuses unless the target is a plot creature; the equipment and the
    // effects are restored afterwards
    public static int MeleeDamageScore(GameWorld world, CreatureObject creature, ItemObject weapon,
        GameObject versus, int slot = InventorySlots.RightWeapon,
        bool? rangedRecord = false, int feat = -1)
    {
        var equipment = creature.Equipment;
        var previous = equipment.GetValueOrDefault(slot);
        var effects = creature.Effects;
        // The effect list is copied before the trial so the finally block can put it back whole.
        var keep = effects.ToList();

        // Disposed when the method returns, after the finally block has restored effects and
        // equipment.
        using var simulation = world.BeginSimulation();
        try
        {
            equipment[slot] = weapon;

            // Effects are swapped only when the weapon differs from what the slot already holds.
            if (!ReferenceEquals(previous, weapon))
            {
                SimulatedItemEffects.TakeOff(creature, damage: true, first: previous, second: null);
                SimulatedItemEffects.PutOn(world, creature, weapon, slot,
                    damage: true, sorted: true);
            }

            int score = CombatRules.RollDamage(world, creature, slot is InventorySlots.LeftWeapon,
                false, feat, versus,
                isRanged: rangedRecord, isTarget: false);

            int bonus;
            // Against a plot creature the bonuses are left out and the score is the rolled damage
            // alone.
            if (versus is CreatureObject { Plot: true })
            {
                bonus = score;
            }
            else
            {
                int detail = -1;
                bonus = (score + DamageEffects.TotalBonus(world, creature, DamageTypes.Bludgeoning,
                    true, versus, 0, false, false, ref detail, out int _));
            }
            return bonus;
        }
        finally
        {
            // Runs on every exit, including exceptions, so a trial never leaves the creature
            // changed.
            effects.Clear();
            effects.AddRange(keep);

            if (previous is null)
            {
                // An empty slot is removed rather than set, so it reads as empty afterwards.
                equipment.Remove(slot);
            }
            else
            {
                equipment[slot] = previous;
            }
        }
    }

    // the attack modifier with this gun in the right hand and the left hand
    // empty; the equipment and the effects are restored afterwards
    public static int RangedAttackScore(GameWorld world, CreatureObject creature, ItemObject weapon,
        GameObject versus)
    {
        using var simulation = world.BeginSimulation();
        var equipment = creature.Equipment;
        var previous = equipment.GetValueOrDefault(InventorySlots.RightWeapon);
        var offHand = equipment.GetValueOrDefault(InventorySlots.LeftWeapon);

        equipment[InventorySlots.RightWeapon] = weapon;
        // The left hand is emptied for the trial, so an off-hand weapon does not count toward the
        // modifier.
        equipment.Remove(InventorySlots.LeftWeapon);
        var effects = creature.Effects;
        var keep = effects.ToList();
        try
        {
            SimulatedItemEffects.TakeOff(creature, damage: false, first: previous, second: offHand);
            SimulatedItemEffects.PutOn(world, creature, weapon, InventorySlots.RightWeapon,
                damage: false, sorted: false);
            return CombatRules.AttackModifier(world, creature, versus, forEquip: false);
        }
        finally
        {
            effects.Clear();
            effects.AddRange(keep);

            if (previous is null)
            {
                equipment.Remove(InventorySlots.RightWeapon);
            }
            else
            {
                equipment[InventorySlots.RightWeapon] = previous;
            }

            // The off-hand item goes back only if there was one; otherwise its slot stays removed.
            if (offHand is not null)
            {
                equipment[InventorySlots.LeftWeapon] = offHand;
            }
        }
    }

    // an equippable item within the creature's limits and allowed in the slot
    public static bool CanEquip(GameWorld world, CreatureObject creature,
        ItemObject item, int slot)
    {
        if (item.NonEquippable || !ItemLimitations.CanEquip(world, creature, item)
            || !ItemRules.AllowedSlots(world, item).Contains(slot))
        {
            return false;
        }

        // the left hand takes only weapons from two sizes below the creature's
        // up to its own size
        if (slot == InventorySlots.LeftWeapon)
        {
            int size = CharacterSheet.CreatureSize(world, creature);
            int bonus = ItemRules.BaseColumn(world, item, "weaponsize") - size;
            // With size 3, a weaponsize of 1 to 3 passes; 0 gives -3 and 4 gives 1, both rejected.
            if (bonus < -2 || bonus >= 1)
            {
                return false;
            }
        }
        return true;
    }

    private static bool IsRanged(GameWorld world, ItemObject item)
        => ItemRules.BaseColumn(world, item, "rangedweapon") != (int)RangedWeapon.None;
}
