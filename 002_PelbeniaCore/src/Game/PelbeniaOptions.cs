using Pelbenia.Core.Localization;

namespace Pelbenia.Core.Game;

/// <summary>One titled box on the options page.</summary>
public sealed record PelbeniaOptionSection(string? Title, string? TitleKey, IReadOnlyList<OptionKey> Keys)
{
    public PelbeniaOptionSection(IReadOnlyList<OptionKey> keys) : this(null, null, keys) { }

    /// <summary>
    /// The displayed heading: the translation of <see cref="TitleKey"/> where one is set,
    /// otherwise the literal <see cref="Title"/>.
    /// </summary>
    public string DisplayTitle
        => TitleKey is { } key ? Strings.T(key) : Title!;
}

/// <summary>One group of the options page: a header and its boxes.</summary>
public sealed record PelbeniaOptionGroup(
    string Label, string? LabelKey, IReadOnlyList<PelbeniaOptionSection> Sections)
{
    /// <summary>
    /// The game's own word for the group's heading, where the game has one.
    /// </summary>
    public GameStrRef? LabelWord { get; init; }

    /// <summary>
    /// The heading displayed: taken from the game where one exists at all.
    /// <see cref="LabelKey"/> has to win over <see cref="Label"/>, which the built-in groups
    /// have set as well — otherwise this retranslated to the English literal for every language.
    /// </summary>
    public string DisplayLabel
        => LabelWord is { } word ? GameStrings.Get(word)
            : Strings.T(LabelKey ?? Label);

    /// <summary>Every key of the group, section by section.</summary>
    public IEnumerable<OptionKey> Keys => Sections.SelectMany(s => s.Keys);
}

/// <summary>
/// The options page as catalogue data: its groups, their boxes and the keys in each.
/// </summary>
public static class PelbeniaOptionGroups
{
    /// <summary>
    /// The literal titles of the interface group's three boxes in All. Those boxes also set a
    /// TitleKey, so DisplayTitle shows the translation and never these strings. Comparing against
    /// Title therefore gives the same result in every language.
    /// </summary>
    public const string MainSection = "Main";
    public const string HudSection = "HUD";
    public const string ConversationsSection = "Conversations";

    /// <summary>Every group of the page, in page order.</summary>
    public static readonly IReadOnlyList<PelbeniaOptionGroup> All =
    [
        new("Interface", "options.group.interface",
        [
            new PelbeniaOptionSection("Main", "options.section.main",
            [
                OptionsSchema.Interface,
                OptionsSchema.UiScale,
                OptionsSchema.InterfaceFont,
                OptionsSchema.GlyphStyle,
                OptionsSchema.InterfaceLanguage,
                OptionsSchema.TextEncoding,
            ]),
            new("HUD", "options.section.hud", [OptionsSchema.TargetWidget, OptionsSchema.ShowFps]),
            new("Conversations", "options.section.conversations",
            [
                OptionsSchema.ModernConversation,
                OptionsSchema.ConversationNarrowText,
                OptionsSchema.SmallerConversationText,
                OptionsSchema.ConversationChoiceNumbers,
                OptionsSchema.ThrottleConversationSkip,
            ]),
        ]),
        new("Gameplay", null,
        [
            new PelbeniaOptionSection(
            [
                OptionsSchema.ReverseIngameYAxis,
                OptionsSchema.PadInvertCameraY,
                OptionsSchema.DisableVerticalCamera,
                OptionsSchema.ScreenEdgeTurning,
            ]),
        ])
        {
            LabelWord = new GameStrRef(42166, "Gameplay"),
        },
        new("Graphics", null,
        [
            new PelbeniaOptionSection(
            [
                OptionsSchema.Ssao,
                OptionsSchema.ForceSpeed,
                OptionsSchema.Smaa,
                OptionsSchema.FrameRateLimit,
                OptionsSchema.ShadowStyle,
                OptionsSchema.AdditionalLighting,
                OptionsSchema.Water,
                OptionsSchema.Weather,
                OptionsSchema.FireEffects,
                OptionsSchema.Haze,
            ]),
        ])
        {
            LabelWord = new GameStrRef(
                    47994,
                    48690,
                    "Graphics"),
        },
        new("Visuals", "options.group.visuals", [new PelbeniaOptionSection(
        [
            OptionsSchema.LightsaberBlades,
            OptionsSchema.HolsterWeapons,
            OptionsSchema.HideWeaponsWhenSeated,
            OptionsSchema.CanopyGlass,
        ])]),
        new("Audio", "options.group.audio", [new PelbeniaOptionSection(
        [
            OptionsSchema.SpeakerSetup,
            OptionsSchema.MonoAudio,
        ])]),
        new("Convenience", "options.group.convenience", [new PelbeniaOptionSection(
        [
            OptionsSchema.TargetRange,
            OptionsSchema.ContainerEmptyMarker,
            OptionsSchema.DatapadsReadOnLoot,
            OptionsSchema.ChooseMedicalTarget,
            OptionsSchema.StoreConfirmations,
        ])]),
        new("Controller", "options.group.controller", [new PelbeniaOptionSection(
        [
            OptionsSchema.PadCameraSpeed,
            OptionsSchema.PadDeadZone,
            OptionsSchema.ControllerVibration,
        ])]),
    ];

    /// <summary>
    /// Whether <paramref name="key"/> is listed on the page in <paramref name="view"/>: never when
    /// hidden; in the original view always, otherwise only keys of neither the graphics nor the
    /// gameplay page and not among the extended keys.
    /// </summary>
    public static bool Lists(OptionKey key, PelbeniaOptionsView view)
        => !key.Hidden && (view == PelbeniaOptionsView.Original
            || (!key.GraphicsPage && !key.GameplayPage && !OptionsSchema.ExtendedKeys.Contains(key)));

    /// <summary>The groups for a view, keeping only listed keys; drops empty sections and groups.</summary>
    public static IReadOnlyList<PelbeniaOptionGroup> For(PelbeniaOptionsView view)
        => All
            .Select(g => g with
            {
                Sections = g.Sections
                    .Select(s => s with
                    {
                        Keys = s.Keys.Where(k => Lists(k, view)).ToArray(),
                    })
                    .Where(s => s.Keys.Count > 0)
                    .ToArray(),
            })
            .Where(g => g.Sections.Count > 0)
            .ToArray();

    /// <summary>
    /// The displayed labels of every key in the group, one per line.
    /// </summary>
    public static string Description(PelbeniaOptionGroup group)
        => string.Join('\n', group.Keys.Select(k => k.DisplayLabel));
}
