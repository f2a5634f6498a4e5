/*
 * Draws a defense badge sized to fit the control: a box with the art's aspect ratio is centered in
 * the rect and filled with the defense icon or a fallback shield polygon, both in the faded border
 * color. The caption and value are then drawn centered over it. The setters swap null for an empty
 * string before calling Change.
 */
using System;
using Godot;

namespace Pelbenia.Game.Ui.Components;

// Defense badge: the defense icon (a shield outline when the art is missing) in the faded
// border tone, with the caption above and the value below.
[Tool]
[GlobalClass]
public partial class UiDefBadge : UiControl
{
	private const float ArtWidth = 62.265f, ArtHeight = 66.25f;

	private string _caption = "DEF";
	private string _value = "";

	[Export] public string Caption { get => _caption; set => Change(ref _caption, value ?? ""); }
	[Export] public string Value { get => _value; set => Change(ref _value, value ?? ""); }

	/// <summary>
	/// Static scratch buffer shared by every instance and refilled on each fallback draw.
	/// </summary>
	private static readonly Vector2[] Shield = new Vector2[7];

	public override void _Draw()
	{
		var canvas = UiDraw.Begin(this);
		var r = canvas.Rect(new Rect2(Vector2.Zero, Size));
		var font = UiFonts.Title;

		// Height is the smaller of the rect height and 72% of the width scaled to the art's
		// aspect. For a 100x200 rect that gives 76.6, so hw is 72.
		float hh = MathF.Min(r.Size.Y, r.Size.X * 0.72f * ArtHeight / ArtWidth);
		float hw = hh * ArtWidth / ArtHeight;
		var panel = new Rect2(r.Position + (r.Size - new Vector2(hw, hh)) / 2f, new Vector2(hw, hh));
		var faded = UiStyle.Color(UiColorRole.FadedBorder);
		var gear = UiArt.Get("icons", "defense", (int)MathF.Round(hh), ArtHeight);

		if (gear is not null)
			canvas.PixelTexture(panel, gear, faded);
		else
		{
			// Corners are cut by 12% of the width, and the sides run straight down to 60% of the
			// height before meeting at the bottom center.
			float inset = panel.Size.X * 0.12f;
			float shoulder = panel.Position.Y + panel.Size.Y * 0.6f;
			Shield[0] = new Vector2(panel.Position.X + inset, panel.Position.Y);
			Shield[1] = new Vector2(panel.End.X - inset, panel.Position.Y);
			Shield[2] = new Vector2(panel.End.X, panel.Position.Y + inset);
			Shield[3] = new Vector2(panel.End.X, shoulder);
			Shield[4] = new Vector2(panel.Position.X + panel.Size.X / 2f, panel.End.Y);
			Shield[5] = new Vector2(panel.Position.X, shoulder);
			Shield[6] = new Vector2(panel.Position.X, panel.Position.Y + inset);
			canvas.Polygon(Shield, faded);
		}

		// Font sizes scale with the height, and Math.Max keeps them at least 1 on tiny controls.
		canvas.Text(new Rect2(panel.Position.X, panel.Position.Y + hh * 0.1f, hw, hh * 0.32f),
			_caption, font, Math.Max(1, (int)MathF.Round(hh * 0.26f)), UiStyle.Color(UiColorRole.Accent), HorizontalAlignment.Center);
		canvas.Text(new Rect2(panel.Position.X, panel.Position.Y + hh * 0.38f, hw, hh * 0.38f),
			_value, font, Math.Max(1, (int)MathF.Round(hh * 0.36f)), Colors.White, HorizontalAlignment.Center);
	}
}
