/*
 * Holds the fixed lookup tables, event declarations and small helpers shared by the other parts of
 * GameWorld. ObjectInArea walks an area's objects in X order and stores a cursor (the snapshot
 * list plus the last index returned) in _shapeIterators under the resolved area id, so a call with
 * first set to false resumes where the previous call stopped. The effect helpers layer on one
 * another: InnateEffect builds on DerivedEffect, and RaceCountEffect and RowEffect build on
 * InnateEffect. EquippedEffect and AddEquippedEffect tag an effect with its item and append it to
 * a caller-supplied list. AttackOutcome carries the full result of one resolved attack.
 */
using System.Numerics;
using Pelbenia.Core.Game;
using Pelbenia.Core.Nwscript;

namespace Pelbenia.Core.World;

public sealed partial class GameWorld
{
    public static readonly string[] PartyHubModules = ["ebo_m12aa", "tar_m02af", "ebo_m40ad"];
    /// <summary>
    /// Fourteen entries, and the first three are identical.
    /// </summary>
    private static readonly uint[] DamageSlotWords =
    [
        0x58f,  0x58f, 0x58f, 0x58e, 0x5a0, 0x5a1, 0x5a2,
        0x5a3,  0x5a4, 0x5a5, 0x5a6, 0x5a7, 0x5a8, 0xa3ae
    ];

    private readonly partial record struct OnHitRow(bool Timed, int SaveKind, int SaveType)
    {
        public bool Timed { get; init; } = Timed;
        public int SaveKind { get; init; } = SaveKind;
        public int SaveType { get; init; } = SaveType;
    }

    /// <summary>
    /// Twelve rows of (Timed, SaveKind, SaveType). The first six are timed and the last six are
    /// not.
    /// </summary>
    private static readonly OnHitRow[] OnHitRows =
    [
        new(true, 3, 10),
        new(true, 3, 10),
        new(true, 1, 18),
        new(true, 3, 10),
        new(true, 3, 8),
        new(true, 3, 0),
        new(false, 2, 0),
        new(false, 0, 0),
        new(false, 1, 4),
        new(false, 1, 4),
        new(false, 0, 0),
        new(false, 1, 0)
    ];

    private static readonly string[] PoisonAbilityColumns =
    [
        "dam_str", "dam_dex", "dam_con",
        "dam_int", "dam_wis", "dam_chr"
    ];

    public static readonly TimeSpan ProbePrepareSlice = TimeSpan.FromMilliseconds(1);
    /// <summary>
    /// At one millisecond per slice, this budget allows about a thousand prepare slices.
    /// </summary>
    public static readonly TimeSpan LoadProbePrepareBudget = TimeSpan.FromSeconds(1);

    // ---- per-type object-in-area search (GetFirstObjectInArea/GetNextObjectInArea) ----
    // The in-area objects (items only while unpossessed), sorted by X position.
    private List<GameObject> SortedAreaObjects(uint area)
    {
        // The list is a snapshot, so objects created later are not seen until a caller restarts
        // with first set to true. OrderBy is stable, so objects with equal X keep their order in
        // Objects.
        return Objects.Where(o => o.AreaId == area
                                  && o.Kind > ObjectKind.Area
                                  && o is not ItemObject { Possessor: not 0x7F000000u })
            .OrderBy(o => o.Position.X).ToList();
    }

    /// <summary>Return the next object of type <paramref name="filter"/> within <paramref name="area"/>
    /// (sorted by X position). When <paramref name="first"/> is false, continues from the
    /// stored iterator index. Arg order: (bFirst, area, filter, self).</summary>
    public GameObject? ObjectInArea(bool first, uint area, int filter, uint self)
    {
        var areaObject = Get(area);
        GameObject? core;
        // When area does not resolve to an area object, the search falls back to self. If self is
        // itself an area it is used directly; otherwise its AreaId is used. For example, an
        // invalid area with self standing in area 5 iterates area 5, and an unknown self yields
        // null.
        if (areaObject is not { Kind: ObjectKind.Area })
        {
            var owner = Get(self);
            core = owner is null ? null : owner.Kind == ObjectKind.Area ? owner : Get(owner.AreaId);
        }
        else
        {
            core = areaObject;
        }

        GameObject? target = core;
        if (target is not { Kind: ObjectKind.Area }) return null;
        var area2 = target.Id;

        List<GameObject> list;
        int idx;
        // A missing cursor is treated like a first call. The cursor is keyed only by area id, so
        // every search over the same area shares one position.
        if (first || !_shapeIterators.TryGetValue(area2, out var iter))
        {
            list = SortedAreaObjects(area2);
            idx = 0;
        }
        else
        {
            list = iter.Item1;
            // The search resumes just after the object returned last time, in the same snapshot
            // list.
            idx = iter.Item2 + 1;
        }

        for (; idx < list.Count; idx++)
        {
            var o = list[idx];
            if (o.Destroyed) continue;
            // filter is a bit mask. An object matches when its type bit overlaps any set bit in
            // filter, so a filter of 0 matches nothing.
            if ((ObjectTypeBit(o) & filter) == 0) continue;
            _shapeIterators[area2] = (list, idx);
            return o;
        }
        // Parking the cursor at Count makes each later non-first call return null until the search
        // is restarted.
        _shapeIterators[area2] = (list, list.Count);
        return null;
    }

    /// <summary>Fired when a creature dies: (victim, attacker or null).</summary>
    public event Action<CreatureObject, GameObject?>? CreatureKilled;
    public event Action<CreatureObject, GameObject?, int, int>? Damaged;
    /// <summary>Fired when a creature's hit points rise: (creature, amount gained).</summary>
    public event Action<CreatureObject, int>? Healed;
    public event Action<CreatureObject, GameObject, int>? AttackResolved;

