using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Pelbenia.Core.Automation;
using Pelbenia.Core.Diagnostics;
using Pelbenia.Core.World;
using Pelbenia.Core.World.Commands;
using Pelbenia.Game.Automation;
using Pelbenia.Game.Gui;
using Pelbenia.Game.Gui.Prompts;
using Pelbenia.Game.Ui.Components;
using Godot;
namespace Pelbenia.Game;

/// <summary>
/// The game's developer host: the in-game debug console panel, the lookup of interface
/// controls and world objects that the control socket's pointer commands press or query,
/// and the profiler's per-frame samples.
/// </summary>
internal sealed partial class DevHost
{
    public DevHost(Main main)
    {
        _main = main;
    }

    internal WorldControlState ControlState { get; } = new();

    /// <summary>
    /// Every named control under the scene root, paired with its path and whether it and its
    /// canvas layer are shown. Higher canvas layers come first; within a layer, later tree
    /// order (drawn on top) comes first. Game views and 3D nodes are not walked.
    /// </summary>
    private List<UiControlEntry<Control>> UiControlsTopmostFirst()
    {
        var found = new List<(UiControlEntry<Control> Entry, int Layer, int Order)>();
        var path = new List<string>();
        foreach (var child in _main.GetTree().Root.GetChildren(true))
        {
            Walk(child, 0, true);
        }

        // Sort by canvas layer, highest first, then by walk order, latest first. Order is a
        // pre-order index, so a child or later sibling outranks what it is drawn over. For
        // example, layer 2 order 5 comes before layer 2 order 3, which comes before layer 0 order
        // 9.
        found.Sort((a, b) => a.Layer != b.Layer ? b.Layer.CompareTo(a.Layer) : b.Order.CompareTo(a.Order));
        return found.Select(f => f.Entry).ToList();

        void Walk(Node node, int layer, bool layerShown)
        {
            // The walk stops here: nothing below a game view or a 3D node is listed.
            if (node is GuiView or VisualInstance3D)
            {
                return;
            }

            if (node is CanvasLayer canvasLayer)
            {
                layer = canvasLayer.Layer;
                // Visibility is ANDed down the tree, so a hidden outer canvas layer hides every
                // nested layer, whatever those layers' own flags say.
                layerShown = layerShown && canvasLayer.Visible;
            }

            var nodeName = node.Name.ToString();
            path.Add(nodeName);
            // Generated "@" names are left out of the list, but the walk still descends into them,
            // so their named children are found. The "@" segment stays in their path.
            if (node is Control control && !nodeName.StartsWith('@'))
            {
                // found.Count at the moment of adding is the pre-order position used as the Order
                // tiebreak. Shown needs both the canvas layer chain and the control itself to be
                // visible.
                found.Add((new UiControlEntry<Control>(path.ToArray(), layerShown && control.IsVisibleInTree(), control), layer, found.Count));
            }

            foreach (var child in node.GetChildren(true))
            {
                Walk(child, layer, layerShown);
            }

            // path is one shared stack for the whole walk. Popping after the children keeps it
            // equal to the current node's ancestry.
            path.RemoveAt(path.Count - 1);
        }
    }

    private (UiControlEntry<Control> Entry, int Matches) FindUiControl(UiControlName name, bool allowHidden)
    {
        // Pick returns null when nothing fits, and its error text becomes the exception message.
        var entry = UiControlLookup.Pick(name, UiControlsTopmostFirst(), allowHidden, out var matches, out var error)
            ?? throw new InvalidOperationException(error);
        return (entry, matches);
    }

    /// <summary>The control's name path through its control ancestors, without generated (@) names.</summary>
    private static string UiDisplayPath(Control control)
    {
        var names = new List<string> { control.Name.ToString() };
        var parent = control.GetParent();
        // The climb stops at the first ancestor that is not a Control, such as a canvas layer or
        // the root.
        while (parent is Control ancestor)
        {
            names.Add(ancestor.Name.ToString());
            parent = parent.GetParent();
        }

        names.Reverse();
        // Generated names are dropped only after the chain is collected, so a named child of an
        // "@" container still shows its named ancestors.
        return string.Join("/", names.Where(n => !n.StartsWith('@')));
    }

