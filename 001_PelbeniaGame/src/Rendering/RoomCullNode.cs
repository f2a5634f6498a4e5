using Pelbenia.Core.World;
using Godot;
using Vector3 = System.Numerics.Vector3;

namespace Pelbenia.Game.Rendering;

/// <summary>
/// Room culling's record of one object node under an area: the game object it represents, its model's box centre,
/// and whether it draws whatever the room it is in. Flyers and script-placed creatures are re-evaluated every frame,
/// since their state can change at any point.
/// </summary>
public partial class RoomCullNode : Node3D
{
    /// <summary>The game object the node represents.</summary>
    public GameObject Core { get; init; } = null!;

    /// <summary>The model's bounding-box centre, from which the cull takes the object's centre.</summary>
    public Vector3 BoxCentre { get; init; }

    /// <summary>Passed with the box centre when the cull takes the object's centre.</summary>
    public bool Bare { get; init; }

    /// <summary>True for a flying creature, drawn whatever the room it is in.</summary>
    public bool Flyer { get; init; }

    /// <summary>True while a script holds a creature on a stunt path, drawn whatever the room it is in.</summary>
    public bool StuntPlaced { get; set; }

    /// <summary>Whether the node draws whatever the room it is in.</summary>
    public bool AlwaysDrawn => Flyer || StuntPlaced;

    /// <summary>
    /// True when <paramref name="node"/> is in the tree and no node from it up to the root is hidden, room cull nodes
    /// excepted: whether it would draw were the culling off.
    /// </summary>
    public static bool ShownIgnoringCull(Node3D node)
    {
        // A node outside the tree never draws, even with every ancestor visible.
        if (!node.IsInsideTree())
        {
            return false;
        }
        for (Node? at = node; at != null; at = at.GetParent())
        {
            // Room cull nodes are skipped because their Visible is what the culling itself sets.
            if (at is Node3D generic && !generic.Visible && at is not RoomCullNode)
            {
                return false;
            }
        }
        return true;
    }
}
