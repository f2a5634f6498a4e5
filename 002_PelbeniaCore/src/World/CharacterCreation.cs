using System;
using System.Collections.Generic;
using System.Linq;
using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Game;

namespace Pelbenia.Core.World;

public static class CharacterCreation
{
    public const string FirstModule = "end_m01aa";
    public const string TslFirstModule = "001ebo";
    public const int AbilityPool = 30;
    public const int StartingScore = 8;
    public const int MinimumScore = 8;
    public const int MaximumScore = 18;

    public const int Male = 646;
    public const int Female = 647;

    public const int QuickHelp = 241;
    public const int CustomHelp = 242;

    public const int ScoreTooLow = 42180;
    public const int ScoreTooHigh = 42181;
    public const int SpendAllPoints = 48217;
    public const int UnspentSkillPoints = 41815;
    public const int ChooseFeats = 48215;
    public const int FeatsRecommended = 42256;
    public const int NameRequired = 42360;
    public const int BonusFeats = 1316;
    public const int AddFeat = 38455;
    public const int RemoveFeat = 38456;
    public const int FeatWord = 42487;
    public const int NotEnoughSkillPoints = 42464;
    public const int PersuadeMainCharacterOnly = 42469;
    public const int DroidCannotUseSkill = 42471;
    public const int AllFeatsSelected = 42530;
    public const int FeatsGranted = 42258;
    public const int ConfirmCancel = 48541;

    public const int ClassSkillCap = 42178;
    public const int CrossClassSkillCap = 42179;
    public const int FeatAlreadyKnown = 42182;
    public const int FeatGranted = 42183;
    public const int FeatPrerequisites = 42184;
    public const int ClassSkill = 38152;
    public const int CrossClassSkill = 38153;
    public const int ComplexUnarmedAnims = 207;
    public const int MineImmunity = 238;

    /// Cell value in the feat 2DA's 'companion' column telling that the companion never learns the feat.
    public const int CompanionNever = 255;

    public const int CombatDroidClass = 6;
    public const int ExpertDroidClass = 7;
    public const int UnarmedSpecialistFirst = 212;
    public const int UnarmedSpecialistLast = 219;

    public static string FirstModuleFor(GameKind game) => game == GameKind.TSL ? TslFirstModule : FirstModule;

    /// The TSL string reference standing in for a K1 one, or the K1 one where both games share it.
    public static int StrRef(GameKind game, int k1StrRef) => game != GameKind.TSL ? k1StrRef : k1StrRef switch
    {
        ChooseFeats => 48730,
        SpendAllPoints => 48729,
        48210 => 125861,
        _ => k1StrRef,
    };


    public static IReadOnlyList<ClassSlot> SlotsFor(GameKind game) => game == GameKind.TSL ? TslSlots : Slots;

    /// The clothed texture variation for a class.
    public static int ClothedTextureVariation(GameKind game, int classId)
        => game != GameKind.TSL ? 1 : classId switch { 4 => 3, 5 => 2, _ => 1 };

    /// Per-ability raise cost: 1 point up to 13, 2 to 15, 3 beyond.
    public static int RaiseCost(int score) => score <= 13 ? 1 : score <= 15 ? 2 : 3;

    public static int ScoreCost(int score)
    {
        int cost = 0;
        // The sum of RaiseCost for each step up from the starting score. Raising to 14 costs 5 * 1
        // + 1 = 6, and to 18 costs 6 + 2 + 2 + 3 + 3 = 16. A score at or below 8 costs 0.
        for (int s = StartingScore; s < score; s++) cost += RaiseCost(s);
        return cost;
    }

    public static int SkillPoints(GameData data, int skillPointBase, int intelligence, int level)
        => SkillPoints(TslRules.Classes(data), skillPointBase, intelligence, level);

