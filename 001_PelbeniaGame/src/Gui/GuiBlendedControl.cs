using Pelbenia.Core.Formats.Gui;
using Godot;

namespace Pelbenia.Game.Gui;

public abstract partial class GuiBlendedControl : Control
{
    private GuiBlendCanvas _blendCanvas;
    /// <summary>Where this control's blend tags are looked up — the set the sprites came
    /// from — or null when it has none. The window kind decides nothing about the art these
    /// draws carry: the atlases behind a window are shared across kinds.</summary>
    protected abstract GuiResources BlendResources { get; }
    /// <summary>
    /// Created on first draw call, so controls that never draw allocate no runs. A null
    /// BlendResources makes every texture Normal.
    /// </summary>
    private GuiBlendCanvas BlendCanvas => _blendCanvas ??= new GuiBlendCanvas(
        this, t => BlendResources?.Blending(t) ?? GuiBlend.Normal);

    public override void _Notification(int what)
    {
        // A run outlives every draw; without this an additive highlight killed on a later
        // pass would linger on the control it was drawn over.
        if      (what == NotificationDraw) _blendCanvas?.Begin();
        else if (what == NotificationPredelete) _blendCanvas?.Free();
    }

    /// <summary>
    /// <see cref="CanvasItem.DrawTextureRect" />
    /// </summary>
    public void DrawTextureRect(Texture2D texture, Rect2 rect, bool tile, Color? modulate = null, bool transpose = false)
        => BlendCanvas.Texture(texture, rect, tile, modulate ?? Colors.White, transpose);

    /// <summary>
    /// <see cref="CanvasItem.DrawTextureRectRegion" />
    /// </summary>
    public void DrawTextureRectRegion(Texture2D texture, Rect2 rect, Rect2 srcRect, Color? modulate = null, bool transpose = false, bool clipUV = true)
        => BlendCanvas.TextureRegion(texture, rect, srcRect, modulate ?? Colors.White, transpose, clipUV);

    /// <summary>
    /// <see cref="CanvasItem.DrawRect" />
    /// <para>
    /// Windows with no blend tags take the plain path verbatim.
    /// </para>
    /// </summary>
    public void DrawRect(Rect2 rect, Color color) => BlendCanvas.Rect(rect, color);

    /// <summary>
    /// <see cref="CanvasItem.DrawSetTransform" />
    /// </summary>
    public void DrawSetTransform(Vector2 position, float rotation = 0f, Vector2? scale = null)
        => BlendCanvas.SetTransform(new Transform2D(rotation, scale ?? Vector2.One, 0f, position));

    /// <summary>
    /// <see cref="CanvasItem.DrawSetTransformMatrix" />
    /// </summary>
    public void DrawSetTransformMatrix(Transform2D transform) => BlendCanvas.SetTransform(transform);

    /// <summary>Canvas-space offset applied to everything drawn through this control.</summary>
    protected Vector2 DrawOffset
    {
        // Reading does not create the canvas. Before anything is set, the offset is zero.
        get => _blendCanvas?.Offset ?? Vector2.Zero;
        // Setting creates the canvas, so the offset is in place before the first draw pass.
        set => BlendCanvas.Offset = value;
    }
}
