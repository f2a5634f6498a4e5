/*
 * Works out which powers a creature gains from level-ups and from star-map lessons. LevelTable and
 * LessonTable turn either the fixed TslLevels array or 2DA rows into grant records. LevelForms,
 * MissedLevelForms and LessonForm then filter those records against the powers the creature
 * already knows. The 2DA paths run only when K1Forms holds, meaning outside TSL with the TslForms
 * feature on. In TSL the level table is the fixed array and the lesson table is empty.
 */
namespace Pelbenia.Core.World;

using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Game;

public static class FormLearning
{
    public const string K1LevelTable = "k1formlevels";

    public const string K1LessonTable = "k1formlessons";

    public const string StarMapGlobal = "K_STAR_MAP";

    /// <summary>
    /// Star-map value at which the first lesson becomes due; each further ValuePerMap adds one more
    /// lesson, as LessonsDue computes.
    /// </summary>
    public const int FirstLessonValue = 20;

    public const int ValuePerMap = 10;

    public static bool K1Forms(GameData data) => !data.IsTsl && data.Features.TslForms;

    /// <summary>
    /// Catch-up of missed lower-level grants is on exactly when the K1 form tables are in use.
    /// </summary>
    public static bool CatchesUp(GameData data) => K1Forms(data);

    /// <summary>
    /// In TSL the fixed array is returned whatever the feature flag says; otherwise the 2DA is read
    /// only under K1Forms, and a missing table gives an empty list.
    /// </summary>
    public static IReadOnlyList<LevelGrant> LevelTable(GameData data)
    {
        if (data.IsTsl)
        {
            return TslLevels;
        }

        TwoDATable? table = K1Forms(data) ? data.TryGet2DA(K1LevelTable) : null;
        if (table is null)
        {
            return Array.Empty<LevelGrant>();
        }

        int classColumn = table.ColumnIndex("class");
        int levelColumn = table.ColumnIndex("jedilevel");
        int spellColumn = table.ColumnIndex("spell");
        List<LevelGrant> grants = new();
        // A missing required column yields an empty list rather than partial grants.
        if (classColumn < 0 || levelColumn < 0 || spellColumn < 0)
        {
            return grants;
        }

        for (int row = 0; row < table.RowCount; row++)
        {
            // Rows are dropped when any cell has no integer value from GetInt or when the spell is
            // not a form.
            if (table.GetInt(row, classColumn) is not int cls
                || table.GetInt(row, levelColumn) is not int level
                || table.GetInt(row, spellColumn) is not int spell
                || !Forms.IsForm(spell))
            {
                continue;
            }

            grants.Add(new LevelGrant(cls, level, spell));
        }

        return grants;
    }

    /// <summary>
    /// Sums the levels of every class slot for which LevelRules.IsJediClass is true; slots (A, 3)
    /// and (B, 4) with only B counted give 4.
    /// </summary>
    public static int JediLevel(GameData data, IReadOnlyList<(int ClassId, int Level)> classes)
    {
        int total = 0;
        foreach ((int cls, int level) in classes)
        {
            if (LevelRules.IsJediClass(data, cls))
            {
                total += level;
            }
        }

        return total;
    }

    /// <summary>
    /// Lazily yields the spells granted to slotClass at exactly the given jedi level, and never any
    /// above it. Lower-level grants are included only when known is supplied, catch-up is on and
    /// the spell is not yet known. With grants at levels 11, 12 and 13, a jedi level of 13 and the
    /// level-11 spell already known, it yields the level-12 and level-13 spells.
    /// </summary>
    public static IEnumerable<int> LevelForms(GameData data, int slotClass, int jedi, ICollection<int>? known)
    {
        bool catchUp = known is not null && CatchesUp(data);
        foreach (LevelGrant grant in LevelTable(data))
        {
            if (grant.Class != slotClass || grant.JediLevel > jedi)
            {
                continue;
            }

            // known! is reached only when catchUp is true, and catchUp already requires known to
            // be non-null.
            if (grant.JediLevel < jedi && !(catchUp && !known!.Contains(grant.Spell)))
            {
                continue;
            }

            if (!LevelRules.PowerExists(data, grant.Spell))
            {
                continue;
            }

            yield return grant.Spell;
        }
    }

    /// <summary>
    /// Collects, in class-slot order and then table order, the grants up to the creature's total
    /// jedi level that it lacks. Each power is listed once, and the result is empty when catch-up
    /// is off.
    /// </summary>
    public static List<int> MissedLevelForms(GameData data, CreatureObject creature)
    {
        List<int> missed = new();
        if (!CatchesUp(data))
        {
            return missed;
        }

        // The set is built once so that the repeated Contains checks are hash lookups. It is not
        // updated inside the loop, so the missed list alone prevents duplicates.
        HashSet<int> known = creature.AllKnownPowers.ToHashSet();
        int jedi = JediLevel(data, creature.Classes);
        foreach ((int slotClass, _) in creature.Classes)
        {
            foreach (int power in LevelForms(data, slotClass, jedi, known))
            {
                if (!known.Contains(power) && !missed.Contains(power))
                {
                    missed.Add(power);
                }
            }
        }

        return missed;
    }

