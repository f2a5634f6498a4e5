/*
 * Handles leaving the game, per-frame blur setup, mini-game input and camera logging, the movie
 * queue with its command-line controls, and applying options. Window close, Exit game and the
 * options all end in QuitGame or ReturnToMainMenu. Mini-game input goes through
 * MiniGameInputEvent, which sends pad events to MiniGamePadEvent and turns buttons into actions
 * through MiniGamePress. WatchOptions applies the current option values once and subscribes
 * OnOptionChanged. From then on each change reapplies the live options and runs only the handler
 * for the changed key. SetUpMovies must run before the options are applied, because
 * ApplyLiveOptions writes to _movies without a null check.
 */
using System;
using System.Globalization;
using System.Linq;
using Pelbenia.Core.Audio;
using Pelbenia.Core.Automation;
using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Game;
using Pelbenia.Core.Lighting;
using Pelbenia.Core.Movies;
using Pelbenia.Core.World;
using Pelbenia.Core.World.MiniGames;
using Pelbenia.Game.Gui;
using Pelbenia.Game.Gui.Options;
using Pelbenia.Game.Launcher;
using Pelbenia.Game.Movies;
using Pelbenia.Game.Rendering;
using Pelbenia.Game.World;
using Godot;

namespace Pelbenia.Game;

public partial class Main : Node3D
{
	public override void _Notification(int what)
	{
		// Only the window close request is handled; every other notification is ignored.
		if (what != NotificationWMCloseRequest) return;
		// A click on the OS window close quits like any other exit; under the launcher it is logged first.
		if (InLauncher)
			GameRun.LogWindowClose();
		QuitGame();
	}

	/// <summary>Exit game: close the current game and return to the main menu. Deferred, since it is
	/// reached from event callbacks that UnloadArea must not run in the middle of; the next frame settles.</summary>
	private void ReturnToMainMenu()
		=> Callable.From(() =>
		{
			ConsoleLog.Print("exit game: back to the main menu");
			UnloadArea();
			_campaign = null;
			// The fade's fourth field and the overlay's alpha are both zeroed so the main menu
			// does not appear behind a leftover fade.
			_fade.Item4 = 0f;
			_fadeRect.Color = _fadeRect.Color with { A = 0f };
			ShowMainMenu();
		}).CallDeferred();

	/// <summary>Speed blur and motion blur follow the world's passes for this frame; both stay off
	/// while the frame-buffer glow is off.</summary>
	private void UpdateSpeedBlur(float dt)
	{
		GameWorld world = _area?.World;
		float ratio = 0f;
		// With no world, or with glow off, passes is default, so Feedback and MotionBlur are both
		// false, ratio stays 0, and both blurs switch off below.
		SpeedBlurPasses passes = world == null || !_scene.Glow.Enabled
			? default
			: world.SpeedBlurThisFrame(true, out ratio, out _);
		bool feedback = passes.Feedback;
		// The feedback history restarts when the blur turns on or when ScaledHistory changes.
		// Without this, frames kept under the other history layout would be blended in.
		if (feedback && (!_speedBlurOn || _scene.SpeedBlur.ScaledHistory != passes.ScaledHistory))
			_scene.SpeedBlur.Restart();
		// Remembers this frame's state so the next frame can detect the off-to-on edge above.
		_speedBlurOn = feedback;
		_scene.SpeedBlur.Enabled = feedback;
		if (feedback)
		{
			_scene.SpeedBlur.ScaledHistory = passes.ScaledHistory;
			_scene.SpeedBlur.Ratio = ratio;
			_scene.SpeedBlur.FrameTime = dt;
		}
		bool motion = passes.MotionBlur;
		// Assigned only on a change, so an unchanged value does not hit the setter each frame.
		if (_scene.MotionBlur.Active != motion) _scene.MotionBlur.Active = motion;
		_scene.SetBlurActive(feedback || motion);
		if (world?.MiniGame == null) _scene.MotionBlur.TrimIdle(false);
		if (!motion) return;
		_scene.MotionBlur.Ratio = ratio;
		// Undoes the engine time scale, floored at 1e-6 to avoid dividing by zero. For example, dt
		// 0.008 at a time scale of 0.5 gives 0.016.
		_scene.MotionBlur.FrameTime = dt / (float)Math.Max(Engine.TimeScale, 1e-6);
		// Here world is not null, because motion can only be true when passes came from a world.
		if (world.MiniGame == null && _player is { } player && IsInstanceValid(player))
		{
			// keep the player sharp outside mini-games
			Vector3 at = player.Visual.Visual.GlobalPosition;
			// The sharp sphere is centred one unit above the player visual, with SharpRadius. The
			// floor sits SharpFloorHeight above the visual's own height.
			_scene.MotionBlur.Sharp = (at + new Vector3(0f, 1f, 0f), SharpRadius);
			_scene.MotionBlur.SharpFloor = at.Y + SharpFloorHeight;
			return;
		}
		// In mini-games, or with no valid player, a zero-radius sphere at the origin is passed
		// instead.
		_scene.MotionBlur.Sharp = (Vector3.Zero, 0f);
	}

