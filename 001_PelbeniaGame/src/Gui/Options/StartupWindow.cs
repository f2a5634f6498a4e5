using System;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using Pelbenia.Game.Launcher;
using Pelbenia.Game.Platform;
using Godot;

namespace Pelbenia.Game.Gui.Options;

// The game window's state at startup: logs the screens, sets the border and, for a window that
// boots minimized, moves it windowed to its size and place while cloaked. Reveal shows such a
// window once the first frames have been drawn.
public static class StartupWindow
{
	private static bool _hidden;
	private static bool _cloaked;
	private static bool _initialized;
	private static bool _stayCloaked;
	private static bool _shown;
	private static int _framesLeft;
	private static int _markFramesLeft;

	public static bool Hidden => _hidden;

	public static event Action Shown;

	// Runs once. `background` puts the window on a screen other than the primary one and keeps
	// input and focus with the program that had them.
	public static void Initialize(bool borderless = false, Vector2I? size = null, bool background = false, bool hidden = false)
	{
		// Later calls are ignored, arguments included.
		if (_initialized) return;
		_initialized = true;
		LogScreens();
		NativeWindow.Background = background;
		if (background && OperatingSystem.IsLinux())
			ConsoleLog.Print("window: a check run on " + LinuxCheckDisplay.Describe());
		if (background)
		{
			NativeWindow.RememberForeground();
			NativeWindow.GiveBackForeground();
			// The handler is not removed here, so the pointer grab is released before every drawn
			// frame.
			RenderingServer.FramePreDraw += NativeWindow.ReleasePointerGrab;
		}
		if (borderless)
			DisplayServer.WindowSetFlag(DisplayServer.WindowFlags.Borderless, true);
		var screen = background ? BackgroundScreen() : -1;
		// Only a window that boots minimized counts as hidden; only such a window is cloaked and
		// moved below.
		_hidden = DisplayServer.WindowGetMode() == DisplayServer.WindowMode.Minimized;
		if (!_hidden)
		{
			if (DisplayServer.WindowGetMode() == DisplayServer.WindowMode.Windowed)
				DisplayServer.WindowSetFlag(DisplayServer.WindowFlags.Borderless, borderless);
			if (OperatingSystem.IsLinux() && size == null)
				SizeLinuxBootWindow();
			if (screen >= 0)
				DisplayServer.WindowSetCurrentScreen(screen);
			if (background)
			{
				NativeWindow.IgnoreUserInput();
				NativeWindow.GiveBackForeground();
			}
			// A visible window stays uncloaked, and Reveal then only logs and raises Shown.
			return;
		}
		var rect = new Rect2I(DisplayServer.WindowGetPosition(), DisplayServer.WindowGetSize());
		if (size != null || screen >= 0)
		{
			var wanted = size ?? rect.Size;
			var usable = UsableRect(screen >= 0 ? screen : Screen);
			// The size is cut to the usable area and centred there. For example, 1280x720 on a
			// usable 1600x900 at (1920,0) gives (2080,90); 1920x1080 there becomes 1600x900 at
			// (1920,0).
			var fitted = new Vector2I(Math.Min(wanted.X, usable.Size.X), Math.Min(wanted.Y, usable.Size.Y));
			rect = new Rect2I(usable.Position + (usable.Size - fitted) / 2, fitted);
		}
		// Cloak reports whether it took effect; only a cloaked window can stay cloaked after
		// Reveal.
		_cloaked = NativeWindow.Cloak(true);
		// A background window that was asked to be hidden, or that has no other screen to go to,
		// stays cloaked when revealed.
		_stayCloaked = _cloaked && background && (hidden || screen < 0);
		// Transitions stay off until Reveal turns them back on.
		NativeWindow.SetTransitions(false);
		if (size != null || screen >= 0)
			NativeWindow.SetRestoredRect(rect);
		// The window leaves Minimized before its border, size and position are set, so these apply
		// to the windowed window.
		DisplayServer.WindowSetMode(DisplayServer.WindowMode.Windowed);
		DisplayServer.WindowSetFlag(DisplayServer.WindowFlags.Borderless, borderless);
		DisplayServer.WindowSetSize(rect.Size);
		DisplayServer.WindowSetPosition(rect.Position);
		if (background)
			NativeWindow.IgnoreUserInput();
		NativeWindow.GiveBackForeground();
	}

	private static void LogScreens()
	{
		var screens = new StringBuilder();
		for (var i = 0; i < DisplayServer.GetScreenCount(); i++)
		{
			var size = DisplayServer.ScreenGetSize(i);
			var position = DisplayServer.ScreenGetPosition(i);
			screens.Append(screens.Length == 0 ? "" : "; ")
				.Append($"{i} {size.X}x{size.Y} at {position.X},{position.Y} dpi {DisplayServer.ScreenGetDpi(i)}");
		}
		var awareness = NativeWindow.DpiAwareness();
		var dpi = awareness != null ? ", DPI awareness " + awareness : "";
		ConsoleLog.Print($"window: screens {screens} (primary {DisplayServer.GetPrimaryScreen()}, window on {Screen}){dpi}");
	}

	public static int Screen => DisplayServer.WindowGetCurrentScreen();

	// The screen's usable area, kept within the screen; the whole screen when nothing of it is left.
	public static Rect2I UsableRect(int screen)
	{
		var whole = new Rect2I(DisplayServer.ScreenGetPosition(screen), DisplayServer.ScreenGetSize(screen));
		var usable = DisplayServer.ScreenGetUsableRect(screen).Intersection(whole);
		if (usable.Size.X <= 0 || usable.Size.Y <= 0)
			return whole;
		return usable;
	}