    /// <summary>
    /// Lesson rows need class, lesson and a form in first; the second and byalignment columns are
    /// optional.
    /// </summary>
    public static IReadOnlyList<Lesson> LessonTable(GameData data)
    {
        List<Lesson> lessons = new();
        TwoDATable? table = K1Forms(data) ? data.TryGet2DA(K1LessonTable) : null;
        if (table is null)
        {
            return lessons;
        }

        int classColumn = table.ColumnIndex("class");
        int lessonColumn = table.ColumnIndex("lesson");
        int firstColumn = table.ColumnIndex("first");
        int secondColumn = table.ColumnIndex("second");
        int alignColumn = table.ColumnIndex("byalignment");
        if (classColumn < 0 || lessonColumn < 0 || firstColumn < 0)
        {
            return lessons;
        }

        for (int row = 0; row < table.RowCount; row++)
        {
            if (table.GetInt(row, classColumn) is not int cls
                || table.GetInt(row, lessonColumn) is not int lesson
                || table.GetInt(row, firstColumn) is not int first
                || !Forms.IsForm(first))
            {
                continue;
            }

            // A missing column, a blank cell or a non-form value all turn Second into -1, the
            // marker other methods test for "no alternative".
            int second = secondColumn >= 0 ? table.GetInt(row, secondColumn) ?? -1 : -1;
            if (!Forms.IsForm(second))
            {
                second = -1;
            }

            // Only a cell value of exactly 1 turns on alignment-based choice.
            bool byAlignment = alignColumn >= 0 && table.GetInt(row, alignColumn) == 1;
            lessons.Add(new Lesson(Class: cls, Number: lesson, First: first, Second: second, ByAlignment: byAlignment));
        }

        return lessons;
    }

    /// <summary>
    /// Lessons unlock from FirstLessonValue in steps of ValuePerMap, capped at the lesson count. A
    /// star map of 19 gives 0, 20 gives 1, and 40 gives (40-20)/10+1 = 3.
    /// </summary>
    public static int LessonsDue(GameData data, int starMap)
    {
        int count = LessonCount(data);
        return starMap < FirstLessonValue ? 0 : Math.Min(count, (starMap - FirstLessonValue) / ValuePerMap + 1);
    }

    /// <summary>
    /// Lesson numbers are treated as zero-based, so the count is the highest Number plus one. Gaps
    /// in the numbering still count, and an empty table gives 0.
    /// </summary>
    public static int LessonCount(GameData data)
    {
        int count = 0;
        foreach (Lesson lesson in LessonTable(data))
        {
            count = Math.Max(count, lesson.Number + 1);
        }

        return count;
    }

    /// <summary>
    /// Counts the known powers that can only come from lessons: forms in the lesson table minus any
    /// that are also level grants, so a level-granted form is not counted as a lesson.
    /// </summary>
    public static int LessonsGiven(GameData data, CreatureObject creature)
    {
        HashSet<int> flat = new();
        foreach (LevelGrant grant in LevelTable(data))
        {
            flat.Add(grant.Spell);
        }

        HashSet<int> lessonForms = new();
        foreach (Lesson lesson in LessonTable(data))
        {
            lessonForms.Add(lesson.First);
            if (lesson.Second >= 0)
            {
                lessonForms.Add(lesson.Second);
            }
        }

        lessonForms.ExceptWith(flat);
        int given = 0;
        foreach (int power in creature.AllKnownPowers)
        {
            if (lessonForms.Contains(power))
            {
                given++;
            }
        }

        return given;
    }

    /// <summary>
    /// Picks the first class slot in 11..16 that has lesson rows, then falls back to one in 3..5,
    /// and returns -1 when neither exists. Because the range is checked before slot order, a later
    /// 11..16 slot wins over an earlier 3..5 slot.
    /// </summary>
    public static int LessonClass(GameData data, CreatureObject creature)
    {
        IReadOnlyList<Lesson> lessons = LessonTable(data);
        foreach ((int cls, _) in creature.Classes)
        {
            if (cls >= 11 && cls <= 16
                && lessons.Any(l => l.Class == cls))
            {
                return cls;
            }
        }

        foreach ((int cls, _) in creature.Classes)
        {
            if (cls >= 3 && cls <= 5
                && lessons.Any(l => l.Class == cls))
            {
                return cls;
            }
        }

        return -1;
    }

    /// <summary>
    /// Only the first row matching the class and number is examined. First is tried before Second
    /// unless ByAlignment is set, a Second exists and GoodEvil is at least 50. The first option
    /// that exists and is not already known is returned, otherwise -1.
    /// </summary>
    public static int LessonForm(GameData data, CreatureObject creature, int number)
    {
        int cls = LessonClass(data, creature);
        if (cls < 0)
        {
            return -1;
        }

        foreach (Lesson lesson in LessonTable(data))
        {
            if (lesson.Class != cls || lesson.Number != number)
            {
                continue;
            }

            int[] options = lesson.ByAlignment && lesson.Second >= 0 && creature.GoodEvil >= 50
                ? new[] { lesson.Second, lesson.First }
                : new[] { lesson.First, lesson.Second };
            foreach (int power in options)
            {
                if (power >= 0 && LevelRules.PowerExists(data, power) && !CombatRules.KnowsPower(creature, power))
                {
                    return power;
                }
            }

            return -1;
        }

        return -1;
    }

    /// <summary>
    /// Each of the three class ids gets the same four spell ids at jedi levels 11 to 14, in a
    /// different order per class.
    /// </summary>
    private static readonly LevelGrant[] TslLevels =
    {
        new(3, 11, 258),
        new(3, 12, 259),
        new(3, 13, 260),
        new(3, 14, 265),
        new(4, 11, 258),
        new(4, 12, 265),
        new(4, 13, 259),
        new(4, 14, 260),
        new(5, 11, 258),
        new(5, 12, 260),
        new(5, 13, 265),
        new(5, 14, 259),
    };

    public readonly record struct LevelGrant(int Class, int JediLevel, int Spell);

    /// <summary>
    /// Second is -1 when the row offers no alternative form.
    /// </summary>
    public readonly record struct Lesson(int Class, int Number, int First, int Second, bool ByAlignment);
}