    /// <summary>
    /// The screen rectangle of a control, or of the part its name selects, cut down by every
    /// clipping ancestor. The error names why there is nothing to press.
    /// </summary>
    private static (ScreenRect Rect, string Error) UiPartRect(Control control, IReadOnlyList<(string Name, int Index)> parts)
    {
        // This check comes first. A freed control must not be touched, and a hidden one has
        // nothing to press.
        if (!GodotObject.IsInstanceValid(control) || !control.IsVisibleInTree())
        {
            return (default, "gone (hidden or freed)");
        }

        var owner = control;
        var local = new Rect2(Vector2.Zero, control.Size);
        foreach (var (part, index) in parts)
        {
            if (owner is not IUiProbeParts probe)
            {
                return (default, $"without parts ({owner.Name} has none)");
            }

            if (probe.ProbePart(part, index) is not { } found)
            {
                var known = probe.ProbeParts;
                return (default, $"without {part}:{index} shown (parts: {(known is { Length: > 0 } ? known : "none")})");
            }

            (owner, local) = found;
            if (!owner.IsVisibleInTree())
            {
                return (default, $"without {part}:{index} shown (hidden)");
            }
        }

        var transform = owner.GetGlobalTransformWithCanvas();
        var start = transform * local.Position;
        var end = transform * local.End;
        // Min and Abs keep the width and height non-negative even when the canvas transform
        // mirrors an axis.
        var rect = new ScreenRect(Mathf.Min(start.X, end.X), Mathf.Min(start.Y, end.Y), Mathf.Abs(end.X - start.X), Mathf.Abs(end.Y - start.Y));
        var parent = owner.GetParent();
        while (parent is Control ancestor)
        {
            if (ancestor.ClipContents)
            {
                var clip = ControlScreenRect(ancestor);
                var left = Mathf.Max(rect.X, clip.X);
                var top = Mathf.Max(rect.Y, clip.Y);
                var right = Mathf.Min(rect.X + rect.Width, clip.X + clip.Width);
                var bottom = Mathf.Min(rect.Y + rect.Height, clip.Y + clip.Height);
                // An overlap under one pixel on either axis counts as fully clipped, so the point
                // is never placed on a sliver.
                if (right - left < 1f || bottom - top < 1f)
                {
                    return (default, $"clipped by {ancestor.Name} (scrolled out of view)");
                }

                // The rect is narrowed by each clipping ancestor in turn, from nearest to
                // outermost.
                rect = new ScreenRect(left, top, right - left, bottom - top);
            }

            parent = parent.GetParent();
        }

        return (rect, null);
    }

    private static bool UiDisabled(Control control)
    {
        return control is BaseButton { Disabled: true } || control is UiButton { Disabled: true };
    }

    private void ClickUiControl(string spec, string buttons, float hold, ControlReply reply)
    {
        var name = UiControlName.Parse(spec);
        var (entry, matches) = FindUiControl(name, false);
        var control = entry.Control;
        var label = "ui/" + UiDisplayPath(control) + UiControlName.PartsText(name.Parts);
        ClickAt(label, () => UiPartRect(control, name.Parts), () => UiDisabled(control), matches, buttons, hold, reply);
    }

    private (Vector2 Point, string Label) UiDragPoint(string spec)
    {
        var name = UiControlName.Parse(spec);
        var control = FindUiControl(name, false).Entry.Control;
        var (rect, error) = UiPartRect(control, name.Parts);
        var label = "ui/" + UiDisplayPath(control) + UiControlName.PartsText(name.Parts);
        if (error is not null)
        {
            throw new InvalidOperationException("control " + label + " is " + error);
        }

        var size = _main.GetViewport().GetVisibleRect().Size;
        var (x, y) = GuiControlLookup.ClickPoint(rect, size.X, size.Y, out var miss)
            ?? throw new InvalidOperationException("control " + label + " is " + miss);
        return (new Vector2(x, y), label);
    }

