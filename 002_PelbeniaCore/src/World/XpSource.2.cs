using Pelbenia.Core.Scripting;

namespace Pelbenia.Core.World;

/// <summary>Why XP landed, for the player's feedback line: only kills and quest rewards draw an island-style "(+N) reason" line.</summary>
public enum XpSource
{
    /// <summary>
    /// The HookLabel text names the hook that awards the XP; the enum name itself is not shown to
    /// the player.
    /// </summary>
    [HookLabel("Kill")]                               Kill,
    [HookLabel("GivePlotXP")]                         Plot,
    [HookLabel("Dialogue plot XP")]                   DialoguePlot,
    [HookLabel("AddJournalQuestEntry")]               Quest,
    [HookLabel("Dialogue quest XP")]                  DialogueQuest,
    [HookLabel("GiveXPToCreature")]                   Script,
    [HookLabel("AddMultiClass (party)")]              MultiClass,
    [HookLabel("AwardStealthXP")]                     Stealth,
    /// <summary>
    /// Skill and Joining are TSL-only sources; their labels say so for the feedback line.
    /// </summary>
    [HookLabel("TSL skill use")]                      Skill,
    [HookLabel("TSL joining")]                        Joining,
    [HookLabel("Debug console")]                      Console,
    /// <summary>
    /// CatchUp is labelled as not hooked, so no hook fires for it.
    /// </summary>
    [HookLabel("Catch-up (not hooked)")]              CatchUp,
    [HookLabel("TSL AddMultiClass on a creature")]    MultiClassCreature,
    /// <summary>
    /// Row labels of the level-cap XP table (<see cref="LevelCapExperience.Scaled"/>); unlabelled, so not hooked.
    /// </summary>
    Faction, Assign, Module, Persuade, Deceive,
}
