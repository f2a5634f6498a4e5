/*
 * Drives the game's GUI and pointer for automation commands by injecting synthetic Godot input
 * events, so hover, focus and hit-testing react as they would for a real player. GUI names resolve
 * through GuiControlsTopmostFirst, which orders views by canvas layer and then by reverse tree
 * order, and FindGuiControl, which lets GuiControlLookup pick one entry. Clicks and drags spread
 * their steps over later frames, through reply.Poll callbacks that count frames or through
 * scene-tree timers. In those cases reply.Async is set, and the reply is finished only when the
 * action completes. Queries only read control state and report rects in viewport coordinates.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Pelbenia.Core.Automation;
using Pelbenia.Game.Gui;
using Pelbenia.Game.Ui.Components;
using Godot;

namespace Pelbenia.Game;

internal sealed partial class DevHost {

/// <summary>Inject a mouse press: send the button down, hold for hold seconds, release.</summary>
	internal void PressMouse(string buttonSpec, float hold, Vector2? at, bool traceDrive = true, Action<string>? released = null, Vector2? drag = null) {
		// 'l' and 'd' both map to Left, so Distinct collapses "ld" to a single Left press flagged
		// as a double click, while "lr" gives [Left, Right]. Other characters are ignored here.
		var buttons = buttonSpec.ToLowerInvariant().Where(b => b is 'l' or 'r' or 'd')
			.Select(b => b == 'r' ? MouseButton.Right : MouseButton.Left).Distinct().ToArray();
		var doubleClick = buttonSpec.Contains('d', StringComparison.OrdinalIgnoreCase);
		// With no point given, the press lands at the centre of the visible rect, for example
		// (960,540) on a 1920x1080 viewport.
		var point = at ?? _main.GetViewport().GetVisibleRect().Size / 2.0f; // viewport coordinates
		// TraceDrive is only switched on here and is left on after the release.
		if (_main._player is not null && traceDrive) {
			_main._player.TraceDrive = true;
		}
		ConsoleLog.Print($"automouse: press {buttonSpec} at {point} for {hold:0.00} s; leader at {_main._player?.Position}, target {Main.DescribeTarget(_main._interaction?.Focused)}, hovered {Main.DescribeTarget(_main._interaction?.Hovered)}");
		// The pointer moves to the point before any button goes down, so hover resolves at the
		// target first.
		Input.ParseInputEvent(new InputEventMouseMotion { Position = ToWindow(point), GlobalPosition = ToWindow(point), ButtonMask = Input.GetMouseButtonMask() });
		foreach (var button in buttons) {
			SendMouseButton(button, true, point, doubleClick);
		}
		// Wheel clicks ride the same injection, but a wheel click is a tap rather than
		// a held button: each one fires down and up at once.
		foreach (var ch in buttonSpec) {
			// Each wheel character sends its own tap, so "vv" scrolls down twice. '^' scrolls up.
			if (ch is 'v' or 'V' or '^') {
				var wheel = ch == '^' ? MouseButton.WheelUp : MouseButton.WheelDown;
				SendMouseButton(wheel, true, point);
				SendMouseButton(wheel, false, point);
			}
		}
		// Each injected frame carries the motion's relative delta, as the OS delivers it.
		Action? dragFrame = null;
		// The drag motion is re-sent on every process frame while the button is held. It always
		// has the same position but carries the relative delta.
		if (drag is { } relative) {
			dragFrame = () => Input.ParseInputEvent(new InputEventMouseMotion {
				Position = ToWindow(point), GlobalPosition = ToWindow(point),
				Relative = relative, ButtonMask = Input.GetMouseButtonMask()
			});
			_main.GetTree().ProcessFrame += dragFrame;
		}
		// The hold runs off the tree, so the game's own frames keep going meanwhile —
		// that's the whole point (an inline wait would freeze the scripts under test).
		var timer = _main.GetTree().CreateTimer(hold);
		// Hover is read before the buttons are released, so the summary shows what was under the
		// pointer while it was held.
		timer.Timeout += () => {
			var hovered = $"{Main.DescribeTarget(_main._interaction?.Hovered)} ({_main._interaction?.HoverLayer})";
			if (dragFrame is not null) {
				// The frame handler must be detached here, or drag motions would keep firing after
				// the release.
				_main.GetTree().ProcessFrame -= dragFrame;
			}
			var ray = _main._interaction?.RayTrace;
			// Buttons are released in the reverse of the order they were pressed.
			foreach (var button in buttons.AsEnumerable().Reverse()) {
				SendMouseButton(button, false, point);
			}
			var summary = $"automouse: release {buttonSpec}; leader at {_main._player?.Position}, hovered before {hovered}, target {Main.DescribeTarget(_main._interaction?.Focused)}, path {_main._player?.HasPath}" + (ray is null ? "" : "; ray " + ray);
			ConsoleLog.Print(summary);
			released?.Invoke(summary);
		};
	}

	/// <summary>
	/// Also returns every view with its layer and whether that view is shown, in the same
	/// front-to-back order as the controls.
	/// </summary>
	private List<GuiControlEntry<GuiControlNode>> GuiControlsTopmostFirst(out List<(GuiView View, int Layer, bool LayerShown)> views) {
		// Front to back: higher CanvasLayer first, then later tree order — the same
		// priority UiHitTarget gives real input, so a name resolves to the control the
		// player actually clicks rather than whichever was built first.
		var found = new List<(GuiView View, int Layer, bool LayerShown, int Order)>();
		// A node inherits its layer from the nearest CanvasLayer ancestor, or 0 at the root.
		// Visibility is ANDed down the path, so a hidden outer layer hides everything beneath it.
		void Walk(Node node, int layer, bool layerShown) {
			if (node is CanvasLayer canvasLayer) {
				layer = canvasLayer.Layer;
				layerShown = layerShown && canvasLayer.Visible;
			}
			if (node is GuiView view) {
				// found.Count records the pre-order tree position, which the sort uses as a
				// tie-breaker.
				found.Add((view, layer, layerShown && view.IsVisibleInTree(), found.Count));
			}
			foreach (var child in node.GetChildren()) {
				Walk(child, layer, layerShown);
			}
		}
		Walk(_main.GetTree().Root, 0, true);
		// Example: A(layer 1, order 0), B(layer 1, order 2) and C(layer 5, order 1) sort to C, B,
		// A.
		found.Sort((a, b) => a.Layer != b.Layer ? b.Layer.CompareTo(a.Layer) : b.Order.CompareTo(a.Order));
		views = found.Select(f => (f.View, f.Layer, f.LayerShown)).ToList();
		var controls = new List<GuiControlEntry<GuiControlNode>>();
		foreach (var (view, _, layerShown, _) in found) {
			var list = view.Controls;
			// Controls within a view are walked backwards, so the later control wins, matching the
			// rule used between views.
			for (var i = list.Count - 1; i >= 0; i--) {
				var node = list[i];
				controls.Add(new GuiControlEntry<GuiControlNode>(view.GuiName, node.Definition.Tag,
					layerShown && node.IsVisibleInTree(), node));
			}
		}
		return controls;
	}

	// A Control's bounds in viewport coordinates — where a real pointer would be,
	// whatever resolution and window the game happens to run at.
	private static ScreenRect ControlScreenRect(Control node) {
		var transform = node.GetGlobalTransformWithCanvas();
		var corner = transform * Vector2.Zero;
		// Taking the min and abs of the mapped corners keeps the size positive under flips. A
		// corner at (100,50) and a far corner at (40,80) give the rect (40,50,60,30).
		var far = transform * node.Size;
		return new ScreenRect(Mathf.Min(corner.X, far.X), Mathf.Min(corner.Y, far.Y),
			Mathf.Abs(far.X - corner.X), Mathf.Abs(far.Y - corner.Y));
	}

	private (GuiControlEntry<GuiControlNode> Entry, int Matches) FindGuiControl(GuiControlName name, bool allowHidden) {
		var all = GuiControlsTopmostFirst(out _);
		var winner = GuiControlLookup.Pick(name, all, allowHidden, out var matches, out var error);
		// If there is no winner, this throws with the lookup's own error text. matches reports how
		// many entries shared the name.
		return winner is { } found ? (found, matches) : throw new InvalidOperationException(error);
	}

	/// <summary>
	/// Each fact becomes one key=value line with 1/0 flags. Newlines in the text are escaped so
	/// that it stays on one line.
	/// </summary>
	private static void DescribeGuiControl(GuiControlEntry<GuiControlNode> entry, int matches, List<string> lines) {
		var node = entry.Control;
		lines.Add($"control={entry.Gui}/{entry.Tag}");
		lines.Add($"rect={ControlScreenRect(node)}");
		lines.Add($"shown={(entry.Shown ? 1 : 0)}");
		lines.Add($"disabled={(node.Disabled ? 1 : 0)}");
		lines.Add($"selectable={(node.Selectable ? 1 : 0)}");
		lines.Add($"matches={matches}");
		lines.Add("text=" + (node.Text ?? "").Replace("\n", "\\n"));
	}

	/// <summary>
	/// The order of checks matters: launcher/, then ui/ names, then world objects, then a GuiView
	/// lookup that needs a shown control.
	/// </summary>
	private void ClickGuiControl(string spec, string buttons, float hold, ControlReply reply) {
		// launcher/NAME controls aren't GuiView panes, so they get their own lookup.
		if (spec.StartsWith("launcher/", StringComparison.OrdinalIgnoreCase)) {
			ClickLauncherControl(spec["launcher/".Length..], buttons, hold, reply);
			return;
		}
		// ui/* is the authoritative Control/UiTag surface.
		if (UiControlName.Is(spec)) {
			ClickUiControl(spec, buttons, hold, reply);
			return;
		}
		if (spec.StartsWith(WorldObjectPrefix, StringComparison.OrdinalIgnoreCase)) {
			ClickWorldObject(spec[WorldObjectPrefix.Length..], buttons, hold, reply);
			return;
		}
		var name = GuiControlName.Parse(UiControlName.SplitParts(spec, out var parts));
		var (entry, matches) = FindGuiControl(name, allowHidden: false);
		var node = entry.Control;
		// The rect and disabled state are passed as lambdas, so they are read when ClickAt uses
		// them, not at lookup time.
		ClickAt(entry.Gui + "/" + entry.Tag + UiControlName.PartsText(parts), () => GuiPartRect(node, parts), () => node.Disabled, matches, buttons, hold, reply);
	}

	/// <summary>
	/// Returns (rect, null) on success or (default, reason) on refusal. The validity check comes
	/// first because the node may be freed between the lookup and the click.
	/// </summary>
	private static (ScreenRect, string?) GuiPartRect(GuiControlNode node, IReadOnlyList<(string, int)> parts) =>
		GodotObject.IsInstanceValid(node) && node.IsVisibleInTree()
			? parts.Count == 0 ? (ControlScreenRect(node), null) : UiPartRect(node, parts)
			: (default, "hidden or freed");

	/// <summary>
	/// The main launcher takes precedence over the standalone window.
	/// </summary>
	private Control? FindLauncherControl(string name) =>
		_main._launcher?.Find(name) ?? _main._standaloneWindow?.Find(name);
	private IEnumerable<string> ShownLauncherControls() =>
		_main._launcher?.ShownControls() ?? _main._standaloneWindow?.ShownControls() ?? Array.Empty<string>();

	private void ClickLauncherControl(string name, string buttons, float hold, ControlReply reply) {
		if (_main._launcher is null && _main._standaloneWindow is null) {
			throw new InvalidOperationException("the launcher isn't shown");
		}
		var control = FindLauncherControl(name);
		if (control is null) {
			throw new InvalidOperationException($"no launcher control '{name}' (shown: {string.Join(", ", ShownLauncherControls())})");
		}
		if (!control.IsVisibleInTree()) {
			throw new InvalidOperationException($"launcher control '{name}' is hidden (shown: {string.Join(", ", ShownLauncherControls())})");
		}
		var rect = ControlScreenRect(control);
		// The click point is the centre of the control's rect.
		var point = new Vector2(rect.X + rect.Width / 2, rect.Y + rect.Height / 2);
		// Settle hover first: the pointer enters before the click, as for a real player.
		MovePointer(point);
		reply.Async = true;
		var frames = 0;
		reply.Poll = _ => {
			// The first poll only waits, so the click happens one frame after the pointer move and
			// hover has time to settle.
			if (++frames < 2) {
				return;
			}
			// Clearing Poll stops further polling, so the click fires once.
			reply.Poll = null;
			// The node may have been freed and replaced during the settle frames;
			// resolve by name again and click the live node.
			if (!GodotObject.IsInstanceValid(control)) {
				// If the name no longer resolves, the stale reference is kept and the check below
				// reports it as freed.
				control = FindLauncherControl(name) ?? control;
			}
			if (!GodotObject.IsInstanceValid(control)) {
				reply.Fail($"launcher control '{name}' was freed during the click");
				return;
			}
			reply.Add($"control=launcher/{name}");
			reply.Add($"rect={rect}");
			// A control that isn't a BaseButton reports disabled=0.
			reply.Add($"disabled={((control as BaseButton)?.Disabled == true ? 1 : 0)}");
			reply.Add($"hit={_main.GetViewport().GuiGetHoveredControl()?.Name ?? (StringName)"none"}");
			// Only a plain left click on a BaseButton goes through the button directly. Any other
			// button spec or control type gets a real injected press, and the reply finishes on
			// release.
			if (control is BaseButton button && buttons == "l") {
				// Fire the control's own signal.
				if (button.Disabled) {
					reply.Fail($"launcher control '{name}' is disabled");
					return;
				}
				if (button.ToggleMode) {
					// A toggle button flips its pressed state instead of emitting Pressed, and on=
					// reports the resulting state.
					button.ButtonPressed = !button.ButtonPressed;
				} else {
					button.EmitSignal(BaseButton.SignalName.Pressed);
				}
				reply.Add("pressed=1");
				if (button.ToggleMode) {
					reply.Add($"on={(button.ButtonPressed ? 1 : 0)}");
				}
				reply.Finish();
				return;
			}
			PressMouse(buttons, hold, point, traceDrive: false, released: summary => {
				reply.Add(summary);
				reply.Finish();
			});
		};
	}

	private void DragGuiControl(string fromSpec, string toSpec, float? hold, ControlReply reply) {
		(Vector2 start, var fromName) = DragPoint(fromSpec);
		(Vector2 end, var toName) = DragPoint(toSpec);
		// Drag with the primary button.
		var button = MouseButtons.Primary;
		// The motion events carry the mask of the held button, so receivers see a drag rather than
		// a hover.
		var mask = button == MouseButton.Left ? MouseButtonMask.Left : MouseButtonMask.Right;
		MovePointer(start);
		var frame = 0;
		reply.Async = true;
		reply.Poll = _ => {
			// Frame 1 presses and frames 2 to 9 move the pointer. Without a hold, frame 10
			// releases and frame 11 finishes the reply. With a hold, frame 10 schedules the
			// release on a timer and finishes at once, before the button is up.
			switch (++frame) {
			case 1:
				SendMouseButton(button, true, start);
				return;
			case <= 9: {
				// Eight motions between the endpoints; the last one lands exactly on
				// the target.
				var point = start.Lerp(end, (frame - 1) / 8f);
				Input.ParseInputEvent(new InputEventMouseMotion {
					Position = ToWindow(point), GlobalPosition = ToWindow(point), ButtonMask = mask
				});
				return;
			}
			default:
				if (hold is { } seconds) {
					_main.GetTree().CreateTimer(seconds).Timeout += () => SendMouseButton(button, false, end);
					reply.Add($"held={seconds.ToString("0.###", CultureInfo.InvariantCulture)}");
				} else if (frame == 10) {
					SendMouseButton(button, false, end);
					return;
				}
				reply.Poll = null;
				reply.Add("from=" + fromName);
				reply.Add("to=" + toName);
				// Endpoints are rounded to whole pixels, formatted with the invariant culture.
				reply.Add($"path={start.X.ToString("0", CultureInfo.InvariantCulture)},{start.Y.ToString("0", CultureInfo.InvariantCulture)}->{end.X.ToString("0", CultureInfo.InvariantCulture)},{end.Y.ToString("0", CultureInfo.InvariantCulture)}");
				ConsoleLog.Print($"autodrag: {fromName} -> {toName}");
				reply.Finish();
				return;
			}
		};
	}
	// A drag endpoint is "X,Y" in viewport coordinates, a ui/ name, or a resolvable
	// GUI control.
	private (Vector2 Point, string Name) DragPoint(string spec) {
		// Both halves must parse as invariant floats, so "120.5,40" becomes (120.5,40). Any other
		// comma-containing spec falls through to a name lookup.
		var xy = spec.Split(',');
		if (xy.Length == 2 && float.TryParse(xy[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
			&& float.TryParse(xy[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y)) {
			return (new Vector2(x, y), spec);
		}
		if (UiControlName.Is(spec)) {
			return UiDragPoint(spec);
		}
		var (entry, _) = FindGuiControl(GuiControlName.Parse(UiControlName.SplitParts(spec, out var parts)), allowHidden: false);
		var name = $"{entry.Gui}/{entry.Tag}{UiControlName.PartsText(parts)}";
		var (rect, refusal) = GuiPartRect(entry.Control, parts);
		if (refusal is not null) {
			throw new InvalidOperationException($"control {name} is {refusal}");
		}
		var size = _main.GetViewport().GetVisibleRect().Size;
		// ClickPoint gets the visible viewport size along with the rect. A null result comes with
		// a reason, which is reported as what the control is.
		if (GuiControlLookup.ClickPoint(rect, size.X, size.Y, out var error) is not { } pointValue) {
			throw new InvalidOperationException($"control {name} is {error}");
		}
		var point = new Vector2(pointValue.Item1, pointValue.Item2);
		return (point, name);
	}


	/// <summary>
	/// The current button mask is kept, so buttons that are already held stay held during the move.
	/// </summary>
	private static void MovePointer(Vector2 point) => Input.ParseInputEvent(new InputEventMouseMotion {
		Position = ToWindow(point), GlobalPosition = ToWindow(point), ButtonMask = Input.GetMouseButtonMask()
	});
	/// <summary>
	/// Walks up from the hit control to the nearest GuiControlNode, then on to its GuiView, to give
	/// GUI/TAG. It gives the bare tag when there is no view, and the hit's own name when there is
	/// no GuiControlNode.
	/// </summary>
	private static string DescribeHit(Control hit) {
		for (Node node = hit; node is not null; node = node.GetParent()) {
			if (node is GuiControlNode) {
				for (var p = node.GetParent(); p is not null; p = p.GetParent()) {
					if (p is GuiView v) {
						return $"{v.GuiName}/{((GuiControlNode)node).Definition.Tag}";
					}
				}
				return ((GuiControlNode)node).Definition.Tag;
			}
		}
		return hit is null ? "none" : (string)hit.Name;
	}
	// query control NAME: everything probes know about one GUI control — screen
	// rect, shown/disabled, selectable, and its accessible text — without doing
	// anything to it.
	private void QueryGui(ControlLine line, ControlReply reply, bool control) {
		if (control) {
			// query control takes exactly one argument.
			ExpectArgs(line, 2, 2, "query control [GUI/]TAG[#N] | ui/[SCOPE/...]NAME[:PART[:N]...][#K]");
			if (UiControlName.Is(line.Args[1])) {
				QueryUiControl(line.Args[1], reply);
				return;
			}
			// Hidden controls are allowed here so they can still be inspected. shown=0 marks them.
			var (entry, matches) = FindGuiControl(GuiControlName.Parse(UiControlName.SplitParts(line.Args[1], out var parts)), allowHidden: true);
			DescribeGuiControl(entry, matches, reply.Lines);
			// A control may expose drillable sub-targets, listed by name.
			if (entry.Control is IUiProbeParts drillable) {
				reply.Add("parts=" + (string.IsNullOrEmpty(drillable.ProbeParts) ? "none" : drillable.ProbeParts));
			}
			// part_rect appears only when sub-parts were named, and it gives the reason when the
			// part can't be resolved.
			if (parts.Count > 0) {
				var (partRect, partError) = GuiPartRect(entry.Control, parts);
				reply.Add(partError is null ? $"part_rect={partRect}" : $"part_rect=none ({partError})");
			}
			return;
		}
		ExpectArgs(line, 1, 2, "query gui [NAME|ui[/SCOPE...]]");
		// `query gui ui` and ui/ names go to the UI Control surface.
		if (line.Args.Count == 2 && (line.Args[1].Equals("ui", StringComparison.OrdinalIgnoreCase) || UiControlName.Is(line.Args[1]))) {
			QueryUiControls(line.Args[1], reply);
			return;
		}
		var all = GuiControlsTopmostFirst(out var views);
		if (line.Args.Count == 1) {
			var n = 0;
			foreach (var (view, layer, guiShown) in views) {
				if (guiShown) {
					// Only shown views get a gui.N line. The count includes only shown controls
					// whose grandparent is this view.
					reply.Add($"gui.{n++}={view.GuiName} layer={layer} controls={all.Count(e => e.Shown && e.Control.GetParent()?.GetParent() == view)}");
				}
			}
			reply.Add($"guis={n}");
			return;
		}
		var filter = line.Args[1];
		var m = 0;
		foreach (var entry in all) {
			if (entry.Shown && entry.Gui.Equals(filter, StringComparison.OrdinalIgnoreCase)) {
				reply.Add($"control.{m++}={entry.Tag} rect={ControlScreenRect(entry.Control)}{(entry.Control.Disabled ? " disabled" : "")}");
			}
		}
		// m stays 0 when no shown control matched, whether the GUI is absent, hidden or has no
		// shown controls.
		if (m == 0) {
			reply.Fail($"no shown GUI '{filter}' (query gui lists them)");
		}
	}
}
