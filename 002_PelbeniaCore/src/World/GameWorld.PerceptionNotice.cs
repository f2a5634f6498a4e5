/*
 * Turns one sense's gain or loss into a perception event. FirePerceptionNotice sets exactly one of
 * four flags: seen without lost is saw, neither is heard, seen and lost is vanished, and lost
 * alone is inaudible. PostPerceptionNotice queues that context for the perceiver and raises the
 * listener event.
 */
using System.Numerics;

namespace Pelbenia.Core.World;

public sealed partial class GameWorld
{
    /// <summary>A perception notice for one sense: seen, heard, vanished or gone inaudible.</summary>
    private void FirePerceptionNotice(CreatureObject perceiver, GameObject other, bool seen, bool lost = false) =>
        PostPerceptionNotice(perceiver, other, sawIt: seen && !lost, heardIt: !seen && !lost,
            vanished: seen && lost, inaudible: !seen && lost);

    private void PostPerceptionNotice(CreatureObject perceiver, GameObject other, bool sawIt = false,
        bool heardIt = false, bool vanished = false, bool inaudible = false)
    {
        var context = new EventContext
        {
            LastPerceived = other.Id,
            PerceptionSeen = sawIt,
            PerceptionHeard = heardIt,
            PerceptionVanished = vanished,
            PerceptionInaudible = inaudible
        };
        _perceptionNotices.Enqueue((perceiver, context));
        PerceptionNoticePosted?.Invoke(perceiver, context);
        // Only sight changes are traced; heard and inaudible notices are queued without a log
        // line.
        if (Trace && (sawIt || vanished))
            Log($"[trace] {Time:0.000}s perception {perceiver} {(sawIt ? "saw" : "lost")} {other} at {Vector3.Distance(perceiver.Position, other.Position):0.0} m");
    }
}
