using System;
using System.Collections.Generic;
using Pelbenia.Core.Diagnostics;
using Pelbenia.Core.Lighting;
using Godot;

namespace Pelbenia.Game.Rendering;

/// <summary>
/// The lens tag's one frame clock and the two holders it animates: the scene's models, and the
/// tile meshes a map builds.
/// </summary>
public static class StealthDrawing
{
    private static readonly List<AnimatedModel> Models = new();

    /// <summary>
    /// One table for every consumer: the full-screen pass, the compatibility post effects and the
    /// overlay's video-effect pass all get the same bytes each frame.
    /// </summary>
    private static readonly Pelbenia.Core.Lighting.StealthDistortion Texture = new();
    /// <summary>
    /// The shared 32x32 table, refilled in place by Texture.Update and passed by reference to every
    /// consumer.
    /// </summary>
    private static readonly byte[] Bytes = new byte[1024];

    // The tile meshes a map attached through AddTileMeshes.
    private static readonly List<GeometryInstance3D> TileMeshes = new();

    private static StealthDistortionPass _pass;
    private static bool _hooked;
    private static ulong _lastTicks;
    private static VideoEffectPass _overlayPass;
    private static bool _maskEmitters;

    /// <summary>
    /// The effect that owns the screen texture copy. Whoever built the environment holds it; with no
    /// environment there is no compositor effect and the distortion is simply off.
    /// </summary>
    public static StealthDistortionPass Pass { get => _pass; set => _pass = value; }

    /// <summary>
    /// The game's video-effect pass. Whenever it wants distortion it is handed the same table each
    /// frame.
    /// </summary>
    public static VideoEffectPass OverlayPass { get => _overlayPass; set => _overlayPass = value; }

    /// <summary>Re-hooks the frame loop after a full teardown (many overlay contexts recycled).</summary>
    public static void WakeForOverlay() => Hook();

    /// <summary>
    /// The table's current phase — see <see cref="Pelbenia.Core.Lighting.StealthDistortion.Phase"/>.
    /// </summary>
    public static float Phase => Texture.Phase;

    /// <summary>
    /// Each surface's mask material is derived from that surface's own material, so a multi-surface
    /// mesh keeps its per-surface look.
    /// </summary>
    internal static void SetMesh(MeshInstance3D mesh, bool on, MaterialFactory materials)
    {
        if (!GodotObject.IsInstanceValid(mesh) || mesh.Mesh is not {} source)
            return;
        for (int surface = 0, count = source.GetSurfaceCount(); surface < count; surface++)
            mesh.SetSurfaceOverrideMaterial(surface, on ? materials.StealthMask(source.SurfaceGetMaterial(surface)) : null);
        InstanceUniforms.MaterialsChanged(mesh);
    }

    // A tagged model's shadow-caster copy drops to the mask layer (20) alone and leaves layer 19,
    // so a tagged object no longer casts a shadow.
    internal static void SetCaster(MeshInstance3D caster, bool on)
    {
        if (GodotObject.IsInstanceValid(caster))
            caster.Layers = on ? 1u << 19 : (1u << 19) | (1u << 18);
    }

    /// <summary>A model's whole tree: check its emitter and each mesh, then recurse.</summary>
    public static void SetTree(Node root, bool on, MaterialFactory materials)
    {
        if (!GodotObject.IsInstanceValid(root))
            return;
        // The checks are exclusive, so a shadow-caster mesh gets only its layer change and never
        // the mask material.
        if (root is EmitterNode emitter)
            emitter.SetStealthDraw(on);
        else if (root is MeshInstance3D caster && ShadowCasterMesh.Is(caster))
            SetCaster(caster, on);
        else if (root is MeshInstance3D mesh)
            SetMesh(mesh, on, materials);
        foreach (var child in root.GetChildren())
            SetTree(child, on, materials);
    }

