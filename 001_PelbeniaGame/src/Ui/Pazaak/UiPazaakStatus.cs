/*
 * Draws a pill-shaped text badge in a chosen color role, and draws nothing while the text is
 * empty; a Pulse of zero or more tints the fill toward the border color and the text toward white.
 */
using Pelbenia.Game.Ui.Components;
using Godot;

namespace Pelbenia.Game.Ui.Pazaak;

[Tool]
[GlobalClass]
public partial class UiPazaakStatus : UiControl
{
    string _text = "";
    /// <summary>
    /// Negative means no pulse; from 0 upward the fill blend is 0.25 + 0.5 × pulse, so a pulse of
    /// 0.5 gives an even mix.
    /// </summary>
    float _pulse = -1f;
    UiColorRole _role = UiColorRole.Accent;

    [Export] public string Text { get => _text; set => Change(ref _text, value ?? ""); }

    [Export] public UiColorRole ColorRole { get => _role; set => Change(ref _role, value); }

    public float Pulse { get => _pulse; set => Change(ref _pulse, value); }

    public override void _Draw()
    {
        if (_text.Length == 0) return;
        var draw = UiDraw.Begin(this);
        var rect = draw.Rect(new Rect2(Vector2.Zero, Size));
        var border = UiStyle.Color(_role);
        var fill = UiStyle.Color(UiColorRole.Panel);
        fill.A = 1f;
        if (_pulse >= 0f) fill = fill.Lerp(border, 0.25f + 0.5f * _pulse);
        draw.Box(rect, fill, border, draw.Stroke(2f), rect.Size.Y / 2f);
        draw.Text(rect, _text, UiStyle.Font(UiFontRole.Title), draw.FontPx(Size.Y * 0.55f),
            _pulse >= 0f ? border.Lerp(Colors.White, _pulse) : border, HorizontalAlignment.Center, true);
    }
}
