/*
 * Holds one item property for scenario serialization and converts it to and from ItemProperty. Of
 * stores Useable, UpgradeType and PropUpgrade as null when they hold their defaults (true, 255,
 * 255), and ToProperty puts those defaults back for null, so a round trip keeps the original
 * values.
 */
using Pelbenia.Core.Formats.Gff;

namespace Pelbenia.Core.World;

/// <summary>An <see cref="ItemProperty"/> in data-layout shape; see <see cref="ScenarioItem"/>.</summary>
public sealed class ScenarioItemProperty
{
    public int Property { get; set; }
    public int Subtype { get; set; }
    public int CostTable { get; set; }
    public int CostValue { get; set; }
    public int Param1 { get; set; }
    public int Param1Value { get; set; }
    /// <summary>Null when true, the default.</summary>
    public bool? Useable { get; set; }
    /// <summary>Null when 255, the default.</summary>
    public int? UpgradeType { get; set; }
    /// <summary>Null when 255, the default.</summary>
    public int? PropUpgrade { get; set; }

    public ItemProperty ToProperty() => new(Property, Subtype, CostTable, CostValue, Param1, Param1Value) {
        Useable = Useable ?? true,
        UpgradeType = UpgradeType ?? 255,
        PropUpgrade = PropUpgrade ?? 255,
    };

    /// <summary>
    /// Only these three members drop their defaults; the six numeric members are always written,
    /// even when zero.
    /// </summary>
    public static ScenarioItemProperty Of(ItemProperty p) => new() {
        Property = p.Property,
        Subtype = p.Subtype,
        CostTable = p.CostTable,
        CostValue = p.CostValue,
        Param1 = p.Param1,
        Param1Value = p.Param1Value,
        Useable = p.Useable ? null : false,
        UpgradeType = p.UpgradeType == 255 ? null : p.UpgradeType,
        PropUpgrade = p.PropUpgrade == 255 ? null : p.PropUpgrade,
    };
}
