/*
 * Handles several jobs on the game's main node: the gamepad rumble node and its console command,
 * switching the session's mod set, writing and loading saves with their pictures, console
 * automation of the save/load screens, and the quicksave and quickload keys. The rumble node is
 * made once, but its Rumble queue is rebuilt whenever `_data` is replaced, which
 * `SwitchSessionMods` does. A save first passes `SaveRefusal` and then gets a picture: the shot
 * taken when the menu opened, a fresh request from the scene's save-shot pass, or a direct
 * viewport capture if neither arrives within a second. `SaveLoadServicesFor` bundles these
 * operations as callbacks for the save/load screens, and `SaveLoadCommand` drives whichever of
 * those screens is open.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Pelbenia.Core.Game;
using Pelbenia.Core.Input;
using Pelbenia.Core.Mods;
using Pelbenia.Core.Ui;
using Pelbenia.Core.World;
using Pelbenia.Core.World.Commands;
using Pelbenia.Game.Gui;
using Pelbenia.Game.Gui.Options;
using Pelbenia.Game.Rendering;
using Pelbenia.Game.Ui;
using Pelbenia.Game.Ui.Menu;
using Godot;

namespace Pelbenia.Game;

public partial class Main
{
	/// <summary>The session's one rumble node and its queue, rebuilt when the game data changes.</summary>
	Rumble SessionRumble(bool trace)
	{
		// The node is created once. Blocked and Enabled are lambdas, so they read the current
		// state each time they are asked, not the state at creation.
		if (_padRumble == null)
		{
			_padRumble = new PadRumble { Name = "PadRumble" };
			_padRumble.Blocked = () => RumbleBlocked;
			_padRumble.Enabled = () => _data?.Options.Pelbenia.ControllerVibration ?? false;
			AddChild(FrameOrder.Place(_padRumble, 280));
		}
		// A new Rumble is built from the rumble table when none exists or when `_data` is no
		// longer the data it was built from, as after a mod switch. Anything queued on the old
		// Rumble is dropped with it.
		if (_padRumble.Rumble == null || _rumbleData != _data)
		{
			_rumbleData = _data;
			_padRumble.Rumble = new Rumble(RumblePatterns.Load(_data.TryGet2DA("rumble")), null);
		}
		// Tracing is on when the argument asks for it or the environment variable is set to any
		// value. It is worked out again on every call, so a later call with trace false turns it
		// off unless the variable is set.
		var tracing = trace || System.Environment.GetEnvironmentVariable("PELBENIA_TRACE_RUMBLE") != null;
		_padRumble.Rumble.Trace = tracing ? ConsoleLog.Print : null;
		return _padRumble.Rumble;
	}

	/// <summary>No rumble while a module loads, a save is written or the screen is faded.</summary>
	bool RumbleBlocked =>
		_transitionPending
		|| _arrival is { Arrived: false }
		|| (_loadingScreen?.Showing ?? false)
		|| _saving
		|| _fade.Item4 > 0f
		|| _fadeRect.Color.A > 0f;

	/// <summary>
	/// A verb of null only reports the state. The row is parsed inside the local function, so only
	/// play and stop need a number. With no rumble yet, every verb fails before the switch. For
	/// example, "play 3" queues row 3 for "the console", then returns the status lines joined by
	/// spaces.
	/// </summary>
	internal string RumbleCommand(string verb, string arg)
	{
		int Pattern() => int.TryParse(arg, out var row)
			? row
			: throw new ConsoleException("rumble: play|stop takes a rumble.2da row");

		var rumble = _padRumble?.Rumble ?? throw new ConsoleException("rumble: no game loaded yet");
		// The verb is lowercased, so "PLAY" and "play" act the same. An unknown verb throws the
		// usage text.
		switch (verb?.ToLowerInvariant())
		{
			case null:
				break;
			case "play":
				rumble.Queue(Pattern(), "the console");
				break;
			case "stop":
				rumble.Stop(Pattern());
				break;
			case "clear":
				rumble.Clear();
				break;
			default:
				throw new ConsoleException("usage: ui.rumble [play N|stop N|clear]");
		}
		return "rumble: " + string.Join(' ', RumbleLines());
	}

	/// <summary>
	/// Gives key=value strings for the console. Before any game is loaded it returns the three
	/// fixed lines active=none, sending=0 and why=no-game.
	/// </summary>
	internal List<string> RumbleLines()
	{
		var lines = new List<string>();
		var rumble = _padRumble?.Rumble;
		if (rumble == null)
		{
			lines.Add("active=none");
			lines.Add("sending=0");
			lines.Add("why=no-game");
			return lines;
		}
		var invariant = CultureInfo.InvariantCulture;
		// Invariant culture keeps '.' as the decimal separator, with three places, e.g.
		// left=0.500.
		lines.Add(string.Create(invariant, $"left={rumble.Left:0.000}"));
		lines.Add(string.Create(invariant, $"right={rumble.Right:0.000}"));
		lines.Add("active=" + rumble.DescribeActive());
		lines.Add($"blocked={(rumble.Blocked ? 1 : 0)}");
		// _padRumble can't be null here, because rumble was read from it above.
		lines.Add($"sending={(_padRumble!.Sending ? 1 : 0)}");
		// The reason is only reported while nothing is being sent, and is empty otherwise.
		lines.Add("why=" + (_padRumble.Sending ? "" : _padRumble.WhyNot));
		lines.Add($"device={_padRumble.Device}");
		lines.Add($"enabled={((_padRumble.Enabled?.Invoke() ?? false) ? 1 : 0)}");
		return lines;
	}

	/// <summary>
	/// Does nothing without a mod session or data, or when the plan matches what is already loaded.
	/// Otherwise `_data` is replaced, and each holder of the old data below is rebound to the new
	/// data.
	/// </summary>
	void SwitchSessionMods(ModLoadPlan plan)
	{
		if (_modSession == null || _data == null || !_modSession.Differs(plan))
		{
			return;
		}
		var started = Stopwatch.GetTimestamp();
		_data = _modSession.Switch(_data, plan, ConsoleLog.Print);
		_install = _data.Install;
		if (_data.TslLayerProblem is { } problem)
		{
			ConsoleLog.Print(problem);
		}
		_data.PrepareIndexes();
		// Shared GUI resources and the UI sound cache are dropped here, ahead of the GuiResources
		// built below from the new data.
		GuiResources.ForgetShared();
		_uiSounds.Clear();
		_guiSounds?.Rebind(_data);
		_menuMusic?.Rebind(_data);
		_moviePlayer?.Rebind(_data);
		_tooltips?.Rebind(_data, new GuiResources(_data, new UiIcons(_data.Resources)));
		// Loading-screen resources are rebuilt only if they had been made before; if not, they
		// stay null.
		if (_loadResources != null)
		{
			_loadResources = new GuiResources(_data, new UiIcons(_data.Resources));
			_loadingScreen?.Rebind(_data, _loadResources);
		}
		var playing = _modSession.Current is { } current
			? string.Join(", ", current.Mods.Select(m => m.RecordName))
			: "none";
		var without = _modSession.LeftOut.Count > 0
			? ", without " + string.Join(", ", _modSession.LeftOut.Select(p => p.Part))
			: "";
		ConsoleLog.Print($"mods: the session plays {playing}{without} ({Stopwatch.GetElapsedTime(started).TotalMilliseconds:0} ms)");
	}

	/// <summary>
	/// Switches to the new-game plan and always clears any pending left-out warning, even without a
	/// mod session.
	/// </summary>
	void PlayRunMods()
	{
		if (_modSession != null)
		{
			SwitchSessionMods(_modSession.NewGame);
		}
		_modsWarning = null;
	}

	/// <summary>
	/// Reads the save again against the switched data while keeping the first read's session start.
	/// Invalid-data and IO errors fall back to the first campaign; any other exception propagates.
	/// </summary>
	Campaign CampaignForSwitchedMods(SaveGame save, Campaign first)
	{
		try
		{
			var again = Campaign.FromSave(_data, save);
			again.PlayedSessionStart = first.PlayedSessionStart;
			return again;
		}
		catch (Exception e) when (e is InvalidDataException or IOException)
		{
			ConsoleLog.Print("saveload: the save read again for the session's mods failed, kept as first read: " + e.Message);
			return first;
		}
	}

	/// <summary>Shows the left-out mods warning once the module has arrived and the screen is up.</summary>
	void ShowModsWarning()
	{
		var warning = _modsWarning;
		// When there is no warning, the module hasn't arrived, or there is no confirm box, the
		// arrival time is cleared so the wait starts over.
		if (warning == null || _arrival is not { Arrived: true } arrival || _screens?.Confirm is not { } confirm)
		{
			_modsWarningArrivedMs = null;
			return;
		}
		var now = Time.GetTicksMsec();
		// The time is stamped only on the first frame on which every condition holds.
		_modsWarningArrivedMs ??= now;
		// && binds tighter than ||. The warning waits while the arrival holds the world, or while
		// the fade rect is darker than MinFadeRun and the arrival owns the fade or a fade is
		// running. It waits at most ModsWarningWaitMs after arrival and then shows anyway.
		if ((arrival.HoldsWorld || _fadeRect.Color.A > MinFadeRun && (arrival.OwnsFade || _fade.Item4 > 0f))
			&& now - _modsWarningArrivedMs.Value < ModsWarningWaitMs)
		{
			return;
		}
		// Cleared before Show, so each warning appears once.
		_modsWarning = null;
		_modsWarningArrivedMs = null;
		ConsoleLog.Print("mods: warning shown: " + warning.Replace("\n", " / "));
		confirm.Show(warning, false, null, null, null, null, "mods-left-out", null, null, null, null, null, null, false, false, true);
	}

	/// <summary>
	/// An existing directory is returned as a full path. Any other name is looked up in the save
	/// folders, and the result is null when no install is loaded.
	/// </summary>
	internal string? ResolveSaveFolder(string name)
	{
		if (Directory.Exists(name))
		{
			return Path.GetFullPath(name);
		}
		return _install != null ? CurrentSaveFolders().Find(name) : null;
	}

	/// <summary>
	/// Returns a console message rather than throwing. A quicksave uses slot 0 and reports the name
	/// QUICKSAVE. The picture task is handed on without being awaited here.
	/// </summary>
	internal string WriteSave(string name, bool quick = false, int? slot = null)
	{
		if (SaveRefusal() is { } refusal)
		{
			return "can't save: " + refusal;
		}
		var world = _area.World;
		SaveBehindSavingScreen(world, _area.ModuleName, name, quick, PictureForSave(), quick ? 0 : slot);
		return "saving '" + (quick ? "QUICKSAVE" : name) + "'";
	}

	/// <summary>
	/// Busy while `_saving` is set or the previous write task hasn't completed.
	/// </summary>
	internal bool SaveBusy => _saving || _saveWrite is { IsCompleted: false };

	/// <summary>
	/// Only waits. Any exception from the write is swallowed here.
	/// </summary>
	async Task WaitForSaveWrite()
	{
		var write = _saveWrite;
		if (write is { IsCompleted: false })
		{
			ConsoleLog.Print("waiting for the save being written");
			try
			{
				await write;
			}
			catch (Exception)
			{
			}
		}
	}

	/// <summary>Takes the save picture as the menu opens, before the menu covers the world.</summary>
	void UpdateMenuSaveShot()
	{
		// Reacts only to changes: opening the menu requests a shot while the world is still
		// visible, and closing it drops the shot.
		var open = (_screens?.Menu?.IsOpen ?? false) && _area != null;
		if (open == _menuWasOpen)
		{
			return;
		}
		_menuWasOpen = open;
		_menuShot = open ? RequestSaveShot() : null;
	}

	Task<byte[]?> PictureForSave()
	{
		// The stored menu shot is used only while the menu is open; otherwise a fresh shot is
		// requested.
		if ((_screens?.Menu?.IsOpen ?? false) && _menuShot is { } shot)
		{
			return shot;
		}
		return RequestSaveShot();
	}

	Task<byte[]?> RequestSaveShot()
	{
		// Without a pass, or when the pass is unavailable, the task completes at once with null,
		// which leads AwaitPicture to capture directly.
		var pass = _scene?.SaveShot;
		if (pass == null || pass.Unavailable)
		{
			return Task.FromResult<byte[]?>(null);
		}
		return pass.Request();
	}

	async Task<byte[]?> AwaitPicture(Task<byte[]?> picture)
	{
		// Waits at most 1000 ms. A picture that finishes in time with bytes is used. A timeout or
		// a null result falls back to CaptureSaveScreen.
		if (await Task.WhenAny(picture, Task.Delay(1000)) == picture && picture.Result is { } bytes)
		{
			return bytes;
		}
		ConsoleLog.Print("save: no picture from the frame; captured directly");
		return CaptureSaveScreen();
	}

	/// <summary>
	/// Checks are made in order: no module, a save running, a module loading, then the writer's own
	/// rules. Null means saving is allowed.
	/// </summary>
	string? SaveRefusal()
	{
		var world = _area?.World;
		if (world == null || _install == null)
		{
			return "no module loaded";
		}
		if (SaveBusy)
		{
			return "a save is running";
		}
		if (_transitionPending || _arrival is { Arrived: false } || (_loadingScreen?.Showing ?? false))
		{
			return "a module is loading";
		}
		return SaveGameWriter.RefuseReason(world, _area!.ModuleName, false);
	}

	/// <summary>
	/// The install's saves folder is used unless the "noinstallsaves" argument was given.
	/// </summary>
	string? InstallSavesFolder()
	{
		if (_install != null && !_args.ContainsKey("noinstallsaves"))
		{
			return SaveFolders.InstallSaves(_install.RootPath);
		}
		return null;
	}

	internal SaveFolders CurrentSaveFolders()
	{
		// `_install` is dereferenced without a check, so callers reach this only after an install
		// is loaded.
		return SaveFolders.For(
			GameOptions.SavesFolder(UserDirectory(), _install.Game),
			InstallSavesFolder(),
			_data?.Options.Pelbenia.SavesFolder ?? default,
			SaveFolders.ModSavesOf(_modSession?.RunMods ?? Array.Empty<Mod>()));
	}

	/// <summary>
	/// Null without an install. Each callback captures inGame, so screens opened in game close the
	/// menu before a load and can show the current character.
	/// </summary>
	SaveLoadServices? SaveLoadServicesFor(bool inGame)
	{
		if (_install == null)
		{
			return null;
		}
		return new SaveLoadServices
		{
			Folders = CurrentSaveFolders(),
			NameIndex = SaveNameIndex.PathFor(UserDirectory(), _install.Game),
			Game = _install.Game,
			InGame = inGame,
			Load = folder => ShortLoadError(folder,
				LoadSave(folder, inGame ? new Action(CloseMenuForLoad) : null, null, false, false)),
			SaveRefusal = SaveRefusal,
			Save = (name, slot) =>
			{
				// WriteSave's message becomes null on success or the bare reason on refusal. For
				// example, "can't save: a save is running" becomes "a save is running".
				var result = WriteSave(name, false, slot);
				if (result == null || !result.StartsWith("can't save: ", StringComparison.Ordinal))
				{
					return null;
				}
				return result.Substring("can't save: ".Length);
			},
			OptionsFileMissing = () =>
			{
				var path = _data?.Options.Path;
				// The options file counts as missing when there is no path, the file doesn't
				// exist, or it is empty.
				return path == null || !File.Exists(path) || new FileInfo(path).Length == 0;
			},
			CurrentCharacter = () => inGame && _area?.World is { } world
				? SaveGroup.ForWorld(world)
				: null,
		};
	}

	/// <summary>Reads the save names in the background and decodes their screen textures ahead.</summary>
	void StartSaveNameFill()
	{
		// Starts only once: while `_saveNameFill` is set, later calls return at once.
		if (_saveNameFill != null || _data == null || SaveLoadServicesFor(false) is not { } services)
		{
			return;
		}
		var resources = _data.Resources;
		// Only rows flagged NoScreenshot or AreaScreen that aren't corrupt have their screen
		// textures decoded ahead, each texture once regardless of case.
		_saveNameFill = SaveNameFill.Start(services.Folders, _data.Tlk, services.Game, services.NameIndex,
			rows => UiIcons.DecodeAhead(resources, rows
				.Where(r => (r.Flags & (SaveEntryFlags.NoScreenshot | SaveEntryFlags.AreaScreen)) != 0 && !r.Corrupt)
				.Select(r => SaveList.Side(r, SaveLoadMode.Load, _ => "", null).ScreenTexture)
				.Distinct(StringComparer.OrdinalIgnoreCase)),
			ConsoleLog.Print);
	}

	internal string GoToMainMenu()
	{
		ReturnToMainMenu();
		return "to the main menu";
	}

	/// <summary>
	/// Tried in order: load/save verbs open a screen; yes/no/ok/cancel answer an open message box;
	/// then the Pelbenia save/load screen; then the top dialog of the classic options host.
	/// </summary>
	internal string SaveLoadCommand(string command)
	{
		// Spaces and commas both separate words, so "load, menu" gives ["load", "menu"].
		var words = command.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
		if (words.Length == 0)
		{
			return "saveload: usage: saveload load|save [menu] | ACTION";
		}
		var verb = words[0].ToLowerInvariant();
		if (verb is "load" or "save")
		{
			// "menu" anywhere after the verb targets the main menu, which offers only Load.
			if (words.Skip(1).Any(w => w.Equals("menu", StringComparison.OrdinalIgnoreCase)))
			{
				if (verb == "save" || _mainMenu == null)
				{
					return "saveload: the main menu offers only the Load screen, and it isn't up";
				}
				// Deferred by 0.1 s, starting the retry count at 0.
				After(0.1, () => OpenMainMenuLoadWhenReady(0));
				return "saveload: main menu Load Game queued";
			}
			if (_screens?.Menu == null || _area == null)
			{
				return "saveload: no game running";
			}
			_screens.Menu.Open(Array.FindIndex(GameMenu.Tabs, t => t.Id == "OPT"));
			// The Pelbenia options tab takes the mode directly. The classic tab is driven by
			// clicking its button.
			if (_screens.Menu.Pelbenia is { Visible: true, Tab: MenuTabId.Options })
			{
				_screens.Menu.PelbeniaOptionsSaveLoad(verb == "load" ? SaveLoadMode.Load : SaveLoadMode.Save);
				return "saveload: Options tab " + verb;
			}
			var button = _screens.Menu.OptionsHost?.Top?.View.Find(verb == "load" ? "BTN_LOADGAME" : "BTN_SAVEGAME");
			if (button == null)
			{
				return "saveload: no Options tab";
			}
			button.Click();
			return "saveload: Options tab " + verb;
		}

		var options = ActiveOptions;
		// The first host that has a confirm box open wins.
		var confirm = new[] { options, _mainMenu?.OptionsHost, _screens?.Menu?.OptionsHost }
			.FirstOrDefault(h => h?.Confirm?.IsOpen == true)?.Confirm;
		if (confirm is { IsOpen: true } && verb is "yes" or "no" or "ok" or "cancel")
		{
			// yes and ok answer true; no and cancel answer false.
			confirm.Answer(verb is "yes" or "ok");
			return "saveload: message box " + verb;
		}

		var screen = _screens?.Menu?.Pelbenia?.SaveLoad ?? _mainMenu?.PelbeniaLoadScreen;
		if (screen != null)
		{
			// While a name is being typed, only name=, ok, cancel and back are accepted.
			if (screen.Naming)
			{
				if (command.StartsWith("name=", StringComparison.OrdinalIgnoreCase))
				{
					// The raw command after "name=" is used, so spaces and commas survive, e.g.
					// "name=My Save" types "My Save".
					screen.TypeName(command.Substring(5));
					return "saveload: name '" + screen.Session?.Name + "'";
				}
				if (verb is "ok" or "cancel" or "back")
				{
					screen.AnswerName(verb == "ok");
					return "saveload: name box " + verb;
				}
				return "saveload: the name box takes name=, ok, cancel (not '" + command + "')";
			}
			// Other actions get only the first word.
			var done = screen.Automate(words[0]);
			return done == null ? "saveload: unknown action '" + command + "'" : "saveload: " + done;
		}

		switch (options?.Top)
		{
			case SaveNameDialog dialog:
				if (command.StartsWith("name=", StringComparison.OrdinalIgnoreCase))
				{
					// The classic dialog receives the name one character at a time, as if typed.
					foreach (var ch in command.Substring(5))
					{
						dialog.Type(ch);
					}
					return "saveload: name '" + dialog.Text + "'";
				}
				if (verb == "ok")
				{
					dialog.Ok();
				}
				else if (verb is "cancel" or "back")
				{
					dialog.Cancel();
				}
				else
				{
					return "saveload: the name box takes name=, ok, cancel (not '" + command + "')";
				}
				return "saveload: name box " + verb;
			case SaveLoadPanel panel:
				var action = panel.Automate(words[0]);
				return action == null ? "saveload: unknown action '" + command + "'" : "saveload: " + action;
			default:
				return "saveload: no Save/Load screen open for '" + command + "'";
		}
	}

	/// <summary>Opens the main menu's Load Game once the menu has drawn, retrying for a few seconds.</summary>
	void OpenMainMenuLoadWhenReady(int tries)
	{
		// Retries every 0.1 s, up to 50 times (about 5 s), until the menu has drawn, then gives up
		// with a log line.
		if (_mainMenu == null)
		{
			ConsoleLog.Print("saveload: can't open the main menu's Load Game: the main menu is gone");
			return;
		}
		if (!_mainMenu.HasDrawn && tries < 50)
		{
			After(0.1, () => OpenMainMenuLoadWhenReady(tries + 1));
			return;
		}
		if (!_mainMenu.HasDrawn)
		{
			ConsoleLog.Print("saveload: can't open the main menu's Load Game: the menu never passed its drawn gate");
			return;
		}
		ConsoleLog.Print(_mainMenu.OpenLoadGame()
			? "saveload: main menu Load Game"
			: "saveload: can't open the main menu's Load Game: a screen is already open over it");
	}

	/// <summary>A load error for the screen: without the load prefix and with the folder's own name for its path.</summary>
	static string? ShortLoadError(string folder, string? error)
	{
		// Logs the full error, strips a "load '<path>': " prefix in either its full-path or
		// as-given form, then puts the folder's own name in place of the path. For example,
		// "saves/Slot1/" becomes "Slot1", because trailing slashes are trimmed before GetFileName.
		if (error == null)
		{
			return null;
		}
		ConsoleLog.Print("saveload: " + error);
		var full = Path.GetFullPath(folder);
		var shortName = Path.GetFileName(full.TrimEnd('\\', '/'));
		var fullPrefix = "load '" + full + "': ";
		var givenPrefix = "load '" + folder + "': ";
		if (error.StartsWith(fullPrefix, StringComparison.Ordinal))
		{
			error = error.Substring(fullPrefix.Length);
		}
		else if (error.StartsWith(givenPrefix, StringComparison.Ordinal))
		{
			error = error.Substring(givenPrefix.Length);
		}
		return error.Replace(full, shortName, StringComparison.OrdinalIgnoreCase)
			.Replace(folder, shortName, StringComparison.OrdinalIgnoreCase);
	}

	void CloseMenuForLoad()
	{
		// The options host's stack is cleared before the menu closes.
		_screens?.Menu?.OptionsHost?.Clear();
		_screens?.Menu?.Close();
	}

	static bool SavesWithSpinner => PelbeniaUi.Uses(UiScreen.Saving);

	async Task<string> WriteInBackground(PreparedSave prepared, Task<byte[]?> picture)
	{
		// The picture must be set before Commit. Only the commit itself runs on the thread pool.
		prepared.Screen = await AwaitPicture(picture);
		return await Task.Run(() => prepared.Commit(null));
	}

	/// <summary>Draws one frame without the UI and reads it back as the save's picture.</summary>
	byte[]? CaptureSaveScreen()
	{
		// A cull mask of 0 hides every canvas layer, so the forced draw holds only the world. The
		// mask is restored in finally, even when the capture fails.
		var viewport = GetViewport();
		var cullMask = viewport.CanvasCullMask;
		try
		{
			viewport.CanvasCullMask = 0;
			RenderingServer.ForceDraw(false);
			using var image = viewport.GetTexture().GetImage();
			if (image == null || image.IsEmpty())
			{
				return null;
			}
			image.Convert(Image.Format.Rgb8);
			return SaveGameWriter.ScreenFromFrame(image.GetData(), image.GetWidth(), image.GetHeight());
		}
		catch (Exception e)
		{
			ConsoleLog.Print("save: no screenshot (" + e.Message + ")");
			return null;
		}
		finally
		{
			viewport.CanvasCullMask = cullMask;
		}
	}

	/// <summary>
	/// Returns true when the key was consumed. If a key matches both bindings, save wins. A load
	/// refused by the lockout still consumes the key.
	/// </summary>
	bool QuickSaveKey(InputEventKey key)
	{
		var keys = _cameras.Orbit?.Keys;
		if (keys == null || _area?.World == null)
		{
			return false;
		}
		var context = _cameras.InFreeLook ? InputContexts.FreeLook : InputContexts.Gameplay;
		var save = keys.Is(key, "Quicksave", context);
		var load = !save && keys.Is(key, "QUICKLOAD", context);
		if (!save && !load)
		{
			return false;
		}
		if (_inputGates.Any(InputGate.Held | InputGate.QuickSave))
		{
			return false;
		}
		var now = (long)Time.GetTicksMsec();
		if (load && QuickSave.LoadLockedOut(_quickSavedAtMs, now))
		{
			ConsoleLog.Print($"quickload: ignored, {now - _quickSavedAtMs} ms after a quicksave");
			return true;
		}
		// Held input is flushed before either action.
		FlushInput();
		if (save)
		{
			// The time is recorded even when the save is then refused, so quickload stays locked
			// out all the same.
			_quickSavedAtMs = now;
			var result = WriteSave("", true);
			if (result.StartsWith("can't", StringComparison.Ordinal))
			{
				ConsoleLog.Print("quicksave: " + result);
			}
		}
		else
		{
			ConsoleLog.Print(QuickLoad() ?? "quickload: loading the QUICKSAVE");
		}
		return true;
	}

	void FlushInput()
	{
		HeldInput.Flush();
		_interaction?.FlushPress();
		// A captured mouse is released so the cursor is visible.
		if (Godot.Input.MouseMode == Godot.Input.MouseModeEnum.Captured)
		{
			Godot.Input.MouseMode = Godot.Input.MouseModeEnum.Visible;
		}
	}

	/// <summary>
	/// Returns null once a load has started; otherwise returns the reason it didn't.
	/// </summary>
	string? QuickLoad()
	{
		if (_install == null)
		{
			return "quickload: no game loaded";
		}
		if (_pendingCampaign != null)
		{
			return "quickload: refused, a save is loading";
		}
		if (SaveBusy)
		{
			return "quickload: refused, a save is being written";
		}
		if (QuickSave.RefuseLoad(_area?.World) is { } refusal)
		{
			return "quickload: refused, " + refusal;
		}
		// The QUICKSAVE is looked for in the write folder of the current save folders.
		var folder = QuickSave.FindForLoad(CurrentSaveFolders().Write, _area?.World);
		if (folder == null)
		{
			return "quickload: no QUICKSAVE";
		}
		// Unlike screen loads, no menu-closing callback is passed here.
		var error = LoadSave(folder, null, null, false, true);
		return error == null ? null : "quickload: " + error;
	}

	bool ModsQuestionOpen =>
		_modsQuestion is { } question && GodotObject.IsInstanceValid(question) && question.IsOpen;

	bool AskLoadWithoutMissingMods(ModsMissing missing, Action onLoad, Action? onCancel)
	{
		// Line breaks are flattened for the one-line log. Yes runs onLoad; no runs onCancel, if
		// one was given.
		ConsoleLog.Print("mods: asking: " + missing.Question.Replace("\n\n", "\n").Replace("\n", " / "));
		return ShowOwnBox(missing.Question, true, ModsMissingPrompt, yes =>
		{
			ConsoleLog.Print(yes ? "mods: load anyway accepted" : "mods: load cancelled");
			if (yes)
			{
				onLoad();
				return;
			}
			onCancel?.Invoke();
		}, "Load", true);
	}
}
