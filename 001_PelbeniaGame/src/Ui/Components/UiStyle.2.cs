using System;
using System.Linq;
using Pelbenia.Core.Game;
using Pelbenia.Core.Ui;
using Pelbenia.Game.Character;
using Pelbenia.Game.Ui.Drawing;
using Pelbenia.Game.Ui.Glyphs;
using Godot;

namespace Pelbenia.Game.Ui.Components;

/// <summary>
/// Every primitive the interface draws with, in one place. Everything here is
/// pixels, never a fraction of the viewport.
///
/// Colours and the theme come from the shared UI core; this only translates
/// them into Godot's types.
/// </summary>
public static class UiStyle
{
    /// <summary>
    /// Stays null until first read or Use; a read before any Use settles on the Rpg theme without
    /// raising Changed.
    /// </summary>
    static UiTheme? _theme;
    public static UiTheme Theme => _theme ??= UiThemes.For(GameKind.Rpg);

    /// <summary>
    /// Raised when <see cref="Use"/> changes the theme or when
    /// <see cref="FontsChanged"/> is called. Anything that caches a colour or a
    /// measurement has to listen for this.
    /// </summary>
    public static event Action? Changed;

    /// <summary>
    /// Colours follow the running game.
    /// </summary>
    public static void Use(GameKind game) => Use(UiThemes.For(game));

    public static void Use(UiTheme theme)
    {
        // Reference check, not equality: handing in the current theme again does nothing, so
        // listeners only rebuild when a different theme object arrives. An equal but distinct
        // instance still raises Changed.
        if (ReferenceEquals(theme, _theme))
            return;
        // The theme is stored before the event fires, so a handler that reads Theme or Color
        // already sees the new colours.
        _theme = theme;
        Changed?.Invoke();
    }

    // -- colour ---------------------------------------------------------

    public static Color  Color(UiColorRole role) => UiThemes.ToGodot(role switch
    {
        UiColorRole.Accent         => Theme.Accent,
        UiColorRole.BrightAccent   => Theme.BrightAccent,
        UiColorRole.FadedBorder    => Theme.FadedBorder,
        UiColorRole.FocusBorder    => Theme.FocusBorder,
        UiColorRole.SelectedBorder => Theme.SelectedBorder,
        UiColorRole.Panel          => Theme.Panel,
        UiColorRole.TitleText      => Theme.TitleText,
        UiColorRole.BodyText       => Theme.BodyText,
        UiColorRole.DisabledText   => Theme.DisabledText,
        UiColorRole.NewText        => Theme.NewText,
        UiColorRole.Combat         => Theme.Combat,
        UiColorRole.Health         => Theme.Health,
        UiColorRole.BarTrack       => Theme.BarTrack,
        UiColorRole.Force          => Theme.Force,
        UiColorRole.Friendly       => Theme.Friendly,
        UiColorRole.Warning        => Theme.Warning,
        UiColorRole.ClassSkill     => Theme.ClassSkill,
        UiColorRole.LightSide      => Theme.LightSide,
        UiColorRole.DarkSide       => Theme.DarkSide,
        UiColorRole.NoticeGreen    => Theme.NoticeGreen,
        UiColorRole.CardPlus       => Theme.CardPlus,
        UiColorRole.CardMinus      => Theme.CardMinus,
        UiColorRole.CardMain       => Theme.CardMain,
        UiColorRole.HealthFill     => Theme.HealthFill,
        UiColorRole.ForceFill      => Theme.ForceFill,
        UiColorRole.BarEmptyBorder => Theme.BarEmptyBorder,
        UiColorRole.Buff           => Theme.Buff,
        UiColorRole.DarkFill       => Theme.DarkFill,
        UiColorRole.RaisedFill     => Theme.RaisedFill,
        UiColorRole.LevelUp        => Theme.LevelUp,
        _                          => default,
    });

    /// <summary>
    /// Border and fill for a progress bar: the border is the reading's own
    /// colour, the fill is the reading's fill colour at reduced alpha.
    /// </summary>
    public static (Color border, Color fill) BarFilled(UiColorRole role)
    {
        // Health, Force and Accent borrow a dedicated fill colour; any other role fills with its
        // own colour darkened by 35%.
        var fill = role switch
        {
            UiColorRole.Health => Color(UiColorRole.HealthFill),
            UiColorRole.Force  => Color(UiColorRole.ForceFill),
            UiColorRole.Accent => Color(UiColorRole.FadedBorder),
            _                  => Color(role).Darkened(0.35f),
        };
        var border = Color(role);
        // Alpha is scaled after the fill is chosen, so it also applies to the dedicated fill
        // colours. A fill with alpha 1.0 ends at 0.6.
        fill.A *= BarFillAlpha;
        return (border, fill);
    }

    /// <summary>
    /// An empty slot: its own outline, with a dimmed fill of the same colour.
    /// </summary>
    public static (Color border, Color fill) BarEmpty()
    {
        var border = Color(UiColorRole.BarEmptyBorder);
        // Color is a value type, so this is a copy; lowering its alpha leaves the border opaque.
        var fill = border;
        // A border with alpha 1.0 gives a fill at 0.4.
        fill.A *= BarEmptyAlpha;
        return (border, fill);
    }

