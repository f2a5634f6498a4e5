using System.Globalization;
using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Game;

namespace Pelbenia.Core.World;

/// <summary>
/// Level-up, experience, and level-derived numbers: experience thresholds, level-up slots,
/// points per level, power availability, and hit and Force point maximums.
/// </summary>
public static class LevelRules
{
    /// <summary>Hard ceiling for the original game; TSL raises it to <see cref="TslMaxLevel"/>.</summary>
    public const int K1MaxLevel = 20, TslMaxLevel = 50, HighestLevelCap = 50;
    /// <summary>Sentinel that stops <c>GetXPAtLevel</c> in the original game.</summary>
    public const uint NoThreshold = 0xFFFFFFFFu;

    /// <summary>Feats that raise max hit points (<c>feat.2da</c>).</summary>
    public const int Toughness = 84, ImprovedToughness = 124, WookieeEndurance = 95;
    public const int ForceSensitive = 116, ForceSensitivePoints = 40, WarVeteran = 206, WookieeToughnessII = 224, WookieeToughnessIII = 225, WarVeteranHitPoints = 25;
    /// <summary>spells.2da rows of the two powers a non-player only takes when recommended; the droid race row.</summary>
    public const int AffectMind = 6, DominateMind = 14, DroidRace = 5;
    public const int LightSideFrom = 41;

    /// <summary>The level-up notice and its text (<c>dialog.tlk</c> StringRefs).</summary>
    public const int LevelUpTitle = 1071, CanLevelUpNotice = 1438;
    public const int PowersGranted = 42257, PowerPCOnly = 42470, AllPowersSelected = 42529, PowerAlreadyKnown = 42185, PowerUnavailable = 42186, ChoosePowers = 48210, PowerWord = 42488;
    public const int PowersGrantedAtLevel = 111635, PowerGrantedCannotDeselect = 111634;
    public const int JediMasterClass = 12, JediWatchmanClass = 13, SithMarauderClass = 14, SithLordClass = 15, SithAssassinClass = 16;

    /// <summary>20 for the original game, 50 where the TSL cap applies; a patcher with a larger cap raises it.</summary>
    public static int MaxLevel(GameData data)
    {
        var baseLevel = TslRules.LevelCap(data) ? TslMaxLevel : K1MaxLevel;
        var patcher = data.Resources.Patcher;
        return patcher is null ? baseLevel : Math.Max(baseLevel, patcher.LevelCap);
    }

    /// <summary>Threshold for every level, read from the (possibly patched) <c>exptable</c> 2DA.</summary>
    public static uint[] ExperienceTable(GameData data) => (uint[])Thresholds(data).Clone();

    /// <summary>
    /// This is a weak table, so a cached threshold array lives only as long as its GameData.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<GameData, uint[]> s_thresholds = new();

    private static uint[] Thresholds(GameData data)
    {
        var cached = s_thresholds.GetValue(data, ReadThresholds);
        // The cache key is the GameData instance, but the stored array is only reused while its
        // length still equals MaxLevel + 1. If a patcher raises the cap later, the table is
        // re-read and replaced rather than indexed past its end.
        if (cached.Length == MaxLevel(data) + 1) return cached;
        cached = ReadThresholds(data);
        s_thresholds.AddOrUpdate(data, cached);
        return cached;
    }

    private static uint[] ReadThresholds(GameData d)
    {
        var table = d.Get2DA("exptable");
        int max = MaxLevel(d);
        var result = new uint[max + 1];
        for (int level = 0; level <= max; level++)
            result[level] = level < table.RowCount ? ParseUnsigned(table.GetString(level, "xp")) : uint.MaxValue;
        return result;
    }

    /// <summary>
    /// The level a character is owed, given its experience, capped at the maximum level.
    /// </summary>
    public static int AutoLevelTarget(GameData data, CreatureObject creature)
    {
        var thresholds = Thresholds(data);
        int max = MaxLevel(data), level = TotalLevel(creature), owed = level;
        // Experience is compared as unsigned, matching the uint thresholds.
        uint experience = (uint)creature.Experience;
        // Checking starts at the current level's threshold, and owed stays below max inside the
        // loop, so the index stays within the max + 1 entries. Example: at level 3 with 7000 XP and
        // thresholds[3] = 3000, thresholds[4] = 6000 and thresholds[5] = 10000, owed stops at 5.
        while (owed < max && thresholds[owed] <= experience)
            owed++;
        // When every threshold below the cap is met, the loop leaves owed at max; a level already
        // above max is clamped back to max.
        return Math.Min(owed, max);
    }

    /// <summary>
    /// The level a character is <i>owed</i> by experience alone
    /// (its <c>exptable.2da</c> threshold table), with no level-up slot check.
    /// Non-PC creatures are never level-up eligible here and keep their class-level sum.
    /// </summary>
    public static int PotentialLevel(GameData data, CreatureObject creature)
    {
        int total = TotalLevel(creature);
        // Non-PCs return their class-level sum without reading any thresholds.
        return creature.IsPC ? PotentialLevel(data, total, creature.Experience) : total;
    }

    /// <summary>Test seam to <see cref="PotentialLevel(GameData,CreatureObject)"/>.</summary>
    public static int PotentialLevel(GameData data, int totalLevel, int experience)
    {
        int level = totalLevel;
        var thresholds = Thresholds(data);
        int max = MaxLevel(data);
        uint xp = (uint)experience;
        // Like AutoLevelTarget, this tests thresholds[level], the threshold of the current
        // level, before stepping. Example: total 3, thresholds[3] = 3000 and thresholds[4] = 6000,
        // XP 4000 gives 4.
        while (level < max && thresholds[level] <= xp)
            level++;
        return level;
    }