	/// <summary>Logs the mini-game camera for the next 1.5 s of world time.</summary>
	internal void StartMiniGameCameraLog()
	{
		GameWorld world = _area?.World;
		if (world == null) return;
		// The frame counter resets only when the previous window has expired. For example, a call
		// at t=10 logs until 11.5, and a second call at t=11 keeps counting and extends the window
		// to 12.5.
		if (world.Time >= _cameraLogUntil) _cameraLogFrame = 0;
		_cameraLogUntil = world.Time + 1.5;
	}

	private void LogMiniGameCamera()
	{
		// The counter rises on every call, even when no camera hook is found, so the f numbers
		// count calls rather than printed lines.
		_cameraLogFrame++;
		MiniGameView view = _area?.MiniGame;
		if (view?.CameraHookLocal() is not { } camera) return;
		(Vector3 hook, Vector3 forward) = camera;
		MiniGameWorld game = view.Game;
		string cameraLayers = game.CameraModel != null ? ControlQueries.Layers(game.CameraModel, true) : "";
		if (game.Player is { } player)
		{
			// The bike is the player's first model that is not the camera model, or FirstModel
			// when every model is the camera model.
			MiniModel bike = player.Models.FirstOrDefault(m => m != game.CameraModel) ?? player.FirstModel;
			if (bike != null)
			{
				Vector3? dummy = view.PartOffset(bike, "Dummy01");
				string at = dummy is { } offset
					? string.Create(CultureInfo.InvariantCulture, $"{offset.X:0.000},{offset.Y:0.000},{offset.Z:0.000}")
					: "none";
				ConsoleLog.Print(string.Create(CultureInfo.InvariantCulture,
					$"minigame bike: f{_cameraLogFrame} frame={Engine.GetProcessFrames()} t={_area.World.Time:0.000} dummy01={at} layers={ControlQueries.Layers(bike, false)}"));
			}
		}
		// Pitch is asin of forward.Z, clamped to -1..1 so a slightly over-long vector cannot yield
		// NaN. For example, forward.Z = 0.5 logs pitch=30.00.
		ConsoleLog.Print(string.Create(CultureInfo.InvariantCulture,
			$"minigame camera: f{_cameraLogFrame} frame={Engine.GetProcessFrames()} t={_area.World.Time:0.000} speed={(game.Player?.Speed ?? 0f):0.0} y={(game.Player?.Position.Y ?? 0f):0.0} hook={hook.X:0.000},{hook.Y:0.000},{hook.Z:0.000} pitch={Mathf.RadToDeg(Mathf.Asin(Math.Clamp(forward.Z, -1f, 1f))):0.00} layers={cameraLayers}"));
	}

	/// <summary>Remembers which d-pad directions are held (up, down, left, right).</summary>
	private void TrackMiniGamePad(InputEvent @event)
	{
		// The range pattern takes only the four d-pad buttons, which sit next to each other in
		// Godot's JoyButton enum.
		if (@event is not InputEventJoypadButton { ButtonIndex: >= JoyButton.DpadUp and <= JoyButton.DpadRight } pad)
			return;
		int index = pad.ButtonIndex switch
		{
			JoyButton.DpadUp => 0,
			JoyButton.DpadDown => 1,
			JoyButton.DpadLeft => 2,
			_ => 3,
		};
		// Both presses and releases are stored, so each slot holds the button's held state.
		_padDpad[index] = pad.Pressed;
	}

