using System;
using System.Text.Json;
using Pelbenia.Core.Audio.Codecs.Mp2Audio;
using Pelbenia.Core.Formats.Tlk;
using Pelbenia.Core.Game;
using Pelbenia.Core.Gff.Utc;
using Pelbenia.Core.World;
using Pelbenia.Core.World.Creatures;
using Pelbenia.Core.World.MiniGames;
using Pelbenia.Game.Dialog;
using Pelbenia.Game.Gui;
using Pelbenia.Game.Installs;
using Pelbenia.Game.Movies;
using Pelbenia.Game.Rendering;
using Pelbenia.Game.Vehicles;
using Godot;
using System.Linq;
using Pelbenia.Game.Audio;
using Pelbenia.Core.Audio;
using Pelbenia.Core.Formats.Script;
using Pelbenia.Core.Game.Levels;
using Pelbenia.Core.Game.Saves;
using Pelbenia.Core.Input;
using Pelbenia.Core.Install;
using Pelbenia.Core.Lighting;
using Pelbenia.Core.Resources;
using Pelbenia.Core.Tools;
using Pelbenia.Core.Health;
using Pelbenia.Core.Movies;
using Pelbenia.Core.World.Items;
using Pelbenia.Game.Dev;
using Pelbenia.Game.Gui.BackGround;
using Pelbenia.Game.Gui.Options;
using Pelbenia.Game.Audio.Codecs;
using Pelbenia.Game.Input;
using Pelbenia.Game.Vehicles.HoloRacing;
using Pelbenia.Game.Gui.HoloRacing;

namespace Pelbenia.Game;

public partial class Main
{
    // the mini-game's click/shoot/pause bindings while one is in progress; true when the event
    // was one the mini-game used
    private bool MiniGameInputEvent(InputEvent @event)
    {
        if (!(InMiniGame && _cameras.Orbit?.Keys is { } keys && _area?.World is { } miniWorld))
        {
            return false;
        }

        // an open prompt, the tutorial or the console take the keys
        if (OpenPrompts.AnyOpen || (_screens?.Tutorial?.IsShowing ?? false) || _dev.ConsoleFocused)
        {
            return false;
        }
        // pad input goes to the mini-game as a whole
        if (@event is InputEventJoypadButton or InputEventJoypadMotion)
        {
            // Pad buttons and axes are consumed whatever they are; MiniGamePadEvent decides what
            // they mean.
            MiniGamePadEvent(@event, miniWorld);
            return true;
        }
        // Mouse motion is swallowed so nothing behind the mini-game reacts to it.
        if (@event is InputEventMouseMotion)
        {
            return true;
        }

        if (@event is InputEventMouseButton { Pressed: true } press)
        {
            if (press.ButtonIndex == MouseButton.Left) MiniGamePress(miniWorld, MiniGameButton.Primary);
            else if (press.ButtonIndex == MouseButton.Right) MiniGamePress(miniWorld, MiniGameButton.Secondary);
            else return false;
            return true;
        }

        // Releases and auto-repeat echoes are left to other handlers, so a held key fires one
        // action per press.
        if (@event is not InputEventKey { Pressed: true, Echo: false } key)
        {
            return false;
        }

        // While the world is paused by the engine or a dialog, the MiniGame-context Pause binding
        // is tried before any race binding. Otherwise the race bindings below are checked in order
        // and the first match wins.
        if ((miniWorld.PausedBy & (MiniGamePause.Engine | MiniGamePause.Dialog)) != 0
            && keys.Is(key, "Pause", InputContexts.MiniGame))
        {
            miniWorld.MiniGamePause();
        }
        else if (keys.Is(key, "MGshoot", InputContexts.MiniGameRace))
        {
            MiniGamePress(miniWorld, MiniGameButton.Shoot);
        }
        else if (keys.Is(key, "MGActionUp", InputContexts.MiniGameRace)
                 || keys.Is(key, "ArrowUp", InputContexts.MiniGameRace))
        {
            MiniGamePress(miniWorld, MiniGameButton.ActionUp);
        }
        else if (keys.Is(key, "Pause", InputContexts.MiniGameRace)
                 || keys.Is(key, "PauseMinigame", InputContexts.MiniGameRace))
        {
            miniWorld.MiniGamePause();
        }
        else if (keys.Is(key, "CancleCombat", InputContexts.MiniGameRace))
        {
            QuitSwoopRace(miniWorld);
        }
        else if (_showDebug && key.Keycode == Key.B)
        {
            _dev.ExecuteConsole("minigame.boost", null, true);
        }
        // Every fresh key press reaches here during the mini-game, so it is consumed even when no
        // binding matched. Only releases, echoes and unused mouse buttons fall through to the rest
        // of the input handling.
        return true;
    }

