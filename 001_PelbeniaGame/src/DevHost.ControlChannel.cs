/*
 * Runs a development control channel that takes command lines from a local TCP listener, from a
 * probe file or from onload console lines, and answers each one through a shared command table.
 * StartControl reads the launch arguments, opens the listener, and installs the log taps and
 * ControlState sources before building the table. UpdateControl runs every frame and pulls
 * requests in a fixed order: the pending queue, then the listener, then the next probe line. At
 * most one asynchronous request is live at a time; it is polled with real elapsed seconds until
 * its reply is done. A probe ends with a quit, leave code 0 on success or 1 on failure, after any
 * save in progress has finished.
 */
using System.Globalization;
using System.Net.Sockets;
using Pelbenia.Core.Automation;
using Pelbenia.Core.Game;
using Pelbenia.Core.World;
using Pelbenia.Game.Automation;
using Pelbenia.Game.Gui;
using Pelbenia.Game.World;
using Godot;

namespace Pelbenia.Game;

// The development harness's control channel: --control's TCP listener, --probe's file of
// command lines run one at a time, --onload's console lines, and the command set both feed.
internal sealed partial class DevHost
{
    // Parses --onload and --probe and starts --control's listener. A probe file that can't
    // be read quits with leave code 1. The log taps and command table are set up only when
    // a listener or a probe is there.
    internal void StartControl()
    {
        if (_main._args.TryGetValue("onload",out var onLoad))
            _onLoadConsole.AddRange(onLoad.Split(';',StringSplitOptions.RemoveEmptyEntries|StringSplitOptions.TrimEntries));
        if (_main._args.TryGetValue("probe",out var probe))
        {
            try
            {
                // The file is read once, and the same text supplies both the numbered command
                // lines and the onload lines.
                var text=File.ReadAllText(probe);
                _probeLines=ProbeLine.Read(text);
                // The probe file's onload lines run once the world is up, like --onload's.
                _onLoadConsole.AddRange(ProbeLine.ReadOnLoad(text));
                ConsoleLog.Print($"probe: {_probeLines.Count} commands from {Path.GetFullPath(probe)}");
            }
            catch(Exception e) when(e is IOException||e is UnauthorizedAccessException)
            {
                GD.PushError($"probe: can't read {probe}: {e.Message}");
                // The log is flushed before quitting so the error is written out. The return then
                // skips the control setup entirely.
                ConsoleLog.Flush(2000);
                _main.GetTree().Quit(1);
                return;
            }
        }
        if (_main._args.TryGetValue("control",out var port))
        {
            // A port that doesn't parse, or is zero or negative, falls back to 47800: "abc" and
            // "0" both give 47800, while "5000" gives 5000.
            var number=int.TryParse(port,out var p)&&p is>0 ? p : 47800;
            try
            {
                _controlServer=new ControlServer(number);
                ConsoleLog.Print($"control: listening on 127.0.0.1:{number}");
            }
            catch(SocketException e)
            {
                // Only a SocketException is caught here. _controlServer stays null, so without a
                // probe the command table is never built.
                GD.PushError($"control: can't listen on 127.0.0.1:{number}: {e.Message}");
            }
        }
        // Both input sources depend on the tap and the table. Without either one, ControlActive
        // stays false and the channel does nothing.
        if (_controlServer!=null||_probeLines!=null)
        {
            var log=new LogTap();
            ConsoleLog.Tap=log;
            // The same LogTap receives lines printed through ConsoleLog and through Godot's own
            // logging, so failon and log waits can match either kind.
            OS.AddLogger(new GodotLogTap(log));
            ControlState.Log=log;
            ControlState.PromptSource=OpenPrompts.List;
            ControlState.ViewSource=HasCreatureView;
            ControlState.DrawnFacingSource=DrawnCreatureFacing;
            _controlCommands=BuildControlCommands();
            // Seeding the timestamp here makes the first UpdateControl measure realDelta from
            // setup rather than from zero.
            _controlLastTick=System.Diagnostics.Stopwatch.GetTimestamp();
        }
    }

    // True once --control or --probe set the command table up.
    internal bool ControlActive=>_controlCommands!=null;

