using Pelbenia.Core.Updates;
using Godot;

namespace Pelbenia.Game.Launcher;

/// <summary>
/// Hosts the uninstall window on its own: sized to its content (<see cref="WindowSize"/>) and
/// dragged by its panel, since it has no title bar of its own.
/// </summary>
public sealed partial class LinuxUninstallScreen : Control
{
    public LinuxUninstallScreen(LinuxAppPlaces places, string here, IEnumerable<string> gameFolders)
    {
        Name = "LinuxUninstallScreen";
        Theme = LauncherTheme.Build();
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        Window = new LinuxUninstallWindow(places, here, gameFolders);
        AddChild(Window.Root);
        Window.Root.Visible = true;
        // Dragging on any left press over the panel stands in for a title bar; the event is
        // accepted so it isn't passed further.
        Window.Panel.GuiInput += @event =>
        {
            if (@event is InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: true })
            {
                Window.Panel.AcceptEvent();
                DisplayServer.WindowStartDrag();
            }
        };
    }

    public LinuxUninstallWindow Window { get; }

    public Vector2I WindowSize
    {
        get
        {
            // Rounded up so a fractional minimum size, such as 412.3, becomes 413 and never clips
            // the content.
            var size = Window.Panel.GetCombinedMinimumSize();
            return new Vector2I(Mathf.CeilToInt(size.X), Mathf.CeilToInt(size.Y));
        }
    }

    public override void _UnhandledInput(InputEvent @event)
    {
        if (!@event.IsActionPressed("ui_cancel")) return;
        // Marked handled first so ui_cancel isn't also seen by anything else while the window is
        // cancelling.
        GetViewport().SetInputAsHandled();
        Window.Escape();
    }
}
