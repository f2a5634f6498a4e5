/*
 * Turns the arguments of control-line commands into input, camera, screenshot, launcher, dialog
 * and wait actions on the main node. Commands that finish at once add lines to the reply and
 * return. Timed ones set reply.Async and finish it later, from an _main.After callback, a
 * ProcessFrame handler, or a Poll delegate run once a frame. Bad arguments throw a FormatException
 * or InvalidOperationException that carries the usage text; PointAtControl turns those into a
 * failed reply.
 */
using Pelbenia.Core.Automation;
using Pelbenia.Core.World;
using Pelbenia.Core.World.Commands;
using Pelbenia.Game.Gui;
using Pelbenia.Game.World;
using Godot;
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Pelbenia.Game;

internal sealed partial class DevHost
{
	/// <summary>"mouse BUTTONS HOLD [X Y [DX DY]]": press the mouse buttons for HOLD seconds, optionally at X Y and moving by DX DY.</summary>
	private void RunMouseCommand(ControlLine line, ControlReply reply)
	{
		// Only 2, 4 or 6 arguments are allowed: buttons and hold, then an optional X Y pair, then
		// an optional DX DY pair. A lone X without its Y is rejected.
		if (line.Args.Count is not (2 or 4 or 6))
			throw new FormatException("usage: mouse BUTTONS HOLD [X Y [DX DY]]");
		float hold = DevHost.ParseFloat(line.Args[1], "HOLD");
		Vector2? at = line.Args.Count >= 4 ? new Vector2(DevHost.ParseFloat(line.Args[2], "X"), DevHost.ParseFloat(line.Args[3], "Y")) : null;
		Vector2? to = line.Args.Count == 6 ? new Vector2(DevHost.ParseFloat(line.Args[4], "DX"), DevHost.ParseFloat(line.Args[5], "DY")) : null;
		// The reply is marked async before PressMouse starts, so it stays open until the callback
		// adds the summary and finishes it.
		reply.Async = true;
		PressMouse(line.Args[0], hold, at, traceDrive: false, summary =>
		{
			reply.Add(summary);
			reply.Finish();
		}, to);
	}

	private void RunClickLikeCommand(ControlLine line, ControlReply reply)
	{
		DevHost.ExpectArgs(line, 1, 3, "click [GUI/]TAG[#N]|world/TAG [BUTTONS] [HOLD]");
		// If BUTTONS is left out it is "l", and HOLD is 0.05 s.
		string buttons = line.Args.Count > 1 ? line.Args[1] : "l";
		float hold = line.Args.Count > 2 ? DevHost.ParseFloat(line.Args[2], "HOLD") : 0.05f;
		ClickGuiControl(line.Args[0], buttons, hold, reply);
	}

	private void RunHoverCommand(ControlLine line, ControlReply reply)
	{
		DevHost.ExpectArgs(line, 1, 2, "hover [GUI/]TAG[#N]|world/TAG [HOLD]");
		float hold = line.Args.Count > 1 ? DevHost.ParseFloat(line.Args[1], "HOLD") : 0.1f;
		// Hover reuses the click path with "-" as its buttons string and a default hold of 0.1 s.
		ClickGuiControl(line.Args[0], "-", hold, reply);
	}

	/// <summary>--hover and --hudclick: what the hover and click commands run (ClickGuiControl), polled
	/// once a frame, its reply logged after the switch's name.</summary>
	internal void PointAtControl(string name, string spec, string buttons, float hold)
	{
		var reply = new ControlReply();
		// Only format, argument and invalid-operation errors become a failed reply; any other
		// exception leaves this method.
		try { ClickGuiControl(spec, buttons, hold, reply); }
		catch (Exception e) when (e is FormatException || e is ArgumentException || e is InvalidOperationException) { reply.Fail(e.Message); }
		void Frame()
		{
			// As UpdateControl polls a running request: a throwing poll fails the reply.
			try { if (!reply.Done) reply.Poll?.Invoke(_main.GetProcessDeltaTime()); }
			catch (Exception e) { reply.Fail(e.Message); }
			// A synchronous reply, or one already failed at setup, falls through on the first
			// frame. An async reply keeps this handler hooked until it is done.
			if (reply.Async && !reply.Done) return;
			// The handler unhooks before printing, so each switch logs exactly one line.
			_main.GetTree().ProcessFrame -= Frame;
			ConsoleLog.Print(name + ": " + string.Join("; ", ControlProtocol.Frame(reply.Lines, reply.Error)));
		}
		_main.GetTree().ProcessFrame += Frame;
	}