    // Runs the queued onload console lines once an area is loaded; a failing one fails a probe.
    internal void RunOnLoadConsole()
    {
        // When no area is loaded, the lines stay queued for a later call that finds one.
        if(_onLoadConsole.Count==0||_main._area==null) return;
        // Copying and then clearing means a later call never runs these lines again, even when
        // this pass stops early.
        var lines=_onLoadConsole.ToArray();
        _onLoadConsole.Clear();
        foreach(var line in lines)
        {
            var result=ExecuteConsole(line,null,false);
            ConsoleLog.Print("onload: "+line+(result.Failed ? " (failed)" : ""));
            // Without a probe, a failed onload line is only logged and the rest still run.
            if(result.Failed&&_probeLines!=null)
            {
                ConsoleLog.Print($"probe: onload line failed: {line}");
                FinishProbe(failed:true);
                // The remaining lines were already cleared, so they are dropped along with the
                // failed probe.
                return;
            }
        }
    }

    // Shut down the server.
    internal void StopControl()
    {
        // Only the listener is closed. The command table stays, so ControlActive remains true and
        // probe or queued requests can still run.
        _controlServer?.Dispose();
        _controlServer=null;
    }

    // Per frame: refreshes the state the commands read, checks the probe's failon watch,
    // polls the running request and starts the next ones.
    internal void UpdateControl()
    {
        long now=System.Diagnostics.Stopwatch.GetTimestamp();
        // Stopwatch measures wall-clock time, so Engine.TimeScale doesn't change this delta; at 60
        // frames a second it is about 0.0167.
        double realDelta=System.Diagnostics.Stopwatch.GetElapsedTime(_controlLastTick,now).TotalSeconds;
        _controlLastTick=now;

        RefreshControlState();
        // A failon match finishes the probe before any running request is polled or a new one
        // starts this frame.
        if(CheckFailOn()) return;

        if(_controlJob is var job&&job!=null)
        {
            var (request,reply)=job.Value;
            // An exception thrown by the poll callback becomes the reply's error, so the request
            // still completes instead of breaking the frame update.
            try{reply.Poll?.Invoke(realDelta);}catch(Exception e){reply.Fail(e.Message);}
            // While a job is unfinished, no new request starts, which keeps asynchronous requests
            // strictly one at a time.
            if(!reply.Done)
                return;
            _controlJob=null;
            CompleteControl(request,reply);
        }

        // Start the next requests (queued ones first, then the listener's, then the probe's):
        // an instant one completes at once, an asynchronous one is polled on later frames.
        // Capped per frame so a burst of instant requests can't stall one.
        const int PerFrameCap=64;
        // The loop also ends as soon as a request goes asynchronous, because _controlJob is then
        // set.
        for(int guard=0;guard<PerFrameCap&&_controlJob==null;guard++)
        {
            var request=NextControlRequest();
            if(request==null) break;
            ControlState.Log?.BeginCommand();
            var reply=new ControlReply();
            RunControl(request.Line,reply);
            // A reply that is neither done nor marked async completes now with whatever lines it
            // holds.
            if(reply.Done||!reply.Async)
                CompleteControl(request,reply);
            else
                _controlJob=(request,reply);
        }
    }

