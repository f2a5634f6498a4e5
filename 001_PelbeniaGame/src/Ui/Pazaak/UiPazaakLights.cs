using Godot;
using Pelbenia.Game.Ui.Components;

namespace Pelbenia.Game.Ui.Pazaak;

/// <summary>Three round lights in a row; the first <see cref="Lit"/> of them are lit.</summary>
[Tool, GlobalClass]
public partial class UiPazaakLights : UiControl
{
    private int _lit;

    /// <summary>How many of the three lights are lit.</summary>
    [Export(PropertyHint.Range, "0,3,1")] public int Lit { get => _lit; set => Change(ref _lit, value); }

    public override void _Draw()
    {
        UiDraw d = UiDraw.Begin(this);
        var r = d.Rect(new Rect2(Vector2.Zero, Size));
        float dot = r.Size.Y;
        // Three dots as wide as the height share the width, and the leftover splits into two equal
        // gaps; a control narrower than three times its height gives a negative gap and
        // overlapping dots.
        float gap = (r.Size.X - 3 * dot) / 2f;
        int wl = d.Stroke(3f);
        for (int i = 0; i < 3; i++)
        {
            var dr = new Rect2(r.Position.X + i * (dot + gap), r.Position.Y, dot, dot);
            // A lit value of 0 or less lights none, and 3 or more lights all three.
            bool on = i < _lit;
            d.Box(dr, on ? UiStyle.Color(UiColorRole.Warning) : UiStyle.Color(UiColorRole.Panel) with { A = 1f },
                UiStyle.Color(on ? UiColorRole.Warning : UiColorRole.FadedBorder), wl, dot / 2f);
        }
    }
}
