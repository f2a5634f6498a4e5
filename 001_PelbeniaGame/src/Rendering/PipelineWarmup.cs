using System;
using System.Collections.Generic;
using System.Diagnostics;
using Pelbenia.Core.Diagnostics;
using Pelbenia.Core.Scene;
using Pelbenia.Core.World;
using Pelbenia.Game.World;
using Godot;

namespace Pelbenia.Game.Rendering;

/// <summary>
/// Draws the current area before the screen is revealed, so every pipeline its surfaces need is
/// built while the fade still covers it. The (pipeline, format) pairs already drawn are
/// remembered, and an area whose pairs are all warm is not drawn again.
/// </summary>
/// <remarks>
/// The draw carries every grass patch the area's growth blocks produce (<see cref="GrassView.Prebuild"/>
/// before it), so the grass pipelines warm too.
/// </remarks>
public sealed class PipelineWarmup
{
    /// <summary><c>PELBENIA_PIPELINE_WARMUP=0</c> skips the draw. Read at startup.</summary>
    private static readonly bool Off = System.Environment.GetEnvironmentVariable("PELBENIA_PIPELINE_WARMUP") == "0";

    /// <summary>The environment variable behind <see cref="Off"/>, as the log names it.</summary>
    private const string OffVariable = "PELBENIA_PIPELINE_WARMUP";

    /// <summary>The surface format bits kept in a draw key: the attribute bits (0–11), bit 27 and bit 29.</summary>
    private const long AttributeMask = 0x28000FFFL;

    /// <summary>What was drawn is warm per (pipeline, format) pair, not per pipeline.</summary>
    private readonly HashSet<(ulong Pipeline, long Format)> _areaDrawn = [];

    /// <summary>The pairs drawn while <see cref="WaterReflection"/>'s reflection was on.</summary>
    private readonly HashSet<(ulong, long)> _reflectedDrawn = [];

    /// <summary>The MSAA sample counts drawn for the current area.</summary>
    private readonly HashSet<Viewport.Msaa> _areaSamples = [];

    /// <summary>MSAA samples the root carried at the last draw — each sample count needs its own pipelines.</summary>
    private Viewport.Msaa? _samples;

    /// <summary>Forgets the drawn pairs when the sample count changed since the last draw.</summary>
    private void ForgetOtherSampleCount(Viewport.Msaa samples)
    {
        // Nothing is forgotten on the first draw or when the count is unchanged; the previous
        // sample count is null only before the first run.
        if (_samples == samples)
            return;
        if (_samples is not null)
        {
            ConsoleLog.Print($"pipeline warm-up: the root's MSAA changed ({_samples} → {samples}): drawing again at the new sample count");
            _areaDrawn.Clear();
            _reflectedDrawn.Clear();
        }
        _samples = samples;
    }

    /// <summary>
    /// The arrival draw for a newly loaded area; records the sample count it was drawn at.
    /// </summary>
    public void BeforeArrival(LoadedArea area, GrassView? grass, Camera3D camera, PipelineQueue? queue = null, ScenePipeline? scene = null)
    {
        // The sample counts are per area, so they start again on arrival; the draw pairs are kept
        // because pipelines stay built across areas.
        _areaSamples.Clear();
        Run(area, grass, camera, "", queue, scene);
        // The count is recorded even when Run drew nothing or was turned off, so an anti-aliasing
        // change back to it skips the draw.
        if (camera is not null && camera.IsInsideTree())
            _areaSamples.Add(camera.GetViewport().Msaa3D);
    }

    /// <summary>
    /// Draws the area again after an anti-aliasing change, unless this sample count was already
    /// drawn for the area.
    /// </summary>
    public void AfterAntiAliasing(LoadedArea area, GrassView? grass, Camera3D camera)
    {
        if (camera is null || !camera.IsInsideTree())
            return;
        Viewport.Msaa current = camera.GetViewport().Msaa3D;
        if (_samples == current)
            return;
        // A count already drawn in this area only updates the last count; the drawn pairs stay,
        // because the pipelines for it were built earlier.
        if (!_areaSamples.Add(current))
        {
            ConsoleLog.Print($"pipeline warm-up after anti-aliasing: {current} drawn already in this area");
            _samples = current;
            return;
        }
        Run(area, grass, camera, " after anti-aliasing");
    }