	private void RunDragCommand(ControlLine line, ControlReply reply)
	{
		DevHost.ExpectArgs(line, 2, 3, "drag [GUI/]TAG[#N] [GUI/]TAG[#N] [HOLD]");
		// If HOLD is left out, null is passed, and DragGuiControl picks the hold.
		DragGuiControl(line.Args[0], line.Args[1], line.Args.Count > 2 ? DevHost.ParseFloat(line.Args[2], "HOLD") : null, reply);
	}

	private void RunKeyCommand(ControlLine line, ControlReply reply)
	{
		DevHost.ExpectArgs(line, 1, 2, "key [Alt+]NAME [HOLD]");
		// AltPrefix returns the key name without its prefix, and reports whether Alt was asked
		// for.
		bool alt = AltPrefix(line.Args[0], out string key);
		Key keycode = ParseKey(key, "key");
		float hold = line.Args.Count == 2 ? DevHost.ParseFloat(line.Args[1], "HOLD") : 0.1f;
		reply.Async = true;
		_main.HoldKey(keycode, true, alt);
		// The key is released with the same Alt flag it was pressed with; only then does the reply
		// finish.
		_main.After(hold, () => { _main.HoldKey(keycode, false, alt); reply.Finish(); });
	}

	private void RunKeyDownCommand(ControlLine line, ControlReply reply)
	{
		DevHost.ExpectArgs(line, 1, 1, "keydown NAME");
		// The key stays down until a keyup for it arrives. No Alt prefix is parsed here, so alt is
		// always false.
		_main.HoldKey(ParseKey(line.Args[0], "keydown"), true, false);
	}

	private void RunKeyUpCommand(ControlLine line, ControlReply reply)
	{
		DevHost.ExpectArgs(line, 1, 1, "keyup NAME");
		_main.HoldKey(ParseKey(line.Args[0], "keyup"), false, false);
	}

