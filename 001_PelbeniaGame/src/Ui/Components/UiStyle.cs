using System;
using Godot;
using Pelbenia.Core.Game;
using Pelbenia.Core.Ui;
using UiColor = Pelbenia.Core.Ui.UiColor;

namespace Pelbenia.Game.Ui.Components;

/// <summary>
/// The active <see cref="UiTheme"/>, with the Godot conversion in one place so a UI box cannot reach the authored
/// colour values in Core. Code states a <see cref="UiColorRole"/>, a <see cref="UiFontRole"/> and a
/// <see cref="UiVisualState"/>; how each is drawn already belongs to the theme. The theme is singleton state, so
/// every box reads the same one.
/// </summary>
public static class UiStyle
{
    /// <summary>The one border width; every box is drawn at this size so they all read the same.</summary>
    public const float Border = 2f;

    /// <summary>The width of a hover, drag or selection ring, drawn outside its box.</summary>
    public const float Ring = 3f;

    /// <summary>The width of the focus ring on a focusable control.</summary>
    public const float FocusRing = 3f;

    /// <summary>
    /// The corner radius of a window or page panel. These are round-rect panel styles, not pixel-stair circles; the
    /// radius is in the same game space as every other size here <see cref="UiControl"/> converts.
    /// </summary>
    public const float WindowRadius = 10f;

    /// <summary>The corner radius of an item panel: the action buttons, the list rows, the charge bar.</summary>
    public const float PanelRadius = 22f;

    /// <summary>The corner radius of a list row; the same curve as <see cref="PanelRadius"/>.</summary>
    public const float RowRadius = 22f;

    /// <summary>The corner radius of a slot or well, the ability slots and the charge bar's wells.</summary>
    public const float SlotRadius = 16f;

    /// <summary>The corner radius of a portrait and of the overlay buttons that cut the same portrait shape.</summary>
    public const float PortraitRadius = 14f;

    /// <summary>The corner radius of a stat well.</summary>
    public const float StatRadius = 14f;

    /// <summary>A window or screen title, shared across the popup windows and the menus.</summary>
    public const int TitleSize = 30;

    /// <summary>A section header inside a panel, also shared.</summary>
    public const int HeaderSize = 30;

    /// <summary>A pane heading or a list's caption row.</summary>
    public const int CaptionSize = 28;

    /// <summary>Ordinary row text, both the name and the description column.</summary>
    public const int RowSize = 26;

    /// <summary>The small detail beneath a row name.</summary>
    public const int RowDetailSize = 17;

    /// <summary>A wrapped prompt or note with no obvious alternative face.</summary>
    public const int PromptSize = 26;

    /// <summary>The body glyph size for ordinary text.</summary>
    public const int BodySize = 24;

    /// <summary>The default conversation text size.</summary>
    public const int ConversationSize = 27;

    /// <summary>The smaller conversation text size for longer lines.</summary>
    public const int SmallConversationSize = 24;

    /// <summary>The footer row beneath a dense window.</summary>
    public const int FooterSize = 32;

    /// <summary>A stat well's value.</summary>
    public const int StatSize = 24;

    /// <summary>A square deck glyph's side, and the size of an icon drawn in a centred slot.</summary>
    public const float GlyphSize = 40f;

    /// <summary>A class icon's dim level; the star behind one is bright itself, so the icon draws dimmed.</summary>
    public const float UnlitIcon = 0.42f;

    /// <summary>A disabled or spent control's alpha, drawn over its dim fill rather than instead of it.</summary>
    public const float DisabledAlpha = 0.45f;

    /// <summary>A filled bar segment's interior alpha, over <see cref="BarEmpty"/>'s faint interior.</summary>
    public const float BarFillAlpha = 0.6f;

    /// <summary>An empty bar segment's interior alpha, so an empty well still reads at a glance.</summary>
    public const float BarEmptyAlpha = 0.4f;

    private static UiTheme? _theme;

    /// <summary>The active theme; the default game's until a window chooses another, so a stray redraw still paints.</summary>
    public static UiTheme Theme => _theme ??= UiThemes.For(GameKind.K1);

