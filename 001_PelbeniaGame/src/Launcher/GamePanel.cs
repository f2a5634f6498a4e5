using Pelbenia.Core.Game;
using Pelbenia.Core.Localization;
using Godot;

namespace Pelbenia.Game.Launcher;

/// <summary>
/// One half of the split launcher (the KotOR design from the mockups): the game's
/// artwork, its title, and at the bottom the action bar - a solid Play/Install button
/// joined to a cog for that game's settings. Hovering the panel crossfades the art
/// from its muted tint to full colour, which is how focus reads without a border.
/// </summary>
internal sealed partial class GamePanel : Control
{
    /// <summary>
    /// Heights and widths here are in pixels; the bar layout in Layout derives from these.
    /// </summary>
    private const float BarHeight = 58;

    /// <summary>The narrowest the action bar gets while the panel has room for it; wider panels scale it up.</summary>
    private const float BarMaxWidth = 420;

    /// <summary>The gap from the bottom of the panel to the action bar.</summary>
    private const float BarBottom = 64;

    /// <summary>The cog's share of the bar's width.</summary>
    private const float CogWidth = 60;

    /// <summary>
    /// The logo's width is never more than this many times the band height.
    /// </summary>
    private const float LogoAspectCap = 1.7173145f;

    /// <summary>
    /// Child order sets draw order: fallback, art, shade, vignette, logo, title, caption, bar.
    /// </summary>
    private readonly TextureRect _fallback, _art = new(), _shade, _vignette;
    private readonly TextureRect _logo;
    private readonly VBoxContainer _title = new();
    private readonly Label _caption;

    private readonly Control _bar = new();
    private readonly Panel _barFill = new();
    private readonly StyleBoxFlat _barStyle, _cogStyle;
    private readonly ColorRect _barDivider = new();
    private readonly Panel _warningDot = new();
    private readonly HBoxContainer _actionContent = new();
    private readonly TextureRect _actionIcon = new();
    private readonly Label _actionText = new();

    private bool _hovered, _pressed, _panelHovered, _enabled = true, _cogShown = true;
    private Tween _barTween, _cogTween, _artTween;

    public GameKind Game { get; }
    public Button Action { get; } = new();
    public Button Cog { get; } = new();

    public GamePanel(GameKind game)
    {
        Game = game;
        // Node name includes the game kind, so each panel's name is distinct.
        Name = $"Panel{game}";
        ClipContents = true;
        MouseFilter = MouseFilterEnum.Stop;

        _fallback = new TextureRect
        {
            Texture = Radial(
                game == GameKind.TSL ? new Color("2b1214") : new Color("152031"),
                new Color("07080b"),
                0.75f),
        };
        // Drawn first, so the gradient shows behind the art until a background is set.
        Fill(_fallback, TextureRect.StretchModeEnum.Scale);

        // The art, crossfaded by UpdateArt(): muted until this panel is hovered.
        Fill(_art, TextureRect.StretchModeEnum.KeepAspectCovered);
        // Starts clear; only SetBackground or UpdateArt raises its alpha.
        _art.Modulate = new Color(1, 1, 1, 0);

        // The KotOR scrim: nearly clear through the middle of the artwork, falling away
        // into black over its lower half, with the action bar sitting on the darkest part.
        var scrim = new Gradient();
        scrim.SetColor(0, new Color(0, 0, 0, 0.50f));
        scrim.SetOffset(0, 0);
        scrim.SetColor(1, new Color(0, 0, 0, 0.94f));
        scrim.SetOffset(1, 1);
        scrim.AddPoint(0.30f, new Color(0, 0, 0, 0.06f));
        scrim.AddPoint(0.56f, new Color(0, 0, 0, 0.12f));
        scrim.AddPoint(0.80f, new Color(0, 0, 0, 0.66f));
        _shade = new TextureRect
        {
            Texture = new GradientTexture2D
            {
                Gradient = scrim, Width = 4, Height = 256,
                FillFrom = new Vector2(0, 0), FillTo = new Vector2(0, 1),
            },
        };
        Fill(_shade, TextureRect.StretchModeEnum.Scale);

        _vignette = new TextureRect
        {
            Texture = Radial(new Color(0, 0, 0, 0), new Color(0, 0, 0, 0.6f), 0.78f),
        };
        Fill(_vignette, TextureRect.StretchModeEnum.Scale);

        _logo = new TextureRect
        {
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            MouseFilter = MouseFilterEnum.Ignore,
            Modulate = new Color(1, 1, 1, 0),
        };
        AddChild(_logo);

        BuildTitle();

        _caption = new Label
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            MouseFilter = MouseFilterEnum.Ignore,
            Visible = false,
        };
        _caption.AddThemeFontSizeOverride("font_size", 14);
        _caption.AddThemeColorOverride("font_color", new Color(LauncherTheme.Text, 0.62f));
        _caption.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        // Label uses ClipText so a long caption trims with an ellipsis instead of widening.
        _caption.ClipText = true; // a label will otherwise widen its panel to fit, off the card
        AddChild(_caption);

