using System;
using System.Numerics;
using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Scripting;

namespace Pelbenia.Core.World;

/// <summary>
/// Which visuals a hit plays: the impact burst on the struck creature and
/// the special-attack effect on the attacker.
/// </summary>
public static class HitVisualRules
{
    /// <summary> Impact row for a melee hit with attack type 7. </summary>
    public const int SparksLarge = 4003;

    /// <summary> Impact row for other melee hits. </summary>
    public const int SparksLightsaber = 4004;

    /// <summary> Parry sparks on metal. </summary>
    public const int SparksParryMetal = 4011;

    /// <summary> Impact row for a ranged hit. </summary>
    public const int BlasterImpact = 4024;

    /// <summary> How many impact slots there are. </summary>
    public const int ImpactSlotCount = 12;

    public const float ImpactTilt = 1f;
    public const string ImpactNode = "impact";
    public const string LightsaberHook = "lightsaberhook";
    public const string LookAtHook = "lookathook";

    public const int DamageFlinch = 10302;

    /// <summary> The hook a melee special-attack visual binds to. </summary>
    public const string SpecialAttackMeleeHook = "root";

    /// <summary> The hook a ranged special-attack visual binds to. </summary>
    public const string SpecialAttackRangedHook = "bullethook";

    /// <summary>
    /// Every visual effect row <see cref="SpecialAttackRow"/> can return.
    /// </summary>
    public static readonly int[] SpecialAttackRows =
    {
        4012, 4013, 4014, 4015, 4016, 4017, 4018, 4019, 4020,
        4021, 4022, 4025, 4026, 4027, 4028, 4029, 4030, 4031,
        4038
    };

    /// <summary>
    /// The impact row a hit plays: <see cref="BlasterImpact"/> for a ranged hit,
    /// <see cref="SparksLarge"/> for melee attack type 7 and
    /// <see cref="SparksLightsaber"/> for any other melee hit.
    /// </summary>
    public static int ImpactRow(bool ranged, int weaponAttackType)
        => ranged ? BlasterImpact
            : weaponAttackType != 7 ? SparksLightsaber : SparksLarge;

    /// <summary>
    /// The signed angle between <paramref name="direction"/> and
    /// <paramref name="facing"/>, negative where the direction turns
    /// counter-clockwise onto the facing. <paramref name="direction"/> may be
    /// any length; a zero direction gives 0.
    /// </summary>
    public static float ImpactYaw(Vector3 direction, Vector3 facing)
    {
        float length = direction.Length();
        if (length < 1e-6f) return 0f;

        // The clamp keeps float rounding from pushing the dot product out of Acos's range, which
        // would give NaN. The facing is taken as already unit length.
        float angle = MathF.Acos(
            Math.Clamp(Vector3.Dot(direction / length, facing), -1f, 1f));
        float cross = direction.X * facing.Y - direction.Y * facing.X;
        // The sign comes from the z part of the cross product, so the result stays within -π to π.
        return cross >= 0 ? -angle : angle;
    }

    /// <summary>
    /// The order of these columns is the search order PointModel uses.
    /// </summary>
    private static readonly string[] PointColumns =
    {
        "imp_headcon_node", "imp_impact_node",
        "imp_root_m_node", "imp_root_s_node", "imp_root_l_node", "imp_root_h_node"
    };

    /// <summary>
    /// A visual effect row's model: the <c>lowquality</c> column when the
    /// option is on and the cell is filled, else the first filled column of
    /// the impact node columns, in order; null where none is filled.
    /// </summary>
    public static string PointModel(TwoDATable visualEffects, int row, bool lowQuality)
    {
        if (lowQuality)
        {
            // An empty lowquality cell falls back to the normal columns rather than drawing
            // nothing.
            string lq = visualEffects.GetString(row, "lowquality");
            if (lq is { Length: > 0 }) return lq;
        }
        foreach (string column in PointColumns)
        {
            string model = visualEffects.GetString(row, column);
            if (model is { Length: > 0 }) return model;
        }
        return null;
    }

    /// <summary>
    /// Whether a hit makes the target flinch: a non-humanoid target that is
    /// not debilitated, and either a special attack or a target that is not
    /// humanoid for visual turning.
    /// </summary>
    public static bool FlinchesOnHit(GameWorld world, CreatureObject target, bool specialAttack)
        => CombatRules.IsNonHumanoid(world, target)
           && !CharacterRules.IsDebilitated(world, target)
           && (specialAttack || !VisualTurning.IsHumanoid(world, target));

    /// <summary>
    /// The special-attack visual effect row for a committed feat
    /// (<see cref="SpecialAttackRows"/>); -1 for a feat without one, or for
    /// a melee feat with a weapon class that has no row.
    /// </summary>
    public static int SpecialAttackRow(int feat, int weaponClass)
    {
        // Weapon class 3 takes the first row given and classes 2 and 4 the second; any other class
        // gives -1.
        int Melee(int staff, int lightsaber) => weaponClass switch
        {
            3 => staff,
            2 or 4 => lightsaber,
            _ => -1,
        };

        // Feats with one row give it for every weapon class, even where Melee would give -1.
        return feat switch
        {
            19 => Melee(4014, 4025),
            81 => Melee(4018, 4026),
            91 => Melee(4021, 4030),
            53 => Melee(4017, 4031),
            17 => Melee(4012, 4027),
            83 => Melee(4019, 4028),
            18 => 4013,
            82 => 4029,
            92 => 4022,
            26 => 4016,
            31 => 4038,
            20 => 4015,
            77 => 4020,
            _ => -1,
        };
    }

    /// <summary>
    /// The hook the special-attack visual binds to:
    /// <see cref="SpecialAttackRangedHook"/> for a ranged attack, else
    /// <see cref="SpecialAttackMeleeHook"/>.
    /// </summary>
    public static string SpecialAttackHook(bool ranged) => ranged ? SpecialAttackRangedHook : SpecialAttackMeleeHook;

    /// <summary>
    /// Whether the visual is drawn on both hands: weapon classes 4 and 6.
    /// </summary>
    public static bool SpecialAttackBothHands(int weaponClass) => weaponClass is 4 or 6;

    /// <summary>
    /// Whether the attacker's <c>appearance.2da</c> row sets
    /// <c>abortonparry</c> to a non-zero value.
    /// </summary>
    public static bool AbortsOnParry(GameWorld world, CreatureObject attacker) => world.Data.Get2DA("appearance")
        .GetInt(attacker.AppearanceType, "abortonparry") is not null and not 0;
}
