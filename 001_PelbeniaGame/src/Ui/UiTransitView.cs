using Pelbenia.Game.Ui.Components;
using Godot;

namespace Pelbenia.Game.Ui;

/// <summary>The travel card: a bordered bar holding the destination text, with an icon beside it. Gathered shows
/// border, icon and text in the focus colour; otherwise they are dimmed.</summary>
public partial class UiTransitView : UiRoot {
	public const float Top = 180;
	/// <summary>Gap between the stacked barks, and between the bar's right end and the figure.</summary>
	public const float BarkGap = 8;
	Control _banner = null!;
	UiPanel _bar = null!;
	UiText _text = null!;
	UiImage _icon = null!;

	/// <summary>
	/// Starts at -1 so the first Place always writes the offsets.
	/// </summary>
	float _top = -1;

	public override void _Ready() {
		base._Ready();
		_banner = GetNode<Control>("Banner");
		_bar = GetNode<UiPanel>("Banner/Bar");
		_text = GetNode<UiText>("Banner/Bar/Text");
		_icon = GetNode<UiImage>("Banner/Icon");
		_text.Text = "";
		_icon.Texture = UiArt.Get("icons", "transit", 72);
		SetGathered(true);
		Place(Top);
	}
	/// <summary>The destination text. Empty while there's nothing to show.</summary>
	public string Text => _text?.Text ?? "";
	public Rect2 BarRect => _bar?.GetGlobalRect() ?? default;
	public Rect2 IconRect => _icon?.GetGlobalRect() ?? default;
	/// <summary>Where the banner sits with its top edge at <paramref name="top"/>, without moving it.</summary>
	public Rect2 BannerRectAt(float top) {
		if (_banner is null) return default;
		Rect2 r = _banner.GetGlobalRect();
		// Offsets are in unscaled layout units, so the shift is multiplied by UiScaleFactor to
		// land in global pixels. For example, top 200 against OffsetTop 180 at scale 1.5 moves the
		// rect down 30.
		r.Position = new Vector2(r.Position.X, r.Position.Y + (top - _banner.OffsetTop) * UiScaleFactor);
		return r;
	}
	public bool HasIcon => _icon?.Texture is not null;

	/// <summary>Only touches the label when the text actually changes, so it can be called every frame.</summary>
	public void SetText(string text) {
		if (_text is not null && _text.Text != text) _text.Text = text;
	}
	public void SetGathered(bool gathered) {
		if (_bar is null || gathered == _gathered) return;
		_gathered = gathered;
		var role = gathered ? UiColorRole.FocusBorder : UiColorRole.FadedBorder;
		_bar.BorderRole = role;
		_icon.TintRole = role;
		_text.ColorRole = gathered ? UiColorRole.FocusBorder : UiColorRole.TitleText;
	}
	/// <summary>
	/// Null until the first SetGathered, so the call in _Ready always applies the colours instead
	/// of matching a default false.
	/// </summary>
	bool? _gathered;
	public void Place(float top) {
		if (_banner is null || top == _top) return;
		_top = top;
		// The height is taken before OffsetTop moves, so the banner keeps its size and only
		// shifts.
		float height = _banner.OffsetBottom - _banner.OffsetTop;
		_banner.OffsetTop = top;
		_banner.OffsetBottom = top + height;
	}
}