    public static int SkillPoints(bool tslFormula, int skillPointBase, int intelligence, int level)
    {
        int modifier = CharacterRules.Modifier(intelligence);
        // TSL formula: base plus Intelligence modifier, floored at 1, times 4 at level 1. Base 4
        // and modifier -1 give 3 * 4 = 12.
        if (tslFormula) return Math.Max(1, skillPointBase + modifier) * (level <= 1 ? 4 : 1);
        // K1 formula. At level 1 the class base is halved before the Intelligence modifier is
        // added, then times 4: base 4, Intelligence 14 (modifier 2) gives (2 + 2) * 4 = 16. Later
        // levels halve base plus modifier: (2 + 4) / 2 = 3. Each path is floored at 1 before any
        // multiplying.
        return level > 1 ? Math.Max(1, (modifier + skillPointBase) / 2) : Math.Max(1, modifier + skillPointBase / 2) * 4;
    }

    public static int SkillCost(bool classSkill) => classSkill ? 1 : 2;

    /// <summary>
    /// Cross-class caps are half the class cap, rounded down: level 1 gives 4 and 2.
    /// </summary>
    public static int SkillCap(int level, bool classSkill) => classSkill ? level + 3 : (level + 3) / 2;

    public static bool IsClassSkill(GameData data, int classId, int skill)
        => data.Get2DA("skills").GetInt(skill, Table(data, classId, "skillstable") + "_class") == 1;

    /// The feat that makes a skill a class skill.
    public static int? ClassSkillFeat(Skill skill) => skill switch
    {
        Skill.ComputerUse => 184,
        Skill.Demolitions => 185,
        Skill.Stealth => 188,
        Skill.Awareness => 183,
        Skill.Repair => 186,
        Skill.Security => 187,
        Skill.TreatInjury => 189,
        _ => null,
    };

    public static bool HasClassSkillFeat(GameData data, Skill skill, Func<int, bool> hasFeat)
        => HasClassSkillFeat(TslRules.Feats(data), skill, hasFeat);
    public static bool HasClassSkillFeat(bool featRules, Skill skill, Func<int, bool> hasFeat)
        => featRules && hasFeat != null && ClassSkillFeat(skill) is { } y && hasFeat(y);

    /// A skill is a class skill either by the class table or by its class-skill feat.
    public static bool IsClassSkill(GameData data, int classId, Skill skill, Func<int, bool> hasFeat)
        => IsClassSkill(data, classId, (int)skill) || HasClassSkillFeat(data, skill, hasFeat);



    /// What refuses raising a skill one rank, or null when the raise goes through.
    public static int? SkillRaiseRefusal(Skill skill, bool isPC, bool isDroid, int rank, int cap, int cost, int unspent, bool classSkill)
    {
        // The checks run in order, so Persuade on a non-main character is refused before any
        // droid, cap or points check.
        if (skill == Skill.Persuade && !isPC) return PersuadeMainCharacterOnly;
        if (isDroid && (skill == Skill.Stealth || skill == Skill.TreatInjury)) return DroidCannotUseSkill;
        // When the rank is at the cap and points are short too, the points refusal wins; the cap
        // refusal names class or cross-class by the caller's flag.
        if (rank >= cap || cost > unspent)
            return cost > unspent ? NotEnoughSkillPoints : classSkill ? ClassSkillCap : CrossClassSkillCap;
        return null;
    }

    public static int SpendRecommendedSkills(GameData data, int classId, int[] ranks, int points, int level = 1,
        Func<int, bool> usable = null, Func<Skill, bool> isClassSkill = null)
    {
        TwoDATable skills = data.Get2DA("skills");
        string table = Table(data, classId, "skillstable");
        // Only skills 0 to 7 are looked at. Skills with a positive _reco value are filled in
        // ascending order of it, each to its cap or until points run out, so later skills get
        // whatever is left.
        foreach (var (skill, _) in Enumerable.Range(0, 8)
                     .Select(s => (Skill: s, Reco: skills.GetInt(s, table + "_reco")))
                     .Where(x => x.Reco is > 0 && (usable == null || usable(x.Skill)))
                     .OrderBy(x => x.Reco))
        {
            bool classSkill = isClassSkill != null ? isClassSkill((Skill)skill) : skills.GetInt(skill, table + "_class") == 1;
            int cost = SkillCost(classSkill), cap = SkillCap(level, classSkill);
            // A cross-class skill costing 2 stops here on an odd single point left over, which is
            // returned as unspent.
            while (ranks[skill] < cap && points >= cost)
            {
                ranks[skill]++;
                points -= cost;
            }
        }

        return points;
    }

