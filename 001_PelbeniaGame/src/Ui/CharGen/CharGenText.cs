/*
 * Turns character-generation values into display text by looking up localized game strings:
 * abilities through a shared word table, level-up steps through a local table, and a gender and
 * class pair through one formatted string key.
 */
using Pelbenia.Core.Ui;
using Pelbenia.Core.World;

namespace Pelbenia.Game.Ui.CharGen;

internal static class CharGenText
{
    /// <summary>
    /// Indexed by the level-up step's integer value, so entry order must follow the step order; a
    /// step value of 3 picks the fourth entry, "Powers".
    /// </summary>
    private static readonly Pelbenia.Core.Localization.GameStrRef[] Steps =
    [
        new Pelbenia.Core.Localization.GameStrRef(209, "Attributes"),
        new Pelbenia.Core.Localization.GameStrRef(233, "Skills"),
        new Pelbenia.Core.Localization.GameStrRef(CommonStrRefs.Feats, "Feats"),
        new Pelbenia.Core.Localization.GameStrRef(1072, "Powers"),
        new Pelbenia.Core.Localization.GameStrRef(1073, "Accept")
    ];

    /// <summary>
    /// Uses the ability's integer value as the index into the shared abilities table.
    /// </summary>
    public static string AbilityName(Ability ability) =>
        Pelbenia.Core.Localization.GameStrings.Get(GameWords.Abilities[(int)ability]);

    public static string StepName(LevelUpStep step) =>
        Pelbenia.Core.Localization.GameStrings.Get(Steps[(int)step]);

    /// <summary>
    /// Gender and class name fill the formatted string in that order.
    /// </summary>
    public static string GenderClass(string gender, string className) =>
        Pelbenia.Core.Localization.Strings.T("chargen.common.gender_class", gender, className);
}
