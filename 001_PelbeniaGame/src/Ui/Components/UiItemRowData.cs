using Godot;
using System.Collections.Generic;

namespace Pelbenia.Game.Ui.Components;

/// <summary>One row on a booklet item page: icon, name, optional
/// trailing detail such as stock, cost or a classification. The row component
/// draws from this data; it decides nothing about item state, stock levels, or money.
/// Records compare by value, so publishing an identical record again is equal to the
/// previous one.</summary>
/// <param name="Icon">The row's icon texture.</param>
/// <param name="Name">The item name.</param>
/// <param name="Detail">Optional trailing detail (stock / cost /
/// classification); empty when absent.</param>
/// <param name="State">The row's display state, default <see cref="UiItemRowState.Rest"/>.</param>
/// <param name="Count">The count shown for the row, default 1.</param>
/// <param name="Value">Trailing value; empty when absent.</param>
/// <param name="Chain">Optional chain shown in the row (default <see langword="null"/>).</param>
/// <param name="Stepper">Optional number-stepper edge state
/// (<see cref="UiStepperData"/>, default <see langword="null"/>).</param>
/// <param name="RestText">Explicit Name/Detail color override (default
/// <see cref="UiColorRole.None"/> = no override).</param>
/// <param name="IconTint">Optional icon color override (default
/// <see cref="UiColorRole.None"/> = no override).</param>
/// <param name="Lines">Optional additional lines shown under the row
/// (default <see langword="null"/>).</param>
/// <param name="Heading">Marks the row as a section heading rather than an item row.</param>
public sealed record UiItemRowData(
    Texture2D Icon,
    string Name,
    string Detail = "",
    UiItemRowState State = UiItemRowState.Rest,
    int Count = 1,
    string Value = "",
    UiChainData? Chain = null,
    UiStepperData? Stepper = null,
    UiColorRole RestText = UiColorRole.None,
    UiColorRole IconTint = UiColorRole.None,
    IReadOnlyList<string>? Lines = null,
    bool Heading = false);
