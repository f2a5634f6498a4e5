namespace Pelbenia.Core.World;

/// <summary>The feat screen as a step, for creation and level-up alike; a level-up may
/// follow it with a bonus pass.</summary>
public sealed class FeatStep : ChainStepState
{
    private readonly LevelUpSession? _session;

    private FeatStep(FeatSelection selection, LevelUpSession? session)
    {
        Selection = selection;
        _session = session;
        // The highlight is set again for every pass, so a bonus pass starts on its own first row.
        HighlightFirst();
    }

    public static FeatStep ForCreation(NewCharacter character)
        => new(new FeatSelection(character, false, null), null);

    public static FeatStep ForLevelUp(LevelUpSession session) => new(session.OpenFeats(), session);

    public FeatSelection Selection { get; }
    public override StepScreenKind Kind => StepScreenKind.Feats;
    public override bool LevelUp => _session != null;

    public bool BonusMode => Selection.BonusMode;
    public string? GroupCaption => Selection.Group?.Caption;

    public override IReadOnlyList<FeatChain> Rows => Selection.Rows;
    public override int Remaining => Selection.Remaining;

    /// <summary>Nothing left to choose — the step may accept straight away.</summary>
    public bool AcceptsAtOnce => Selection.Remaining == 0;

    public IReadOnlyList<int> NewlyGranted => Selection.NewlyGranted;

    /// <summary>The pass that follows this one, once an accept has opened it.</summary>
    public FeatStep? BonusPass { get; private set; }

    public override FeatSlotState State(int id) => Selection.State(id);
    /// <summary>
    /// With no highlight there is nothing to act on, so null is returned and Selection is not
    /// touched.
    /// </summary>
    public override int? Act() => Highlighted < 0 ? null : Selection.Act(Highlighted);
    public override IReadOnlyList<int> Recommend() => Selection.Recommend();

    public override ChainAcceptResult Accept()
    {
        // The refusal is recorded before anything else, so a refused accept neither opens a bonus
        // pass nor closes the session.
        LastRefusal = Selection.Accept();
        if (LastRefusal.HasValue) return ChainAcceptResult.Refused;
        var next = Selection.NextPass();
        if (next != null)
        {
            // A bonus pass keeps the same session, so the session is told it was accepted only
            // once, after the last pass.
            BonusPass = new FeatStep(next, _session);
            return ChainAcceptResult.BonusPass;
        }
        // Creation has no session, so its last pass ends here without telling anything.
        _session?.Accepted();
        return ChainAcceptResult.Done;
    }
}