	/// <summary>The left stick; for type 2 mini-games the right stick and the d-pad add in too.</summary>
	private System.Numerics.Vector2 MiniGameStick(int type)
	{
		Vector2 left = PadSticks.Left;
		float x = left.X;
		float y = left.Y;
		if (type == 2)
		{
			Vector2 right = PadSticks.Right;
			// D-pad right adds 1 and left subtracts 1, on top of both sticks. For example, left
			// stick x 0.6 with the d-pad right held gives 1.6, which the clamp below cuts to 1.
			x += right.X + (_padDpad[3] ? 1f : 0f) - (_padDpad[2] ? 1f : 0f);
			y += right.Y + (_padDpad[1] ? 1f : 0f) - (_padDpad[0] ? 1f : 0f);
		}
		return new System.Numerics.Vector2(Math.Clamp(x, -1f, 1f), Math.Clamp(y, -1f, 1f));
	}

	private void MiniGamePress(GameWorld world, MiniGameButton button)
	{
		MiniGameWorld game = world.MiniGame;
		if (game == null) return;
		// The action depends on the installed game, the mini-game type and the button. Presses
		// accumulate in _miniGamePresses through the ref.
		MiniGameButtons.Press(ref _miniGamePresses, MiniGameButtons.ActionOf(world.Data.Install.Game, game.Type, button));
	}

	private void MiniGamePadEvent(InputEvent @event, GameWorld world)
	{
		if (@event is InputEventJoypadButton button)
		{
			// Button releases do nothing; only presses act.
			if (!button.Pressed) return;
			switch (button.ButtonIndex)
			{
				case JoyButton.A:
					MiniGamePress(world, MiniGameButton.PadA);
					break;
				case JoyButton.B:
					MiniGamePress(world, MiniGameButton.PadB);
					break;
				case JoyButton.RightShoulder:
					MiniGamePress(world, MiniGameButton.PadRightShoulder);
					break;
				case JoyButton.Start:
				case JoyButton.LeftShoulder:
					world.MiniGamePause();
					break;
				case JoyButton.Y:
					QuitSwoopRace(world);
					break;
			}
		}
		else if (@event is InputEventJoypadMotion { Axis: JoyAxis.TriggerLeft or JoyAxis.TriggerRight } motion)
		{
			// a trigger presses at half travel and releases below PadTriggerRelease
			int slot = motion.Axis == JoyAxis.TriggerLeft ? 0 : 1;
			bool was = _padTriggerDown[slot];
			bool down = was ? motion.AxisValue >= PadTriggerRelease : motion.AxisValue >= 0.5f;
			_padTriggerDown[slot] = down;
			// Only the up-to-down edge is a press, so a trigger held past the threshold does not
			// repeat.
			if (down && !was) MiniGamePress(world, MiniGameButton.PadTrigger);
		}
	}

	private static void QuitSwoopRace(GameWorld world)
	{
		if (world.MiniGameQuitSwoop())
			ConsoleLog.Print("mini-game: quit (GBL_QUIT_SWOOP set)");
	}