    public static IReadOnlyList<int> Portraits(GameData data, int gender)
    {
        TwoDATable table = data.Get2DA("portraits");
        return Enumerable.Range(0, table.RowCount)
            .Where(row => table.GetInt(row, "forpc") == 1 && table.GetInt(row, "sex") == gender).ToList();
    }

    /// The new character's draw from each class's portrait stack, in slot order, -1 where a stack is empty.
    public static int[] DrawPortraits(GameData data, Random random)
    {
        IReadOnlyList<ClassSlot> slots = SlotsFor(data.Install.Game);
        // One stack per gender, index 0 and 1, matched to the Gender field of each slot. Drawn
        // portraits are removed so that no two slots of the same gender show the same one.
        var stacks = new[] { Portraits(data, 0).ToList(), Portraits(data, 1).ToList() };
        var portraits = new int[slots.Count];
        for (int i = 0; i < slots.Count; i++)
        {
            List<int> stack = stacks[slots[i].Gender];
            // More slots of a gender than it has portraits leaves the extra slots at -1.
            if (stack.Count == 0) portraits[i] = -1;
            else
            {
                int draw = random.Next(stack.Count);
                portraits[i] = stack[draw];
                stack.RemoveAt(draw);
            }
        }

        return portraits;
    }

    /// The feat picks the class grants at a class level (featgain.2da).
    public static int FeatSlots(GameData data, int classId, int classLevel)
        => data.Get2DA("featgain").GetInt(classLevel - 1, Table(data, classId, "featgain") + "_reg") ?? 0;

    public static int BonusFeatSlots(GameData data, int classId, int classLevel)
        => data.Get2DA("featgain").GetInt(classLevel - 1, Table(data, classId, "featgain") + "_bon") ?? 0;

    /// The feat's list for this class (feat.2da), or null where the class's table has none. On K1 with the feat rules
    /// on, a class-skill feat on list 1 or 4 takes its list from K1ClassSkillFeatList.
    public static int? FeatList(GameData data, int classId, int feat)
    {
        int? list = data.Get2DA("feat").GetInt(feat, Table(data, classId, "featstable") + "_list");
        // Only K1 with the feat rules on is remapped, and only for class-skill feats the class
        // table puts on list 1 or 4.
        if (!data.IsTsl && list is 1 or 4 && TslRules.Feats(data) && SkillOfClassSkillFeat(feat) is { } skill)
            return K1ClassSkillFeatList(data, classId, skill, list.Value);
        return list;
    }

    /// The skill a class-skill feat (183 to 189) stands for.
    public static Skill? SkillOfClassSkillFeat(int feat) => feat switch
    {
        183 => Skill.Awareness,
        184 => Skill.ComputerUse,
        185 => Skill.Demolitions,
        186 => Skill.Repair,
        187 => Skill.Security,
        188 => Skill.Stealth,
        189 => Skill.TreatInjury,
        _ => null,
    };

    /// A K1 class-skill feat's list: 4 where the class takes the skill, 1 where the TSL skills table gives it to the
    /// class, the cell itself where a droid class meets Stealth or Treat Injury, else 1.
    public static int K1ClassSkillFeatList(GameData data, int classId, Skill skill, int cell)
    {
        if (IsClassSkill(data, classId, (int)skill)) return 4; // the class takes the skill
        TwoDATable tslSkills = data.TslBase2DA("skills");
        // With no TSL skills table the cell from the K1 table is returned unchanged.
        if (tslSkills == null) return cell; // no TSL table to read, the cell stands
        string column = Table(data, classId, "skillstable") + "_class";
        if (tslSkills.GetInt((int)skill, column) == 1) return 1;
        bool droid = classId == CombatDroidClass || classId == ExpertDroidClass;
        // Droid classes keep the cell for Stealth and Treat Injury, the two skills
        // SkillRaiseRefusal denies to droids.
        bool refused = droid && (skill == Skill.Stealth || skill == Skill.TreatInjury);
        return refused ? cell : 1;
    }

