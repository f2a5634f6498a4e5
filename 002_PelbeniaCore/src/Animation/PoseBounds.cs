/*
 * Poses a model at one moment of a clip and returns the axis-aligned box around its drawn
 * vertices, or null when none qualify. A recursive walk from the root carries world matrices down
 * the tree. At each node it samples that node's bound track for position offset and orientation,
 * and uses the rest values where the track gives none.
 */
using System.Numerics;
using Pelbenia.Core.Formats.Mdl;

namespace Pelbenia.Core.Animation;

public static class PoseBounds
{
    /// world bounding box of every visible mesh over the whole body tree, placeholder boxes left out
    public static (Vector3 min, Vector3 max)? Compute(MdlModel model, AnimationClip clip, float time = 0f, float positionScale = 1f)
    {
        var binding = AnimationBinding.For(model, clip);

        // The start values are inverted, so the first vertex sets both corners; any records
        // whether a vertex was added at all.
        var min = new Vector3(float.MaxValue);
        var max = new Vector3(float.MinValue);
        var any = false;

        Walk(model.Root, Matrix4x4.Identity);

        return any ? (min, max) : null;

        void Walk(MdlNode node, Matrix4x4 parent)
        {
            var track = binding.TrackFor(node);

            var position = node.Position + (track?.SamplePositionOffset(time) is { } offset ? offset * positionScale : Vector3.Zero);
            // Row-vector order: the local rotation comes first, then the translation, then the
            // parent transform.
            var world = Matrix4x4.CreateFromQuaternion(track?.SampleOrientation(time) ?? node.Orientation) * Matrix4x4.CreateTranslation(position) * parent;

            if(node.Mesh is { Render: true } mesh && !node.Is(MdlNodeFlags.Aabb) && EffectiveAlpha(node, track, time) > 0.001f)
            {
                foreach(var vertex in mesh.Positions)
                {
                    var p = Vector3.Transform(vertex, world);
                    min = Vector3.Min(min, p);
                    max = Vector3.Max(max, p);
                    any = true;
                }
            }

            foreach(var child in node.Children)
            {
                Walk(child, world);
            }
        }
    }

    static float EffectiveAlpha(MdlNode node, NodeTrack track, float time)
    {
        // Track alpha wins; with no track or no sampled value, the first MeshAlpha value is used,
        // else fully opaque 1.
        return track?.SampleAlpha(time) ??
               (node.GetController(MdlControllerType.MeshAlpha) is { RowCount: > 0 } alpha ? alpha.Values[0] : 1f);
    }
}