    // The per-frame state the commands read: the live world, the frame counter and the
    // arrival flag, which turns on two frames after the world has arrived.
    private void RefreshControlState()
    {
        ControlState.World=_main._area?.World;
        ControlState.Frame=(long)Engine.GetProcessFrames();
        var world=_main._area?.World;
        bool arrivedNow=world!=null
            &&_main._arrival is{Arrived:true}
            &&_main._worldStarted
            &&!_main._transitionPending
            &&!world.TransitionPending
            &&!_warpRequested;
        // The arrival frame resets whenever the conditions fail or a different world object is
        // seen. The count therefore restarts on each world change.
        if(!arrivedNow||!ReferenceEquals(world,_controlArrivedWorld))
        {
            _controlArrivedWorld=arrivedNow ? world : null;
            _controlArrivedFrame=ControlState.Frame;
        }
        // If arrival first holds at frame 100, the reset stores 100; frames 100 and 101 give
        // false, and frame 102 gives true.
        ControlState.Arrived=arrivedNow&&ControlState.Frame-_controlArrivedFrame>=2;
        // Logged once: when the first load finished.
        if(ControlState.Loaded&&!_controlLoadedOnce)
        {
            _controlLoadedOnce=true;
            // The invariant culture keeps the decimal point fixed, so 3.456 seconds prints as
            // "3.46".
            ConsoleLog.Print(string.Create(CultureInfo.InvariantCulture,$"timing: first loaded {Time.GetTicksMsec()/1000.0:0.00} s after launch (frame {ControlState.Frame})"));
        }
        // A leader walking a path isn't idle.
        ControlState.ExtraBusy??=obj=>_main._player is {} p
            &&GodotObject.IsInstanceValid(p)
            &&ReferenceEquals(obj,p.Core)
            &&p.HasPath;
    }

    /// <summary>
    /// Picks the next request to start, or null. Queued requests come first, then the listener's,
    /// then the probe's next line, and the probe moves on only after its previous line has been
    /// answered.
    /// </summary>
    private ControlRequest? NextControlRequest()
    {
        if(_controlPending.Count>0)
            return _controlPending.Dequeue();
        if(_controlServer!=null&&_controlServer.Requests.TryDequeue(out var request))
            return request;
        if(_probeLines==null||_probeBusy||_probeFinished)
            return null;
        // Running past the last line means every line has been answered without stopping the
        // probe, so the probe passes.
        if(_probeNext>=_probeLines.Count)
        {
            FinishProbe(failed:false);
            return null;
        }
        // _probeNext moves past the line being started, so while it runs its index is
        // _probeNext-1, which AtProbeHead relies on.
        var line=_probeLines[_probeNext++];
        _probeBusy=true;
        ConsoleLog.Print($"probe: > {line.Command}  (line {line.Number})");
        // The source tag carries the line number. The callback clears _probeBusy and judges the
        // reply once it is framed.
        return new ControlRequest(line.Command,$"probe:{line.Number}",lines=>OnProbeReply(line,lines));
    }

    // A probe line's reply: printed indented under it; a last line other than ok fails the
    // probe unless the line may fail.
    private void OnProbeReply(ProbeLine line,IReadOnlyList<string> lines)
    {
        _probeBusy=false;
        // Every line but the last is printed indented; the last is the verdict line.
        for(int i=0;i<lines.Count-1;i++)
            ConsoleLog.Print("probe:   "+lines[i]);
        var first=lines[^1];
        ConsoleLog.Print("probe: "+first);
        // The comparison is exact and case-sensitive, so only a final "ok" passes a line not
        // marked MayFail.
        if(first!="ok"&&!line.MayFail)
        {
            ConsoleLog.Print($"probe: stopped at line {line.Number} ({line.Command})");
            FinishProbe(failed:true);
        }
    }

    // True while every probe line before the current one was a failon line.
    private bool AtProbeHead()
    {
        if(_probeLines==null) return false;
        for(int i=0;i<_probeNext-1&&i<_probeLines.Count;i++)
            if(!_probeLines[i].Command.TrimStart().StartsWith("failon",StringComparison.OrdinalIgnoreCase))
                return false;
        return true;
    }

    // The probe's failon watch: a logged line matching it fails the probe. Returns true
    // once the probe is finished that way.
    private bool CheckFailOn()
    {
        // There is nothing to check with no watch set, a probe already finished, or no log tap
        // installed.
        if(_failOn==null||_probeFinished||ControlState.Log is not{} log) return false;
        // The cursor is passed by ref so Find can move it between frames, and the search carries
        // on from where it stopped.
        var match=log.Find(ref _failOnCursor,_failOn);
        if(match==null) return false;
        ConsoleLog.Print($"probe: failon matched: {match}");
        FinishProbe(failed:true);
        return true;
    }

