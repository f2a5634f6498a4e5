/*
 * Builds the dark workshop look for Godot controls: a fixed color palette, a Theme that restyles
 * labels, buttons, panels, progress bars, tooltips and scrollbars, and helpers that create or
 * restyle individual controls. The Theme from Build only reaches controls under the node it is
 * assigned to, while Primary and Label add per-control overrides that win over it. Every rounded,
 * bordered style goes through Box, which uses OverFill to blend translucent borders into opaque
 * fills. Fonts and icons come from LauncherAssets by weight or name.
 */
using Godot;
using Pelbenia.Game.Launcher;
using Pelbenia.Game.Ui;

namespace Pelbenia.Game.Workshop;

internal static class WorkshopTheme
{
    public static readonly Color Background = new("0b0d11");
    public static readonly Color Surface = new("12151b");
    public static readonly Color SurfaceRaised = new("1b1f27");
    public static readonly Color SurfaceHover = new("252a34");
    /// <summary>
    /// White at 9% alpha; on an opaque fill, Box turns it into a solid blended color instead of
    /// keeping it translucent.
    /// </summary>
    public static readonly Color Border = new(1, 1, 1, 0.09f);
    public static readonly Color BorderStrong = new(1, 1, 1, 0.16f);
    public static readonly Color Text = new("ecebe6");
    public static readonly Color Muted = new("969ca6");
    public static readonly Color Accent = new("e0b252");
    public static readonly Color AccentHover = new("ecc46c");
    public static readonly Color AccentPressed = new("c39538");
    public static readonly Color AccentText = new("17120a");
    public static readonly Color Warn = new("e6b450");

    public static Theme Build()
    {
        // Godot's default Theme paints grey panels/buttons everywhere;
        // overriding these (Panel, PanelContainer, Button) stops anything
        // from looking generic.
        var theme = new Theme
        {
            DefaultFontSize = 16,
            DefaultFont = LauncherAssets.Font(500),
        };

        theme.SetColor("font_color", "Label", Text);
        theme.SetColor("font_color", "Button", Text);
        // Only hover brightens button text to pure white; the other states keep Text.
        theme.SetColor("font_hover_color", "Button", Color.Color8(255, 255, 255, 255));
        theme.SetColor("font_pressed_color", "Button", Text);
        theme.SetColor("font_focus_color", "Button", Text);
        theme.SetColor("font_hover_pressed_color", "Button", Text);
        theme.SetColor("font_disabled_color", "Button", new Color(Muted, 0.55f));
        theme.SetColor("icon_normal_color", "Button", new Color(Text, 0.85f));
        theme.SetColor("icon_hover_color", "Button", new Color("ffffff"));
        theme.SetColor("icon_pressed_color", "Button", Text);
        theme.SetColor("icon_focus_color", "Button", new Color(Text, 0.85f));
        theme.SetColor("icon_disabled_color", "Button", new Color(Muted, 0.5f));
        theme.SetConstant("h_separation", "Button", 8);

        // With radius 6 and margin 10, Box gives 6px corners, 14px side margins and 6px top and
        // bottom margins.
        theme.SetStylebox("normal", "Button", Box(SurfaceRaised, Border, 6, 10));
        theme.SetStylebox("hover", "Button", Box(SurfaceHover, new Color(Accent, 0.55f), 6, 10));
        theme.SetStylebox("pressed", "Button", Box(new Color("2c313c"), Accent, 6, 10));
        theme.SetStylebox("hover_pressed", "Button", Box(new Color("2c313c"), Accent, 6, 10));
        // An empty focus stylebox means no focus ring is drawn over buttons.
        theme.SetStylebox("focus", "Button", new StyleBoxEmpty());
        theme.SetStylebox("disabled", "Button", Box(new Color(SurfaceRaised, 0.45f), new Color(1f, 1f, 1f, 0.04f), 6, 10));

        // The fill is only 2.5% opaque, so OverFill leaves Border translucent here.
        theme.SetStylebox("panel", "PanelContainer", Box(new Color(1, 1, 1, 0.025f), Border, 8, 16));
        // A plain Panel draws nothing, so only PanelContainer shows a visible box.
        theme.SetStylebox("panel", "Panel", new StyleBoxEmpty());

        theme.SetStylebox("background", "ProgressBar", Box(Background, Border, 4, 0));
        // A border width of 0 gives the fill no stroke, and margin 0 gives it no content inset.
        theme.SetStylebox("fill", "ProgressBar", Box(Accent, Accent, 4, 0, 0));
        theme.SetColor("font_color", "ProgressBar", Text);
        theme.SetColor("font_outline_color", "ProgressBar", Background);
        // An outline in the Background color keeps the percentage text readable where it crosses
        // the accent fill.
        theme.SetConstant("outline_size", "ProgressBar", 4);

        theme.SetStylebox("panel", "TooltipPanel", Box(new Color("1b1f27"), BorderStrong, 6, 8));
        theme.SetColor("font_color", "TooltipLabel", Text);
        theme.SetFontSize("font_size", "TooltipLabel", 14);

        foreach (string scrollbar in new[] { "VScrollBar", "HScrollBar" })
        {
            // The track is fully transparent with no border, so only the grabber is visible.
            theme.SetStylebox("scroll", scrollbar, Box(new Color(0, 0, 0, 0), new Color(0, 0, 0, 0), 3, 2, 0));
            theme.SetStylebox("grabber", scrollbar, Box(new Color(1f, 1f, 1f, 0.16f), new Color(1f, 1f, 1f, 0.16f), 3, 0, 0));
            theme.SetStylebox("grabber_highlight", scrollbar, Box(new Color(1f, 1f, 1f, 0.28f), new Color(1f, 1f, 1f, 0.28f), 3, 0, 0));
            theme.SetStylebox("grabber_pressed", scrollbar, Box(new Color(Accent, 0.6f), new Color(Accent, 0.6f), 3, 0, 0));
        }

        return theme;
    }

