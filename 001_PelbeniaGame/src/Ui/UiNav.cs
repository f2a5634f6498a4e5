using Pelbenia.Core.Ui;
using Godot;

namespace Pelbenia.Game.Ui;

/// <summary>Edge-triggered controller input for an overlay. A held stick or D-pad direction repeats after an
/// initial delay, so holding one feels like navigating lists elsewhere in the interface.</summary>
public sealed class UiNav {
	public const float StickThreshold = 0.5f;
	public const double RepeatDelay = 0.40, RepeatInterval = 0.12;
	UiNavCommand _held = UiNavCommand.None;
	bool _heldByStick;
	double _heldFor;
	double _nextRepeat;
	float _stickX, _stickY;
	bool _suppressed;
	int _holdInterruptions;
	ulong _lastTickFrame;
	static int Interruptions;
	bool _leftTrigger, _rightTrigger;

	/// <summary>Marks every running hold as interrupted, so its repeats stop until the direction is pressed again.</summary>
	public static void Interrupt() {
		// This is a static counter shared by every UiNav, so one call affects all live holds.
		Interruptions++;
	}

	/// <summary>The right stick's vertical reading, zero inside its deadzone.</summary>
	public float Scroll { get; private set; }

	/// <summary>All held-press state cleared. Call whenever the panel closes.</summary>
	public void Reset() {
		_held = UiNavCommand.None;
		_suppressed = false;
		_stickX = _stickY = Scroll = 0f;
	}

	/// <summary>Consume one controller event, returning the command it produced (or <see cref="UiNavCommand.None"/>).
	/// Only joypad events are read. A stick moving inside the threshold returns None and arms nothing. The triggers
	/// are soft-edged: one fires crossing <see cref="StickThreshold"/> outward and re-arms only once it has come
	/// well back in.</summary>
	public UiNavCommand Feed(InputEvent e) {
		switch (e) {
			case InputEventJoypadButton b: {
				var command = b.ButtonIndex switch {
					JoyButton.A => UiNavCommand.Accept,
					JoyButton.B => UiNavCommand.Back,
					JoyButton.X => UiNavCommand.Secondary,
					JoyButton.Y => UiNavCommand.Tertiary,
					JoyButton.LeftShoulder => UiNavCommand.PrevMember,
					JoyButton.RightShoulder => UiNavCommand.NextMember,
					JoyButton.Start => UiNavCommand.Start,
					JoyButton.Back => UiNavCommand.View,
					JoyButton.LeftStick => UiNavCommand.LeftStickPress,
					JoyButton.RightStick => UiNavCommand.RightStickPress,
					JoyButton.DpadUp => UiNavCommand.Up,
					JoyButton.DpadDown => UiNavCommand.Down,
					JoyButton.DpadLeft => UiNavCommand.Left,
					JoyButton.DpadRight => UiNavCommand.Right,
					_ => UiNavCommand.None,
				};
				if (IsDirection(command)) {
					if (b.Pressed) return Hold(command, false);
					// Lifting a d-pad button releases only a hold the d-pad itself started.
					if (_held == command && !_heldByStick) _held = UiNavCommand.None;
					return UiNavCommand.None;
				}
				// Non-direction buttons fire on press only. A release never produces a command.
				return b.Pressed ? command : UiNavCommand.None;
			}
			case InputEventJoypadMotion m:
				switch (m.Axis) {
					case JoyAxis.LeftX: _stickX = m.AxisValue; return Stick();
					case JoyAxis.LeftY: _stickY = m.AxisValue; return Stick();
					// Scrolls a list rather than moving focus, so it carries no command.
					case JoyAxis.RightY:
						// The right stick has its own 0.25 deadzone, separate from StickThreshold.
						Scroll = MathF.Abs(m.AxisValue) >= 0.25f ? m.AxisValue : 0f;
						return UiNavCommand.None;
					case JoyAxis.TriggerLeft: return Trigger(ref _leftTrigger, m.AxisValue, UiNavCommand.PrevTab);
					case JoyAxis.TriggerRight: return Trigger(ref _rightTrigger, m.AxisValue, UiNavCommand.NextTab);
				}
				return UiNavCommand.None;
		}
		return UiNavCommand.None;
	}