    // the command line holds only options a plain launch allows
    private bool IsPlainLaunch =>
        _args.Keys.All(PlainLaunchOptions.Contains);

    // the movie queue for the install and the player that shows it
    private void SetUpMovies()
    {
        _movies = MovieQueue.ForInstall(_data);
        var analyzing = _args.ContainsKey("screenshot") || _args.ContainsKey("probe")
                        || _args.ContainsKey("skipintro") || _args.ContainsKey("skipdialog");
        // --skipmovies always disables movies. A check run (screenshot, probe, skipintro or
        // skipdialog) disables them too unless --movie or --movies asks for them.
        if (_args.ContainsKey("skipmovies")
            || (analyzing && !_args.ContainsKey("movie") && !_args.ContainsKey("movies")))
        {
            _movies.Options = _movies.Options with { Disabled = true };
            ConsoleLog.Print(_args.ContainsKey("skipmovies")
                ? "movies: off (--skipmovies)"
                : "movies: off (check run; --movies plays them)");
        }

        _moviePlayer = new MoviePlayer { Name = "Movies" };
        AddChild(FrameOrder.Place(_moviePlayer, 220));
        _moviePlayer.Initialize(_data, _movies, _mixer);
        if (_args.TryGetValue("moviehold", out var holdAt))
        {
            // double.Parse throws on a malformed value. The invariant culture makes "1.5" parse
            // the same on every locale.
            _moviePlayer.HoldAt = double.Parse(holdAt, System.Globalization.CultureInfo.InvariantCulture);
        }

        // a playing movie counts as an open prompt; dismissing it skips the movie
        var player = _moviePlayer;
        _moviePlayer.MovieChanged += name =>
        {
            if (name is not null)
            {
                OpenPrompts.Opened(player, "movie", name,
                    "dismiss movie (Escape: the rest of the list; skippable ones only)",
                    _ =>
                    {
                        if (!player.IsPlaying)
                        {
                            return "not playing";
                        }
                        player.Skip(true);
                        return null;
                    });
                return;
            }
            // On list end the steps run in order: the prompt closes, then the cursor is restored,
            // then arrival is updated.
            OpenPrompts.Closed(player);
            ConsoleLog.Print("movies: done");
            EndMovieCursor();
            UpdateArrival();
        };
        _moviePlayer.HoldStart = () => _arrival?.HoldsMovies ?? false;
        // the dialog's ambient track stops before the evil ending plays
        _moviePlayer.EvilEndingStarting += () =>
        {
            if (_area?.World.StopDialogAmbientTrackForMovie() ?? false)
            {
                ConsoleLog.Print("movie mode: dialog track stopped before evil_ending");
            }
        };
        // Multicast handlers run in subscription order, so OnMovieListStarting runs before the
        // cursor switches to the arrow.
        _moviePlayer.ListStarting += OnMovieListStarting;
        _moviePlayer.ListStarting += BeginMovieCursor;
        // Skip timers start counting now, at setup, not when a movie begins.
        ScheduleMovieSkips();
    }

    // a movie list shows the system arrow
    private void BeginMovieCursor()
    {
        if (_cursors is not null)
        {
            _cursors.SystemArrow = true;
        }
    }