    /// A feat on list 0 or 1.
    public static bool IsNormalFeat(GameData data, int classId, int feat) => FeatList(data, classId, feat) is 0 or 1;

    /// A feat on list 1 or 2.
    public static bool IsBonusFeat(GameData data, int classId, int feat) => FeatList(data, classId, feat) is 1 or 2;

    public static bool InClassFeatTable(GameData data, int classId, int feat)
        => FeatList(data, classId, feat) is int list && list >= 0 && list <= 3;

    /// Whether the feat is in any class's feat table.
    public static bool InAnyClassFeatTable(GameData data, int feat)
    {
        int classes = data.Get2DA("classes").RowCount;
        for (int classId = 0; classId < classes; classId++)
            if (InClassFeatTable(data, classId, feat)) return true;
        return false;
    }

    /// The class level the class grants a feat at, or null where the class does not grant it.
    public static int? GrantedLevel(GameData data, int classId, int feat)
        => FeatList(data, classId, feat) == 3 && data.Get2DA("feat").GetInt(feat, Table(data, classId, "featstable") + "_granted") is int granted && granted >= 1
            ? granted : null;

    /// The feats a class grants at a class level, a Jedi class counting that level as its Jedi levels too.
    public static IEnumerable<int> FeatsGrantedAt(GameData data, int classId, int classLevel)
        => FeatsGrantedAt(data, classId, classLevel, LevelRules.IsJediClass(data, classId) ? classLevel : 0);

    /// The feats a class grants at a class level when the character has jediLevels levels of Jedi classes.
    public static IEnumerable<int> FeatsGrantedAt(GameData data, int classId, int classLevel, int jediLevels)
    {
        TwoDATable feats = data.Get2DA("feat");
        bool tsl = TslRules.Feats(data);
        bool jediClass = tsl && LevelRules.IsJediClass(data, classId);
        for (int row = 0; row < feats.RowCount; row++)
        {
            bool unarmed = tsl && row is >= UnarmedSpecialistFirst and <= UnarmedSpecialistLast;
            // The unarmed feats are matched against the Jedi level count, and only for a Jedi
            // class; every other feat against the class level.
            if (unarmed ? jediClass && GrantedLevel(data, classId, row) == jediLevels
                : GrantedLevel(data, classId, row) == classLevel)
                yield return row;
        }
    }

    /// The feats a new character gets from its class at a class level: on K1 without the pc_granted column, those the
    /// class grants at the level; otherwise those granted at the level (the unarmed feats only for a Jedi class), those
    /// the pc_granted column grants, and on TSL feat 206 too.
    public static IEnumerable<int> FeatsGrantedAtCreation(GameData data, int classId, int classLevel)
    {
        TwoDATable feats = data.Get2DA("feat");
        string pcGranted = Table(data, classId, "featstable") + "_pc_granted";
        // A K1 table without the pc_granted column falls back to the level grants alone and never
        // adds feat 206.
        if (!data.IsTsl && feats.ColumnIndex(pcGranted) < 0)
        {
            foreach (int feat in FeatsGrantedAt(data, classId, classLevel))
                yield return feat;
            yield break;
        }

        bool jediClass = LevelRules.IsJediClass(data, classId);
        for (int row = 0; row < feats.RowCount; row++)
        {
            if (GrantedLevel(data, classId, row) is { } granted)
            {
                // Outside a Jedi class the unarmed feats are dropped even when their granted level
                // matches.
                if (granted == classLevel && (jediClass || row < UnarmedSpecialistFirst || row > UnarmedSpecialistLast))
                    yield return row;
            }
            else if (IsPcGranted(data, classId, row, pcGranted))
                yield return row;
        }

        if (data.IsTsl)
            yield return 206;
    }

    /// A feat in the class's feat table that the pc_granted column grants.
    private static bool IsPcGranted(GameData data, int classId, int row, string column)
        => InClassFeatTable(data, classId, row) && data.Get2DA("feat").GetInt(row, column) == 1;

