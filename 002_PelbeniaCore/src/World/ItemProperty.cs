/*
 * Holds one item property's values; its upgrade fields default to 255, which
 * ItemObject.IsInstalled treats as having no upgrade, so the property always counts as installed.
 */
using Pelbenia.Core.Game;

namespace Pelbenia.Core.World;

public sealed record ItemProperty(
    int Property, int Subtype, int CostTable, int CostValue, int Param1, int Param1Value)
{
    public bool Useable { get; set; } = true;
    public int UpgradeType { get; init; } = NoPropUpgrade;
    public int PropUpgrade { get; init; } = NoPropUpgrade;

    public const int NoPropUpgrade = 255;
}