    // and the arrow goes when the list does
    private void EndMovieCursor()
    {
        if (_cursors is not null)
        {
            _cursors.SystemArrow = false;
        }
        // a captured mouse is released unless the secondary button is held
        if (Input.MouseMode == Input.MouseModeEnum.Captured
            && !Input.IsMouseButtonPressed(MouseButtons.Secondary))
        {
            Input.MouseMode = Input.MouseModeEnum.Visible;
        }
    }

    // the legal screen, shown until it finishes
    private void ShowStartupStill(Action then)
    {
        var still = new StartupStill { Name = "StartupStill" };
        AddChild(FrameOrder.Place(still, 230));
        // The deferred call runs the continuation after the Finished emission returns, not inside
        // it.
        still.Finished += () => Callable.From(then).CallDeferred();
        var gui = new GuiResources(_data, new UiIcons(_data.Resources));
        still.Initialize(gui.Texture("legal"));
    }

    // --movie: the named movies, through the area's world when one is loaded
    private void PlayCommandLineMovies()
    {
        if (!_args.TryGetValue("movie", out var movies))
        {
            return;
        }

        // "a, ,b" gives ["a", "b"]: empty entries are dropped and names trimmed.
        var names = movies.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var world = _area?.World;
        if (world is not null)
        {
            world.PlayMovies(names);
            return;
        }
        _movies.PlayNamed(names);
    }