    // The probe's verdict: quits with leave code 1 when it failed, 0 when it passed, unless
    // kept with 'stay'; a save still being written is waited out first.
    private void FinishProbe(bool failed)
    {
        // Repeated calls after the first do nothing, so a failon match, a failed line and the end
        // of the file can't each quit separately.
        if(_probeFinished) return;
        _probeFinished=true;
        // 'stay' keeps only a passing probe running; a failed probe quits regardless.
        if(!failed&&_probeStay)
        {
            ConsoleLog.Print("probe: done; staying (stay)");
            return;
        }
        if(_main.SaveBusy)
        {
            // The returned task isn't awaited. FinishProbe returns at once while the wait goes on
            // over later frames.
            QuitProbeAfterSave(failed);
            return;
        }
        ConsoleLog.Print(failed ? "probe: failed; quitting" : "probe: done; quitting");
        // With a launcher link, the probe leaves to the launcher with the code; otherwise the log
        // is flushed and the tree quits.
        if(_main._link!=null) _main.LeaveToLauncher(_main._link,failed ? 1 : 0);
        else {ConsoleLog.Flush(2000);_main.GetTree().Quit(failed ? 1 : 0);}
    }

    private async Task QuitProbeAfterSave(bool failed)
    {
        // Waits one processed frame at a time until no save is in progress.
        while (_main.SaveBusy)
            await _main.ToSignal(_main.GetTree(),SceneTree.SignalName.ProcessFrame);
        ConsoleLog.Print(failed ? "probe: failed; quitting" : "probe: done; quitting");
        if(_main._link!=null) _main.LeaveToLauncher(_main._link,failed ? 1 : 0);
        else QuitWhenSaved(failed ? 1 : 0);
    }

    private void QuitWhenSaved(int code)
    {
        if(_main.SaveBusy)
        {
            // Another save may have started in the meantime, so the check repeats every 0.1
            // seconds until it is clear.
            _main.After(0.1,()=>QuitWhenSaved(code));
            return;
        }
        ConsoleLog.Flush(2000);
        _main.GetTree().Quit(code);
    }

    // Frames the request's outcome and answers it; a TCP client's line is echoed to the log.
    private void CompleteControl(ControlRequest request,ControlReply reply)
    {
        // Only the last framed line is echoed for a TCP request, next to the line it answered.
        var framed=ControlProtocol.Frame(reply.Lines,reply.Error);
        // Probe requests print their own lines in OnProbeReply, so only the listener's lines are
        // echoed here.
        if(request.Source=="tcp")
            ConsoleLog.Print("control> "+request.Line+"\ncontrol: "+framed[^1]);
        request.Respond(framed);
    }

    private void RunControl(string text,ControlReply reply)
    {
        try
        {
            var line=ControlLine.Parse(text);
            // A blank or '#' line adds no lines and no error, and it completes as whatever Frame
            // makes of an empty reply.
            if(line.Command.Length==0||line.Command.StartsWith('#')) return;
            // The table uses ordinal comparison, so command names are case-sensitive: "Help" is
            // unknown.
            if(!_controlCommands!.TryGetValue(line.Command,out var command))
            {
                reply.Fail($"unknown command '{line.Command}' (help)");
                return;
            }
            command.Run(line,reply);
        }
        catch(Exception e)
        {
            reply.Fail(e.Message);
        }
    }

    // Sets both dismissal modes the way --autodismiss does at launch; turning one on also
    // closes its window if it is up.
    private void SetAutoDismiss(bool summary,bool tutorial)
    {
        _main._autoDismissSummary=summary;
        _main._autoDismissTutorial=tutorial;
        // The character generator's flag follows the tutorial setting only, while it exists.
        if(_main._charGen!=null) _main._charGen.TutorialAutoClose=tutorial;
        if(_main._screens?.Tutorial is {} tut)
        {
            tut.AutoClose=tutorial;
            // Turning a mode off only clears AutoClose and leaves a window that is already up
            // open.
            if(tutorial) tut.AutoDismiss();
        }
        if(_main._screens?.StatusSummary is {} sum)
        {
            sum.AutoClose=summary;
            if(summary) sum.AutoDismiss();
        }
    }