    private void QueryUiControl(string spec, ControlReply reply)
    {
        var name = UiControlName.Parse(spec);
        var (entry, matches) = FindUiControl(name, true);
        var control = entry.Control;
        reply.Add("control=ui/" + UiDisplayPath(control) + UiControlName.PartsText(name.Parts));
        var (rect, error) = UiPartRect(control, name.Parts);
        reply.Add(error is null ? $"rect={rect}" : "rect=none (" + error + ")");
        reply.Add($"shown={(entry.Shown ? 1 : 0)}");
        reply.Add($"disabled={(UiDisabled(control) ? 1 : 0)}");
        reply.Add($"matches={matches}");
        reply.Add("parts=" + (control is IUiProbeParts probe && probe.ProbeParts.Length > 0 ? probe.ProbeParts : "none"));
        var text = control switch
        {
            UiText uiText => uiText.Text,
            UiButton button => button.Label,
            Label plain => plain.Text,
            _ => null
        };
        if (text is not null)
        {
            reply.Add("text=" + text.Replace("\n", "\\n"));
        }
    }

    /// <summary>
    /// List the shown controls: under a path filter, those whose path holds the filter's
    /// names in order; without one, only pressable controls and those with parts.
    /// </summary>
    private void QueryUiControls(string spec, ControlReply reply)
    {
        // "ui/".Length - 1 is 2, so the slice keeps the leading slash and Trim removes it.
        // "ui/menu/ok" gives "menu/ok", while "ui" or "ui/" give an empty filter.
        var filter = spec.Length <= "ui/".Length - 1 ? "" : spec[("ui/".Length - 1)..].Trim('/');
        string[] steps = filter.Length == 0 ? [] : filter.Split('/');
        var count = 0;
        foreach (var entry in UiControlsTopmostFirst())
        {
            if (!entry.Shown)
            {
                continue;
            }

            if (steps.Length > 0)
            {
                var matched = 0;
                foreach (var segment in entry.Path)
                {
                    // The filter steps must appear in order within the path but may have gaps, and
                    // case is ignored. "menu/ok" matches Root/Menu/Box/Ok.
                    if (matched < steps.Length && segment.Equals(steps[matched], StringComparison.OrdinalIgnoreCase))
                    {
                        matched++;
                    }
                }

                if (matched < steps.Length)
                {
                    continue;
                }
            }
            else if (entry.Control is not (IUiProbeParts or UiButton or BaseButton))
            {
                continue;
            }

            var parts = entry.Control is IUiProbeParts probe && probe.ProbeParts.Length > 0 ? " parts=" + probe.ProbeParts : "";
            // count numbers only the listed entries, so indices are dense from 0 even when entries
            // are skipped.
            reply.Add($"control.{count++}={UiDisplayPath(entry.Control)} rect={ControlScreenRect(entry.Control)}{parts}");
        }

        reply.Add($"controls={count}");
    }