    internal static void Register(AnimatedModel model, bool on)
    {
        if (on)
        {
            // Guards against duplicate entries when a model is tagged twice.
            if (!Models.Contains(model))
                Models.Add(model);
            Hook();
        }
        else
        {
            Models.Remove(model);
        }
    }

    internal static void AddTileMeshes(List<MeshInstance3D> meshes, MaterialFactory materials)
    {
        if (meshes.Count == 0)
            return;
        foreach (var mesh in meshes)
        {
            SetMesh(mesh, true, materials);
            // Tile meshes are never removed one by one; a freed mesh is swept away in Sync, and
            // everything else only by ClearTileMeshes.
            TileMeshes.Add(mesh);
        }
        Hook();
    }

    /// <summary>Forgets the tile meshes.</summary>
    public static void ClearTileMeshes() => TileMeshes.Clear();

    /// <summary>An emitter drawing with the mask keeps the frame loop awake for the next frame.</summary>
    internal static void ReportMaskEmitter()
    {
        _maskEmitters = true;
        Hook();
    }

    /// <summary>
    /// Subscribes at most once; a second += would make Sync run twice each frame and double the
    /// animation rate.
    /// </summary>
    private static void Hook()
    {
        if (_hooked)
            return;
        // The clock starts fresh, so the first frame's delta is not the whole time
        // since the loop was last unhooked.
        _hooked = true;
        _lastTicks = Time.GetTicksUsec();
        RenderingServer.FramePreDraw += Sync;
    }

    private static void Sync()
    {
        using var work = Profiler.Scope("StealthDrawing.Sync");
        var ticks = Time.GetTicksUsec();
        // Microseconds scaled by the engine's time scale, so the effect slows and pauses with game
        // time.
        var dt = (ticks - _lastTicks) / 1e6f * (float)Engine.TimeScale;
        _lastTicks = ticks;

        // A tagged model with no emitter and no tile meshes to extend still wakes the mask pass, so
        // the object stays drawn. One pass sweeps away anything freed, then ORs.
        bool wake = _maskEmitters;
        _maskEmitters = false;
        // Iterates backwards so RemoveAt does not shift the entries still to be visited.
        for (int index = Models.Count - 1; index >= 0; index--)
        {
            var model = Models[index];
            // Clearing StealthDraw without calling Register(off) is also handled here.
            if (!GodotObject.IsInstanceValid(model) || !model.StealthDraw)
                Models.RemoveAt(index);
            else if (model.IsVisibleInTree())
                wake = true;
        }
        for (int index = TileMeshes.Count - 1; index >= 0; index--)
        {
            var mesh = TileMeshes[index];
            if (!GodotObject.IsInstanceValid(mesh))
                TileMeshes.RemoveAt(index);
            else if (!wake && mesh.IsVisibleInTree())
                wake = true;
        }

        var pass = _pass;
        // A disabled pass, for example after Release, counts as no consumer, so the table does not
        // animate for it.
        bool stealthWake = wake && pass is { Enabled: true };
        bool overlayDist = _overlayPass?.WantsDistortion == true;
        if (stealthWake || overlayDist)
            Texture.Update(Bytes, dt);
        // Sending null every idle frame lets the pass notice the missing table and release its
        // copy after the idle time.
        pass?.Submit(stealthWake ? Bytes : null);
        // Compatibility renderer: the game's own post effects take the same table.
        if (RenderPath.Compatibility)
            CompatPostEffects.SubmitFrame(stealthWake || overlayDist ? Bytes : null, stealthWake);
        if (overlayDist)
            _overlayPass.SubmitDistortion(Bytes);

        // Unhooks once nothing is left to animate; Hook wakes the loop again.
        if (Models.Count == 0 && TileMeshes.Count == 0 && !wake && !overlayDist)
        {
            _hooked = false;
            // Unsubscribing inside the handler is done last, after this frame's table has gone to
            // every consumer.
            RenderingServer.FramePreDraw -= Sync;
        }
    }
}
