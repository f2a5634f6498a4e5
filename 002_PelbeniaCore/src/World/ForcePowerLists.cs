/*
 * Builds the force power lists a leader can pick from: hostile powers against a target, or
 * friendly powers for the action bar, with each entry either usable or carrying a numeric reason
 * code. Non-droid creatures draw from the powers they know per class through Collect, which
 * filters rows of the spells 2DA, folds them into one entry per column value with JoinFamily, and
 * then grades each entry by cost, minimum range and equipped-item masks. Droid leaders facing a
 * target draw instead from the cast-spell properties of their equipped items. Signature folds the
 * same inputs into a single hash.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Game;

namespace Pelbenia.Core.World;

public sealed record ForcePowerEntry(int Spell, string Label, string Icon, bool Usable, int Reason, ItemObject? Item = null)
{
    /// <summary>
    /// Item entries take the item's id and other entries take the spell row, and EntryIdFlag is
    /// ORed into both, so spell row 5 gives 0x20000005.
    /// </summary>
    public int Id => Item is null ? Spell | ForcePowerLists.EntryIdFlag : (int)Item.Id | ForcePowerLists.EntryIdFlag;

    public bool KeepsCombatMode { get; init; }
}

public static class ForcePowerLists
{
    /// <summary>
    /// Mode picks the spells 2DA column: 1 reads forcehostile, 2 reads forcepassive and 3 reads
    /// forcefriendly; a mode outside 1..3 yields an empty list.
    /// </summary>
    public const int Hostile = 1;
    public const int Passive = 2;
    public const int Friendly = 3;
    public const int EntryIdFlag = 0x20000000;
    /// <summary>
    /// 0.0001 is the square of 0.01 and stands in as the distance when the list has no separate
    /// target.
    /// </summary>
    public const float BarDistanceSquared = 0.0001f;
    /// <summary>
    /// Reason codes are stored in ForcePowerEntry.Reason, where 0 means usable; ForceBodyHitPoints
    /// (7) is a further code set by CostReason.
    /// </summary>
    public const int ForceDepleted = 1;
    public const int RestrictedByArmor = 2;
    public const int MissingItem = 3;
    public const int TargetTooClose = 4;
    public const int FriendlyTutorial = 3;
    public const int HostileTutorial = 4;
    public const int HumanRace = 6;
    public const int BeastSubRace = 2;
    public const int DroidRace = 5;
    public const int ForceBodyHitPoints = 7;
    public const int MindTrick = 181;
    public const int BeastTrick = 182;

    /// <summary>
    /// Slots are scanned in this order, and slots 11 to 13 are not scanned; only the first property
    /// of each item is read.
    /// </summary>
    public static readonly int[] DroidItemSlots = [0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 14, 15, 16, 17];

    /// <summary>
    /// The result is a bitmask tested against a row's exclusion column, and any shared bit drops
    /// the row. Humans give 1 and droids 2, other creatures give 0 so nothing is excluded, and
    /// non-creatures give 4.
    /// </summary>
    public static int ExclusionFilter(GameObject target) => target switch
    {
        CreatureObject { Race: HumanRace } => 1,
        CreatureObject { Race: DroidRace } => 2,
        CreatureObject => 0,
        _ => 4
    };

    public static List<ForcePowerEntry> TargetBox(GameWorld world, CreatureObject leader, GameObject target)
    {
        int filter = ExclusionFilter(target);
        var powers = leader.Race == DroidRace
            ? DroidItemPowers(world, leader, Hostile, filter, world.EquippedItemMask(leader))
            : Collect(world, leader, Hostile, filter, world.EquippedItemMask(leader),
                Vector3.DistanceSquared(leader.Position, target.Position), IsBeast(target));
        // Bit 2 means the target is a droid, so the droid feat power is placed ahead of the sorted
        // powers.
        if (!world.InRestrictMode && (filter & 2) is not 0)
        {
            var feat = TslHudPowers.DroidTargetFeatPower(world, leader);
            if (feat != null) powers.Insert(0, feat);
        }
        return powers;
    }

    public static bool IsBeast(GameObject target)
        => target is CreatureObject { Race: HumanRace, SubRace: BeastSubRace };

    public static List<ForcePowerEntry> DroidItemPowers(GameWorld world, CreatureObject leader, int mode, int filter, int equippedMask)
    {
        var boxes = new List<ForcePowerEntry>();
        if (world.InRestrictMode || mode is <= 0 or > Friendly)
            return boxes;
        TwoDATable spells = world.Data.Get2DA("spells");
        string column = Column(mode);
        var picks = new List<(int Value, int Priority, ItemObject? Item, int Spell)>();
        foreach (int slot in DroidItemSlots)
        {
            ItemObject? item = leader.Equipment.GetValueOrDefault(slot);
            if (item is null || item.Destroyed || item.Properties.Count is 0) continue;
            ItemProperty property = item.Properties[0];
            int subtype = property.Subtype;
            // Rows outside the spells table are skipped before any column is read.
            if (property.Property != ItemPropertyRows.CastSpell || subtype < 0 || subtype >= spells.RowCount
                || ((spells.GetInt(subtype, "exclusion") ?? 0) & filter) is not 0) continue;
            if (spells.GetInt(subtype, column) is not { } value) continue;
            int priority = spells.GetInt(subtype, "forcepriority") ?? value;
            // One pick is kept per column value, and the higher forcepriority wins; on equal
            // priority the item from the earlier slot stays.
            int existing = picks.FindIndex(pick => pick.Value == value);
            if (existing < 0) picks.Add((value, priority, item, subtype));
            else if (priority > picks[existing].Priority) picks[existing] = (value, priority, item, subtype);
        }
        // After deduplication the values are unique, so the unstable List.Sort still gives a fixed
        // order.
        picks.Sort((a, b) => a.Value.CompareTo(b.Value));
        foreach (var (_, _, item, subtype) in picks)
        {
            ItemProperty property = item!.Properties[0];
            int reason = 0;
            // Later checks overwrite earlier ones: an item that is out of charges and also
            // forbidden reports RestrictedByArmor, and a missing required item overrides both.
            if (ItemSpells.UsesRemaining(item, property) <= 0 && !ItemSpells.Unlimited(property))
                reason = ForceDepleted;
            if (((spells.GetInt(subtype, "forbiditemmask") ?? 0) & equippedMask) is not 0)
                reason = RestrictedByArmor;
            if (spells.GetInt(subtype, "requireitemmask") is { } required and not 0
                && (required & equippedMask) is 0)
                reason = MissingItem;
            string label = AbilityText.Text(world.Data, "spells", subtype, "name", spells.GetString(subtype, "label") ?? "");
            string icon = (AbilityText.PowerIcon(world.Data, subtype) ?? "").ToLowerInvariant();
            // When the power row has no icon, the item's own icon is used instead.
            if (icon.Length == 0) icon = (ItemRules.Icon(world, item) ?? "").ToLowerInvariant();
            boxes.Add(new ForcePowerEntry(subtype, label, icon, reason is 0, reason, item));
        }
        return boxes;
    }

    /// <summary>
    /// The filter is 0, so nothing is excluded. With a distance of 0.0001, any power whose
    /// secondaryrange is 0.01 or more is marked TargetTooClose, and a range of 0 never is.
    /// </summary>
    public static List<ForcePowerEntry> ActionBarPowers(GameWorld world, CreatureObject leader)
        => Collect(world, leader, Friendly, 0, world.EquippedItemMask(leader), BarDistanceSquared);

    public static List<ForcePowerEntry> Collect(GameWorld world, CreatureObject creature, int mode, int filter, int equippedMask, float distanceSquared, bool beast = false)
    {
        var boxes = new List<ForcePowerEntry>();
        if (world.InRestrictMode || mode < Hostile || mode > Friendly)
            return boxes;
        TwoDATable spells = world.Data.Get2DA("spells");
        string column = Column(mode);
        bool tsl = TslRules.Powers(world.Data);
        bool forms = Forms.Available(world);
        var families = new List<(int Value, int Priority, int Spell)>();
        // Powers are gathered from every class the creature has, so a spell known under two
        // classes is offered to JoinFamily twice and merges by its column value.
        foreach ((int classId, int) classActive in creature.Classes)
            if (creature.KnownPowers.TryGetValue(classActive.classId, out var known))
                foreach (int spell in known)
                    if (spell >= 0 && spell < spells.RowCount
                        && ((spells.GetInt(spell, "exclusion") ?? 0) & filter) is 0
                        && (!forms || !Forms.IsForm(spell))
                        && (!tsl || TslKeeps(world, creature, spell, beast))
                        && spells.GetInt(spell, column) is { } value)
                        JoinFamily(families, value,
                            spells.GetInt(spell, "forcepriority") ?? value, spell, tsl);
        int points = Points(creature);
        foreach ((int _, int _, int spell) in families)
        {
            int reason = CostReason(world, creature, spell, points);
            float minimum = MinimumRange(world, spells, spell);
            if (distanceSquared <= minimum * minimum)
                reason = TargetTooClose;
            // Precedence: a forbidden item mask beats every other reason, and a required item is
            // checked only when no reason is set yet. For example, a power that is both too close
            // and missing its item reports TargetTooClose.
            if (((spells.GetInt(spell, "forbiditemmask") ?? 0) & equippedMask) is not 0)
                reason = RestrictedByArmor;
            else if (reason is 0)
                if (spells.GetInt(spell, "requireitemmask") is { } required and not 0
                    && (required & equippedMask) is 0)
                    reason = MissingItem;
            string label = AbilityText.Text(world.Data, "spells", spell, "name",
                spells.GetString(spell, "label") ?? "");
            string icon = (AbilityText.PowerIcon(world.Data, spell) ?? "").ToLowerInvariant();
            boxes.Add(new ForcePowerEntry(spell, label, icon, reason is 0, reason));
        }
        return boxes;
    }

    /// <summary>
    /// Rows 144 to 149 need GoodEvil of 40 or less, and rows 167 to 172 need 60 or more. The trick
    /// and confusion rows are split by whether the target is a beast, and the confusion rows are
    /// also dropped while that confusion is already active.
    /// </summary>
    public static bool TslKeeps(GameWorld world, CreatureObject creature, int spell, bool beast) => spell switch
    {
        MindTrick => !beast,
        GameWorld.ConfusionSpell => !beast && !world.ConfusionActive(spell),
        BeastTrick => beast,
        GameWorld.BeastConfusionSpell => beast && !world.ConfusionActive(spell),
        >= 144 and <= 149 => creature.GoodEvil <= 40,
        >= 167 and <= 172 => creature.GoodEvil >= 60,
        GameWorld.DroidConfusionSpell => !world.ConfusionActive(spell),
        _ => true
    };

    /// <summary>
    /// Keeps families sorted ascending with one entry per value. Joining 10 into [5, 16] inserts it
    /// at index 1. Joining 16 again replaces the entry only when its priority is higher.
    /// </summary>
    public static void JoinFamily(List<(int Value, int Priority, int Spell)> families, int value, int priority, int spell, bool merges)
    {
        for (int i = 0; i < families.Count; i++)
        {
            var (known, knownPriority, _) = families[i];
            // When merging, a 17 replaces an existing 16 and a 21 replaces an existing 20,
            // whatever their priorities. A 16 arriving after a 17 is inserted as its own family
            // instead.
            if (merges
                && ((value is 17 && known is 16) || (value is 21 && known is 20)))
            {
                families[i] = (value, priority, spell);
                return;
            }
            if (known == value)
            {
                if (priority > knownPriority) families[i] = (value, priority, spell);
                return;
            }
            if (known > value)
            {
                families.Insert(i, (value, priority, spell));
                return;
            }
        }
        families.Add((value, priority, spell));
    }

    public static int CostReason(GameWorld world, CreatureObject creature, int spell, int points)
    {
        // Without a body percent, the whole cost is compared against the points.
        int cost = ForcePowers.ForceCost(world, creature, spell, true);
        if (ForcePowers.ForceBodyPercent(world, creature) is not { } percent)
            return cost > points ? ForceDepleted : 0;
        // Integer division truncates: cost 15 at 50 percent gives bodyCost 7, so 8 points are
        // needed from the pool and hit points must exceed 7.
        int bodyCost = cost * percent / 100;
        if (cost - bodyCost > points)
            return ForceDepleted;
        return creature.HitPointsWithTemporary - bodyCost < 1 ? ForceBodyHitPoints : 0;
    }

    /// <summary>
    /// Any mode other than Hostile or Passive falls through to forcefriendly; the callers have
    /// already rejected modes outside 1..3.
    /// </summary>
    static string Column(int mode) => mode switch
    {
        Hostile => "forcehostile",
        Passive => "forcepassive",
        _ => "forcefriendly"
    };

    /// <summary>
    /// When BodyFuel is set, current hit points stand in for force points.
    /// </summary>
    public static int Points(CreatureObject creature)
        => creature.BodyFuel ? creature.CurrentHitPoints : creature.ForcePointsWithTemporary;

    // The power is greyed when the target is inside its secondaryrange circle.
    public static float MinimumRange(GameWorld world, TwoDATable spells, int spell)
        => ItemSpells.RangeRow(spells.GetString(spell, "range")) is { } range
            ? world.Data.Get2DA("ranges").GetFloat(range, "secondaryrange") ?? 0
            : 0;

    // Signs the inputs the power boxes read - the cost points, the
    // filter bits, the target relation, the rows range compare and
    // the equipped items.
    public static int Signature(GameWorld world, CreatureObject creature, GameObject target)
    {
        // System.HashCode is seeded per process, so signatures can only be compared within one
        // run.
        var hash = new HashCode();
        hash.Add(creature.Id);
        hash.Add(target.Id);
        hash.Add(world.InRestrictMode);
        hash.Add(Points(creature));
        hash.Add(creature.GoodEvil);
        hash.Add(world.EquippedItemMask(creature));
        hash.Add(ExclusionFilter(target));
        hash.Add(TslHudPowers.Signature(world, creature));
        // These inputs feed TslKeeps, CostReason and the cost calculation only when those rules
        // are on.
        if (TslRules.Powers(world.Data) || TslRules.ForceEconomy(world.Data))
        {
            hash.Add(world.ConfusionActive(GameWorld.ConfusionSpell));
            hash.Add(world.ConfusionActive(GameWorld.BeastConfusionSpell));
            if (target is CreatureObject targetCreature)
            {
                hash.Add(targetCreature.Race);
                hash.Add(targetCreature.SubRace);
            }
            if (ForcePowers.ForceBodyPercent(world, creature) is { } percent)
            {
                hash.Add(percent);
                hash.Add(creature.HitPointsWithTemporary);
            }
            hash.Add(world.Get(creature.AreaId) is { Kind: ObjectKind.Area }
                ? world.RoomForceRating(creature.Position) : 0);
            hash.Add(Forms.Current(world, creature));
            hash.Add(CharacterRules.Modifier(creature, Ability.Charisma));
        }
        // Droid boxes name the charged items and spell charges.
        if (creature.Race == DroidRace && !ReferenceEquals(target, creature))
            foreach (int slot in DroidItemSlots)
                if (creature.Equipment.GetValueOrDefault(slot) is { Destroyed: false, Properties.Count: > 0 } item)
                {
                    hash.Add(item.Id);
                    hash.Add(ItemSpells.UsesRemaining(item, item.Properties[0]));
                }
        float distanceSquared = ReferenceEquals(target, creature) ? BarDistanceSquared
            : Vector3.DistanceSquared(creature.Position, target.Position);
        TwoDATable spells = world.Data.Get2DA("spells");
        foreach ((int classId, int _) in creature.Classes)
        {
            hash.Add(classId);
            if (creature.KnownPowers.TryGetValue(classId, out var known))
            {
                hash.Add(known.Count);
                foreach (int spell in known)
                {
                    hash.Add(spell);
                    // Only whether the target sits inside each power's minimum range circle is
                    // hashed, so moving without crossing a circle leaves the signature unchanged.
                    if (spell >= 0 && spell < spells.RowCount && MinimumRange(world, spells, spell) is > 0 and var minimum)
                        hash.Add(distanceSquared <= minimum * minimum);
                }
            }
        }
        return hash.ToHashCode();
    }
}