	// A windowed boot window no bigger than the root's minimum size is given the stored size and
	// position, or else the project's viewport size, centred.
	private static void SizeLinuxBootWindow()
	{
		var minimum = ((SceneTree)Engine.GetMainLoop()).Root.MinSize.Max(Vector2I.One);
		var current = DisplayServer.WindowGetSize();
		// Only a windowed window no bigger than the minimum size (at least 1x1) in either
		// direction is resized.
		if (DisplayServer.WindowGetMode() != DisplayServer.WindowMode.Windowed || current.X > minimum.X || current.Y > minimum.Y)
			return;
		// Deferred, so the log shows the size and position set below.
		Callable.From(() =>
		{
			ConsoleLog.Print($"window: Linux boot window sized to {DisplayServer.WindowGetSize()} at {DisplayServer.WindowGetPosition()} "
				+ $"(screen {DisplayServer.ScreenGetSize(Screen)}, usable {UsableRect(Screen)}, Godot's {DisplayServer.ScreenGetUsableRect(Screen)})");
		}).CallDeferred();
		if (WindowPreload.Stored() is { } stored)
		{
			if (stored.Position is { } position)
			{
				DisplayServer.WindowSetSize(stored.Size);
				DisplayServer.WindowSetPosition(position);
				return;
			}
			Place(stored.Size);
			return;
		}
		Place(new Vector2I(
			(int)ProjectSettings.GetSetting("display/window/size/viewport_width"),
			(int)ProjectSettings.GetSetting("display/window/size/viewport_height")));
	}

	// The first screen that isn't the primary one, or -1 with only one screen.
	private static int BackgroundScreen()
	{
		var primary = DisplayServer.GetPrimaryScreen();
		for (var i = 0; i < DisplayServer.GetScreenCount(); i++)
		{
			if (i != primary)
				return i;
		}
		return -1;
	}

	// Makes the window windowed at `size`, at `position` or centred on its screen's usable area.
	public static void Place(Vector2I size, Vector2I? position = null)
	{
		if (DisplayServer.WindowGetMode() != DisplayServer.WindowMode.Windowed)
			DisplayServer.WindowSetMode(DisplayServer.WindowMode.Windowed);
		var usable = UsableRect(Screen);
		// A size wider than the usable area gives a negative offset. For example, 1920 on a usable
		// width of 1600 at x 0 gives x -160.
		var at = position ?? usable.Position + (usable.Size - size) / 2;
		DisplayServer.WindowSetSize(size);
		DisplayServer.WindowSetPosition(at);
	}

	public static void FullScreen()
	{
		DisplayServer.WindowSetMode(DisplayServer.WindowMode.Fullscreen);
	}

	// Reveals the window once `frames` frames (at least one) have been drawn.
	public static void RevealAfterFrames(int frames)
	{
		// A pending or finished reveal ignores new requests, so the first frame count wins.
		if (_shown || _framesLeft > 0) return;
		_framesLeft = Math.Max(1, frames);
		RenderingServer.FramePostDraw += OnFrameDrawn;
	}

	private static void OnFrameDrawn()
	{
		// With `frames` 3, Reveal is queued after the third drawn frame.
		if (--_framesLeft > 0) return;
		RenderingServer.FramePostDraw -= OnFrameDrawn;
		Callable.From(Reveal).CallDeferred();
	}

	private static void MarkAfterUncloak()
	{
		if (--_markFramesLeft > 0) return;
		RenderingServer.FramePostDraw -= MarkAfterUncloak;
		Callable.From(() =>
		{
			NativeWindow.MarkFullScreen(false, true);
			MarkFullScreen();
			((SceneTree)Engine.GetMainLoop()).Root.SizeChanged += MarkFullScreen;
		}).CallDeferred();
	}

	private static void MarkFullScreen()
	{
		var mode = DisplayServer.WindowGetMode();
		NativeWindow.MarkFullScreen(mode == DisplayServer.WindowMode.Fullscreen
			|| mode == DisplayServer.WindowMode.ExclusiveFullscreen, false);
	}

	// Shows a hidden window, uncloaking it unless it is to stay cloaked, and logs how long the
	// start took.
	public static void Reveal()
	{
		// Runs once; after it, RevealAfterFrames does nothing either.
		if (_shown) return;
		_shown = true;
		var sinceStart = (DateTime.Now - Process.GetCurrentProcess().StartTime).TotalMilliseconds;
		if (!_hidden)
		{
			ConsoleLog.Print(string.Create(CultureInfo.InvariantCulture,
				$"window: first frames up {sinceStart:0} ms after the process started ({Engine.GetFramesDrawn()} frames drawn, on screen since the boot)"));
			Shown?.Invoke();
			return;
		}
		_hidden = false;
		NativeWindow.EnsureShown();
		if (_cloaked && !_stayCloaked)
		{
			NativeWindow.Cloak(false);
			// Full-screen marking waits two drawn frames after uncloaking, then follows every
			// later root size change.
			_markFramesLeft = 2;
			RenderingServer.FramePostDraw += MarkAfterUncloak;
		}
		NativeWindow.SetTransitions(true);
		NativeWindow.GiveBackForeground();
		var where = NativeWindow.Background
			? _stayCloaked ? ", in the background, kept cloaked" : ", in the background"
			: "";
		ConsoleLog.Print(string.Create(CultureInfo.InvariantCulture,
			$"window: shown {sinceStart:0} ms after the process started ({Engine.GetFramesDrawn()} frames drawn before{(_cloaked ? ", cloaked" : "")}{where})"));
		Shown?.Invoke();
	}
}
