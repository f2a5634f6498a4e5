namespace Pelbenia.Core.World;

/// <summary>
/// The figures the character and equip screens show, worked out as the combat rules work them out
/// but without a roll: the size, the damage range and the attack bonus of a hand. Mods' rule
/// scripts are asked with their sheet flag set.
/// </summary>
public static class CharacterSheet
{
    /// <summary>The appearance.2da <c>sizecategory</c> of the creature's appearance; 0 without one.</summary>
    public static int CreatureSize(GameWorld world, CreatureObject creature)
        => world.Data.Get2DA("appearance").GetInt(creature.AppearanceType, "sizecategory") ?? 0;

    /// <summary>
    /// The lowest and highest damage of a hit with the hand: the weapon's dice (1d3 unarmed, or
    /// when <paramref name="armed"/> is false, as an UnarmedDamageDice script makes them), Strength
    /// on a melee hit (half of it in the off hand), the weapon's enhancement and what mods add; each
    /// end at least 1.
    /// </summary>
    public static (int Low, int High) DamageRange(GameWorld world, CreatureObject creature, bool offHand, bool armed)
    {
        var weapon = armed ? CombatRules.HandAttackWeapon(world, creature, offHand) : null;
        bool ranged = (weapon?.BaseInt(world.Data, "rangedweapon") ?? 0) != 0;
        int dice = weapon?.BaseInt(world.Data, "numdice") ?? 1, sides = weapon?.BaseInt(world.Data, "dietoroll") ?? 3;
        if (weapon is null) (dice, sides) = CombatRules.UnarmedDice(world, creature, dice, sides, sheet: true);
        int strength = ranged ? 0 : CharacterRules.Modifier(creature, Ability.Strength);
        if (offHand && strength > 0) strength /= 2;
        int enhancement = weapon?.Properties.Where(p => p.Property == ItemPropertyRows.Enhancement).Sum(p => p.CostValue) ?? 0;
        int bonus = strength + enhancement + ModRuleTerms.Damage(world, creature, null, weapon, offHand, ranged, sheet: true);
        return (Math.Max(1, dice + bonus), Math.Max(1, dice * Math.Max(sides, 0) + bonus));
    }

    /// <summary>The hand's attack bonus as the equip screen shows it.</summary>
    public static int AttackBonus(GameWorld world, CreatureObject creature, bool offHand)
        => CombatRules.AttackModifier(world, creature, null, offHand, forEquip: true);

    /// <summary>The unarmed melee attack bonus: base attack bonus and Strength, and what mods add.</summary>
    public static int MeleeAttackBonus(GameWorld world, CreatureObject creature, bool offHand)
    {
        int total = CombatRules.BaseAttackBonus(world, creature) + CharacterRules.Modifier(creature, Ability.Strength);
        return total + ModRuleTerms.Attack(world, creature, null, null, offHand, false, true, total);
    }
}
