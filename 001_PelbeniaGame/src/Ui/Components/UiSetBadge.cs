using Godot;

namespace Pelbenia.Game.Ui.Components;

/// <summary>
/// A tab's set marker: the number on an accent disc — the "which equip set is this" chip.
/// </summary>
[Tool, GlobalClass]
public partial class UiSetBadge : UiControl {

	/// <summary>What's drawn on the disc</summary>
	[Export] public string Number {
		get => _number;
		// Null becomes an empty string, so drawing never meets null text.
		set => Change(ref _number, value ?? "");
	}

	string _number = "1";

	public override void _Draw() {
		var d = UiDraw.Begin(this);
		var rect = d.Rect(new Rect2(Vector2.Zero, Size));
		var side = Mathf.Min(rect.Size.X, rect.Size.Y);
		// The disc is the largest square centered in the box, so a wide tab still gets a round
		// chip.
		var disc = new Rect2(rect.Position + (rect.Size - new Vector2(side, side)) / 2, new Vector2(side, side));
		var accent = UiStyle.Color(UiColorRole.Accent);
		d.Box(disc, accent, accent, 0, side * 0.22f);
		var ink = UiStyle.Color(UiColorRole.Panel);
		// Ink is forced opaque so the number stays solid whatever alpha the panel color has.
		ink.A = 1;
		d.Text(disc, _number, UiFonts.Title,
			System.Math.Max(1, (int)Mathf.Round(side * 0.62f)), ink);
	}
}
