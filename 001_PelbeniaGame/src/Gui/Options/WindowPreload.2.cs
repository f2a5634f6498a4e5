using Pelbenia.Game.Ui.Components;

using Godot;

namespace Pelbenia.Game.Gui.Options;

/// <summary>
/// The size and position the window last had, kept in <see cref="Path"/> so the next run can start the window there.
/// </summary>
public static partial class WindowPreload
{
	public const string Path = "user://window.cfg";

	/// <summary>Godot's project settings for the window's mode and size.</summary>
	private const string Mode = "display/window/size/mode";
	private const string Width = "display/window/size/window_width_override";
	private const string Height = "display/window/size/window_height_override";

	public static bool Enabled { get; set; }

	/// <summary>
	/// What was last saved: the size the window should come up at and where, or null when nothing usable is stored.
	///
	/// Anything that isn't a positive width and height counts as nothing stored. A position is only given when the file marks one.
	/// </summary>
	public static (Vector2I Size, Vector2I? At)? Stored()
	{
		if (!Godot.FileAccess.FileExists(Path))
			return null;

		var config = new ConfigFile();
		if (config.Load(Path) != Error.Ok)
			return null;

		// A missing key reads as 0, which fails the check below and counts as nothing stored.
		Vector2I size = new(config.GetValue("display", "window/size/window_width_override", 0).AsInt32(), config.GetValue("display", "window/size/window_height_override", 0).AsInt32());
		if (size.X <= 0 || size.Y <= 0)
			return null;

		// Position type 0 marks a stored absolute position; a missing key defaults to 1, which
		// gives no position.
		Vector2I? at = config.GetValue("display", "window/size/initial_position_type", 1).AsInt32() is 0
			? config.GetValue("display", "window/size/initial_position", Vector2I.Zero).AsVector2I()
			: null;

		return (size, at);
	}

	/// <summary>
	/// Saves the window's size and position.
	///
	/// While the window is fullscreen only <paramref name="windowed"/>, the size it had when windowed, is saved, and only if it's given.
	/// </summary>
	public static void Save(Vector2I? windowed = null)
	{
		if (!Enabled)
			return;

		DisplayServer.WindowMode mode = DisplayServer.WindowGetMode();
		bool fullScreen = mode is DisplayServer.WindowMode.Fullscreen or DisplayServer.WindowMode.ExclusiveFullscreen;
		// Each save writes a new file, so keys not set here are dropped from it; a fullscreen save
		// without a windowed size writes an empty file.
		ConfigFile config = new();
		if (fullScreen)
		{
			if (windowed is { } size)
			{
				config.SetValue("display", "window/size/window_width_override", size.X);
				config.SetValue("display", "window/size/window_height_override", size.Y);
			}
		}
		else
			SetWindowed(config, DisplayServer.WindowGetSize());

		Write(config);
	}

	/// <summary>
	/// Saves the size the window is closing at and where it is, if it's windowed.
	/// </summary>
	public static void SaveOnQuit(Vector2I size)
	{
		// Only a windowed window is saved on quit, so a fullscreen or minimised size never
		// replaces the stored one.
		if (!Enabled || DisplayServer.WindowGetMode() != DisplayServer.WindowMode.Windowed)
			return;

		ConfigFile config = new();
		SetWindowed(config, size);
		Write(config);
	}

	private static void SetWindowed(ConfigFile config, Vector2I size)
	{
		config.SetValue("display", "window/size/window_width_override", size.X);
		config.SetValue("display", "window/size/window_height_override", size.Y);
		config.SetValue("display", "window/size/initial_position_type", 0);
		config.SetValue("display", "window/size/initial_position", DisplayServer.WindowGetPosition());
	}

	private static void Write(ConfigFile config)
	{
		Error error = config.Save(Path);
		if (error != Error.Ok)
			ConsoleLog.Print($"options: couldn't save {Path}: {error}");
	}

	/// <summary>Puts a preloaded window back to the project's own size and deletes the stored file.</summary>
	public static void Forget()
	{
		if (Preloaded)
		{
			if (DisplayServer.WindowGetMode() != DisplayServer.WindowMode.Windowed)
				DisplayServer.WindowSetMode(DisplayServer.WindowMode.Windowed);
			ResolutionOptionsPanel.SetWindow(new Vector2I(ProjectSettings.GetSetting("display/window/size/viewport_width").AsInt32(),
				ProjectSettings.GetSetting("display/window/size/viewport_height").AsInt32()));
		}

		// The file is left alone while saving is disabled, even when it exists.
		if (Enabled && Godot.FileAccess.FileExists(Path))
			DirAccess.RemoveAbsolute(ProjectSettings.GlobalizePath(Path));
	}
}