    /// The companion column on feat.2da.
    public static string CompanionGrantColumn(string tag)
    {
        if (string.IsNullOrEmpty(tag)) return null;
        string column = tag.ToLowerInvariant();
        return column is "handmaiden" or "baodur" or "hanharr" or "hk47" or "g0t0" or "atton" ? column : null;
    }

    /// The feats the companion's column grants at this level, bar those the class grants.
    public static IEnumerable<int> CompanionFeatsAt(GameData data, string tag, int classId, int totalLevel)
        => CompanionFeats(data, tag, classId, totalLevel, totalLevel);

    /// Like CompanionFeatsAt, but for every level from 1 up through totalLevel.
    public static IEnumerable<int> CompanionFeatsThrough(GameData data, string tag, int classId, int totalLevel)
        => CompanionFeats(data, tag, classId, 1, totalLevel);

    private static IEnumerable<int> CompanionFeats(GameData data, string tag, int classId, int fromLevel, int toLevel)
    {
        if (!TslRules.Feats(data) || CompanionGrantColumn(tag) is not { } companion) yield break;
        TwoDATable feats = data.Get2DA("feat");
        int column = feats.ColumnIndex(companion);
        if (column < 0) yield break;
        for (int row = 0; row < feats.RowCount; row++)
        {
            // A cell of 0 means no grant. Feats the class itself grants are skipped, so they are
            // not counted twice.
            if (feats.GetInt(row, column) is { } grant && grant != 0 && grant >= fromLevel && grant <= toLevel
                && GrantedLevel(data, classId, row) == null)
                yield return row;
        }
    }

    /// The feats the player's own classes give a character of the given levels in them, in the order the levels are
    /// taken, deduped.
    public static List<int> ClassFeatsThrough(GameData data, IReadOnlyList<(int Class, int Level)> classes)
    {
        var feats = new List<int>();
        var seen = new HashSet<int>();
        int jediLevels = 0;
        // The order of the list matters: Jedi levels build up across entries, so a later Jedi
        // class counts the Jedi levels of earlier ones.
        foreach ((int classId, int levels) in classes)
        {
            bool jedi = LevelRules.IsJediClass(data, classId);
            for (int level = 1; level <= levels; level++)
            {
                foreach (int feat in FeatsGrantedAt(data, classId, level, jediLevels + (jedi ? level : 0)))
                    if (seen.Add(feat)) feats.Add(feat);
            }

            // Added only after the class's own levels, since inside the loop the running level is
            // passed in.
            if (jedi) jediLevels += levels;
        }

        return feats;
    }

    public static bool IsHiddenFeat(GameData data, int feat)
        => feat == ComplexUnarmedAnims || feat == MineImmunity;

    /// A feat the baodur or kreia column marks as never learned.
    public static bool IsExcludedForTag(GameData data, string tag, int feat)
    {
        if (string.IsNullOrEmpty(tag)) return false;
        string column = tag.ToLowerInvariant();
        return column is "baodur" or "kreia" && data.Get2DA("feat").GetInt(feat, column) == CompanionNever;
    }

    /// Whether a companion shows a root feat, and whether its column counts the feat's chain in.
    public static (bool Show, bool Counted) CompanionShow(GameData data, string tag, int root, bool k1Show)
    {
        if (string.IsNullOrEmpty(tag)) return (k1Show, false);
        string column = tag.ToLowerInvariant();
        // An unknown or empty tag keeps the K1 decision and counts nothing in.
        if (column is not ("handmaiden" or "baodur" or "kreia" or "atton" or "hanharr" or "hk47" or "g0t0")) return (k1Show, false);
        int grant = data.Get2DA("feat").GetInt(root, column) ?? 0;
        return column switch
        {
            "kreia" => (grant != CompanionNever && k1Show, false),
            "baodur" when grant == CompanionNever => (false, false),
            _ when grant != 0 => (true, true),
            _ => (k1Show, false),
        };
    }

