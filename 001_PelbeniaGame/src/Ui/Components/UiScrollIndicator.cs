using System;
using Godot;
using static Godot.Control;

namespace Pelbenia.Game.Ui.Components;

/// <summary>
/// Quiet right-edge indicator for overflowing scroll areas: a thin rounded thumb in a
/// faint track, shown only while the content overflows; the track fades in on hover,
/// the thumb goes accent on hover/drag. Sits over the tail of text, so its draw region
/// is a gutter the text reflows out of (<see cref="ContentInset"/>). Parent it with
/// <see cref="Create"/> so layout (anchors and offsets) and redraw are handled.
/// </summary>
[Tool]
public partial class UiScrollIndicator : UiControl, IUiProbeParts {

	/// <summary>Pixels the wheel moves the scroll position per notch</summary>
	public float WheelStep { get; set; } = 60f;

	/// <summary>Thumb width — the meter's width</summary>
	public const float Width = 6f;

	/// <summary>
	/// Indent of the thumb from the right edge and of the track from the top and bottom
	/// of the layout box.
	/// </summary>
	public const float EdgeInset = 8f;

	/// <summary>Gap between the track's last draw-y and the bottom of its layout box</summary>
	public const float EndInset = 8f;

	/// <summary>Minimum thumb length, px</summary>
	public const float MinLength = 36f;

	/// <summary>Layout width: the meter plus a margin out from it to catch the mouse</summary>
	public const float HitWidth = 22f;

	/// <summary>Right reservation text should honor, so it reflows clear of the gutter; see <see cref="TextGutter"/></summary>
	public const float ContentInset = 14f;

	/// <summary>
	/// The part text truncates to: the track plus a readability margin, so the displaced
	/// tail stays legible up to the track instead of fading over it.
	/// </summary>
	public const float TextGutter = 18f;

	/// <summary>Track opacity relative to the border color, drawn on hover/drag</summary>
	public const float TrackAlpha = 0.3f;

	float _content, _view, _value;
	bool _hover, _drag;
	float _dragStartY, _dragStartValue;

	/// <summary>Probe schema: the thumb face, plus top/bottom overflow hints — each absent until the list actually scrolls</summary>
	public (Control, Rect2)? ProbePart(string kind, int index) {
		// geometry matches Draw() and the hit tests exactly
		var x = Size.X - EdgeInset - Width;
		var (trackY, trackH) = Track();
		switch (kind) {
			case "thumb": { var (y, h) = Thumb(); return (this, new Rect2(x, y, Width, h)); }
			// The overflow hints are 6 px strips at the track's top and bottom ends.
			case "top": return (this, new Rect2(x, trackY, Width, 6));
			case "bottom": return (this, new Rect2(x, trackY + trackH - 6, Width, 6));
			default: return null;
		}
	}

	/// <summary>Space-separated names, for the probe schema — only when there's overflow to mark</summary>
	public string ProbeParts => Overflowing ? "thumb top bottom" : "";

	/// <summary>The user wants to scroll to this position (drag, track click, wheel)</summary>
	public event System.Action<float> ScrollRequested;

	/// <summary>Overflow appeared or disappeared — the host reacts to its own scroll state</summary>
	public event System.Action<bool> OverflowChanged;

	/// <summary>Content overflows the view — the gate for drawing and accepting input</summary>
	public bool Overflowing => _content > _view + 0.5f && _view > 0f;

	/// <summary>How far content can scroll: content above view, 0 otherwise</summary>
	public float MaxScroll => Mathf.Max(0, _content - _view);

	public bool Dragging => _drag;

	public static UiScrollIndicator Create(Control host) {
		var indicator = new UiScrollIndicator { Name = "ScrollIndicator" };
		indicator.SetAnchorsAndOffsetsPreset(LayoutPreset.RightWide);
		// With the right-wide preset, a negative left offset gives a strip of HitWidth along the
		// right edge, full height.
		indicator.OffsetLeft = -HitWidth;
		indicator.OffsetRight = 0;
		// Internal back placement keeps the indicator out of the host's ordinary child list.
		host.AddChild(indicator, false, InternalMode.Back);
		return indicator;
	}

