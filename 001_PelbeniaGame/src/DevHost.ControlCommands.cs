/*
 * Handlers for the dev host's control-channel and console commands. Each command sits in a
 * name-keyed registry with usage and help text. Handlers parse a ControlLine and either write
 * key=value lines into a ControlReply or fail it, and some run into the game's interaction,
 * conversation and input state. PointerHoverRun works over several frames: it steps the pointer
 * across screen points until its target is hovered, then presses the mouse and finishes the reply
 * from a callback. FrameStats formats Godot performance monitors and keeps the last pipeline
 * counts so that each report shows the change since the previous one.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Pelbenia.Core.Automation;
using Pelbenia.Core.Input;
using Pelbenia.Core.World;
using Pelbenia.Core.World.Commands;
using Pelbenia.Game.Gui;
using Pelbenia.Game.Gui.Prompts;
using Pelbenia.Game.World;

namespace Pelbenia.Game;

internal sealed partial class DevHost
{
    /// <summary>
    /// Assigns through the indexer, so registering a name a second time replaces the earlier
    /// command instead of throwing.
    /// </summary>
    static void AddCommand(Dictionary<string, ControlCommand> commands, string name, string usage, string help,
        Action<ControlLine, ControlReply> run) => commands[name] = new ControlCommand(usage, help, run);

    static void HelpCommand(Dictionary<string, ControlCommand> commands, ControlReply reply)
    {
        // The ordinal sort keeps the help order the same under every culture, with uppercase names
        // before lowercase ones.
        foreach ((string _, ControlCommand command) in commands.OrderBy(c => c.Key, StringComparer.Ordinal))
            reply.Add(command.Usage + "  -- " + command.Help);
    }

    /// <summary>
    /// Runs the text without the on-screen panel. A failure goes to Fail, and empty output adds no
    /// reply line.
    /// </summary>
    void ConsoleCommand(ControlLine line, ControlReply reply)
    {
        if (line.Rest.Length == 0) throw new FormatException("usage: console CMD...");
        ConsoleResult result = ExecuteConsole(line.Rest, null, false);
        if (result.Failed)
        {
            reply.Fail(result.Text);
            return;
        }
        if (result.Text.Length > 0) reply.Add(result.Text);
    }

    void ConsoleTypeCommand(ControlLine line, ControlReply reply)
    {
        string text = line.Rest;
        bool submit = true;
        // Only "-n" alone or "-n " followed by text counts as the flag, so "-nfoo" is submitted as
        // typed. For example, "-n  say hi" becomes " say hi" after the slice and "say hi" after
        // the trim.
        if (text == "-n" || text.StartsWith("-n ", StringComparison.Ordinal))
        {
            submit = false;
            text = text[2..].TrimStart();
        }
        // An empty line with submit still on is allowed and gets submitted. Only a bare "-n" with
        // nothing after it is a usage error.
        if (text.Length == 0 && !submit) throw new FormatException("usage: consoletype [-n] LINE...");
        if (!_main._debugPanel.Visible)
            throw new InvalidOperationException("the ~ panel isn't shown (key Quoteleft opens it)");
        if (!submit)
        {
            // With -n the text is only placed in the console field with the caret at its end, and
            // nothing runs.
            _console.Text = text;
            _console.CaretColumn = text.Length;
            reply.Add("text=" + text);
            return;
        }
        // A null result adds no lines and doesn't fail the reply.
        ConsoleResult? result = SubmitConsoleLine(text);
        if (result is not null && result.Failed)
        {
            reply.Fail(result.Text);
            return;
        }
        if (result?.Text is { Length: > 0 }) reply.Add(result.Text);
    }

    void FocusCommand(ControlLine line, ControlReply reply)
    {
        ExpectArgs(line, 1, 1, "focus TAG");
        Interactable? target = FindInteractable(line.Args[0]);
        if (target == null || _main._interaction is null)
        {
            reply.Fail("focus: no interactable tagged '" + line.Args[0] + "'");
            return;
        }
        // Without a player no candidacy check is made, and whyNot stays null. A null value means
        // the target is a candidate.
        string? whyNot = _main._player is null ? null : _main._interaction.WhyNotKept(target);
        string distance = _main._player is not null
            ? System.Numerics.Vector3.Distance(target.Core.Position, _main._player.Core.Position)
                .ToString("0.00", CultureInfo.InvariantCulture)
            : "";
        // While a scan is waiting the focus is applied even to a non-candidate, and the reason is
        // reported with deferred=fade instead of failing.
        bool deferred = _main._interaction.ScanWaiting;
        if (whyNot != null && !deferred)
        {
            reply.Fail($"focus: {target.Tag} is not a targeting candidate: {whyNot} (distance={distance})");
            return;
        }
        _main._interaction.Focus(target);
        reply.Add("focused=" + _main._interaction.Focused?.Core.Tag);
        if (_main._player is not null)
        {
            reply.Add($"candidate={(whyNot == null ? 1 : 0)}");
            reply.Add("distance=" + distance);
        }
        if (deferred)
            reply.Add(whyNot == null ? "deferred=fade" : "deferred=fade why=" + whyNot);
    }

    void MoveCommand(ControlLine line, ControlReply reply)
    {
        ExpectArgs(line, 2, 2, "move X Y");
        float x = ParseFloat(line.Args[0], "X");
        float y = ParseFloat(line.Args[1], "Y");
        // MoveLeaderTo returns null on success or an error text. On failure the text gets a hint
        // built from the prompts that are open.
        string? error = MoveLeaderTo(x, y, false);
        if (error != null)
        {
            reply.Fail(error + PromptText.FailureHint(OpenPrompts.List()));
            return;
        }
        // The player position is read after MoveLeaderTo has returned.
        reply.Add("from=" + ControlQueries.Format(_main._player.Position));
        // Invariant formatting keeps '.' as the separator, so 3.456,7 is written as to=3.46,7.00.
        reply.Add(string.Create(CultureInfo.InvariantCulture, $"to={x:0.00},{y:0.00}"));
    }

    void ReplyCommand(ControlLine line, ControlReply reply)
    {
        // The selector is parsed before the conversation check, so a malformed selector throws
        // even when no conversation is running.
        ReplySelector selector = ReplySelector.Parse(line.Rest);
        Conversation? conversation = _main._area?.World.Conversation;
        if (!ControlQueries.RepliesWaiting(conversation))
        {
            reply.Fail($"no reply list waiting (conversation {ControlQueries.Summary(conversation)}, speaking {conversation?.IsSpeaking ?? false})");
            return;
        }
        ReplyPick pick = selector.Resolve(conversation, null);
        if (!pick.Ok)
        {
            ConsoleLog.Print("reply: " + pick.Error);
            // The list of shown replies is appended only when the error doesn't already contain
            // one.
            reply.Fail(pick.Error.Contains("shown:")
                ? pick.Error
                : pick.Error + "; shown: " + ReplySelector.Describe(conversation!.Replies));
            return;
        }
        // Position is zero-based and shown one-based, so the first reply reads "picked 1".
        ConsoleLog.Print($"reply: picked {pick.Position + 1} R{pick.Reply.Index} \"{ReplySelector.OneLine(pick.Reply.Text)}\" by {selector} ({conversation!.ResRef} E{conversation.Entry?.Index})");
        reply.Add($"picked={pick.Position + 1}");
        reply.Add($"dlg=R{pick.Reply.Index}");
        reply.Add("text=" + ReplySelector.OneLine(pick.Reply.Text));
        // The reply lines are added before the choice is applied.
        conversation.Choose(pick.Position, "the control channel");
    }

    void SkipCommand(ControlLine line, ControlReply reply)
    {
        Conversation? conversation = _main._area?.World.Conversation;
        if (conversation is null || conversation.Ended)
        {
            reply.Fail("no conversation");
            return;
        }
        conversation.SkipSpeech(true, "the control channel");
    }

    void AutoDismissCommand(ControlLine line, ControlReply reply)
    {
        ExpectArgs(line, 0, 1, "autodismiss [on|off|summary|tutorial]");
        if (line.Args.Count == 1)
        {
            string mode = line.Args[0].ToLowerInvariant();
            if (mode is not ("on" or "off" or "summary" or "tutorial"))
                throw new FormatException("usage: autodismiss [on|off|summary|tutorial]");
            // "on" sets both flags, "off" clears both, and "summary" or "tutorial" sets only that
            // one. Both flags are reported afterwards even when no argument was given.
            SetAutoDismiss(mode is "on" or "summary", mode is "on" or "tutorial");
        }
        reply.Add($"autodismiss_summary={(_main._autoDismissSummary ? 1 : 0)}");
        reply.Add($"autodismiss_tutorial={(_main._autoDismissTutorial ? 1 : 0)}");
    }

    static string InputConsoleCommand(ConsoleCall call)
    {
        // Throws when no InputMode instance exists. With no argument the command only reports the
        // current mode.
        InputMode input = InputMode.Instance ?? throw new ConsoleException("input: no input node");
        if (call.Has(0))
        {
            input.Force(call.Arg(0).ToLowerInvariant() switch
            {
                "pad" => InputModeKind.Pad,
                "mouse" => InputModeKind.MouseKeyboard,
                _ => throw call.Usage(),
            });
        }
        return $"input: {input.Mode}";
    }

    static string PadConsoleCommand(ConsoleCall call)
    {
        string name = call.Arg(0).ToLowerInvariant();
        if (name is "lt" or "rt")
        {
            // A trigger gets a full pull (1) followed at once by a release (0), both sent as
            // device 15.
            foreach (float value in new[] { 1f, 0f })
                Godot.Input.ParseInputEvent(new InputEventJoypadMotion
                {
                    Axis = name == "lt" ? JoyAxis.TriggerLeft : JoyAxis.TriggerRight,
                    AxisValue = value,
                    Device = 15,
                });
            return "pad: " + name;
        }
        // Unknown names throw the usage error. Known buttons are pressed and then released on the
        // same device as the triggers.
        JoyButton button = VirtualPadButton(name) ?? throw call.Usage();
        foreach (bool pressed in new[] { true, false })
            SendVirtualPadButton(button, pressed, 15);
        return "pad: " + name;
    }

    static string PadHintsConsoleCommand(ConsoleCall call) => OriginalPadHints.Describe();

    /// <summary>
    /// The state of one hover attempt, advanced by Poll once per frame until it fails the reply or
    /// hands off to the mouse press.
    /// </summary>
    sealed class PointerHoverRun
    {
        public GameWorld TargetWorld = null!;
        public string Name = null!;
        public DevHost Host = null!;
        public string Label = null!;
        public int Frames;
        public List<(Vector2, PickLayer)> Points = null!;
        public int Index;
        public int AtPoint;
        public InteractionController Interaction = null!;
        public Interactable Target = null!;
        public List<string> Tried = null!;
        public ControlReply Reply = null!;
        public string Buttons = null!;
        public float Hold;

        /// <summary>
        /// Looks the object up by Name, then takes the interactable of its picked object first and
        /// falls back to the object's own. Throws when neither exists.
        /// </summary>
        public Interactable ResolveTarget()
        {
            GameObject found = ControlQueries.Find(TargetWorld, Name)
                ?? throw new InvalidOperationException("no object '" + Name + "'");
            return Host._main._area.Loader.InteractableFor(WorldPick.PickedObject(found))
                ?? Host._main._area.Loader.InteractableFor(found)
                ?? throw new InvalidOperationException(Label + " has nothing to point at (no interactable: a static object, or not drawn)");
        }

        public void Poll(double delta)
        {
            Frames++;
            Vector2 point = Points[Index].Item1;
            AtPoint++;
            // Waits at least two frames at each point. From then on it checks the hover once the
            // mouse is within 0.5 px of the point, or by the fourth frame at most.
            if (AtPoint < 2 || (Interaction.MousePosition.DistanceTo(point) > 0.5f && AtPoint < 4)) return;
            if (!ReferenceEquals(Interaction.Hovered, Target))
            {
                Interactable? hovered = Interaction.Hovered;
                Tried.Add(string.Create(CultureInfo.InvariantCulture,
                    $"{point.X:0},{point.Y:0}:{(hovered == null ? "nothing" : hovered.Tag)}{(Interaction.HoverLayer != PickLayer.None ? "@" + Interaction.HoverLayer : "")}"));
                // Frames counts across every point tried. After WorldPointerFrames the reply fails
                // and lists the last eight tries.
                if (Frames >= WorldPointerFrames)
                {
                    Reply.Fail(Label + " wasn't hovered at any point tried (point:hovered@layer: "
                        + string.Join(", ", Tried.TakeLast(8)) + ")");
                    return;
                }
                // After the last point, the index wraps to 0, and the target is resolved again and
                // rechecked with PointerPoints, which returns a reason when the target can't be
                // pointed at.
                if (++Index >= Points.Count)
                {
                    Index = 0;
                    try
                    {
                        Target = ResolveTarget();
                    }
                    catch (InvalidOperationException e)
                    {
                        Reply.Fail(e.Message);
                        return;
                    }
                    string? why = Interaction.PointerPoints(Target, Points);
                    if (why != null)
                    {
                        Reply.Fail(Label + " is " + why);
                        return;
                    }
                }
                // The next point starts with a fresh frame count.
                MovePointer(Points[Index].Item1);
                AtPoint = 0;
                return;
            }
            // On success, clearing Poll stops further frames, and tries is the one-based index of
            // the point that hovered.
            Reply.Poll = null;
            Reply.Add("object=" + Label);
            Reply.Add(string.Create(CultureInfo.InvariantCulture, $"point={point.X:0},{point.Y:0}"));
            Reply.Add("layer=" + Interaction.HoverLayer.ToString().ToLowerInvariant());
            Reply.Add("hovered=" + Target.Tag);
            Reply.Add("reticle=" + (Interaction.ShownHoverReticle?.Tag ?? "none"));
            Reply.Add($"cursor={Interaction.Cursor}");
            Reply.Add($"tries={Index + 1}");
            // PressMouse reports through Finish, which adds the press summary and completes the
            // reply.
            Host.PressMouse(Buttons, Hold, point, false, Finish, null);
        }

        void Finish(string summary)
        {
            Reply.Add(summary);
            Reply.Finish();
        }
    }

    /// <summary>
    /// Holds the monitors and viewport that Describe reads, plus the last pipeline counts.
    /// </summary>
    sealed class FrameStats
    {
        public Performance.Monitor[] PipelineMonitors = [];
        public double[] LastPipelines = [];
        public Rid Viewport;

        /// <summary>
        /// Each monitor's delta is its current value minus the stored one, and the stored value is
        /// then replaced; for example, 12 after 10 gives 2. The format reads indices 0 to 4, so
        /// five monitors are expected, in the order named in the text.
        /// </summary>
        string PipelineDelta()
        {
            double[] delta = new double[PipelineMonitors.Length];
            for (int i = 0; i < PipelineMonitors.Length; i++)
            {
                double value = Performance.GetMonitor(PipelineMonitors[i]);
                delta[i] = value - LastPipelines[i];
                LastPipelines[i] = value;
            }
            return $"pipelines canvas {delta[0]} mesh {delta[1]} surface {delta[2]} draw {delta[3]} specialization {delta[4]}";
        }

        /// <summary>
        /// Process and physics times come in seconds and are scaled to milliseconds. Render CPU is
        /// the viewport's measured time plus frame setup. Each call also moves the pipeline
        /// baseline forward.
        /// </summary>
        public string Describe() =>
            $"[godot process {Performance.GetMonitor(Performance.Monitor.TimeProcess) * 1000d:0.0} physics {Performance.GetMonitor(Performance.Monitor.TimePhysicsProcess) * 1000d:0.0} "
            + $"render cpu {RenderingServer.ViewportGetMeasuredRenderTimeCpu(Viewport) + RenderingServer.GetFrameSetupTimeCpu():0.0} gpu {RenderingServer.ViewportGetMeasuredRenderTimeGpu(Viewport):0.0} ms, "
            + $"objects {Performance.GetMonitor(Performance.Monitor.ObjectCount)}, draws {Performance.GetMonitor(Performance.Monitor.RenderTotalDrawCallsInFrame)}, {PipelineDelta()}]";
    }
}