    // movieskip=<sec>[,esc][;...]: a click, or Escape, into the movie playing at that time
    private void ScheduleMovieSkips()
    {
        if (!_args.TryGetValue("movieskip", out var spec))
        {
            return;
        }

        // Each entry is "<sec>" or "<sec>,esc". For example "2.5;8,esc" clicks at 2.5 s and sends
        // Escape at 8 s. Any second field other than esc means a click.
        foreach (var item in spec.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = item.Split(',');
            var escape = parts.Length > 1
                         && parts[1].Equals("esc", StringComparison.OrdinalIgnoreCase);
            GetTree()
                .CreateTimer(float.Parse(parts[0], System.Globalization.CultureInfo.InvariantCulture), processAlways: true)
                .Timeout += () =>
            {
                ConsoleLog.Print($"movieskip: {(escape ? "Escape" : "click")} during {_moviePlayer?.Current?.Name ?? "no movie"}");
                if (escape)
                {
                    // Escape is sent as a press only. The click below is a press followed by a
                    // release.
                    Input.ParseInputEvent(new InputEventKey { Keycode = Key.Escape, Pressed = true });
                }
                else
                {
                    Input.ParseInputEvent(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = true });
                    Input.ParseInputEvent(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = false });
                }
            };
        }
    }

    private void OnModuleChangeRequested(GameWorld world, ModuleChange change)
    {
        if (_loadingModule)
        {
            // a change asked for during a load waits for the load's end
            _queuedModuleChange = (world, change);
            ConsoleLog.Print($"module change to {change.Module} asked for during the load: waits for its end");
            return;
        }
        // The transition movie list is stored before the movies play, so Transition can read it.
        _transitionMovies = change.Movies;
        world.PlayTransitionMovies(() => Transition(new TransitionLink(change.Module, change.Waypoint)));
    }

    // the options apply now and on each change
    private void WatchOptions()
    {
        if (_data is null)
        {
            return;
        }
        // Subscribing before the first apply means a change raised during the initial apply is not
        // missed.
        _data.Options.Changed += OnOptionChanged;
        ApplyLiveOptions();
        ApplySsaoOption();
        ApplyAdditionalLightingOption();
        ApplyFireEffectsOption();
        ApplyHazeOption();
        ApplyShowFpsOption();
        // The shortcuts are scheduled last, once every option has been applied.
        ScheduleOptionsShortcuts();
    }

    // Pelbenia>"Show FPS": the overlay is cheap while hidden, so it is kept and toggled
    private void ApplyShowFpsOption()
    {
        var show = _data.Options.Pelbenia.ShowFps;
        // The overlay is created the first time it is shown and never removed. Turning the option
        // off only hides it.
        if (show && _fpsOverlay is null)
        {
            _fpsOverlay = new FpsOverlay
            {
                // the overlay stands aside while the cheat console is open or shows output
                Yield = () => _cheatConsole is { } sc && (sc.IsOpen || sc.Console.Screen.Entries.Count > 0),
            };
            AddChild(FrameOrder.Place(_fpsOverlay, 296));
        }
        if (_fpsOverlay is not null)
        {
            _fpsOverlay.Shown = show;
        }
    }

    // Pelbenia>"Fire effects": the volumetric fires, off on the compatibility renderer
    private void ApplyFireEffectsOption()
        => FireVolume.Enabled = _data.Options.Pelbenia.FireEffects == FireEffectsMode.Full
                                && !RenderPath.Compatibility;

    // Pelbenia>"Haze": the haze volumes, off on the compatibility renderer
    private void ApplyHazeOption()
        => HazeVolume.Enabled = _data.Options.Pelbenia.Haze == HazeMode.Tracking
                                && !RenderPath.Compatibility;

    // the additional lights: the room lamps and the saber and bolt lights
    private void ApplyAdditionalLightingOption()
    {
        var on = _data.Options.Pelbenia.AdditionalLighting;
        RoomLampView.Set(on ? RoomLampMode.Evaluated : RoomLampMode.Off, RoomLampView.Evaluation);
        SaberLightView.Enabled = on;
        BoltLightView.Enabled = on;
        ConsoleLog.Print($"options: lamp lighting {(on ? "on" : "off")}");
    }

    // each change applies the live options, then what the changed key needs
    private void OnOptionChanged(OptionKey key)
    {
        // The live options are reapplied for every key, before the key-specific step.
        ApplyLiveOptions();
        if (key == OptionsSchema.Smaa || key == OptionsSchema.AntiAliasing
            || key == OptionsSchema.Anisotropy)
        {
            ApplyAntiAliasing();
        }
        else if (key == OptionsSchema.Brightness)
        {
            _scene.Brightness?.Apply(_data.Options.Graphics.Brightness);
        }
        else if (key == OptionsSchema.Shadows || key == OptionsSchema.SoftShadows
                 || key == OptionsSchema.ShadowStyle)
        {
            // The notice prints at most once, because the flag is set right after on every shadow
            // change.
            if (!_shadowArgsDropped
                && (_args.ContainsKey("shadowquality") || _args.ContainsKey("shadows")
                    || _args.ContainsKey("softshadows") || _args.ContainsKey("shadowstyle")))
            {
                ConsoleLog.Print("options: the shadow command-line flags give way to the options from here on");
            }
            _shadowArgsDropped = true;
            SceneShadows.Level = ShadowsLevelOption;
            ConsoleLog.Print($"options: shadows {SceneShadows.Level}");
        }
        else if (key == OptionsSchema.Grass)
        {
            if (_grass is not null)
            {
                _grass.Enabled = GrassEnabled;
            }
            ConsoleLog.Print($"options: grass {(GrassEnabled ? "on" : "off")}");
        }
        else if (key == OptionsSchema.GrassDistance)
        {
            if (_grass is not null)
            {
                _grass.ReachSquared = GrassReachSquared;
                _grass.SnapToGround = _data.Options.Pelbenia.GrassDistanceHigh;
            }
            // The stored reach is squared, so it is printed as its root. A ReachSquared of 2500
            // prints "50 m".
            ConsoleLog.Print($"options: grass distance {MathF.Sqrt(GrassReachSquared):0} m");
        }
        else if (key == OptionsSchema.Ssao)
        {
            ApplySsaoOption();
        }
        else if (key == OptionsSchema.AdditionalLighting)
        {
            ApplyAdditionalLightingOption();
        }
        else if (key == OptionsSchema.Interface)
        {
            // deferred: the options screen is reopened for the new interface outside the change handler
            Callable.From(() => _screens?.Menu?.ReopenOptionsForInterface()).CallDeferred();
        }
        else if (key == OptionsSchema.FrameBuffer)
        {
            _scene.SetFrameBufferEffects(FrameBufferGlowEnabled());
            ConsoleLog.Print($"options: frame buffer glow {(_scene.Glow.Enabled ? "on" : "off")}");
        }
        else if (key == OptionsSchema.CanopyGlass)
        {
            // glass loaded from now on takes the setting
            if (_area is not null)
            {
                _area.Loader.Materials.CanopyGlass = _data.Options.Pelbenia.CanopyGlass;
            }
            ConsoleLog.Print($"options: canopy glass {_data.Options.Pelbenia.CanopyGlass}");
        }
        else if (key == OptionsSchema.Water)
        {
            // the water is built as the area loads: the change shows from the next area load
            ConsoleLog.Print($"options: water {_data.Options.Pelbenia.Water} (from the next area load)");
        }
        else if (key == OptionsSchema.Weather)
        {
            ConsoleLog.Print($"options: weather {_data.Options.Pelbenia.Weather} (live)");
        }
        else if (key == OptionsSchema.LightsaberBlades)
        {
            RoundSaberBlade.Mode = _data.Options.Pelbenia.LightsaberBlades;
            ConsoleLog.Print($"options: lightsaber blades {RoundSaberBlade.Mode}");
        }
        else if (key == OptionsSchema.FireEffects)
        {
            // fires already lit keep going; fires started from now on read the setting
            ApplyFireEffectsOption();
            ConsoleLog.Print($"options: fire effects {_data.Options.Pelbenia.FireEffects} (fires started from now on)");
        }
        else if (key == OptionsSchema.Haze)
        {
            ApplyHazeOption();
            ConsoleLog.Print($"options: haze {_data.Options.Pelbenia.Haze} (live)");
        }
        else if (key == OptionsSchema.ShowFps)
        {
            ApplyShowFpsOption();
            ConsoleLog.Print($"options: show fps {(_data.Options.Pelbenia.ShowFps ? "on" : "off")}");
        }
        else if (key == OptionsSchema.VSync)
        {
            ApplyVSync();
        }
        else if (key == OptionsSchema.FrameRateLimit)
        {
            // the pacer reads the limit itself
            _framePacer.Refresh();
        }
        else if (key == OptionsSchema.TextureQuality)
        {
            ApplyTexturePack(reload: true);
        }
        else if (key == OptionsSchema.MusicVolume || key == OptionsSchema.VoiceoverVolume
                 || key == OptionsSchema.SoundEffectsVolume)
        {
            ApplyVolumes();
        }
    }

    // the SSAO screen space pass over the deferred scene (graphics advanced)
    private void ApplySsaoOption()
    {
        if (_data is null)
        {
            return;
        }
        _scene.ApplySsaoOption(_data.Options.Graphics.Ssao);
        ConsoleLog.Print($"options: SSAO {(_data.Options.Graphics.Ssao ? "on" : "off")}");
    }

    // the graphics options applied at startup
    private void ApplyStartupGraphics()
    {
        _scene.ApplyBrightness(_data.Options.Graphics.Brightness);
        // The limit is a lambda, so the pacer reads the current option on each call rather than a
        // copy taken now.
        _framePacer.Limit = () => _data.Options.Pelbenia.FrameRateLimit;
        ApplyVSync();
    }

    // the vsync is the window's
    private void ApplyVSync()
    {
        var vsync = _data.Options.Graphics.VSync;
        DisplayServer.WindowSetVsyncMode(vsync ? DisplayServer.VSyncMode.Enabled : DisplayServer.VSyncMode.Disabled);
        ConsoleLog.Print($"options: v-sync {(vsync ? "on" : "off")}");
        // the pacer follows the vsync
        _framePacer.Refresh();
    }

    // the texture pack from the picked row of texpacks.2da (an unknown row falls back to row 0);
    // "reload" replaces the textures already loaded
    private void ApplyTexturePack(bool reload)
    {
        if (_install is null || _resources is null || _data is null)
        {
            return;
        }
        var index = _data.Options.Graphics.TexturePack;
        var table = _data.Get2DA("texpacks");
        // An index past the table's end falls back to row 0.
        if (index >= table.RowCount)
        {
            index = 0;
        }
        var wanted = table.GetString(index, "texture");
        // An empty texture cell leaves the current pack in place.
        if (string.IsNullOrEmpty(wanted))
        {
            return;
        }
        var file = TextureQualityPicker.PackFile(wanted);
        // If the pack cannot be set, nothing is reloaded and nothing is logged.
        if (!_resources.SetTexturePack(_install, file))
        {
            return;
        }
        // The count is 0 when no reload is asked for, and the log then leaves it out.
        var reloaded = reload ? TextureCache.ReloadAll() : 0;
        ConsoleLog.Print($"options: texture pack {file}{(reload ? $", {reloaded} textures reloaded" : "")}");
    }

    // the player's volumes on the mixer
    private void ApplyVolumes()
    {
        if (_mixer is null || _data is null)
        {
            return;
        }
        var sound = _data.Options.Sound;
        // the movie volume goes to the player at the next movie (ApplyLiveOptions)
        _mixer.SetCategoryVolume(SoundCategory.Music, sound.MusicVolume * 0.01f);
        _mixer.SetCategoryVolume(SoundCategory.Speech, sound.VoiceoverVolume * 0.01f);
        _mixer.SetCategoryVolume(SoundCategory.Effect, sound.SoundEffectsVolume * 0.01f);
        ConsoleLog.Print($"options: volumes music {sound.MusicVolume}, voice {sound.VoiceoverVolume}, effects {sound.SoundEffectsVolume}");
    }

    // the options that apply at once: the world's, the cameras', the mouse buttons and the movies'
    private void ApplyLiveOptions()
    {
        var options = _data.Options;
        _area?.World.ApplyOptions(options);
        // the glow of an open scene flips with the key too
        _area?.World.SetFrameBufferEffects(FrameBufferGlowEnabled());
        _cameras.LoadOptions(options);
        MouseButtons.Reversed = options.Game.ReverseMouseButtons;
        // `with` builds a new options value and assigns it; the old value is not modified in
        // place.
        _movies.Options = _movies.Options with
        {
            ReverseMouseButtons = options.Game.ReverseMouseButtons,
            Volume = options.Sound.MovieVolume,
        };
    }

    // the game closes: the options are saved and the window size kept for the next start;
    // a run under the launcher goes back to it
    internal void QuitGame()
    {
        // The save message prints only when the save point reports it saved.
        if (_data is not null && OptionsSavePoints.Reached(_data.Options, OptionsEvent.QuitToMainMenu))
        {
            ConsoleLog.Print($"options: saved {_data.Options.Path ?? "(no file)"} on exit");
        }
        // The positional pattern skips the size save when there is no data or no window size.
        if (_data?.Options.Graphics.WindowSize is var (wantW, wantH))
        {
            WindowPreload.SaveOnQuit(new Vector2I(wantW, wantH));
        }
        // A run under the launcher returns here, before the log flush and the tree quit.
        if (_link is not null)
        {
            LeaveToLauncher(_link);
            return;
        }
        // the log is flushed before the quit
        ConsoleLog.Flush();
        GetTree().Quit();
    }

    // the window's close button quits like the menu does
    public override void _Notification(int what)
    {
        // When Main is being freed, only the exit mark is recorded; freeing must not trigger a
        // quit.
        if (what == NotificationPredelete)
        {
            ExitGuard.Mark("Main freed");
            return;
        }
        if (what != NotificationWMCloseRequest)
        {
            return;
        }
        QuitGame();
    }

    // the title screen again, with the area unloaded and the fade cleared
    private void ReturnToMainMenu()
    {
        // Deferred so the area is unloaded after the current callback has finished.
        Callable.From(() =>
        {
            ConsoleLog.Print("exit game: back to the main menu");
            UnloadArea();
            _campaign = null;
            // Both the held fade and the rect's alpha are cleared, so the menu does not show up
            // dimmed.
            _fade.Hold = 0;
            _fadeRect.Color = _fadeRect.Color with { A = 0 };
            ShowMainMenu();
        }).CallDeferred();
    }

    // --options[=<screen>[,ingame]], --optionsclick, --saveload, --quitafter, --holdkey:
    // timed shortcuts for trying the menus
    private void ScheduleOptionsShortcuts()
    {
        var invariant = System.Globalization.CultureInfo.InvariantCulture;
        if (_args.TryGetValue("options", out var spec))
        {
            var parts = spec.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // An empty value, as in "--options=", opens the main options.
            var screen = parts.Length > 0 ? parts[0].ToLowerInvariant() : "main";
            // "ingame" works either as the screen itself or as a later field, as in
            // "graphics,ingame".
            var inGame = screen == "ingame" || parts.Skip(1).Any(p => p.Equals("ingame", StringComparison.OrdinalIgnoreCase));
            // The in-game menu gets 1 s before it is opened and the main menu 0.3 s.
            After(inGame ? 1.0 : 0.3, () => OpenOptionsShortcut(screen, inGame));
        }
        if (_args.TryGetValue("optionsclick", out var clicks))
        {
            foreach (var step in clicks.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                // Splitting into at most two parts keeps commas inside the action. For example
                // "2.5,back" runs "back" at 2.5 s.
                var pair = step.Split(',', 2);
                // An entry with a bad time or no comma is skipped without a warning.
                if (pair.Length == 2 && double.TryParse(pair[0], invariant, out var at))
                {
                    After(at, () => OptionsAction(pair[1].Trim()));
                }
            }
        }
        // --saveload: timed save and load commands
        if (_args.TryGetValue("saveload", out var sl))
        {
            foreach (var step in sl.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                var pair = step.Split(',', 2);
                if (pair.Length == 2 && double.TryParse(pair[0], invariant, out var at))
                {
                    After(at, () => ConsoleLog.Print(SaveLoadCommand(pair[1].Trim())));
                }
            }
        }
        // The quit goes through QuitGame, so options are saved as on a normal exit.
        if (_args.TryGetValue("quitafter", out var quit) && double.TryParse(quit, invariant, out var quitAt))
        {
            After(quitAt, QuitGame);
        }
        if (_args.TryGetValue("holdkey", out var holds))
        {
            foreach (var step in holds.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                var fields = step.Split(',');
                // Each entry is "<at>,<hold>,<Key>". For example "1,0.5,W" presses W at 1 s and
                // releases it at 1.5 s. An entry that does not parse is skipped.
                if (fields.Length == 3
                    && double.TryParse(fields[0], invariant, out var at)
                    && double.TryParse(fields[1], invariant, out var hold)
                    && Enum.TryParse<Key>(fields[2].Trim(), ignoreCase: true, out var keycode))
                {
                    After(at, () => HoldKey(keycode, true));
                    After(at + hold, () => HoldKey(keycode, false));
                }
            }
        }
    }

    // a key press straight to the input system, for diagnostics
    internal void HoldKey(Key keycode, bool pressed, bool alt = false)
    {
        // Keycode and PhysicalKeycode are both set, so bindings on either kind of key match.
        Input.ParseInputEvent(new InputEventKey { Keycode = keycode, PhysicalKeycode = keycode, Pressed = pressed, AltPressed = alt });
        ConsoleLog.Print($"holdkey: {(alt ? "Alt+" : "")}{keycode} {(pressed ? "down" : "up")}"
                         + (_player is null ? "" : $", player at {_player.Position}"));
    }

    // an action after a delay, in real time
    internal void After(double seconds, Action action)
    {
        // The delay counts from this call. The timer also runs while the tree is paused and
        // ignores the engine time scale.
        GetTree().CreateTimer(seconds, processAlways: true, ignoreTimeScale: true).Timeout += action;
    }

    // the open options: the main menu's while it holds screens, else the in-game menu's
    private OptionsHost ActiveOptions =>
        _mainMenu?.OptionsHost is { Count: > 0 } main ? main : _screens?.Menu?.OptionsHost;

    // --options: a screen by name, from the main menu or, with ',ingame', from the in-game menu
    private void OpenOptionsShortcut(string screen, bool inGame)
    {
        OptionsHost menu;
        if (inGame)
        {
            // switch to the options tab and take the host, the menu's own OPT activation
            if (_screens?.Menu is null)
            {
                GD.PushWarning($"--options: no in-game menu (no module loaded)");
                return;
            }
            _screens.Menu.Open(Array.FindIndex(GameMenu.Tabs, t => t.Id == "OPT"));
            menu = _screens.Menu.OptionsHost;
        }
        else
        {
            if (_mainMenu is null)
            {
                GD.PushWarning("--options: no main menu (K1 only; it opens with --options unless ',ingame')");
                return;
            }
            // The shortcut retries every 0.1 s, with no cap on tries, until OpenOptions succeeds.
            if (!_mainMenu.OpenOptions())
            {
                // the title screen is still building: the shortcut is asked again shortly after
                After(0.1, () => OpenOptionsShortcut(screen, inGame));
                return;
            }
            menu = _mainMenu.OptionsHost;
        }
        // "main" and "ingame" are the root screens themselves, so no sub-screen is pushed for
        // them.
        if (menu is null || screen is "main" or "ingame")
        {
            return;
        }
        // Pelbenia's own main-menu options have no original sub-screens
        if (!inGame
            && _mainMenu?.PelbeniaOptionsOpen is true)
        {
            GD.PushWarning($"--options: Pelbenia's main-menu options opened on its first category ('{screen}' is an original screen)");
            return;
        }
        if (OptionsHost.CreateSubScreen(screen) is { } panel)
        {
            menu.Push(panel);
        }
        else
        {
            GD.PushWarning($"--options: unknown screen '{screen}' (main, ingame, gameplay, mouse, feedback, autopause, pelbenia, graphics, graphicsadv, resolution, sound, keymap)");
        }
    }

    // --optionsclick: 'key:<KeyName>' a key press and release, 'back' the screen's escape,
    // 'row:<i>' a row of a check list, the resolution list or the key mapping screen,
    // '<control>=<value>' a slider moved to the value, else a control clicked by its id
    private void OptionsAction(string action)
    {
        if (action.StartsWith("key:", StringComparison.OrdinalIgnoreCase))
        {
            if (Enum.TryParse<Key>(action[4..], ignoreCase: true, out var keycode))
            {
                Input.ParseInputEvent(new InputEventKey { Keycode = keycode, PhysicalKeycode = keycode, Pressed = true });
                // Pressed defaults to false, so this second event is the release.
                Input.ParseInputEvent(new InputEventKey { Keycode = keycode, PhysicalKeycode = keycode });
            }
            ConsoleLog.Print($"options: {action}");
            return;
        }
        // Key actions above do not need an open options screen; everything from here on does.
        var top = ActiveOptions?.Top;
        if (top is null)
        {
            GD.PushWarning($"--optionsclick: no options screen open for '{action}'");
            return;
        }
        ConsoleLog.Print($"options: {action} on {top.GetType().Name}");
        if (action.Equals("back", StringComparison.OrdinalIgnoreCase))
        {
            top.Back();
        }
        else if (action.StartsWith("row:", StringComparison.OrdinalIgnoreCase)
                 && int.TryParse(action[4..], out var at) && top is CheckListPanel list)
        {
            list.ClickRow(at);
        }
        else if (action.StartsWith("row:", StringComparison.OrdinalIgnoreCase)
                 && int.TryParse(action[4..], out var name) && top is ResolutionOptionsPanel resolution)
        {
            resolution.Apply(name);
        }
        else if (action.StartsWith("row:", StringComparison.OrdinalIgnoreCase)
                 && int.TryParse(action[4..], out var key) && top is KeyMappingOptionsPanel keys)
        {
            keys.StartCapture(key);
        }
        else if (action.Split('=', 2) is [var control, var scale]
                 && int.TryParse(scale, out var points)
                 && top.View.Find(control) is { } targeted)
        {
            targeted.MoveSlider(points);
        }
        else if (top.View.Find(action) is { } target)
        {
            target.Click();
        }
        else
        {
            GD.PushWarning($"--optionsclick: no control '{action}' on {top.GetType().Name}");
        }
    }

    // the user directory: --userdir when given, else the launcher's
    private string UserDirectory() =>
        LauncherPaths.UserDirectoryFor(_args.GetValueOrDefault("userdir"));
}
