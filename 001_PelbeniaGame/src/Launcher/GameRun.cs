using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using Pelbenia.Core.Install;
using Godot;

namespace Pelbenia.Game.Launcher
{
    /// <summary>
    /// The game, seen from the launcher.
    /// </summary>
    /// <remarks>
    /// The game's own window is the visible presence: the launcher's window is hidden for the
    /// whole of the playing. The launcher keeps only this much of what it started: the process,
    /// its log file, and the link to it. <see cref="State"/> follows them: starting up, then
    /// playing, then back here. On its way back the window is shown before the launcher's own
    /// surfaces are laid out again, and <see cref="Ended"/> is raised afterwards; the launcher
    /// rebuilds on that, from information it already has. The process, once the game signals its
    /// quit, is waited on and the run frees itself; the phase only reaches
    /// <see cref="Phase.Done"/> when the game process has finished.
    /// </remarks>
    public sealed partial class GameRun : Node
    {
        /// <summary>What the launcher is doing about the game right now.</summary>
        public enum Phase
        {
            /// <summary>Launched; the game hasn't announced itself yet.</summary>
            Starting,

            /// <summary>The game's own window is up; the launcher is hidden.</summary>
            Running,

            /// <summary>The game signalled its quit; the launcher is coming back.</summary>
            Returning,

            /// <summary>The process has finished.</summary>
            Done,
        }

        /// <summary>The game's process.</summary>
        private Process? _process;

        private LauncherLink? _link;

        private bool _hidden;

        /// <summary>
        /// Whether the game process is ended when the launcher leaves the tree while the game still runs.
        /// </summary>
        private bool _killOnExit;

        /// <summary>What the launcher is doing about the game.</summary>
        public Phase State { get; private set; }

        /// <summary>The game process's id; it stays valid after the process has exited.</summary>
        public int ProcessId => _process!.Id;

        /// <summary>A short state of the run for the log.</summary>
        public string Describe()
        {
            var gone = true;
            // HasExited throws when the process can't be queried; it then counts as exited.
            try { gone = _process.HasExited; } catch (InvalidOperationException) { }

            return $"game process {_process.Id} {(gone ? "exited" : "running")}, run {State}";
        }

        /// <summary>
        /// The run is over and the launcher has been restored; the failure is <c>null</c> when the game
        /// quit on its own, or it is how it went wrong.
        /// </summary>
        public event Action<GameExitReport?>? Ended;

        /// <summary>The game's log file, read when describing how it ended.</summary>
        private string _logFile = "";

        /// <summary>
        /// When the game process has exited: its exit code, and a report when it crashed on its way out
        /// after a normal quit, otherwise <c>null</c>.
        /// </summary>
        public event Action<int, GameExitReport?>? Exited;

        /// <summary>
        /// When the game's own window is up and the launcher's is hidden.
        /// </summary>
        public event Action? GameShown;

        /// <summary>The game's own process, started now; the launcher hides once the game's window shows.</summary>
        public static GameRun Start(string executable, IReadOnlyList<string> arguments, LauncherLink link, string logFile, bool killOnExit)
        {
            var info = new ProcessStartInfo(executable) { UseShellExecute = false };
            foreach (var argument in arguments)
            {
                // ArgumentList passes each argument unchanged, with no quoting of our own.
                info.ArgumentList.Add(argument);
            }

            // ProcessMode Always keeps _Process and _Input running even when the tree is paused.
            var run = new GameRun { Name = "GameRun", _link = link, _logFile = logFile, _killOnExit = killOnExit, ProcessMode = ProcessModeEnum.Always };
            run._clock.Start();

            // The launcher is topmost only until the game's window is up or the run returns, both
            // of which clear it.
            NativeWindow.SetTopmost(true);
            Rendering.PipelineCacheFiles.BeforeGameProcess();
            run._process = Process.Start(info) ?? throw new InvalidOperationException("the game process didn't start");
            // The game is allowed to take the foreground so its window can come in front of the
            // topmost launcher.
            NativeWindow.AllowForeground(run._process.Id);
            ConsoleLog.Print($"launcher: game process {run._process.Id} started: {executable} {string.Join(' ', arguments.Select(Quote))}");

            return run;
        }