    /// <summary>Draws <paramref name="area"/> at <paramref name="camera"/> with its hidden rooms shown and, when new pairs are there, its instances' cull margins widened, then restores both. A null <paramref name="camera"/> or a camera outside the tree does nothing, and nothing is drawn when there are no grass patches, new pairs or mask stand-ins.</summary>
    private void Run(LoadedArea area, GrassView? grass, Camera3D? camera, string label, PipelineQueue? queue = null, ScenePipeline? scene = null)
    {
        if (camera is null || !camera.IsInsideTree())
            return;
        if (Off)
        {
            ConsoleLog.Print($"pipeline warm-up{label}: off ({OffVariable}=0)");
            return;
        }
        ForgetOtherSampleCount(camera.GetViewport().Msaa3D);
        long before = Stopwatch.GetTimestamp();
        using var run = Profiler.Scope(label.Length == 0 ? "Load.PipelineWarmup" : "PipelineWarmup.AntiAliasing");
        GameWorld world = area.World;
        // With no leader, the camera's position is converted to game space and used as the centre
        // for prebuilding grass.
        int prebuilt = grass?.Prebuild(world.Leader?.Position ?? GameSpace.ToGame(camera.GlobalPosition)) ?? 0;
        // The hidden rooms are shown before the pairs are gathered, because DrawnPairs skips
        // invisible nodes and would miss them.
        WholeArea whole = WholeArea.Show(area);
        bool reflection = WaterReflection.WarmupBegin();
        HashSet<(ulong, long)> areaPairs = AreaPairs(area.Root);
        int strangers = 0;
        foreach ((ulong pipeline, long format) in areaPairs)
            // Under the reflection a pair is new unless it was drawn reflected too.
            strangers += _areaDrawn.Contains((pipeline, format))
                && (!reflection || _reflectedDrawn.Contains((pipeline, format)))
                ? 0 : 1;
        int frames = 0, flushed = 0, builds = 0;
        Node3D? screen = null;
        int maskStandIns = 0;
        try
        {
            if (queue is not null && scene is { AmbientOcclusion: { Enabled: true } })
            {
                screen = new Node3D { Name = "PipelineWarmupMaskStandIns" };
                area.Root.AddChild(screen, false, Node.InternalMode.Disabled);
                screen.GlobalPosition = (camera.GlobalTransform) * new Vector3(0f, 0f, -2f);
                maskStandIns = queue.MaskStandIns(screen, 1537u)?.Count ?? 0;
            }
            if (prebuilt == 0 && strangers == 0 && maskStandIns == 0)
                return;
            // Widening the margins happens only for new pairs, because it keeps the whole area
            // from being culled by the camera's frustum.
            if (strangers > 0)
                whole.Widen(area.Root);
            using (Profiler.Scope("PipelineWarmup.Flush"))
            {
                // Transforms are flushed before ForceDraw so that newly shown nodes and the camera
                // draw at their current positions.
                flushed = TransformFlush.Subtree(area.Root);
                TransformFlush.Node(camera);
            }
            // The monitor is cumulative, so the pipelines built by this draw are the difference in
            // its value before and after.
            builds = DrawBuilds();
            RenderingServer.ForceDraw();
            frames++;
            builds = DrawBuilds() - builds;
            // Pairs are recorded only after a successful draw; an exception leaves them unrecorded
            // so the next run tries again.
            _areaDrawn.UnionWith(areaPairs);
            if (reflection)
                _reflectedDrawn.UnionWith(areaPairs);
        }
        catch (Exception problem)
        {
            ConsoleLog.Print($"pipeline warm-up failed: {problem.Message}");
        }
        finally
        {
            whole.Restore();
            WaterReflection.WarmupEnd();
            if (screen is not null && GodotObject.IsInstanceValid(screen))
                screen.Free();
            if (screen is not null)
                queue?.ReleaseMaskStandIns();
            ConsoleLog.Print($"pipeline warm-up{label}: {prebuilt} grass patches, the whole area ({strangers} new pairs, {whole.Widened} instances), {maskStandIns} mask stand-ins, {frames} frame{(frames == 1 ? "" : "s")} ({builds} pipelines built at draw, {flushed} nodes flushed) in {Stopwatch.GetElapsedTime(before).TotalMilliseconds:0} ms");
        }
    }

