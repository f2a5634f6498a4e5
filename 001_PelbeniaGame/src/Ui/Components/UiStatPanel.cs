using Godot;
using Pelbenia.Core.World;

namespace Pelbenia.Game.Ui.Components;

// A value panel: an optional label over a large value, stacked in a framed box, or a
// single merged row when Inline (label left, value right, and an optional detail column
// at the right edge). Pill = capsule-shaped frame; note = a third line under the value.
// Colours are UiColorRole names (serialized).
[Tool, GlobalClass]
public partial class UiStatPanel : UiControl
{
    /// <summary>
    /// Applied once on each side of the inline row when drawing; _GetMinimumSize counts it three
    /// times, once more for the gap between label and value.
    /// </summary>
    private const float InlinePad = 22f;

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
    private bool _pill;
    private string _note = "";
    private int _noteSize = 16;
    private UiColorRole _noteRole = UiColorRole.Accent;
    private UiColorRole _labelRole = UiColorRole.TitleText;
    private UiColorRole _borderRole = UiColorRole.FadedBorder;
    private float _labelAlpha = 1f;

    /// <summary>
    /// Null becomes "", so the Length checks in sizing and drawing never see null.
    /// </summary>
    [Export] public string Label { get => _label; set => Change(ref _label, value ?? "", true); }
    [Export] public string Value { get => _value; set => Change(ref _value, value ?? "", true); }
    [Export] public UiColorRole ValueRole { get => _valueRole; set => Change(ref _valueRole, value); }
    [Export(PropertyHint.Range, "6,96,1")] public int LabelSize { get => _labelSize; set => Change(ref _labelSize, value, true); }
    [Export(PropertyHint.Range, "6,96,1")] public int ValueSize { get => _valueSize; set => Change(ref _valueSize, value, true); }
    [Export] public bool Inline { get => _inline; set => Change(ref _inline, value, true); }
    // Right-column detail of the inline form.
    [Export] public string Detail { get => _detail; set => Change(ref _detail, value ?? "", true); }
    [Export] public UiColorRole DetailRole { get => _detailRole; set => Change(ref _detailRole, value); }
    [Export(PropertyHint.Range, "0,400,1")] public float DetailWidth { get => _detailWidth; set => Change(ref _detailWidth, value, true); }
    // Width of the inline value lane left of the detail column. 0 = the value may span
    // the whole row.
    [Export(PropertyHint.Range, "0,400,1")] public float ValueWidth { get => _valueWidth; set => Change(ref _valueWidth, value, true); }
    // Frame + raised fill behind the text; off = text only.
    [Export] public bool Framed { get => _framed; set => Change(ref _framed, value); }
    [Export] public bool Pill { get => _pill; set => Change(ref _pill, value); }
    [Export] public string Note { get => _note; set => Change(ref _note, value ?? "", true); }
    [Export(PropertyHint.Range, "6,96,1")] public int NoteSize { get => _noteSize; set => Change(ref _noteSize, value, true); }
    [Export] public UiColorRole NoteRole { get => _noteRole; set => Change(ref _noteRole, value); }
    // The label's colour and its opacity.
    [Export] public UiColorRole LabelRole { get => _labelRole; set => Change(ref _labelRole, value); }
    [Export(PropertyHint.Range, "0,1,0.01")]
    public float LabelAlpha { get => _labelAlpha; set => Change(ref _labelAlpha, Mathf.Clamp(value, 0f, 1f)); }
    // The frame colour.
    [Export] public UiColorRole BorderRole { get => _borderRole; set => Change(ref _borderRole, value); }

    // Stat colours -> colour roles.
    public static UiColorRole RoleOf(StatColor color) => color switch
    {
        StatColor.Green => UiColorRole.Friendly,
        StatColor.Red => UiColorRole.Combat,
        StatColor.Orange => UiColorRole.NewText,
        _ => UiColorRole.BodyText,
    };

    public void SetStat(StatText stat)
    {
        // A null stat text clears the value, which also switches the stacked form to the
        // label-only layout.
        Value = stat.Text ?? "";
        ValueRole = RoleOf(stat.Color);
    }

    public override Vector2 _GetMinimumSize()
    {
        var font = UiFonts.Title;
        float value = font.GetStringSize(_value, fontSize: _valueSize).X;
        if (_inline)
        {
            // ValueWidth is not counted here, only DetailWidth and only when a detail is set. For
            // example, label 100, value 60 and detail 80 give 100 + 60 + 80 + 66 = 306, or 226
            // without a detail.
            float w = UiFonts.Width(font, _label, _labelSize, true) + value +
                      (_detail.Length > 0 ? _detailWidth : 0f) + 3f * InlinePad;
            float h = Mathf.Max(font.GetHeight(_labelSize), font.GetHeight(_valueSize));
            return new Vector2(Mathf.Ceil(w), Mathf.Ceil(h + 12f));
        }
        float width = Mathf.Max(UiFonts.Width(font, _label, _labelSize, true), value);
        float height = font.GetHeight(_labelSize) +
                       (_value.Length > 0 ? font.GetHeight(_valueSize) : 0f) +
                       (_note.Length > 0 ? font.GetHeight(_noteSize) : 0f);
        // 24 adds 12 of horizontal margin per side, and 12 adds vertical margin in both forms.
        return new Vector2(Mathf.Ceil(width + 24f), Mathf.Ceil(height + 12f));
    }

