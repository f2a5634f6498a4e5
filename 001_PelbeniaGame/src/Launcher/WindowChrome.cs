using System;
using System.Collections.Generic;
using Pelbenia.Core.Localization;
using Godot;
using Strings = Pelbenia.Core.Localization.Strings;
using Pelbenia.Game.Gui;

namespace Pelbenia.Game.Launcher;

/// <summary>
/// The title bar, its window controls and the edges the window is resized by.
///
/// <para>
/// On macOS the window keeps its native buttons, moved to suit a strip this
/// height. Elsewhere the launcher's own minimise, maximise and close buttons
/// stand in for them, drawn from the bundled icons.
/// </para>
///
/// <para>
/// Maximise fills the screen's <i>usable area</i> rather than using Godot's
/// own maximised mode, and restore puts the window back where it was.
/// </para>
///
/// <para>
/// A maximised window is recognised by where it stands -- see <see cref="Sync"/>.
/// </para>
/// </summary>
internal sealed partial class WindowChrome : Control
{
    /// <summary>
    /// Width of each side's resize strip, in pixels; the corner squares are twice this, 12, so a
    /// diagonal grab has more room than a side one.
    /// </summary>
    public const int Edge = 6;
    public const int TitleHeight = 36;
    /// <summary>
    /// How far, in pixels, a press on a maximised title bar must travel before it counts as a drag
    /// that restores the window; less than this stays a click.
    /// </summary>
    private const float RestoreDragDistance = 4f;
    /// <summary>
    /// Logical minimum, scaled by the launcher scale in _Ready before it is handed to the window;
    /// at scale 1.5 it becomes 1350 by 840.
    /// </summary>
    public static readonly Vector2I MinimumSize = new Vector2I(900, 560);
    /// <summary>
    /// Logical offset for the native macOS buttons, scaled the same way as the minimum size.
    /// </summary>
    public static readonly Vector2I ButtonsOffset = new Vector2I(24, 26);

    private readonly HBoxContainer _buttons;
    private readonly List<Control> _edges;

    /// <summary>Whether the window keeps its own native buttons -- on macOS.</summary>
    public static bool Native => OperatingSystem.IsMacOS();

    /// <summary>Room to the strip's left for the window buttons -- on macOS.</summary>
    public static float LeftInset => Native ? 72 : 0;

    public event Action? CloseRequested;

    /// <summary>The window's minimise button -- Windows only, on macOS its own native one.</summary>
    public Button Minimize { get; }
    /// <summary>The window's maximise button -- Windows only, on macOS its own native one.</summary>
    public Button Maximize { get; }
    /// <summary>The window's close button -- Windows only, on macOS its own native one.</summary>
    public Button Close { get; }

    /// <summary>
    /// Covers the window without taking its clicks: the title strip along the top, the three
    /// buttons at its right end and, where the window has no native frame, the resize edges.
    /// </summary>
    public WindowChrome()
    {
        Name = "WindowChrome";
        MouseFilter = MouseFilterEnum.Ignore;
        SetAnchorsPreset(LayoutPreset.FullRect);
        var title = new Control { Name = "Title", MouseFilter = MouseFilterEnum.Stop };
        title.SetAnchorsPreset(LayoutPreset.TopWide);
        title.OffsetBottom = TitleHeight;
        title.GuiInput += TitleInput;
        AddChild(title);
        // On macOS the native buttons stand in, so these are made but never shown.
        _buttons = new HBoxContainer { Name = "Buttons", Visible = !Native };
        _buttons.AddThemeConstantOverride("separation", 0);
        _buttons.SetAnchorsPreset(LayoutPreset.TopRight);
        _buttons.GrowHorizontal = GrowDirection.Begin;
        AddChild(_buttons);
        Setup(Minimize = new Button(), "subtract", Strings.T("launcher.window.minimise"), LauncherTheme.SurfaceHover);
        Setup(Maximize = new Button(), "maximize", Strings.T("launcher.window.maximise"), LauncherTheme.SurfaceHover);
        Setup(Close = new Button(), "dismiss", Strings.T("launcher.common.close"), LauncherTheme.CloseHover);
        Minimize.Pressed += () => DisplayServer.WindowSetMode(DisplayServer.WindowMode.Minimized);
        Maximize.Pressed += ToggleMaximized;
        Close.Pressed += OnCloseRequested;
        _edges = new List<Control>();
        if (!Native)
            for (var edge = DisplayServer.WindowResizeEdge.TopLeft; edge < DisplayServer.WindowResizeEdge.Max; edge++)
                AddEdge(edge);
    }