	/// <summary>Routes input to a running mini-game; true when the event was taken.</summary>
	private bool MiniGameInputEvent(InputEvent @event)
	{
		// Nothing is taken unless a mini-game is running, orbit keys exist and an area world
		// exists. Returning false leaves the event to other handlers.
		if (!InMiniGame || _cameras.Orbit?.Keys is not { } keys || _area?.World is not { } world) return false;
		// While a prompt, the tutorial or the dev console has focus, those get the event instead.
		if (OpenPrompts.AnyOpen || (_screens?.Tutorial?.IsShowing ?? false) || _dev.ConsoleFocused) return false;
		switch (@event)
		{
			case InputEventJoypadButton or InputEventJoypadMotion:
				MiniGamePadEvent(@event, world);
				return true;
			// Mouse motion is swallowed without any action.
			case InputEventMouseMotion:
				return true;
			case InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left }:
				MiniGamePress(world, MiniGameButton.MouseLeft);
				return true;
			case InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Right }:
				MiniGamePress(world, MiniGameButton.MouseRight);
				return true;
			case InputEventKey { Pressed: true, Echo: false } key:
				// When bit 1 or bit 8 of PausedBy is set, the PC-context Pause key unpauses first.
				// The checks below run in order and the first matching binding wins.
				if (((int)world.PausedBy & 9) != 0 && keys.Is(key, "Pause", InputContexts.PC))
					world.MiniGamePause();
				else if (keys.Is(key, "MGshoot", InputContexts.MiniGame))
					MiniGamePress(world, MiniGameButton.MGshoot);
				else if (keys.Is(key, "MGActionUp", InputContexts.MiniGame) || keys.Is(key, "ArrowUp", InputContexts.MiniGame))
					MiniGamePress(world, MiniGameButton.AccelerateKey);
				else if (keys.Is(key, "Pause", InputContexts.MiniGame) || keys.Is(key, "PauseMinigame", InputContexts.MiniGame))
					world.MiniGamePause();
				else if (keys.Is(key, "CancleCombat", InputContexts.MiniGame))
					QuitSwoopRace(world);
				else if (_showDebug && key.Keycode == Key.B)
					_dev.ExecuteConsole("minigame.boost", null, true);
				// Every new key press is consumed, even when no binding matched.
				return true;
			default:
				// Key releases, echoes and other mouse buttons are not taken.
				return false;
		}
	}

	/// <summary>
	/// True when every argument is a plain-launch option; with no arguments at all, All is also
	/// true.
	/// </summary>
	private bool IsPlainLaunch => _args.Keys.All(PlainLaunchOptions.Contains);

	/// <summary>The movie queue and its player; check runs skip movies unless asked for them.</summary>
	private void SetUpMovies()
	{
		_movies = MovieQueue.ForInstall(_data);
		bool checkRun = _args.ContainsKey("screenshot") || _args.ContainsKey("probe")
			|| _args.ContainsKey("skipintro") || _args.ContainsKey("skipdialog");
		// && binds tighter than ||, so --skipmovies always disables movies. A check run disables
		// them unless --movie or --movies is also given.
		if (_args.ContainsKey("skipmovies") || checkRun && !_args.ContainsKey("movie") && !_args.ContainsKey("movies"))
		{
			_movies.Options = _movies.Options with { Disabled = true };
			ConsoleLog.Print(_args.ContainsKey("skipmovies") ? "movies: off (--skipmovies)" : "movies: off (check run; --movies plays them)");
		}
		_moviePlayer = new MoviePlayer { Name = "Movies" };
		AddChild(FrameOrder.Place(_moviePlayer, FrameOrder.Movies));
		_moviePlayer.Initialize(_data, _movies, _mixer);
		if (_args.TryGetValue("moviehold", out string hold))
			_moviePlayer.HoldAt = double.Parse(hold, CultureInfo.InvariantCulture);
		// The handlers capture this local, so they keep acting on this player even if _moviePlayer
		// is later replaced.
		MoviePlayer player = _moviePlayer;
		_moviePlayer.MovieChanged += name =>
		{
			// A non-null name means a movie started. It registers a prompt whose action returns
			// "not playing" when nothing plays, or null after skipping.
			if (name != null)
			{
				OpenPrompts.Opened(player, "movie", name, "dismiss movie (Escape: the rest of the list; skippable ones only)", _ =>
				{
					if (!player.IsPlaying) return "not playing";
					player.Skip(true);
					return null;
				});
				return;
			}
			// A null name means the list finished: the prompt closes, the cursor is restored and
			// the arrival is updated.
			OpenPrompts.Closed(player);
			ConsoleLog.Print("movies: done");
			EndMovieCursor();
			UpdateArrival();
		};
		// Asked when a movie list would start; movies are held while the arrival says so, and
		// false when there is no arrival.
		_moviePlayer.HoldStart = () => _arrival?.HoldsMovies ?? false;
		// Both handlers run on each list start, in the order they were added.
		_moviePlayer.ListStarting += OnMovieListStarting;
		_moviePlayer.ListStarting += BeginMovieCursor;
		ScheduleMovieSkips();
	}

	private void BeginMovieCursor()
	{
		if (_cursors != null) _cursors.SystemArrow = true;
	}

	private void EndMovieCursor()
	{
		if (_cursors != null) _cursors.SystemArrow = false;
		// A captured mouse is made visible again unless the secondary button is still held.
		if (Input.MouseMode == Input.MouseModeEnum.Captured && !Input.IsMouseButtonPressed(MouseButtons.Secondary))
			Input.MouseMode = Input.MouseModeEnum.Visible;
	}

	private void ShowStartupStill(Action then)
	{
		var still = new StartupStill { Name = "StartupStill" };
		AddChild(FrameOrder.Place(still, FrameOrder.StartupStill));
		// The continuation is deferred, so it runs after the still's Finished handlers return.
		still.Finished += () => Callable.From(then).CallDeferred();
		still.Initialize(new GuiResources(_data, new UiIcons(_data.Resources)).Texture("legal"));
	}

	/// <summary>--movie=a,b,...: played in the area when one is loaded, else straight from the queue.</summary>
	private void PlayCommandLineMovies()
	{
		if (!_args.TryGetValue("movie", out string list)) return;
		// Blank and padded names are dropped. For example, "a, ,b " gives ["a", "b"].
		string[] names = list.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
		if (_area?.World is { } world)
		{
			world.PlayMovies(names);
			return;
		}
		_movies.PlayNamed(names, null);
	}

	/// <summary>--movieskip=seconds[,esc];...: a click, or Escape, at each given time.</summary>
	private void ScheduleMovieSkips()
	{
		if (!_args.TryGetValue("movieskip", out string spec)) return;
		foreach (string entry in spec.Split(';', StringSplitOptions.RemoveEmptyEntries))
		{
			// Example: "2.5,esc;4" sends Escape after 2.5 s and a click after 4 s. An unparsable
			// time throws.
			string[] parts = entry.Split(',');
			bool escape = parts.Length > 1 && parts[1].Equals("esc", StringComparison.OrdinalIgnoreCase);
			GetTree().CreateTimer(float.Parse(parts[0], CultureInfo.InvariantCulture)).Timeout += () =>
			{
				ConsoleLog.Print("movieskip: " + (escape ? "Escape" : "click") + " during " + (_moviePlayer?.Current?.Name ?? "no movie"));
				if (escape)
				{
					Input.ParseInputEvent(new InputEventKey { Keycode = Key.Escape, Pressed = true });
					return;
				}
				// A press followed by a release makes one full click.
				Input.ParseInputEvent(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = true });
				Input.ParseInputEvent(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = false });
			};
		}
	}

	private void OnModuleChangeRequested(GameWorld world, ModuleChange change)
	{
		// The change's movies are stored before the transition movies play and the transition
		// starts in their callback.
		_transitionMovies = change.Movies;
		world.PlayTransitionMovies(() => Transition(new TransitionLink(change.Module, change.Waypoint, 0)));
	}

	/// <summary>Option changes are heard from here on, and the current values apply now.</summary>
	private void WatchOptions()
	{
		// Without data, no handler is subscribed and nothing is applied.
		if (_data == null) return;
		_data.Options.Changed += OnOptionChanged;
		// Changed fires only on later edits, so the current values are applied once here.
		ApplyLiveOptions();
		ApplySsaoOption();
		ApplyAdditionalLightingOption();
		ApplyFireEffectsOption();
		ApplyHazeOption();
		ScheduleOptionsShortcuts();
	}

	/// <summary>Fire effects, never on the compatibility renderer.</summary>
	private void ApplyFireEffectsOption() => FireVolume.Enabled
		= _data.Options.Pelbenia.FireEffects == FireEffectsMode.Enhanced && !RenderPath.Compatibility;

	/// <summary>Haze, never on the compatibility renderer.</summary>
	private void ApplyHazeOption() => HazeVolume.Enabled
		= _data.Options.Pelbenia.Haze == HazeMode.Enhanced && !RenderPath.Compatibility;

	/// <summary>The additional-lighting option switches the room lamps, saber lights and bolt lights together.</summary>
	private void ApplyAdditionalLightingOption()
	{
		bool detail = _data.Options.Pelbenia.AdditionalLighting;
		RoomLampView.Set(detail ? RoomLampMode.All : RoomLampMode.Off, RoomLampView.Evaluation);
		SaberLightView.Enabled = detail;
		BoltLightView.Enabled = detail;
		ConsoleLog.Print("options: lamp lighting " + (detail ? "on" : "off"));
	}

	private void OnOptionChanged(OptionKey key)
	{
		// Every change reapplies the live options first, then runs the handler for that key, if
		// any.
		ApplyLiveOptions();
		if (key == OptionsSchema.Smaa || key == OptionsSchema.AntiAliasing
			|| key == OptionsSchema.Anisotropy) ApplyAntiAliasing();
		else if (key == OptionsSchema.Brightness)
			_scene.Brightness?.Apply(_data.Options.Graphics.Brightness);
		else if (key == OptionsSchema.Shadows || key == OptionsSchema.SoftShadows
			|| key == OptionsSchema.ShadowStyle)
		{
			// The notice is printed at most once, and only when a shadow flag was given. The flag
			// is set either way, so options win from then on.
			if (!_shadowArgsDropped
				&& (_args.ContainsKey("shadowquality") || _args.ContainsKey("shadows")
					|| _args.ContainsKey("softshadows") || _args.ContainsKey("shadowstyle")))
				ConsoleLog.Print("options: the shadow command-line flags give way to the options from here on");
			_shadowArgsDropped = true;
			SceneShadows.Level = ShadowsLevelOption;
			ConsoleLog.Print($"options: shadows {SceneShadows.Level}");
		}
		else if (key == OptionsSchema.Grass)
		{
			if (_grass != null) _grass.Enabled = GrassEnabled;
			ConsoleLog.Print("options: grass " + (GrassEnabled ? "on" : "off"));
		}
		else if (key == OptionsSchema.GrassDistance)
		{
			if (_grass != null)
			{
				_grass.ReachSquared = GrassReachSquared;
				_grass.SnapToGround = _data.Options.Pelbenia.GrassDistanceHigh;
			}
			// Reach is stored squared and the log shows its root. For example, 1600 logs as 40 m.
			ConsoleLog.Print($"options: grass distance {MathF.Sqrt(GrassReachSquared):0} m");
		}
		else if (key == OptionsSchema.Ssao)
			ApplySsaoOption();
		else if (key == OptionsSchema.AdditionalLighting)
			ApplyAdditionalLightingOption();
		else if (key == OptionsSchema.Interface)
		{
			// Deferred, so the options screen is reopened after this change handler returns.
			Callable.From(() => _screens?.Menu?.ReopenOptionsForInterface()).CallDeferred();
		}
		else if (key == OptionsSchema.FrameBuffer)
		{
			_scene.SetFrameBufferEffects(FrameBufferGlowEnabled());
			ConsoleLog.Print("options: frame buffer glow " + (_scene.Glow.Enabled ? "on" : "off"));
		}
		else if (key == OptionsSchema.CanopyGlass)
		{
			if (_area != null) _area.Loader.Materials.CanopyGlass = _data.Options.Pelbenia.CanopyGlass;
			ConsoleLog.Print($"options: canopy glass {_data.Options.Pelbenia.CanopyGlass}");
		}
		else if (key == OptionsSchema.Water)
			ConsoleLog.Print($"options: water {_data.Options.Pelbenia.Water} (from the next area load)");
		else if (key == OptionsSchema.Weather)
			ConsoleLog.Print($"options: weather {_data.Options.Pelbenia.Weather} (live)");
		else if (key == OptionsSchema.LightsaberBlades)
		{
			RoundSaberBlade.Mode = _data.Options.Pelbenia.LightsaberBlades;
			ConsoleLog.Print($"options: lightsaber blades {RoundSaberBlade.Mode}");
		}
		else if (key == OptionsSchema.FireEffects)
		{
			ApplyFireEffectsOption();
			ConsoleLog.Print($"options: fire effects {_data.Options.Pelbenia.FireEffects} (fires started from now on)");
		}
		else if (key == OptionsSchema.Haze)
		{
			ApplyHazeOption();
			ConsoleLog.Print($"options: haze {_data.Options.Pelbenia.Haze} (live)");
		}
		else if (key == OptionsSchema.VSync)
			ApplyVSync();
		else if (key == OptionsSchema.FrameRateLimit)
			_framePacer.Refresh();
		else if (key == OptionsSchema.TextureQuality)
			ApplyTexturePack(true);
		else if (key == OptionsSchema.MusicVolume || key == OptionsSchema.VoiceoverVolume || key == OptionsSchema.SoundEffectsVolume)
			ApplyVolumes();
	}

	/// <summary>SSAO follows the graphics option.</summary>
	private void ApplySsaoOption()
	{
		if (_data == null) return;
		_scene.ApplySsaoOption(_data.Options.Graphics.Ssao);
		ConsoleLog.Print("options: SSAO " + (_data.Options.Graphics.Ssao ? "on" : "off"));
	}

	/// <summary>Brightness, the frame-rate limit and V-sync as the options hold them at startup.</summary>
	private void ApplyStartupGraphics()
	{
		_scene.ApplyBrightness(_data.Options.Graphics.Brightness);
		// Limit is a delegate, so the pacer reads the current option each time rather than the
		// startup value.
		_framePacer.Limit = () => _data.Options.Pelbenia.FrameRateLimit;
		ApplyVSync();
	}

	/// <summary>Godot's V-sync mode, on or off as the option says.</summary>
	private void ApplyVSync()
	{
		bool vsync = _data.Options.Graphics.VSync;
		DisplayServer.WindowSetVsyncMode(vsync ? DisplayServer.VSyncMode.Enabled : DisplayServer.VSyncMode.Disabled);
		ConsoleLog.Print("options: v-sync " + (vsync ? "on" : "off"));
		// The pacer is refreshed after every V-sync change.
		_framePacer.Refresh();
	}

	private void ApplyTexturePack(bool reload)
	{
		if (_install == null || _resources == null || _data == null) return;
		// the option is a row of texpacks.2da; out of range falls back to the first row
		int pack = _data.Options.Graphics.TexturePack;
		TwoDATable packs = _data.Get2DA("texpacks");
		// An index past the table falls back to row 0. For example, option 5 with a 3-row table
		// uses row 0.
		if (pack >= packs.RowCount) pack = 0;
		string name = packs.GetString(pack, "texture");
		// An empty or missing texture name leaves the current pack in place.
		if (name is not { Length: > 0 }) return;
		string file = TextureQualityPicker.PackFile(name);
		// When the pack is not set, nothing is reloaded or logged.
		if (!_resources.SetTexturePack(_install, file)) return;
		// Textures are reloaded only when reload is true, as it is on an option change; the log
		// then shows the count.
		int reloaded = reload ? TextureCache.ReloadAll() : 0;
		ConsoleLog.Print("options: texture pack " + file + (reload ? $", {reloaded} textures reloaded" : ""));
	}

	// volumes are percent; the mixer takes 0..1
	private void ApplyVolumes()
	{
		if (_mixer == null || _data == null) return;
		SoundSettings sound = _data.Options.Sound;
		// For example, a music volume of 80 becomes 0.8.
		_mixer.SetCategoryVolume(SoundCategory.Music, sound.MusicVolume * 0.01f);
		_mixer.SetCategoryVolume(SoundCategory.Voice, sound.VoiceoverVolume * 0.01f);
		_mixer.SetCategoryVolume(SoundCategory.Effects, sound.SoundEffectsVolume * 0.01f);
		ConsoleLog.Print($"options: volumes music {sound.MusicVolume}, voice {sound.VoiceoverVolume}, effects {sound.SoundEffectsVolume}");
	}

	private void ApplyLiveOptions()
	{
		GameOptions options = _data.Options;
		// The area world is optional, but _cameras and _movies are used without null checks.
		_area?.World.ApplyOptions(options);
		_area?.World.SetFrameBufferEffects(FrameBufferGlowEnabled());
		_cameras.LoadOptions(options);
		MouseButtons.Reversed = options.Game.ReverseMouseButtons;
		// The with-expression keeps the other movie options, including Disabled set by
		// SetUpMovies.
		_movies.Options = _movies.Options with
		{
			ReverseMouseButtons = options.Game.ReverseMouseButtons,
			Volume = options.Sound.MovieVolume,
		};
	}

	/// <summary>Quit: the options' exit save point, the window size for the next start, then back to
	/// the launcher when one started the game, else out of the process.</summary>
	internal void QuitGame()
	{
		// The save is logged only when Reached returns true; an options object with no path prints
		// "(no file)".
		if (_data is { Options: var options } && OptionsSavePoints.Reached(options, OptionsEvent.ApplicationExit))
			ConsoleLog.Print($"options: saved {options.Path ?? "(no file)"} on exit");
		// The window size is saved only when WindowSize deconstructs into a width and height.
		if (_data?.Options.Graphics.WindowSize is var (w, h))
			WindowPreload.SaveOnQuit(new Vector2I(w, h));
		// With a launcher link, the game returns to the launcher and skips the log flush and the
		// tree quit.
		if (_link != null) { LeaveToLauncher(_link); return; }
		// The console log is flushed before the scene tree quits.
		ConsoleLog.Flush(2000);
		GetTree().Quit();
	}
}
