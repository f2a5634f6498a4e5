namespace Pelbenia.Core.World;

/// <summary>The notification rows that play a UI sound and count toward the nag constructor.</summary>
public enum NotificationType
{
    /// <summary>
    /// The values are fixed row numbers with a gap from 12 to 19, so new members must not fill it
    /// by accident.
    /// </summary>
    Journal = 0,
    Credits = 1,
    PlotXp = 2,
    StealthXp = 3,
    Alignment = 4,
    AlignmentAlt = 5,
    Unused = 6,
    ItemReceived = 7,
    ItemLost = 8,
    LevelUpSound = 9,
    QuestSound = 10,
    QuestCompleteSound = 11,
    InfluenceGained = 20,
    InfluenceLost = 21,
    MaxForceGained = 22,
    MaxForceLost = 23,
}
