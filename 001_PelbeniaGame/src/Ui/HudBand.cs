using Pelbenia.Game.Ui.Components;
using Godot;

namespace Pelbenia.Game.Ui;

/// <summary>
/// The combat band across the top of the screen: a dark strip with a rule in the combat colour along its
/// bottom, under the combat line (its <c>Message</c> child). The HUD shows it and fades it with the combat bump.
/// </summary>
[Tool, GlobalClass]
public partial class HudBand : UiControl
{
    /// <summary>Opacity of the strip's fill.</summary>
    public const float FillAlpha = 0.8f;

    public override void _Draw()
    {
        UiDraw d = UiDraw.Begin(this);
        Rect2 band = d.Rect(new(Vector2.Zero, Size));
        d.Box(band, UiStyle.Color(UiColorRole.DarkFill) with { A = FillAlpha }, default, 0, 0);
        // The rule sits inside the band's bottom edge.
        int stroke = d.Stroke(UiStyle.Border);
        d.Line(new Vector2(band.Position.X, band.End.Y - stroke), new Vector2(band.End.X, band.End.Y - stroke),
            UiStyle.Color(UiColorRole.Combat), stroke);
    }
}
