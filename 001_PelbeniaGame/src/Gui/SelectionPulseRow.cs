using Pelbenia.Core.Formats.Gui;
using Godot;

namespace Pelbenia.Game.Gui;

/// <summary>
/// A list row that takes the pulse fade while it is the screen's selection:
/// the frame and the text alpha both ride the same pulse clock.
/// </summary>
public partial class SelectionPulseRow : GuiControlNode
{
    /// <summary>The row colour when not lit.</summary>
    protected static readonly Godot.Color RowBlue = new Godot.Color(0f, 0.66f, 0.98f, 1f);
    /// <summary>
    /// The lit colour shared by frame and text unless a subclass overrides the tint methods.
    /// </summary>
    protected static readonly Godot.Color RowYellow = new Godot.Color(0.98f, 1f, 0f, 1f);

    /// <summary>The caller's selection flag.</summary>
    private bool _selected;

    /// <summary>
    /// The caller's selected flag; a change re-queues the row's redraw.
    /// </summary>
    public void BindSelected(bool selected)
    {
        // Unchanged flags return early so binding every row on each refresh doesn't queue redraws
        // for all of them.
        if (_selected == selected) return;
        _selected = selected;
        // Pulsing depends on the flag, so the base row is told before the redraw is queued.
        PulseChanged();
        QueueRedraw();
    }

    /// <summary>Read back by subclasses.</summary>
    protected bool RowSelected => _selected;

    /// <summary>The selection pulses on top of whatever pulses the base row has.</summary>
    protected override bool Pulsing => base.Pulsing || _selected;

    /// <summary>The frame's tint: blue when not lit, otherwise yellow.</summary>
    protected virtual Godot.Color RowFrameTint(bool lit) => lit ? RowYellow : RowBlue;

    /// <summary>The frame's alpha under the pulse — 1 by default; screens whose
    /// frame needs its own alpha override.</summary>
    protected virtual float FrameAlpha(bool lit) => 1f;

    /// <summary>The row text's base tint — blue when not lit, otherwise yellow.</summary>
    protected virtual Godot.Color TextTint(bool lit) => lit ? RowYellow : RowBlue;

    /// <summary>
    /// The row text's rectangle inside the frame — defaults to the full widget.
    /// </summary>
    protected virtual Godot.Rect2 TextRect(Godot.Rect2 rect, GuiBorder? frame) => rect;

    public override void _Draw()
    {
        var rect = new Godot.Rect2(Godot.Vector2.Zero, Size);
        // Lit picks colours and the frame; the separate _selected flag decides only the pulse
        // alpha.
        bool lit = Lit;

        // the frame and the label share one pulse phase
        float alpha = _selected ? ScrollBarGeometry.FramePulseAlpha(Time.GetTicksMsec() / 1000.0) : 1f;

        // the highlight frame when lit and textured, the normal border otherwise
        GuiBorder? frame = lit && Definition.Hilight is { HasTextures: true } h ? h : Definition.Border;
        if (frame != null)
        {
            var frameTint = RowFrameTint(lit);
            // The frame colour is passed as RGB only; its alpha comes from the separate alpha
            // argument, FrameAlpha times the pulse.
            DrawFrame(frame with { Color = new System.Numerics.Vector3(frameTint.R, frameTint.G, frameTint.B) },
                      rect, FrameAlpha(lit) * alpha);
        }

        // the label, tinted, with the pulse in its alpha
        if (Text is { Length: > 0 } text && Definition.Text is { } textDef)
        {
            var tint = TextTint(lit);
            // The tint's own alpha is replaced by the pulse, so a subclass TextTint alpha does not
            // survive.
            tint.A = alpha;
            DrawText(text, textDef, TextRect(rect, frame), tint);
        }
    }
}
