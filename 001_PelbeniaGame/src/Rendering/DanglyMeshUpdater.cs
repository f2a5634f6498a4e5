using System.Numerics;
using Pelbenia.Core.Diagnostics;
using Godot;

namespace Pelbenia.Game.Rendering;

/// <summary>
/// Steps every live <see cref="DanglyMeshNode"/> each frame and flushes their vertices before the
/// frame is drawn.
/// </summary>
public partial class DanglyMeshUpdater : Node
{
    private static DanglyMeshUpdater? _instance;

    private DanglyMeshUpdater()
    {
        Name = nameof(DanglyMeshUpdater);
        // Pausable, so the wind stops moving meshes while the tree is paused.
        ProcessMode = ProcessModeEnum.Pausable;
        FrameOrder.Place(this, FrameOrder.DanglyMesh);
    }

    internal static void Ensure(Node from)
    {
        if (_instance is not null && GodotObject.IsInstanceValid(_instance))
            return;
        _instance = new DanglyMeshUpdater();
        // Deferred, because adding a child to the root is not allowed while the tree is busy
        // entering nodes.
        from.GetTree().Root.CallDeferred(Node.MethodName.AddChild, _instance);
    }

    /// <summary>
    /// Flushing at pre-draw means each upload sees the last step and the camera as it is for this
    /// frame.
    /// </summary>
    public override void _EnterTree() => RenderingServer.FramePreDraw += Flush;

    public override void _ExitTree() => RenderingServer.FramePreDraw -= Flush;

    /// <summary>Before the frame is drawn, uploads each node's pending vertices, culled against the
    /// active camera's frustum.</summary>
    private void Flush()
    {
        var nodes = DanglyMeshNode.Live;
        if (nodes.Count == 0)
            return;
        using var _ = Profiler.Scope("Dangly.Flush");

        // A viewport without a camera gives a frustum that holds everything, so nothing is culled.
        var frustum = DanglyFrustum.Of(GetViewport().GetCamera3D());
        for (var index = 0; index < nodes.Count; index++)
            nodes[index].Flush(frustum);
    }

    public override void _Process(double delta)
    {
        var nodes = DanglyMeshNode.Live;
        if (nodes.Count == 0)
            return;
        using var _ = Profiler.Scope("Dangly");
        var dt = (float)delta;

        var wind = EmitterNode.Wind;
        // Wind is read once, so every node steps with the same value in a frame.
        for (var index = 0; index < nodes.Count; index++)
            nodes[index].Step(dt, wind);
    }
}
