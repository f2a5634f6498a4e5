using System;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using Pelbenia.Game.Gui;
using Pelbenia.Game.Launcher;
using Pelbenia.Game.Ui.Components;

using Pelbenia.Core.IO;

using Godot;

namespace Pelbenia.Game.Gui.Options;

/// <summary>
/// How the game window appears when it starts.
///
/// A window that starts minimised is cloaked while it's set up. Cloaking is a window attribute that keeps it off the screen and out of the taskbar without changing whether it's visible. <see cref="Reveal"/> shows it.
///
/// A game asked to come up in the background goes to a display that isn't the primary one, and may stay cloaked.
/// </summary>
public static class StartupWindow
{
	private static bool _hidden;
	private static bool _cloaked;
	private static bool _initialized;
	private static bool _stayCloaked;

	/// <summary>
	/// True while a window that started minimised hasn't been shown by <see cref="Reveal"/>.
	/// </summary>
	public static bool Hidden => _hidden;

	/// <summary>
	/// Raised once <see cref="Reveal"/> has shown the window.
	/// </summary>
	public static event System.Action? Shown;

	/// <summary>
	/// Sets the window up once. That covers its border and, for a game in the background (<see cref="NativeWindow.Background"/>), a display other than the primary one.
	///
	/// A window that starts minimised is cloaked and made windowed at <paramref name="size"/>, clamped to its display. It stays cloaked after <see cref="Reveal"/> when it's in the background and <paramref name="hidden"/> is true or there is no other display.
	/// </summary>
	public static void Initialize(bool borderless = false, Vector2I? size = null, bool background = false,
		bool hidden = false)
	{
		// Initialize runs once per process; later calls leave the window as the first call set it.
		if (_initialized)
			return;
		_initialized = true;
		LogScreens();

		NativeWindow.Background = background;

		// The foreground window is remembered before any window call, so that focus can be handed
		// back to it each time the window might have taken it.
		if (background)
		{
			NativeWindow.RememberForeground();
			NativeWindow.GiveBackForeground();
			// The pointer grab is released before every frame is drawn, for as long as the process
			// runs, since this handler is never removed.
			RenderingServer.FramePreDraw += NativeWindow.ReleasePointerGrab;
		}

		if (borderless)
			DisplayServer.WindowSetFlag(DisplayServer.WindowFlags.Borderless, true);

		int screen = background ? BackgroundScreen() : -1;
		// Only a window that starts minimised is cloaked and later shown by Reveal; every other
		// window returns early below and Hidden stays false.
		_hidden = DisplayServer.WindowGetMode() == DisplayServer.WindowMode.Minimized;

		if (!_hidden)
		{
			// A fullscreen or maximised window keeps its flags; only a windowed one gets the
			// border setting here.
			if (DisplayServer.WindowGetMode() == DisplayServer.WindowMode.Windowed)
				DisplayServer.WindowSetFlag(DisplayServer.WindowFlags.Borderless, borderless);

			if (OperatingSystem.IsLinux() && size is null)
				SizeLinuxBootWindow();

			if (screen >= 0)
				DisplayServer.WindowSetCurrentScreen(screen);
			if (background)
			{
				NativeWindow.IgnoreUserInput();
				NativeWindow.GiveBackForeground();
			}

			return;
		}

		var rect = new Rect2I(DisplayServer.WindowGetPosition(), DisplayServer.WindowGetSize());
		// The rect is only recomputed when a size was asked for or a background display was found;
		// otherwise the window keeps its current position and size.
		if (size is not null || screen >= 0)
		{
			var wanted = size ?? rect.Size;
			var display = UsableRect(screen >= 0 ? screen : Screen);
			// Each side is clamped to the usable area and then centred, e.g. 2560x1440 wanted on a
			// 1920x1040 area at 0,40 gives 1920x1040 at 0,40.
			var fit = new Vector2I(Math.Min(wanted.X, display.Size.X), Math.Min(wanted.Y, display.Size.Y));
			rect = new Rect2I(display.Position + (display.Size - fit) / 2, fit);
		}

		// Cloak must come before the mode, size and position changes so that none of them shows on
		// screen.
		_cloaked = NativeWindow.Cloak(true);
		// A background window with no other display, or one asked to stay hidden, is kept cloaked,
		// so it never appears over the user's work.
		_stayCloaked = _cloaked && background && (hidden || screen < 0);

		// Transitions stay off until Reveal turns them back on.
		NativeWindow.SetTransitions(false);
		if (size is not null || screen >= 0)
			NativeWindow.SetRestoredRect(rect);

		DisplayServer.WindowSetMode(DisplayServer.WindowMode.Windowed);
		DisplayServer.WindowSetFlag(DisplayServer.WindowFlags.Borderless, borderless);
		DisplayServer.WindowSetSize(rect.Size);
		DisplayServer.WindowSetPosition(rect.Position);
		if (background)
			NativeWindow.IgnoreUserInput();
		NativeWindow.GiveBackForeground();
	}