	private void RunPadCommand(ControlLine line, ControlReply reply)
	{
		// With no arguments, the reply only describes the sticks.
		if (line.Args.Count == 0)
		{
			reply.Add(PadSticks.Describe());
			return;
		}
		switch (line.Args[0].ToLowerInvariant())
		{
			case "stick":
				{
					DevHost.ExpectArgs(line, 4, 5, "pad stick left|right X Y [HOLD]");
					bool left = line.Args[1].ToLowerInvariant() switch { "left" => true, "right" => false,
						_ => throw new FormatException("usage: pad stick left|right X Y [HOLD]") };
					// Both axes are clamped to -1..1, so an X of 1.5 is sent as 1.
					float x = Math.Clamp(DevHost.ParseFloat(line.Args[2], "X"), -1f, 1f), y = Math.Clamp(DevHost.ParseFloat(line.Args[3], "Y"), -1f, 1f);
					Main.SendVirtualStick(left, x, y);
					reply.Add(string.Create(CultureInfo.InvariantCulture, $"stick={(left ? "left" : "right")} x={x} y={y}"));
					// Without HOLD, the stick stays deflected and the reply finishes at once. With
					// HOLD, the stick is recentred to 0,0 when the time is up.
					if (line.Args.Count == 5)
					{
						reply.Async = true;
						_main.After(DevHost.ParseFloat(line.Args[4], "HOLD"), () => { Main.SendVirtualStick(left, 0f, 0f); reply.Finish(); });
					}
					break;
				}
			case "button":
				DevHost.ExpectArgs(line, 2, 4, "pad button NAME [HOLD | bounce MS]");
				// A bounce presses the button, releases it after 0.1 s, waits MS, then presses and
				// releases it again in one callback. For example, bounce 30 gives a gap of 0.03,
				// so the second tap comes at about 0.13 s.
				if (line.Args.Count == 4 && line.Args[2].Equals("bounce", StringComparison.OrdinalIgnoreCase))
				{
					JoyButton? b = VirtualPadButton(line.Args[1]);
					// A null from VirtualPadButton rejects the name; the message lists what is
					// accepted.
					if (b == null) throw new FormatException("pad button: a b x y lb rb start back up down left right l3 r3 (lt rt take no bounce)");
					JoyButton bounced = b.Value;
					double gap = DevHost.ParseFloat(line.Args[3], "MS") / 1000.0;
					SendVirtualPadButton(bounced, true, 14);
					reply.Async = true;
					_main.After(0.1, () =>
					{
						SendVirtualPadButton(bounced, false, 14);
						// A gap of zero or less sends the second tap in the same callback as the
						// release.
						if (gap <= 0) Done();
						else _main.After(gap, Done);
					});
					void Done()
					{
						SendVirtualPadButton(bounced, true, 14);
						SendVirtualPadButton(bounced, false, 14);
						// The gap is shown in whole milliseconds, so 0.03 prints as 30.
						reply.Add($"pad: {line.Args[1].ToLowerInvariant()} bounced {gap * 1000:0} ms after its release");
						reply.Finish();
					}
				}
				else if (line.Args.Count == 3)
				{
					JoyButton? b = VirtualPadButton(line.Args[1]);
					if (b == null) throw new FormatException("pad button: a b x y lb rb start back up down left right l3 r3 (lt rt take no HOLD)");
					JoyButton held = b.Value;
					double seconds = DevHost.ParseFloat(line.Args[2], "HOLD");
					SendVirtualPadButton(held, true, 15);
					reply.Async = true;
					_main.After(seconds, () => { SendVirtualPadButton(held, false, 15); reply.Add($"pad: {line.Args[1].ToLowerInvariant()} held {seconds.ToString("0.###", CultureInfo.InvariantCulture)} s"); reply.Finish(); });
				}
				else
				{
					// A plain press is handed to the console command "ui.pad NAME", and that
					// command's Failed flag decides whether the reply fails.
					ConsoleResult r = ExecuteConsole("ui.pad " + line.Args[1]);
					if (r.Failed) reply.Fail(r.Text); else reply.Add(r.Text);
				}
				break;
			default:
				throw new FormatException("usage: pad stick left|right X Y [HOLD] | pad button NAME [HOLD | bounce MS] | pad");
		}
	}

	private void RunMouseMoveCommand(ControlLine line, ControlReply reply)
	{
		DevHost.ExpectArgs(line, 3, 3, "mousemove DX DY FRAMES");
		Vector2 delta = new(DevHost.ParseFloat(line.Args[0], "DX"), DevHost.ParseFloat(line.Args[1], "DY"));
		// FRAMES is truncated to an integer and raised to at least 1, so 0 or 0.5 still delivers
		// once.
		int frames = Math.Max(1, (int)DevHost.ParseFloat(line.Args[2], "FRAMES"));
		reply.Async = true;
		SceneTree tree = _main.GetTree();
		tree.ProcessFrame += Deliver;
		void Deliver()
		{
			// The same delta is sent every frame, so the total movement is delta times frames. In
			// free look it is a real mouse-motion event; otherwise it goes to the mini-game
			// pointer.
			if (_main._cameras.InFreeLook) Input.ParseInputEvent(new InputEventMouseMotion { Relative = delta });
			else _main.InjectMiniGamePointer(delta);
			// The pre-decrement means FRAMES 3 delivers on three frames and unhooks on the third.
			if (--frames > 0) return;
			tree.ProcessFrame -= Deliver;
			reply.Add($"mousemove={delta.X:0.##},{delta.Y:0.##}");
			reply.Finish();
		}
	}

	private void RunScreenshotCommand(ControlLine line, ControlReply reply)
	{
		if (line.Args.Count is not (1 or 5))
			throw new FormatException("usage: screenshot PATH [X Y W H]");
		Rect2I? pixelRect = null;
		if (line.Args.Count == 5)
		{
			// The four numbers are truncated to integers. Only W and H must be positive; X and Y
			// may be anything.
			int[] n = line.Args.Skip(1).Select(a => (int)DevHost.ParseFloat(a, "X Y W H")).ToArray();
			if (n[2] <= 0 || n[3] <= 0) throw new FormatException("screenshot: W and H must be above 0");
			pixelRect = new Rect2I(n[0], n[1], n[2], n[3]);
		}
		reply.Async = true;
		ScreenshotCommand(line.Args[0], pixelRect, reply);
	}

	private void RunSheetCommand(ControlLine line, ControlReply reply)
	{
		DevHost.ExpectArgs(line, 1, 3, "sheet PATH [COLUMNS] [WIDTH]");
		int columns = line.Args.Count > 1 ? (int)DevHost.ParseFloat(line.Args[1], "COLUMNS") : 3;
		int sheetWidth = line.Args.Count > 2 ? (int)DevHost.ParseFloat(line.Args[2], "WIDTH") : 640;
		if (columns <= 0 || sheetWidth <= 0) throw new FormatException("sheet: COLUMNS and WIDTH must be above 0");
		// A sheet is built from the paths in _controlScreenshots. If that list is empty, the reply
		// fails without throwing. The defaults are 3 columns and a width of 640.
		if (_controlScreenshots.Count == 0)
		{
			reply.Fail("sheet: no screenshots taken yet");
		}
		else
		{
			reply.Add($"path={SaveSheet(line.Args[0], columns, sheetWidth)}");
			reply.Add($"tiles={string.Join(';', _controlScreenshots)}");
		}
	}

	private void RunFailOnCommand(ControlLine line, ControlReply reply)
	{
		Regex pattern = WaitCondition.ParsePattern(line.Args, "failon");
		// The cursor is set only when the first pattern is added; later patterns keep it. At the
		// probe head it is 0; otherwise it is the log's current mark, or 0 when there is no log.
		if (_failOn == null) _failOnCursor = AtProbeHead() ? 0 : ControlState.Log?.Mark ?? 0;
		_failOnPatterns.Add(pattern.ToString());
		// Each pattern is wrapped in a non-capturing group so that its own alternation stays
		// inside it. For example, "a|b" and "c" combine to (?:a|b)|(?:c), matched ignoring case.
		_failOn = new Regex(string.Join('|', _failOnPatterns.Select(p => $"(?:{p})")), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
		reply.Add($"failon={_failOn}");
	}

	private void RunMaxFpsCommand(ControlLine line, ControlReply reply)
	{
		DevHost.ExpectArgs(line, 0, 1, "maxfps [N|auto]");
		var pacer = _main._framePacer;
		// "auto" clears the override and turns pacing on. A number, 0 included, sets the override.
		// With no argument, the pacer is only refreshed and described.
		if (line.Args.Count == 1 && line.Args[0].Equals("auto", StringComparison.OrdinalIgnoreCase))
		{
			pacer.Override = null;
			pacer.Paced = true;
		}
		else if (line.Args.Count == 1)
		{
			int fps = (int)DevHost.ParseFloat(line.Args[0], "N");
			if (fps < 0) throw new FormatException("maxfps: N must be 0 or more, or auto");
			pacer.Override = fps;
		}
		pacer.Refresh();
		foreach (string s in pacer.Describe()) reply.Add(s);
	}

	/// <summary>"camera heading DEG|toward TAG": turn the orbit camera to a heading in degrees, or toward an object as seen from the leader.</summary>
	private void RunCameraCommand(ControlLine line, ControlReply reply)
	{
		DevHost.ExpectArgs(line, 2, 3, "camera heading DEG|toward TAG");
		if (!line.Args[0].Equals("heading", StringComparison.OrdinalIgnoreCase))
			throw new FormatException("usage: camera heading DEG|toward TAG");
		float heading;
		if (line.Args[1].Equals("toward", StringComparison.OrdinalIgnoreCase))
		{
			DevHost.ExpectArgs(line, 3, 3, "camera heading toward TAG");
			GameWorld? world = _main._area?.World;
			// A missing area, world or leader all end in the same error.
			CreatureObject? leader = world?.Leader ?? throw new InvalidOperationException("camera: no leader (no module loaded)");
			GameObject target = ControlQueries.Find(world!, line.Args[2]) ?? throw new InvalidOperationException("camera: no object " + line.Args[2]);
			System.Numerics.Vector3 toward = target.Position - leader.Position;
			// A target straight along +Y gives heading 0. A target along +X (x 1, y 0) gives
			// Atan2(-1, 0), which is -90 degrees.
			heading = Mathf.RadToDeg(MathF.Atan2(-toward.X, toward.Y));
		}
		else
		{
			DevHost.ExpectArgs(line, 2, 2, "camera heading DEG");
			heading = DevHost.ParseFloat(line.Args[1], "DEG");
		}
		// The heading is reported in degrees but given to Face in radians.
		_main._cameras.Orbit.Face(Mathf.DegToRad(heading));
		reply.Add($"heading={heading.ToString(CultureInfo.InvariantCulture)}");
	}

	private void RunProbeEndReplyCommand(ControlLine line, ControlReply reply)
	{
		// The reply completes synchronously, and the game quits 0.3 s later.
		_probeFinished = true;
		_main.After(0.3, Close);
		void Close() => _main.QuitGame();
	}

	/// <summary>"launcher pick|select|install|name|move|offered|submods|workshopstage ..." over the control line.</summary>
	private void RunLauncherCommand(ControlLine line, ControlReply reply)
	{
		// A Workshop stage is filesystem work, answerable even while the launcher isn't shown.
		if (line.Args.Count >= 2 && line.Args[0] == "workshopstage")
		{
			// The folder's words are joined back with spaces, so the path may contain spaces.
			reply.Add($"copied={StageWorkshop(string.Join(' ', line.Args.Skip(1)))}");
			return;
		}
		// All subcommands below need the launcher on screen.
		if (_main._launcher == null)
			throw new InvalidOperationException("the launcher isn't shown");
		if (line.Args.Count >= 2 && line.Args[0] == "offered")
		{
			// Arguments: the installation's game, then the ids to offer.
			if (!Enum.TryParse<Pelbenia.Core.Game.GameKind>(line.Args[1], true, out Pelbenia.Core.Game.GameKind ofGame))
				throw new FormatException($"unknown game {line.Args[1]} (K1 or TSL)");
			// The game name is parsed ignoring case. If the launcher returns false for that game,
			// the command throws.
			if (!_main._launcher.OfferAsAfterUpdateFrom(ofGame, line.Args.Skip(2).ToList()))
				throw new InvalidOperationException($"{ofGame} has no installation chosen");
		}
		else if (line.Args.Count >= 2 && line.Args[0] == "install")
			// "install ZIP": the path's words are joined back, so it may hold spaces.
			_main._launcher.InstallMods(new[] { string.Join(' ', line.Args.Skip(1)) });
		else if (line.Args.Count == 3 && line.Args[0] == "move")
		{
			// INDEX must be an integer; a value like 2.5 is rejected.
			if (!int.TryParse(line.Args[2], out int dropIndex))
				throw new FormatException($"INDEX must be a number, not {line.Args[2]}");
			reply.Add($"at={_main._launcher.DropModAt(line.Args[1], dropIndex)}");
		}
		else if (line.Args.Count >= 2 && line.Args[0] == "submods")
		{
			// A null from SetModSubmods means the mod isn't in the catalog. The reply lists the
			// submods that were returned.
			var submods = _main._launcher.SetModSubmods(line.Args[1], line.Args.Skip(2).ToList())
				?? throw new InvalidOperationException($"no mod {line.Args[1]} in the Mods window's catalog (open it first)");
			reply.Add("submods=" + string.Join(',', submods));
		}
		else if (line.Args.Count >= 2 && line.Args[0] == "name")
			_main._launcher.TypeModName(string.Join(' ', line.Args.Skip(1)));
		else if (line.Args.Count >= 2 && line.Args[0] == "select")
			reply.Add($"selected={_main._launcher.SelectFolder(string.Join(' ', line.Args.Skip(1)))}");
		else if (line.Args.Count >= 2 && line.Args[0] == "pick")
		{
			string folder = string.Join(' ', line.Args.Skip(1));
			// The folder is reported as picked only when UseFolder accepts it.
			if (!_main._launcher.UseFolder(folder)) throw new InvalidOperationException($"{folder} isn't a KOTOR or TSL installation");
			reply.Add($"picked={folder}");
		}
		else
			throw new FormatException("usage: launcher pick FOLDER | launcher select FOLDER | launcher install ZIP | launcher name TEXT | launcher move ID INDEX | launcher submods ID [SUB...] | launcher offered GAME [ID...] | launcher workshopstage FOLDER");
	}

	/// <summary>"dialog manual|first|skip | dialog route E<entry>|R<reply>|SCRIPT|off": set how dialog decisions are made, or set and report the control route for replies.</summary>
	private void RunDialogCommand(ControlLine line, ControlReply reply)
	{
		if (line.Args.Count > 0 && line.Args[0].Equals("route", StringComparison.OrdinalIgnoreCase))
		{
			DevHost.ExpectArgs(line, 1, 2, "dialog route E<entry>|R<reply>|SCRIPT|off");
			if (line.Args.Count == 2)
			{
				// "off" clears the route. Either way, a scripted reply is tried at once against
				// the current conversation, which is null when no area is loaded.
				_main.SetControlRoute(line.Args[1].Equals("off", StringComparison.OrdinalIgnoreCase) ? null : DialogTarget.Parse(line.Args[1]));
				_main.TryScriptedReply(_main._area?.World.Conversation);
			}
			// The route status is reported both after setting a route and for a bare "dialog
			// route".
			DialogRouteStatus? status = _main._controlRouteStatus;
			if (status != null) status.AddLines(reply.Lines);
			else reply.Add("route=none");
			return;
		}
		DevHost.ExpectArgs(line, 1, 1, "dialog manual|first|skip | dialog route TARGET|off");
		string mode = line.Args[0].ToLowerInvariant();
		if (mode is not ("manual" or "first" or "skip"))
			throw new FormatException("usage: dialog manual|first|skip | dialog route E<entry>|R<reply>|SCRIPT|off");
		// Both flags are removed first, so the modes exclude each other. "manual" leaves neither
		// flag set, "first" sets autodialog, and "skip" sets skipdialog.
		_main._args.Remove("autodialog");
		_main._args.Remove("skipdialog");
		if (mode == "first") _main._args["autodialog"] = "";
		else if (mode == "skip") _main._args["skipdialog"] = "";
		reply.Add("dialog=" + mode);
	}

	/// <summary>The "wait" control command: check the control state each frame until a condition holds, fails, or times out; the verdict replies then.</summary>
	private void RunWaitCommand(ControlLine line, ControlReply reply)
	{
		// The run is built from the control state as it is now, and each poll steps it with the
		// real frame time.
		WaitRun run = new(WaitCondition.Parse(line.Args), ControlState);
		reply.Async = true;
		reply.Poll = realDelta =>
		{
			// Success is checked first, then a failed condition, then the timeout. A condition
			// that is neither met nor failed nor timed out keeps polling.
			if (run.Step(ControlState, realDelta, out bool timedOut))
			{
				reply.Add(run.Values);
				reply.Add(string.Create(CultureInfo.InvariantCulture, $"waited={run.RealElapsed:0.000} game_elapsed={run.GameElapsed:0.000}"));
				reply.Finish();
				return;
			}
			if (run.Failed) { reply.Fail(run.Values); return; }
			if (timedOut) reply.Fail($"timeout after {run.RealElapsed:0.0} s: {run.Values}{PromptText.FailureHint(OpenPrompts.List())}");
		};
	}

	/// <summary>"use TARGET": once no activation is held, use the object and reply with the target found.</summary>
	private void RunUseCommand(ControlLine line, ControlReply reply)
	{
		reply.Async = true;
		reply.Poll = _ =>
		{
			// Nothing happens while an activation is held. After that, the use is tried once per
			// poll until TryUse returns true or the reply has failed.
			if (!_main.ActivationHeld && TryUse()) reply.Finish();
		};

		bool TryUse()
		{
			string? refused = UseObject(line.Args[0]);
			// A refusal fails the reply with the open prompts as a hint, and returns false so
			// Finish isn't called.
			if (refused != null) { reply.Fail(refused + PromptText.FailureHint(OpenPrompts.List())); return false; }
			Interactable? target = FindInteractable(line.Args[0]);
			// If the interactable can't be found after use, the reply finishes without a target
			// line.
			if (target != null) reply.Add($"target={target.Tag} action={target.Action}");
			return true;
		}
	}

	private void RunProbeStayCommand(ControlLine line, ControlReply reply)
	{
		// This only sets the flag; the reply gets no lines.
		_probeStay = true;
	}
}