    // The parsers a line's names and values go through; every failure is a FormatException
    // carrying the message the reply shows.
    private static bool AltPrefix(string word,out string name)
    {
        // The length check keeps a bare "Alt+" from being read as a prefix. "Alt+F4" gives name
        // "F4" and true, and "alt+w" gives "w".
        bool alt=word.Length>4&&word.StartsWith("Alt+",System.StringComparison.OrdinalIgnoreCase);
        name=alt ? word[4..] : word;
        return alt;
    }

    // Godot's Key enum names, case-insensitive.
    private static Key ParseKey(string word,string command)
    {
        // Key.None is rejected, so "None" counts as unknown. Enum.TryParse also accepts numeric
        // strings.
        if(!Enum.TryParse<Key>(word,ignoreCase:true,out var key)||key==Key.None)
            throw new FormatException($"{command}: unknown key '{word}' (Godot Key names: W, Space, Escape, Enter, Key1, ...)");
        return key;
    }

    private static float ParseFloat(string word,string what)
    {
        // The invariant culture means "0.5" parses whatever the machine's locale, while "0,5"
        // fails.
        if(!float.TryParse(word,NumberStyles.Float,CultureInfo.InvariantCulture,out var value))
            throw new FormatException($"{what} must be a number, got '{word}'");
        return value;
    }

    private static void ExpectArgs(ControlLine line,int min,int max,string usage)
    {
        // Both bounds are inclusive: min 0 and max 2 accept zero, one or two arguments.
        if(line.Args.Count<min||line.Args.Count>max)
            throw new FormatException($"usage: {usage}");
    }

