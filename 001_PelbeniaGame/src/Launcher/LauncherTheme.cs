using System.Collections.Generic;
using Godot;

namespace Pelbenia.Game.Launcher;

/// <summary>
/// A quiet, dark look for one tool, kept apart from the game's own UI.
/// <para>
/// Everything runtime-built that this window draws — a list row, a badge, a caption, a tag, a
/// custom-tooltip panel — gets its <b>face</b> from <see cref="LauncherAssets"/>,
/// not from Godot's monospace project default. The window's controls also share one runtime
/// <see cref="Theme"/> (see <see cref="Build"/>).
/// </para>
/// </summary>
internal static class LauncherTheme
{
    public static readonly Color Background     = new("0b0d11");
    public static readonly Color Surface        = new("12151b");
    public static readonly Color SurfaceRaised  = new("1b1f27");
    public static readonly Color SurfaceHover   = new("252a34");
    public static readonly Color Border         = new(1f, 1f, 1f, 0.09f);
    public static readonly Color BorderStrong   = new(1f, 1f, 1f, 0.16f);
    public static readonly Color Text           = new("ecebe6");
    public static readonly Color Muted          = new("969ca6");
    public static readonly Color Faint          = new("6b717c");
    public static readonly Color Accent         = new("e0b252");
    public static readonly Color AccentHover    = new("ecc46c");
    public static readonly Color AccentPressed  = new("c39538");
    public static readonly Color AccentText     = new("17120a");
    public static readonly Color Good           = new("7cc794");
    public static readonly Color Warn           = new("e6b450");
    public static readonly Color Bad            = new("e5736b");
    public static readonly Color CloseHover     = new("c42b1c");