    /// <summary>Raised once a new theme has taken effect, so the boxes that cached a colour repaint.</summary>
    public static event Action? Changed;

    /// <summary>Set the theme by game.</summary>
    public static void Use(GameKind game) => Use(UiThemes.For(game));

    /// <summary>Set the theme and tell the boxes. The same instance is a no-op, so redundant sets are free.</summary>
    public static void Use(UiTheme theme)
    {
        // This compares identity, not contents, so a different instance with the same colours
        // still raises Changed.
        if (ReferenceEquals(theme, _theme))
            return;
        _theme = theme;
        // Raised after the field is set, so handlers that read Theme see the new one.
        Changed?.Invoke();
    }

    /// <summary>A role's colour in the active theme, converted to Godot once.</summary>
    public static Color Color(UiColorRole role)
    {
        // Reading Theme once pins every role in this call to one theme and sets up the default if
        // none was chosen.
        var theme = Theme;
        // A role missing from this switch yields the default UiColor rather than throwing.
        UiColor color = role switch
        {
            UiColorRole.Accent => theme.Accent,
            UiColorRole.BrightAccent => theme.BrightAccent,
            UiColorRole.FadedBorder => theme.FadedBorder,
            UiColorRole.FocusBorder => theme.FocusBorder,
            UiColorRole.SelectedBorder => theme.SelectedBorder,
            UiColorRole.Panel => theme.Panel,
            UiColorRole.TitleText => theme.TitleText,
            UiColorRole.BodyText => theme.BodyText,
            UiColorRole.DisabledText => theme.DisabledText,
            UiColorRole.NewText => theme.NewText,
            UiColorRole.Combat => theme.Combat,
            UiColorRole.Health => theme.Health,
            UiColorRole.BarTrack => theme.BarTrack,
            UiColorRole.Force => theme.Force,
            UiColorRole.Friendly => theme.Friendly,
            UiColorRole.Warning => theme.Warning,
            UiColorRole.ClassSkill => theme.ClassSkill,
            UiColorRole.LightSide => theme.LightSide,
            UiColorRole.DarkSide => theme.DarkSide,
            UiColorRole.NoticeGreen => theme.NoticeGreen,
            UiColorRole.CardPlus => theme.CardPlus,
            UiColorRole.CardMinus => theme.CardMinus,
            UiColorRole.CardMain => theme.CardMain,
            UiColorRole.HealthFill => theme.HealthFill,
            UiColorRole.ForceFill => theme.ForceFill,
            UiColorRole.BarEmptyBorder => theme.BarEmptyBorder,
            UiColorRole.Buff => theme.Buff,
            UiColorRole.DarkFill => theme.DarkFill,
            UiColorRole.RaisedFill => theme.RaisedFill,
            UiColorRole.LevelUp => theme.LevelUp,
            _ => default,
        };
        return UiThemes.ToGodot(color);
    }

    /// <summary>
    /// A filled bar segment's border and interior for a role: the border is the role at full alpha, the interior the
    /// deeper <see cref="UiColorRole.HealthFill"/>/<see cref="UiColorRole.ForceFill"/> for health and force, the
    /// faded border for the accent, and the role darkened for anything else.
    /// </summary>
    public static (Color Border, Color Interior) BarFilled(UiColorRole role)
    {
        // Health and force have their own deeper fill roles, and the accent uses its faded border.
        // Any other role is its own colour darkened by 35%.
        Color interior = role switch
        {
            UiColorRole.Health => Color(UiColorRole.HealthFill),
            UiColorRole.Force => Color(UiColorRole.ForceFill),
            UiColorRole.Accent => Color(UiColorRole.FadedBorder),
            _ => Color(role).Darkened(0.35f),
        };
        // The alpha is scaled rather than replaced, so a translucent role stays fainter: an
        // interior at A = 0.8 ends at 0.48.
        return (Color(role), interior with { A = interior.A * BarFillAlpha });
    }

