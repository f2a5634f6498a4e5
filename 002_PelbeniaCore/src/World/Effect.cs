using System.Numerics;
using Pelbenia.Core.Formats.Gff;

namespace Pelbenia.Core.World;

/// <summary>
/// A tagged effect with up to eight ints and four objects; child effects carry
/// the same parameters the parent was created with.
/// </summary>
public sealed class Effect
{
    /// <summary>Subtype values: effects default to magical.</summary>
    public const int SubtypeMagical = 1 << 3;
    /// <summary>
    /// Supernatural is bit 4; extraordinary, 24, is both the magical and supernatural bits set (8 +
    /// 16).
    /// </summary>
    public const int SubtypeSupernatural = 1 << 4;
    public const int SubtypeExtraordinary = 24;

    /// <summary>
    /// The object id every unset creator and object slot holds.
    /// </summary>
    private const uint InvalidObject = 0x7F000000u;

    public Effect(int type)
    {
        Type = type;
    }

    /// <summary>The universal type.</summary>
    public int Type { get; set; }

    public EffectDuration DurationType { get; set; }

    /// <summary>Seconds, for temporary effects.</summary>
    public float Duration { get; set; }

    /// <summary>The world time at which a temporary effect ends.</summary>
    public double ExpiresAt { get; set; }

    /// <summary>Magical, supernatural or extraordinary.</summary>
    public int Subtype { get; set; } = SubtypeMagical;

    /// <summary>The creator's object id; child effects copy the parent's.</summary>
    public uint Creator { get; set; } = InvalidObject;

    /// <summary>The spell creating the effect; -1 for effects not from a spell.
    /// Child effects copy it.</summary>
    public int SpellId { get; set; } = -1;

    /// <summary>
    /// New effects start exposed; Copy carries the flag over, but Propagate does not pass it to
    /// children.
    /// </summary>
    public bool Exposed { get; set; } = true;

    /// <summary>Effect ints, numbered as the types define them.</summary>
    public int[] Ints { get; } = new int[8];

    /// <summary>Effect objects; unset means invalid.</summary>
    public uint[] Objects { get; } = { InvalidObject, InvalidObject, InvalidObject, InvalidObject };

    /// <summary>The effect's id; child effects copy it.</summary>
    public long Id { get; set; }

    /// <summary>The effect's position.</summary>
    public Vector3 Position { get; set; }

    /// <summary>The child effects.</summary>
    public Effect? Child1 { get; set; }
    public Effect? Child2 { get; set; }

    /// <summary>The world time the effect applied; 0 while not applied.</summary>
    public double AppliedAt { get; set; }

    /// <summary>The periodic effects' schedule: the world time of the last tick.</summary>
    public double LastTickAt { get; set; }

    /// <summary>Force points a mastery burst granted when it applied.</summary>
    internal int MasteryForcePointsAdded { get; set; }

    /// <summary>The save's record struct for the effect.</summary>
    internal GffStruct? Saved { get; set; }

    /// <summary>Whether a timer pulse should still happen for a target.</summary>
    public bool WouldApply(GameWorld world, CreatureObject target)
    {
        // Types 10 and 11 pulse only while their first int is at least 1; type 11 also skips plot
        // targets and targets immune to attack decrease, type 14 targets immune to damage
        // decrease.
        return Type switch
        {
            EffectTypes.AttackIncrease => Ints[0] >= 1,
            EffectTypes.AttackDecrease => Ints[0] >= 1
                && !target.Plot
                && !world.IsImmune(target, ImmunityTypes.AttackDecrease, null),
            EffectTypes.DamageIncrease => true,
            EffectTypes.DamageDecrease => !world.IsImmune(target, ImmunityTypes.DamageDecrease, null),
            _ => false
        };
    }

