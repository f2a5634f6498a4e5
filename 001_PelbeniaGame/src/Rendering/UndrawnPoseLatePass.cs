using System.Collections.Generic;
using Pelbenia.Core.Diagnostics;
using Godot;

namespace Pelbenia.Game.Rendering;

/// <summary>
/// Runs the late gate of every <see cref="AnimatedModel"/> that queued itself this frame, at this node's place in the frame
/// order, and caches the frame's camera frustum probe for anyone who asks.
/// </summary>
public partial class UndrawnPoseLatePass : Node
{
    /// <summary>
    /// Set by Ensure and checked with IsInstanceValid, so a freed pass is replaced rather than
    /// reused.
    /// </summary>
    private static UndrawnPoseLatePass? _instance;
    /// <summary>
    /// Static, so models can queue before the pass node is in the tree; entries added during a run
    /// are handled in that same run, because the loop rereads Count.
    /// </summary>
    private static readonly List<AnimatedModel> Pending = new();

    /// <summary>Frame the cached <see cref="_frustum"/> is for; -1 forces a build.</summary>
    private static ulong _frustumFrame = ulong.MaxValue;

    /// <summary>Which phase the cached frustum was built for; asking for the other one rebuilds it.</summary>
    private static bool _frustumLate;
    /// <summary>
    /// Null when the viewport has no 3D camera; callers get that null back for the rest of the
    /// frame.
    /// </summary>
    private static DanglyFrustum? _frustum;

    private UndrawnPoseLatePass()
    {
        Name = "UndrawnPoseLatePass";
        //  Always, so the queued late gates still run while the tree is paused.
        ProcessMode = ProcessModeEnum.Always;
        // The slot sets where the late gates run relative to other placed nodes in the frame.
        FrameOrder.Place<UndrawnPoseLatePass>(this, FrameOrder.UndrawnPoseLatePass);
    }

    /// <summary>Creates the single pass node if there is none (or it was freed) and adds it under the tree's root, deferred.</summary>
    internal static void Ensure(Node from)
    {
        if (_instance != null && GodotObject.IsInstanceValid(_instance))
        {
            return;
        }
        _instance = new UndrawnPoseLatePass();
        if (from.IsInsideTree())
        {
            // Deferred, because adding a child can fail while the tree is busy setting up or
            // removing nodes.
            from.GetTree().Root.CallDeferred(Node.MethodName.AddChild, _instance);
            return;
        }
        ((SceneTree)Engine.GetMainLoop()).Root.CallDeferred(Node.MethodName.AddChild, _instance);
    }

    /// <summary>Queues <paramref name="model"/>; its late gate runs on this node's next process and the queue is then cleared.</summary>
    internal static void Add(AnimatedModel model) => Pending.Add(model);

    /// <summary>The snapshotted probe for <paramref name="from"/>'s camera, building it the first time someone asks this frame.</summary>
    internal static DanglyFrustum? Frustum(Node from, bool late)
    {
        var frame = Engine.GetProcessFrames();
        // The first ask of a frame always rebuilds, because the frame number differs. Asking
        // alternately for early and late in one frame rebuilds each time.
        if (frame != _frustumFrame || late != _frustumLate)
        {
            _frustumFrame = frame;
            _frustumLate = late;
            _frustum = DanglyFrustum.Of(from.GetViewport()?.GetCamera3D());
        }
        return _frustum;
    }

    public override void _Process(double delta)
    {
        if (Pending.Count == 0)
        {
            return;
        }
        using (Profiler.Scope("AnimatedModel.Late"))
        {
            for (var i = 0; i < Pending.Count; i++)
            {
                var model = Pending[i];
                if (GodotObject.IsInstanceValid(model))  //  it might have been freed since it registered
                {
                    model.LateGate();
                }
            }
            // Cleared only after the loop, so each queued model runs once per registration; a
            // model must queue itself again to run next frame.
            Pending.Clear();
        }
    }
}
