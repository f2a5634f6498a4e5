using System.Numerics;
using Pelbenia.Core.Formats.TwoDA;

namespace Pelbenia.Core.World;

/// <summary>The shaping of a ranged volley, decided when it is fired:
/// the model, its flight time, where and how the hit plays out.
/// Pure geometry and 2DA reading, so the rules behind a volley can be
/// put to test without standing up a world around them.</summary>
public static class BoltRules
{
    /// <summary>Viseffect.2da row for a damaging non-critical strike</summary>
    public const int ImpactGround = 4032;

    /// <summary>Viseffect.2da row for a deflected strike</summary>
    public const int Deflection = 4023;

    /// <summary>Model node a struck target's own hit visual is played on</summary>
    public const string ImpactBoltNode = "impact_bolt";

    /// <summary>Fallback height of an unnamed impact node on a creature</summary>
    public const float NodeFallbackHeight = 1.25f;

    /// <summary>How long a deflect-rolling creature stands back before
    /// the volley it sent back is seen</summary>
    public const float DeflectReactionSeconds = 0.111f;

    public const int DeflectReactionOdd = 10300;

    public const int DeflectReactionEven = 10301;

    /// <summary>Range within which another player sees a strike</summary>
    public const float LocationRelevance = 250f;

    /// <summary>Flight time of a bolt. NWN records travel time as
    /// distance over 42, in milliseconds, truncated to whole ms</summary>
    public static float FlightSeconds(Vector3 from, Vector3 to) =>
        MathF.Floor(Vector3.Distance(from, to) * 23.8095f) / 1000f;

    /// <summary>The shape a volley's hit is played in</summary>
    public static BoltPath Path(int result) => result switch
    {
        8 => BoltPath.DeflectAway,
        9 => BoltPath.DeflectBack,
        10 => BoltPath.Shield,
        _ => BoltPath.Single,
    };

    /// <summary>Whether the bolt flies a second leg, deflected away or back, long enough to
    /// try the deflect reaction again in it</summary>
    public static bool RetriesInLeg2(BoltFired bolt) =>
        bolt.Path is BoltPath.DeflectAway or BoltPath.DeflectBack && bolt.Leg2Seconds > 0f;

    /// <summary>Whether the result is a damage effect carried by the
    /// volley rather than one placed on a node of the target</summary>
    public static bool StrikesTarget(int result) => result is 1
        or 2 or 3 or 5
        or 8 or 9 or 10;

    /// <summary>Whether a struck creature flinches at the shot. A
    /// deflection back, and a volley shielded away, still rings the
    /// target even though no weapon bolt reaches it</summary>
    public static bool HitFlag(int result) => result is 1
        or 2 or 3 or 5
        or 9 or 10;

    /// <summary>The node on a target a strike's own visual is played
    /// on. A deflected or shielded result plays on the bolt node, any
    /// other on the target's impact hook</summary>
    public static string TargetNode(GameObject target, int result) =>
        result is 8 or 9 or 10 ? ImpactBoltNode : ObjectHooks.Impact(target);

    /// <summary>Radius of the force shield a hit bounces off.
    /// <c>shieldradius_cost.2da</c> is keyed by the shield's
    /// appearance, four to a row. Appearance 0 has no radius</summary>
    public static float ShieldRadius(TwoDATable forceShields, int row, int appearance)
    {
        // A zero appearance, or a row outside the table, yields no radius rather than reading past
        // the table.
        if (appearance == 0 || row < 0 || row >= forceShields.RowCount) return 0f;
        // Only the four column pairs appearance_01 to appearance_04 are searched; the first
        // matching appearance wins.
        for (int c = 1; c <= 4; c++)
        {
            if (forceShields.GetInt(row, $"appearance_0{c}") == appearance)
                return forceShields.GetFloat(row, $"radius_0{c}") ?? 0f;
        }
        // An appearance not found in the row has no radius.
        return 0f;
    }

    /// <summary>How many extra projectile columns a feat's volley
    /// fires: one for a power blast, none otherwise</summary>
    public static int Columns(int feat) => SpecialAttacks.PowerBlast.Contains(feat) ? 1 : 0;

    /// <summary>Adds the combat effects a struck result shows on the
    /// target, in the order the engine plays them:
    /// damagehitvisual.2da's <c>rangedeffect</c> for every damage flag
    /// that fired, then the deflection burst</summary>
    public static void AddOnHitVisuals(TwoDATable damageHitVisual, int result, int damage,
        int damageFlags, GameObject? attacker, GameObject target,
        List<(int Effect, GameObject? Source)> into)
    {
        // Only results 1, 2, 3 and 9 show on-hit visuals; every other result adds nothing.
        switch (result)
        {
            case 1: case 2: case 3:
            case 9:
            break;
            default: return;
        }
        if (damage > 0)
        {
            // Damage flag bits 3 to 13 map to rows of the same number, and the loop stops early if
            // the table is shorter than that.
            for (int bit = 3; bit <= 13 && bit < damageHitVisual.RowCount; bit++)
            {
                // A flag whose bit is clear adds no effect; with flags 0x18 only rows 3 and 4 are
                // read.
                if ((damageFlags & (1 << bit)) == 0) continue;
                // An empty or non-positive rangedeffect adds nothing, so a row can opt out.
                if (damageHitVisual.GetInt(bit, "rangedeffect") is int effect and > 0)
                    into.Add((effect, attacker));
            }
        }
        // The deflection burst always comes last and is sourced from the target, not the attacker.
        if (result == 9) into.Add((Deflection, target));
    }

    /// <summary>The point straight ahead of the shooter at the target's distance, where its
    /// volley's struck visuals play once the target is gone</summary>
    public static Vector3 ReferencePosition(Vector3 shooter, float facing, Vector3 target)
    {
        float distance = Vector2.Distance(new Vector2(shooter.X, shooter.Y), new Vector2(target.X, target.Y));
        return new Vector3(shooter.X - MathF.Sin(facing) * distance, shooter.Y + MathF.Cos(facing) * distance, target.Z);
    }

    /// <summary>Plays a struck volley's visuals (<see cref="AddOnHitVisuals"/>) as it lands, from
    /// entry <paramref name="spawned"/> on: each on the target, made by its source or else the
    /// shooter; at <paramref name="reference"/> when the target is gone</summary>
    public static void Spawn(IReadOnlyList<(int Effect, GameObject Source)> visuals, int spawned,
        Vector3 reference, GameObject attacker, GameObject target)
    {
        if (attacker.World is not { } world) return;
        for (int i = Math.Max(0, spawned); i < visuals.Count; i++)
        {
            var (row, source) = visuals[i];
            if (target.Destroyed)
            {
                world.PlayPointEffectAt(reference, row);
                continue;
            }
            var visual = new Effect(EffectTypes.Visual) { Creator = (source ?? attacker).Id };
            visual.Ints[0] = row;
            world.ApplyEffect(target, visual, EffectDuration.Instant, 0f);
        }
    }
}