        /// <summary>The argument as the game sees it back: quoted when it has a space.</summary>
        private static string Quote(string arg) => arg.Contains(' ') ? "\"" + arg + "\"" : arg;

        /// <summary>
        /// Installs the close guard over the window's Alt+F4: the native layer reports the key's
        /// presses and releases, and the decision is CloseGuard's.
        /// </summary>
        public static void HookCloseGuard()
        {
            NativeWindow.HookF4(OnF4Down, OnF4Up);
        }

        /// <summary>When the guard was armed, for the hold's length in the log.</summary>
        private static ulong _guardArmedMsec;

        /// <summary>Since the return began, in milliseconds; nothing wraps the clock within a hold.</summary>
        private static ulong SinceReturn => Time.GetTicksMsec() - _guardArmedMsec;

        /// <summary>
        /// Alt+F4 pressed: the guard decides whether the press is rejected, and what it decided is logged.
        /// </summary>
        private static bool OnF4Down(bool repeat)
        {
            var wasArmed = CloseGuard.Armed;
            var rejected = CloseGuard.KeyDown(repeat);

            // The first rejected repeat is the key still held from the game: logged once, where it starts.
            if (rejected && CloseGuard.Ignored == 1)
            {
                ConsoleLog.Print(string.Create(CultureInfo.InvariantCulture, $"launcher: Alt+F4 ignored {SinceReturn} ms after the return: a repeat of the key held from the game (only a new Alt+F4 closes the launcher)"));
                return rejected;
            }

            // A first press against an armed guard is the player's own.
            if (wasArmed && !repeat)
            {
                ConsoleLog.Print(string.Create(CultureInfo.InvariantCulture, $"launcher: a new Alt+F4 {SinceReturn} ms after the return ({CloseGuard.Ignored} repeat(s) of the held key ignored before it)"));
            }

            return rejected;
        }

        /// <summary>The F4 key released.</summary>
        private static void OnF4Up()
        {
            // One line at the end of the hold: how long the hold was, and how many repeats were ignored.
            if (CloseGuard.Armed && !CloseGuard.ReleaseSeen)
            {
                ConsoleLog.Print(string.Create(CultureInfo.InvariantCulture, $"launcher: F4 released {SinceReturn} ms after the return ({CloseGuard.Ignored} repeat(s) ignored)"));
            }

            // The guard is told of the release after the log line, which reads its state as the
            // hold left it.
            CloseGuard.KeyUp();
        }

        /// <summary>The close request the host has just posted: the close, and that is all that is known of it.</summary>
        public static void LogWindowClose()
        {
            ConsoleLog.Print("launcher: close requested (the window's close: Alt+F4 or the taskbar); quitting");
        }

        /// <summary>While the game's window shows, nothing in the launcher's reacts, but once the game has indicated it has left, the launcher takes input again.</summary>
        public override void _Input(InputEvent @event)
        {
            if (!_hidden)
            {
                return;
            }

            // Input while hidden is the game's: it is swallowed, and the first one is logged.
            GetViewport().SetInputAsHandled();
            if (!_inputIgnoredLogged)
            {
                _inputIgnoredLogged = true;
                ConsoleLog.Print($"launcher: input while hidden ignored (first: {@event.GetType().Name}); it is the game's");
            }
        }

        private bool _inputIgnoredLogged;

