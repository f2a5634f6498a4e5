using System.Numerics;
namespace Pelbenia.Core.World;

/// <summary>
/// the state one cast approach shares across its retried legs: where its searches for a spot in
/// range came up empty, and whether it has stopped getting closer
/// </summary>
public sealed class CastReach
{
    /// <summary>how near two places count as the same for a search already made, in metres</summary>
    private const float SamePlace = MoveAction.TalkArrivalSlack;

    private readonly List<(Vector3 From, Vector3 Aim)> _vain = [];
    private bool _noSpot;
    private float _best = float.MaxValue;
    private int _stalls;
    private double _since;

    /// <param name="givesUp">true for a cast with no attack after it: it ends where no spot in range is found</param>
    public CastReach(bool givesUp) => GivesUp = givesUp;

    /// <summary>whether the approach ends once a search found no spot in range; an attack walks on instead</summary>
    public bool GivesUp { get; }

    /// <summary>set while the mover walks to a searched spot rather than along its own plan</summary>
    public bool OnSpot { get; set; }

    /// <summary>the approach has given up</summary>
    public bool Stopped { get; private set; }

    /// <summary>whether a search from this place toward this aim already found no spot</summary>
    public bool SearchedInVain(Vector3 from, Vector3 aim)
    {
        foreach (var (f, a) in _vain)
            if (Vector3.Distance(f, from) <= SamePlace && Vector3.Distance(a, aim) <= SamePlace)
                return true;
        return false;
    }

    /// <summary>records a search from this place toward this aim that found no spot in range</summary>
    public void NoSpot(Vector3 from, Vector3 aim)
    {
        _noSpot = true;
        if (!SearchedInVain(from, aim))
            _vain.Add((from, aim));
    }

    /// <summary>
    /// whether the approach gives up before its next leg: at once for a cast whose search found
    /// no spot, otherwise once the legs stop getting closer, as a use does (<see cref="UseProgress"/>)
    /// </summary>
    public bool GiveUp(GameWorld world, CreatureObject creature, GameObject target, float distance)
    {
        if (Stopped)
            return true;
        if (!(GivesUp && _noSpot))
        {
            if (distance < _best - UseProgress.Progress)
            {
                _best = distance;
                _stalls = 0;
                _since = world.Time;
                return false;
            }
            if (++_stalls < UseProgress.StalledChecks || world.Time - _since < UseProgress.StalledSeconds)
                return false;
        }
        // Stopped stays set, so every later leg sharing this reach gives up at once.
        Stopped = true;
        if (world.Trace)
            world.Log($"[trace] {world.Time:0.00}s {creature} cast approach to {target}: no way in range ({(_noSpot ? "no spot in range" : $"{_stalls} legs without progress")}), giving up");
        return true;
    }
}
