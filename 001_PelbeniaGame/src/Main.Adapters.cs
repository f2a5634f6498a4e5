/*
 * Adapters nested in Main give world-side interfaces access to Main's private state. ArrivalOutput
 * drives the loading screen, the fade and the area audio when an area is entered. ReportHost
 * supplies a save, log paths and run facts for a problem report, and pauses the world while the
 * report is open. OriginalUi passes each world request to the matching screen. Apart from the
 * world ReportHost captures, each adapter reads Main's fields at call time, so a missing loading
 * screen, area or screen is met with a null check, a fallback or a dropped request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Pelbenia.Core.Formats.Audio;
using Pelbenia.Core.Game;
using Pelbenia.Core.Mods.TslPatcher;
using Pelbenia.Core.Reports;
using Pelbenia.Core.Updates;
using Pelbenia.Core.World;
using Pelbenia.Core.World.Pazaak;
using Pelbenia.Game.Gui;
using Pelbenia.Game.Gui.Pazaak;
using Pelbenia.Game.Ui;
using Pelbenia.Game.Ui.Report;
using Godot;

namespace Pelbenia.Game;

public partial class Main : Node3D
{
    /// <summary>
    /// Option names grouped as development-run options, listed apart from the case-insensitive
    /// PlainLaunchOptions set below.
    /// </summary>
    private static readonly string[] DevRunOptions =
    {
        "game-path",
        "module",
        "scenario",
        "load",
        "probe",
        "screenshot",
        "control",
        "quitafter",
    };

    /// <summary>The arrival's window onto the loading screen, the fade and the area audio.</summary>
    private sealed class ArrivalOutput : IArrivalOutput
    {
        /// <summary>
        /// The owning Main, read afresh on every call, so the loading screen, fade and area are
        /// whatever Main holds at that moment.
        /// </summary>
        private readonly Main _main;
        public ArrivalOutput(Main main) { _main = main; }

        public void HideLoadScreen()
        {
            var loadingScreen = _main._loadingScreen;
            if (loadingScreen == null) return;
            // Showing is read before Hide, so the hint is relayed to the messages only when the
            // screen was up at this call and the hint is not empty.
            bool wasShowing = loadingScreen.Showing;
            loadingScreen.Hide();
            if (wasShowing && loadingScreen.HintText.Length > 0)
            {
                _main._messages.AddDialog(loadingScreen.HintText, "");
                ConsoleLog.Print($"loading hint: {loadingScreen.HintText}");
            }
        }
        public void Black()
        {
            // While the fade is locked nothing changes. Otherwise the fade tuple's fourth item is
            // reset and the fade rectangle is painted black at once.
            if (_main.FadeLocked("arrival black")) return;
            _main._fade.Item4 = 0f;
            _main._fadeRect.Color = Colors.Black;
        }
        /// <summary>
        /// Does nothing when Main has no loading screen.
        /// </summary>
        public void ReleaseLoadSoundMode() => _main._loadingScreen?.ReleaseSoundMode();
        /// <summary>
        /// The area music starts with what survives of the loading screen's music, and the loading
        /// screen's own music stops.
        /// </summary>
        public void StartAreaAudio()
        {
            ConsoleLog.Print("arrival: area music and bed");
            // The surviving music is read and handed to the area audio before StopMusic runs on
            // the loading screen. The mini-game music is started after both.
            _main._areaAudio?.StartMusic(_main._loadingScreen?.SurvivingMusic);
            _main._loadingScreen?.StopMusic();
            _main.StartMiniGameMusic();
        }
        public void FadeIn()
        {
            // Skipped under the same lock as Black, so a locked fade is neither blackened nor
            // faded in here.
            if (_main.FadeLocked("arrival fade-in")) return;
            _main.StartFade(false, 0.5f, 1f, System.Numerics.Vector3.Zero);
            ConsoleLog.Print("arrival fade-in");
        }
        /// <summary>The fade-in waits for the dialogue.</summary>
        public void HoldFade()
        {
            // With no area loaded nothing is held, though the line is still logged.
            _main._area?.World.HoldFadeIn();
            ConsoleLog.Print("arrival fade-in held for the dialogue");
        }
    }
    /// <summary>What a problem report is built from: a save, the logs and the facts of the run.</summary>
    private sealed class ReportHost : IProblemReportHost
    {
        private readonly Main _main;
        private readonly GameWorld _world;
        /// <summary>
        /// The world is read from Main's area once, here. A ReportHost therefore needs a loaded
        /// area when built and keeps that world even if Main's area changes later.
        /// </summary>
        public ReportHost(Main main)
        {
            _main = main;
            _world = _main._area.World;
        }
        public GameData? Data => _main._data;
        public string? SaveRefusal() => _main.SaveRefusal();

        /// <summary>Writes a save of the current world to the report's folder.</summary>
        public string? WriteSave(string folder)
        {
            // Returns null on success and a message on failure. A save refusal is returned before
            // any capture or write is tried.
            string? refusal = _main.SaveRefusal();
            if (refusal != null) return refusal;
            try
            {
                byte[] screen = _main.CaptureSaveScreen();
                // The save is built from the captured world and module and labelled "Problem
                // report". It keeps the campaign's last save-screen slot, so the report's save
                // lines up with the player's save slot.
                SaveFiles files = SaveGameWriter.Build(_world, _main._area.ModuleName, "Problem report", screen, campaignSlot: _world.Campaign.LastSaveScreenSlot);
                // Each built file is written into the folder under its own key as name, replacing
                // any file of that name already there.
                foreach (KeyValuePair<string, byte[]> file in files.Files) File.WriteAllBytes(Path.Combine(folder, file.Key), file.Value);
                ConsoleLog.Print($"report: save of {_main._area.ModuleName} written to {folder} ({files.Files.Count} files)");
                return null;
            }
            catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException)
            {
                return ex.Message;
            }
        }

        /// <summary>The logs, the settings file, and what the report says about this run.</summary>
        public (ReportInfo Info, List<ReportSource> Sources) Gather()
        {
            List<string> args = ProcessArguments.Engine().ToList();
            string engineLog = Godot.ProjectSettings.GlobalizePath((string)ProjectSettings.GetSetting("debug/file_logging/log_path", "user://logs/godot.log"));
            // The launcher's log beside the game's when the game was started from the launcher.
            var (gameLog, launcherLog) = ReportLogs.Resolve(args, engineLog, _main._args.ContainsKey("from-launcher"));
            ConsoleLog.Print($"report: logs game={gameLog} launcher={launcherLog ?? "none"}");
            // The fourth argument is 8L * 1024 * 1024 = 8,388,608 bytes for the game log, 2 MiB
            // for the launcher log and 256 * 1024 = 262,144 bytes for the options file.
            var sources = new List<ReportSource>
            {
                new("game.log", gameLog, ReportSourceKind.Log, 8L * 1024 * 1024),
            };
            // The launcher log is added only when ReportLogs found one.
            if (launcherLog != null) sources.Add(new ReportSource("launcher.log", launcherLog, ReportSourceKind.Log, 2L * 1024 * 1024));
            // The options file the game is playing with.
            string? options = _main._data?.Options.Path;
            // The options file is listed under its own file name, and only when game data is
            // loaded.
            if (options != null) sources.Add(new ReportSource(Path.GetFileName(options), options, ReportSourceKind.Text, 256L * 1024));
            // ReleaseId is filled only when an "inplace" argument was given with a non-empty
            // value. Mods and blocked fixes fall back to empty lists when there is no patcher.
            // ModsLeftOut joins Main's left-out mods with the session's parts whose save was
            // started without them.
            var info = new ReportInfo
            {
                PelbeniaVersion = PelbeniaVersion.Full, Channel = UpdateChannels.Name(UpdateChannels.BuildDefault),
                Packaged = PelbeniaVersion.IsPackaged, Game = _main._install.Game.ToString(),
                ReleaseId = _main._args.TryGetValue("inplace", out string? rel) && rel.Length > 0 ? rel : null,
                Os = RuntimeInformation.OSDescription, Arch = RuntimeInformation.OSArchitecture.ToString(),
                Module = _main._area?.ModuleName, Interface = PelbeniaUi.Interface.ToString(), Created = DateTimeOffset.UtcNow,
                Mods = _main._resources?.Patcher?.Mods.Select(m => m.RecordName).ToList() ?? new(),
                Features = _main._data?.Features.Names ?? Array.Empty<string>(),
                BlockedFixes = _main._resources?.Patcher?.Blocked.Select(b => $"{b.ModId}/{b.FixId} by {b.By}").ToList() ?? new(),
                SaveMods = _main._saveMods.Select(m => m.ToString()).ToList(),
                ModRequires = _main._modRequires,
                ModsLeftOut = _main._modsLeftOut.Select(l => l.ToString())
                    .Concat(_main._modSession?.LeftOut.Select(p => $"{p.Part}: its save was started without it") ?? Array.Empty<string>()).ToList(),
                GameFolder = _main._install.Fingerprint?.Describe(),
                SaveGameFolder = _main._saveFolderPrint?.Describe(),
            };
            return (info, sources);
        }

        /// <summary>The reports folder in the user directory.</summary>
        public string? CopyFolder => Path.Combine(_main.UserDirectory(), "reports");
        public string ReportBase => _main.ReportBase;
        /// <summary>The world is paused while the report window is open.</summary>
        public void Pause(bool paused)
        {
            // Only the Report pause source is set and cleared, so pauses from other sources stay in
            // force when the report window closes.
            if (paused) _world.Pause(PauseSource.Report, GameWorld.PausedStrRef);
            else _world.Unpause(PauseSource.Report);
        }
    }

    /// <summary>Sends the world's requests to the original game's screens.</summary>
    private sealed class OriginalUi : IGameUi
    {
        private readonly Main _main;
        public OriginalUi(Main main) { _main = main; }

        public void OpenLevelUp(CreatureObject leader) => _main._screens?.Menu?.OpenLevelUp(leader, false);
        /// <summary>
        /// The store opens only when the screen exists and answers requests; otherwise the request
        /// is dropped without telling the world.
        /// </summary>
        public void OpenStore(StoreObject store, CreatureObject customer)
        {
            StoreScreen? screen = _main._screens?.Store;
            if (screen != null && screen.AnswersRequests) screen.Open(store, customer);
        }
        public void OpenUpgrade(ItemObject item)
        {
            UpgradeScreen? screen = _main._screens?.Upgrade;
            if (screen != null && screen.AnswersRequests) screen.Open(item);
        }
        /// <summary>
        /// Item stations skip the AnswersRequests check.
        /// </summary>
        public void OpenItemStation(ItemStationRequest request)
        {
            ItemStationScreen? screen = _main._screens?.ItemStation;
            if (screen != null)
            {
                screen.Open(request);
                return;
            }
            // With no item station screen the world is told to close the request at once.
            _main._area?.World.CloseItemStation(request);
        }
        public void OpenPartySelection(PartySelectionRequest request) => _main._screens?.Party?.Open(request);
        public void ShowTutorial(int row) => _main._screens?.Tutorial?.Show(row);
        /// <summary>Shown a frame later, and only if the window is still there by then.</summary>
        public void ShowDatapads(IReadOnlyList<DatapadRead> reads)
        {
            DatapadWindow? window = _main._screens?.Datapads;
            if (window == null) return;
            // Deferred to the next idle point. IsInstanceValid guards against the window being
            // freed before then, in which case the reads are not shown.
            Callable.From(() =>
            {
                if (GodotObject.IsInstanceValid(window)) window.Show(reads);
            }).CallDeferred();
        }
        public void ShowScriptMessage(ScriptMessageRequest request)
        {
            ScriptMessageWindow? window = _main._screens?.ScriptMessage;
            // When a window exists the message is shown deferred, like the datapads.
            if (window != null)
            {
                Callable.From(() =>
                {
                    if (GodotObject.IsInstanceValid(window)) window.Show(request);
                }).CallDeferred();
                return;
            }
            // With no window the world's message box is marked closed straight away.
            _main._area?.World.MessageBox.Closed();
        }
        public void OpenGalaxyMap(int planet)
        {
            GalaxyMapScreen? screen = _main._screens?.GalaxyMap;
            if (screen != null && screen.AnswersRequests) screen.Open(planet);
        }
        public void OpenPazaak(PazaakSession session)
        {
            PazaakScreen? screen = _main._screens?.Pazaak;
            if (screen != null && screen.AnswersRequests) screen.Open(session);
        }
        /// <summary>
        /// These one-line forwards use null-conditional calls, so a missing screen silently drops
        /// the request.
        /// </summary>
        public void OpenContainer(PlaceableObject container) => _main._screens?.Container?.Open(container);
        public void StartConversation(Conversation conversation) => _main._dialogue?.OnStarted(conversation);
        public void ShowBark(GameObject speaker, string text, SoundFile voice, bool ignoreRange) => _main._screens?.Bark?.Show(speaker, text, voice, ignoreRange);
        /// <summary>The game-over box, whose answer returns to the main menu.</summary>
        public void ShowPartyKilled(GameWorld world)
        {
            // Unlike the other members, this reads _main._data without a null check, so game data
            // must be loaded by the time the party is killed.
            string text = _main._data.Tlk.GetString(GameWorld.PartyKilledStrRef);
            ConsoleLog.Print($"party killed: {text}");
            GuiControlNode.PlaySound(2);
            // The callback ignores the answer and returns to the main menu for any reply. The menu
            // key is taken from the world's GameOverMenuKey.
            _main._screens?.Confirm?.Show(text, false, _ => _main.ReturnToMainMenu(), null, null, null, null, world.GameOverMenuKey, null, null, null, null, null, true, false);
        }
        public void EndGameOver()
        {
            ConsoleLog.Print("game over: ended by itself");
            ConfirmDialog? confirm = _main._screens?.Confirm;
            // When a confirm dialog exists it is answered with true instead of calling
            // ReturnToMainMenu here. Only without a dialog does this method go to the main menu
            // itself.
            if (confirm != null)
            {
                confirm.Answer(true);
                return;
            }
            _main.ReturnToMainMenu();
        }
        public void ShowCredits(CreditsRequest request) => _main._screens?.Credits?.Open(request);
        public void RequestArchetypeChoice(ArchetypeChoiceRequest request) => _main._screens?.Archetype?.Request(request);
    }

    /// <summary>The options a plain launch may carry.</summary>
    private static readonly HashSet<string> PlainLaunchOptions = new(StringComparer.OrdinalIgnoreCase)
    {
        "game-path", "debug", "movieskip", "skipmovies",
        "userdir", "aa", "smaa",
        "launcher", "game", "inplace", "installoverride",
        "installprint", "unverified", "from-launcher", "steam",
    };

    /// <summary>The command-line flags that set the window size.</summary>
    private static readonly string[] WindowSizeFlags = { "--resolution", "--fullscreen", "-f", "--maximized", "-m", "--windowed", "-w" };
    /// <summary>The launcher's window size.</summary>
    private static readonly Vector2I LauncherWindowSize = new(1100, 700);
    /// <summary>The scale the launcher's window is shown at.</summary>
    public static float LauncherScale { get; private set; } = 1f;

    /// <summary>The mod folder locks, one set for the run.</summary>
    private static readonly ModFolderLocks RunModLocks = new();
}