        public override void _Process(double delta)
        {
            switch (State)
            {
                case Phase.Starting:
                    // The signal is checked before HasExited, so a game that announced itself and
                    // exited in the same frame is still counted as shown.
                    if (_link!.Has(LauncherSignal.Shown))
                    {
                        ConsoleLog.Print(string.Create(CultureInfo.InvariantCulture, $"launcher: game window up {_clock.ElapsedMilliseconds} ms after Play; launcher hidden"));
                        HideLauncher();
                        State = Phase.Running;
                        GameShown?.Invoke();
                    }
                    else if (_process!.HasExited)
                    {
                        // The process left before the game's window came up; the launcher was
                        // never hidden, so Return only reports and raises Ended.
                        Return(Failure(GameExit.When.Starting));
                    }

                    break;

                case Phase.Running:
                    // A quit signal wins over an exited process: a game that signalled its quit
                    // and then exited is a normal return, and its exit code is looked at later, in
                    // Returning.
                    if (_link!.Has(LauncherSignal.Leaving))
                    {
                        Return(null);
                    }
                    else if (_process!.HasExited)
                    {
                        Return(Failure(GameExit.When.Playing));
                    }

                    break;

                case Phase.Returning:
                    // The uncloak was deferred to this frame, so what the window shows now was drawn behind the cloak.
                    if (_uncloakPending)
                    {
                        _uncloakPending = false;
                        LauncherWatchdog.At("return: uncloaking");
                        NativeWindow.Cloak(false);
                        _wasCloaked = true;
                        NativeWindow.SetTransitions(true);
                        FinishReturn();
                        break;
                    }

                    if (_process!.HasExited)
                    {
                        // Done is set before EndHold and the events, so _ExitTree from the
                        // QueueFree below never tries to end the process.
                        State = Phase.Done;

                        EndHold("the game process exited");

                        var code = _process.ExitCode;
                        // The link is deleted only once the process has exited, so the game can
                        // still read BackIsUp while it finishes.
                        _link!.Delete();
                        var gone = string.Create(CultureInfo.InvariantCulture, $", {_clock.ElapsedMilliseconds - _backMsec} ms after the launcher came back");
                        ConsoleLog.Print($"launcher: game process exited (code {code}{(code < 0 ? ", " + GameExit.CodeText(code) : "")}){gone}");

                        // The game crashed on its way out after a normal quit, unless a failure was already reported.
                        GameExitReport? afterTries = null;
                        // A failure already reported by Return is not reported a second time as a
                        // crash on the way out.
                        if (code != 0 && _failure is null)
                        {
                            afterTries = GameExit.Describe(code, GameExit.When.Closing, _logFile);
                            var warning = "launcher: warning: the game crashed on its way out after leaving normally"
                                + " (" + GameExit.LogLine(afterTries) + ")";
                            ConsoleLog.Print(warning);

                            // The banner's, too, for the players who watch the banner rather than the launcher's log file.
                            GD.PushWarning(warning);
                        }

                        Exited?.Invoke(code, afterTries);
                        // The run frees itself; nothing of it is used after Exited.
                        QueueFree();
                    }
                    else if (HoldingForExit && _clock.ElapsedMilliseconds - _holdMsec > ExitHoldMaxMs)
                    {
                        EndHold("the game process still running");
                    }

                    break;
            }
        }

        /// <summary>The report on the process having left at the given point of the run.</summary>
        private GameExitReport Failure(GameExit.When when) => GameExit.Describe(_process!.ExitCode, when, _logFile);

        /// <summary>Hides the launcher's window while the game plays.</summary>
        private void HideLauncher()
        {
            NativeWindow.Hide();
            NativeWindow.SetTopmost(false);
            _hidden = true;

            // While hidden, the render loop is paused and the main loop sleeps longer; both are restored
            // on the return, before the window is shown again.
            RenderingServer.RenderLoopEnabled = false;
            // The settings before hiding are kept so the return puts back exactly them.
            _wasLowProcessor = OS.LowProcessorUsageMode;
            _wasSleep = OS.LowProcessorUsageModeSleepUsec;
            OS.LowProcessorUsageMode = true;
            OS.LowProcessorUsageModeSleepUsec = HiddenSleepUsec;

            // Memory the hidden launcher doesn't need is given back for the game.
            HiddenMemory.Release();
        }

