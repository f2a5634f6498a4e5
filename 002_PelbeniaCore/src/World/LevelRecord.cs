/*
 * Holds what one level-up gave a creature: class, hit and force dice, an optional ability
 * increase, skill points, eight skill ranks, feats and powers. Read and Write convert it to and
 * from a GFF struct, narrowing numbers into byte or word fields. Clone gives an independent copy.
 */
namespace Pelbenia.Core.World;

using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Game;

public sealed class LevelRecord
{
    /// <summary>
    /// Fixed at eight entries, and Read fills at most the first eight list items.
    /// </summary>
    public int[] SkillRanks { get; set; } = new int[8];

    public List<int> Feats { get; set; } = new();

    public List<int> Powers { get; set; } = new();

    public List<int> RemovedPowers { get; set; } = new();

    public int Class { get; set; }

    public int HitDie { get; set; }

    public int ForceDie { get; set; }

    public Ability? IncreasedAbility { get; set; }

    public int SkillPoints { get; set; }

    public static LevelRecord ForClass(GameData data, int classId)
    {
        return new LevelRecord
        {
            Class = classId,
            HitDie = LevelRules.HitDie(data, classId),
            ForceDie = LevelRules.ForceDie(data, classId),
        };
    }

    /// <summary>
    /// In TSL the creation level has its force die cleared to 0.
    /// </summary>
    public static LevelRecord ForCreation(GameData data, int classId)
    {
        LevelRecord record = ForClass(data, classId);
        if (data.IsTsl)
        {
            record.ForceDie = 0;
        }

        return record;
    }

    /// <summary>
    /// Copies the array and the lists, so editing the clone leaves this record unchanged.
    /// </summary>
    public LevelRecord Clone()
    {
        return new LevelRecord
        {
            Class = Class,
            HitDie = HitDie,
            ForceDie = ForceDie,
            IncreasedAbility = IncreasedAbility,
            SkillRanks = (int[])SkillRanks.Clone(),
            SkillPoints = SkillPoints,
            Feats = new List<int>(Feats),
            Powers = new List<int>(Powers),
            RemovedPowers = new List<int>(RemovedPowers),
        };
    }

    public static LevelRecord Read(GffStruct entry)
    {
        LevelRecord record = new()
        {
            Class = entry.GetInt("LvlStatClass", 0),
            HitDie = entry.GetInt("LvlStatHitDie", 0),
            ForceDie = entry.GetInt("LvlStatForce", 0),
            SkillPoints = entry.GetInt("SkillPoints", 0),
            Feats = entry.GetList("FeatList").Select(f => f.GetInt("Feat", 0)).ToList(),
            Powers = entry.GetList("KnownList0").Select(s => s.GetInt("Spell", 0)).ToList(),
        };
        if (entry.Contains("LvlStatAbility"))
        {
            int ability = entry.GetInt("LvlStatAbility", 0);
            // Values outside 0..5 leave IncreasedAbility null.
            if (ability >= 0 && ability <= 5)
            {
                record.IncreasedAbility = (Ability)ability;
            }
        }

        GffList skills = entry.GetList("SkillList");
        for (int skill = 0; skill < Math.Min(skills.Count, 8); skill++)
        {
            // Each rank is read as a signed byte, so a stored 255 comes back as -1, matching the
            // sbyte cast in Write.
            record.SkillRanks[skill] = (sbyte)skills[skill].GetInt("Rank", 0);
        }

        return record;
    }

    public GffStruct Write()
    {
        GffStruct entry = new();
        if (IncreasedAbility is Ability target)
        {
            entry.Set("LvlStatAbility", GffFieldType.Byte, (byte)target);
        }

        entry
            .Set("LvlStatHitDie", GffFieldType.Byte, (byte)HitDie)
            .Set("LvlStatForce", GffFieldType.Byte, (byte)ForceDie)
            .Set("LvlStatClass", GffFieldType.Byte, (byte)Class);
        // KnownList0 is written only when the record has powers.
        if (Powers.Count > 0)
        {
            entry.Set(
                "KnownList0",
                GffFieldType.List,
                new GffList(Powers.Select(p => new GffStruct().Set("Spell", GffFieldType.Word, (ushort)p))));
        }

        // Negative skill points are stored as 0.
        entry.Set("SkillPoints", GffFieldType.Word, (ushort)Math.Max(0, SkillPoints));
        // Ranks are clamped to -128..127 and stored as the byte of their signed value, so -1
        // becomes 255.
        entry.Set(
            "SkillList",
            GffFieldType.List,
            new GffList(SkillRanks.Select(r => new GffStruct().Set("Rank", GffFieldType.Byte, (byte)(sbyte)Math.Clamp(r, -128, 127)))));
        entry.Set(
            "FeatList",
            GffFieldType.List,
            new GffList(Feats.Select(f => new GffStruct().Set("Feat", GffFieldType.Word, (ushort)f))));
        return entry;
    }
}