    /// <summary>The (shader instance id, masked surface format) pair a material draws a surface with; zero for a missing shader or a mesh that isn't an <see cref="ArrayMesh"/>.</summary>
    private static (ulong Pipeline, long Format) DrawKey(Material material, Mesh mesh, int surface)
    {
        // Only the attribute bits, bit 27 and bit 29 are kept, so surfaces differing in other
        // format bits share one key.
        long format = mesh is ArrayMesh arrayMesh ? (long)arrayMesh.SurfaceGetFormat(surface) & AttributeMask : 0;
        return ((material as ShaderMaterial)?.Shader?.GetInstanceId() ?? 0, format);
    }

    /// <summary>The pairs the visible mesh instances under <paramref name="root"/> draw with.</summary>
    private static HashSet<(ulong Pipeline, long Format)> AreaPairs(Node root)
    {
        var pairs = new HashSet<(ulong, long)>();
        using var scope = Profiler.Scope("Load.PipelineWarmup.AreaPairs");
        DrawnPairs(root, pairs);
        return pairs;
    }

    private static void DrawnPairs(Node root, HashSet<(ulong, long)> into)
    {
        // An invisible branch is skipped entirely, because nothing under it draws.
        if (root is Node3D three && !three.Visible)
            return;
        // An instance with no render layers does not draw, so its pairs are left out.
        if (root is MeshInstance3D instance && instance.Mesh is { } mesh && instance.Layers != 0)
        {
            int surfaces = mesh.GetSurfaceCount();
            var overlay = instance.MaterialOverlay;
            for (int index = 0; index < surfaces; index++)
            {
                // Every next pass draws the same surface with its own shader, so each one is a
                // separate pair.
                for (var material = instance.GetActiveMaterial(index); material is not null; material = material.NextPass)
                    into.Add(DrawKey(material, mesh, index));
                if (overlay is not null)
                    into.Add(DrawKey(overlay, mesh, index));
            }
        }
        for (int child = root.GetChildCount(), index = 0; index < child; index++)
            DrawnPairs(root.GetChild(index), into);
    }

    /// <summary>Pipelines Godot compiled at draw time so far.</summary>
    private static int DrawBuilds() => (int)Performance.GetMonitor(Performance.Monitor.PipelineCompilationsDraw);

    /// <summary>Shows an area's hidden rooms and cull nodes and widens its instances' cull margins for the draw; <see cref="Restore"/> puts both back.</summary>
    private sealed class WholeArea
    {
        private const float Margin = 16384f;

        private readonly List<Node3D> _shown = [];
        private readonly List<(GeometryInstance3D Instance, float Previous)> _widened = [];

        /// <summary>Instances whose cull margin was widened.</summary>
        public int Widened { get; private set; }

        public static WholeArea Show(LoadedArea area)
        {
            var whole = new WholeArea();
            foreach (Node3D room in area.RoomNodes)
                whole.ShowNode(room);
            foreach (RoomCullNode cull in area.Loader.CullNodes)
                whole.ShowNode(cull);
            return whole;
        }

        private void ShowNode(Node3D node)
        {
            if (node is null || !GodotObject.IsInstanceValid(node) || node.Visible)
                return;
            node.Visible = true;
            _shown.Add(node);
        }

        public void Widen(Node root)
        {
            if (root is GeometryInstance3D instance && instance.ExtraCullMargin < Margin)
            {
                // The previous margin is saved so Restore can put it back; an instance already at
                // or above Margin is left alone.
                _widened.Add((instance, instance.ExtraCullMargin));
                instance.ExtraCullMargin = Margin;
                Widened++;
            }
            for (int child = root.GetChildCount(), index = 0; index < child; index++)
                Widen(root.GetChild(index));
        }

        public void Restore()
        {
            foreach ((GeometryInstance3D instance, float previous) in _widened)
                if (GodotObject.IsInstanceValid(instance))
                    instance.ExtraCullMargin = previous;
            _widened.Clear();
            foreach (Node3D node in _shown)
                if (GodotObject.IsInstanceValid(node))
                    node.Visible = false;
            _shown.Clear();
        }
    }
}