        /// <summary>The coming back's work, once the decision has been taken: show, measure, render, tell.</summary>
        private void Return(GameExitReport? failure)
        {
            _failure = failure;
            State = Phase.Returning;
            _backMsec = _clock.ElapsedMilliseconds;

            // The close is guarded for a while after the return, against the key still held from the game.
            CloseGuard.Arm();
            _guardArmedMsec = Time.GetTicksMsec();

            // The render loop and the low-processor settings were never changed on this path, so
            // nothing of them is restored.
            if (!_hidden)
            {
                // The game left before the launcher was hidden: there is nothing to bring back.
                NativeWindow.SetTopmost(false);
                if (failure is not null)
                {
                    ConsoleLog.Print("launcher: " + GameExit.LogLine(failure));
                }

                Ended?.Invoke(failure);
                return;
            }

            // The render loop picks up again before the window is shown, so the return starts drawing at once.
            HiddenMemory.Shown();
            // These restore the values saved in HideLauncher; they must come before the cloaked
            // show and the forced draw.
            RenderingServer.RenderLoopEnabled = true;
            OS.LowProcessorUsageMode = _wasLowProcessor;
            OS.LowProcessorUsageModeSleepUsec = _wasSleep;

            // The window is shown cloaked when it can be, so the frame is drawn before anything of it is seen.
            _uncloakPending = !NativeWindow.IsCloaked() && NativeWindow.Cloak(true);
            if (_uncloakPending)
            {
                LauncherWatchdog.At("return: showing cloaked");
                NativeWindow.SetTransitions(false);
                NativeWindow.Show();
            }

            LauncherWatchdog.At("return: drawing");
            // The frame is drawn here, while the window is still cloaked or not yet shown, so the
            // first thing seen of it is the laid-out launcher.
            RenderingServer.ForceDraw();
            _hidden = false;

            if (_uncloakPending)
            {
                // FinishReturn and the BackIsUp signal wait for the next _Process in Returning,
                // after the uncloak.
                return; // the uncloak, in the follow-up frame
            }

            LauncherWatchdog.At("return: showing");
            NativeWindow.Show();

            FinishReturn();
        }

        /// <summary>The return's tail: after the window's own uncloak frame, or right away when there wasn't one.</summary>
        private void FinishReturn()
        {
            var failure = _failure;

            // The signal goes out once the frame has been drawn.
            _link!.Signal(LauncherSignal.Back);
            var quit = _link.When(LauncherSignal.Leaving);
            // With no Quit signal the return came from a failure; otherwise the delay is measured
            // in UTC from the time recorded with the quit.
            var since = quit is null ? "the game ended without quitting" : string.Create(CultureInfo.InvariantCulture, $"{(DateTime.UtcNow - quit.Value).TotalMilliseconds:0} ms after the game's quit");
            ConsoleLog.Print($"launcher: back, window shown {since}{(_wasCloaked ? " (drawn behind a cloak)" : "")}; {NativeWindow.ForegroundText()}{(NativeWindow.F4Down() ? "; F4 held" : "")}");
            if (failure is not null)
            {
                ConsoleLog.Print("launcher: " + GameExit.LogLine(failure));
            }

            // The rebuild is where a slow return spends its time when it spends any; the watchdog's
            // marks around it carry the clock.
            LauncherWatchdog.At("return: rebuilding the launcher");

            // Ended is raised after the window is shown and the signal sent, so the launcher's
            // rebuild happens with the window already visible.
            Ended?.Invoke(failure);
            LauncherWatchdog.At("return: done");

            // A game process still running after the return is watched until it exits.
            if (!_process!.HasExited)
            {
                GameExitMonitor.Start(_process.Id);
            }

            // The launcher's drawing is held back while the game process is on its way out; the hold
            // is bounded in _Process.
            StartHold();

            StallOnPurpose();
        }

