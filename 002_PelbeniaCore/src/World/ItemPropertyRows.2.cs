/*
 * Names row numbers of the itempropdef 2DA so item properties can be compared by constant instead
 * of by bare number, and marks four of those rows as passive. The numbering has gaps; rows between
 * the named ones have no constant here.
 */
namespace Pelbenia.Core.World;

/// <summary>itempropdef row numbers.</summary>
public static class ItemPropertyRows {
    public const int Ability = 0;
    public const int Armor = 1;
    public const int ArmorAlignmentGroup = 2;
    public const int ArmorDamageType = 3;
    public const int ArmorRacialGroup = 4;
    public const int Enhancement = 5;
    public const int EnhancementAlignmentGroup = 6;
    public const int EnhancementRacialGroup = 7;
    public const int AttackPenalty = 8;
    public const int BonusFeats = 9;
    /// <summary>
    /// This is the same row as ItemLimitations.CastSpell, which its limitation checks use to find
    /// the RecoveryStim subtype.
    /// </summary>
    public const int CastSpell = 10;
    public const int Damage = 11;
    public const int DamageAlignmentGroup = 12;
    public const int DamageRacialGroup = 13;
    public const int DamageImmunity = 14;
    public const int DamagePenalty = 15;
    public const int DamageReduced = 16;
    public const int DamageResist = 17;
    public const int DamageVulnerability = 18;
    public const int DecreaseAbilityScore = 19;
    public const int DecreaseAC = 20;
    public const int DecreasedSkill = 21;
    public const int Immunity = 24;
    public const int ImprovedMagicResist = 25;
    public const int ImprovedSavingThrows = 26;
    public const int ImprovedSavingThrowsSpecific = 27;
    public const int Light = 29;
    public const int OnHit = 32;
    public const int ReducedSavingThrows = 33;
    public const int ReducedSpecificSavingThrow = 34;
    public const int Regeneration = 35;
    public const int Skill = 36;
    public const int ThievesTools = 37;
    public const int AttackBonus = 38;
    public const int AttackBonusAlignmentGroup = 39;
    public const int AttackBonusRacialGroup = 40;
    public const int Trap = 46;
    public const int TrueSeeing = 47;
    public const int FreedomOfMovement = 50;
    public const int SpecialWalk = 52;
    public const int ComputerSpike = 53;
    public const int RegenerationForcePoints = 54;
    public const int BoltDeflectIncrease = 55;
    public const int BoltDeflectDecrease = 56;
    public const int Disguise = 59;
    public const int DoorCutting = 64;

    public const int SniperBonus = 66;

    public const int RapidShotBonus = 67;
    public const int DexBonusMax = 68;

    /// <summary>
    /// Only CastSpell, ThievesTools, Trap and ComputerSpike, that is rows 10, 37, 46 and 53, count
    /// as passive. Every other row, including unnamed ones, returns false.
    /// </summary>
    public static bool IsPassive(int property) => property is CastSpell or ThievesTools or Trap or ComputerSpike;
}