	/// <summary>
	/// Logs every screen, the primary one and the one the window is on.
	/// </summary>
	private static void LogScreens()
	{
		StringBuilder screens = new();
		for (int index = 0; index < DisplayServer.GetScreenCount(); index++)
		{
			Vector2I size = DisplayServer.ScreenGetSize(index);
			Vector2I position = DisplayServer.ScreenGetPosition(index);
			// Entries after the first are separated by "; ".
			screens.Append(screens.Length == 0 ? "" : "; ").Append($"{index} {size.X}x{size.Y} at {position.X},{position.Y} dpi {DisplayServer.ScreenGetDpi(index)}");
		}

		string dpi = NativeWindow.DpiAwareness();
		string awareness = dpi is null ? "" : $", DPI awareness {dpi}";

		ConsoleLog.Print($"window: screens {screens} (primary {DisplayServer.GetPrimaryScreen()}, window on {Screen}){awareness}");
	}

	/// <summary>
	/// The display the window is on.
	/// </summary>
	public static int Screen => DisplayServer.WindowGetCurrentScreen();

	/// <summary>
	/// The part of a display the desktop gives to windows, kept within the display's bounds. If that leaves nothing, the whole display is used.
	/// </summary>
	public static Rect2I UsableRect(int screen)
	{
		var bounds = new Rect2I(DisplayServer.ScreenGetPosition(screen), DisplayServer.ScreenGetSize(screen));
		// The usable rect is clipped to the display first; if the clipped area has no width or
		// height, the full display bounds are returned instead.
		return DisplayServer.ScreenGetUsableRect(screen).Intersection(bounds) is { Size: { X: > 0, Y: > 0 } } usable ? usable : bounds;
	}

	/// <summary>Sizes the boot window while it's still at its minimum size: to what was stored last time, or else to the project's viewport size.</summary>
	private static void SizeLinuxBootWindow()
	{
		// MinSize is raised to at least 1x1, so a zero minimum still counts as minimum size.
		Vector2I minimum = ((SceneTree)Engine.GetMainLoop()).Root.MinSize.Max(Vector2I.One);
		Vector2I size = DisplayServer.WindowGetSize();
		// A window bigger than the minimum on either side has already been sized, so it's left
		// alone.
		if (DisplayServer.WindowGetMode() != DisplayServer.WindowMode.Windowed || size.X > minimum.X || size.Y > minimum.Y)
			return;

		Callable log = Callable.From(() => ConsoleLog.Print($"window: Linux boot window sized to {DisplayServer.WindowGetSize()} at {DisplayServer.WindowGetPosition()} " +
			$"(screen {DisplayServer.ScreenGetSize(Screen)}, usable {UsableRect(Screen)}, Godot's {DisplayServer.ScreenGetUsableRect(Screen)})"));
		// The log is deferred so that it reports the size and position after the changes below.
		log.CallDeferred();

		if (WindowPreload.Stored() is { } stored)
		{
			// A stored position is used as it is, with no clamping to any display; only a window
			// stored without one is centred.
			if (stored.At is { } at)
			{
				DisplayServer.WindowSetSize(stored.Size);
				DisplayServer.WindowSetPosition(at);
				return;
			}
			Place(stored.Size);
			return;
		}
		Place(new Vector2I(ProjectSettings.GetSetting("display/window/size/viewport_width").AsInt32(), ProjectSettings.GetSetting("display/window/size/viewport_height").AsInt32()));
	}

	/// <summary>The first display that isn't the primary one, or -1 if there is none.</summary>
	private static int BackgroundScreen()
	{
		int primary = DisplayServer.GetPrimaryScreen();
		for (int index = 0; index < DisplayServer.GetScreenCount(); index++)
		{
			if (index != primary)
				return index;
		}
		return -1;
	}

