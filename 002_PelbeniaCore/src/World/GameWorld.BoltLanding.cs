using System.Numerics;

namespace Pelbenia.Core.World;

public sealed partial class GameWorld
{
    /// <summary>A bolt's feedback messages, sent as it lands to the target and the shooter.</summary>
    private void PostFeedback(CreatureObject attacker, GameObject target, List<int> messages)
    {
        foreach (int message in messages)
            HitFeedback(message, attacker, target);
    }

    /// <summary>A missed bolt strikes where its line ends.</summary>
    private void MissImpact(GameObject shooter, Vector3 point)
    {
        if (Trace) Log($"[trace] {Time:0.000}s {shooter}'s bolt strikes ({point.X:0.00}, {point.Y:0.00}, {point.Z:0.00})");
        PlayPointEffectAt(point, BoltRules.ImpactGround);
    }
}