    /// <summary>
    /// One of the window's own buttons: named for its tooltip, given its icon,
    /// and the role's colours on hover and press.
    /// </summary>
    private void Setup(Button button, string icon, string tooltip, Color hover)
    {
        button.Name = tooltip;
        button.Icon = LauncherAssets.Icon(icon, 16);
        button.IconAlignment = HorizontalAlignment.Center;
        button.CustomMinimumSize = new Vector2(48, TitleHeight);
        button.TooltipText = tooltip;
        button.FocusMode = FocusModeEnum.None;
        // An override of any state removes everything the theme gave that
        // state, so these carry their own. They are mouse-only.
        var blank = new StyleBoxFlat { BgColor = new Color(0, 0, 0, 0) };
        // The close role is fully opaque on hover and 0.8 when pressed; every other role is
        // lighter, at 0.85 and 0.6. The role is told apart only by comparing the colour with the
        // close one.
        var lift = new StyleBoxFlat { BgColor = new Color(hover, hover == LauncherTheme.CloseHover ? 1f : 0.85f) };
        var push = new StyleBoxFlat { BgColor = new Color(hover, hover == LauncherTheme.CloseHover ? 0.8f : 0.6f) };
        button.AddThemeStyleboxOverride("normal", blank);
        button.AddThemeStyleboxOverride("hover", lift);
        button.AddThemeStyleboxOverride("pressed", push);
        button.AddThemeStyleboxOverride("hover_pressed", push);
        button.AddThemeStyleboxOverride("focus", new StyleBoxEmpty());
        button.AddThemeColorOverride("icon_normal_color", new Color(1, 1, 1, 0.78f));
        button.AddThemeColorOverride("icon_hover_color", Colors.White);
        button.AddThemeColorOverride("icon_pressed_color", Colors.White);
        _buttons.AddChild(button);
    }

