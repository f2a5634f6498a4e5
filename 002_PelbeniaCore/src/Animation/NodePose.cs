using System.Numerics;
using Pelbenia.Core.Formats.Mdl;

namespace Pelbenia.Core.Animation;

/// <summary>
/// Where a named node stands in model space, with a clip's keys applied over each node's rest pose.
/// </summary>
/// <remarks>
/// Each node's local transform is <c>Matrix4x4.CreateFromQuaternion(rotation) × Matrix4x4.CreateTranslation(offset)</c>,
/// composed from the node up through its parents. A position key adds to the node's rest
/// position; an orientation key replaces its rest orientation.
/// </remarks>
public static class NodePose
{
    /// <summary>The node's transform at <paramref name="time"/> of <paramref name="clip"/>, or its rest pose without a clip; null where no node has the name.</summary>
    public static Matrix4x4? Sample(MdlModel model, AnimationClip? clip, string nodeName, float time)
    {
        MdlNode? node = model.FindNode(nodeName);
        if (node == null) return null;

        AnimationBinding? binding = clip == null ? null : AnimationBinding.For(model, clip);
        Matrix4x4 world = Matrix4x4.Identity;
        for (MdlNode? current = node; current != null; current = current.Parent)
        {
            // A node that the clip doesn't animate keeps its rest pose.
            NodeTrack? track = binding?.TrackFor(current);
            Vector3 position = current.Position + (track?.SamplePositionOffset(time) ?? Vector3.Zero);
            Quaternion orientation = track?.SampleOrientation(time) ?? current.Orientation;
            // The parent's matrix is multiplied on the right, so a row vector is carried from the
            // node's own frame out through each ancestor.
            world *= Matrix4x4.CreateFromQuaternion(orientation) * Matrix4x4.CreateTranslation(position);
        }
        return world;
    }
}
