/*
 * Draws the hand total as a number in a framed box: above 20 uses the combat color, exactly 20 the
 * friendly color, lower totals the accent.
 */
using System.Globalization;
using Pelbenia.Game.Ui.Components;
using Godot;

namespace Pelbenia.Game.Ui.Pazaak;

[Tool]
[GlobalClass]
public partial class UiPazaakTotal : UiControl
{
    int _total;

    [Export] public int Total { get => _total; set => Change(ref _total, value); }

    public override void _Draw()
    {
        var draw = UiDraw.Begin(this);
        var rect = draw.Rect(new Rect2(Vector2.Zero, Size));
        var role = _total > 20 ? UiColorRole.Combat
            : _total == 20 ? UiColorRole.Friendly : UiColorRole.Accent;
        draw.Box(rect, UiStyle.Color(UiColorRole.Panel) with { A = 1f }, UiStyle.Color(role), draw.Stroke(3f), draw.Px(14f));
        // The accent role colors only the border; its number uses title text, while combat and
        // friendly numbers match their border.
        draw.Text(rect, _total.ToString(CultureInfo.InvariantCulture), UiStyle.Font(UiFontRole.Title), draw.FontPx(Size.Y * 0.62f),
            UiStyle.Color(role is UiColorRole.Accent ? UiColorRole.TitleText : role), HorizontalAlignment.Center, false);
    }
}