    /// <summary>
    /// The window's single theme, built once and assigned to the root <see cref="Control"/>.
    /// <para>
    /// Propagation does the rest: every button, toggle, popup, label, scroll bar and text field in
    /// the tree resolves this before Godot's built-in defaults — however late one is created, so no
    /// child needs its own colours and dynamically added rows inherit for free.
    /// </para>
    /// </summary>
    public static Theme Build()
    {
        // Weight 500 is the face every control falls back to; labels ask for other weights per
        // node.
        var theme = new Theme { DefaultFontSize = 16, DefaultFont = LauncherAssets.Font(500) };

        theme.SetColor("font_color", "Label", Text);

        foreach (var type in new[] { "Button", "CheckBox", "CheckButton" })
        {
            theme.SetColor("font_color", type, Text);
            theme.SetColor("font_hover_color", type, Colors.White);
            theme.SetColor("font_pressed_color", type, Text);
            theme.SetColor("font_focus_color", type, Text);
            theme.SetColor("font_hover_pressed_color", type, Text);
            // Disabled text and icons fade the muted grey further instead of picking a new colour,
            // so they stay in the same hue as the live state.
            theme.SetColor("font_disabled_color", type, Muted with { A = 0.55f });
            theme.SetColor("icon_normal_color", type, Text with { A = 0.85f });
            theme.SetColor("icon_hover_color", type, Colors.White);
            theme.SetColor("icon_pressed_color", type, Text);
            theme.SetColor("icon_focus_color", type, Text with { A = 0.85f });
            theme.SetColor("icon_disabled_color", type, Muted with { A = 0.5f });
            theme.SetConstant("h_separation", type, 8);
        }

        theme.SetStylebox("normal", "Button", Box(SurfaceRaised, Border));
        theme.SetStylebox("hover", "Button", Box(SurfaceHover, Accent with { A = 0.55f }));
        theme.SetStylebox("pressed", "Button", Box(new Color("2c313c"), Accent));
        theme.SetStylebox("hover_pressed", "Button", Box(new Color("2c313c"), Accent));
        // An empty focus box means keyboard focus draws no ring on top of the hover and pressed
        // plates.
        theme.SetStylebox("focus", "Button", new StyleBoxEmpty());
        theme.SetStylebox("disabled", "Button", Box(SurfaceRaised with { A = 0.45f }, new Color(1f, 1f, 1f, 0.04f)));

        // A CheckButton is, for Godot, a Button with a check mark in it. Without its own styleboxes
        // it inherits the Button's bordered, padded normal/hover/pressed plate — which is why the
        // switches rendered as boxed buttons at the row's left edge. The plate is made empty and the
        // switch track travels as the icon instead, so focus and check state still read.
        foreach (var state in new[] { "normal", "hover", "pressed", "hover_pressed", "focus", "disabled" })
            theme.SetStylebox(state, "CheckButton", new StyleBoxEmpty { ContentMarginTop = 2f, ContentMarginBottom = 2f });

        theme.SetIcon("checked", "CheckButton", LauncherAssets.Switch(true, disabled: false));
        theme.SetIcon("unchecked", "CheckButton", LauncherAssets.Switch(false, disabled: false));
        theme.SetIcon("checked_disabled", "CheckButton", LauncherAssets.Switch(true, disabled: true));
        theme.SetIcon("unchecked_disabled", "CheckButton", LauncherAssets.Switch(false, disabled: true));
        theme.SetConstant("h_separation", "CheckButton", 12);
        theme.SetColor("font_pressed_color", "CheckButton", Text);
        theme.SetColor("font_hover_color", "CheckButton", Colors.White);

        // The dropdown list. `MenuButton` hands its popup these, and `OptionButton` uses the same
        // class — but they are read from the theme at the instant the popup is built, so assigning
        // them afterwards ("the Launcher" node) left the popup on Godot's unreadable default.
        // The panel puts a hairline of margin between its edge and the rows: the rows carry their
        // own fill, so a flush box showed a light rim all the way round. The hover fill is
        // transparent — a filled idle panel let the corners through by 1px each
        var menu = Box(Surface, BorderStrong, 6, 6);
        // Only the sides get the 1px inset; top and bottom keep the 6 * 0.6 padding from Box.
        menu.ContentMarginLeft = menu.ContentMarginRight = 1f;
        theme.SetStylebox("panel", "PopupMenu", menu);
        // Radius, margin and border are all 0, so the row fill meets the panel's inset edge with
        // no rounded gap.
        theme.SetStylebox("hover", "PopupMenu", Box(SurfaceHover, new Color(0, 0, 0, 0), 0, 0, 0));
        theme.SetConstant("item_start_padding", "PopupMenu", 14);
        theme.SetConstant("item_end_padding", "PopupMenu", 14);
        theme.SetConstant("v_separation", "PopupMenu", 10);
        theme.SetColor("font_color", "PopupMenu", Text);
        theme.SetColor("font_hover_color", "PopupMenu", Colors.White);
        theme.SetFontSize("font_size", "PopupMenu", 14);

        // Cards and fields. Panels were a flat `StyleBoxEmpty`, so every rounded plate came from
        // `LauncherCard` reaching in with `AddThemeStyleboxOverride` — a dependency an unprepared
        // theme still showed, as will any `Panel`/`PanelContainer` built some other way.
        theme.SetStylebox("panel", "PanelContainer", Box(new Color(1f, 1f, 1f, 0.025f), Border, 8, 16));
        // A plain Panel stays unpainted; only PanelContainer gets the card plate, so bare Panels
        // used as spacers or hit areas draw nothing.
        theme.SetStylebox("panel", "Panel", new StyleBoxEmpty());

        theme.SetColor("font_color", "LineEdit", Text);
        theme.SetColor("caret_color", "LineEdit", Accent);
        theme.SetColor("selection_color", "LineEdit", Accent with { A = 0.35f });
        theme.SetStylebox("normal", "LineEdit", Box(Background, BorderStrong, 6, 9));
        theme.SetStylebox("focus", "LineEdit", Box(Background, Accent, 6, 9));
        theme.SetStylebox("read_only", "LineEdit", Box(Background, Border, 6, 9));

        theme.SetStylebox("background", "ProgressBar", Box(Background, Border, 4, 0));
        // Border 0 with the same colour means the fill has no edge of its own to blend with the
        // background box.
        theme.SetStylebox("fill", "ProgressBar", Box(Accent, Accent, 4, 0, 0));
        theme.SetColor("font_color", "ProgressBar", Text);
        theme.SetColor("font_outline_color", "ProgressBar", Background);
        // The dark outline keeps the percentage text legible where it crosses the amber fill.
        theme.SetConstant("outline_size", "ProgressBar", 4);

        theme.SetStylebox("panel", "ItemList", Box(Background, Border, 6, 6));
        theme.SetStylebox("focus", "ItemList", new StyleBoxEmpty());
        theme.SetColor("font_color", "ItemList", Text);

        // Hover text the panel does not hand over through `_MakeCustomTooltip` —
        // `set_error_with_tooltip`, the Browse tab's filter pips — still needs to be legible
        theme.SetStylebox("panel", "TooltipPanel", Box(new Color("1b1f27"), BorderStrong, 6, 8));
        theme.SetColor("font_color", "TooltipLabel", Text);
        theme.SetFontSize("font_size", "TooltipLabel", 14);

        // Scroll bars were Godot's grey (120,120,120 grabber across a 17px track), visible as a
        // stripe at the edge of the long mod list. The track is unpainted and the grabber is a
        // faint pill — reveal, not chrome
        foreach (var bar in new[] { "VScrollBar", "HScrollBar" })
        {
            // Margin 2 gives the track 6px of width and 1.2px of height padding even though
            // nothing is painted.
            theme.SetStylebox("scroll", bar, Box(new Color(0, 0, 0, 0), new Color(0, 0, 0, 0), 3, 2, 0));
            theme.SetStylebox("grabber", bar, Box(new Color(1f, 1f, 1f, 0.16f), new Color(1f, 1f, 1f, 0.16f), 3, 0, 0));
            theme.SetStylebox("grabber_highlight", bar, Box(new Color(1f, 1f, 1f, 0.28f), new Color(1f, 1f, 1f, 0.28f), 3, 0, 0));
            // Grabbing the bar shows the accent, matching the rule that amber means something is
            // in motion.
            theme.SetStylebox("grabber_pressed", bar, Box(Accent with { A = 0.6f }, Accent with { A = 0.6f }, 3, 0, 0));
        }

        return theme;
    }

