using System;
using Pelbenia.Game.Ui.Components;
using Godot;

namespace Pelbenia.Game.Ui.Loading;

/// <summary>
/// Progress bar.
///
/// The fill is a CHILD of this bar, so it clips with it: shifting the
/// fill's position left hides the part of it that is not yet filled.
/// </summary>
[Godot.Tool]
[GlobalClass]
public partial class UiLoadBar : UiControl
{
	private float _value;
	private UiColorRole _fill = UiColorRole.Accent;
	private UiLoadBarFill _bar;
	private float _radius = 8f;

	[Export(PropertyHint.Range, "0,1,0.001")]
	public float Value { get => _value; set => SetValueNow(value); }

	[Export]
	public UiColorRole FillRole
	{
		get => _fill;
		set { Change(ref _fill, value); _bar?.QueueRedraw(); }
	}

	[Export(PropertyHint.Range, "0,40,0.5")]
	public float Radius
	{
		get => _radius;
		set { Change(ref _radius, value); _bar?.QueueRedraw(); }
	}

	public UiLoadBar() => ClipChildren = ClipChildrenMode.AndDraw;

	public override void _Ready()
	{
		_bar = new UiLoadBarFill
		{
			Bar = this, Name = "Fill",
			MouseFilter = MouseFilterEnum.Ignore,
		};
		// The fill is added as a front internal child, so it stays out of the scene's own child
		// list and draws above the track.
		AddChild(_bar, false, InternalMode.Front);
		Resized += Place;
		Place();
	}

	private void Place()
	{
		if (_bar == null)
		{
			return;
		}
		// The fill always matches the bar's full size, and only its position changes. Clipping
		// hides whatever part is shifted out.
		_bar.Size = Size;
		SetValueNow(_value);
	}

	public void SetValueNow(float value)
	{
		// Value is clamped to 0..1, so the slack can never go negative or exceed the full width.
		_value = Math.Clamp(value, 0f, 1f);
		// Before _Ready, or while out of the tree, only the value is stored. Place reapplies it
		// once the fill exists.
		if (_bar == null || !IsInsideTree())
		{
			return;
		}

		// The unfilled width is rounded in canvas pixels, then converted
		// back into this bar's own units.
		Transform2D g = GetGlobalTransformWithCanvas();
		float scale = g.X.Length();
		// A zero or near-zero scale would make the division by scale blow up, so it falls back to
		// 1.
		if (scale <= 0.0001f)
		{
			scale = 1f;
		}
		// Rounding happens at canvas scale so the fill edge lands on whole screen pixels. At scale
		// 2, a width of 100 and value 0.3 gives a slack of round(140)/2 = 70 bar units.
		float slack = MathF.Round(Size.X * (1f - _value) * scale) / scale;
		Vector2 shifted = new(-slack, 0f);
		_bar.Position = shifted;

		// The fill's transform is also pushed straight onto the rendering server.
		RenderingServer.CanvasItemSetTransform(
			_bar.GetCanvasItem(), new Transform2D(0f, shifted));
	}

	public override void _Draw()
	{
		var ui = UiDraw.Begin(this);
		Rect2 r = ui.Rect(new Rect2(Vector2.Zero, Size));
		// The corner radius is capped at half the height so the track's ends stay round.
		ui.Box(r, UiStyle.Color(UiColorRole.BarTrack), default,
			0, MathF.Min(ui.Px(_radius), r.Size.Y / 2f));
	}

	protected override void OnThemeChanged()
	{
		base.OnThemeChanged();
		_bar?.QueueRedraw();
	}
}

/// <summary>The gauge.</summary>
public partial class UiLoadBarFill : Godot.Control
{
	public UiLoadBar Bar { get; set; }

	public override void _Draw()
	{
		var ui = UiDraw.Begin(this);
		Rect2 r = ui.Rect(new Rect2(Vector2.Zero, Size));
		// With no Bar set, the fill falls back to the Accent role.
		ui.Box(r, UiStyle.Color(Bar?.FillRole ?? UiColorRole.Accent), default, 0, 0f);
	}
}
