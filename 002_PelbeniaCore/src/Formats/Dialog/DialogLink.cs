using System.Runtime.CompilerServices;

namespace Pelbenia.Core.Formats.Dialog;

/// <summary>A node a line points at, with the gate deciding whether it is offered.</summary>
/// <remarks>
/// K1 carries one gate per link: Active plus its five Param values and ParamStrA. K2 adds a second gate,
/// Active2 with its Param values and ParamStrB, the Not and Not2 flags, and a Logic flag that says whether
/// the pair is joined by AND or by OR.
/// </remarks>
public sealed record DialogLink(
    int Index,
    DialogScript Condition,
    bool Not,
    DialogScript Condition2,
    bool Not2,
    bool LogicOr,
    bool IsChild,
    bool DisplayInactive = false)
{
    /// <summary>
    /// Whether the link is offered, with the gate resolved through the engine's condition evaluator.
    /// </summary>
    /// <remarks>
    /// An empty gate passes.
    /// </remarks>
    public bool Passes(Func<DialogScript, bool, bool> check)
    {
        // With no first gate the second alone decides, and when both are empty the link is always
        // offered.
        if (!Condition.IsSet)
        {
            return !Condition2.IsSet || check(Condition2, Not2);
        }

        bool first = check(Condition, Not);
        if (!Condition2.IsSet)
        {
            return first;
        }

        bool second = check(Condition2, Not2);
        // Non-short-circuit operators, but both checks have already run above, so a condition
        // script with side effects is called for both gates whatever Logic says.
        return LogicOr ? first | second : first & second;
    }
}
