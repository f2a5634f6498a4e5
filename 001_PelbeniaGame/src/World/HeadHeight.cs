using Godot;
using Pelbenia.Game.Rendering;

namespace Pelbenia.Game.World;

/// <summary>The figure's head height for the third-person eye, with its own fallback ladder to try when one fails.</summary>
public static class HeadHeight
{
    /// <summary>
    /// The head bone's rest height in the model itself. Falls back to the head hook's rest transform applied
    /// to the head bone of a child model, then to <paramref name="fallback"/>.
    /// </summary>
    public static float Of(AnimatedModel visual, float fallback)
    {
        int head = visual.FindBone("head_g");
        if (head >= 0)
        {
            // The Z of the rest origin is taken as the height. A result of zero or less counts as
            // a miss and falls through.
            float fromBone = visual.Skeleton.GetBoneGlobalRest(head).Origin.Z;
            if (fromBone > 0)
                return fromBone;
        }

        int hook = visual.FindBone("headhook");
        if (hook >= 0)
        {
            Transform3D chest = visual.Skeleton.GetBoneGlobalRest(hook);
            foreach (Node child in visual.FindChildren("*", recursive: true, owned: false))
            {
                if (child is not AnimatedModel model || model == visual)
                    continue;
                int bone = model.FindBone("head_g");
                if (bone < 0)
                    continue;
                // The child's head bone rest position is carried through the parent's headhook
                // rest transform. The first child in FindChildren order with a positive Z wins.
                float fromHook = (chest * model.Skeleton.GetBoneGlobalRest(bone).Origin).Z;
                if (fromHook > 0)
                    return fromHook;
            }
        }

        return fallback;
    }
}
