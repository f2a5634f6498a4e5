using System.Text.Json.Nodes;
using Pelbenia.Core.World;
using Pelbenia.Game.Rendering;
using Pelbenia.Game.World;
using Godot;

namespace Pelbenia.Game;

internal sealed partial class DevHost
{ 
    /// <summary>Number of visible weapon models of a creature, <c>null</c> when it has no view in the current area.</summary>
    private int? ViewHandModels(GameObject obj)
    {
        var model = _main._area?.Creatures.FirstOrDefault(c => ReferenceEquals(c.Core, obj))?.Visual;
        // Counts only weapon roots that are still valid, inside the tree and visible through all
        // their parents.
        return model == null ? null : model.Weapons.Count(s => GodotObject.IsInstanceValid(s.Root) && s.Root.IsInsideTree() && s.Root.IsVisibleInTree());
    }
    /// <summary>Loudest blade hum of a creature, as reported by the area's lightsaber audio.</summary>
    private (float level, float obstruction)? ViewHum(GameObject obj) => _main._area?.Root.GetNodeOrNull<LightsaberAudio>("LightsaberAudio")?.LoudestHum(obj);
    /// <summary>Playback rate of a creature's body animation.</summary>
    private float? ViewClipRate(GameObject obj)
        => _main._area?.Creatures.FirstOrDefault(c => ReferenceEquals(c.Core, obj) && GodotObject.IsInstanceValid(c.Visual.Visual))?.Visual.Visual.PlaybackRate;
    /// <summary>Angle in degrees between the global +Z axis of the <c>rootdummy</c> bone and the skeleton's +Z axis, <c>null</c> without that bone.</summary>
    private static float? ViewLean(CreatureView view)
    {
        var model = view.Visual.Visual;
        var dummy = model.FindBone("rootdummy");
        if (dummy < 0) { return null; }
        // Vector3.Back is +Z, so forward.Z is the cosine of the angle to the skeleton's +Z axis.
        var forward = model.Skeleton.GetBoneGlobalPose(dummy).Basis * Vector3.Back;
        // Clamped because rounding can push the component just past ±1, where Acos returns NaN; 0
        // means upright and 90 a sideways lean.
        return float.Acos(Math.Clamp(forward.Z, -1f, 1f)) * 180f / float.Pi;
    }
    /// <summary>Lowest opacity over the visible bodies of destroyed creatures in the area, <c>-1</c> with none.</summary>
    private float CorpseAlpha()
    {
        var result = -1f;
        foreach (var view in _main._area?.Creatures ?? [])
        {
            if (!view.Core.Destroyed || !GodotObject.IsInstanceValid(view.Visual.Visual) || !view.Visual.Visual.IsVisibleInTree()) { continue; }
            // The first qualifying corpse replaces the -1 marker; later ones keep the smallest
            // alpha.
            if (result < 0 || view.Alpha < result) { result = view.Alpha; }
        }
        return result;
    }
    /// <summary>Whether a creature's drawn visual is currently visible in the tree.</summary>
    private bool? ViewVisible(GameObject obj)
        => _main._area?.Creatures.FirstOrDefault(c => ReferenceEquals(c.Core, obj) && GodotObject.IsInstanceValid(c.Visual.Visual))?.Visual.Visual.IsVisibleInTree();
    /// <summary>Current body-clip playback position of a creature.</summary>
    private float? ViewClipTime(GameObject obj)
        => _main._area?.Creatures.FirstOrDefault(c => ReferenceEquals(c.Core, obj) && GodotObject.IsInstanceValid(c.Visual.Visual))?.Visual.Visual.CurrentTime;
    /// <summary>Lowest posed mesh vertex in the subtree (in game space), skipping hidden nodes, with the name of its mesh.</summary>
    private static (System.Numerics.Vector3 LowestZ, string Mesh)? LowestVertex(Node node)
    {
        (System.Numerics.Vector3 Vertex, string Mesh)? best = null;
        void Visit(Node n)
        {
            // A hidden Node3D stops the walk for its whole subtree, since its children cannot be
            // drawn either.
            if (n is Node3D spatial && !spatial.Visible) { return; }
            // Shadow-caster meshes are skipped so they do not count as body geometry.
            if (n is MeshInstance3D { Mesh: ArrayMesh mesh } mi && !ShadowCasterMesh.Is(mi) && mesh.GetSurfaceCount() > 0)
            {
                // Only the first surface is read, so vertices on later surfaces never count toward
                // the lowest point.
                using var arrays = mesh.SurfaceGetArrays(0);
                var vertices = arrays[(int)Mesh.ArrayType.Vertex].AsVector3Array();
                var skin = mi.Skin;
                // Linear blend skinning: the weight-averaged position of the vertex under each influencing bone, taken in skeleton space.
                var skeleton = skin == null ? null : mi.GetNodeOrNull<Skeleton3D>(mi.Skeleton);
                var boneRefs = skeleton == null ? [] : arrays[(int)Mesh.ArrayType.Bones].AsInt32Array();
                var boneWeights = skeleton == null ? [] : arrays[(int)Mesh.ArrayType.Weights].AsFloat32Array();
                for (int i = 0; i < vertices.Length; i++)
                {
                    Vector3 posed;
                    // Skinning is used only when bone and weight arrays hold four entries per
                    // vertex; otherwise the vertex is placed by the mesh's own global transform,
                    // unposed.
                    if (skeleton != null && skin != null && boneRefs.Length >= vertices.Length * 4 && boneWeights.Length >= vertices.Length * 4)
                    {
                        var final = Vector3.Zero;
                        var weightSum = 0f;
                        for (int joint = 0; joint < 4; joint++)
                        {
                            var w = boneWeights[i * 4 + joint];
                            if (w <= 0) { continue; }
                            var bind = boneRefs[i * 4 + joint];
                            // The bone's current global pose times its bind pose carries the rest
                            // vertex into skeleton space under that bone.
                            var pose = skeleton.GetBoneGlobalPose(skin.GetBindBone(bind)) * skin.GetBindPose(bind);
                            final += w * (pose * vertices[i]);
                            weightSum += w;
                        }
                        // Divides by the weight sum so partial weights still give a real position,
                        // e.g. weights 0.3 and 0.3 average the two bone positions equally; with no
                        // positive weight the vertex falls back to its rest position.
                        posed = skeleton.GlobalTransform * (weightSum > 0 ? final / weightSum : vertices[i]);
                    }
                    else
                    {
                        posed = mi.GlobalTransform * vertices[i];
                    }
                    // The comparison is made on the game-space Z, so "lowest" means smallest Z
                    // after conversion, not smallest Godot Y.
                    var v = GameSpace.ToGame(posed);
                    if (best == null || v.Z < best.Value.Vertex.Z) { best = (v, n.Name); }
                }
            }
            foreach (var child in n.GetChildren()) { Visit(child); }
        }
        Visit(node);
        return best;
    }
    /// <summary>Highest <c>GeometryInstance3D.Transparency</c> among visible geometry in the subtree (0 opaque … 1 invisible).</summary>
    private static float MaxTransparency(Node node)
    {
        // A hidden geometry node contributes 0 but its children are still visited, so a hidden
        // parent does not mask a visible child's transparency.
        var own = node is GeometryInstance3D g && g.Visible ? g.Transparency : 0f;
        foreach (var child in node.GetChildren()) { own = Math.Max(own, MaxTransparency(child)); }
        return own;
    }
    /// <summary>Which nodes keep a node hidden: the node itself and each ancestor that is a hidden <c>Node3D</c>, as <c>Type:Name</c>, preceded by <c>(not in tree)</c> when detached; <c>-</c> with none.</summary>
    private static string HiddenBy(Node3D node)
    {
        var hidden = new System.Collections.Generic.List<string>();
        if (!node.IsInsideTree()) { hidden.Add("(not in tree)"); }
        // Walks up to the root; a detached node stops at its topmost parent.
        for (Node n = node; n != null; n = n.GetParent())
        {
            if (n is Node3D s && !s.Visible) { hidden.Add($"{s.GetType().Name}:{s.Name}"); }
        }
        return hidden.Count == 0 ? "-" : string.Join(",", hidden);
    }
    /// <summary>The drawn facing of a creature's visual.</summary>
    private float? DrawnCreatureFacing(GameObject obj)
        => _main._area?.Creatures.FirstOrDefault(c => ReferenceEquals(c.Core, obj) && GodotObject.IsInstanceValid(c.Visual.Visual))?.DisplayedFacing;
 
    private bool HasCreatureView(GameObject obj)
    {
        var view = _main._area?.Creatures.FirstOrDefault(c => ReferenceEquals(c.Core, obj));
        // False both when the creature has no view in the area and when its visual has been freed.
        return view != null && GodotObject.IsInstanceValid(view.Visual.Visual);
    }
}