    public static bool FeatExists(GameData data, int feat) => feat >= 0 && data.Get2DA("feat").GetInt(feat, "name") is >= 0;

    /// The character's base attack bonus by multiclassing, the sum of each class's BAB at its level.
    public static int BaseAttackBonus(GameData data, IEnumerable<(int Class, int Level)> classes)
    {
        int bab = 0;
        foreach ((int classId, int classLevel) in classes) bab += CharacterRules.ClassBab(data, classId, classLevel);
        return bab;
    }

    /// Whether a character meets the prerequisites the feat table sets: the granted level of the last class, spell
    /// level, character level, base attack bonus from the classes, the ability floors, prerequisite feats and the
    /// required skill.
    public static bool MeetsPrerequisites(GameData data, int feat, IReadOnlyList<(int Class, int Level)> classes,
        IReadOnlyList<int> abilities, IReadOnlyList<int> skills, Func<int, bool> hadOrPending)
    {
        TwoDATable feats = data.Get2DA("feat");
        int totalLevel = classes.Sum(c => c.Level);
        // Only the last class's granted level is checked, and it is compared to the total
        // character level.
        if (classes.Count > 0 && GrantedLevel(data, classes[^1].Class, feat) is { } grantedLevel && totalLevel < grantedLevel) return false;
        // Any feat with a positive minimum spell level is always refused.
        if (feats.GetInt(feat, "minspelllvl") is > 0) return false;
        if (feats.GetInt(feat, "mincharlevel") is { } minCharLevel && totalLevel < minCharLevel) return false;
        if (feats.GetInt(feat, "minattackbonus") is { } minAttackBonus && minAttackBonus > 0 && BaseAttackBonus(data, classes) < minAttackBonus) return false;
        foreach ((string column, Ability ability) in new[]
        {
            ("minstr", Ability.Strength), ("mindex", Ability.Dexterity), ("minint", Ability.Intelligence), ("minwis", Ability.Wisdom),
        })
            if (feats.GetInt(feat, column) is { } floor && floor > 0 && abilities[(int)ability] < floor) return false;
        if (!MeetsFeatPrerequisites(data, feat, hadOrPending)) return false;
        if (feats.GetInt(feat, "reqskill") is { } reqSkill && reqSkill >= 0 && reqSkill < skills.Count)
        {
            bool untrained = data.Get2DA("skills").GetInt(reqSkill, "untrained") == 1;
            // A trained-only skill needs at least one rank.
            if (!untrained && skills[reqSkill] <= 0) return false;
            // For an untrained skill a rank is not needed, but one of the classes must list it as
            // a class skill.
            if (untrained && !classes.Any(c => IsClassSkill(data, c.Class, reqSkill))) return false;
        }

        return true;
    }

    /// The feat's prereqfeat1 and prereqfeat2 Ands and the orreqfeat0 to orreqfeat4 Or set.
    public static bool MeetsFeatPrerequisites(GameData data, int feat, Func<int, bool> hadOrPending)
    {
        TwoDATable feats = data.Get2DA("feat");
        foreach (string column in new[] { "prereqfeat1", "prereqfeat2" })
            if (feats.GetInt(feat, column) is { } f && f >= 0 && !hadOrPending(f)) return false;
        var or = Enumerable.Range(0, 5).Select(i => feats.GetInt(feat, $"orreqfeat{i}")).OfType<int>().Where(f => f >= 0).ToList();
        // With no Or feats set, the Or test passes; with any set, one is enough.
        return or.Count == 0 || or.Any(hadOrPending);
    }

