/*
 * Maps the three loop names to clips in a room's animation list and uses the default clip for any
 * that are missing. Matching is case-insensitive, and each clip appears once, in loop order.
 */
using Pelbenia.Core.Formats.Mdl;

namespace Pelbenia.Core.Animation;

public static class RoomLoops
{
    public static readonly string[] Names = ["animloop1", "animloop2", "animloop3"];

    public const string Fallback = "default";

    public static List<string> Clips(IReadOnlyList<string> animations)
    {
        var list = new List<string>(Names.Length);

        foreach(var name in Names)
        {
            var clip = Find(animations, name) ?? Find(animations, Fallback);

            if(clip is null) continue;
            // For example, animations animloop2 and default give [default, animloop2].
            if(list.Contains(clip, StringComparer.OrdinalIgnoreCase)) continue;

            list.Add(clip);
        }

        return list;
    }

    static string Find(IReadOnlyList<string> animations, string name)
    {
        for(var i = 0; i < animations.Count; i++)
        {
            if(animations[i].Equals(name, StringComparison.OrdinalIgnoreCase)) return animations[i];
        }

        return null;
    }
}