    /// <summary>
    /// Move the pointer onto a located control and press it once its click point holds
    /// still (or after 30 frames); the reply names the rect, the point, and what was hit.
    /// </summary>
    private void ClickAt(string label, Func<(ScreenRect Rect, string Error)> locate, Func<bool> disabled, int matches, string buttons, float hold, ControlReply reply)
    {
        var size = _main.GetViewport().GetVisibleRect().Size;
        // The control is located again on every frame, because layout or an animation may move it
        // or remove it between frames.
        var (rect, error) = locate();
        if (error is not null)
        {
            throw new InvalidOperationException("control " + label + " is " + error);
        }

        var (x, y) = GuiControlLookup.ClickPoint(rect, size.X, size.Y, out error)
            ?? throw new InvalidOperationException("control " + label + " is " + error);
        var point = new Vector2(x, y);
        MovePointer(point);
        var frames = 0;
        // From here the reply completes over later frames. Poll runs once per frame until it is
        // cleared or the reply fails.
        reply.Async = true;
        reply.Poll = _ =>
        {
            frames++;
            (rect, error) = locate();
            if (error is not null)
            {
                reply.Fail($"control {label} went away before the press ({error})");
                return;
            }

            if (GuiControlLookup.ClickPoint(rect, size.X, size.Y, out var miss) is not { } next)
            {
                reply.Fail("control " + label + " is " + miss);
                return;
            }

            var moved = new Vector2(next.Item1, next.Item2);
            // The pointer follows the click point while it moves more than half a pixel. After 30
            // frames it presses at the last point anyway, so a control that keeps moving still
            // gets a result.
            if (moved.DistanceTo(point) > 0.5f && frames < 30)
            {
                point = moved;
                MovePointer(point);
                return;
            }

            // Poll is cleared before the press starts, so the press sequence is not begun a second
            // time on the next frame.
            reply.Poll = null;
            reply.Add("control=" + label);
            reply.Add($"rect={rect}");
            reply.Add(string.Create(CultureInfo.InvariantCulture, $"point={point.X:0},{point.Y:0}"));
            reply.Add($"disabled={(disabled() ? 1 : 0)}");
            reply.Add($"matches={matches}");
            // The hover is read before the press, so the reply shows what the press landed on.
            reply.Add("hit=" + DescribeHit(_main.GetViewport().GuiGetHoveredControl()));
            // The reply finishes only once the press-and-hold completes, and the summary is added
            // last.
            PressMouse(buttons, hold, point, false, summary =>
            {
                reply.Add(summary);
                reply.Finish();
            });
        };
    }

    /// <summary>
    /// Click a named world object: find its pointer points, move the pointer there with one
    /// motion event per frame, and press once the view reports the object under the cursor.
    /// The reply names what was pressed, or why no point worked.
    /// </summary>
    private void ClickWorldObject(string name, string buttons, float hold, ControlReply reply)
    {
        // Both a loaded world and a live interaction view are required, and either one missing is
        // reported the same way.
        var world = _main._area?.World ?? throw new InvalidOperationException("no module loaded");
        if (_main._interaction is not { } interaction || !GodotObject.IsInstanceValid(interaction))
        {
            throw new InvalidOperationException("no module loaded");
        }

        var label = WorldObjectPrefix + name;
        if (interaction.InputBlocked)
        {
            throw new InvalidOperationException($"{label}: the world takes no pointer now (a conversation, menu or movie blocks it)");
        }

        var target = FindInteractable(name)
            ?? throw new InvalidOperationException($"{label}: no interactable tagged '{name}'");
        var points = new List<(Vector2 Point, PickLayer Layer)>();
        var error = interaction.PointerPoints(target, points);
        if (error is not null)
        {
            throw new InvalidOperationException($"{label} is {error}");
        }

        var index = 0;
        var frames = 0;
        var atPoint = 0;
        var tried = new List<string>();
        // The pointer moves to the first candidate at once, and the per-frame poll takes over from
        // there.
        MovePointer(points[0].Point);
        reply.Async = true;
        reply.Poll = _ =>
        {
            frames++;
            // both ends are re-tested every frame: the animation may move either one
            if (interaction.PointerPoints(target, points) is { } lost)
            {
                reply.Fail($"{label} went away before the press ({lost})");
                return;
            }

            var point = points[index];
            // The pointer is moved again while the cursor is more than half a pixel off. After 30
            // frames this happens only if the point was never pressed at (atPoint is 0), so a
            // point is always reached once before it is tried.
            if (point.Point.DistanceTo(interaction.MousePosition) > 0.5f && (frames < 30 || atPoint == 0))
            {
                // Moving resets the streak of presses at this point.
                atPoint = 0;
                MovePointer(point.Point); // one motion event, next frame
                return;
            }

            // atPoint counts how many consecutive frames a press has been tried at the current
            // point. The press goes ahead once the world pick at the point answers with the target.
            atPoint++;
            switch (ReferenceEquals(interaction.WorldPickAt(point.Point).Hovered, target))
            {
                case true:
                    reply.Poll = null;
                    reply.Add($"object={label}");
                    reply.Add(string.Create(CultureInfo.InvariantCulture, $"point={point.Point.X:0},{point.Point.Y:0}"));
                    PressMouse(buttons, hold, point.Point, false, _ =>
                    {
                        reply.Add(point.Layer == PickLayer.Fallback ? "pressed=fallback" : $"pressed={target.Tag}");
                        reply.Finish();
                    });
                    break;
                case false:
                    // Ray points are recorded by position and fallback points by the word
                    // "fallback". This is what the flicker test and the failure messages compare.
                    tried.Add(point.Layer == PickLayer.Ray ? point.Point.ToString() : "fallback");
                    // A point not answered moves on to the next candidate, and the press fails once
                    // every candidate has been tried.
                    if (++index == points.Count)
                    {
                        // a flicker alternates between the same two points
                        var flicker = tried.Count >= 4 && tried[0] == tried[2] && tried[1] == tried[3];
                        reply.Fail(flicker
                            ? $"{label} is flickering under the pointer at {tried[0]} and {tried[1]}"
                            : $"{label} has no toolhit under the pointer at {string.Join(" and ", tried)}");
                        break;
                    }

                    MovePointer(points[index].Point);
                    break;
            }
        };
    }

