namespace Pelbenia.Game.Ui.Components;

/// <summary>Edge state for a steppable number, decided by the consumer from its own
/// domain model.</summary>
/// <param name="CanLower">Whether the number can be lowered.</param>
/// <param name="CanRaise">Whether the number can be raised.</param>
public readonly record struct UiStepperData(bool CanLower, bool CanRaise);
