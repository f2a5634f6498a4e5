using System;
using System.Collections.Generic;
using Godot;

namespace Pelbenia.Game.Rendering;

/// <summary>
/// Parallel mask camera. Renders the same scene but culls everything except
/// the ghost-aura meshes (Layer 14) to a reduced-size surface (270 px high)
/// that the compositor samples.
/// One surface shared by every live ghost in the scene.
/// </summary>
public partial class GhostAuraView : SubViewport
{
    public static readonly StringName MaskParam = "pelbenia_ghost_mask";

    /// <summary>
    /// Layer mask value for ghost-aura geometry (layer 14, bit 13).
    /// </summary>
    public const uint Layer = 1 << 13;
    private const int MaskHeight = 270;

    private static GhostAuraView _instance;
    public  static GhostAuraView Instance
    {
        get
        {
            if (_instance == null || !GodotObject.IsInstanceValid(_instance))
            {
                // The new view joins the root through a deferred call, so it isn't inside the tree
                // on the frame it is created. Sync treats that case as idle.
                _instance = new GhostAuraView { Name = "GhostAuraView" };
                ((SceneTree)Engine.GetMainLoop()).Root.CallDeferred(Node.MethodName.AddChild, _instance);
            }
            return _instance;
        }
    }

    private readonly Camera3D    _camera;
    private readonly List<Node3D> _ghosts;
    private bool      _hooked;
    private bool      _published;
    private long      _idleSince;

    public GhostAuraView()
    {
        _ghosts = new List<Node3D>();
        PipelineViews.Register(this, "ghost-aura");
        // Start at the idle size; Sync() grows it once a ghost is actually visible.
        //
        // TransparentBg = false. The mask camera renders onto its own black environment.
        Size             = IdleBuffers.IdleSize;
        TransparentBg    = false;

        Msaa3D = RenderPath.Compatibility ? Viewport.Msaa.Disabled : Viewport.Msaa.Msaa4X;

        // 0 means don't even allocate a shadow atlas.
        PositionalShadowAtlasSize = 0;
        GuiDisableInput   = true;
        // Rendering stays off until Sync finds a visible ghost and a main camera.
        RenderTargetUpdateMode = UpdateMode.Disabled;
        RenderTargetClearMode = ClearMode.Always;

        _camera = new Camera3D
        {
            Name       = "GhostMaskCamera",
            // Only Layer. Everything else the main camera sees is
            // silent here, so the mask holds nothing but ghost geometry.
            CullMask   = Layer,

            Environment = new Godot.Environment
            {
                BackgroundMode     = Godot.Environment.BGMode.Color,
                BackgroundColor    = Colors.Black,
                TonemapMode        = Godot.Environment.ToneMapper.Linear,
                TonemapExposure    = 1f
            },
            
            Compositor = new Compositor(),
            Current    = true,
        };
        AddChild(_camera);
    }

    /// <summary>
    /// Registers a ghost anchor and hooks the per-frame sync on first use.
    /// </summary>
    public void Add(Node3D anchor)
    {
        _ghosts.Add(anchor);
        // The flag keeps Sync subscribed only once, however many ghosts are added.
        if (_hooked) return;
        _hooked = true;
        RenderingServer.FramePreDraw += Sync;
    }
    
    // The FramePreDraw hook stays until something removes it, so leaving the tree
    // is the last chance to deregister cleanly.
    public override void _ExitTree()
    {
        if (_hooked) RenderingServer.FramePreDraw -= Sync;
        _hooked = false;
    }

    private void Sync()
    {
        var any = false;
        // Walks backwards so RemoveAt doesn't skip the entry that slides into the freed index.
        // Freed anchors are dropped here and never counted as visible.
        for (int i = _ghosts.Count - 1; i >= 0; i--)
        {
            if (!GodotObject.IsInstanceValid(_ghosts[i])) { _ghosts.RemoveAt(i); continue; }
            if (_ghosts[i].IsVisibleInTree()) any = true;
        }
        var root = IsInsideTree() ? GetTree().Root : null;
        var cam  = root?.GetCamera3D();
        // A missing main camera counts as idle too, because there is no transform or projection to
        // copy.
        if (!any || cam is null)
        {
            // No ghost visible — go fully idle: stop rendering and, once the idle
            // period has expired, release the surface (re-grown on the next visible frame).
            if (RenderTargetUpdateMode != UpdateMode.Disabled)
            {
                // The idle timer starts only when rendering was on, so repeated idle frames don't
                // keep pushing the expiry back.
                RenderTargetUpdateMode = UpdateMode.Disabled;
                _idleSince = IdleBuffers.Now;
            }
            var atIdle = Size == IdleBuffers.IdleSize;
            if (!atIdle && IdleBuffers.Expired(_idleSince))
            {
                Size = IdleBuffers.IdleSize;
                atIdle = true;
            }
            // No ghost left at all: drop the FramePreDraw hook.
            // A new ghost re-hooks via Add.
            if (_ghosts.Count == 0 && _hooked && atIdle)
            {
                _hooked = false;
                RenderingServer.FramePreDraw -= Sync;
            }
            return;
        }

        // Keeps the mask 270 px high and scales the width to the root aspect, e.g. 1920x1080 gives
        // 1920*270/1080 = 480, so 480x270. Both Max(1, ...) guards keep a zero-height root from
        // dividing by zero and keep the width at least 1.
        var desired = new Vector2I(Math.Max(1, root.Size.X * MaskHeight / Math.Max(1, root.Size.Y)), MaskHeight);
        if (Size != desired) Size = desired;
        if (_camera.KeepAspect != cam.KeepAspect) _camera.KeepAspect = cam.KeepAspect;

        // Copy the main camera's transform and projection.
        var mine = _camera.GetCameraRid();
        // The camera RID is set directly each frame so the mask follows the main camera before
        // drawing.
        RenderingServer.CameraSetTransform(mine, cam.GetCameraTransform());
        RenderingServer.CameraSetPerspective(mine, cam.Fov, cam.Near, cam.Far);
        if (RenderTargetUpdateMode != UpdateMode.Always) RenderTargetUpdateMode = UpdateMode.Always;
        // The global parameter is set only once. Resizing the viewport afterwards does not
        // republish the texture.
        if (!_published)
        {
            // Publish the viewport's texture into the global shader slot.
            _published = true;
            RenderingServer.GlobalShaderParameterSet(MaskParam, GetTexture());
        }
    }
}
