using System.Collections.Immutable;
using Pelbenia.Core.Formats.Gff;

namespace Pelbenia.Core.Game;

/// <summary>
/// Where a crossing takes you - a link read from a trigger's <c>TriggerType</c> 1 (door)
/// or 2 (local transition) properties.
/// </summary>
public sealed record TransitionLink(string Module, string TargetTag, int Flags)
{
    /// <summary>A door transition - <c>TriggerType</c> 1 (door) or 2 (local).</summary>
    public bool IsDoorTransition => Flags is 1 or 2 && Module.Length > 0;

    /// <summary>The link a trigger carries in its own fields.</summary>
    public static TransitionLink? Read(GffStruct gitObject)
    {
        // An empty LinkedToModule means no link at all, whatever LinkedTo and LinkedToFlags hold.
        var module = gitObject.GetString("LinkedToModule");
        return module.Length == 0 ? null
             : new TransitionLink(module, gitObject.GetString("LinkedTo"), gitObject.GetInt("LinkedToFlags"));
    }

    /// <summary>
    /// An object's <i>destination</i> - a door names it in the same trio (<c>LinkedTo</c>,
    /// <c>LinkedToModule</c>, <c>LinkedToFlags</c>); a placed trigger does not, and keeps its
    /// destination in a <c>USE#</c> script.
    /// </summary>
    public static TransitionLink? ReadTarget(GffStruct gitObject)
    {
        // The tag or the flags alone are enough for a target; the module may come back empty,
        // which makes IsDoorTransition false.
        var tag = gitObject.GetString("LinkedTo");
        var flags = gitObject.GetInt("LinkedToFlags");
        return tag.Length == 0 && flags == 0 ? null
             : new TransitionLink(gitObject.GetString("LinkedToModule"), tag, flags);
    }
}
