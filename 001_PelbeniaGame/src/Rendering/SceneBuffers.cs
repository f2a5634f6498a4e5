using System.Collections.Generic;
using Godot;

namespace Pelbenia.Game.Rendering;

/// <summary>
/// Render scene buffers the managed wrapper currently holds, disposed on the render thread.
/// </summary>
/// <remarks>
/// A wrapper is not disposed when the engine drops its buffers but from a later callback on
/// the render thread, once only this list still references it; the rest go at teardown.
/// </remarks>
internal static class SceneBuffers
{
    private static readonly List<RenderSceneBuffersRD> Held = [];

    public static RenderSceneBuffersRD Of(RenderData data)
    {
        var buffers = data.GetRenderSceneBuffers() as RenderSceneBuffersRD;
        // The list is walked backwards, so RemoveAt does not skip entries.
        for (int i = Held.Count - 1; i >= 0; i--)
        {
            var wrapper = Held[i];
            // Not this frame's buffers, and the only reference left is ours.
            if (wrapper != buffers && wrapper.GetReferenceCount() <= 1)
            {
                Held.RemoveAt(i);
                wrapper.Dispose();
            }
        }
        // Each wrapper is held once, which keeps it alive until the engine drops its buffers.
        if (buffers != null && !Held.Contains(buffers)) Held.Add(buffers);
        return buffers;
    }

    /// <summary>Teardown: dispose whatever is left, on the render thread.</summary>
    public static void ReleaseAll()
    {
        RenderingServer.CallOnRenderThread(Callable.From(() =>
        {
            // This must run on the render thread, the same as the disposals in Of.
            foreach (var wrapper in Held) wrapper.Dispose();
            Held.Clear();
        }));
    }
}