    /// <summary>
    /// An empty bar segment's border and interior, both from <see cref="UiColorRole.BarEmptyBorder"/>.
    /// </summary>
    public static (Color Border, Color Interior) BarEmpty()
    {
        Color border = Color(UiColorRole.BarEmptyBorder);
        // The interior is the border colour at a reduced alpha; an opaque border gives an interior
        // at A = 0.4.
        return (border, border with { A = border.A * BarEmptyAlpha });
    }

    /// <summary>A font role in the active theme's register.</summary>
    public static Font Font(UiFontRole role) => role switch
    {
        UiFontRole.Body => UiFonts.Body,
        UiFontRole.Mono => UiFonts.Mono,
        UiFontRole.Race => UiFonts.Race,
        UiFontRole.Conversation => UiFonts.Conversation,
        _ => UiFonts.Title,
    };

    /// <summary>
    /// The face a control draws with when it overrides the size. Conversation is the only role that overrides, so
    /// every other role is the theme's.
    /// </summary>
    public static Font Font(UiFontRole role, int px) => role switch
    {
        UiFontRole.Conversation => UiFonts.ConversationAt(px),
        _ => Font(role),
    };

    /// <summary>Tell any open box that the faces changed without a theme change.</summary>
    public static void FontsChanged() => Changed?.Invoke();

    /// <summary>
    /// The one state a box should draw itself in, given where focus and selection are on it; this only combines
    /// the inputs.
    /// </summary>
    public static UiVisualState State(bool focused, bool selected = false, bool disabled = false, bool isNew = false)
    {
        // Flags are OR'd together, so several states can hold at once. The border and text
        // resolvers decide which one shows.
        UiVisualState state = UiVisualState.Rest;
        if (focused)
            state |= UiVisualState.Focused;
        if (selected)
            state |= UiVisualState.Selected;
        if (disabled)
            state |= UiVisualState.Disabled;
        if (isNew)
            state |= UiVisualState.New;
        return state;
    }

    /// <summary>The <see cref="UiColorRole"/> a border takes in a state: focus over selection over the resting role.</summary>
    public static UiColorRole BorderRole(UiVisualState state, UiColorRole rest = UiColorRole.Accent, UiColorRole disabled = UiColorRole.FadedBorder)
    {
        // Focus outranks selection, and both outrank disabled, so a focused disabled box still
        // draws the focus border. Disabled only swaps the resting role.
        if ((state & UiVisualState.Focused) != 0)
            return UiColorRole.FocusBorder;
        if ((state & UiVisualState.Selected) != 0)
            return UiColorRole.SelectedBorder;
        return (state & UiVisualState.Disabled) != 0 ? disabled : rest;
    }

    /// <summary>The border colour a state takes: <see cref="BorderRole"/> resolved through the theme.</summary>
    public static Color BorderColor(UiVisualState state, UiColorRole rest = UiColorRole.Accent,
        UiColorRole disabled = UiColorRole.FadedBorder) => Color(BorderRole(state, rest, disabled));

    /// <summary>The <see cref="UiColorRole"/> a body text takes in a state.</summary>
    public static UiColorRole TextRole(UiVisualState state, UiColorRole rest = UiColorRole.TitleText)
    {
        // Text ranks differently from borders: disabled first, then new, then focus. A focused
        // disabled row therefore reads as disabled, while its border shows focus.
        if ((state & UiVisualState.Disabled) != 0)
            return UiColorRole.DisabledText;
        if ((state & UiVisualState.New) != 0)
            return UiColorRole.NewText;
        // Focused text takes the focus border colour, so the text matches its ring.
        return (state & UiVisualState.Focused) != 0 ? UiColorRole.FocusBorder : rest;
    }

    /// <summary>The body text colour a state takes: <see cref="TextRole"/> resolved through the theme.</summary>
    public static Color TextColor(UiVisualState state, UiColorRole rest = UiColorRole.TitleText) =>
        Color(TextRole(state, rest));

    /// <summary>The width a border takes in a state; focus and selection thicken the ring rather than recolour it.</summary>
    public static float StateStroke(UiVisualState state, float rest = Border) =>
        (state & (UiVisualState.Focused | UiVisualState.Selected)) != 0 ? Ring : rest;
}
