/*
 * Loads upgrade and crystal rows from a game's 2DA tables and caches one loaded set per GameData
 * instance, reached through Of. A fixed 16-entry table gives each slot's upgrade type, empty icon
 * and name string for four categories of four slots. Small records describe upgrade sources, slot
 * previews and crystal choices.
 */
using System.Runtime.CompilerServices;
using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Game;

namespace Pelbenia.Core.World;

public sealed record UpgradeSlotDef(int UpgradeType, string EmptyIcon, int NameStrRef);

public sealed record UpgradeRow(int Row, string Template, int UpgradeType);

public sealed record CrystalRow(
    int Row,
    string Label,
    string Template,
    string ShortSaber,
    string LongSaber,
    string DoubleSaber)
{
    /// <summary>
    /// Only item types 39, 40 and 41 pick a model variant; any other type gives null.
    /// </summary>
    public string? SaberFor(int itemType) => itemType switch
    {
        39 => DoubleSaber,
        40 => ShortSaber,
        41 => LongSaber,
        _ => null
    };
}

public sealed class UpgradeTables
{
    /// <summary>
    /// Indexed as (category - 1) * 4 + slot, so category 3, slot 1 gives index 9, type 2
    /// "i_durasteel". Entries with type -1 mark unused slots.
    /// </summary>
    public static readonly UpgradeSlotDef[] Slots =
    {
        new(0, "i_powerc", 36977), new(-1, "i_colorc", 36978),
        new(0, "i_powerc", 36977), new(-1, "", 0),
        new(4, "i_scope", 32487), new(5, "i_energy", 32488),
        new(6, "i_beam", 32489), new(7, "i_hair", 32490),
        new(1, "i_vcell", 32493), new(2, "i_durasteel", 32494),
        new(3, "i_imp_eng", 32495), new(-1, "", 0),
        new(-1, "", 0), new(8, "i_armorrein", 32491),
        new(9, "i_armorrein", 32492), new(-1, "", 0)
    };

    /// <summary>
    /// Weak keys let a cached instance be collected together with its GameData.
    /// </summary>
    private static readonly ConditionalWeakTable<GameData, UpgradeTables> Cache = new();

    public IReadOnlyList<UpgradeRow> Upgrades { get; }
    public IReadOnlyList<CrystalRow> Crystals { get; }

    private UpgradeTables(GameData data)
    {
        var ups = data.TryGet2DA("upgrade");
        var upgrades = new List<UpgradeRow>();
        // When the table is missing, ups is null, the lifted comparison is false and the list
        // stays empty.
        for (var i = 0; i < ups?.RowCount; i++)
            upgrades.Add(new UpgradeRow(i, ups.GetString(i, "template") ?? "", ups.GetInt(i, "upgradetype") ?? -1));
        Upgrades = upgrades;

        var ucs = data.TryGet2DA("upcrystals");
        var crystals = new List<CrystalRow>();
        for (var i = 0; i < ucs?.RowCount; i++)
            crystals.Add(new CrystalRow(
                i,
                ucs.GetString(i, "label") ?? "",
                ucs.GetString(i, "template") ?? "",
                ucs.GetString(i, "shortmdlvar"),
                ucs.GetString(i, "longmdlvar"),
                ucs.GetString(i, "doublemdlvar")));
        Crystals = crystals;
    }

    public static UpgradeTables Of(GameData data) => Cache.GetValue(data, static d => new UpgradeTables(d));

    public static UpgradeSlotDef Slot(UpgradeCategory category, int slot)
    {
        // Out-of-range input yields an empty definition with type -1 instead of throwing.
        if ((int)category is < 1 or > 4
            || slot is < 0 or >= 4)
            return new UpgradeSlotDef(-1, "", 0);
        return Slots[((int)category - 1) * 4 + slot];
    }
}

public sealed record UpgradeSource(ItemObject Item, CreatureObject? Owner, int Slot)
{
    /// <summary>
    /// An upgrade counts as equipped exactly when it has an owning creature.
    /// </summary>
    public bool Equipped => Owner is not null;
}

public sealed record UpgradeSlotPreview(
    int Slot, UpgradeSlotDef Def, int Row, string? Template, string? Icon, string? Name)
{
    /// <summary>
    /// A slot counts as filled only when a template is present, whatever the icon or name.
    /// </summary>
    public bool Filled => Template is not null;
}

public sealed record CrystalChoice(ItemObject Item, int Row, bool Current);