    // -- typography -----------------------------------------------------

    public static Font Font(UiFontRole role) => role switch
    {
        UiFontRole.Body         => UiFonts.Body,
        UiFontRole.Mono         => UiFonts.Mono,
        UiFontRole.Race         => UiFonts.Race,
        UiFontRole.Conversation => UiFonts.Conversation,
        _                        => UiFonts.Title,
    };

    /// <summary>
    /// Conversation text at a given pixel size; other roles ignore the size.
    /// </summary>
    public static Font Font(UiFontRole role, int px) => role == UiFontRole.Conversation
        ? UiFonts.ConversationAt(px)
        : Font(role);

    /// <summary>
    /// The fonts were swapped. Anything that sized itself to the old faces has
    /// to re-measure, so this raises the same event a theme change does.
    /// </summary>
    public static void FontsChanged() => Changed?.Invoke();

    // -- visual state ---------------------------------------------------

    public static UiVisualState State(bool focused, bool selected = false, bool disabled = false, bool isNew = false)
        => (focused  ? UiVisualState.Focused : 0)
         | (selected ? UiVisualState.Selected : 0)
         | (disabled ? UiVisualState.Disabled : 0)
         | (isNew    ? UiVisualState.New : 0);

    /// <summary>Border colour role for a state. Focus always wins.</summary>
    public static UiColorRole BorderRole(UiVisualState state, UiColorRole rest = UiColorRole.Accent,
                                         UiColorRole disabled = UiColorRole.FadedBorder)
    {
        // Order sets precedence: focus, then selection, then disabled. A focused, disabled item
        // still gets the focus border.
        if ((state & UiVisualState.Focused)  != 0) return UiColorRole.FocusBorder;
        if ((state & UiVisualState.Selected) != 0) return UiColorRole.SelectedBorder;
        return (state & UiVisualState.Disabled) != 0 ? disabled : rest;
    }

    public static Color BorderColor(UiVisualState state, UiColorRole rest = UiColorRole.Accent,
                                    UiColorRole disabled = UiColorRole.FadedBorder)
        => Color(BorderRole(state, rest, disabled));

    /// <summary>
    /// Text colour role for a state. Disabled wins, then <c>New</c>, then focus.
    /// </summary>
    public static UiColorRole TextRole(UiVisualState state, UiColorRole rest = UiColorRole.TitleText)
    {
        // Text uses the opposite order from borders: a disabled item reads as disabled even while
        // focused, and New outranks focus.
        if ((state & UiVisualState.Disabled) != 0) return UiColorRole.DisabledText;
        if ((state & UiVisualState.New)      != 0) return UiColorRole.NewText;
        // Focused text reuses the focus border colour, so text and ring match.
        return (state & UiVisualState.Focused) != 0 ? UiColorRole.FocusBorder : rest;
    }

    public static Color TextColor(UiVisualState state, UiColorRole rest = UiColorRole.TitleText)
        => Color(TextRole(state, rest));

    /// <summary>
    /// Focus or selection thickens the stroke to Ring (3 px against the default 2); disabled and
    /// new keep the resting width.
    /// </summary>
    public static float  StateStroke(UiVisualState state, float rest = Border)
        => (state & (UiVisualState.Focused | UiVisualState.Selected)) != 0
            ? Ring
            : rest;

    // -- metrics --------------------------------------------------------

    public const float Border = 2;      // box / chamfer stroke
    /// <summary>
    /// Same width as FocusRing, but the two are separate constants and can be changed
    /// independently.
    /// </summary>
    public const float Ring   = 3;      // glow ring, slot outline

    /// <summary>
    /// Focus ring on a round control (a trigger, a canvas button).
    /// </summary>
    public const float FocusRing = 3;

    /// <summary>
    /// Radii are in pixels, like every metric here, so they do not scale with the viewport.
    /// </summary>
    public const float WindowRadius   = 84;
    public const float PanelRadius    = 22;
    public const float RowRadius      = 22;
    public const float SlotRadius     = 16;
    public const float PortraitRadius = 14;
    public const float StatRadius     = 14;

    /// <summary>
    /// Sizes are pixel font sizes. Only the Conversation role takes a size through Font(role, px);
    /// other roles ignore it.
    /// </summary>
    public const int TitleSize        = 30;
    public const int HeaderSize       = 30;
    public const int CaptionSize      = 28;
    public const int RowSize          = 26;
    public const int RowDetailSize    = 17;
    public const int PromptSize       = 26;
    public const int BodySize         = 24;
    public const int ConversationSize = 27;
    public const int FooterSize     = 32;
    public const int StatSize       = 24;
    public const int SmallConversationSize = 24;

    /// <summary>Slot and trigger glyphs.</summary>
    public const float GlyphSize   = 40;

    // -- states ---------------------------------------------------------

    public const float UnlitIcon    = 0.42f;   // resting button glyph
    /// <summary>
    /// Alphas are multipliers in 0..1, applied to a colour's existing alpha.
    /// </summary>
    public const float DisabledAlpha = 0.45f;
    public const float BarFillAlpha  = 0.6f;
    public const float BarEmptyAlpha = 0.4f;
}
