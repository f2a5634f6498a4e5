/*
 * Moves a skeleton's physical bone simulator under an internal holder node whenever the skeleton
 * enters the tree, replacing anything parked there before.
 */
using Godot;

namespace Pelbenia.Game.Rendering;

internal static class SkeletonSimulators
{
    private const string HolderName = "RetiredSimulator";
    private static readonly NodePath HolderPath = new(HolderName);

    public static void Retire(Skeleton3D skeleton)
    {
        // Deferred to tree entry so simulators present at that moment are caught.
        skeleton.TreeEntered += () => Move(skeleton);
    }

    private static void Move(Skeleton3D skeleton)
    {
        // Walks internal children too, last first, and handles only the first simulator found.
        for (var i = skeleton.GetChildCount(includeInternal: true) - 1; i >= 0; i--)
        {
            if (skeleton.GetChild(i, includeInternal: true) is not PhysicalBoneSimulator3D simulator)
            {
                continue;
            }

            skeleton.RemoveChild(simulator);
            var holder = skeleton.GetNodeOrNull(HolderPath);
            if (holder is null)
            {
                holder = new Node { Name = HolderName };
                holder.AddChild(simulator);
                skeleton.AddChild(holder, @internal: Node.InternalMode.Back);
            }
            else
            {
                // Frees earlier parked nodes so only the newest simulator remains.
                for (var j = holder.GetChildCount() - 1; j >= 0; j--)
                {
                    holder.GetChild(j).Free();
                }

                holder.AddChild(simulator);
            }

            break;
        }
    }
}