	public void Set(float content, float view, float value) {
		// Unchanged input skips the redraw and the overflow event, so hosts can call this every
		// frame.
		if (content == _content && view == _view && value == _value) return;
		var was = Overflowing;
		_content = content; _view = view; _value = value;
		var now = Overflowing;
		// dormant indicators must not swallow the host's clicks — in play; in the editor,
		// staying hit-testable keeps them inspectable and grabbable for repositioning
		if (!Engine.IsEditorHint()) MouseFilter = now ? MouseFilterEnum.Stop : MouseFilterEnum.Ignore;
		// A drag cannot outlive the overflow; otherwise a later overflow would resume it on the
		// first motion.
		if (!now) _drag = false;
		QueueRedraw();
		// Compares against the state read before the fields changed, so the event fires once per
		// transition, never on plain scroll updates.
		if (was != now) OverflowChanged?.Invoke(now);
	}

	(float y, float h) Track() => (EdgeInset, Mathf.Max(0, Size.Y - EdgeInset * 2));

	(float y, float h) Thumb() {
		var (trackY, trackH) = Track();
		// min floors at the track height so constrained arrangements can't invert the clamp bounds
		var h = Math.Clamp(trackH * _view / Mathf.Max(1, _content), Mathf.Min(MinLength, trackH), trackH);
		float maxScroll = MaxScroll;
		// Thumb travel is the track left after the thumb, scaled by scroll fraction. Track 200,
		// thumb 50, value 300 of max 600 puts the thumb 75 px below the track top.
		var y = maxScroll > 0 ? (trackH - h) * Math.Clamp(_value / maxScroll, 0f, 1f) : 0f;
		return (trackY + y, h);
	}

	void Request(float value) {
		// Clamping here lets wheel, page and drag all overshoot freely, and an already-reached
		// edge raises no event.
		var clamped = Math.Clamp(value, 0f, MaxScroll);
		if (clamped != _value) ScrollRequested?.Invoke(clamped);
	}

	public override void _GuiInput(InputEvent e) {
		// Without overflow no input is taken, matching the ignore filter set in play.
		if (!Overflowing) return;
		switch (e) {
			case InputEventMouseButton { Pressed: true } wheel when wheel.ButtonIndex is MouseButton.WheelUp or MouseButton.WheelDown:
				Request(_value + (wheel.ButtonIndex == MouseButton.WheelDown ? WheelStep : -WheelStep));
				AcceptEvent();
				break;
			case InputEventMouseButton { Pressed: true } button when button.ButtonIndex == MouseButton.Left:
				var (thumbY, thumbH) = Thumb();
				if (button.Position.Y >= thumbY && button.Position.Y <= thumbY + thumbH) {
					_drag = true;
					_dragStartY = button.Position.Y;
					_dragStartValue = _value;
					QueueRedraw();
				} else {
					// a page per click: jump one viewport toward the click
					Request(_value + (button.Position.Y < thumbY ? -_view : _view));
				}
				AcceptEvent();
				break;
			// Release is accepted even without a drag, so the host never sees half a click.
			case InputEventMouseButton { Pressed: false } button when button.ButtonIndex == MouseButton.Left:
				if (_drag) { _drag = false; QueueRedraw(); }
				AcceptEvent();
				break;
			case InputEventMouseMotion motion when _drag:
				var (_, trackH) = Track();
				var travel = trackH - Thumb().h;
				// A thumb filling the whole track leaves zero travel; the guard avoids dividing by
				// it.
				if (travel > 0)
					Request(_dragStartValue + (motion.Position.Y - _dragStartY) * MaxScroll / travel);
				AcceptEvent();
				break;
		}
	}

	public override void _Notification(int what) {
		base._Notification(what);
		// The guards skip redraws when the hover state did not change.
		if (what == NotificationMouseEnter && !_hover) { _hover = true; QueueRedraw(); }
		else if (what == NotificationMouseExit && _hover) { _hover = false; QueueRedraw(); }
	}

	public override void _Draw() {
		if (!Overflowing) return;
		var d = UiDraw.Begin(this);
		var x = Size.X - EdgeInset - Width;
		var radius = d.Px(Width / 2);
		bool active = _hover || _drag;

		// track: only on hover/drag — idle, the thumb alone is enough
		if (active) {
			var (trackY, trackH) = Track();
			d.Box(d.Rect(new Rect2(x, trackY, Width, trackH)),
				UiStyle.Color(UiColorRole.FadedBorder) with { A = UiStyle.Color(UiColorRole.FadedBorder).A * TrackAlpha },
				new Color(), 0, radius);
		}

		// thumb
		var (y, h) = Thumb();
		d.Box(d.Rect(new Rect2(x, y, Width, h)),
			active ? UiStyle.Color(UiColorRole.Accent) : UiStyle.Color(UiColorRole.FadedBorder),
			new Color(), 0, radius);
	}
}