    /// <summary>
    /// A detached copy with every field (id and creator included, children copied
    /// with it).
    /// </summary>
    public Effect Copy()
    {
        // Children are deep-copied, but Saved is shared by reference, so the copy and the source
        // point at the same save record struct.
        var copy = new Effect(Type)
        {
            DurationType = DurationType,
            Subtype = Subtype,
            Duration = Duration,
            ExpiresAt = ExpiresAt,
            Creator = Creator,
            SpellId = SpellId,
            Id = Id,
            Exposed = Exposed,
            Position = Position,
            Child1 = Child1?.Copy(),
            Child2 = Child2?.Copy(),
            AppliedAt = AppliedAt,
            LastTickAt = LastTickAt,
            Saved = Saved,
            MasteryForcePointsAdded = MasteryForcePointsAdded
        };
        // The int and object arrays are get-only, so their contents are copied into the new
        // instance's arrays.
        Ints.CopyTo(copy.Ints, 0);
        Objects.CopyTo(copy.Objects, 0);
        return copy;
    }

    /// <summary>
    /// Children take the parent's subtype, creator, duration (and duration type),
    /// expiry, spell id and id.
    /// </summary>
    public void Propagate()
    {
        // Recurses so grandchildren also get the parent's values; Exposed, Ints, Objects and
        // Position stay as each child had them.
        foreach (var child in new[] { Child1, Child2 })
        {
            if (child is null)
            {
                continue;
            }
            child.Subtype = Subtype;
            child.Creator = Creator;
            child.Duration = Duration;
            child.DurationType = DurationType;
            child.ExpiresAt = ExpiresAt;
            child.SpellId = SpellId;
            child.Id = Id;
            child.Propagate();
        }
    }

    /// <summary>
    /// The script-facing type: the universal type mapped to its script constant,
    /// 0 for types without one.
    /// </summary>
    public int ScriptType => Type switch
    {
        2 => 1,
        7 => 3,
        12 => 7,
        15 => 9,
        18 => 11,
        21 => 13,
        22 => 15,
        24 => 17,
        25 => 18,
        31 => 20,
        32 => 21,
        8 => Ints[0] switch
        {
            1 => 24,
            2 => 25,
            3 => 35,
            4 => 29,
            5 => 27,
            6 => 30,
            _ => 0
        },
        35 => 31,
        5 => 32,
        45 => 33,
        46 => 34,
        1 => 36,
        3 => 37,
        36 => 38,
        37 => 39,
        10 => 40,
        11 => 41,
        13 => 42,
        14 => 43,
        16 => 44,
        17 => 45,
        48 => 46,
        49 => 47,
        28 => 48,
        29 => 49,
        26 => 50,
        27 => 51,
        33 => 52,
        34 => 53,
        55 => 54,
        56 => 55,
        47 => 56,
        74 => 58,
        51 => 59,
        61 => 60,
        82 => 61,
        62 => 62,
        63 => 63,
        72 => 64,
        70 => 65,
        64 => 66,
        73 => 67,
        65 => 68,
        52 => 69,
        71 => 70,
        75 => 71,
        76 => 72,
        50 => 73,
        101 => 74,
        30 => 75,
        100 => 76,
        102 => 77,
        104 => 78,
        _ => 0
    };

    public override string ToString()
    {
        // Example: type 7, temporary, id 12 gives "effect 7 (Temporary, #12)"; the id part is left
        // out when the id is 0.
        return "effect " + Type + " (" + DurationType + (Id != 0 ? ", #" + Id : "") + ")";
    }

    /// <summary>
    /// Whether a visual effect row is one of the beam rows (2026-2029, 2037, 2038,
    /// 2049-2053, 2061, 2065, 2066, 4037, 6000).
    /// </summary>
    public static bool IsBeamRow(int row)
    {
        // Rows outside these ranges, 2030 to 2036 for instance, are not beams.
        return row
            is (>= 2026 and <= 2029) or 2037 or 2038
            or (>= 2049 and <= 2053)
            or 2061 or 2065 or 2066
            or 4037 or 6000;
    }
}