    /// <summary>The console nodes whose font size follows the viewport height.</summary>
    private Control[] _consoleFontSized = [];
    private readonly List<string> _consoleHistory = [];
    internal bool ConsoleFocused => _console?.HasFocus() ?? false;

    /// <summary>With the profiler on: its lines go to the game's console, the viewport measures its render
    /// times, and the GPU time, CPU time and draw-call series are registered.</summary>
    internal void StartProfiler()
    {
        if (!Profiler.Enabled)
        {
            return;
        }

        Profiler.Output = ConsoleLog.Print;
        _profileViewport = _main.GetViewport().GetViewportRid();
        RenderingServer.ViewportSetMeasureRenderTime(_profileViewport, true);
        _profileGpu = Profiler.AddSeries("gpu");
        _profileCpu = Profiler.AddSeries("cpu");
        _profileDraws = Profiler.AddSeries("draws");
        Profiler.EngineStats = new FrameStats
        {
            Viewport = _profileViewport, LastPipelines = new double[5],
            PipelineMonitors =
            [
                Performance.Monitor.PipelineCompilationsCanvas, Performance.Monitor.PipelineCompilationsMesh,
                Performance.Monitor.PipelineCompilationsSurface, Performance.Monitor.PipelineCompilationsDraw,
                Performance.Monitor.PipelineCompilationsSpecialization,
            ],
        }.Describe;
    }

    /// <summary>Feeds the profiler's GPU time, CPU time and draw-call series.</summary>
    internal void SampleProfilerSeries()
    {
        // A negative series id means the profiler series were never registered, so there is
        // nothing to sample into.
        if (!Profiler.Enabled || _profileGpu < 0)
        {
            return;
        }

        Profiler.Sample(_profileGpu, RenderingServer.ViewportGetMeasuredRenderTimeGpu(_profileViewport));
        // The CPU sample is the viewport's render time plus the frame setup time, not the render
        // time alone.
        Profiler.Sample(_profileCpu, RenderingServer.ViewportGetMeasuredRenderTimeCpu(_profileViewport) + RenderingServer.GetFrameSetupTimeCpu());
        Profiler.Sample(_profileDraws, Performance.GetMonitor(Performance.Monitor.RenderTotalDrawCallsInFrame));
    }

