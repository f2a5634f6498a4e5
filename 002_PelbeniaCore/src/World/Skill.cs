namespace Pelbenia.Core.World;

/// <summary>
/// A player skill: the eight columns of an NWScript skills.2da table (and so of the per-creature
/// CreatureSkillRanks block), in the fixed file order.  The enum order IS the table column order, so the HUD
/// can walk it when it lays out the skill panel; the constant names are nwn1_constants.nss's SKILL_*.
/// </summary>
public enum Skill
{
    /// <summary>
    /// The values 0 to 7 are the column indices, so they must not be reordered or renumbered.
    /// </summary>
    ComputerUse = 0,
    Demolitions = 1,
    Stealth = 2,
    Awareness = 3,
    Persuade = 4,
    Repair = 5,
    Security = 6,
    TreatInjury = 7,
}