	/// <summary>
	/// Sizes the window and puts it where it will sit. It is centred on its display unless <paramref name="position"/> says somewhere else.
	/// </summary>
	public static void Place(Vector2I size, Vector2I? position = null)
	{
		if (DisplayServer.WindowGetMode() != DisplayServer.WindowMode.Windowed)
			DisplayServer.WindowSetMode(DisplayServer.WindowMode.Windowed);
		var display = UsableRect(Screen);
		DisplayServer.WindowSetSize(size);
		// The window is centred on the usable area rather than the whole display, e.g. a 1280x720
		// window on 1920x1040 at 0,40 goes to 320,200.
		DisplayServer.WindowSetPosition(position ?? display.Position + (display.Size - size) / 2);
	}

	/// <summary>
	/// Switches the window to fullscreen.
	/// </summary>
	public static void FullScreen() => DisplayServer.WindowSetMode(DisplayServer.WindowMode.Fullscreen);

	private static int _framesLeft;

	/// <summary>
	/// Shows a hidden window once <paramref name="frames"/> frames, at least one, have been drawn.
	/// </summary>
	public static void RevealAfterFrames(int frames)
	{
		// A second call while a countdown is running doesn't restart the countdown.
		if (!_hidden || _framesLeft > 0)
			return;

		// A frame count of zero or less still waits for one drawn frame.
		_framesLeft = Math.Max(1, frames);
		RenderingServer.FramePostDraw += OnFrameDrawn;
	}

	/// <summary>A frame has been drawn: show the window the next time nothing is drawing.</summary>
	private static void OnFrameDrawn()
	{
		if (--_framesLeft > 0)
			return;
		RenderingServer.FramePostDraw -= OnFrameDrawn;
		// Reveal is deferred so that it runs outside the rendering server's draw callback.
		Callable.From(Reveal).CallDeferred();
	}

	/// <summary>Frames to wait after uncloaking before the window's fullscreen state is marked.</summary>
	private static int _markFramesLeft;

	/// <summary>
	/// Marks the window's fullscreen state once the uncloaking has been drawn, and again whenever the window's size changes.
	/// </summary>
	private static void MarkAfterUncloak()
	{
		if (--_markFramesLeft > 0)
			return;
		// The handler unsubscribes itself once the count reaches zero, so the marking below is
		// only set up once.
		RenderingServer.FramePostDraw -= MarkAfterUncloak;

		Callable.From(() =>
		{
			NativeWindow.MarkFullScreen(false, true);
			MarkFullScreen();
			((Viewport)((SceneTree)Engine.GetMainLoop()).Root).SizeChanged += MarkFullScreen;
		}).CallDeferred();
	}

	private static void MarkFullScreen()
	{
		var mode = DisplayServer.WindowGetMode();
		NativeWindow.MarkFullScreen(mode is DisplayServer.WindowMode.Fullscreen or DisplayServer.WindowMode.ExclusiveFullscreen, false);
	}

	/// <summary>
	/// Shows a window that started hidden and logs how long that took.
	///
	/// The window is uncloaked unless it's meant to stay cloaked.
	/// </summary>
	public static void Reveal()
	{
		if (!_hidden)
			return;
		// Cleared first, so that a second call returns at once.
		_hidden = false;
		NativeWindow.EnsureShown();
		if (_cloaked && !_stayCloaked)
		{
			NativeWindow.Cloak(false);
			// Two frames are drawn after uncloaking before the fullscreen state is marked.
			_markFramesLeft = 2;
			RenderingServer.FramePostDraw += MarkAfterUncloak;
		}
		NativeWindow.SetTransitions(true);
		NativeWindow.GiveBackForeground();

		// The process start time is local time, so it's compared with DateTime.Now, not UtcNow.
		double elapsed = (DateTime.Now - Process.GetCurrentProcess().StartTime).TotalMilliseconds;
		string background = NativeWindow.Background ? _stayCloaked ? ", in the background, kept cloaked" : ", in the background" : "";
		ConsoleLog.Print(string.Create(CultureInfo.InvariantCulture,
			$"window: shown {elapsed:0} ms after the process started ({Engine.GetFramesDrawn()} frames drawn before{(_cloaked ? ", cloaked" : "")}{background})"));
		Shown?.Invoke();
	}
}
