using System;
using Godot;

namespace Pelbenia.Game.Launcher;

/// <summary>The shared dimmed-window frame for the launcher's action dialogs: a centered panel over a
/// click-blocking dim, one action row, the same fade in and out, and a standalone mode that fills the
/// whole window.</summary>
public class ActionModal
{
    public const int MarginTop = 52;
    public const int MarginBottom = 40;

    public Control Root { get; }
    public PanelContainer Panel { get; }
    public Control Header { get; }
    public Label Title { get; }
    public VBoxContainer Content { get; }
    public HBoxContainer Actions { get; }
    public bool Visible => Root.Visible;
    Tween? _fade;

    public ActionModal(string name, int width, string? icon = null, Button? close = null)
    {
        Root = Frame(name, width, out var box);
        // The content box is the panel's direct child in Frame, so its parent is the panel.
        Panel = (PanelContainer)box.GetParent();
        if (icon != null)
        {
            Header = MakeHeader(icon, close, out var title);
            box.AddChild(Header);
            Title = title;
        }
        else
        {
            Title = new Label { Visible = false };
        }
        Content = new VBoxContainer();
        Content.AddThemeConstantOverride("separation", 14);
        box.AddChild(Content);
        Actions = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.End };
        Actions.AddThemeConstantOverride("separation", 10);
        box.AddChild(Actions);
    }

    public Button AddAction(string text, Action pressed, bool primary = false)
    {
        // Buttons take no focus, so keyboard focus stays on the shell while a dialog is open.
        var button = new Button { Text = text, FocusMode = Control.FocusModeEnum.None };
        if (primary)
            LauncherTheme.Primary(button);
        button.Pressed += pressed;
        Actions.AddChild(button);
        return button;
    }

    /// <summary>Own the whole app window instead of sitting over the shell: the dim backdrop becomes the
    /// opaque surface, the panel fills it, and the frame's edges are dropped.</summary>
    public void MakeStandalone()
    {
        ((ColorRect)Root).Color = LauncherTheme.Surface;
        // Relies on Frame's layout, where the margin container is the root's first child;
        // reordering Frame breaks this cast.
        var margin = (MarginContainer)Root.GetChild(0);
        foreach (var side in new[] { "margin_top", "margin_bottom", "margin_left", "margin_right" })
            margin.AddThemeConstantOverride(side, 0);
        // Duplicated so clearing the corners and shadow changes only this panel and leaves the
        // shared stylebox alone.
        var style = (StyleBoxFlat)Panel.GetThemeStylebox("panel").Duplicate();
        style.SetCornerRadiusAll(0);
        style.ShadowSize = 0;
        style.BgColor = LauncherTheme.Surface;
        Panel.AddThemeStyleboxOverride("panel", style);
    }

    public void Open()
    {
        // Killing the previous tween first means a close still fading out cannot hide the window
        // after it has been reopened.
        _fade?.Kill();
        Root.Visible = true;
        Root.Modulate = new Color(1f, 1f, 1f, 0f);
        _fade = Root.CreateTween();
        _fade.TweenProperty(Root, "modulate", Colors.White, 0.14).SetEase(Tween.EaseType.Out);
    }

    public void Close()
    {
        _fade?.Kill();
        _fade = Root.CreateTween();
        _fade.TweenProperty(Root, "modulate", new Color(1f, 1f, 1f, 0f), 0.1).SetEase(Tween.EaseType.In);
        // The root is hidden only after the fade, so it keeps blocking clicks until it is fully
        // transparent.
        _fade.TweenCallback(Callable.From(() => Root.Visible = false));
    }

    /// <summary>The frame every modal shares: a dim backdrop that blocks clicks to the shell, the panel
    /// centred inside margins, its shadow, and the inner box to hang content in.</summary>
    public static ColorRect Frame(string name, int width, out VBoxContainer box)
    {
        var root = new ColorRect
        {
            Name = name,
            Color = new Color(0.01f, 0.012f, 0.016f, 0.72f),
            Visible = false,
            MouseFilter = Control.MouseFilterEnum.Stop,
        };
        root.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        var margin = new MarginContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        margin.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        margin.AddThemeConstantOverride("margin_top", MarginTop);
        margin.AddThemeConstantOverride("margin_bottom", MarginBottom);
        // The side margins reuse the bottom value, 40, and the shadow size is also 40, so the
        // shadow fits inside the margin.
        margin.AddThemeConstantOverride("margin_left", MarginBottom);
        margin.AddThemeConstantOverride("margin_right", MarginBottom);
        root.AddChild(margin);
        var cc = new CenterContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        margin.AddChild(cc);
        var panel = new PanelContainer { Name = name + "Panel", CustomMinimumSize = new Vector2(width, 0) };
        var style = LauncherTheme.Box(new Color(LauncherTheme.Surface, 0.98f), LauncherTheme.BorderStrong, 10, 0, 1);
        style.ShadowColor = new Color(0f, 0f, 0f, 0.55f);
        style.ShadowSize = MarginBottom;
        style.ShadowOffset = new Vector2(0, 10);
        style.ContentMarginLeft = style.ContentMarginRight = 26f;
        style.ContentMarginTop = 14f;
        style.ContentMarginBottom = 18f;
        panel.AddThemeStyleboxOverride("panel", style);
        cc.AddChild(panel);
        box = new VBoxContainer();
        box.AddThemeConstantOverride("separation", 14);
        panel.AddChild(box);
        return root;
    }

    /// <summary>The windows' shared head: a gold glyph, the window title, and an optional close control at
    /// the row's right edge.</summary>
    public static HBoxContainer MakeHeader(string icon, Control? close, out Label title)
    {
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 12);
        row.AddChild(new TextureRect
        {
            Texture = LauncherAssets.Icon(icon, 24),
            StretchMode = TextureRect.StretchModeEnum.KeepCentered,
            Modulate = LauncherTheme.Accent,
        });
        var stack = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, Alignment = BoxContainer.AlignmentMode.Center };
        // A negative separation pulls stacked lines two pixels closer together.
        stack.AddThemeConstantOverride("separation", -2);
        row.AddChild(stack);
        title = LauncherTheme.Label("", 24, LauncherTheme.Text, false, 600);
        stack.AddChild(title);
        if (close != null)
            row.AddChild(close);
        return row;
    }
}