	/// <summary>Advance the held direction by <paramref name="delta"/>, returning it again whenever a repeat is due,
	/// otherwise None.</summary>
	public UiNavCommand Tick(double delta) {
		// The frame stamp is taken on every call, held or not, so a gap of more than one frame shows as staleness.
		ulong frame = Engine.GetProcessFrames();
		ulong lastFrame = _lastTickFrame;
		_lastTickFrame = frame;
		if (_held == UiNavCommand.None || _suppressed) return UiNavCommand.None;
		// An interruption since the hold began, or a stale frame stamp, means this hold's repeats can't be trusted
		// to reflect the player's current intent: suppress further repeats until the direction is pressed again.
		if (_holdInterruptions != Interruptions || frame > lastFrame + 1) {
			_suppressed = true;
			return UiNavCommand.None;
		}
		_heldFor += delta;
		if (_heldFor < _nextRepeat) return UiNavCommand.None;
		// The next repeat is measured from the current held time, so one long delta yields a
		// single repeat rather than a burst.
		_nextRepeat = _heldFor + RepeatInterval;
		return _held;
	}

	/// <summary>The command a direction is, as a traversal to send.</summary>
	public static FocusDirection? Direction(UiNavCommand command) => command switch {
		UiNavCommand.Up => FocusDirection.Up,
		UiNavCommand.Down => FocusDirection.Down,
		UiNavCommand.Left => FocusDirection.Left,
		UiNavCommand.Right => FocusDirection.Right,
		_ => null,
	};

	/// <summary>A trigger's axis reading folded into a press: returns <paramref name="command"/> once when the
	/// trigger crosses the threshold, otherwise None.</summary>
	static UiNavCommand Trigger(ref bool down, float value, UiNavCommand command) {
		if (!down && value >= StickThreshold) {
			down = true;
			return command;
		}
		// Re-arms only once well back under the press point, so an easing trigger isn't read as a fresh press.
		if (down && value < 0.25f) down = false;
		return UiNavCommand.None;
	}

	static bool IsDirection(UiNavCommand c) => c is UiNavCommand.Up or UiNavCommand.Down or UiNavCommand.Left or UiNavCommand.Right;

	/// <summary>Start a directional hold: the press itself produces its command, later repeats come from
	/// <see cref="Tick"/>.</summary>
	UiNavCommand Hold(UiNavCommand direction, bool stick) {
		_held = direction;
		_heldByStick = stick;
		_suppressed = false;
		_holdInterruptions = Interruptions;
		// The stamp is reset here so the first Tick after a press isn't taken as a stale gap.
		_lastTickFrame = Engine.GetProcessFrames();
		_heldFor = 0.0;
		// The first repeat comes 0.40 s after the press, then every 0.12 s: at 0.40, 0.52, 0.64
		// and so on.
		_nextRepeat = RepeatDelay;
		return direction;
	}

	UiNavCommand Stick() {
		float ax = MathF.Abs(_stickX), ay = MathF.Abs(_stickY);
		UiNavCommand direction = UiNavCommand.None;
		if (MathF.Max(ax, ay) >= StickThreshold)
			direction = ax > ay
				? (_stickX < 0 ? UiNavCommand.Left : UiNavCommand.Right)
				: (_stickY < 0 ? UiNavCommand.Up : UiNavCommand.Down);
		if (direction != UiNavCommand.None) {
			// The same direction from a stick that already holds it returns None, so movement
			// above the threshold doesn't refire. A d-pad hold of that direction is taken over by
			// the stick.
			if (direction != _held || !_heldByStick) return Hold(direction, stick: true);
			return UiNavCommand.None;
		}
		// Back to neutral: a stick-driven hold is released only once the stick is well back in.
		if (_heldByStick && _held != UiNavCommand.None && MathF.Max(ax, ay) < StickThreshold * 0.5f)
			_held = UiNavCommand.None;
		return UiNavCommand.None;
	}
}