    // The control lines the channel and the probe files accept.
    private Dictionary<string,ControlCommand> BuildControlCommands()
    {
        // The ordinal comparer makes lookups exact and case-sensitive.
        var commands=new Dictionary<string,ControlCommand>(StringComparer.Ordinal);

        // The local function closes over this dictionary, so help lists exactly the commands added
        // here.
        void Add(string name,string usage,string summary,Action<ControlLine,ControlReply> run)
            =>AddCommand(commands,name,usage,summary,run);

        Add("help","help","lists the commands",(line,reply)=>HelpCommand(commands,reply));
        Add("console","console CMD...","runs a debug console line (docs/console-commands.md; never pauses, runs at once), replying with its answer, or error: TEXT when it failed",ConsoleCommand);
        Add("consoletype","consoletype [-n] LINE...","types LINE into the shown ~ panel's line and submits it as Enter does (the panel's own path: echoed in its scrollback, its console pause and deferral), replying with its answer or error: TEXT; -n only types it (the caret at its end), not submitted",ConsoleTypeCommand);
        Add("query",QueryUsage,
            "key=value lines of the current state",ControlQuery);
        Add("wait","wait loaded | conversation | noconversation | replies | idle TAG | near TAG X Y RADIUS | door TAG open|closed | perceived TAG | view TAG | paused | unpaused | time GAMESECONDS | real REALSECONDS | frames N | log REGEX | prompt [KIND] | noprompt [KIND] | global NAME OP N | minigame FIELD OP N | entry E<index> | line REGEX | route | OBJECT.PROP OP VALUE  [timeout REALSECONDS]",
            "replies ok once the predicate holds (checked every frame), or error: timeout with its values",RunWaitCommand);
        Add("use","use TAG","acts on the object as clicking it does (focus, path, use or attack); replies at once, or once Pelbenia's hold after a conversation is over",RunUseCommand);
        Add("focus","focus TAG","makes the object the leader's focus as a click on it does, with no order (its name group and target boxes show); replies at once",FocusCommand);
        Add("move","move X Y","paths the leader to game point X,Y (as --automove; not a game control); replies at once, refused while the leader's queue isn't empty: wait idle leader / near leader X Y R",MoveCommand);
        Add("reply","reply N|last|R<index>|\"REGEX\"|route:TARGET",
            "picks a reply of the list waiting now (wait replies first): the Nth shown (1-based), the last (the usual \"I'll be going now.\"), the DLG's ReplyList index, the first whose text matches REGEX (case-insensitive), or the one on the shortest route to TARGET (E7, R12, SCRIPT); no match: error listing the replies shown (docs/control-channel.md \"Dialogue selectors and routes\")",
            ReplyCommand);
        Add("skip","skip","skips the current conversation line's hold (as a click does, skippable or not)",SkipCommand);
        Add("dismiss","dismiss [KIND [ANSWER]]",
            "closes the top open prompt of KIND (the `prompt: opened` lines' kinds: summary, tutorial, message, mods-left-out, mods-missing yes|no, confirm yes|no, solo-query yes|no, skill-info, container [cancel|ok], party-select [ok|cancel], level-up, store, upgrade, menu, movie), as its OK / the answer does; no KIND: the top prompt",
            (line,reply)=>
        {
            ExpectArgs(line,0,2,"dismiss [KIND [ANSWER]]");
            var kind=line.Args.Count>0 ? line.Args[0].ToLowerInvariant() : null;
            var answer=line.Args.Count>1 ? line.Args[1] : null;
            reply.Add("dismissed="+OpenPrompts.DismissTop(kind,answer));
        });
        Add("autodismiss","autodismiss [on|off|summary|tutorial]",
            "which windows close as they open, as their OK does (logging `autodismiss: summary` / `autodismiss: tutorial ROW`): both (on, the check-run default), none (off), only the status summary or only tutorials; turning one on closes it if it is up; no argument: replies the current setting",
            AutoDismissCommand);
        Add("dialog","dialog manual|first|skip | dialog route E<entry>|R<reply>|SCRIPT|off",
            "who answers conversations from now: nobody (manual), the first reply after the line (first, --autodialog) or skipping lines too (skip, --skipdialog); route: answers each reply list on the shortest way to the target (across conversations until one engages it), ahead of --replies and the mode, logging `dialog route: picked ...`, then `dialog route: reached: ...` or `dialog route: failed: ...` (wait route); off drops it",
            RunDialogCommand);
        Add("mouse","mouse BUTTONS HOLD [X Y [DX DY]]",
            "presses l/r (d a double click's second, ^/v one wheel notch up/down each, - = a move only) at window pixel X,Y (default the centre) and releases them HOLD game-clock seconds later, last first (as --automouse); with DX DY, a mouse motion of DX,DY pixels on every frame while held (a right-button drag turns the camera by mouse look); replies after the release",
            RunMouseCommand);
        Add("click","click [GUI/]TAG[#N]|world/TAG [BUTTONS] [HOLD]",
            "clicks the shown GUI control with that .gui tag (topmost first; GUI/ and #N pick among several) at the centre of its live screen rect, or the world object world/TAG at a point the world pick gives it at (checked hovered first), through the mouse command's input path: BUTTONS as mouse (default l), HOLD game-clock seconds (default 0.05); replies with the control, rect, point and the release after it",
            RunClickLikeCommand);
        Add("hover","hover [GUI/]TAG[#N]|world/TAG [HOLD]",
            "moves the pointer onto the shown GUI control or the world object world/TAG (as click, no button) and replies HOLD game-clock seconds later (default 0.1)",
            RunHoverCommand);
        Add("drag","drag [GUI/]TAG[#N]|X,Y [GUI/]TAG[#N]|X,Y [HOLD]",
            "drags the first shown GUI control (or window point X,Y: a scroll thumb) onto the second (GuiControlNode.Draggable: the pazaak cards): the primary button goes down at the first's centre, the pointer moves to the second's centre in 8 frames with the button held, and comes up there; replies with both controls and points after the drop, or with HOLD (game-clock seconds) at once on arrival, the release HOLD seconds later (a screenshot of the card at the pointer)",
            RunDragCommand);
        Add("key","key [Alt+]NAME [HOLD]",
            "holds a physical key (Godot Key name, e.g. W, Space, Escape) for HOLD real seconds (default 0.1; as --holdkey); replies after the release. Alt+ sends it with Alt held, as an Alt chord (Alt+F4: no Quicksave; the window isn't closed)",
            RunKeyCommand);
        Add("keydown","keydown NAME",
            "presses a physical key and leaves it held (Godot Key name); replies at once: release it with keyup",
            RunKeyDownCommand);
        Add("keyup","keyup NAME",
            "releases a key keydown held; replies at once",
            RunKeyUpCommand);
        Add("pad","pad stick left|right X Y [HOLD] | pad button NAME [HOLD | bounce MS] | pad",
            "the virtual pad (device 15, the only pad check runs read unless --realpads) through Godot's input: stick sets a stick to X,Y (each -1..1, x right and y UP positive) and leaves it there, or for HOLD real seconds and then centres it, replying after; button presses and releases NAME as the console's ui.pad (a b x y lb rb start back up down left right lt rt l3 r3), or with HOLD (not lt rt) lets it go HOLD real seconds later, as a real press, replying after, or with bounce MS presses it for 0.1 s and again MS ms after its release, as a bouncing real switch, on the pad that goes through the real pads' bounce filter (device 14; research/gamepad.md 12.9), replying after; alone, the sticks as the world reads them (PadSticks)",
            RunPadCommand);
        Add("mousemove","mousemove DX DY FRAMES",
            "moves the mouse DX,DY window pixels (y down positive) on each of the next FRAMES frames: in a mini-game the turret's pointer from the centre, as the pointer read before the recentring (the turret's aim, turret-minigame.md 4.3); in freelook a mouse motion event of that size (its look about, camera.md 12j); works unfocused; replies after the last",
            RunMouseMoveCommand);
        Add("screenshot","screenshot PATH [X Y W H]",
            "saves the next drawn frame as a PNG, or only the window-pixel rectangle X,Y,W,H of it (relative paths: the working directory); replies once written",
            RunScreenshotCommand);
        Add("sheet","sheet PATH [COLUMNS] [WIDTH]",
            "tiles every screenshot this run's commands saved, in order (left to right, then down), each scaled to WIDTH px (default 640; 3 columns), into one PNG",
            RunSheetCommand);
        Add("failon","failon REGEX",
            "in a probe file: fails the probe (exit 1) at the first output line from now on that matches REGEX (case-insensitive, e.g. failon script error); no effect otherwise",
            RunFailOnCommand);
        Add("timescale","timescale X","runs the game X times as fast (as --timescale)",(line,reply)=>
        {
            ExpectArgs(line,1,1,"timescale X");
            float factor=ParseFloat(line.Args[0],"X");
            // Zero and negative factors are refused before Engine.TimeScale is touched.
            if(factor<=0f) throw new FormatException("timescale: X must be above 0");
            Engine.TimeScale=factor;
            // The value is echoed in invariant form, so "timescale 2" replies "timescale=2".
            reply.Add($"timescale={factor.ToString(CultureInfo.InvariantCulture)}");
        });
        Add("maxfps","maxfps [N|auto]","caps the frame rate at N frames a second (Engine.MaxFps; 0 = uncapped) over the Frame Rate Limit and the background throttle: rules that depend on the frame rate, such as the keys' override over a busy leader (camera.md 4d.1), checked at a chosen rate; auto drops the override and paces the run as a normal launch (the limit, 30 fps minimized: feature-ideas.md \"Frame rate limit and background throttle\"), check runs included; no argument answers the state",RunMaxFpsCommand);
        Add("camera","camera heading DEG|toward TAG",
            "turns the chase or combat camera to look along game heading DEG (0 = +Y, 90 = Ã¢Ë†â€™X), or from the leader towards TAG, dropping a target lock; the eye then follows by its own rules (camera.md 5e)",
            RunCameraCommand);
        Add("quit","quit","quits normally (options saved, as --quitafter) after replying",(line,reply)=>
        {
            reply.Add("quitting");
            // Quitting is deferred by 0.1 seconds so this reply is framed and sent first.
            _main.After(0.1,_main.QuitGame);
        });
        Add("launcher","launcher pick FOLDER | launcher select FOLDER | launcher install ZIP | launcher name TEXT | launcher move ID INDEX | launcher submods ID [SUB...] | launcher offered GAME [ID...] | launcher workshopstage FOLDER",
            "picks a game folder (identified, checked, listed in that game's setup), uses a folder as the open setup's Select folder… does (replies selected=False when it isn't that game),installs a mod as dropping a zip on the open Mods window does, types in the install window's name field, drops the Activated Mods row ID at INDEX among the movable rows as a drag does (a place past a requirement snaps back: installer.md \"Mod requirements\"), saves mod ID's submods SUB... as the Configure window's Save does (none turns it off; replies submods=; installer.md \"Submods and the Configure window\"), or leaves GAME's installation record as an older build that shipped only mods ID... would (only they offered) and opens the popups the launcher opens with after an update (installer.md \"The popup\"; needs --modpopup in a check run), or copies FOLDER's files over the synthetic Steam library --workshoplibrary names (a steamapps-shaped tree, its userdata/ going into the synthetic Steam folder above the library: Steam's subscription list; refused unless the library holds pelbenia-test-library.txt; the files copied get the current write time), so a probe makes Steam's download progress and finish (installer.md \"Steam Workshop\"); click launcher/NAME presses its buttons, query launcher reads it",
            RunLauncherCommand);
        Add("stay","stay","in a probe file: don't quit when it ends (no effect otherwise)",(_,reply)=>
        {
            // Outside a probe, the command succeeds but adds an "ignored" line.
            if(_probeLines!=null) _probeStay=true;
            else reply.Add("ignored: probe files only");
        });
        return commands;
    }

