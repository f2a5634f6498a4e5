using System.Runtime.CompilerServices;
using Pelbenia.Core.Formats.Gui;
using Godot;

namespace Pelbenia.Game.Gui;

/// <summary>
/// One ability selection entry: a hexagonal icon frame with its image inset, and a text line inside a
/// bordered frame. Turns yellow while lit, and pulses while lit if <see cref="PulseWhenLit"/> is set.
/// </summary>
public partial class AbilityItemRow : GuiControlNode
{
    public const int Height = 42;
    private static readonly Color Blue = new(0f, 0.66f, 0.98f, 1f);
    private static readonly Color Yellow = new(0.98f, 1f, 0f, 1f);
    private const int IconSize = 32;
    private const int LeftTextInset = 3;

    public bool PulseWhenLit { get; set; }

    /// True if the row wants a per-frame redraw.
    protected override bool Pulsing => base.Pulsing || (PulseWhenLit && Lit);

    public override void _Ready()
    {
        base._Ready();
        SetProcess(true);
    }

    public override void _Draw()
    {
        var height = Height * Scale;
        // The text frame starts one row height in, leaving a square on the left for the hexagon
        // icon.
        var bounds = Snap(new Rect2(height, 0, Size.X - height, height));
        var lit = Lit;
        var border = lit ? Yellow : Blue;

        // The frame and hexagon fade with the pulse alpha only while lit with PulseWhenLit set;
        // otherwise alpha stays 1.
        var pulse = PulseWhenLit && lit ? ScrollBarGeometry.FramePulseAlpha(Time.GetTicksMsec() / 1000.0) : 1f;
        // The highlight frame is used only when it has textures, so a lit row without one keeps
        // the normal border.
        var frame = lit && Definition.Hilight is { HasTextures: true } hilight ? hilight : Definition.Border;
        if (frame is not null)
            DrawFrame(frame with { Color = new(border.R, border.G, border.B) }, bounds, pulse);

        var iconRect = Snap(new Rect2(0, 0, height, height));
        if (Resources.Texture("lbl_hex_3") is { } hex)
            DrawTextureRect(hex, iconRect, false, new Color(border, pulse));
        if (Icon is { } icon)
        {
            // Centers the icon in the row: (42 - 32) / 2 = 5 units of margin on each side, then
            // scaled.
            var iconMargin = (Height - IconSize) / 2 * Scale;
            DrawTextureRect(
                icon,
                Snap(new Rect2(iconMargin, iconMargin, IconSize * Scale, IconSize * Scale)),
                false);
        }

        if (Text is { Length: > 0 } text && Definition.Text is { } style)
        {
            // Centered text is inset by the frame width and left text by 3 units; the inset is
            // taken off both sides of the width, clamped at zero.
            var textX = frame is null ? 0 : style.AlignCenter ? FrameWidth(frame) : LeftTextInset * Scale;
            DrawText(
                text,
                style,
                new Rect2(bounds.Position.X + textX, 0, Mathf.Max(0, bounds.Size.X - 2 * textX), height));
        }
    }
}
