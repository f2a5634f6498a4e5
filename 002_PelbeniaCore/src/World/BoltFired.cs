using System.Numerics;

namespace Pelbenia.Core.World;

/// <summary>Outcome of a ranged strike against a target</summary>
/// <param name="Attacker">Who fired</param>
/// <param name="Target">What was aimed at</param>
/// <param name="Destination">Where the bolt travels</param>
/// <param name="AmmunitionType">2DA row for the projectile model</param>
/// <param name="Seconds">Flight time</param>
/// <param name="Hit">Whether it connects</param>
public sealed record BoltFired(
    CreatureObject Attacker, GameObject Target, Vector3 Destination,
    int AmmunitionType, float Seconds, bool Hit)
{
    /// <summary>Combat result of the strike</summary>
    public int Result { get; init; } = 4;

    /// <summary>Object the strike is directed at, if any</summary>
    public GameObject? Homing { get; init; }

    /// <summary>Model node on the target that shows the hit</summary>
    public string Node { get; init; } = "";

    /// <summary>How the projectile should travel</summary>
    public BoltPath Path { get; init; } = BoltPath.Single;

    /// <summary>Final spot of the second leg of the path</summary>
    public Vector3 Leg2End { get; init; }

    /// <summary>Flight time of the second leg of the path</summary>
    public float Leg2Seconds { get; init; }

    /// <summary>Radius of the force shield the hit struck, for placing its burst</summary>
    public float ShieldRadius { get; init; }

    /// <summary>Extra projectile columns the volley fires</summary>
    public int Columns { get; init; }

    /// <summary>Whether the bolt leaves the off hand</summary>
    public bool LeftHand { get; init; }
}
