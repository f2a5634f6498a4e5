namespace Pelbenia.Game.Ui.Components;

using System;
using Pelbenia.Core.World;
using Godot;

/// <summary>
/// A labeled value area: the label above (or left of, inline) the value. Framed by default;
/// <c>Framed = false</c> leaves it as plain text.
/// </summary>
[Tool, GlobalClass]
public partial class UiStatPanel : UiControl
{
	private string _label = "";
	private string _value = "";
	private string _detail = "";
	private int _labelSize = 24;
	private int _valueSize = 24;
	private UiColorRole _valueRole = UiColorRole.BodyText;
	private UiColorRole _detailRole = UiColorRole.BodyText;
	private bool _inline;
	private bool _framed = true;
	private float _detailWidth = 80f;
	private float _valueWidth;
	/// <summary>
	/// Side padding for the inline row in authored pixels; it is counted twice, once per side, in
	/// both sizing and drawing.
	/// </summary>
	private const float InlinePad = 22f;

	/// <summary>
	/// Null assignments are stored as empty text, so the drawing and sizing code can test Length
	/// without null checks.
	/// </summary>
	[Export] public string Label { get => _label; set => Change(ref _label, value ?? "", true); }
	[Export] public string Value { get => _value; set => Change(ref _value, value ?? "", true); }
	/// <summary>
	/// Tint roles pass false to Change, unlike text and size, since a colour change does not alter
	/// the minimum size.
	/// </summary>
	[Export] public UiColorRole ValueRole { get => _valueRole; set => Change(ref _valueRole, value, false); }

	[Export(PropertyHint.Range, "6,96,1")] public int LabelSize { get => _labelSize; set => Change(ref _labelSize, value, true); }
	[Export(PropertyHint.Range, "6,96,1")] public int ValueSize { get => _valueSize; set => Change(ref _valueSize, value, true); }

	/// <summary>Label at the left, value right-aligned on the same row.</summary>
	[Export]
	public bool Inline { get => _inline; set => Change(ref _inline, value, true); }

	/// <summary>An optional trailing detail after an inline <see cref="Value"/>.</summary>
	[Export]
	public string Detail { get => _detail; set => Change(ref _detail, value ?? "", true); }
	[Export] public UiColorRole DetailRole { get => _detailRole; set => Change(ref _detailRole, value, false); }

	/// <summary>Reserved width of the detail column, in authored pixels.</summary>
	[Export(PropertyHint.Range, "0,400,1")]
	public float DetailWidth { get => _detailWidth; set => Change(ref _detailWidth, value, true); }

	/// <summary>
	/// Inline value column width in authored pixels, used when a detail is shown; 0 lets the value
	/// span the whole row.
	/// </summary>
	[Export(PropertyHint.Range, "0,400,1")]
	public float ValueWidth { get => _valueWidth; set => Change(ref _valueWidth, value, true); }

	/// <summary>
	/// Faded-border box around the panel; false draws just label and value.
	/// </summary>
	[Export]
	public bool Framed { get => _framed; set => Change(ref _framed, value, false); }

	/// <summary>The model's color slot as a tint role.</summary>
	public static UiColorRole RoleOf(StatColor color) => color switch
	{
		StatColor.Friendly => UiColorRole.Friendly,
		StatColor.Combat => UiColorRole.Combat,
		StatColor.New => UiColorRole.NewText,
		_ => UiColorRole.BodyText,
	};

	/// <summary>Pairs a stat's text and color slot.</summary>
	public void SetStat(StatText stat)
	{
		Value = stat.Text ?? "";
		ValueRole = RoleOf(stat.Color);
	}

