using System;
using System.Collections.Generic;

namespace Pelbenia.Core.Game;

/// <summary>
/// One shadow-detail level on the Graphics page's Shadows widget, ordered
/// from high to off.
/// </summary>
public enum ShadowsLevel
{
    High,
    Medium,
    Low,
    Off,
}

/// <summary>
/// The level's composition from the shadow keys: Off exactly when shadows
/// are off, Low when they are hard, High when soft with the Pelbenia style,
/// Medium otherwise.
/// </summary>
public static class ShadowsLevels
{
    public const string Description = "How characters and objects cast " +
        "shadows. Medium and Low follow the original game, with soft or " +
        "hard edges. High is Medium with more detailed shadows: " +
        "characters cast the shape of their bodies and heads instead of " +
        "the original's rough stand-ins, and large objects such as " +
        "speeders cast in sunlight. Off turns shadows off. Performance " +
        "impact: minimal.";

    /// <summary>
    /// Out-of-range casts are clamped, so negative values show as High and values above Off show as
    /// Off.
    /// </summary>
    public static string DisplayName(ShadowsLevel level) =>
        Math.Clamp((int)level, 0, (int)ShadowsLevel.Off) switch
        {
            0 => Pelbenia.Core.Localization.GameStrings.Get(Pelbenia.Core.Ui.GameWords.High),
            1 => Pelbenia.Core.Localization.GameStrings.Get(Pelbenia.Core.Ui.GameWords.Medium),
            2 => Pelbenia.Core.Localization.GameStrings.Get(Pelbenia.Core.Ui.GameWords.Low),
            _ => Pelbenia.Core.Localization.Strings.T("options.shadows.off"),
        };

    public static string DisplayDescription => OptionsSchema.ShadowStyle.DisplayDescription ?? "";

    /// <summary>
    /// The order of these checks is the rule: softness decides only when shadows are on, and the
    /// style decides only when they are soft.
    /// </summary>
    public static ShadowsLevel From(bool shadows, bool soft, ShadowStyle style) =>
        !shadows ? ShadowsLevel.Off
        : !soft ? ShadowsLevel.Low
        : style == ShadowStyle.Pelbenia ? ShadowsLevel.High
        : ShadowsLevel.Medium;

    /// <summary>Case-insensitive exact name match.</summary>
    public static ShadowsLevel? Parse(string text)
    {
        // The input is trimmed, so " low " parses as Low; the index maps to the level, so Names
        // must follow the enum order.
        for (int i = 0; i < Names.Count; i++)
            if (string.Equals(Names[i], text.Trim(), StringComparison.OrdinalIgnoreCase))
                return (ShadowsLevel)i;
        return null;
    }

    /// <summary>High uses the Pelbenia style; every other level Original.</summary>
    public static ShadowStyle Style(ShadowsLevel level) =>
        level == ShadowsLevel.High ? ShadowStyle.Pelbenia : ShadowStyle.Original;

    /// <summary>
    /// Low is the only hard level; Off is also not soft, which matches the setter clearing
    /// SoftShadows.
    /// </summary>
    public static bool Soft(ShadowsLevel level) =>
        level is ShadowsLevel.High or ShadowsLevel.Medium;

    /// <summary>The levels' English names, in level order.</summary>
    public static readonly IReadOnlyList<string> Names = new[]
    {
        "High",
        "Medium",
        "Low",
        "Off",
    };
}
