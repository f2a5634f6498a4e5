using System.Collections.Generic;
using Pelbenia.Core.Formats.Gui;
using Godot;

namespace Pelbenia.Game.Gui;

/// <summary>
/// Keeps additive and punchthrough sprites off the ordinary source-alpha canvas commands.
/// Runs live in one canvas tree: Godot keeps sorting them against the children around them,
/// and nothing outlives the screen that drew them.
/// </summary>
public sealed class GuiBlendCanvas
{
    public GuiBlendCanvas(CanvasItem owner, System.Func<Texture2D, GuiBlend> blendOf)
    {
        _owner   = owner;
        _blendOf = blendOf;
    }

    CanvasItem     _owner;
    System.Func<Texture2D, GuiBlend> _blendOf;

    // Negative: between the owner's own commands and its child controls.
    const int RunDrawIndexBase = -1_000_000;

    /// <summary>
    /// Runs are pooled across frames: only the first _used are live this pass, the rest stay
    /// created but cleared.
    /// </summary>
    readonly List<Rid>      _runs      = new();
    /// <summary>
    /// Parallel to _runs. It records the material each run last had, so reuse only touches the
    /// material when the blend changes.
    /// </summary>
    readonly List<GuiBlend> _runBlends = new();
    int  _used;
    bool _started;
    GuiBlend _blend;
    /// <summary>
    /// Nullable so the first draw always sets the owner's material, even for Normal. After that it
    /// is only reset when the opening blend differs.
    /// </summary>
    GuiBlend? _ownBlend;
    Rid  _target;
    Transform2D _transform = Transform2D.Identity;
    Transform2D _applied   = Transform2D.Identity;

    public void Begin()
    {
        // Only runs used last pass hold commands; clearing them stops a dropped highlight from
        // staying on screen.
        for (int i = 0; i < _used; i++)
            RenderingServer.CanvasItemClear(_runs[i]);
        _used    = 0;
        _started = false;
        // Offset only, no rotation. An offset of (8, 4) puts the first plain command at (8, 4)
        // even before SetTransform is called.
        _transform = Offset == Vector2.Zero
            ? Transform2D.Identity
            : new Transform2D(0, Offset);
        // Identity means no transform command has been issued yet. A non-identity _transform is
        // therefore always added before the first draw.
        _applied   = Transform2D.Identity;
    }

    public void Free()
    {
        // Every pooled run is released, including ones unused this pass. The owner's own canvas
        // item is left to Godot.
        foreach (var run in _runs) RenderingServer.FreeRid(run);
        _runs.Clear();
        _runBlends.Clear();
        _used = 0;
    }

    /// <summary>The logical-to-canvas transform for the draws that follow. Held rather than
    /// issued at once: the transform command acts on the current plain run, and unused
    /// special runs are hidden outright. The offset is part of the logical transform, so a
    /// window that insets the screen shifts the blended layer by the same amount.</summary>
    public void SetTransform(Transform2D transform)
    {
        _transform = Offset == Vector2.Zero
            ? transform
            : new Transform2D(0, Offset) * transform;
    }

    /// <summary>Canvas-space offset the streamed windows are inset by. Mirrors the
    /// control's own; kept here so the blended run sees the same window the plain
    /// run does, without waiting for the control to draw anything.</summary>
    public Vector2 Offset { get; set; }

    public void Texture(Texture2D texture, Rect2 rect, bool tile, Color modulate, bool transpose)
        => RenderingServer.CanvasItemAddTextureRect(
            Target(_blendOf(texture)), rect, texture.GetRid(), tile, modulate, transpose);

    public void TextureRegion(Texture2D texture, Rect2 rect, Rect2 source,
                              Color modulate, bool transpose, bool clipUv)
        => RenderingServer.CanvasItemAddTextureRectRegion(
            Target(_blendOf(texture)), rect, texture.GetRid(), source, modulate, transpose, clipUv);

    public void Rect(Rect2 rect, Color color)
        => RenderingServer.CanvasItemAddRect(Target(GuiBlend.Normal), rect, color);

    private Rid Target(GuiBlend blend)
    {
        // The first draw of a pass always lands on the owner's item, whatever its blend. Special
        // runs exist only for later blend switches.
        if (!_started)
        {
            _started = true;
            _blend   = blend;
            _target  = _owner.GetCanvasItem();
            if (_ownBlend != blend)
            {
                // The plain run keeps its command order. Restoring Normal touches neither
                // the commands nor the sort.
                _owner.Material = GuiBlendMaterials.For(blend);
                _ownBlend       = blend;
            }
        }
        else if (blend != _blend)
        {
            // Each switch takes a fresh run, even back to an earlier blend. A-B-A uses two runs,
            // so the draw order is kept.
            _blend     = blend;
            _target    = NextRun(blend);
            // A run starts untransformed, so the check below re-adds the current transform to it.
            _applied   = Transform2D.Identity;
        }

        // A transform command only acts on the run it is added to, so a run that was
        // switched to is given the current transform again.
        if (_applied != _transform)
        {
            RenderingServer.CanvasItemAddSetTransform(_target, _transform);
            _applied = _transform;
        }
        return _target;
    }

    private Rid NextRun(GuiBlend blend)
    {
        // The pool grows only when every existing run is in use. It never shrinks before Free.
        if (_used == _runs.Count)
        {
            var run = RenderingServer.CanvasItemCreate();
            RenderingServer.CanvasItemSetParent(run, _owner.GetCanvasItem());
            // Draw indices rise with _used, so the runs sort in the order they were taken, all
            // below the children. For example, run 2 gets -999,998.
            RenderingServer.CanvasItemSetDrawIndex(run, RunDrawIndexBase + _used);
            _runs.Add(run);
            // Normal is stored as a placeholder so the comparison below sets the material on a
            // fresh run unless the blend is Normal.
            _runBlends.Add(GuiBlend.Normal);
        }

        var itemIndex = _used++;
        var target    = _runs[itemIndex];
        if (_runBlends[itemIndex] != blend)
        {
            RenderingServer.CanvasItemSetMaterial(
                target, GuiBlendMaterials.For(blend)?.GetRid() ?? default);
            _runBlends[itemIndex] = blend;
        }

        // The owner's modulate multiplied into its own canvas data; the run has none.
        RenderingServer.CanvasItemSetModulate(target, _owner.SelfModulate);
        return target;
    }
}