    /// Whether a feat can be picked: not hidden, excluded or withheld by its group, existing, not yet owned or picked,
    /// its prerequisites met, on list 0 to 2 of the last class, with room left in the normal or bonus slots.
    public static bool CanSelectFeat(GameData data, int feat, IReadOnlyList<(int Class, int Level)> classes,
        IReadOnlyList<int> abilities, IReadOnlyList<int> skills, ICollection<int> owned, IReadOnlyCollection<int> picks,
        int normalSlots, int bonusSlots, string tag = null, FeatGroup groupPass = null)
    {
        if (IsHiddenFeat(data, feat) || IsExcludedForTag(data, tag, feat)) return false;
        FeatGroups groups = FeatGroups.Of(data);
        if (groups != null && !groups.Allows(feat, groupPass)) return false;
        // A pick needs at least one class, since list and prerequisite checks use the last one.
        if (!FeatExists(data, feat) || owned.Contains(feat) || picks.Contains(feat) || classes.Count == 0) return false;
        if (!MeetsPrerequisites(data, feat, classes, abilities, skills, f => owned.Contains(f) || picks.Contains(f))) return false;
        int classId = classes[^1].Class;
        if (FeatList(data, classId, feat) is not (>= 0 and <= 2)) return false; // only lists 0 to 2 are picks
        // Picks are charged against the last class's lists. A list-1 pick, or one the class does
        // not list, fits either kind of slot, so it is counted apart and placed after the fixed
        // ones.
        int normalSpent = 0, bonusSpent = 0, free = 0;
        foreach (int picked in picks)
            switch (FeatList(data, classId, picked))
            {
                case 0: normalSpent++; break;
                case 2: bonusSpent++; break;
                default: free++; break; // list 1 or unlisted on this class
            }

        int normalRoom = normalSlots - normalSpent;
        int bonusRoom = bonusSlots - bonusSpent;
        // The other picks fill the normal room first, then the bonus room.
        int overflow = Math.Min(free, Math.Max(0, normalRoom));
        normalRoom -= overflow;
        bonusRoom -= free - overflow;
        // The list of the feat being tested picks the room: list 0 needs normal room, list 2 bonus
        // room, any other list either.
        return FeatList(data, classId, feat) switch
        {
            0 => normalRoom > 0,
            2 => bonusRoom > 0,
            _ => normalRoom + bonusRoom > 0,
        };
    }

    /// The recommended feats: the last class's ranked feats walked in rank order, picking each that CanSelectFeat
    /// takes until the slots are full.
    public static List<int> RecommendedFeats(GameData data, IReadOnlyList<(int Class, int Level)> classes,
        IReadOnlyList<int> abilities, IReadOnlyList<int> skills, ICollection<int> owned, int normalSlots, int bonusSlots, string tag = null)
    {
        var picks = new List<int>();
        if (classes.Count == 0) return picks;
        TwoDATable feats = data.Get2DA("feat");
        int classId = classes[^1].Class;
        string column = Table(data, classId, "featstable") + "_recom";
        var ranked = new Dictionary<int, int>();
        for (int r = 0; r < feats.RowCount; r++)
            if (FeatList(data, classId, r) is not null && feats.GetInt(r, column) is { } rank and > 0)
                ranked.TryAdd(rank, r);
        // Ranks run from 1 upward with gaps skipped, stopping once picks fill both slot kinds
        // together.
        for (int rank = 1; rank <= feats.RowCount && picks.Count < normalSlots + bonusSlots; rank++)
            if (ranked.TryGetValue(rank, out int r) && CanSelectFeat(data, r, classes, abilities, skills, owned, picks, normalSlots, bonusSlots, tag))
                picks.Add(r);

        return picks;
    }

    /// The existing feats that are not hidden, ordered by tier from 0 to 2.
    public static List<int> TierSortedFeats(GameData data)
    {
        TwoDATable feats = data.Get2DA("feat");
        var window = new List<int>();
        for (int row = 0; row < feats.RowCount; row++)
            if (FeatExists(data, row) && !IsHiddenFeat(data, row)) window.Add(row);
        var sorted = new List<int>(window.Count);
        // Rows are walked once per tier, so row order is kept within each tier.
        for (int tier = 0; tier <= 2; tier++)
            foreach (int row in window)
                if (FeatTier(feats, row) == tier) sorted.Add(row);
        return sorted;
    }

    /// The depth a feat needs before it: 0 for a base feat, 1 for one Prereq1 feat, 2 for two.
    internal static int FeatTier(TwoDATable feats, int feat)
        => Prereq(feats, feat, "prereqfeat1") < 0 ? 0 : Prereq(feats, feat, "prereqfeat2") < 0 ? 1 : 2;