	public override Vector2 _GetMinimumSize()
	{
		var font = UiFonts.Title;
		float vw = font.GetStringSize(_value, HorizontalAlignment.Left, -1f, _valueSize).X;
		if (_inline)
		{
			// Inline width sums label, value, the reserved detail column when a detail exists, and
			// both side pads plus a small gap; label 100, value 40, detail 80 gives
			// 100+40+80+44+22 = 286.
			float width = UiFonts.Width(font, _label, _labelSize, true) + vw
				+ (_detail.Length > 0 ? _detailWidth : 0f) + 2f * InlinePad + 22f;
			float row = MathF.Max(font.GetHeight(_labelSize), font.GetHeight(_valueSize));
			return new Vector2(MathF.Ceiling(width), MathF.Ceiling(row + 12f));
		}
		// Stacked layout is as wide as the wider of label and value, plus 24 for the frame
		// margins.
		float w = MathF.Max(UiFonts.Width(font, _label, _labelSize, true), vw);
		// An empty value adds no second line, matching the draw path that centres the label alone.
		float h = font.GetHeight(_labelSize) + (_value.Length > 0 ? font.GetHeight(_valueSize) : 0f);
		return new Vector2(MathF.Ceiling(w + 24f), MathF.Ceiling(h + 12f));
	}

	public override void _Draw()
	{
		var d = UiDraw.Begin(this);
		var r = d.Rect(new Rect2(Vector2.Zero, Size));
		// The frame is drawn first so the text paints over its fill.
		if (_framed)
		{
			var faded = UiStyle.Color(UiColorRole.FadedBorder);
			d.Box(r, UiStyle.Color(UiColorRole.RaisedFill), faded, d.Stroke(2f), d.Px(14f));
		}
		var font = UiFonts.Title;
		var text = UiStyle.Color(UiColorRole.TitleText);
		if (_inline)
		{
			DrawInline(d, r, font, text);
			return;
		}
		// With no value the label takes the whole rect, centred vertically as well as
		// horizontally.
		if (_value.Length == 0)
		{
			d.Text(r, _label, font, d.FontPx(_labelSize), text, HorizontalAlignment.Center, true);
			return;
		}
		// Rounding the split keeps the two text rows on whole pixels; a height of 61 at the origin
		// gives mid 31.
		float mid = MathF.Round(r.Position.Y + r.Size.Y * 0.5f);
		d.Text(new Rect2(r.Position.X, r.Position.Y, r.Size.X, mid - r.Position.Y), _label, font, d.FontPx(_labelSize),
			text, HorizontalAlignment.Center, true);
		d.Text(new Rect2(r.Position.X, mid, r.Size.X, r.End.Y - mid), _value, font, d.FontPx(_valueSize),
			UiStyle.Color(_valueRole), HorizontalAlignment.Center, false);
	}

	/// <summary>Label at the left; value right-aligned, with the detail column at the far right.</summary>
	private void DrawInline(UiDraw d, Rect2 r, Font font, Color text)
	{
		float pad = d.Px(InlinePad);
		// The inner rect insets only the sides, so text keeps the full row height for vertical
		// centring.
		var inner = new Rect2(r.Position.X + pad, r.Position.Y, r.Size.X - 2f * pad, r.Size.Y);
		d.Text(inner, _label, font, d.FontPx(_labelSize), text, HorizontalAlignment.Left, true);
		float vright = inner.End.X;
		if (_detail.Length > 0)
		{
			float dw = d.Px(_detailWidth);
			d.Text(new Rect2(vright - dw, inner.Position.Y, dw, inner.Size.Y), _detail, font, d.FontPx(_valueSize),
				UiStyle.Color(_detailRole), HorizontalAlignment.Right, false);
			// The value's right edge moves left past the detail column so the two never overlap.
			vright -= dw;
		}
		if (_value.Length > 0)
		{
			// ValueWidth, when set alongside a detail, pins the value column width.
			float vw = _detail.Length > 0 && _valueWidth > 0f ? d.Px(_valueWidth) : inner.Size.X;
			d.Text(new Rect2(vright - vw, inner.Position.Y, vw, inner.Size.Y), _value, font, d.FontPx(_valueSize),
				UiStyle.Color(_valueRole), HorizontalAlignment.Right, false);
		}
	}
}
