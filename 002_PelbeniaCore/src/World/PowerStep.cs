/*
 * Fits a PowerSelection to the shared chain screen for level-up. Its rows are copied into
 * FeatChain form once, and its power states are mapped onto feat display states. Unlike feats,
 * Accept gives either Done or Refused.
 */
namespace Pelbenia.Core.World;

/// <summary>
/// The power screen offered at level-up. Display states are adapted here from the
/// owned power engine; row rules stay in <see cref="PowerSelection"/>.
/// </summary>
public sealed class PowerStep : ChainStepState
{
    private readonly IReadOnlyList<FeatChain> _rows;

    private PowerStep(PowerSelection selection)
    {
        Selection = selection;
        // Rows is built once here and the same list is returned on every call. It has to exist
        // before HighlightFirst runs, because HighlightFirst reads Rows.
        _rows = selection.Rows.Select(r => new FeatChain(r.First, r.Second, r.Third)).ToList();
        HighlightFirst();
    }

    public static PowerStep ForLevelUp(LevelUpSession session)
        => new(session.OpenPowers());

    public PowerSelection Selection { get; }
    public override StepScreenKind Kind => StepScreenKind.Powers;
    public override bool LevelUp => true;
    public override IReadOnlyList<FeatChain> Rows => _rows;
    public override int Remaining => Selection.Remaining;

    /// <summary>
    /// Any power state not listed here is shown as Unavailable.
    /// </summary>
    public override FeatSlotState State(int id) => Selection.State(id) switch
    {
        PowerSlotState.Known => FeatSlotState.Known,
        PowerSlotState.Chosen => FeatSlotState.Chosen,
        PowerSlotState.Available => FeatSlotState.Available,
        PowerSlotState.Granted => FeatSlotState.Granted,
        _ => FeatSlotState.Unavailable
    };

    public IReadOnlyList<int> NewlyGranted => Selection.NewlyGranted;

    public override int? Act()
        => Highlighted >= 0 ? Selection.Act(Highlighted) : null;

    public override IReadOnlyList<int> Recommend() => Selection.Recommend();

    /// <summary>
    /// A refusal is kept in LastRefusal. There is no bonus pass, and nothing is sent back to the
    /// session.
    /// </summary>
    public override ChainAcceptResult Accept()
    {
        LastRefusal = Selection.Accept();
        return LastRefusal is null ? ChainAcceptResult.Done : ChainAcceptResult.Refused;
    }
}
