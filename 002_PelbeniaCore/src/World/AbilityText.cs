using Pelbenia.Core.Game;
using Pelbenia.Core.Formats.Tlk;
using Pelbenia.Core.Formats.TwoDA;

namespace Pelbenia.Core.World;

/// <summary>
/// Feat, power, skill and class text by 2DA row, looked up in the game's tables
/// and talk table.
/// </summary>
public static class AbilityText
{
    /// <summary>
    /// A row's string: the named column's TLK entry, or the fallback where the table
    /// carries none.
    /// </summary>
    public static string Text(GameData data, string table, int row, string column, string fallback = "")
    {
        // A missing cell comes back null and a negative value is the table's "no string"; both
        // give the fallback.
        int? strRef = data.Get2DA(table).GetInt(row, column);
        if (strRef is not >= 0) return fallback;
        // Only a non-negative reference reaches here, so the cast to uint never wraps.
        return data.Tlk.GetString((uint)strRef);
    }

    /// <summary>A feat's name, by feat.2da's row.</summary>
    public static string FeatName(GameData data, int feat) => Text(data, "feat", feat, "name");

    /// <summary>A feat's description, by feat.2da's row.</summary>
    public static string FeatDescription(GameData data, int feat)
        => Text(data, "feat", feat, "description");

    /// <summary>A feat's icon, by feat.2da's row.</summary>
    public static string FeatIcon(GameData data, int feat) => data.Get2DA("feat").GetString(feat, "icon");

    /// <summary>A power's name, by spells.2da's row.</summary>
    public static string PowerName(GameData data, int power) => Text(data, "spells", power, "name");

    /// <summary>A power's description, by spells.2da's row.</summary>
    public static string PowerDescription(GameData data, int power)
        => Text(data, "spells", power, "spelldesc");

    /// <summary>A power's icon, by spells.2da's row.</summary>
    public static string PowerIcon(GameData data, int power)
        => data.Get2DA("spells").GetString(power, "iconresref");

    /// <summary>A skill's name, by skills.2da's row.</summary>
    public static string SkillName(GameData data, int skill, string fallback = "")
        => Text(data, "skills", skill, "name", fallback);

    /// <summary>A skill's description, by skills.2da's row.</summary>
    public static string SkillDescription(GameData data, int skill)
        => Text(data, "skills", skill, "description");

    /// <summary>A skill's icon, by skills.2da's row.</summary>
    public static string SkillIcon(GameData data, int skill) => data.Get2DA("skills").GetString(skill, "icon");

    /// <summary>A class's name, by classes.2da's row.</summary>
    public static string ClassName(GameData data, int classId) => Text(data, "classes", classId, "name");
}