    private static uint ParseUnsigned(string? s)
    {
        // A missing cell becomes NoThreshold, which blocks that level just like a level past the
        // table's end.
        if (s is null) return NoThreshold;
        if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            return uint.TryParse(s.AsSpan(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var hex) ? hex : NoThreshold;
        // The value is parsed as a long before the cast, so values from int.MaxValue up to
        // uint.MaxValue still fit. Any text that fails to parse falls back to NoThreshold.
        return long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? (uint)v : NoThreshold;
    }

    /// <summary>The experience needed to reach <paramref name="totalLevel"/>, or <see cref="NoThreshold"/> past the end.</summary>
    public static uint ExperienceNeeded(GameData data, int totalLevel)
        => totalLevel < 0 || totalLevel > MaxLevel(data) ? NoThreshold : Thresholds(data)[totalLevel];

    /// <summary>The smallest threshold strictly above <paramref name="experience"/>.</summary>
    public static uint NextThresholdAbove(GameData data, uint experience)
    {
        // This returns the first entry in table order that exceeds the experience. It is the
        // smallest one only while the table ascends.
        foreach (var t in Thresholds(data))
            if (t > experience) return t;
        return NoThreshold;
    }

    /// <summary>Sum of class levels, like <c>CSWCreature::GetLevel</c> for a player.</summary>
    public static int TotalLevel(CreatureObject creature) => creature.Classes.Sum(c => c.Level);

    /// <summary>
    /// <c>CSWCreature::GetLevel</c>. NPCs with a live autobalance use their 2DA level;
    /// everyone else, and every creature when autobalance does not apply, uses the class-level sum.
    /// </summary>
    public static int Level(GameData data, CreatureObject creature)
    {
        int classLevel = TotalLevel(creature);
        // PCs, and NPCs without a live autobalance, never take the 2DA path.
        if (creature.IsPC || !Autobalance.Applies(data, creature)) return classLevel;
        if (Autobalance.IsK1Variant(data)) return Autobalance.K1Level(data, creature);
        // The PC level recorded at spawn wins. Otherwise the world's current PC level is used, and
        // a creature with no world passes 0, which the next line raises to 1.
        int pcLevel = creature.PCLevelAtSpawn != 0 ? creature.PCLevelAtSpawn : (creature.World is { } world ? Autobalance.PcLevel(world) : 0);
        // Example: class sum 3 and a levelmult term of 5 give 3 - 1 + 5 = 7.
        int level = classLevel - 1 + Autobalance.Term(data, creature, "levelmult", Math.Max(pcLevel, 1));
        // A negative result becomes 1. The byte cast keeps only the low 8 bits of larger values.
        return (byte)(level < 0 ? 1 : level);
    }

    /// <summary>
    /// The stock level-up gate with a downed party member counted as dead; where a mod hooks
    /// the slot rules, at least one class slot must also be offered.
    /// </summary>
    public static bool CanLevelUp(GameWorld world, CreatureObject creature)
    {
        // A party member at 0 or fewer hit points is treated as dead for the stock gate, even
        // though IsDead is not set.
        if (!CanLevelUp(world.Data, creature, creature.CurrentHitPoints < 1 && world.IsPartyMember(creature))) return false;
        // Without either hook, the stock gate alone decides, and no hook is run.
        if (!SlotRulesHooked(world)) return true;
        return OfferedSlots(world, creature, creature.Classes).Count > 0;
    }

    /// <summary>
    /// Whether a slot scan would survive the per-slot gates: unhooked games skip the scan entirely.
    /// </summary>
    private static bool SlotRulesHooked(GameWorld world) => world.RuleHooked("CanLevelUp") || world.RuleHooked("LevelUpClassAllowed");

    /// <summary>The class slot the stock game raises: its last one.</summary>
    public static int LastSlot(CreatureObject creature) => creature.Classes.Count - 1;

    /// <summary>
    /// Which class slots a level-up may raise. Stock is only the last. The rule's optional
    /// hooks may widen that; when a mod hooks neither, the stock single slot is reported
    /// without running any hook.
    /// </summary>
    public static IReadOnlyList<int> LevelUpSlots(GameWorld world, CreatureObject creature)
    {
        // A classless creature has no slot to raise, and LastSlot would return -1.
        if (creature.Classes.Count == 0) return Array.Empty<int>();
        return SlotRulesHooked(world) ? OfferedSlots(world, creature, creature.Classes) : [LastSlot(creature)];
    }

    /// <summary>
    /// The class slots offered for a level-up. Each slot must pass both hooked rules:
    /// <c>LevelUpClassAllowed</c> (which defaults to the last slot only) then <c>CanLevelUp</c>
    /// on the trial <i>total</i> level. Without the slot rule only the last slot is tried.
    /// </summary>
    private static List<int> OfferedSlots(GameWorld world, CreatureObject creature, IReadOnlyList<(int Class, int Level)> classes)
    {
        var offered = new List<int>(1);
        int last = classes.Count - 1;
        // The trial total is the current class-level sum plus the one level being taken. Example:
        // levels 4 and 2 give 7.
        int trialTotal = 1;
        foreach (var (_, level) in classes) trialTotal += level;
        bool slotCallback = world.RuleHooked("LevelUpClassAllowed"), totalCallback = world.RuleHooked("CanLevelUp");
        // Without the slot hook, only the last slot is visited, so the loop runs exactly once.
        for (int slot = slotCallback ? 0 : last; slot <= last; slot++)
        {
            var (classId, level) = classes[slot];
            // The hook's default is 1 for the last slot and 0 for the others, so an unhooked
            // answer keeps the stock last-slot rule. A result of 0 drops the slot.
            if (slotCallback && world.RunRuleHook("LevelUpClassAllowed", new RuleInputs()
                .Object("creature", creature.Id).Int("slot", slot).Int("class", classId).Int("classLevel", level + 1)
                .Int("totalLevel", trialTotal), slot == last ? 1 : 0) == 0) continue;
            // Both hooks must pass for a slot to be offered. The CanLevelUp hook is run separately
            // for each slot that gets past the slot rule.
            if (totalCallback && !ModsAllowLevel(world, creature, trialTotal, slot, classId, level + 1)) continue;
            offered.Add(slot);
        }
        return offered;
    }

    /// <summary>
    /// The slot a level-up would raise right now. Stock is the last slot; where a mod hooks
    /// <c>LevelUpClassAllowed</c>, the highest offered slot, falling back to the last one.
    /// </summary>
    public static int RaisedSlot(GameWorld? world, CreatureObject creature)
    {
        // Without a world or the slot hook, this is always the stock last slot.
        if (world is null || creature.Classes.Count == 0 || !world.RuleHooked("LevelUpClassAllowed")) return LastSlot(creature);
        var offered = OfferedSlots(world, creature, creature.Classes);
        // The highest offered slot is chosen. When nothing is offered, the last slot is returned
        // even though no hook allowed it.
        return offered.Count > 0 ? offered[offered.Count - 1] : LastSlot(creature);
    }

    /// <summary>
    /// Reorder <paramref name="classes"/> so the raised slot lands on the last list position;
    /// the others keep their order.
    /// </summary>
    public static IReadOnlyList<(int Class, int Level)> RaisedLast(IReadOnlyList<(int Class, int Level)> classes, int raised)
    {
        // An out-of-range slot, or a slot that is already last, returns the same list instance
        // rather than a copy.
        if (raised < 0 || raised >= classes.Count - 1) return classes;
        var ordered = new List<(int Class, int Level)>(classes.Count);
        for (int i = 0; i < classes.Count; i++) if (i != raised) ordered.Add(classes[i]);
        ordered.Add(classes[raised]);
        return ordered;
    }

    /// <summary>
    /// The <c>CanLevelUp</c> hook an installed mod provides, run once per visited slot; it only
    /// adds a layer on top of the stock rules and defaults to allowing the level.
    /// </summary>
    private static bool ModsAllowLevel(GameWorld world, CreatureObject creature, int totalLevel, int slot, int classId, int classLevel)
        => world.RunRuleHook("CanLevelUp", new RuleInputs()
            .Object("creature", creature.Id).Int("totalLevel", totalLevel).Int("class", classId)
            .Int("classLevel", classLevel).Int("slot", slot).Int("experience", creature.Experience)
            .Int("needed", (int)ExperienceNeeded(world.Data, totalLevel - 1)), 1) != 0;

    /// <summary>
    /// The owed level when mods hook the slot rules: levels are raised one offered slot at a
    /// time on a trial class list, stopping where no slot is offered.
    /// </summary>
    public static int AutoLevelTarget(GameWorld world, CreatureObject creature)
    {
        // The experience-only target is an upper bound; the hooks can only stop the walk earlier.
        int target = AutoLevelTarget(world.Data, creature);
        if (creature.Classes.Count == 0 || !SlotRulesHooked(world)) return target;
        // The walk raises a copy, so the creature's real class levels are never changed here.
        var trial = creature.Classes.ToList();
        int level = TotalLevel(creature);
        // Each step re-asks the hooks with the trial list, so every step sees the levels raised
        // before it.
        while (level < target)
        {
            var offered = OfferedSlots(world, creature, trial);
            if (offered is null || offered.Count == 0) break;
            int slot = offered[offered.Count - 1];
            trial[slot] = (trial[slot].Class, trial[slot].Level + 1);
            level++;
        }
        return level;
    }

    public static bool CanLevelUp(GameData data, CreatureObject creature, bool downedPartyMember)
    {
        int level = TotalLevel(creature);
        // The experience check uses the threshold at the current total level. At the cap, the
        // level check fails before any threshold is read.
        return creature.Classes.Count > 0 && level < MaxLevel(data) && (uint)creature.Experience >= ExperienceNeeded(data, level) && !creature.IsDead && !downedPartyMember;
    }

    /// <summary>classes.2da <c>HitDie</c> (0 for unknown classes).</summary>
    public static int HitDie(GameData data, int classId)
        => data.Get2DA("classes").GetInt(classId, "hitdie") ?? 0;

    /// <summary>classes.2da <c>ForceDie</c>.</summary>
    public static int ForceDie(GameData data, int classId)
        => data.Get2DA("classes").GetInt(classId, "forcedie") ?? 0;

    /// <summary>K1 Jedi classes are Jedi Guardian, Jedi Consular and Jedi Sentinel; the TSL prestige classes count where enabled.</summary>
    public static bool IsJediClass(GameData data, int classId)
        => classId is 3 or 4 or 5 || TslRules.PrestigeClasses(data) && TslRules.IsPrestigeClass(classId);

    /// <summary>Classes that level the Force dice.</summary>
    public static bool IsJediClass(GameKind game, int classId)
        => classId is 3 or 4 or 5 || game == GameKind.TSL && classId is >= 11 and <= SithAssassinClass;

    /// <summary>Whether any of a character's classes is a Force-using class.</summary>
    public static bool IsJedi(GameData data, CreatureObject creature)
    {
        foreach (var c in creature.Classes) if (IsJediClass(data, c.Class)) return true;
        return false;
    }

    public static bool IsJedi(GameKind game, CreatureObject creature)
    {
        foreach (var c in creature.Classes) if (IsJediClass(game, c.Class)) return true;
        return false;
    }

    /// <summary>
    /// The character's Force-user levels after <paramref name="newLevel"/> lands in
    /// <paramref name="slot"/> (-1 = the last slot).
    /// </summary>
    public static int JediLevelsAfter(GameData data, CreatureObject creature, int newLevel, int slot = -1)
    {
        // A slot of -1 means the last slot. Only that slot's level is replaced by newLevel, and it
        // counts only if its class is a Jedi class.
        int total = 0, last = slot < 0 ? creature.Classes.Count - 1 : slot;
        for (int i = 0; i < creature.Classes.Count; i++)
        {
            var (id, level) = creature.Classes[i];
            if (IsJediClass(data, id)) total += i == last ? newLevel : level;
        }
        return total;
    }

    /// <summary>The ability a class levels up (<c>primaryabil</c> letter column).</summary>
    public static Ability PrimaryAbility(GameData data, int classId) => data.Get2DA("classes").GetString(classId, "primaryabil")?.ToUpperInvariant() switch
    {
        "STR" => Ability.Strength,
        "DEX" => Ability.Dexterity,
        "CON" => Ability.Constitution,
        "INT" => Ability.Intelligence,
        "WIS" => Ability.Wisdom,
        "CHA" => Ability.Charisma,
        _ => Ability.Strength,
    };

    /// <summary>
    /// What one just-raised class level buys, with the mod's optional
    /// <c>LevelUpPoints</c> hook applied to every kind.
    /// </summary>
    public static int LevelPoints(GameData data, int classId, int classLevel, int totalLevel, LevelPointKind kind,
        int baseIntelligence = 10, LevelPointsFor? hook = null)
    {
        int count = kind switch
        {
            LevelPointKind.Ability => AbilityPoints(totalLevel),
            LevelPointKind.Skill => SkillPointsForLevel(data, classId, baseIntelligence, totalLevel),
            LevelPointKind.Feat => CharacterCreation.FeatSlots(data, classId, classLevel),
            LevelPointKind.BonusFeat => CharacterCreation.BonusFeatSlots(data, classId, classLevel),
            LevelPointKind.Power => PowerGain(data, classId, classLevel),
            _ => throw new ArgumentOutOfRangeException(nameof(kind)),
        };
        // Every kind, including those that computed to zero, passes through the hook, so a mod can
        // raise a zero.
        return HookedPoints(kind, count, classId, classLevel, totalLevel, baseIntelligence, hook);
    }

    /// <summary>
    /// The feat picks of one level-up group: the group's pick count passed through the
    /// <c>LevelUpPoints</c> hook, floored at zero.
    /// </summary>
    public static int GroupPicks(FeatGroup group, int classId, int classLevel, int totalLevel, int baseIntelligence = 10, LevelPointsFor? hook = null)
        => Math.Max(0, HookedPoints(LevelPointKind.GroupPicks, group.Picks ?? 0, classId, classLevel, totalLevel, baseIntelligence, hook, group.Id));

    private static int HookedPoints(LevelPointKind kind, int count, int classId, int classLevel, int totalLevel,
        int baseIntelligence, LevelPointsFor? hook, string? group = null)
    {
        // Without a hook, or when the world has no LevelUpPoints rule, the stock count is returned
        // unchanged.
        if (hook is not { } h || !h.World.RuleHooked("LevelUpPoints")) return count;
        var inputs = new RuleInputs().Int("kind", (int)kind).Int("class", classId).Int("classLevel", classLevel)
            .Int("totalLevel", h.NewTotalLevel).Int("ruleLevel", totalLevel).Int("intelligence", baseIntelligence)
            .Int("path", (int)h.Path).Object("creature", h.Creature.Id);
        if (group is not null) inputs.String("group", group);
        // The stock count is the hook's default result.
        return h.World.RunRuleHook("LevelUpPoints", inputs, count);
    }

    /// <summary><c>GetLevelAbilityPoints</c>: one ability point every 4 levels.</summary>
    public static int AbilityPoints(int newLevel) => newLevel % 4 == 0 ? 1 : 0;

    /// <summary>The skill points of a new level, from the class's <c>skillpointbase</c> and the base Intelligence.</summary>
    public static int SkillPointsForLevel(GameData data, int classId, int baseIntelligence, int newLevel)
        => CharacterCreation.SkillPoints(data, data.Get2DA("classes").GetInt(classId, "skillpointbase") ?? 0, baseIntelligence, newLevel);

    /// <summary><c>LevelUpClassPowerPoints</c>: classpowergain at the new class level, Jedi classes only, zero below class level 1.</summary>
    public static int PowerGain(GameData data, int classId, int classLevel)
    {
        if (!IsJediClass(data, classId) || classLevel < 1) return 0;
        var column = CharacterCreation.Table(data, classId, "spellgaintable");
        // classpowergain rows are zero-based, so class level 1 reads row 0. A class with an empty
        // spellgaintable column gains nothing.
        return column.Length <= 0 ? 0 : data.Get2DA("classpowergain").GetInt(classLevel - 1, column) ?? 0;
    }

    /// <summary>
    /// What a level-up would add at <paramref name="slot"/> (default: the raised slot): the
    /// points after the class-level update, the feat group picks and the granted feats, with
    /// the mod's optional <c>LevelUpPoints</c> hook when a world is given.
    /// </summary>
    public static LevelUpPlan Plan(GameData data, CreatureObject creature, GameWorld? world = null, int? slot = null)
    {
        if (creature.Classes.Count == 0) throw new InvalidOperationException($"{creature} has no class to level.");
        int index = slot ?? RaisedSlot(world, creature);
        // The unsigned cast makes a negative slot fail the same range check as one that is too
        // large.
        if ((uint)index >= (uint)creature.Classes.Count) throw new ArgumentOutOfRangeException(nameof(slot), $"{creature} has no class slot {index}.");
        var (classId, classLevel) = creature.Classes[index];
        // The class level and the total level are the trial values after the raise. The creature
        // itself is not modified here.
        classLevel++;
        int total = TotalLevel(creature) + 1;
        // The LevelUpPoints hook has to sit at every point lookup -- here, and in LevelRules.LevelPoints below it.
        LevelPointsFor? hook = world is null ? null : new LevelPointsFor(world, creature, total, LevelPointPath.LevelUp);
        // Skill points use the base score, not the effective one.
        int baseIntelligence = creature.Abilities[(int)Ability.Intelligence];
        int Points(LevelPointKind kind) => LevelPoints(data, classId, classLevel, total, kind, baseIntelligence, hook);
        var groups = FeatGroups.Of(data);
        IReadOnlyList<(FeatGroup Group, int Picks)> pickable = groups is null ? Array.Empty<(FeatGroup Group, int Picks)>()
            : groups.WithPicks.Select(g => (g, GroupPicks(g, classId, classLevel, total, baseIntelligence, hook))).ToList();
        int ability = Points(LevelPointKind.Ability), skill = Points(LevelPointKind.Skill), feats = Points(LevelPointKind.Feat), bonus = Points(LevelPointKind.BonusFeat), power = Points(LevelPointKind.Power);
        return new LevelUpPlan(classId, classLevel, total, ability, skill, feats, bonus, power, GrantedFeatsAt(data, creature, classId, classLevel, total, index)) { Slot = index, GroupPicks = pickable };
    }

    /// <summary>
    /// The feats granted at the new trial levels: the class grants unioned with the
    /// companion grants, ascending.
    /// </summary>
    public static List<int> GrantedFeatsAt(GameData data, CreatureObject creature, int classId, int classLevel, int totalLevel, int slot = -1)
        => CharacterCreation.FeatsGrantedAt(data, classId, classLevel, JediLevelsAfter(data, creature, classLevel, slot))
            .Union(CharacterCreation.CompanionFeatsAt(data, creature.Tag, classId, totalLevel)).OrderBy(f => f).ToList();

    /// <summary>
    /// A skill is a class skill when a feat makes it one or <i>any</i> class on the creature
    /// lists it.
    /// </summary>
    public static bool IsClassSkill(GameData data, IEnumerable<(int Class, int Level)> classes, Skill skill, Func<int, bool>? hasFeat = null)
        => CharacterCreation.HasClassSkillFeat(data, skill, hasFeat) || classes.Any(c => CharacterCreation.IsClassSkill(data, c.Class, (int)skill));

    public static bool IsClassSkill(GameData data, CreatureObject creature, Skill skill)
        => IsClassSkill(data, creature.Classes, skill, creature.HasFeat);

    /// <summary>skills.2da gates: <c>npccanuse</c> (NPCs only) and <c>droidcanuse</c> (droids only).</summary>
    public static bool SkillUsable(GameData data, Skill skill, bool isPC, bool isDroid)
    {
        var t = data.Get2DA("skills");
        // The npccanuse gate applies only to non-PCs, and droidcanuse only to droids. A PC droid
        // is checked against droidcanuse alone.
        if (!isPC && t.GetInt((int)skill, "npccanuse") != 1) return false;
        return !isDroid || t.GetInt((int)skill, "droidcanuse") == 1;
    }

    /// <summary>
    /// The spells.2da column a class's powers unlock by. The three K1 Jedi classes have their
    /// own; the TSL prestige classes have theirs where prestige classes apply; everything else
    /// falls back to <c>inate</c>.
    /// </summary>
    public static string? PowerLevelColumn(GameData data, int classId)
        => PowerLevelColumn(TslRules.PrestigeClasses(data) ? GameKind.TSL : default(GameKind), classId);

    public static string? PowerLevelColumn(GameKind game, int classId) => classId switch
    {
        0 or 1 or 2 => null,
        3 => "guardian",
        4 => "consular",
        5 => "sentinel",
        _ when game != GameKind.TSL => "inate",
        9 or 10 => null,
        11 => "weapmstr",
        JediMasterClass => "jedimaster",
        JediWatchmanClass => "watchman",
        SithMarauderClass => "marauder",
        SithLordClass => "sithlord",
        SithAssassinClass => "assassin",
        _ => "inate",
    };

    /// <summary>
    /// The level a power becomes obtainable at for a class, or <see langword="null"/> when the
    /// class has no column, the cell is empty, or it holds <c>0xFF</c> in its low byte.
    /// </summary>
    public static int? PowerLevel(GameData data, int power, int classId)
    {
        var column = PowerLevelColumn(data, classId);
        var raw = column is null ? null : data.Get2DA("spells").GetInt(power, column);
        // An absent cell is treated as int.MaxValue, whose low byte is 0xFF, so it counts as
        // unavailable just like an explicit 0xFF.
        int level = (raw ?? int.MaxValue) & 0xFF;
        return level == 0xFF ? null : level;
    }

    /// <summary>
    /// Spell rows may name mandatory prerequisites, <c>_</c>-joined row numbers of
    /// the <i>same</i> powers table; an empty cell means there are none.
    /// </summary>
    public static IReadOnlyList<int> PowerPrerequisites(GameData data, int power)
    {
        string? cell = data.Get2DA("spells").GetString(power, "prerequisites");
        if (string.IsNullOrEmpty(cell)) return [];
        // Parts that are not numbers, or are negative, are dropped rather than rejecting the whole
        // cell.
        return cell.Split('_', StringSplitOptions.RemoveEmptyEntries)
            .Select(p => int.TryParse(p, NumberStyles.Integer, CultureInfo.InvariantCulture, out var row) ? row : -1)
            .Where(row => row >= 0).ToList();
    }

    /// <summary>Whether spells.2da has the row and it carries a name.</summary>
    public static bool PowerExists(GameData data, int power)
        => power >= 0 && power < data.Get2DA("spells").RowCount && data.Get2DA("spells").GetInt(power, "name") is >= 0;

    /// <summary>
    /// Whether a power still offers a pick: the row must exist and be usertype 1 or 5, it may
    /// not be in <paramref name="known"/> or <paramref name="picked"/>, and the class rule of
    /// <see cref="CanLearnPower"/> must hold with prerequisites known or picked.
    /// </summary>
    public static bool CanSelectPower(GameData data, int power, IReadOnlyList<(int Class, int Level)> classes,
        ICollection<int> known, IReadOnlyCollection<int> picked)
        => PowerExists(data, power) && !known.Contains(power) && !picked.Contains(power)
            && data.Get2DA("spells").GetInt(power, "usertype") is 1 or 5
            && CanLearnPower(data, power, classes, p => known.Contains(p) || picked.Contains(p));

    /// <summary>The per-class part of the menu's populate filter, for callers with their own known/pending bookkeeping.</summary>
    public static bool CanLearnPower(GameData data, int power, IReadOnlyList<(int Class, int Level)> classes, Func<int, bool> knownOrPicked)
    {
        // Only the last class's column decides the unlock level, but the level is compared with
        // the total of all classes.
        if (classes.Count == 0 || PowerLevel(data, power, classes[classes.Count - 1].Class) is not { } level) return false;
        if (level > classes.Sum(c => c.Level)) return false;
        // Every prerequisite must already be known or picked. An empty list passes.
        return PowerPrerequisites(data, power).All(knownOrPicked);
    }

    /// <summary>
    /// The powers a non-player only takes when they are recommended: Dominate Mind and Affect Mind.
    /// </summary>
    public static bool IsPCOnlyPower(int power) => power is DominateMind or AffectMind;

    /// <summary>
    /// The selectable powers that stay enabled: for a non-player, Dominate and Affect Mind
    /// only when they are among the recommended picks.
    /// </summary>
    public static List<int> ObtainablePowers(GameData data, IReadOnlyList<(int Class, int Level)> classes, int goodEvil, bool isPC,
        IEnumerable<int> selectable, ICollection<int> knownOrGranted, int gain)
    {
        var enabled = new List<int>();
        List<int>? recommended = null;
        foreach (int power in selectable)
        {
            // The recommended list is built at most once, and only when a non-player meets a
            // PC-only power.
            if (!isPC && IsPCOnlyPower(power) && !(recommended ??= RecommendedPowers(data, classes, goodEvil, knownOrGranted, gain)).Contains(power)) continue;
            enabled.Add(power);
        }
        return enabled;
    }

    /// <summary>
    /// Whether a level offers a power step: it needs a power gain, and then either
    /// granted powers at the level or at least one enabled power that is currently selectable.
    /// </summary>
    public static bool OffersPowerStep(GameData data, IReadOnlyList<(int Class, int Level)> classes, int goodEvil, bool isPC,
        ICollection<int> known, int gain, string? tag = null)
    {
        if (gain <= 0) return false;
        // Granted powers offer the step even when nothing is selectable.
        if (GrantedPowersAt(data, tag, classes, known).Count > 0) return true;
        int spells = data.Get2DA("spells").RowCount;
        // Nothing is picked yet, so only known powers and class rules filter the candidates.
        var selectable = Enumerable.Range(0, spells).Where(p => CanSelectPower(data, p, classes, known, Array.Empty<int>()));
        return ObtainablePowers(data, classes, goodEvil, isPC, selectable, known, gain).Count > 0;
    }

    /// <summary>
    /// The recommended powers for the alignment: ascending nonzero ranks first, zero-rank rows
    /// in table order as fill, each power once, filtered by the selection rule, up to
    /// <paramref name="count"/>; the powers of <paramref name="order"/> (an archetype's) come first.
    /// </summary>
    public static List<int> RecommendedPowers(GameData data, IReadOnlyList<(int Class, int Level)> classes, int goodEvil, ICollection<int> known, int count, IReadOnlyList<int>? order = null)
    {
        var recommended = new List<int>();
        foreach (int power in order ?? [])
            if (recommended.Count < count && CanSelectPower(data, power, classes, known, recommended)) recommended.Add(power);
        var spells = data.Get2DA("spells");
        // Alignments below LightSideFrom read the dark column, and LightSideFrom and above read
        // the light one.
        string column = goodEvil < LightSideFrom ? "dark_recom" : "light_recom";
        var ranked = new Dictionary<int, int>();
        var orderedZero = new List<int>();
        for (int row = 0; row < spells.RowCount; row++)
        {
            // Only usertype 1 and 5 rows are candidates, which is the same set CanSelectPower
            // accepts.
            if (spells.GetInt(row, "usertype") is not (1 or 5)) continue;
            int rank = spells.GetInt(row, column) ?? 0;
            // When two rows share a rank, TryAdd keeps the first row in table order.
            if (rank == 0) orderedZero.Add(row); else ranked.TryAdd(rank, row);
        }
        // Index i walks ranks from 1 upward. A rank with no row is filled from the zero-rank list.
        for (int i = 1; i <= spells.RowCount && recommended.Count < count; i++)
        {
            int power = ranked.TryGetValue(i, out var row) ? row
                : orderedZero.Count > 0 ? orderedZero[Math.Min(i, orderedZero.Count) - 1] : -1;
            if (power >= 0 && CanSelectPower(data, power, classes, known, recommended))
                recommended.Add(power);
        }
        return recommended;
    }

    /// <summary>The Force AI code one power row's priority columns encode (-1 without a mode).</summary>
    public static int ForceAICode(GameData data, int power)
    {
        var spells = data.Get2DA("spells");
        int priority = spells.GetInt(power, "forcepriority") ?? 0;
        // Friendly outranks hostile, which outranks passive. Example: forcefriendly 2 with
        // priority 5 gives 3025.
        return spells.GetInt(power, "forcefriendly") is { } friendly ? 3000 + 10 * friendly + priority
             : spells.GetInt(power, "forcehostile") is { } hostile ? 1000 + 10 * hostile + priority
             : spells.GetInt(power, "forcepassive") is { } passive ? 2000 + 10 * passive + priority
             : -1;
    }

    /// <summary>
    /// The powers that chain into another power: the same name and AI mode, rank 0, with the
    /// rank-1 and rank-2 rows found after it; named usertype 1 and 6 rows only.
    /// <paramref name="lastClass"/> keeps powers that class cannot learn out.
    /// </summary>
    public static List<PowerChain> PowerChains(GameData data, int? lastClass = null)
    {
        var spells = data.Get2DA("spells");
        var maps = new List<(int Row, int Name, int Mode, int Rank)>();
        for (int row = 0; row < spells.RowCount; row++)
        {
            if (spells.GetInt(row, "name") is null or 0 || spells.GetInt(row, "usertype") is not (1 or 6)) continue;
            // The code is decoded by digits: thousands as Name, tens as Mode, units as Rank. This
            // holds only while the priority is 0 to 9 and the mode value is 0 to 99.
            if (ForceAICode(data, row) is { } code && code >= 0) maps.Add((row, code / 1000, code % 1000 / 10, code % 10));
        }
        // Sorting by rank first puts all rank-0 rows in a prefix. The outer loop relies on this
        // and stops at the first nonzero rank.
        maps.Sort((a, b) => a.Rank != b.Rank ? a.Rank.CompareTo(b.Rank)
            : (a.Name, a.Mode, a.Row).CompareTo((b.Name, b.Mode, b.Row)));
        var result = new List<PowerChain>();
        for (int i = 0; i < maps.Count && maps[i].Rank == 0; i++)
        {
            if (lastClass is { } class1 && PowerLevel(data, maps[i].Row, class1) is null) continue;
            int backwards = -1, forwards = -1;
            // Only later entries are searched. Because of the sort, all rank-1 and rank-2 rows
            // come after the rank-0 ones. The first match of each rank is kept.
            for (int j = i + 1; j < maps.Count && (backwards < 0 || forwards < 0); j++)
                if (maps[j].Name == maps[i].Name && maps[j].Mode == maps[i].Mode)
                {
                    if (maps[j].Rank == 1) backwards = maps[j].Row;
                    else if (maps[j].Rank == 2) forwards = maps[j].Row;
                }
            // A missing rank stays -1 in the chain.
            result.Add(new PowerChain(maps[i].Row, backwards, forwards));
        }
        return result;
    }

    /// <summary>TSL's character screen cancels a pending LevelUp; K1 does not.</summary>
    public static bool CharacterScreenLevelUpCancels(GameData data) => data.IsTsl;

    /// <summary>
    /// The powers a class list brings by rule of class level: the form powers of each class,
    /// and for the TSL prestige classes the power granted at fixed steps of the last class
    /// level. Deduplicated, in grant order.
    /// </summary>
    public static List<int> ClassLevelPowers(GameData data,
        IReadOnlyList<(int Class, int Level)> classes, ICollection<int>? known = null)
    {
        static int Step(int level, int first, int every, int count)
        {
            // The helper returns the zero-based grant number at levels first, first + every, and
            // so on, for count grants only. Example: level 9 with (1, 4, 5) is step 2.
            if (level < first || (level - first) % every != 0 || (level - first) / every >= count) return -1;
            return (level - first) / every;
        }
        var result = new List<int>();
        if (classes.Count == 0) return result;
        int jediLevel = FormLearning.JediLevel(data, classes);
        // Prestige steps use the last class's level for every class in the list.
        int last = classes[classes.Count - 1].Level;
        foreach (var (classId, _) in classes)
        {
            foreach (int form in FormLearning.LevelForms(data, classId, jediLevel, known))
                if (!result.Contains(form)) result.Add(form);
            int index = -1;
            switch (classId)
            {
                case JediMasterClass: { int s = Step(last, 1, 4, 5); if (s >= 0) index = 167 + s; break; }
                // Watchman and Assassin share the same step rule and row range.
                case JediWatchmanClass:
                case SithAssassinClass: { int s = Step(last, 1, 6, 3); if (s >= 0) index = 156 + s; break; }
                case SithMarauderClass: { int s = Step(last, 1, 4, 3); if (s >= 0) index = 164 + s; break; }
                case SithLordClass: { int s = Step(last, 1, 4, 5); if (s >= 0) index = 144 + s; break; }
            }
            // Rows outside the spells table are skipped, as are rows with a negative name.
            if (index >= 0 && PowerExists(data, index) && !result.Contains(index)) result.Add(index);
        }
        return result;
    }

    /// <summary>
    /// The class-level powers plus the companion grants for the class list's total level.
    /// <paramref name="known"/> is passed through to the class-level scan.
    /// </summary>
    public static List<int> GrantedPowersAt(GameData data, string? tag, IReadOnlyList<(int Class, int Level)> classes, ICollection<int>? known = null)
    {
        var powers = ClassLevelPowers(data, classes, known);      // gratis grants: a known preset here is not re-granted
        int total = 0;
        foreach (var c in classes) total += c.Level;
        foreach (int power in CompanionGrants.PowersAt(data, tag, total))
            if (!powers.Contains(power)) powers.Add(power);
        return powers;
    }

    /// <summary>The player character, unless it is swapped out of the party.</summary>
    public static bool IsMainCharacter(CreatureObject creature) => creature.IsPC && creature.World is not { Party.PlayerSwappedOut: true };

    /// <summary>The character the player made: its <c>PlayerCreated</c> field where it has one, else whether it is the PC.</summary>
    public static bool IsPlayerCreated(CreatureObject creature) => creature.PlayerCreated is { } flag ? flag != 0 : creature.IsPC;

    public static int MaxHitPoints(GameData data, CreatureObject creature) => MaxHitPoints(data.Install.Game, creature, Level(data, creature));

    public static int MaxHitPoints(GameKind game, CreatureObject creature) => MaxHitPoints(game, creature, TotalLevel(creature));

    public static int MaxHitPoints(GameKind game, CreatureObject creature, int level)
    {
        bool tsl = game == GameKind.TSL;
        int con = CharacterRules.Modifier(creature, Ability.Constitution);
        if (IsMainCharacter(creature))
        {
            int veteran = tsl && creature.HasFeat(WarVeteran) ? WarVeteranHitPoints : 0;
            // The main character's maximum comes from level history, so the level argument is
            // unused on this path.
            return MainCharacterMaxHitPoints(creature.LevelHistory, con, ToughnessTerm(creature.HasFeat)) + veteran;
        }
        return NonPlayerMaxHitPoints(creature.BaseHitPoints, level, con, NonPlayerHitPointTerm(tsl, creature));
    }

    /// <summary>
    /// Set a base ability score. A Constitution change measures the derived maximum before and
    /// after and moves both the maximum and the current hit points by the difference.
    /// </summary>
    public static void SetAbilityBase(GameData data, CreatureObject creature, Ability ability, int score)
    {
        // The difference is folded into both points -- MaxHitPoints and CurrentHitPoints.
        if (ability != Ability.Constitution) { creature.Abilities[(int)ability] = score; return; }
        int before = MaxHitPoints(data, creature);
        creature.Abilities[(int)ability] = score;
        int delta = MaxHitPoints(data, creature) - before;
        // An unchanged maximum leaves the current hit points untouched.
        if (delta == 0) return;
        creature.MaxHitPoints += delta;
        // A lowered maximum can never drop the current hit points below 1.
        creature.CurrentHitPoints = Math.Max(1, creature.CurrentHitPoints + delta);
    }

    private static int NonPlayerMaxHitPoints(int baseHitPoints, int level, int con, int t)
        => baseHitPoints + level * con < level ? level * t + level : baseHitPoints + level * (con + t);

    /// <summary>The stacking part of the level term: Improved Toughness replaces plain Toughness (+2 not +3).</summary>
    public static int ToughnessTerm(Func<int, bool> hasFeat)
        => hasFeat(ImprovedToughness) ? 2 : hasFeat(Toughness) ? 1 : 0;

    /// <summary>CSWCreature::SetBaseHitPoints over packed records; Toughness stacks across repeats.</summary>
    public static int MainCharacterMaxHitPoints(IEnumerable<LevelRecord> records, int conModifier, int toughness)
    {
        int total = 0;
        // Each record gives at least 1 before Toughness. Example: hit die 8, con -2 and Toughness
        // 1 give 7 per level.
        foreach (var r in records) total += Math.Max(1, r.HitDie + conModifier) + toughness;
        return total;
    }

    private static int NonPlayerHitPointTerm(bool tsl, CreatureObject creature)
    {
        int t = ToughnessTerm(creature.HasFeat);
        // K1 adds only Wookiee Endurance. TSL takes the best of its three Wookiee feats, plus War
        // Veteran.
        if (!tsl) return t + (creature.HasFeat(WookieeEndurance) ? 2 : 0);
        t += creature.HasFeat(WookieeToughnessIII) ? 4 : creature.HasFeat(WookieeToughnessII) ? 3 : creature.HasFeat(WookieeEndurance) ? 2 : 0;
        return t + (creature.HasFeat(WarVeteran) ? WarVeteranHitPoints : 0);
    }

    /// <summary>WIS plus, in K1, the Charisma modifier.</summary>
    public static int ForceAbilityTerm(GameData data, CreatureObject creature)
        => CharacterRules.Modifier(creature, Ability.Wisdom) + (data.IsTsl ? 0 : CharacterRules.Modifier(creature, Ability.Charisma));

    /// <summary>The flat Force total of CSWCreature::SetMaxForcePoints: +40 Force Sensitive, +bonus_force on TSL.</summary>
    private static int FlatForceBonus(GameData data, CreatureObject creature)
        => (creature.HasFeat(ForceSensitive) ? ForceSensitivePoints : 0) + (data.IsTsl ? creature.BonusForcePoints : 0);

    /// <summary>
    /// A non-player's stored points on load: the stored points plus the term while the base plus
    /// the term stays above the level; otherwise level-relative, the level plus the stored
    /// deficit below the base.
    /// </summary>
    public static int NonPlayerPointsOnLoad(int stored, int storedBase, int level, int term) =>
        storedBase + term > level ? (short)(stored + term) : (short)(stored < storedBase ? level + (stored - storedBase) : level);

    /// <summary>
    /// Points after a load: maximums come from the bases and the abilities, current points from
    /// the stored points. A player adds the gap between maximum and base; a non-player is
    /// measured against the maximums as they read without ability effects.
    /// </summary>
    public static void LoadPoints(GameData data, CreatureObject creature, int storedCurrentHitPoints, int storedCurrentForce)
    {
        creature.MaxHitPoints = MaxHitPoints(data, creature);
        creature.MaxForcePoints = MaxForcePoints(data, creature);
        if (creature.IsPC)
        {
            // A PC's stored value is relative to its base, so the gap between maximum and base is
            // added back.
            creature.CurrentHitPoints = storedCurrentHitPoints + creature.MaxHitPoints - creature.BaseHitPoints;
            creature.CurrentForcePoints = storedCurrentForce + (creature.MaxForcePoints - creature.BaseForcePoints);
            return;
        }

        int level = Level(data, creature);
        var (hadCon, hadWisdom, hadHitPoints, hadForce) = PointsAsRead(data, creature, level);
        // The current points are shifted by how far the new maximum differs from the maximum as
        // read without ability effects.
        creature.CurrentHitPoints = (short)(NonPlayerPointsOnLoad(storedCurrentHitPoints, creature.BaseHitPoints, level, hadCon) + creature.MaxHitPoints - hadHitPoints);
        int current = NonPlayerPointsOnLoad(storedCurrentForce, creature.BaseForcePoints, level, hadWisdom);
        // This is nonzero when the stored Force maximum does not follow the base-plus-term rule.
        // The current value is then moved by the difference, but never above that maximum.
        int diverged = hadForce - Math.Max(level, creature.BaseForcePoints + hadWisdom);
        if (hadForce != 0 && diverged != 0)
            current = Math.Min(current + diverged, hadForce);
        creature.CurrentForcePoints = (short)(current + creature.MaxForcePoints - hadForce);
    }

    /// <summary>
    /// Evaluate the terms and maximums with the ability effects cleared, then put the effects
    /// back: the level times the Constitution modifier, the level times the Force ability term,
    /// the non-player hit point maximum without feats, and the Force maximum.
    /// </summary>
    private static (int, int, int, int) PointsAsRead(GameData data, CreatureObject creature, int level)
    {
        // Ability effects are cleared only while the terms are evaluated, and the saved copy is
        // written back before returning.
        Span<int> saved = stackalloc int[creature.AbilityEffects.Length];
        creature.AbilityEffects.CopyTo(saved);
        Array.Clear(creature.AbilityEffects);
        int con = CharacterRules.Modifier(creature, Ability.Constitution);
        // The Force maximum as read includes the TSL bonus but not the Force Sensitive feat.
        int bonusForce = data.IsTsl ? creature.BonusForcePoints : 0;
        var read = (level * con, level * ForceAbilityTerm(data, creature),
            NonPlayerMaxHitPoints(creature.BaseHitPoints, level, con, 0), MaxForcePoints(data, creature, bonusForce));
        saved.CopyTo(creature.AbilityEffects);
        return read;
    }

    /// <summary>
    /// The stored Force points as the original engine would write them back for a non-player.
    /// </summary>
    public static int ForceWrittenBackByTheOriginal(GameData data, CreatureObject creature, int stored)
    {
        int level = Level(data, creature);
        var (_, hadWisdom, _, hadForce) = PointsAsRead(data, creature, level);
        return (short)(NonPlayerPointsOnLoad(stored, creature.BaseForcePoints, level, hadWisdom) + creature.BaseForcePoints - hadForce);
    }

    public static int MaxForcePoints(GameData data, CreatureObject creature)
        => MaxForcePoints(data, creature, FlatForceBonus(data, creature));

    /// <summary>
    /// Droids and classless creatures have none. The player sums its Force dice from level
    /// history while its last class is a Jedi class; a non-player Jedi uses its base plus the
    /// level times the ability term, floored at the level. Ancestral Dreams adds 50.
    /// </summary>
    private static int MaxForcePoints(GameData data, CreatureObject creature, int sensitive)
    {
        if (creature.Race == DroidRace || creature.Classes.Count == 0) return 0;
        int bonus = ForceAbilityTerm(data, creature);
        // Fifty points are added only when the consular slot check passes and an effect of that
        // type is present.
        int dream = GameWorld.HasConsularSlot(data, creature) && creature.Effects.Exists(static e => e.Type == EffectTypes.DarkSideMastery) ? 50 : 0;
        if (IsMainCharacter(creature))
        {
            // A main character whose last class is not a Jedi class has no Force points, even if
            // earlier classes were Jedi.
            if (!IsJediClass(data, creature.Classes[^1].Class)) return 0;
            // Only records with a Force die count, and each of those gives at least 1.
            return creature.LevelHistory.Where(r => r.ForceDie > 0).Sum(r => Math.Max(1, r.ForceDie + bonus)) + sensitive + dream;
        }
        if (!IsJedi(data, creature)) return 0;
        int level = Level(data, creature);
        // In TSL the dream bonus sits inside the level floor; in K1 it is added after the floor.
        return data.IsTsl
            ? Math.Max(level, creature.BaseForcePoints + level * bonus + sensitive + dream)
            : Math.Max(level, creature.BaseForcePoints + level * bonus + sensitive) + dream;
    }

    /// <summary>
    /// For a non-player, derive the base hit points that yield <paramref name="max"/> (floored at
    /// the level times the term plus one) and recompute the maximum. Returns false for players.
    /// </summary>
    public static bool SetMaxHitPointsThroughBase(GameData data, CreatureObject creature, int max, out int derived)
    {
        derived = creature.MaxHitPoints;
        if (creature.IsPC) return false;
        int con = CharacterRules.Modifier(creature, Ability.Constitution);
        int term = NonPlayerHitPointTerm(data.IsTsl, creature);
        int level = Level(data, creature);
        // The requested maximum is floored at level * (term + 1), which keeps the derived base at
        // or above level - level * con.
        max = Math.Max(max, level * (term + 1));
        // Example: level 4, con 1, term 1 and max 30 give base 30 - 8 = 22.
        creature.BaseHitPoints = max - level * (con + term);
        creature.MaxHitPoints = derived = MaxHitPoints(data, creature);
        return true;
    }

    /// <summary>CSWCreature::SetBaseHitPoints: set the base and current hit points, then the maximum for non-main characters.</summary>
    public static void SetBaseAndCurrentHitPoints(GameData data, CreatureObject creature, int n)
    {
        creature.BaseHitPoints = n;
        // MinOneHP raises a current value below 1 to 1, but the base keeps n.
        creature.CurrentHitPoints = creature.MinOneHP && n < 1 ? 1 : n;
        // Main characters derive their maximum from level history alone,
        // everyone else keeps the computed one.
        if (IsMainCharacter(creature)) return;
        creature.MaxHitPoints = MaxHitPoints(data, creature);
    }

    /// <summary>
    /// For non-player Jedi, derive the base Force points that yield
    /// <paramref name="max"/> and recompute the maximum. Returns false when the write is
    /// suppressed.
    /// </summary>
    public static bool SetMaxForcePointsThroughBase(GameData data, CreatureObject creature, int max, out int derived)
    {
        derived = creature.MaxForcePoints;
        // Droids and non-Jedi get no write.
        if (creature.IsPC || creature.Race == DroidRace || creature.Classes.Count == 0 || !IsJedi(data, creature)) return false;
        int termY = ForceAbilityTerm(data, creature);
        int bonus = FlatForceBonus(data, creature);
        int dream = GameWorld.HasConsularSlot(data, creature)
            && creature.Effects.Exists(static e => e.Type == EffectTypes.DarkSideMastery) ? 50 : 0;
        int level = Level(data, creature);
        // The floor mirrors MaxForcePoints: the level alone in TSL, the level plus the dream bonus
        // in K1.
        max = Math.Max(max, data.IsTsl ? level : level + dream);
        // The dream bonus, the ability term and the flat bonus are subtracted so that recomputing
        // from the base gives max back.
        creature.BaseForcePoints = max - dream - level * termY - bonus;
        creature.MaxForcePoints = derived = MaxForcePoints(data, creature);
        return true;
    }

    // ---------------------------------------------------------------------
    // Level-up history
    // ---------------------------------------------------------------------

    /// <summary>
    /// Append the creation record for the first class level and a taken-level-up record for each
    /// further level the character already holds. Only main characters accrue level history.
    /// </summary>
    public static void FillHistory(GameData data, CreatureObject creature)
    {
        if (!IsMainCharacter(creature)) return;
        // One entry is listed per class level, in slot order. Classes at level 0 add none.
        var per = creature.Classes.SelectMany(c => Enumerable.Repeat(c.Class, Math.Max(0, c.Level))).ToList();
        // The loop starts at the existing history count, so repeated calls append only the missing
        // records. The first record overall is the creation record.
        for (int i = creature.LevelHistory.Count; i < per.Count; i++)
            creature.LevelHistory.Add(i == 0 ? LevelRecord.ForCreation(data, per[i]) : LevelRecord.ForClass(data, per[i]));
    }

    /// <summary>
    /// The CanLevelUp gate, the deferred level-up event for a player, then the commit.
    /// Returns whether the level was applied.
    /// </summary>
    public static bool LevelUp(GameWorld world, CreatureObject creature, LevelRecord record)
    {
        if (!CanLevelUp(world, creature)) return false;
        // The event is deferred so that it fires after the level below has been committed.
        if (creature.IsPC) world.Defer(() => world.FireEvent(world.Module, "Mod_OnPlrLvlUp", null));
        ApplyLevel(world.Data, creature, record);
        return true;
    }

    /// <summary>
    /// Apply a computed level straight to the creature: history, class level, dice, ability,
    /// skills, feats and the record's powers, then the refreshed hit and Force points.
    /// </summary>
    public static void ApplyLevel(GameData data, CreatureObject creature, LevelRecord record)
    {
        // The history is filled ahead of the commit,
        // and the commit reads the just-filled history records back.
        FillHistory(data, creature);
        // This is measured before the record is added, so the current Force points can move by the
        // gain in the maximum.
        int before = MaxForcePoints(data, creature);
        creature.LevelHistory.Add(record.Clone());
        var newList = record.Class;
        int listIndex = creature.Classes.FindIndex(c => c.Class == newList);
        // The record's class raises the first slot holding that class id, or is appended at level
        // 1.
        if (listIndex >= 0) creature.Classes[listIndex] = (newList, creature.Classes[listIndex].Level + 1);
        else creature.Classes.Add((newList, 1));
        creature.HitDice = TotalLevel(creature);
        creature.BaseHitPoints += record.HitDie;
        creature.BaseForcePoints += record.ForceDie;
        if (record.IncreasedAbility is { } ability) creature.Abilities[(int)ability]++;
        // At most eight skills are taken from the record.
        for (int i = 0; i < 8 && i < record.SkillRanks.Length; i++) creature.Skills[i] += record.SkillRanks[i];
        creature.SkillPoints = record.SkillPoints;
        creature.Feats.UnionWith(record.Feats);
        if (record.Powers.Count > 0 || record.RemovedPowers.Count > 0)
        {
            var powers = PowersOf(creature, record.Class);
            powers.RemoveAll(record.RemovedPowers.Contains);
            // A PC gets new powers only through a Jedi class. Removals apply regardless.
            if (!creature.IsPC || IsJediClass(data, record.Class))
                foreach (int p in record.Powers.Where(p => !powers.Contains(p))) powers.Add(p);
        }
        creature.MaxHitPoints = MaxHitPoints(data, creature);
        // A level-up fully heals the creature.
        creature.CurrentHitPoints = creature.MaxHitPoints;
        creature.MaxForcePoints = MaxForcePoints(data, creature);
        // The current Force points follow the change in the maximum and are floored at 0.
        creature.CurrentForcePoints = Math.Max(0, creature.CurrentForcePoints + creature.MaxForcePoints - before);
    }

    /// <summary>Powers already granted to a class list (tracked by class id).</summary>
    public static List<int> PowersOf(CreatureObject creature, int classId)
    {
        if (!creature.KnownPowers.TryGetValue(classId, out var powers)) creature.KnownPowers[classId] = powers = new();
        return powers;
    }

    /// <summary>
    /// Add a class and the experience that goes with it: K1 credits the party the gap to the
    /// next threshold; TSL the gap to the current level's threshold, to the party for the main
    /// character and to the creature otherwise.
    /// </summary>
    public static void AddMultiClass(GameWorld world, CreatureObject creature, int classId)
    {
        uint experience = (uint)creature.Experience;
        if (!world.IsTsl)
        {
            // K1 pays the gap to the first threshold above the current experience. With no such
            // threshold, this is NoThreshold minus the experience, cast to int.
            int delta = (int)(NextThresholdAbove(world.Data, experience) - experience);
            AddClassSlot(world.Data, creature, classId);
            world.UpdateAlignmentMastery(creature);
            world.AddPartyXP(delta, XpSource.MultiClass, true);
        }
        else
        {
            // TSL pays the gap to the threshold of the current total level, which is measured
            // before the new slot is added.
            int delta = (int)(ExperienceNeeded(world.Data, TotalLevel(creature)) - experience);
            AddClassSlot(world.Data, creature, classId);
            world.UpdateAlignmentMastery(creature);
            if (IsMainCharacter(creature)) world.AddPartyXP(delta, XpSource.MultiClass, true);
            else world.AddMultiClassExperience(creature, delta);
        }
    }

    /// <summary>
    /// Outside TSL with prestige classes enabled, a prestige class taken by
    /// a two-class creature without one is appended as a third slot; everything else goes
    /// through <see cref="AddClassSlot(CreatureObject,int)"/>.
    /// </summary>
    public static void AddClassSlot(GameData data, CreatureObject creature, int classId)
    {
        // The third slot is used only outside TSL with the prestige feature on, for a two-class
        // creature without a prestige class.
        if (!data.IsTsl && data.Features.TslPrestigeClasses && TslRules.IsPrestigeClass(classId) && creature.Classes.Count == 2
            && !creature.Classes.Any(c => TslRules.IsPrestigeClass(c.Class)))
        {
            creature.Classes.Add((classId, 0));
            creature.HitDice = TotalLevel(creature);
        }
        else AddClassSlot(creature, classId);
    }

    /// <summary>
    /// Add a class at level 0: below two slots it is appended, otherwise it replaces the last
    /// slot and drops the old class's known powers when no other slot holds that class.
    /// </summary>
    public static void AddClassSlot(CreatureObject creature, int classId)
    {
        // With fewer than two slots the class is appended. From two slots on, the new class
        // replaces the last one at level 0, discarding its levels.
        if (creature.Classes.Count < 2) creature.Classes.Add((classId, 0));
        else
        {
            int old = creature.Classes[^1].Class;
            creature.Classes[^1] = (classId, 0);
            // The old class's powers are dropped only when no remaining slot still holds that
            // class id.
            if (old != classId && creature.Classes.Take(creature.Classes.Count - 1).All(c => c.Class != old)) creature.KnownPowers.Remove(old);
        }
        creature.HitDice = TotalLevel(creature);
    }
}