    // Copies FROM's files over the synthetic Steam library --workshoplibrary names,
    // overwriting and stamping them with the current write time. Only a library holding the
    // marker file is written to. FROM's userdata/ folder goes into the folder above the library.
    private int StageWorkshop(string from)
    {
        // A missing --workshoplibrary throws before any path is built. The error text becomes the
        // reply's error through RunControl.
        var dest=Path.GetFullPath(_main._args.GetValueOrDefault("workshoplibrary")
            ?? throw new InvalidOperationException("no --workshoplibrary: workshopstage writes only into a synthetic library"));
        // Without the marker file in the destination, the method throws before copying anything.
        if(!File.Exists(Path.Combine(dest,TestLibraryMarker)))
            throw new InvalidOperationException($"{dest} has no {TestLibraryMarker}: not a synthetic library, nothing written");
        if(!Directory.Exists(from)) throw new InvalidOperationException($"no folder {from}");
        // Trimming the trailing separator makes "lib/" give lib's parent rather than lib itself. A
        // root path has no parent, so the library itself is used.
        var userdata=Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(dest)) ?? dest;
        int n=0;
        foreach(var src in Directory.EnumerateFiles(from,"*",SearchOption.AllDirectories))
        {
            var rel=Path.GetRelativePath(from,src);
            // Relative paths keep their userdata prefix. "userdata/x.vdf" goes to
            // <parent>/userdata/x.vdf, while "steamapps/a" goes to <library>/steamapps/a.
            var target=Path.Combine(rel.StartsWith("userdata"+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase) ? userdata : dest,rel);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(src,target,overwrite:true);
            // Each copied file gets the current time rather than its source's write time.
            File.SetLastWriteTimeUtc(target,DateTime.UtcNow);
            n++;
        }
        ConsoleLog.Print($"workshop: staged {n} files from {from} into {dest}");
        return n;
    }

    // The object's current animation clip, read from its creature view; null while no
    // creature view shows it.
    private string? ViewClip(GameObject obj)
    {
        if(_main._area is not {} area) return null;
        // The first creature view whose core is this object and whose visual is still valid
        // supplies the clip.
        foreach(var view in area.Creatures)
            if(ReferenceEquals(view.Core,obj)&&GodotObject.IsInstanceValid(view.Visual.Visual))
                return view.Visual.Visual.CurrentAnimation;
        return null;
    }

    /// <summary>
    /// Reports whether the object's creature view carries its items at the hip, taken from the
    /// first view whose core is the object; null when no area is loaded or no view has this core.
    /// </summary>
    private bool? ViewHolstered(GameObject obj)
    {
        if(_main._area is not {} area) return null;
        foreach(var view in area.Creatures)
            if(ReferenceEquals(view.Core,obj)) return view.ItemsAtHip;
        return null;
    }
}
