using System.Globalization;
using System.Text;
using Pelbenia.Game.Ui.Components;
using Godot;

namespace Pelbenia.Game.Ui.Loading;

/// <summary>
/// The loading screen, scene-instanced from Ui/Loading/LoadingScreen.tscn.
/// </summary>
public partial class UiLoadingScreen : Godot.Control
{
	public const string ScenePath = "res://Ui/Loading/LoadingScreen.tscn";

	private UiImage _logo;
	private UiImage _image;
	private UiLoadBar _bar;
	private UiText _label;
	private UiText _hint;
	private UiText _nextHint;

	public override void _Ready()
	{
		_logo = GetNode<UiImage>("Band/Logo");
		_image = GetNode<UiImage>("Band/Image");
		_bar = GetNode<UiLoadBar>("Band/Bar");
		_label = GetNode<UiText>("Band/Label");
		_hint = GetNode<UiText>("Band/Hint");
		_nextHint = GetNode<UiText>("Band/NextHint");
	}

	public void SetLogo(Texture2D logo) => _logo.Texture = UiImage.Opaque(logo);

	public void Fill(Texture2D image, Rect2 region,
		string label, string hint, string nextHint)
	{
		_image.Texture = image;
		_image.Region = region;
		_label.Text = label;
		_hint.Text = hint;
		_nextHint.Text = nextHint;
		// Fill resets the pair: the current hint is shown and the next one is hidden.
		_hint.Modulate = Colors.White;
		_nextHint.Modulate = Colors.Transparent;
	}

	public void SetProgressNow(float value) => _bar.SetValueNow(value);

	/// <summary>
	/// Shows the next hint and hides the current one, then the two labels
	/// trade places.
	/// </summary>
	public void SwapHintNow()
	{
		ModulateNow(_hint, Colors.Transparent);
		ModulateNow(_nextHint, Colors.White);
		(_hint, _nextHint) = (_nextHint, _hint);
	}

	/// <summary>
	/// Sets Modulate and also pushes it straight to the rendering server.
	/// </summary>
	private static void ModulateNow(CanvasItem item, Color color)
	{
		item.Modulate = color;
		// Modulate is also set on the rendering server, so the change shows without waiting for
		// the normal property update.
		RenderingServer.CanvasItemSetModulate(item.GetCanvasItem(), color);
	}

	/// <summary>
	/// Placement in WINDOW pixels: every rect rides the real canvas
	/// transform. `region` is the source rect on the sheet.
	/// </summary>
	public void Describe(StringBuilder sb)
	{
		Rect2 region = _image.Region;
		sb.Append(" region=")
			.Append(Fmt(region.Position.X)).Append(',')
			.Append(Fmt(region.Position.Y)).Append(',')
			.Append(Fmt(region.Size.X)).Append(',')
			.Append(Fmt(region.Size.Y));
		Rect(sb, "panel", _image);
		Rect(sb, "logo", _logo);
		Rect(sb, "bar", _bar);
		Rect(sb, "label", _label);
		// After SwapHintNow, this reports the hint that is currently visible.
		Rect(sb, "hint", _hint);
		sb.Append(" bar_value=").Append(Fmt(_bar.Value));
		sb.Append(" label=\"").Append(UiFonts.Caps(_label.Text)).Append('"');
		sb.Append(" logo_texture=")
			.Append(_logo.Texture != null ? 1 : 0);
	}

	private static void Rect(StringBuilder sb, string name, Godot.Control c)
	{
		Transform2D g = c.GetGlobalTransformWithCanvas();
		Vector2 origin = g * Vector2.Zero;
		// Only the X axis scale is used, for both width and height, so this assumes a uniform,
		// unrotated transform.
		Vector2 size = c.Size * g.X.Length();
		sb.Append(' ').Append(name).Append('=')
			.Append(Mathf.RoundToInt(origin.X)).Append(',')
			.Append(Mathf.RoundToInt(origin.Y)).Append(',')
			.Append(Mathf.RoundToInt(size.X)).Append(',')
			.Append(Mathf.RoundToInt(size.Y));
	}

	/// <summary>
	/// Uses invariant culture and at most four decimals, so output is the same in every locale.
	/// </summary>
	private static string Fmt(float v) =>
		v.ToString("0.####", CultureInfo.InvariantCulture);
}