    /// <summary>One strip along an edge for the window to be grabbed by, given
    /// that edge's own resize cursor.</summary>
    private void AddEdge(DisplayServer.WindowResizeEdge edge)
    {
        var strip = new Control { Name = $"Resize{edge}", MouseFilter = MouseFilterEnum.Stop };
        strip.MouseDefaultCursorShape = edge switch
        {
            DisplayServer.WindowResizeEdge.Left or DisplayServer.WindowResizeEdge.Right => CursorShape.Hsize,
            DisplayServer.WindowResizeEdge.Top or DisplayServer.WindowResizeEdge.Bottom => CursorShape.Vsize,
            DisplayServer.WindowResizeEdge.TopLeft or DisplayServer.WindowResizeEdge.BottomRight => CursorShape.Fdiagsize,
            _ => CursorShape.Bdiagsize,
        };
        switch (edge)
        {
            case DisplayServer.WindowResizeEdge.Top:
                strip.SetAnchorsPreset(LayoutPreset.TopWide); strip.OffsetBottom = Edge; break;
            case DisplayServer.WindowResizeEdge.Bottom:
                strip.SetAnchorsPreset(LayoutPreset.BottomWide); strip.OffsetTop = -Edge; break;
            case DisplayServer.WindowResizeEdge.Left:
                strip.SetAnchorsPreset(LayoutPreset.LeftWide); strip.OffsetRight = Edge; break;
            case DisplayServer.WindowResizeEdge.Right:
                strip.SetAnchorsPreset(LayoutPreset.RightWide); strip.OffsetLeft = -Edge; break;
            default:
                bool right = edge == DisplayServer.WindowResizeEdge.TopRight || edge == DisplayServer.WindowResizeEdge.BottomRight;
                bool bottom = edge == DisplayServer.WindowResizeEdge.BottomLeft || edge == DisplayServer.WindowResizeEdge.BottomRight;
                // Corners anchor to a single point, so the offsets below build a 12-pixel square
                // inward from that corner.
                strip.AnchorLeft = strip.AnchorRight = right ? 1 : 0;
                strip.AnchorTop = strip.AnchorBottom = bottom ? 1 : 0;
                strip.OffsetLeft = right ? -12 : 0;
                strip.OffsetRight = right ? 0 : 12;
                strip.OffsetTop = bottom ? -12 : 0;
                strip.OffsetBottom = bottom ? 0 : 12;
                break;
        }
        strip.GuiInput += input =>
        {
            // A maximised window is never resized from its edges; the strips are hidden then, and
            // this check also covers any press that lands before Sync hides them.
            if (input is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left } && !_maximized)
            {
                DisplayServer.WindowStartResize(edge, 0);
                strip.AcceptEvent();
            }
        };
        _edges.Add(strip);
        AddChild(strip);
    }

    /// <summary>
    /// Whether the window fills the usable area, as last read by <see cref="Sync"/>.
    /// </summary>
    public bool Maximized => _maximized;
    private bool _maximized;

    /// <summary>
    /// Where the window was before it was last maximised, so the button can put
    /// it back.
    /// </summary>
    private Rect2I? _restore;

    /// <summary>
    /// Where a title-bar press went down while the window was maximised. Armed
    /// by pressing there, spent by dragging on, cleared by letting go -- and the
    /// restore is never done without the drag it is for.
    /// </summary>
    private Vector2? _pressedMaximized;

    private void TitleInput(InputEvent input)
    {
        switch (input)
        {
            case InputEventMouseButton { ButtonIndex: MouseButton.Left } click when click.Pressed:
                AcceptEvent();
                // Every new press clears a stale arm first, so only the latest press can start a
                // restore.
                _pressedMaximized = null;
                if (click.DoubleClick) ToggleMaximized();
                else if (_maximized) _pressedMaximized = click.Position;
                else DisplayServer.WindowStartDrag(0);
                break;
            case InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: false }:
                _pressedMaximized = null;
                break;
            // The left button must still be held. A motion after a release that was never seen
            // would otherwise restore the window.
            case InputEventMouseMotion motion when _pressedMaximized is Vector2 pressed
                && (motion.ButtonMask & MouseButtonMask.Left) != 0
                && motion.Position.DistanceTo(pressed) >= RestoreDragDistance:
                AcceptEvent();
                _pressedMaximized = null;
                RestoreUnderPointer(pressed);
                DisplayServer.WindowStartDrag(0);
                break;
        }
    }

    /// <summary>
    /// Restores the window to its restored size so it falls under the cursor at
    /// the press's own fraction of its width, leaving it wherever the drag
    /// lands it.
    /// </summary>
    private void RestoreUnderPointer(Vector2 pressed)
    {
        // If no restore rect was kept, the launcher's default size is used at the current
        // position.
        var restore = _restore ?? new Rect2I(DisplayServer.WindowGetPosition(0), Main.LauncherSize);
        var cursor = DisplayServer.MouseGetPosition();
        // The pointer keeps its share of the title bar's width. A press at x=300 on a 1200-wide
        // bar is 0.25, so a 1000-wide restored window is placed 250 pixels left of the cursor.
        // Max(1, ...) guards against a zero width.
        float fraction = pressed.X / Math.Max(1, GetViewportRect().Size.X);
        var position = new Vector2I(
            cursor.X - (int)(restore.Size.X * fraction),
            cursor.Y - (int)pressed.Y);
        _restore = null;
        // Godot's mode goes back to windowed before the size and position are set, for the same
        // reason as in ToggleMaximized.
        if (DisplayServer.WindowGetMode(0) != DisplayServer.WindowMode.Windowed)
            DisplayServer.WindowSetMode(DisplayServer.WindowMode.Windowed);
        DisplayServer.WindowSetSize(restore.Size);
        DisplayServer.WindowSetPosition(position);
        Sync();
    }

    /// <summary>Fills the usable area, or puts the window back where it was.</summary>
    public void ToggleMaximized()
    {
        // On macOS the native maximised mode is used, and Sync is skipped because it returns
        // straight away there.
        if (Native)
        {
            DisplayServer.WindowSetMode(
                DisplayServer.WindowMode.Maximized == DisplayServer.WindowGetMode(0)
                    ? DisplayServer.WindowMode.Windowed
                    : DisplayServer.WindowMode.Maximized);
            return;
        }
        ConsoleLog.Print($"launcher: window {(_maximized ? "restore" : "maximise")} "
            + $"(was {DisplayServer.WindowGetPosition(0)} {DisplayServer.WindowGetSize(0)}, restore {_restore})");
        if (_maximized)
        {
            var restore = _restore ?? new Rect2I(DisplayServer.WindowGetPosition(0), Main.LauncherSize);
            _restore = null;
            // Put Godot's mode back first, or the window is told to be
            // fullscreen again and ignores where it has been put.
            if (DisplayServer.WindowGetMode(0) != DisplayServer.WindowMode.Windowed)
                DisplayServer.WindowSetMode(DisplayServer.WindowMode.Windowed);
            DisplayServer.WindowSetSize(restore.Size);
            DisplayServer.WindowSetPosition(restore.Position);
            ConsoleLog.Print($"launcher: window restored to {DisplayServer.WindowGetPosition(0)} "
                + $"{DisplayServer.WindowGetSize(0)} (mode {DisplayServer.WindowGetMode(0)})");
        }
        else
        {
            // The rect is saved before the window moves; restore and RestoreUnderPointer rely on
            // it.
            _restore = new Rect2I(DisplayServer.WindowGetPosition(0), DisplayServer.WindowGetSize(0));
            var usable = Gui.Options.StartupWindow.UsableRect(DisplayServer.WindowGetCurrentScreen(0));
            DisplayServer.WindowSetPosition(usable.Position);
            DisplayServer.WindowSetSize(usable.Size);
        }
        Sync();
    }

    public override void _Ready()
    {
        if (Native)
        {
            DisplayServer.WindowSetFlag(DisplayServer.WindowFlags.Borderless, false);
            DisplayServer.WindowSetFlag(DisplayServer.WindowFlags.ExtendToTitle, true);
            DisplayServer.WindowSetWindowButtonsOffset(
                (Vector2I)((Vector2)ButtonsOffset * Main.LauncherScale));
        }
        DisplayServer.WindowSetMinSize((Vector2I)((Vector2)MinimumSize * Main.LauncherScale));
        Sync();
    }

    public override void _Notification(int what)
    {
        if (what == NotificationResized) Sync();
    }

    /// <summary>
    /// The window's real state, read back from where the window stands rather
    /// than trusted to its flags: a window whose position and size match the
    /// screen's usable area, within a few pixels, is the maximised one. The
    /// maximise button's icon and tooltip and the resize edges follow it.
    /// </summary>
    public void Sync()
    {
        if (Native) return;
        var usable = Gui.Options.StartupWindow.UsableRect(DisplayServer.WindowGetCurrentScreen(0));
        var position = DisplayServer.WindowGetPosition(0);
        var size = DisplayServer.WindowGetSize(0);
        // Each side gets a 4-pixel tolerance, since window managers may round or offset the placed
        // window slightly.
        bool maximised = Math.Abs(position.X - usable.Position.X) <= 4
            && Math.Abs(position.Y - usable.Position.Y) <= 4
            && Math.Abs(size.X - usable.Size.X) <= 4
            && Math.Abs(size.Y - usable.Size.Y) <= 4;
        // When the state is unchanged nothing is redone, except on the first call, when the icon
        // has not been set yet.
        if (maximised == _maximized && Maximize.Icon != null) return;
        _maximized = maximised;
        Maximize.Icon = LauncherAssets.Icon(maximised ? "square_multiple" : "maximize", 16);
        Maximize.TooltipText = maximised ? Strings.T("launcher.window.restore") : Strings.T("launcher.window.maximise");
        // The edges resize a restored window. Where the window fills the usable
        // area there is nothing further to widen -- and EWMH leaves any attempt
        // to restack it above the dock and panel, so an invisible strip on the
        // window's outer edge used to cover their buttons and swallow the clicks.
        foreach (var edge in _edges) edge.Visible = !maximised;
    }

    private void OnCloseRequested() => CloseRequested?.Invoke();
}