    public override void _Draw()
    {
        var d = UiDraw.Begin(this);
        Rect2 panel = d.Rect(new Rect2(Vector2.Zero, Size));
        if (_framed)
        {
            var border = UiStyle.Color(_borderRole);
            // Raised fill and frame; a pill rounds the corners to half the height.
            d.Box(panel, UiStyle.Color(UiColorRole.RaisedFill), border, d.Stroke(2f),
                  _pill ? panel.Size.Y / 2f : d.Px(14f));
        }
        var font = UiFonts.Title;
        var text = UiStyle.Color(_labelRole);
        // Only the label is faded; the value, note and detail keep their roles' full colour.
        text.A *= _labelAlpha;
        if (_inline)
        {
            DrawInline(d, panel, font, text);
            return;
        }
        // With no value, the note is not drawn even if it is set.
        if (_value.Length == 0)
        {
            // One-line panel -- label line only; no reserved space for the absent
            // value line.
            d.Text(panel, _label, font, d.FontPx(_labelSize), text, HorizontalAlignment.Center, true);
            return;
        }
        if (_note.Length > 0)
        {
            // Label, value and note centred in three stacked line boxes.
            float hLabel = font.GetHeight(_labelSize);
            float hValue = font.GetHeight(_valueSize);
            float hNote = font.GetHeight(_noteSize);
            // The three-line block is centred and its top rounded to a whole pixel. For example,
            // at a scale of 1 with line heights 30, 30 and 20 in a 100-high panel, the label
            // starts 10 down.
            float y0 = panel.Position.Y + Mathf.Round((panel.Size.Y - d.Px(hLabel + hValue + hNote)) / 2f);
            d.Text(new Rect2(panel.Position.X, y0, panel.Size.X, d.Px(hLabel)), _label, font,
                   d.FontPx(_labelSize), text, HorizontalAlignment.Center, true);
            y0 += d.Px(hLabel);
            d.Text(new Rect2(panel.Position.X, y0, panel.Size.X, d.Px(hValue)), _value, font,
                   d.FontPx(_valueSize), UiStyle.Color(_valueRole), HorizontalAlignment.Center, false);
            y0 += d.Px(hValue);
            d.Text(new Rect2(panel.Position.X, y0, panel.Size.X, d.Px(hNote)), _note, font,
                   d.FontPx(_noteSize), UiStyle.Color(_noteRole), HorizontalAlignment.Center, false);
            return;
        }
        // The label sits on the upper half, the value on the lower half.
        float y = Mathf.Round(panel.Position.Y + panel.Size.Y * 0.5f);
        d.Text(new Rect2(panel.Position.X, panel.Position.Y, panel.Size.X, y - panel.Position.Y), _label, font,
               d.FontPx(_labelSize), text, HorizontalAlignment.Center, true);  // upper line: label
        d.Text(new Rect2(panel.Position.X, y, panel.Size.X, panel.End.Y - y), _value,
               font, d.FontPx(_valueSize), UiStyle.Color(_valueRole), HorizontalAlignment.Center, false);  // lower: value
    }

    // One-line row: label left, optional detail column at the right edge, value
    // right-aligned before it.
    private void DrawInline(UiDraw d, Rect2 r, Font font, Color text)
    {
        float pad = d.Px(InlinePad);
        var inner = new Rect2(r.Position.X + pad, r.Position.Y, r.Size.X - 2f * pad, r.Size.Y);
        int labelFontPx = d.FontPx(_labelSize);
        int valueFontPx = d.FontPx(_valueSize);
        d.Text(inner, _label, font, labelFontPx, text, HorizontalAlignment.Left, true);
        float rightEdge = inner.End.X;
        float valueLeft = rightEdge;
        if (_detail.Length > 0)
        {
            var lane = d.Px(_detailWidth);
            d.Text(new Rect2(rightEdge - lane, inner.Position.Y, lane, inner.Size.Y),
                   _detail, font, valueFontPx, UiStyle.Color(_detailRole), HorizontalAlignment.Right, false);
            // The value's right edge stops where the detail column begins, or at the inner right
            // edge when there is no detail.
            valueLeft = rightEdge - lane;
        }
        if (_value.Length > 0)
        {
            // With a detail column the value narrows to a caller-set lane.
            bool narrow = _detail.Length > 0 && _valueWidth > 0f;
            float width = narrow ? d.Px(_valueWidth) : inner.Size.X;
            d.Text(new Rect2(valueLeft - width, inner.Position.Y, width, inner.Size.Y),
                   _value, font, valueFontPx, UiStyle.Color(_valueRole), HorizontalAlignment.Right, false);
        }
    }
}
