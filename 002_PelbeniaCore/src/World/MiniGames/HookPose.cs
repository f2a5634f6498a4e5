/*
 * Computes the world transform of a track model's hook node under its playing animation layers.
 * The constructor collects the node chain from the model root down to the hook and seeds a
 * per-node position and orientation from the rest pose. Evaluate blends each layer's sampled
 * controllers into that per-node state, then multiplies the local transforms down the chain onto a
 * placement matrix. Track lookups are cached per animation, and the blended state persists from
 * one Evaluate call to the next.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Pelbenia.Core.Animation;
using Pelbenia.Core.Formats.Mdl;

namespace Pelbenia.Core.World.MiniGames;

// The follower hook pose: the node chain from the model root to the
// modelhook node evaluated against the active track animation layers.
internal sealed class HookPose
{
    /// <summary>
    /// When the model has no node by this name, the chain ends at the root, so Evaluate returns the
    /// root's transform instead.
    /// </summary>
    public const string HookNode = "modelhook";

    /// <summary>
    /// Nodes are ordered root first and hook last, so the parent of index i sits at i - 1.
    /// </summary>
    private readonly MdlNode[] _chain;
    /// <summary>
    /// Current blended local values per chain node; they carry over between Evaluate calls rather
    /// than being reset to the rest pose.
    /// </summary>
    private readonly Vector3[] _position;
    private readonly Quaternion[] _orientation;
    /// <summary>
    /// Arrays built by TracksFor line up index for index with _chain; an entry is null when the
    /// animation has no usable controller for that node.
    /// </summary>
    private readonly Dictionary<MdlAnimation, NodeTrack?[]> _tracks = new();

    public HookPose(MdlModel model)
    {
        var node = model.FindNode(HookNode) ?? model.Root;
        var chain = new List<MdlNode>();
        for (var cur = node; cur != null; cur = cur.Parent)
            chain.Add(cur);
        // The walk collects the hook first, so reversing puts the root at index 0, as the
        // composition loop in Evaluate needs.
        chain.Reverse();
        _chain = chain.ToArray();
        _position = new Vector3[_chain.Length];
        _orientation = new Quaternion[_chain.Length];
        for (var i = 0; i < _chain.Length; i++)
        {
            _position[i] = _chain[i].Position;
            _orientation[i] = _chain[i].Orientation;
        }
    }

    // The evaluated world transform of the hook node at the current playback
    // state, starting from the model placement.
    public Matrix4x4 Evaluate(IReadOnlyList<ClipRecord> layers, Matrix4x4 placement)
    {
        // Layers are applied from the last to the first.
        for (var layerIndex = layers.Count - 1; layerIndex >= 0; layerIndex--)
        {
            var record = layers[layerIndex];
            var tracks = TracksFor(record.Clip.Animation);
            // Out-of-range weights are clamped, so 1.5 acts as 1 and a negative weight leaves
            // every node unchanged.
            var weight = Math.Clamp(record.Weight, 0f, 1f);
            for (var i = 0; i < _chain.Length; i++)
            {
                var track = tracks[i];
                if (track == null)
                    continue;
                var positionOffset = track.SamplePositionOffset(record.Time);
                // Position controllers are offsets from the rest position: with rest (0,1,0),
                // offset (2,0,0), current (0,1,0) and weight 0.5, the node moves to (1,1,0).
                if (positionOffset is { } offset)
                    _position[i] = Vector3.Lerp(_position[i], _chain[i].Position + offset, weight);
                var orientation = track.SampleOrientation(record.Time);
                // A null sample leaves the value from the previous layer or the previous call in
                // place.
                if (orientation is { } rotation)
                    _orientation[i] = Quaternion.Slerp(_orientation[i], rotation, weight);
            }
        }

        var world = placement;
        // Each local rotation-then-translation is premultiplied onto the accumulated parent
        // matrix, so the root lands directly on the placement and the hook is applied last.
        for (var i = 0; i < _chain.Length; i++)
            world = Matrix4x4.CreateFromQuaternion(_orientation[i]) * Matrix4x4.CreateTranslation(_position[i]) * world;
        return world;
    }

    // Per-animation node tracks, resolved by node name.
    private NodeTrack?[] TracksFor(MdlAnimation animation)
    {
        // Cached arrays are returned as they are, including ones in which every entry is null.
        if (_tracks.TryGetValue(animation, out var cached))
            return cached;
        var tracks = new NodeTrack?[_chain.Length];
        for (var i = 0; i < _chain.Length; i++)
        {
            // Only the first node whose name matches ignoring case is used; chain nodes with no
            // match keep a null track.
            foreach (var node in animation.Root.DescendantsAndSelf())
            {
                if (!node.Name.Equals(_chain[i].Name, StringComparison.OrdinalIgnoreCase))
                    continue;
                var track = new NodeTrack(node.Name,
                    node.GetController(MdlControllerType.Position),
                    node.GetController(MdlControllerType.Orientation),
                    null,
                    null
                );
                tracks[i] = track.Position != null || track.Orientation != null ? track : null;
                break;
            }
        }
        _tracks[animation] = tracks;
        return tracks;
    }

    // World transform of a node at the rest pose.
    public static Matrix4x4 RestWorld(MdlNode node)
    {
        // Walks from the node up to the root, appending each ancestor's local transform on the
        // right, which gives node-to-model space with no placement and no animation.
        var world = Matrix4x4.Identity;
        for (var cur = node; cur != null; cur = cur.Parent)
            world *= Matrix4x4.CreateFromQuaternion(cur.Orientation) * Matrix4x4.CreateTranslation(cur.Position);
        return world;
    }
}