    internal static int Prereq(TwoDATable feats, int feat, string column)
        => feats.GetInt(feat, column) is { } row && row >= 0 ? row : -1;

    /// The tier-zero feats the character is offered and shown, each with the feats that need it: one without a second
    /// prerequisite and one with.
    public static List<FeatChain> FeatChains(GameData data, int classId, ICollection<int> owned, bool bonusMode, string tag = null)
    {
        bool Offered(int feat) => owned.Contains(feat) || InClassFeatTable(data, classId, feat);

        TwoDATable feats = data.Get2DA("feat");
        List<int> sorted = TierSortedFeats(data);
        var chains = new List<FeatChain>();
        for (int i = 0; i < sorted.Count; i++)
        {
            int root = sorted[i];
            // The list is tier-sorted, so the first tier-1 feat ends the roots.
            if (FeatTier(feats, root) != 0) break;
            if (!Offered(root)) continue;

            bool granted = FeatList(data, classId, root) is 3 && owned.Contains(root);
            bool selectable = bonusMode ? IsBonusFeat(data, classId, root) : IsNormalFeat(data, classId, root);
            (bool show, bool counted) = CompanionShow(data, tag, root, granted || selectable);
            if (!show) continue;
            int firstLevelTwo = -1, secondLevelTwo = -1;
            // The search stops once both chain slots hold a feat; a later match never replaces an
            // earlier one.
            for (int j = i + 1; j < sorted.Count && (firstLevelTwo < 0 || secondLevelTwo < 0); j++)
            {
                int feat = sorted[j];
                if (!IsExcludedForTag(data, tag, feat)
                    && Prereq(feats, feat, "prereqfeat1") == root && (counted || Offered(feat)))
                    (Prereq(feats, feat, "prereqfeat2") < 0 ? ref firstLevelTwo : ref secondLevelTwo) = feat;
            }

            chains.Add(new FeatChain(root, firstLevelTwo, secondLevelTwo));
        }

        return chains;
    }

    /// Armour class the way the character sheet shows it: 10, the Dexterity modifier, the class armour bonus.
    public static int Defense(GameData data, int classId, int classLevel, int dexterity)
        => 10 + CharacterRules.Modifier(dexterity) + CharacterRules.ClassAc(data, classId, classLevel);

    /// A saving throw: the class's save plus the matching ability modifier.
    public static int SavingThrow(GameData data, int classId, int classLevel, CharacterRules.Save save, IReadOnlyList<int> abilities)
    {
        Ability ability = save switch
        {
            CharacterRules.Save.Fortitude => Ability.Constitution,
            CharacterRules.Save.Reflex => Ability.Dexterity,
            _ => Ability.Wisdom,
        };
        return CharacterRules.ClassSave(data, classId, classLevel, save) + CharacterRules.Modifier(abilities[(int)ability]);
    }


    internal static string Table(GameData data, int classId, string column)
        => data.Get2DA("classes").GetString(classId, column)?.ToLowerInvariant() ?? "";

    public static readonly int[] AbilityDescriptions = { 222, 223, 224, 226, 225, 227 };

    public static readonly IReadOnlyList<ClassSlot> Slots =
    [
        new ClassSlot(1, 2, 0, 85, 32109),
        new ClassSlot(2, 1, 0, 85, 32110),
        new ClassSlot(3, 0, 0, 85, 32111),
        new ClassSlot(4, 0, 1, 83, 32111),
        new ClassSlot(5, 1, 1, 83, 32110),
        new ClassSlot(6, 2, 1, 83, 32109),
    ];

    public static readonly IReadOnlyList<ClassSlot> TslSlots =
    [
        new ClassSlot(1, 4, 0, 85, 48031),
        new ClassSlot(2, 5, 0, 85, 48032),
        new ClassSlot(3, 3, 0, 85, 48033),
        new ClassSlot(4, 3, 1, 83, 48033),
        new ClassSlot(5, 5, 1, 83, 48032),
        new ClassSlot(6, 4, 1, 83, 48031),
    ];
}
