using Pelbenia.Game.Platform;
using Godot;

namespace Pelbenia.Game.Gui.Options;

// Keeps the window's size and, when known, its position in a small settings file, so the game
// can open its window there again on the next start.
public static partial class WindowPreload
{
	/// <summary>
	/// The file keeps Godot's project-setting keys under a "display" section, so a stored window is
	/// read back with the same names as the startup window.
	/// </summary>
	public const string Path = "user://window.cfg";

	// The project settings Godot reads its starting window from.
	private const string Mode = "display/window/size/mode";
	private const string Width = "display/window/size/window_width_override";
	private const string Height = "display/window/size/window_height_override";

	// Saving and deleting the file only happen while this is on.
	public static bool Enabled { get; set; }

	// Whether Godot started the window from the stored file: its window override settings carry a size.
	private static bool Preloaded => (int)ProjectSettings.GetSetting(Width, 0) > 0 && (int)ProjectSettings.GetSetting(Height, 0) > 0;

	// The stored size and, when the file gives one, the stored position; null without a file or
	// without a usable size.
	public static (Vector2I Size, Vector2I? Position)? Stored()
	{
		if (!Godot.FileAccess.FileExists(Path)) return null;
		var config = new ConfigFile();
		if (config.Load(Path) != Error.Ok) return null;
		var size = new Vector2I(
			(int)config.GetValue("display", "window/size/window_width_override", 0),
			(int)config.GetValue("display", "window/size/window_height_override", 0));
		// A missing or zero width or height means no stored window. A file saved in full screen
		// without a windowed size has neither.
		if (size.X <= 0 || size.Y <= 0) return null;
		// The position is used only when the position type is 0, which SetWindowed always writes.
		// Without that key the default 1 gives no position, so the window is placed by size alone.
		Vector2I? position = (int)config.GetValue("display", "window/size/initial_position_type", 1) == 0
			? (Vector2I)config.GetValue("display", "window/size/initial_position", Vector2I.Zero)
			: null;
		return (size, position);
	}

	// Records how the window looks now: in full screen only `windowed`'s size, when given,
	// otherwise the window's own size and position. Does nothing unless Enabled.
	public static void Save(Vector2I? windowed = null)
	{
		if (!Enabled) return;
		var mode = DisplayServer.WindowGetMode();
		var fullScreen = mode == DisplayServer.WindowMode.ExclusiveFullscreen
			|| mode == DisplayServer.WindowMode.Fullscreen;
		var config = new ConfigFile();
		// In full screen without `windowed`, an empty file is written, which replaces any earlier
		// size, and Stored then returns null.
		if (fullScreen)
		{
			if (windowed is { } last)
			{
				config.SetValue("display", "window/size/window_width_override", last.X);
				config.SetValue("display", "window/size/window_height_override", last.Y);
			}
		}
		else
			SetWindowed(config, DisplayServer.WindowGetSize());
		Write(config);
	}

	// Records `size` and where the window is, for the next start. Only applies to a windowed
	// window, and only when Enabled.
	public static void SaveOnQuit(Vector2I size)
	{
		// A minimized or full-screen window leaves the file as it was.
		if (!Enabled || DisplayServer.WindowGetMode() != DisplayServer.WindowMode.Windowed)
			return;
		var config = new ConfigFile();
		SetWindowed(config, size);
		Write(config);
	}

	// The windowed part a settings file carries.
	private static void SetWindowed(ConfigFile config, Vector2I size)
	{
		config.SetValue("display", "window/size/window_width_override", size.X);
		config.SetValue("display", "window/size/window_height_override", size.Y);
		config.SetValue("display", "window/size/initial_position_type", 0);
		config.SetValue("display", "window/size/initial_position", DisplayServer.WindowGetPosition());
	}

	private static void Write(ConfigFile config)
	{
		var saved = config.Save(Path);
		if (saved != Error.Ok) ConsoleLog.Print($"options: couldn't save {Path}: {saved}");
	}

	// Puts a preloaded window back, windowed, at the project's viewport size, and deletes the
	// stored file when Enabled.
	public static void Forget()
	{
		if (Preloaded)
		{
			if (DisplayServer.WindowGetMode() != DisplayServer.WindowMode.Windowed)
				DisplayServer.WindowSetMode(DisplayServer.WindowMode.Windowed);
			ResolutionOptionsPanel.SetWindow(new Vector2I(
				(int)ProjectSettings.GetSetting("display/window/size/viewport_width"),
				(int)ProjectSettings.GetSetting("display/window/size/viewport_height")));
		}
		// The window is reset even when not Enabled; only the file's removal depends on Enabled.
		if (Enabled && Godot.FileAccess.FileExists(Path))
			DirAccess.RemoveAbsolute(ProjectSettings.GlobalizePath(Path));
	}
}