    internal void BuildConsole(Node parent)
    {
        var font = new SystemFont { FontNames = ["Cascadia Mono", "Consolas", "DejaVu Sans Mono", "Liberation Mono", "Menlo", "monospace"] };
        // One font for the whole panel so widths agree: in a proportional font "> "
        // measures wider than one column and the padding count runs a step past the line.
        var panel = new StyleBoxFlat { BgColor = new Color(0, 0, 0, 0.75f) };
        panel.SetContentMarginAll(4);
        panel.ContentMarginLeft = panel.ContentMarginRight = 8;
        _main._debugPanel = new PanelContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        _main._debugPanel.AddThemeStyleboxOverride("panel", panel);
        _main._debugPanel.AnchorLeft = 0;
        _main._debugPanel.AnchorRight = 1;
        parent.AddChild(_main._debugPanel);
        var stripes = new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        stripes.AddThemeConstantOverride("separation", 2);
        _main._debugPanel.AddChild(stripes);
        _consoleLog = new RichTextLabel
        {
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            ScrollActive = true,
            ScrollFollowing = true,
            SelectionEnabled = true,
            Visible = false,
            MouseFilter = Control.MouseFilterEnum.Pass,
            FocusMode = Control.FocusModeEnum.None
        };
        _consoleLog.AddThemeFontOverride("normal_font", font);
        _consoleLog.AddThemeColorOverride("default_color", ConsoleTextColor);
        _consoleLog.AddThemeStyleboxOverride("normal", new StyleBoxEmpty());
        _consoleLog.AddThemeStyleboxOverride("focus", new StyleBoxEmpty());
        // Resizing the log calls the fit again, so content changes keep the height in step.
        _consoleLog.Resized += FitConsoleLog;
        stripes.AddChild(_consoleLog);
        var prompt = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        prompt.AddThemeConstantOverride("separation", 0);
        stripes.AddChild(prompt);
        var promptGlyph = new Label { Text = "> ", MouseFilter = Control.MouseFilterEnum.Ignore };
        promptGlyph.AddThemeFontOverride("font", font);
        promptGlyph.AddThemeColorOverride("font_color", ConsoleTextColor);
        prompt.AddChild(promptGlyph);
        _console = new LineEdit { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, ContextMenuEnabled = false, KeepEditingOnTextSubmit = true };
        _console.AddThemeFontOverride("font", font);
        _console.AddThemeColorOverride("font_color", ConsoleTextColor);
        foreach (var box in new[] { "normal", "focus", "read_only" })
        {
            _console.AddThemeStyleboxOverride(box, new StyleBoxEmpty()); // one panel, one frame
        }

        _console.TextSubmitted += line => SubmitConsoleLine(line);
        // TextFocus is set only while the line edit has focus. Typing into the console then does
        // not also count as held game input.
        _console.FocusEntered += () => HeldInput.TextFocus = true;
        _console.FocusExited += () => HeldInput.TextFocus = false;
        prompt.AddChild(_console);
        _consoleFontSized = [_consoleLog, promptGlyph, _console];
        _main.GetViewport().SizeChanged += SizeConsoleFont;
        SizeConsoleFont();
    }

    /// <summary>
    /// Every console node overrides to one font size, taken from the viewport height, so
    /// the rows line up.
    /// </summary>
    private void SizeConsoleFont()
    {
        // The size is about one sixty-sixth of the viewport height, clamped to 13–20. For example,
        // 1080 gives 16, 720 gives 10 which rises to 13, and 1440 gives 21 which falls to 20.
        var size = Math.Clamp((int)(_main.GetViewport().GetVisibleRect().Size.Y / 66f), 13, 20);
        foreach (var node in _consoleFontSized)
        {
            node.AddThemeFontSizeOverride(node is RichTextLabel ? "normal_font_size" : "font_size", size);
        }

        // The fit is deferred so it runs after layout has applied the new font size; measuring now
        // would read the old content height.
        Callable.From(FitConsoleLog).CallDeferred();
    }

    /// <summary>
    /// Run one line typed into the panel: an empty line only echoes the prompt. In a
    /// mini-game the panel gives its focus back afterwards.
    /// </summary>
    private Core.World.Commands.ConsoleResult SubmitConsoleLine(string line)
    {
        // The input is cleared before the command runs, so output or focus changes made by the
        // command see an empty line.
        _console.Clear();
        line = line.Trim();
        RememberConsoleLine(line);
        Core.World.Commands.ConsoleResult result = null;
        if (line.Length == 0)
        {
            AppendConsoleLines("> ", false);
        }
        else
        {
            result = RunPanelConsole(line);
        }

        ScrollConsoleToEnd();
        if (_main.InMiniGame)
        {
            // Releasing focus in a mini-game hands input back to the game once the line has run.
            _console.ReleaseFocus();
        }

        return result;
    }

