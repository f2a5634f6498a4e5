using Pelbenia.Core.Updates;
using Godot;

namespace Pelbenia.Game.Launcher;

/// <summary>
/// The screen shown instead of the launcher's menu while the Linux setup question is open.
/// </summary>
public sealed partial class LinuxSetupScreen : Control
{
    public LinuxSetupWindow Window { get; }

    public LinuxSetupScreen(LinuxAppPlaces places, string here)
    {
        Name = nameof(LinuxSetupScreen);
        // The screen is its own root, so it builds the theme here instead of inheriting the
        // menu's.
        Theme = LauncherTheme.Build();
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        Window = new LinuxSetupWindow(places, here);
        AddChild(Window.Root);
        // Made visible explicitly, because the modal root does not start shown.
        Window.Root.Visible = true;

        // A left press on the panel drags the window.
        Window.Panel.GuiInput += input =>
        {
            if (input is InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: true })
            {
                // The press is accepted first so controls under the panel do not act on a drag
                // press.
                Window.Panel.AcceptEvent();
                DisplayServer.WindowStartDrag();
            }
        };
    }

    /// <summary>The size the window needs to show the panel whole.</summary>
    public Vector2I WindowSize
    {
        get
        {
            // Rounded up, so a fractional minimum such as 412.3 needs a 413-pixel window and
            // nothing is clipped.
            var size = Window.Panel.GetCombinedMinimumSize();
            return new(Mathf.CeilToInt(size.X), Mathf.CeilToInt(size.Y));
        }
    }

    /// <summary>Escape answers as "Not now" does.</summary>
    public override void _UnhandledInput(InputEvent @event)
    {
        if (!@event.IsActionPressed("ui_cancel")) return;
        // Taken, so nothing else sees it.
        GetViewport().SetInputAsHandled();
        Window.Escape();
    }
}
