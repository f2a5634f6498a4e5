using Pelbenia.Core.Formats.Mdl;

namespace Pelbenia.Core.Animation;

/// <summary>
/// A named animation flattened from an MDL compiled animation tree.
/// </summary>
public sealed class AnimationClip
{
    private readonly Dictionary<MdlNode, int> _trackOf = new();

    public AnimationClip(MdlAnimation animation)
    {
        Name = animation.Name;
        Length = animation.Length;
        TransitionTime = animation.TransitionTime;
        Events = animation.Events;
        Root = animation.Root;

        List<NodeTrack> tracks = new();
        foreach (MdlNode node in animation.Root.DescendantsAndSelf())
        {
            NodeTrack track = new(
                node.Name,
                node.GetController(MdlControllerType.Position),
                node.GetController(MdlControllerType.Orientation),
                node.GetController(MdlControllerType.LightVerticalDisplacement),
                node.GetController(MdlControllerType.MeshAlpha));

            // Only nodes with at least one usable channel get a track; the rest map to -1 through
            // TrackOf.
            if (track.Position != null || track.Orientation != null || track.SelfIllum != null || track.Alpha != null)
            {
                // The index is taken before the Add, so it is the position the track will hold.
                _trackOf[node] = tracks.Count;
                tracks.Add(track);
            }
        }

        Tracks = tracks;
    }

    public string Name { get; }

    public float Length { get; }

    public float TransitionTime { get; }

    /// <summary>Marker events, in seconds through the clip.</summary>
    public IReadOnlyList<(float Time, string Name)> Events { get; }

    public MdlNode Root { get; }

    public IReadOnlyList<NodeTrack> Tracks { get; }

    /// <summary>The track at an animation-tree node, by index into <see cref="Tracks"/>, or -1 if the node is not an animated one.</summary>
    public int TrackOf(MdlNode animationNode) => _trackOf.TryGetValue(animationNode, out int track) ? track : -1;
}
