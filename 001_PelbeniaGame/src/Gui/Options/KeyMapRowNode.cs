using System;
using Pelbenia.Core.Game;

namespace Pelbenia.Game.Gui.Options;

/// <summary>
/// One Controls-panel row in its own class so the node's C#-side state
/// (Capturing, Changed, Selected, the captions) travels through Godot's
/// node serialization and ClassDB.
/// x_options_lb_optkeyloadoption: blue frame, action caption left, the key
/// name in a box right; magenta when its value differs from the
/// value when the panel opened, bare grey when the setting is locked.
/// </summary>
public partial class KeyMapRowNode : GuiControlNode
{
    /// <summary>The Key Name box width at the engine's 640x480 UI scale.</summary>
    public const float KeyBoxWidth = 195;

    /// <summary>The gap left for the slider thumb and its marks: the Action
    /// box stops where the Key Name box begins, the thumb's band beyond it.</summary>
    public const float ActionGap = 197;

    /// <summary>Interior fields sit inset from the frame so their text
    /// cannot touch it — 10 px at the 640x480 UI scale.</summary>
    public const float TextInset = 10;

    public string ActionText { get; set; } = "";
    public string KeyText { get; set; } = "";
    public KeyMappingRow? Model { get; set; }
    public bool Changed { get; set; }
    public bool Locked { get; set; }
    public bool Selected { get; set; }

    /// <summary>The row waiting for the next key or mouse press.</summary>
    public bool Capturing { get; set; }

    /// <summary>
    /// A locked row is never lit; hover lights the row only while it is clickable, and selection
    /// lights it regardless.
    /// </summary>
    private bool Lit => !Locked && (Selected || (Hovered && Clickable));

    /// <summary>The pulse of the capture cue and of the lit row's caption, as the frames pulse.</summary>
    private static float PulseAlpha => Pelbenia.Core.Formats.Gui.ScrollBarGeometry.FramePulseAlpha(Godot.Time.GetTicksMsec() / 1000d);
    public static readonly Godot.Color RowBlue = new(0f, 0.64f, 0.96f, 1f);      // #00a3f5 — the frame at rest
    public static readonly Godot.Color ChangedMagenta = new(0.95f, 0f, 0.85f, 1f); // #f200d9
    public static readonly Godot.Color LockedGrey = new(0.35f, 0.35f, 0.35f, 1f); // #595959

    /// <summary>
    /// Processing stays on for the row's lifetime; _Process decides whether a frame actually
    /// redraws.
    /// </summary>
    public override void _Ready() => SetProcess(true);

    // The capture pulse and the lit-frame pulse redraw only while the row
    // needs them, so an idle row does not redraw at the render rate.
    public override void _Process(double delta)
    {
        if ((Capturing || Lit) && IsVisibleInTree()) QueueRedraw();
    }

    public override void _Draw()
    {
        var size = Size;

        // The Action Name box is a fixed width short of the right edge; the
        // Key Name box keeps its width and stays at the right edge of the row.
        var keyWidth = KeyBoxWidth * Scale;
        // For a 640 px row at scale 1, the action box spans 0–443 and the key box spans 445–640.
        // Math.Max stops a row narrower than the gap from getting a negative width.
        var actionRect = new Godot.Rect2(0, 0, Math.Max(0, size.X - ActionGap * Scale), size.Y);
        var keyRect = new Godot.Rect2(size.X - keyWidth, 0, keyWidth, size.Y);

        bool hilight = Lit;
        var tint = Changed ? ChangedMagenta : RowBlue;
        // Lit white wins over everything, and locked grey wins over the changed magenta.
        DrawRowFrame(actionRect, hilight, hilight ? Godot.Colors.White : Locked ? LockedGrey : tint);
        // The key name box flashes (the capture cue) while captureable.
        if (Capturing) DrawRowFrame(keyRect, true, OptionsHighlight, PulseAlpha);
        else DrawRowFrame(keyRect, false, tint);

        // Without a text definition, only the frames are drawn and both captions are skipped.
        if (Definition.Text is not { } text) return;
        var inset = TextInset * Scale;

        // The action caption pulses in the highlight colour on the lit row; a
        // locked row's caption is the disabled grey instead of the body blue.
        var actionColor = Locked ? OptionsDisabled
            : hilight ? OptionsHighlight with { A = PulseAlpha } : GuiBlue;
        DrawText(ActionText, text with { Alignment = 16 | 1 }, actionRect.Grow(-inset), actionColor);

        // The key name turns yellow only while it waits for a press, not on a lit row.
        var keyColor = Capturing ? HoverYellow : GuiBlue;
        DrawText(KeyText, text with { Alignment = 16 | 1 }, keyRect.Grow(-inset), keyColor);
    }

    /// <summary>Frame, with the hilight border when lit and it has textures,
    /// else the plain border.</summary>
    private void DrawRowFrame(Godot.Rect2 rect, bool hilight, Godot.Color tint,
        float alpha = 1)
    {
        // A hilight frame without textures falls back to the plain border; with neither frame,
        // nothing is drawn.
        var frame = hilight && Definition.Hilight is { HasTextures: true } hiLight
            ? hiLight : Definition.Border;
        if (frame is null) return;
        // The tint's own alpha is dropped; transparency comes only from the alpha argument, such
        // as the capture pulse.
        DrawFrame(frame with { Color = new(tint.R, tint.G, tint.B) },
            rect, alpha);
    }
}
