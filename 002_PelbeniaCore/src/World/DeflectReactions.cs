namespace Pelbenia.Core.World;

/// <summary>
/// The deflected-shot reaction: a creature a bolt is aimed at may react while the bolt is in
/// flight. Each window tries the reaction until the bolt's first leg ends and, for bolts that
/// retry in leg 2, again in the last part of the second leg, once per shot.
/// </summary>
public sealed class DeflectReactions(GameWorld world)
{
    private readonly List<Window> _watches = [];

    /// <summary>The reaction windows still open.</summary>
    public int Count => _watches.Count;

    internal void Add(CreatureObject deflector, BoltFired bolt, double sent)
    {
        var legB = sent + bolt.Seconds;
        // A shot without a leg-2 retry gets a window only while leg 1 is still running.
        var retriesInLeg2 = BoltRules.RetriesInLeg2(bolt);
        if (world.Trace && bolt.Path == BoltPath.DeflectAway && !retriesInLeg2)
            world.Log($"[trace] {world.Time:0.00}s {deflector} deflect reaction: no retry in leg 2 ({bolt.Leg2Seconds:0.000} s)");
        if (!retriesInLeg2 && world.Time >= legB)
            return;
        var legC = legB + bolt.Leg2Seconds;
        // The leg-2 window covers the last 0.111 s of leg 2 and never starts before leg 1 ends.
        // Example: legB 1.0 and Leg2Seconds 0.5 give legC 1.5 and a start near 1.389.
        _watches.Add(new Window
        {
            Deflector = deflector,
            Leg1End = legB,
            Leg2End = legC,
            Leg2WindowStart = Math.Max(legB, legC - 0.11100000143051147),
            RetriesInLeg2 = retriesInLeg2,
        });
    }

    internal void Update()
    {
        var now = world.Time;
        var kept = 0;
        for (var i = 0; i < _watches.Count; i++)
        {
            var watch = _watches[i];
            // Window is a struct, so the changed copy must be written back or InLeg2 would be
            // lost; the compaction keeps order without a second list.
            if (Step(ref watch, now))
                _watches[kept++] = watch;
        }

        _watches.RemoveRange(kept, _watches.Count - kept);
    }

    private bool Step(ref Window watch, double now)
    {
        if (watch.Deflector.Destroyed)
            return false;
        if (!watch.InLeg2)
        {
            // During leg 1 the reaction is tried on every update, and a success closes the window.
            if (now < watch.Leg1End)
                return !world.TryDeflectReaction(watch.Deflector);
            if (!watch.RetriesInLeg2)
                return false;
            watch.InLeg2 = true;
        }

        // Between the end of leg 1 and the window start, nothing is tried and the window stays
        // open.
        if (now < watch.Leg2WindowStart)
            return true;
        if (world.TryDeflectReaction(watch.Deflector))
            return false;
        // A failed try at or after Leg2End closes the window.
        return now < watch.Leg2End;
    }

    private struct Window
    {
        public CreatureObject Deflector;
        public double Leg1End;
        public double Leg2WindowStart;
        public double Leg2End;
        public bool RetriesInLeg2;
        public bool InLeg2;
    }
}
