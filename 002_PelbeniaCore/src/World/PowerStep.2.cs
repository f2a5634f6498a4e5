namespace Pelbenia.Core.World;

/// <summary>The new powers the level-up offers (LevelUpPowersViewModel) — a selection
/// over the companion's own 2da, arranged as the preview and the accept arrange it. Its
/// rules, such as they are, are the powers step's own (INV-WIZARD-STEP-FILE-IS-A-STEP),
/// so the screen renders the slot records the step publishes and nothing of its rules.</summary>
public sealed class PowerStep : ChainStepState
{
    private readonly IReadOnlyList<FeatChain> _rows;
    private PowerStep(PowerSelection selection)
    {
        Selection = selection;
        // The power rows are copied into feat chains once, so the shared navigation and labels
        // work on powers unchanged.
        _rows = [.. selection.Rows.Select(r => new FeatChain(r.First, r.Second, r.Third))];
        HighlightFirst();
    }

    public static PowerStep ForLevelUp(LevelUpSession session) => new(session.OpenPowers());

    public PowerSelection Selection { get; }
    public override StepScreenKind Kind => StepScreenKind.Powers;
    public override bool LevelUp => true;

    public override IReadOnlyList<FeatChain> Rows => _rows;
    public override int Remaining => Selection.Remaining;
    /// <summary>
    /// Any power state without a feat counterpart is shown as unavailable.
    /// </summary>
    public override FeatSlotState State(int id) => Selection.State(id) switch
    {
        PowerSlotState.Known => FeatSlotState.Known,
        PowerSlotState.Chosen => FeatSlotState.Chosen,
        PowerSlotState.Available => FeatSlotState.Available,
        PowerSlotState.Granted => FeatSlotState.Granted,
        _ => FeatSlotState.Unavailable,
    };
    public IReadOnlyList<int> NewlyGranted => Selection.NewlyGranted;
    public override int? Act() => Highlighted < 0 ? null : Selection.Act(Highlighted);
    public override IReadOnlyList<int> Recommend() => Selection.Recommend();

    public override ChainAcceptResult Accept()
    {
        LastRefusal = Selection.Accept();
        // Powers have no bonus pass, so an accept either refuses or ends the step.
        return LastRefusal.HasValue ? ChainAcceptResult.Refused : ChainAcceptResult.Done;
    }
}
