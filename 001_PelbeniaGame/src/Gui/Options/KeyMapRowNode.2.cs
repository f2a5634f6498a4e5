using Pelbenia.Core.Formats.Gui;
using Pelbenia.Core.Game;
using Godot;

namespace Pelbenia.Game.Gui.Options;

/// <summary>One row of the key-mapping lists: name box on the left, key box
/// on the right (hilight border + white capturing frame), the custom redraw
/// picking the colours for the row's state.</summary>
public partial class KeyMapRowNode : GuiControlNode
{
    public const float KeyBoxWidth = 195f; // rect2@222 / the close-button box x
    public const float ActionGap = 197f;   // rect1@221
    public const float TextInset = 10f;    // rect@223

    public static readonly Color RowBlue = new(0f, 0.64f, 0.96f, 1f);
    public static readonly Color ChangedMagenta = new(0.95f, 0f, 0.85f, 1f);
    public static readonly Color LockedGrey = new(0.35f, 0.35f, 0.35f, 1f);

    public KeyMappingRow? Model { get; set; }
    public bool Changed { get; set; }

    /// <summary>A completed pair: the key box renders in the inherited
    /// disabled colour and the row is never hilighted.</summary>
    public bool Locked { get; set; }
    public bool Selected { get; set; }

    /// <summary>Capturing = keyboard focus on the key box: its border is the
    /// white pulsing frame drawn on top of the normal key-box border.</summary>
    private bool _capturing;
    public bool Capturing
    {
        get => _capturing;
        // Per-frame processing runs only while capturing, because only the pulsing frame needs a
        // redraw every frame.
        set { _capturing = value; SetProcess(value); }
    }

    public string ActionText { get; set; } = "";
    public string KeyText { get; set; } = "";

    /// <summary>
    /// Applies a Capturing value set before the node entered the tree, when SetProcess could not
    /// yet take effect.
    /// </summary>
    public override void _Ready() => SetProcess(_capturing);

    public override void _Process(double delta)
    {
        if (_capturing && IsVisibleInTree()) QueueRedraw();
    }

    public override void _Draw()
    {
        Vector2 size = Size;
        float keyBoxWidth = KeyBoxWidth * Scale;
        // Clamped at zero so a row narrower than the gap yields an empty name box instead of a
        // negative width.
        Rect2 actionRect = new(0, 0, System.Math.Max(0, size.X - ActionGap * Scale), size.Y);
        Rect2 keyRect = new(size.X - keyBoxWidth, 0, keyBoxWidth, size.Y);

        // Locked wins over selection and hover, so a locked row never draws the hilight ring.
        bool over = !Locked && (Selected || (Hovered && Clickable));
        Color frame = Locked ? LockedGrey : Changed ? ChangedMagenta : RowBlue;

        DrawRowFrame(actionRect, over, frame, 1f);
        if (_capturing)
        {
            // One-second sine cycle mapped into 0.6..1.0 alpha: at sin = 1 it is 0.6 + 0.4 = 1.0,
            // at sin = -1 it is 0.6.
            float pulse = 0.6f + 0.4f * (0.5f + 0.5f * Mathf.Sin(Time.GetTicksMsec() / 1000f * Mathf.Tau));
            DrawRowFrame(keyRect, true, Colors.White, pulse); // the engine's white border on top
        }
        else DrawRowFrame(keyRect, over, frame, 1f);

        GuiText? textDef = Definition.Text;
        // Without a text definition only the frames are drawn.
        if (textDef is null) return;
        float inset = TextInset * Scale;

        Color actionColour = Locked ? OptionsDisabled : over ? HoverYellow : GuiBlue;
        DrawText(ActionText,
            textDef.Value with { Alignment = GuiTextAlignment.Left },
            actionRect.Grow(-inset), actionColour);

        // Capturing takes precedence over Locked and Changed, so the key box being captured always
        // shows yellow text.
        Color keyColour = _capturing ? HoverYellow : Locked ? OptionsDisabled : Changed ? ChangedMagenta : RowBlue;
        DrawText(KeyText,
            textDef.Value with { Alignment = GuiTextAlignment.Right },
            keyRect.Grow(-inset), keyColour);
    }

    /// <summary>The key-box border image recoloured and alpha-blended: over and
    /// capturing both draw the hilight ring when it has textures.</summary>
    private void DrawRowFrame(Rect2 rect, bool hilight, Color color, float alpha)
    {
        // Falls back to the plain border when the hilight has no textures, still drawn in
        // OptionsHighlight.
        GuiBorder? border = hilight && Definition.Hilight is { HasTextures: true } hilightBorder
            ? hilightBorder
            : Definition.Border;
        if (border is null) return;
        // When hilighted the state colour is ignored, so changed or locked colours show only when
        // not hilighted.
        Color draw = hilight ? OptionsHighlight : color;
        DrawFrame(border.Value with
        {
            Color = new System.Numerics.Vector3(draw.R, draw.G, draw.B)
        }, rect, alpha);
    }
}
