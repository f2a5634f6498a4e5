using Pelbenia.Core.Formats.Tlk;

namespace Pelbenia.Core.World;

/// <summary>
/// Immunity types, numbered as the script constants.
/// </summary>
public static class ImmunityTypes
{
    public const int None = 0;
    public const int MindSpells = 1;
    /// <summary>
    /// These values match the script constants, so renumbering would break scripts.
    /// </summary>
    public const int Poison = 2;
    public const int Disease = 3;
    public const int Fear = 4;
    public const int Trap = 5;
    public const int Paralysis = 6;
    public const int Blindness = 7;
    public const int Deafness = 8;
    public const int Slow = 9;
    public const int Entangle = 10;
    public const int Silence = 11;
    public const int Stun = 12;
    public const int Sleep = 13;
    /// <summary>
    /// 14 and 15 are not used.
    /// </summary>
    public const int Confused = 16;
    public const int Cursed = 17;
    public const int Dazed = 18;
    public const int AbilityDecrease = 19;
    public const int AttackDecrease = 20;
    public const int DamageDecrease = 21;
    public const int DamageImmunityDecrease = 22;
    public const int ACDecrease = 23;
    public const int MovementSpeedDecrease = 24;
    public const int SavingThrowDecrease = 25;
    public const int ForceResistanceDecrease = 26;
    public const int SkillDecrease = 27;
    public const int Knockdown = 28;
    public const int NegativeLevel = 29;
    public const int SneakAttack = 30;
    public const int CriticalHit = 31;
    public const int Death = 32;
    /// <summary>
    /// The last immunity type.
    /// </summary>
    public const int Last = 32;

    /// <summary>
    /// Feedback message numbers for a sneak attack immunity and the generic damage immunity.
    /// </summary>
    public const int SneakAttackFeedback = 134;
    public const int DamageImmunityFeedback = 62;

    /// <summary>
    /// The feedback message a force point recovery leaves.
    /// </summary>
    public const int ForcePointsRegainedFeedback = 228;

    /// <summary>
    /// The feedback message a type shows when the creature is immune; 0 for types without one.
    /// </summary>
    public static int Feedback(int type)
    {
        // Trap, the decrease types, sneak attack and None give 0, so no immune-feedback line is
        // shown for them.
        return type switch
        {
            MindSpells => 132,
            Poison => 133,
            Disease => 125,
            Fear => 128,
            Paralysis => 130,
            Blindness => 139,
            Deafness => 140,
            Slow => 146,
            Entangle => 144,
            Silence => 145,
            Stun => 138,
            Sleep => 135,
            Confused => 137,
            Cursed => 141,
            Dazed => 136,
            Knockdown => 129,
            NegativeLevel => 131,
            CriticalHit => 126,
            Death => 127,
            _ => 0
        };
    }

    /// <summary>
    /// Whether a feedback message is a combat feedback message.
    /// </summary>
    public static bool IsCombatFeedback(int message)
    {
        // Holds 62 and 68 as well as the 125-146 block; 142 and 143 are not included.
        return message is (>= 125 and <= 141) or (>= 144 and <= 146) or 223 or 227 or ForcePointsRegainedFeedback
            or DamageImmunityFeedback or 68;
    }

    /// <summary>
    /// The string reference a feedback message leaves: 0 for messages whose string is blank,
    /// null for messages without one.
    /// </summary>
    public static uint? FeedbackStrRef(int message)
    {
        // Some entries are 0 because their string is blank; 228, although combat feedback, and any
        // unlisted number give null.
        return message switch
        {
            125 => 1479,
            126 => 1480,
            127 => 0,
            128 => 1481,
            129 => 1482,
            130 => 1483,
            131 => 1484,
            132 => 1485,
            133 => 1486,
            134 => 1487,
            135 => 1488,
            136 => 0,
            137 => 1489,
            138 => 1490,
            139 => 0,
            140 => 0,
            141 => 0,
            144 => 1491,
            145 => 0,
            146 => 1492,
            227 => 42531,
            62 => 1458,
            117 => 1473,
            _ => null
        };
    }

    /// <summary>
    /// The resolved feedback line with the name and the custom token substituted.
    /// </summary>
    public static string? FeedbackLine(TlkFile tlk, int message, string name, string custom1 = "")
    {
        // A message with no string reference gives null, while a strref of 0 still resolves
        // through the table.
        if (FeedbackStrRef(message) is not { } strref)
        {
            return null;
        }
        return tlk.GetString(strref)
            .Replace("<CUSTOM0>", name, StringComparison.Ordinal)
            .Replace("<CUSTOM1>", custom1, StringComparison.Ordinal);
    }
}