        /// <summary>While the game process is still on its way out, the launcher's render loop stays off.</summary>
        private void StartHold()
        {
            // Setting the variable to "0" turns the hold off; any other value, or none, keeps it
            // on.
            if (_process!.HasExited || System.Environment.GetEnvironmentVariable("PELBENIA_LAUNCHER_EXIT_HOLD") == "0")
            {
                return;
            }

            _holding = true;
            _holdMsec = _clock.ElapsedMilliseconds;
            // Drawing resumes in EndHold, either on the process's exit or after 95000 ms.
            RenderingServer.RenderLoopEnabled = false;
        }

        /// <summary>The hold is over; the launcher is drawing again.</summary>
        private void EndHold(string why)
        {
            // EndHold is called both on exit and on the time limit; this keeps the second call a
            // no-op.
            if (!_holding)
            {
                return;
            }

            _holding = false;
            RenderingServer.RenderLoopEnabled = true;
            ConsoleLog.Print(string.Create(CultureInfo.InvariantCulture, $"launcher: drawing again, {why}: held {_clock.ElapsedMilliseconds - _holdMsec} ms after the return"));
        }

        /// <summary>Whether the launcher's drawing is held while the game process finishes.</summary>
        public bool HoldingForExit => _holding;

        /// <summary>
        /// For tests: a deliberate stall of the main thread at the end of the return, so a check sees what
        /// a stuck frame at that moment looks like; the variable is unset in every real run.
        /// </summary>
        private static void StallOnPurpose()
        {
            // An unset, unparsable, zero or negative value returns at once.
            if (!int.TryParse(System.Environment.GetEnvironmentVariable("PELBENIA_LAUNCHER_STALL"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var ms) || ms <= 0)
            {
                return;
            }

            ConsoleLog.Print($"launcher: stalling the main thread {ms} ms on purpose (PELBENIA_LAUNCHER_STALL)");
            LauncherWatchdog.At("return: stalling on purpose");

            var spin = Stopwatch.StartNew();
            // The wait spins instead of sleeping, so the main thread stays busy the whole time, as
            // a stuck frame would.
            while (spin.ElapsedMilliseconds < ms)
            {
                Thread.SpinWait(1_000);
            }
        }

        /// <summary>A launcher that quits while the game is running leaves the game to itself, unless the run was started to end it.</summary>
        public override void _ExitTree()
        {
            // After Done the process has already exited and been reported.
            if (State == Phase.Done)
            {
                return;
            }

            try
            {
                // Only when asked for: otherwise the game's window and process are the game's to take down.
                if (!_process!.HasExited && _killOnExit)
                {
                    ConsoleLog.Print($"launcher: quitting; ending the game process {_process.Id}");
                    _process.Kill();
                }
            }
            catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception)
            {
            }
        }

        /// <summary>
        /// The close guard over the native layer's key events: it rejects the repeats of a key held from
        /// the game; what is logged about that stays in the launcher.
        /// </summary>
        public static LauncherCloseGuard CloseGuard { get; } = new();

        /// <summary>The hidden launcher's sleep; the exit arrives in a single draw, so little more is wanted.</summary>
        private const int HiddenSleepUsec = 8000;
        private const int ExitHoldMaxMs = 95000;

        /// <summary>Since the game was started.</summary>
        private readonly Stopwatch _clock = new();

        /// <summary>Whether the launcher's drawing is held after the return.</summary>
        private bool _holding;
        private long _holdMsec;
        private bool _wasLowProcessor;
        private int _wasSleep;

        /// <summary>When the launcher came back, on the run's clock; -1 while it hasn't.</summary>
        private long _backMsec = -1;

        /// <summary>How the game ended when it failed; <c>null</c> after a normal quit.</summary>
        private GameExitReport? _failure;

        /// <summary>Whether the uncloak is yet to be done at the start of the coming back; see <see cref="_Process"/>.</summary>
        private bool _uncloakPending;

        /// <summary>Whether the return has been drawn cloaked, for the moment to say in the log it has been.</summary>
        private bool _wasCloaked;
    }
}
