namespace Pelbenia.Core.World;

using static CharacterScreenRules;

/// <summary>
/// A power's cost: the base cost, the adjustment on top of it and the side
/// the adjustment is labelled with.
/// </summary>
public readonly record struct PowerCostInfo(int BaseCost, int Adjustment,
    int? SideStrRef, bool TslColors = false)
{
    /// <summary>What every cast pays.</summary>
    public int CostPerUse => BaseCost + Adjustment;

    /// <summary>
    ///     The adjustment with its sign, coloured by its direction; TSL uses
    ///     its own colours.
    /// </summary>
    public StatText AdjustmentText => new(Signed(Adjustment),
        Adjustment < 0 ? TslColors ? StatColor.Dim : StatColor.Red
        : Adjustment > 0 ? StatColor.Blue
        : TslColors ? StatColor.DimGreen : StatColor.Default);

    /// <summary>
    ///     The adjustment's caption, led by its side's name when the adjustment
    ///     is not zero and a side is known.
    /// </summary>
    public string Label(Func<int, string> text) =>
        Adjustment == 0 || SideStrRef is not int side
            ? text(AbilitiesTabRules.AdjustmentStrRef)
            : text(side) + " " + text(AbilitiesTabRules.AdjustmentStrRef);
}