        // --- The action bar: a solid button joined to a square cog --------------
        _barStyle = LauncherTheme.Box(new Color(0.03f, 0.035f, 0.05f, 0.8f), new Color(1, 1, 1, 0.12f), 5, 0, 1);
        _barStyle.ShadowColor = new Color(0, 0, 0, 0.45f);
        _barStyle.ShadowSize = 18;
        _barStyle.ShadowOffset = new Vector2(0, 4);
        _barFill.AddThemeStyleboxOverride("panel", _barStyle);
        _barFill.MouseFilter = MouseFilterEnum.Ignore;
        _bar.AddChild(_barFill);
        _bar.MouseFilter = MouseFilterEnum.Ignore;
        AddChild(_bar);

        Flat(Action);
        Action.MouseDefaultCursorShape = CursorShape.PointingHand;

        _actionContent.Alignment = BoxContainer.AlignmentMode.Center;
        _actionContent.AddThemeConstantOverride("separation", 12);
        _actionContent.MouseFilter = MouseFilterEnum.Ignore;
        _actionIcon.ExpandMode = TextureRect.ExpandModeEnum.KeepSize;
        _actionIcon.StretchMode = TextureRect.StretchModeEnum.KeepCentered;
        _actionIcon.MouseFilter = MouseFilterEnum.Ignore;
        _actionContent.AddChild(_actionIcon);
        _actionText.AddThemeFontSizeOverride("font_size", 22);
        _actionText.AddThemeFontOverride("font", LauncherTheme.Spaced(600, 4));
        _actionText.VerticalAlignment = VerticalAlignment.Center;
        _actionText.MouseFilter = MouseFilterEnum.Ignore;
        _actionContent.AddChild(_actionText);
        Action.AddChild(_actionContent);

        Action.MouseEntered += () => { _hovered = true; UpdateBar(); };
        Action.MouseExited += () => { _hovered = false; _pressed = false; UpdateBar(); };
        Action.ButtonDown += () => { _pressed = true; UpdateBar(); };
        Action.ButtonUp += () => { _pressed = false; UpdateBar(); };
        _bar.AddChild(Action);

        _barDivider.Color = new Color(1, 1, 1, 0.12f);
        _barDivider.MouseFilter = MouseFilterEnum.Ignore;
        _bar.AddChild(_barDivider);

        _cogStyle = LauncherTheme.Box(new Color(1, 1, 1, 0), new Color(1, 1, 1, 0), 5, 0, 0);
        // Only the right corners stay rounded so the cog joins flush to the button on its left.
        _cogStyle.CornerRadiusTopLeft = _cogStyle.CornerRadiusBottomLeft = 0;
        foreach (var state in new[] { "normal", "hover", "pressed", "hover_pressed", "disabled", "focus" })
            Cog.AddThemeStyleboxOverride(state,
                state == "focus" ? new StyleBoxEmpty() : _cogStyle);

        Cog.Icon = LauncherAssets.Icon("settings", 24);
        Cog.IconAlignment = HorizontalAlignment.Center;
        Cog.TooltipText = CogTooltip;
        Cog.MouseDefaultCursorShape = CursorShape.PointingHand;
        Cog.AddThemeColorOverride("icon_normal_color", new Color(LauncherTheme.Text, 0.72f));
        Cog.AddThemeColorOverride("icon_hover_color", LauncherTheme.Accent);
        Cog.AddThemeColorOverride("icon_pressed_color", LauncherTheme.AccentPressed);
        // Pressed need not mean "held" - a settings dialog does not close its button when
        // you let go - so name the remaining state too rather than letting it fall back to
        // Godot's own white, which would flick the icon on the way out. It always wins.
        Cog.AddThemeColorOverride("icon_hover_pressed_color", LauncherTheme.AccentPressed);
        Cog.MouseEntered += () => FadeCog(new Color(1, 1, 1, 0.07f));
        Cog.MouseExited += () => FadeCog(new Color(1, 1, 1, 0));
        _bar.AddChild(Cog);

