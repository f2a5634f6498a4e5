/*
 * Builds the front end (main menu, character generation, GUI sounds, tooltips and menu music) and
 * turns a finished character into a new campaign that loads behind the load screen. It also
 * decides and writes autosaves for module transitions and script requests, answers console
 * commands about autosaves, and steers conversations through a control route or through replies
 * given on the command line. Front-end nodes are made on first use and added under this node
 * through FrameOrder.Place, and CloseFrontEnd frees the menu and character creation before another
 * screen takes over. Screen switches are queued with CallDeferred so they run after the event that
 * asked for them. On a transition, DecideAutosaveOnEnter moves _transitionMovies into
 * _autosaveMovies, and WriteTransitionAutosave then uses that list and clears it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Pelbenia.Core.Audio;
using Pelbenia.Core.Automation;
using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Game;
using Pelbenia.Core.Install;
using Pelbenia.Core.Mods;
using Pelbenia.Core.Reports;
using Pelbenia.Core.Resources;
using Pelbenia.Core.Scripting;
using Pelbenia.Core.World;
using Pelbenia.Core.World.Commands;
using Pelbenia.Core.World.MiniGames;
using Pelbenia.Game.Audio;
using Pelbenia.Game.Gui;
using Pelbenia.Game.Gui.CharGen;
using Pelbenia.Game.Gui.Options;
using Pelbenia.Game.Launcher;
using Pelbenia.Game.Movies;
using Pelbenia.Game.Rendering;
using Pelbenia.Game.Ui;
using Pelbenia.Game.Ui.Report;
using Pelbenia.Game.World;
using Godot;

namespace Pelbenia.Game;

// Node3D root with 2D UI layers and black fades added under it by script.
public partial class Main : Node3D
{
    internal MainMenu? _mainMenu;
    internal CharacterGeneration? _charGen;
    internal MenuMusic? _menuMusic;
    private GuiSoundPlayer? _guiSounds;
    internal TooltipLayer? _tooltips;
    /// <summary>
    /// Play-clock reading taken when character creation opens; StartNewGame passes it to the
    /// campaign so played time counts from the creation screen.
    /// </summary>
    private double? _newGameStartedAt;
    private const int DefaultPlayerPortrait = 18;
    internal GameInstall? _install;
    internal ResourceManager? _resources;
    internal GameData? _data;
    internal LoadedArea? _area;
    internal PlayerController? _player;
    internal InteractionController? _interaction;
    internal RoomCulling? _roomCulling;
    internal DialogueController? _dialogue;
    internal AreaAudioPlayer? _areaAudio;
    private SoundMixer? _mixer;
    internal EnvironmentReverbPlayer? _reverb;
    private BoltRenderer? _bolts;
    internal GameCursors? _cursors;
    internal AreaScreens? _screens;
    internal bool _autoDismissSummary;
    internal bool _autoDismissTutorial;
    private GffStruct? _stagedStatusSummary;
    private float _autoDialogTimer;
    private ReplyQueue? _scriptedReplies;
    private ReplyQueue? _controlRoute;
    internal DialogRouteStatus? _controlRouteStatus;
    private const double SkipIntroTimeScale = 8.0;
    private const float SkipIntroQuietSeconds = 5.0f;
    private const float SkipIntroGiveUpSeconds = 120.0f;
    private bool _skippingIntro;
    private float _introQuiet;
    private float _introElapsed;
    private bool _introSawConversation;
    internal CanvasLayer? _ui;
    internal ColorRect? _fadeRect;
    internal Control? _debugPanel;
    internal bool _showDebug;
    internal EngineFunctionTable? _functionTable;
    internal Campaign? _campaign;
    internal ScenePipeline? _scene;
    private Label? _prompt;
    private double _messageTime;
    private LoadedArea? _creatureForArea;
    private int _jumpFadeTalk;
    private Func<GameObject, Creature?>? _creatureFor;
    internal bool _transitionPending;
    internal FramePacer? _framePacer;
    private bool _inputSuspended;
    private readonly InputGates _inputGates;
    internal readonly DevHost _dev;
    internal readonly CameraRig _cameras;
    private (float From, float To, float Wait, float Run, float Elapsed) _fade;
    private const float DrawnFadeStartElapsed = 0f;
    private const float MinFadeRun = 0.001f;
    private const double FadeMaxStep = 5.0;
    private bool _fadeJustStarted;
    internal string? _crashOnQuit;
    internal GrassView? _grass;
    internal PipelineQueue? _pipelineQueue;
    internal PipelineJournal? _pipelineJournal;
    private bool _logosPlaying;
    private CreatureObject? _windLeader;
    private System.Numerics.Vector3 _windFeet;
    private bool _shadowArgsDropped;
    internal CheatConsoleView? _cheatConsole;
    private static bool _fixedLauncherScale;
    internal LauncherScreen? _launcher;
    private CanvasLayer? _launcherLayer;
    private GameRun? _gameRun;
    private bool _launcherSession;
    internal LauncherLink? _link;
    private bool _leaving;
    internal IStandaloneLauncherWindow? _standaloneWindow;
    private InstallFingerprint? _saveFolderPrint;
    internal LoadingScreen? _loadingScreen;
    private GuiResources? _loadResources;
    internal ModuleArrival? _arrival;
    private bool _arrivalHeldWorld;
    internal bool _worldStarted;
    private float? _loadHold;
    private const float SharpCentreHeight = 1;
    private const float SharpRadius = 1.2f;
    private const float SharpFloorHeight = 0.15f;
    private MiniGameInput _miniGamePresses;
    private Vector2 _miniGameMouse;
    private Input.MouseModeEnum? _miniGamePointer;
    private bool _speedBlurOn;
    private const Input.MouseModeEnum TurretPointerMode = Input.MouseModeEnum.ConfinedHidden;
    private bool _turretPointerCentred;
    private SwoopHud? _swoopHud;
    private int _miniGameCameraMode;
    private int _cameraLogFrame;
    private const float TriggerPull = 0.5f;
    internal MoviePlayer? _moviePlayer;
    private RootView3D? _rootView;
    private bool _padLeftTrigger;
    private bool _padRightTrigger;
    private const float PadTriggerPull = 0.5f;
    private const float PadTriggerRelease = 0.25f;
    private ProblemReportWindow? _report;
    private ReportStubServer? _reportStub;
    private PadRumble? _padRumble;
    private GameData? _rumbleData;
    private Campaign? _pendingCampaign;
    private ModSession? _modSession;
    private string? _modsWarning;
    private ulong? _modsWarningArrivedMs;
    private const ulong ModsWarningWaitMs = 5000;
    private Task? _saveWrite;
    private Task<byte[]?>? _menuShot;
    private bool _menuWasOpen;
    private Task? _saveNameFill;
    internal bool _saving;
    private long? _quickSavedAtMs;
    private ConfirmDialog? _modsQuestion;
    internal const string ModsMissingPrompt = "mods-missing";
    private GameUiRequests? _uiRequests;

    // Flags the arrival this jump is carrying so it waits for the autosave --
    // unless this is a load from a save, a campaign move or a debug scenario.
    private bool DecideAutosaveOnEnter(string module)
    {
        // The movies are moved and the transition list is emptied before any early return, so each
        // transition starts with an empty list even when no autosave is taken.
        _autosaveMovies = _transitionMovies;
        _transitionMovies = [];
        // No autosave when nothing is being entered by a transition, a campaign or debug scenario
        // is waiting, or no area or data is loaded.
        if (!_transitionPending || _pendingCampaign != null || _dev.PendingScenario != null
            || _area == null || _data == null)
        {
            return false;
        }
        var decision = _autosave.DecideOnEnter(_area.World, module);
        ConsoleLog.Print($"autosave on enter {module}: {(decision.Save ? "yes" : "no")} ({decision.Reason})");
        return decision.Save;
    }

    // Writes the PC autosave from the module just left; a failure is logged
    // and the game goes on.
    private void WriteTransitionAutosave(GameWorld? left, string module, TransitionLink? link,
        LoadingScreen? screen)
    {
        if (left == null || _data == null || _install == null)
        {
            return;
        }
        // The save work holds the module, the transition's target tag (empty when there is no
        // link), the movies collected for this jump, the load-screen music from the loadscreens
        // 2DA and the saved notification state.
        var work = new PcAutosaveTransition(module, link?.TargetTag ?? "", _autosaveMovies,
            LoadScreen.Music(_data.Get2DA("loadscreens"), module), _notifications.Save(_install.Game));
        // Cleared once captured so a later transition can't write these movies again.
        _autosaveMovies = [];
        var folder = CurrentSaveFolders().Write;
        var watch = Stopwatch.StartNew();
        try
        {
            // The bar is put at its autosave start before writing, and the progress callback below
            // exists only when a load screen is shown.
            screen?.SetProgress(LoadScreen.AutosaveBar(0));
            var path = SaveGameWriter.WritePcAutosave(left, work, folder, null, screen == null
                ? null
                : percent => screen.SetProgress(LoadScreen.AutosaveBar(percent)));
            // The autosave is recorded for the campaign only after the write returned a path.
            _autosave.Autosaved(SaveCampaign.ForWorld(left));
            ConsoleLog.Print($"autosaved {module} (PC autosave, waypoint '{work.Waypoint}') to {path} " +
                $"in {watch.Elapsed.TotalMilliseconds:0} ms");
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            // Only these three exception types are caught here; any other exception still
            // propagates.
            ConsoleLog.Print("autosave: can't save: " + ex.Message);
        }
    }

    // A pending script autosave request waits until the game is quiet and
    // the player has arrived.
    private void UpdateScriptAutosave()
    {
        // Nothing to do without a pending script request or a loaded world.
        if (!_autosave.ScriptPending || _area?.World is not { } world)
        {
            return;
        }
        // A missing arrival counts as arrived; only an arrival still under way holds the request
        // back.
        var quiet = !SaveBusy && _pendingCampaign == null && !_transitionPending
            && _loadingScreen is not { Showing: true } && _arrival is not { Arrived: false };
        // Arrival also needs a live player, an area, and no transition, module change or campaign
        // load still waiting.
        var arrived = quiet && world.Player is { Destroyed: false } && world.Area != null
            && !world.TransitionPending && world.PendingModuleChange == null
            && world.Campaign.PendingLoad == null;
        // TryRunPending decides from the arrived flag and the party members whether to save now,
        // keep waiting, fall back or drop the request.
        var outcome = _autosave.TryRunPending(arrived, world.PartyMembers, true);
        // Worked out before the branches because both the held-arrival release and the fade choice
        // depend on it.
        var inConversation = world.DialogState
            || world.Conversation is { Ended: false };
        if (outcome is ScriptAutosaveOutcome.Fallback or ScriptAutosaveOutcome.Dropped)
        {
            ConsoleLog.Print(outcome == ScriptAutosaveOutcome.Dropped
                ? "autosave: script request dropped (no party member above 1 hit point)"
                : "autosave: script request not saved (the module isn't running)");
            if (_arrival is { HeldForAutosave: true } held)
            {
                // Released with its fade-in so the arrival goes on as though the autosave had
                // finished.
                held.ReleaseAfterAutosave(fadeIn: true, dialogState: inConversation);
            }
            else if (outcome == ScriptAutosaveOutcome.Fallback && !inConversation && !FadeLocked("autosave fade-in"))
            {
                // Any fade still running stops and the rect turns black so the half-second fade
                // runs from a known state.
                _fade.Run = 0.0f;
                _fadeRect!.Color = Colors.Black;
                StartFade(false, 0.5f, 1f, System.Numerics.Vector3.Zero);
            }
            return;
        }
        if (outcome is ScriptAutosaveOutcome.Save)
        {
            ConsoleLog.Print("autosave: script request, saving to the autosave rotation");
            // The save runs as a task that isn't awaited, so this frame goes on at once.
            _ = RunScriptAutosave(world);
        }
    }

    internal string SaveShotCheck(string dir)
    {
        if (_area == null)
        {
            throw new ConsoleException("no module loaded");
        }
        // The GPU request starts before the CPU capture in the same call; both go to
        // FinishSaveShotCheck, which is not awaited, so the command returns at once.
        var gpuTask = RequestSaveShot();
        var cpu = CaptureSaveScreen();
        _ = FinishSaveShotCheck(gpuTask, cpu, dir);
        return "save shot check started";
    }

    internal string AutosaveFolders()
    {
        var world = _area?.World;
        if (world == null || _install == null)
        {
            throw new ConsoleException("no module loaded");
        }
        // Lists this campaign's autosave folders under the current write folder; the count and
        // folder names are joined with " | ".
        var folders = SaveSlotFolders.Autosaves(CurrentSaveFolders().Write, SaveCampaign.ForWorld(world),
            world.Data.Tlk, _install.Game);
        return $"autosaves {folders.Count}: {string.Join(" | ", folders.Select(Path.GetFileName))}";
    }

    internal string AutosaveTimer(string? seconds)
    {
        var campaign = _area?.World.Campaign;
        // With seconds the campaign timer is set first, which needs a module; without them the
        // timer is only described, even when no campaign exists.
        if (seconds != null)
        {
            if (campaign == null)
            {
                throw new ConsoleException("no module loaded");
            }
            Autosave.SetElapsed(campaign, ParseSeconds("autotimer", seconds));
        }
        return _autosave.Describe(campaign);
    }

    internal string AutosaveAge(string seconds)
    {
        var world = _area?.World;
        if (world == null)
        {
            throw new ConsoleException("no module loaded");
        }
        var key = SaveCampaign.ForWorld(world);
        _autosave.SetLastAutosaveAge(key, ParseSeconds("autoage", seconds));
        // GetValueOrDefault gives zero when no age is known, and the value is shown in whole
        // seconds with invariant formatting.
        var ms = _autosave.SinceLastAutosaveMs(key).GetValueOrDefault();
        return string.Create(CultureInfo.InvariantCulture, $"last autosave {ms / 1000:0} s ago");
    }

    private static double ParseSeconds(string command, string seconds)
    {
        // Invariant culture makes "1.5" parse the same on every locale; the test !(value >= 0)
        // rejects both negative values and NaN, since NaN >= 0 is false.
        if (!double.TryParse(seconds, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            || !(value >= 0))
        {
            throw new ConsoleException(command + ": '" + seconds + "' isn't a number of seconds");
        }
        return value;
    }

    private bool WantsMainMenu
    {
        get
        {
            // Without an install the main menu is never wanted.
            if (_install == null)
            {
                return false;
            }
            if (_args.ContainsKey("mainmenu") || _args.ContainsKey("chargen") || IsPlainLaunch || _launcherSession)
            {
                return true;
            }
            // Only the part before the first ';' is checked, case-insensitively: "menu;x" and
            // "MainMenu" both ask for the menu.
            if (_args.TryGetValue("saveload", out var saveLoad)
                && saveLoad.Split(';')[0].Contains("menu", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            // An options request opens the menu unless it names "ingame".
            return _args.TryGetValue("options", out var options)
                && !options.Contains("ingame", StringComparison.OrdinalIgnoreCase);
        }
    }

    // The main menu's sounds; the same player drives the character
    // generation screens.
    private void StartGuiSounds()
    {
        // The guard makes repeat calls do nothing once the sounds exist.
        if (_data == null || _guiSounds != null)
        {
            return;
        }
        // One mixer is shared by the GUI sounds and the menu music and is loaded by whichever
        // starts first.
        _mixer ??= LoadMixer();
        _guiSounds = new GuiSoundPlayer { Name = "GuiSounds" };
        // The slots passed to FrameOrder.Place set this node's order among the front-end nodes:
        // sounds, tooltips, music, main menu, character creation.
        AddChild(FrameOrder.Place(_guiSounds, FrameOrder.GuiSounds));
        _guiSounds.Initialize(_data, _mixer);
        StartTooltips();
    }

    private void StartTooltips()
    {
        if (_data == null || _tooltips != null)
        {
            return;
        }
        _tooltips = new TooltipLayer { Name = "Tooltips" };
        AddChild(FrameOrder.Place(_tooltips, FrameOrder.Tooltips));
        // Tooltips get their own GuiResources built from the same data.
        _tooltips.Initialize(_data, new GuiResources(_data, new UiIcons(_data.Resources)));
    }

    private MenuMusic? EnsureMenuMusic()
    {
        if (_data == null)
        {
            return null;
        }
        // Made on the first call and reused after that; returns null only when no data is loaded.
        if (_menuMusic == null)
        {
            _mixer ??= LoadMixer();
            _menuMusic = new MenuMusic { Name = "MenuMusic" };
            AddChild(FrameOrder.Place(_menuMusic, FrameOrder.MenuMusic));
            _menuMusic.Initialize(_data, _mixer);
        }
        return _menuMusic;
    }

    // Shows the main menu as the startup screen.
    internal void ShowMainMenu()
    {
        if (_data is not { } data)
        {
            return;
        }
        // Talk gender is reset to 0 here and again each time the menu is shown again.
        data.SetTalkGender(0);
        // Any earlier menu or creation screen is freed first so only one front-end screen exists.
        CloseFrontEnd();
        if (_area == null)
        {
            RootView.Release();
        }
        StartGuiSounds();
        _cursors?.ShowPointer();
        // Load-screen music stops before the menu theme starts.
        _loadingScreen?.StopMusic();
        EnsureMenuMusic()?.Play(MenuTheme.MainMenu);
        var gui = new GuiResources(data, new UiIcons(data.Resources));
        _mainMenu = new MainMenu { Name = "MainMenu" };
        AddChild(FrameOrder.Place(_mainMenu, FrameOrder.MainMenu));
        _mainMenu.Initialize(data, gui, _ui);
        // Deferred so the creation screen replaces the menu after the button event has finished.
        _mainMenu.NewGame += () => Callable.From(StartCharacterCreation).CallDeferred();
        _mainMenu.Quit += () => QuitGame();
        var menuOptions = _mainMenu.OptionsHost;
        if (menuOptions != null)
        {
            menuOptions.SaveLoad = SaveLoadServicesFor(false);
        }
        _mainMenu.ShownAgain += () =>
        {
            _data?.SetTalkGender(0);
            EnsureMenuMusic()?.Play(MenuTheme.MainMenu);
        };
        _mainMenu.Movies = _movies;
        _mainMenu.CreditsMusic = EnsureMenuMusic();
        // The menu music fades out and stops when the menu opens its movies.
        _mainMenu.MoviesOpening += () =>
            _menuMusic?.FadeOutAndStop(2.5, 0.75);
        ConsoleLog.Print("main menu");
        StartSaveNameFill();
        // Only checked here; StartCharacterCreation removes the argument, so a return to the menu
        // after a cancel doesn't jump straight back into creation.
        if (_args.ContainsKey("chargen"))
        {
            Callable.From(StartCharacterCreation).CallDeferred();
        }
    }

    private void StartCharacterCreationDirect()
    {
        if (_data == null)
        {
            return;
        }
        if (_area == null)
        {
            RootView.Release();
        }
        StartGuiSounds();
        _cursors?.ShowPointer();
        Callable.From(StartCharacterCreation).CallDeferred();
    }

    private void StartCharacterCreation()
    {
        if (_data == null)
        {
            return;
        }
        // The clock is read before the menu closes and is used when the new game starts.
        _newGameStartedAt = Campaign.PlayedClock();
        if (_pipelineQueue is { MenuKeysLeft: true } menuKeys)
        {
            menuKeys.FinishMenuKeys("New Game");
        }
        CloseFrontEnd();
        // Run mods are played before the creation screen is built.
        PlayRunMods();
        var gui = new GuiResources(_data, new UiIcons(_data.Resources));
        _charGen = new CharacterGeneration { Name = "CharacterGeneration" };
        AddChild(FrameOrder.Place(_charGen, FrameOrder.CharGen));
        // Kept in a local so the Finished handler uses this screen even after CloseFrontEnd clears
        // _charGen.
        var charGen = _charGen;
        charGen.Initialize(_data, gui, _ui, new Random(), EnsureMenuMusic());
        charGen.TutorialAutoClose = _autoDismissTutorial;
        charGen.Cancelled += () => Callable.From(ShowMainMenu).CallDeferred();
        charGen.Finished += player =>
        {
            // The tutorials shown are copied now, before the screen can be freed by the deferred
            // start.
            var tutorialsShown = charGen.TutorialsShown.ToList();
            // Outside TSL the game starts on the next deferred call; TSL waits for the timer
            // below.
            if (_data.Install.Game != GameKind.TSL)
            {
                Callable.From(() => StartNewGame(player, tutorialsShown)).CallDeferred();
                return;
            }
            // A Finished event from a screen whose processing is already disabled is ignored, so
            // the start isn't queued twice.
            if (charGen.ProcessMode == Node.ProcessModeEnum.Disabled)
            {
                return;
            }
            charGen.Freeze();
            ConsoleLog.Print($"new game: Play waits {0.75f:0.00} s with creation's music playing");
            // The timer runs while the tree is paused and ignores the time scale, so the wait is
            // always 0.75 real seconds.
            GetTree().CreateTimer(0.75, true, false, true).Timeout +=
                () => StartNewGame(player, tutorialsShown);
        };
        // The automation string is taken out of the arguments so it runs only once.
        if (_args.Remove("chargen", out var automation))
        {
            _charGen.Automate(automation);
        }
    }

    private void StartNewGame(CreatureState player, IEnumerable<int> tutorialsShown)
    {
        CloseFrontEnd();
        // In TSL the menu music stops here; its released track, if any, is then handed to the load
        // screen.
        if (_data!.Install.Game == GameKind.TSL)
        {
            _menuMusic?.Stop();
        }
        _campaign = new Campaign(_data) { Player = player };
        // Played time starts from the moment character creation opened, or from now when that was
        // never set.
        _campaign.StartPlayedSession(_newGameStartedAt);
        _campaign.TutorialsShown.UnionWith(tutorialsShown);
        // New-game globals depend on the game kind and on whether the options record the game as
        // completed.
        NewGameGlobals.ApplyNewGame(_campaign, _data.Install.Game, _data.Options.Game.GameCompleted);
        LogStartGlobals("new game", _campaign);
        // Any queued autosave from earlier play is dropped before the first module loads.
        _autosave.CancelPending();
        LoadBehindLoadScreen(CharacterCreation.FirstModuleFor(_data.Install.Game), null, _menuMusic?.ReleaseTrack());
    }

    private void ApplyDebugStartGlobals(Campaign campaign, Scenario? scenario)
    {
        // Level is the sum of the scenario's class levels: classes at 3 and 2 give 5; no classes
        // give 1.
        var level = scenario?.Player.Classes is { Count: > 0 } classes
            ? classes.Sum(c => c.Level) : 1;
        // A player-alignment argument wins over the scenario, which wins over 50; the result is
        // clamped, so 140 becomes 100.
        var alignment = int.TryParse(_args.GetValueOrDefault("player-alignment"), out var aln)
            ? aln : scenario?.Player.Alignment ?? 50;
        if (NewGameGlobals.ApplyDebugStart(campaign, _data!.Install.Game, level, Math.Clamp(alignment, 0, 100)))
        {
            LogStartGlobals("debug start", campaign);
        }
    }

    private void LogStartGlobals(string kind, Campaign campaign)
    {
        // Start globals are logged for TSL only.
        if (_data!.Install.Game != GameKind.TSL)
        {
            return;
        }
        var globals = campaign.Globals;
        ConsoleLog.Print($"start globals ({kind}): G_PC_LEVEL {globals.GetNumber("G_PC_LEVEL")}, G_PC_Align_Val {globals.GetNumber("G_PC_Align_Val")}, GBL_GAME_COMPLETE {globals.GetNumber("GBL_GAME_COMPLETE")}");
    }

    internal void CloseFrontEnd()
    {
        // QueueFree removes the nodes later, but the fields are cleared at once so new screens can
        // be made in the same frame.
        _mainMenu?.QueueFree();
        _mainMenu = null;
        _charGen?.QueueFree();
        _charGen = null;
    }

    /// <summary>
    /// Reports only the Held gate, while InputBlockReason also counts Blocked.
    /// </summary>
    private string? InputHeldBy() => _inputGates.Reason(InputGate.Held);

    internal string? InputBlockReason() => _inputGates.Reason(InputGate.Held | InputGate.Blocked);

    internal bool ActivationHeld => _inputGates.Any(InputGate.Activate);

    // Drives a conversation towards a dialog target; null turns the route off.
    internal void SetControlRoute(DialogTarget? target)
    {
        if (target == null)
        {
            _controlRoute = null;
            _controlRouteStatus = null;
            ConsoleLog.Print("dialog route: off");
        }
        else
        {
            // The route is a queue holding a single Route selector at position 0 that aims at the
            // target.
            _controlRoute = new ReplyQueue(
            [
                new ReplySelector(ReplySelectorKind.Route, 0, null, target)
            ]);
            _controlRouteStatus = new DialogRouteStatus(target, DialogRouteState.Going, "set");
            ConsoleLog.Print($"dialog route: going to {target}");
        }
        // The status is mirrored to the dev control state on every change, including when the
        // route is turned off.
        _dev.ControlState.Route = _controlRouteStatus;
    }

    private bool TryControlRoute(Conversation talk)
    {
        // A null step means there is no route or it has nothing to do with this conversation.
        var step = _controlRoute?.Update(talk);
        if (step == null)
        {
            return false;
        }
        // Reached and Failed are taken as given; any other step counts as reached once the queue
        // has nothing left, otherwise the route keeps going.
        var state = step.Kind switch
        {
            ReplyStepKind.Reached => DialogRouteState.Reached,
            ReplyStepKind.Failed => DialogRouteState.Failed,
            _ => _controlRoute!.Count == 0 ? DialogRouteState.Reached : DialogRouteState.Going,
        };
        var message = state switch
        {
            DialogRouteState.Reached => "dialog route: reached: " + step.Message,
            DialogRouteState.Failed => "dialog route: failed: " + step.Message,
            _ => "dialog " + step.Message,
        };
        ConsoleLog.Print(message);
        // The status record is copied with the new state and message, then published to the dev
        // control state.
        _controlRouteStatus = _controlRouteStatus! with { State = state, Message = step.Message };
        _dev.ControlState.Route = _controlRouteStatus;
        // A reached or failed route is dropped, so later conversations aren't steered.
        if (state != DialogRouteState.Going)
        {
            _controlRoute = null;
        }
        // Only a Pick step chooses a reply; any other step leaves the conversation to the caller.
        if (step.Kind != ReplyStepKind.Pick)
        {
            return false;
        }
        talk.Choose(step.Position);
        return true;
    }

    // A control route goes first; otherwise the replies given on the command
    // line are played.
    internal bool TryScriptedReply(Conversation talk)
    {
        if (TryControlRoute(talk))
        {
            return true;
        }
        // The command-line replies are parsed once; if parsing fails the queue stays empty, so the
        // same error isn't printed again.
        if (_scriptedReplies == null)
        {
            _scriptedReplies = new ReplyQueue([]);
            if (_args.TryGetValue("replies", out var raw))
            {
                try
                {
                    _scriptedReplies = new ReplyQueue(ReplySelector.ParseList(raw));
                }
                catch (FormatException ex)
                {
                    GD.PrintErr("replies: ignored: " + ex.Message);
                }
            }
        }
        // Steps come from the queue in the order they were given; a null step means it has nothing
        // for this conversation.
        var step = _scriptedReplies.Update(talk);
        if (step == null)
        {
            return false;
        }
        ConsoleLog.Print("replies: " + step.Message);
        // As with the control route, only a Pick step chooses a reply and returns true.
        if (step.Kind != ReplyStepKind.Pick)
        {
            return false;
        }
        talk.Choose(step.Position);
        return true;
    }
}