    private bool _drainingDeferred;

    /// <summary>
    /// Ties on X are broken by Id, which gives a total order. Two objects at X = 3 with ids 7 and 4
    /// sort as 4, then 7.
    /// </summary>
    private static readonly Comparison<GameObject> ByX = (a, b) =>
    {
        var byPosition = a.Position.X.CompareTo(b.Position.X);
        return byPosition != 0 ? byPosition : a.Id.CompareTo(b.Id);
    };

    /// <summary>
    /// Four unit-square corner offsets listed in turn: top-left, bottom-left, bottom-right,
    /// top-right.
    /// </summary>
    private static readonly Vector2[] MineCorners =
    [
        new(-1f, 1f), new(-1f, -1f), new(1f, -1f), new(1f, 1f),
    ];

    private static readonly string[] NoShareXpTags =
        ["remote", "204_b4d4"];

    /// <summary>
    /// Twelve tags.
    /// </summary>
    public static readonly string[] RebuildPartyTableTags =
    [
        "atton", "baodur", "mand", "g0t0", "handmaiden",
        "hk47", "kreia", "mira", "t3m4", "visasmarr",
        "hanharr", "disciple"
    ];

    private static readonly int[] HandSlots = [4, 5];
    private static readonly int[] SecondSetSlots = [18, 19];

    /// <summary>
    /// Each missing feat is added to creature.Feats and recorded in input order. The method returns
    /// null rather than an empty list when nothing was added.
    /// </summary>
    private static List<int>? GrantMissingFeats(IEnumerable<int> feats, CreatureObject creature)
    {
        var newlyHeld = default(List<int>);
        foreach (var f in feats)
            if (!creature.HasFeat(f))
            {
                creature.Feats.Add(f);
                (newlyHeld ??= []).Add(f);
            }

        return newlyHeld;
    }

    private static GameObject? GoodObject(GameObject? o) => o != null && !o.Destroyed ? o : null;

    /// <summary>
    /// A null or destroyed object counts as gone, and a creature also counts once IsDead is set.
    /// </summary>
    private static bool IsGoneOrDead(GameObject? o) => o == null || o.Destroyed || (o is CreatureObject { IsDead: true });

    private static void SetQueueEntry(CombatQueueEntry?[]? entries, int i, CombatQueueEntry entry)
    {
        // A null array or an index past the end is silently ignored.
        if (entries != null && i < entries.Length) entries[i] = entry;
    }

    private Effect InnateEffect(Effect current, int type, int int0 = 0, int int1 = 0)
    {
        var effect = DerivedEffect(current, type, int0, int1);
        effect.DurationType = EffectDuration.Innate;
        return effect;
    }

    private Effect RaceCountEffect(Effect current)
    {
        var effect = InnateEffect(current, SecurityToolItemType, 2, 0);
        effect.Ints[3] = NumRaces;
        return effect;
    }

    private Effect RowEffect(int row, Effect current, bool stunLike, Effect setState)
    {
        // The effect is innate unless stunLike is set. In that case it takes setState's duration
        // type and duration, so it ends together with that state.
        var effect = InnateEffect(current, TslXpTableMaxRow, row, 0);
        if (stunLike)
        {
            effect.DurationType = setState.DurationType;
            effect.Duration = setState.Duration;
        }
        return effect;
    }

    private Effect EquippedEffect(int type, ItemObject item, List<Effect> effects)
    {
        var effect = new Effect(type);
        AddEquippedEffect(effect, item, effects);
        return effect;
    }

    /// <summary>
    /// Each call takes a fresh id from _nextEffectId, post-incremented, and marks the effect as
    /// unexposed, owned by the item's id, and lasting while equipped.
    /// </summary>
    private void AddEquippedEffect(Effect e, ItemObject item, List<Effect> effects)
    {
        e.DurationType = EffectDuration.Equipped;
        e.Creator = item.Id;
        e.Exposed = false;
        e.Id = _nextEffectId++;
        effects.Add(e);
    }

    /// <summary>
    /// Only Result, Damage, Feedback and Line are required. Every other member defaults to null,
    /// false or 0. The properties below restate the positional parameters as init-only members.
    /// </summary>
    internal readonly record struct AttackOutcome(int Result, int Damage, int[] Feedback, string? Line,
        IReadOnlyList<Effect>? OnHit = null, IReadOnlyList<HitFeedbackLine>? DamageLines = null,
        bool OffHand = false, string? DeflectionLine = null, int[]? DamageList = null,
        CombatRules.AttackRoll? Roll = null, IReadOnlyList<string>? Breakdowns = null,
        int LandedState = 0, string? DamageTerms = null, bool CoupDeGrace = false,
        bool SneakAttack = false)
    {
        public int Result { get; init; } = Result;
        public int Damage { get; init; } = Damage;
        public int[] Feedback { get; init; } = Feedback;
        public string? Line { get; init; } = Line;
        public IReadOnlyList<Effect>? OnHit { get; init; } = OnHit;
        public IReadOnlyList<HitFeedbackLine>? DamageLines { get; init; } = DamageLines;
        public bool OffHand { get; init; } = OffHand;
        public string? DeflectionLine { get; init; } = DeflectionLine;
        public int[]? DamageList { get; init; } = DamageList;
        public CombatRules.AttackRoll? Roll { get; init; } = Roll;
        public IReadOnlyList<string>? Breakdowns { get; init; } = Breakdowns;
        public int LandedState { get; init; } = LandedState;
        public string? DamageTerms { get; init; } = DamageTerms;
        public bool CoupDeGrace { get; init; } = CoupDeGrace;
        public bool SneakAttack { get; init; } = SneakAttack;
    }
}