    /// <summary>
    /// The single action a state is driven by. Amber, so the eye lands on it once.
    /// <para>
    /// Applied as per-node overrides rather than through <see cref="Build"/>: the theme is shared by
    /// every button, and only one control may carry the amber.
    /// </para>
    /// </summary>
    public static void Primary(Button button)
    {
        // Every stylebox is a new instance, so later changes to one primary button cannot leak
        // into the shared theme or another button.
        button.AddThemeStyleboxOverride("normal", Box(Accent, Accent, 6, 10));
        button.AddThemeStyleboxOverride("hover", Box(AccentHover, new Color("f6d88f"), 6, 10));
        button.AddThemeStyleboxOverride("pressed", Box(AccentPressed, Accent, 6, 10));
        button.AddThemeStyleboxOverride("hover_pressed", Box(AccentPressed, Accent, 6, 10));
        // Each font state is overridden, because any state left out would fall back to the theme's
        // light text on the amber fill.
        foreach (var color in new[] { "font_color", "font_hover_color", "font_pressed_color", "font_focus_color", "font_hover_pressed_color" })
            button.AddThemeColorOverride(color, AccentText);
        foreach (var color in new[] { "icon_normal_color", "icon_hover_color", "icon_pressed_color", "icon_focus_color" })
            button.AddThemeColorOverride(color, AccentText);
        button.AddThemeFontOverride("font", LauncherAssets.Font(600));
    }

