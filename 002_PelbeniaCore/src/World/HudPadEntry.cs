namespace Pelbenia.Core.World;

/// <summary>
/// One entry of the arrow pad: where it comes from, its box and index, the default action it
/// stands for, its role and the key it is remembered by.
/// </summary>
public readonly record struct HudPadEntry(
    HudPadSource Source, int Box, int Index,
    DefaultActionKind? Default, HudTargetRole Role, object Key);
