namespace Pelbenia.Core.World;

/// <summary>The result of a quick-slot press: whether it disengaged, its outcome and the message shown.</summary>
public readonly record struct QuickSlotResult(bool Disengaged, QuickSlotOutcome Outcome, int MessageStrRef,
    bool Pending = false);
