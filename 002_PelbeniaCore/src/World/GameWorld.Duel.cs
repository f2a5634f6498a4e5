namespace Pelbenia.Core.World;

public sealed partial class GameWorld
{
    /// <summary>
    /// A creature that dies leaves its engagement: a slave it held is released, and a master it
    /// followed holds it no more.
    /// </summary>
    private void LeaveDuel(CreatureObject creature)
    {
        CombatRound round = creature.Round;
        if (round.IsMaster && round.Slave is { } slave && !ReferenceEquals(slave, creature))
            ReleaseSlave(round);
        if (round.Master is CreatureObject master && !ReferenceEquals(master, creature)
            && ReferenceEquals(master.Round.Slave, creature))
            master.Round.Slave = null;
        round.Slave = null;
        round.Master = null;
        round.MasterRecorded = false;
        round.IsMaster = false;
        round.Engaged = false;
    }

    /// <summary>
    /// At a death the exchange's clips stop: anyone but the killer still showing a swing at the dead
    /// creature goes back to idle, so no blow plays on at a body. Off with
    /// <see cref="ExchangeClipsCutAtDeath"/>.
    /// </summary>
    private void CutExchangeClips(CreatureObject dead, GameObject? source)
    {
        if (!ExchangeClipsCutAtDeath) return;
        foreach (GameObject obj in Objects)
        {
            if (obj is not CreatureObject other || ReferenceEquals(other, dead) || ReferenceEquals(other, source)
                || other.ClipAttack is not { } attack || !ReferenceEquals(attack.Target, dead) || !other.ShowsClipAttack(this))
                continue;
            if (Trace) Log($"[trace] {Time:0.000}s {other}: swing at {dead} cut, {dead} is dead");
            other.PlayAnimation(null);
        }
    }
}