    /// <summary>
    /// Append lines to the log: past ConsoleLinesMax the backlog is cut to ConsoleLinesKept
    /// and the log re-printed; otherwise only the new tail is added.
    /// </summary>
    private void AppendConsoleLines(string text, bool error)
    {
        // The count is taken before appending, so the untrimmed path adds only the new lines.
        var before = _consoleLines.Count;
        var trimmed = false;
        foreach (var line in text.Split('\n'))
        {
            _consoleLines.Add((line.TrimEnd('\r'), error));
        }

        if (_consoleLines.Count > ConsoleLinesMax)
        {
            // The backlog is cut down to ConsoleLinesKept rather than to ConsoleLinesMax. This
            // leaves room, so the following appends do not each cause a full re-print.
            _consoleLines.RemoveRange(0, _consoleLines.Count - ConsoleLinesKept);
            trimmed = true;
        }

        if (trimmed)
        {
            _consoleLog.Clear();
            for (var i = 0; i < _consoleLines.Count; i++)
            {
                AddConsoleLogLine(i, _consoleLines[i].Text, _consoleLines[i].Error);
            }
        }
        else
        {
            for (var i = before; i < _consoleLines.Count; i++)
            {
                AddConsoleLogLine(i, _consoleLines[i].Text, _consoleLines[i].Error);
            }
        }

        _consoleLog.Visible = true;
        Callable.From(FitConsoleLog).CallDeferred();
    }

    private void AddConsoleLogLine(int index, string text, bool error)
    {
        // A newline goes only between lines, so line 0 never starts with a blank. The re-print
        // relies on indices starting at 0.
        if (index > 0)
        {
            _consoleLog.Newline();
        }

        if (error)
        {
            // This push is matched by the Pop below under the same condition, so the colour stays
            // on the error line only.
            _consoleLog.PushColor(ConsoleErrorColor);
        }

        _consoleLog.AddText(text);
        if (error)
        {
            _consoleLog.Pop();
        }
    }

    /// <summary>
    /// The log grows with its content until ConsoleLogMaxHeight of the viewport, then
    /// scrolls; the panel stays anchored to the top edge and grows downward.
    /// </summary>
    private void FitConsoleLog()
    {
        if (!_consoleLog.Visible)
        {
            return;
        }

        var cap = _main.GetViewport().GetVisibleRect().Size.Y * ConsoleLogMaxHeight;
        var wanted = Mathf.Min(_consoleLog.GetContentHeight(), cap);
        // The minimum size is set only when it changes. Setting it triggers Resized, which calls
        // this method again; the comparison ends that loop.
        if (!Mathf.IsEqualApprox(_consoleLog.CustomMinimumSize.Y, wanted))
        {
            _consoleLog.CustomMinimumSize = new Vector2(0, wanted);
            // OffsetBottom is reset because the new minimum size would otherwise be applied as a
            // shift away from the top edge.
            _main._debugPanel.OffsetBottom = 0; // anchored both sides: grow downward from the top
        }
    }

    private void ScrollConsoleToEnd()
    {
        // once the sized-to-content height has landed: at first draw the range is not known yet
        Callable.From(() =>
        {
            FitConsoleLog();
            var bar = _consoleLog.GetVScrollBar();
            // The scroll happens inside the same deferred call as the fit, so MaxValue already
            // reflects the new height.
            bar.Value = bar.MaxValue;
        }).CallDeferred();
    }

    /// <summary>The log's backlog (text plus error flag), so a trim can re-print from here.</summary>
    private readonly List<(string Text, bool Error)> _consoleLines = [];
    private int _profileGpu = -1;
    private int _profileCpu = -1;
    private int _profileDraws = -1;

    internal Core.World.Scenario PendingScenario { get; set; }
    private readonly List<string> _deferredConsoleLines = [];

    private readonly Queue<ControlRequest> _controlPending = [];
    private readonly List<string> _failOnPatterns = [];
    private readonly List<string> _controlScreenshots = [];
    private readonly List<string> _onLoadConsole = [];

    private readonly List<PromptGlyphs> _galleryGlyphs = [];
}
