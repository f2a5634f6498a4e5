namespace Pelbenia.Core.World;

public sealed partial class GameWorld
{
    /// <summary>
    /// Whether an attack's target can't be reached at all: true, the attack ends, for a target in
    /// another area; otherwise null. <paramref name="approachAllowed"/> says whether the attacker
    /// may shoot from where it stands: a ranged attacker needs a line of sight, else it closes in.
    /// </summary>
    internal bool? UnreachableTarget(CreatureObject creature, AttackAction action, out bool approachAllowed)
    {
        GameObject target = action.Attack.Target;
        approachAllowed = true;
        if (target.AreaId != creature.AreaId)
        {
            if (Trace) Log($"[trace] {Time:0.000}s {creature} can't reach {target}: another area");
            return true;
        }
        if (CombatRules.IsRanged(this, creature))
            approachAllowed = LineOfSight(creature, target);
        return null;
    }
}