    public static void Primary(Button button)
    {
        // Overrides set on the button itself beat the Theme entries from Build. The disabled
        // stylebox and disabled colors are left alone, so the Theme's disabled look still applies.
        button.AddThemeStyleboxOverride("normal", Box(Accent, Accent, 6, 10));
        button.AddThemeStyleboxOverride("hover", Box(AccentHover, new Color("f6d88f"), 6, 10));
        button.AddThemeStyleboxOverride("pressed", Box(AccentPressed, Accent, 6, 10));
        button.AddThemeStyleboxOverride("hover_pressed", Box(AccentPressed, Accent, 6, 10));
        foreach (string color in new[] { "font_color", "font_hover_color", "font_pressed_color", "font_focus_color", "font_hover_pressed_color" })
        {
            button.AddThemeColorOverride(color, AccentText);
        }
        foreach (string color in new[] { "icon_normal_color", "icon_hover_color", "icon_pressed_color", "icon_focus_color" })
        {
            button.AddThemeColorOverride(color, AccentText);
        }

        // Weight 600 is heavier than the Theme default of 500.
        button.AddThemeFontOverride("font", LauncherAssets.Font(600));
    }

    // Alpha-composite a translucent stroke over the fill so a washed-out border
    // can't read as brighter than the fill it sits on.
    private static Color OverFill(Color edge, Color fill)
    {
        float a = edge.A;
        // Fully transparent or fully opaque edges, and fills at most 50% opaque, are returned
        // unchanged.
        if (a <= 0f || a >= 1f || fill.A <= 0.5f)
        {
            return edge;
        }

        // Example: SurfaceRaised red 0x1b (about 0.106) under Border (alpha 0.09) gives 0.106 + (1
        // - 0.106) * 0.09, about 0.186. The result takes the fill's alpha.
        Color flat = fill.Lerp(new Color(edge, 1f), edge.A);
        return new Color(flat, fill.A);
    }

    /// <summary>
    /// Side margins are margin + 4 and vertical margins are margin * 0.6. For margin 10 that is 14
    /// and 6.
    /// </summary>
    public static StyleBoxFlat Box(Color fill, Color edge, int radius = 6, int margin = 10, int border = 1)
    {
        var box = new StyleBoxFlat
        {
            BgColor = fill,
            BorderColor = OverFill(edge, fill),
            CornerRadiusTopLeft = radius,
            CornerRadiusTopRight = radius,
            CornerRadiusBottomLeft = radius,
            CornerRadiusBottomRight = radius,
            ContentMarginLeft = margin + 4,
            ContentMarginRight = margin + 4,
            ContentMarginTop = margin * 0.6f,
            ContentMarginBottom = margin * 0.6f,
            AntiAliasing = true,
        };
        // The width applies to all four sides.
        box.SetBorderWidthAll(border);
        return box;
    }

    public static Label Label(string text, int size = 16, Color? color = null, bool wrap = false, int weight = 0)
    {
        var label = new Label { Text = text };
        // 16 matches the Theme's DefaultFontSize, so no override is needed for it.
        if (size != 16)
        {
            label.AddThemeFontSizeOverride("font_size", size);
        }

        if (color.HasValue)
        {
            label.AddThemeColorOverride("font_color", color.Value);
        }

        // Weight 0 keeps the Theme's default font.
        if (weight > 0)
        {
            label.AddThemeFontOverride("font", LauncherAssets.Font(weight));
        }

        if (wrap)
        {
            label.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        }

        return label;
    }

    /// <summary>
    /// The icon is loaded at iconSize. Its tint comes from the Theme's icon color entries, or from
    /// Primary's overrides if that is applied.
    /// </summary>
    public static Button IconButton(string text, string icon, int iconSize = 20)
    {
        return new Button
        {
            Text = text,
            Icon = LauncherAssets.Icon(icon, iconSize),
        };
    }
}