        var warn = new StyleBoxFlat { BgColor = LauncherTheme.Warn };
        warn.SetCornerRadiusAll(4);
        _warningDot.AddThemeStyleboxOverride("panel", warn);
        _warningDot.MouseFilter = MouseFilterEnum.Ignore;
        _warningDot.Size = new Vector2(7, 7);
        // Placed in the cog's own coordinates, near the icon's upper right in the 60-wide cog.
        _warningDot.Position = new Vector2(37, 15);
        _warningDot.Visible = false;
        Cog.AddChild(_warningDot);

        // _panelHovered drives the art crossfade. Moving onto a child (the bar, the cog)
        // still counts as inside, so the exit is checked against the panel's own rect.
        MouseEntered += () => { _panelHovered = true; UpdateArt(); };
        MouseExited += () =>
        {
            // Moving onto a child (the bar, the cog) raises MouseExited on the panel, so the flag
            // is cleared only when the pointer has really left the panel's own rect; otherwise the
            // art would dim while hovering the button.
            if (!GetGlobalRect().HasPoint(GetGlobalMousePosition()))
            {
                _panelHovered = false;
                UpdateArt();
            }
        };

        // Instant so the bar starts in its idle colours with no tween on creation.
        UpdateBar(instant: true);
    }

    private void Fill(TextureRect rect, TextureRect.StretchModeEnum stretch)
    {
        rect.ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize;
        rect.StretchMode = stretch;
        rect.MouseFilter = MouseFilterEnum.Ignore;
        rect.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(rect);
    }

    private static GradientTexture2D Radial(Color centre, Color edge, float reach)
    {
        var gradient = new Gradient();
        gradient.SetColor(0, centre);
        gradient.SetColor(1, edge);
        return new GradientTexture2D
        {
            Gradient = gradient, Width = 128, Height = 128,
            Fill = GradientTexture2D.FillEnum.Radial,
            FillFrom = new Vector2(0.5f, 0.42f), FillTo = new Vector2(0.5f + reach, 0.42f),
        };
    }

    private static void Flat(Button button)
    {
        var empty = new StyleBoxEmpty();
        foreach (var state in new[] { "normal", "hover", "pressed", "hover_pressed", "disabled", "focus" })
            button.AddThemeStyleboxOverride(state, empty);
    }

    private void BuildTitle()
    {
        _title.Alignment = BoxContainer.AlignmentMode.Center;
        _title.AddThemeConstantOverride("separation", 2);
        _title.MouseFilter = MouseFilterEnum.Ignore;

        var top = LauncherTheme.Caps("Star Wars", 15, new Color(LauncherTheme.Accent, 0.85f), weight: 600, spacing: 6);
        top.HorizontalAlignment = HorizontalAlignment.Center;
        _title.AddChild(top);

        if (Game == GameKind.TSL)
        {
            var sub = LauncherTheme.Caps("Knights of the Old Republic II", 14,
                new Color(LauncherTheme.Text, 0.6f), weight: 600, spacing: 3);
            sub.HorizontalAlignment = HorizontalAlignment.Center;
            _title.AddChild(sub);
        }

        var big = LauncherTheme.Caps(
            Game == GameKind.TSL ? "The Sith Lords" : "Knights of the Old Republic",
            32, LauncherTheme.Text, weight: 700, spacing: 3);
        big.HorizontalAlignment = HorizontalAlignment.Center;
        big.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _title.AddChild(big);

        AddChild(_title);
    }

    public override void _Notification(int what)
    {
        // Every resize repositions all children; setters that change layout call Layout
        // themselves.
        if (what == NotificationResized) Layout();
    }

    private void Layout()
    {
        var size = Size;

        // A quarter of the panel height, held between 110 and 360; for example a 1080-high panel
        // gives 270.
        var band = Mathf.Clamp(size.Y * 0.25f, 110, 360);

        // Capped at the asset's own proportions, so a square version of it can be
        // supplied for polish without it being allowed to grow taller than the hero.
        var logoW = Mathf.Min(Mathf.Clamp(size.X * 0.64f, 220, 640), band * LogoAspectCap);
        var logoSize = new Vector2(logoW, band);
        var logoTexture = _logo.Texture;
        if (logoTexture != null)
        {
            // Fits the texture inside logoW by band while keeping its aspect. For example, a
            // 1000x400 texture with logoW 400 and band 200 scales by min(0.4, 0.5) = 0.4, giving
            // 400x160.
            var scale = Mathf.Min(logoW / logoTexture.GetWidth(), band / logoTexture.GetHeight());
            logoSize = new Vector2(logoTexture.GetWidth(), logoTexture.GetHeight()) * scale;
        }
        var top = size.Y * 0.08f;
        var bottom = size.Y * 0.38f;
        // Centres the logo both ways inside the band from 8% to 38% of the panel height.
        _logo.Position = new Vector2((size.X - logoSize.X) / 2f, top + (bottom - top - logoSize.Y) / 2f);
        _logo.Size = logoSize;

        // Keeps the title 64 narrower than the panel, capped at 460.
        var titleW = Mathf.Min(size.X - 64, 460);
        // Width is set and the size reset before reading the minimum size, so the autowrapped
        // title reports the height it needs at this width rather than at a stale one.
        _title.Size = new Vector2(titleW, 0);
        _title.ResetSize();
        _title.Size = new Vector2(titleW, _title.GetCombinedMinimumSize().Y);
        _title.Position = new Vector2((size.X - titleW) / 2f, top + (bottom - top - _title.Size.Y) / 2f);

        // The bar, centred, a fixed height up from the bottom of the panel.
        var barW = Mathf.Min(size.X - 72, Mathf.Max(BarMaxWidth, size.X * 0.36f));
        var barPos = new Vector2((size.X - barW) / 2f, size.Y - BarBottom - BarHeight);
        _bar.Position = barPos;
        _bar.Size = new Vector2(barW, BarHeight);
        _barFill.Position = Vector2.Zero;
        _barFill.Size = _bar.Size;

        // A bar has a cog or it does not: without one the button takes the whole of it
        // rather than leaving an inert square beside it.
        float actionW = _cogShown ? barW - CogWidth : barW;
        Action.Position = Vector2.Zero;
        Action.Size = new Vector2(actionW, BarHeight);
        _actionContent.Position = Vector2.Zero;
        _actionContent.Size = Action.Size;

        // The divider and cog visibility follow _cogShown here, so SetAction must call Layout for
        // a cog change to show.
        _barDivider.Visible = Cog.Visible = _cogShown;
        _barDivider.Position = new Vector2(actionW, 12);
        _barDivider.Size = new Vector2(1, BarHeight - 24);
        Cog.Position = new Vector2(actionW, 0);
        Cog.Size = new Vector2(CogWidth, BarHeight);

        // Sits above the bar, inside the panel rather than hanging off its corner.
        _caption.Position = new Vector2(barPos.X - 20, barPos.Y - 32);
        _caption.Size = new Vector2(barW + 40, 22);
    }

    /// <summary>
    /// Puts <paramref name="texture"/> over the artwork in this panel's hero art - KotOR's
    /// own logo art, which is written for black. Pass null to remove it.
    /// </summary>
    public void SetLogo(Texture2D texture, bool fade)
    {
        _logo.Texture = texture;
        // Title and logo are mutually exclusive: exactly one of them is visible at any time.
        _title.Visible = texture == null; // the wordmark has nothing more to add once the art is there

        // Layout runs before the early return, so removing the logo also recomputes positions for
        // the title.
        Layout();

        if (texture == null)
            return;

        if (!fade)
        {
            _logo.Modulate = Colors.White;
            return;
        }
        _logo.Modulate = new Color(1, 1, 1, 0);
        // The tween starts from the zero alpha set just above, so repeated calls always fade in
        // from clear.
        CreateTween().TweenProperty(_logo, "modulate", Colors.White, 0.35).SetEase(Tween.EaseType.Out);
    }

    public bool HasLogo => _logo.Texture != null;

    public bool HasBackground => _art.Texture != null;

    public void SetBackground(Texture2D texture, bool fade)
    {
        _art.Texture = texture;
        // Any running hover crossfade is killed first, or it would keep pulling modulate toward an
        // old colour over the new fade.
        _artTween?.Kill();
        if (!fade)
        {
            _art.Modulate = ArtColour;
            return;
        }
        // Fades in from the current ArtColour at zero alpha, so the art lands on the muted,
        // hovered or disabled tint without a second tween.
        _art.Modulate = new Color(ArtColour, 0);
        _artTween = CreateTween();
        _artTween.TweenProperty(_art, "modulate", ArtColour, 0.45).SetEase(Tween.EaseType.Out);
    }

    /// <summary>
    /// What the art settles at. Hover gets full colour; a disabled panel's art stays
    /// muted even then, to read as "not yet available".
    /// </summary>
    private Color ArtColour
    {
        get
        {
            // Checked first, so a disabled panel stays dim even while hovered.
            if (!_enabled) return new Color(0.62f, 0.62f, 0.64f, 1);
            return _panelHovered ? Colors.White : new Color(0.86f, 0.86f, 0.88f, 1);
        }
    }

    private void UpdateArt()
    {
        // Without a texture there is nothing to crossfade; SetBackground applies ArtColour itself
        // when a texture arrives.
        if (_art.Texture == null) return;
        _artTween?.Kill();
        _artTween = CreateTween();
        _artTween.TweenProperty(_art, "modulate", ArtColour, 0.25).SetEase(Tween.EaseType.Out);
    }

    public void SetAction(string text, bool enabled, bool play, bool cog, string caption)
    {
        _actionText.Text = text.ToUpperInvariant();
        Action.Disabled = !enabled;
        Action.MouseDefaultCursorShape = enabled ? CursorShape.PointingHand : CursorShape.Arrow;
        _actionIcon.Texture = play ? LauncherAssets.Icon("play", 20) : null;
        _actionIcon.Visible = play;
        _cogShown = cog;
        _caption.Text = caption;
        _caption.Visible = !string.IsNullOrEmpty(caption);

        // Captured before _enabled is overwritten: the art only needs re-tweening when enablement
        // actually flips, since ArtColour is the only art state that depends on it.
        bool dimmed = _enabled != enabled;
        _enabled = enabled;
        // A disabled button gets no ButtonUp or MouseExited to reset these, so they are cleared
        // here; otherwise re-enabling would show a stale hover or pressed bar.
        if (!enabled)
            _hovered = _pressed = false;
        Layout();
        UpdateBar(instant: true);
        if (dimmed) UpdateArt();
    }

    public void SetWarning(string warning)
    {
        _warningDot.Visible = warning != null;
        Cog.TooltipText = warning == null ? CogTooltip : $"{CogTooltip}\n{warning}";
    }

    /// <summary>The warning appended to the cog's tooltip, or null when there is none.</summary>
    public string Warning
        => _warningDot.Visible
            ? Cog.TooltipText[(CogTooltip.Length + 1)..]
            : null;

    /// <summary>
    /// Looked up on each read, so the tooltip follows the current localization.
    /// </summary>
    private static string CogTooltip => Strings.T("launcher.panel.cog_tooltip");

    public string ActionText => _actionText.Text;
    public string Caption => _caption.Text;

    private void UpdateBar(bool instant = false)
    {
        Color fill, border, text, icon;
        // Priority runs disabled, pressed, hovered, then idle; a press shown while hovered uses
        // the pressed colours.
        if (!_enabled)
        {
            fill = new Color(0.03f, 0.035f, 0.05f, 0.62f);
            border = new Color(1, 1, 1, 0.07f);
            icon = text = new Color(LauncherTheme.Muted, 0.75f);
        }
        else if (_pressed)
        {
            fill = new Color(LauncherTheme.Accent, 0.3f);
            border = LauncherTheme.Accent;
            icon = text = Colors.White;
        }
        else if (_hovered)
        {
            fill = new Color(0.16f, 0.13f, 0.07f, 0.88f);
            border = new Color(LauncherTheme.Accent, 0.9f);
            text = new Color("fff6df");
            icon = LauncherTheme.Accent;
        }
        else
        {
            fill = new Color(0.03f, 0.035f, 0.05f, 0.8f);
            border = new Color(1, 1, 1, 0.14f);
            text = LauncherTheme.Text;
            icon = new Color(LauncherTheme.Accent, 0.9f);
        }

        // The border is blended over the fill through LauncherTheme.OverFill before use, so the
        // values above are the raw border colours.
        border = LauncherTheme.OverFill(border, fill);
        // Killed even on the instant path, so a half-finished tween cannot overwrite the colours
        // set immediately.
        _barTween?.Kill();
        _actionIcon.Modulate = icon;
        if (instant)
        {
            _barStyle.BgColor = fill;
            _barStyle.BorderColor = border;
            _actionText.AddThemeColorOverride("font_color", text);
            return;
        }
        // Text colour is not tweened; only the style box fill and border animate.
        _actionText.AddThemeColorOverride("font_color", text);
        // Parallel, so fill and border move together over the same 0.14 s.
        _barTween = CreateTween().SetParallel();
        _barTween.TweenProperty(_barStyle, "bg_color", fill, 0.14).SetEase(Tween.EaseType.Out);
        _barTween.TweenProperty(_barStyle, "border_color", border, 0.14).SetEase(Tween.EaseType.Out);
    }

    private void FadeCog(Color fill)
    {
        _cogTween?.Kill();
        _cogTween = CreateTween();
        _cogTween.TweenProperty(_cogStyle, "bg_color", fill, 0.12).SetEase(Tween.EaseType.Out);
    }
}