    /// <summary>
    /// Brings a border's opacity into the fill colour before it is used as one.
    /// <para>
    /// Godot composites a border over the panel <b>opaquely</b>, and it joins the two colours in
    /// the wrong colour space: the seam between the top label and the strip under it still showed
    /// after the transparency was removed. Since the fill is already the background put through the
    /// same alpha, giving the border that alpha over the border's own colour is the same border,
    /// with nothing left for the compositor to blend.
    /// </para>
    /// </summary>
    public static Color OverFill(Color edge, Color fill)
    {
        var alpha = edge.A;
        // Fully transparent or fully opaque edges, and fills at or below half opacity, are
        // returned unchanged; the blend only holds when the fill is mostly solid.
        if (alpha <= 0f || alpha >= 1f || fill.A <= 0.5f) return edge;
        // Mixes the opaque edge colour into the fill by the edge's alpha and keeps the fill's
        // alpha. For example, white at 0.09 over 12151b gives a solid colour about 9% of the way
        // to white.
        return new Color(fill.Lerp(edge with { A = 1f }, edge.A), fill.A);
    }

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
        };
        // Side padding is always four more than the given margin, and the top and bottom padding
        // is 0.6 of it. With the default of 10, that is 14 at the sides and 6 at the top and
        // bottom.
        box.ContentMarginLeft = box.ContentMarginRight = (margin + 4);
        box.ContentMarginTop = box.ContentMarginBottom = margin * 0.6f;
        box.AntiAliasing = true;
        // A border of 0 leaves only the fill; the transparent-hover and pill boxes rely on this.
        box.SetBorderWidthAll(border);
        return box;
    }

    public static Label Label(string text, int size = 16, Color? color = null, bool wrap = false, int weight = 0)
    {
        var label = new Label { Text = text };
        // 16 is the theme's DefaultFontSize, so that size needs no override.
        if (size != 16) label.AddThemeFontSizeOverride("font_size", size);
        if (color is { } c) label.AddThemeColorOverride("font_color", c);
        // A weight of 0 or less keeps the theme's 500 face.
        if (weight > 0) label.AddThemeFontOverride("font", LauncherAssets.Font(weight));
        if (wrap) label.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        return label;
    }

    /// <summary>
    /// The launcher face at a weight with extra letter spacing, built once per weight and spacing.
    /// </summary>
    static readonly Dictionary<(int weight, int spacing), Font> SpacedFonts = [];

    public static Font Spaced(int weight, int spacing)
    {
        // Caches by weight and spacing pair, so repeated captions reuse one font object instead of
        // building a new spaced variant each time.
        if (!SpacedFonts.TryGetValue((weight, spacing), out var font))
            SpacedFonts[(weight, spacing)] = font = LauncherAssets.Spaced(LauncherAssets.Font(weight), spacing);
        return font;
    }

    /// <summary>A small, faint, letter-spaced caption for section headings.</summary>
    public static Label Heading(string text) => Caps(text, 13, Faint, 600, 2);

    /// <summary>
    /// Upper-cased, for the small caption rows. Uppercasing here — never in the caller — so the
    /// action's name stays `Token resource` while the pill reads `TOKEN RESOURCE`.
    /// <para>
    /// Spaced with <see cref="Spaced"/>; callers that pick their own face (a pill's bold) call
    /// <see cref="Spaced"/> themselves and replace the font.
    /// </para>
    /// </summary>
    public static Label Caps(string text, int size, Color color, int weight, int spacing)
    {
        // The invariant culture keeps uppercasing the same on every system locale.
        var label = new Label { Text = text.ToUpperInvariant() };
        label.AddThemeFontSizeOverride("font_size", size);
        label.AddThemeColorOverride("font_color", color);
        label.AddThemeFontOverride("font", Spaced(weight, spacing));
        return label;
    }

    public static Button IconButton(string text, string icon, int iconSize = 20) =>
        new() { Text = text, Icon = LauncherAssets.Icon(icon, iconSize) };
}
