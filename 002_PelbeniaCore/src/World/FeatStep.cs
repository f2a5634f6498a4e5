/*
 * Puts a FeatSelection behind the shared chain-screen interface. Creation builds the selection
 * from the character and has no session, while level-up opens it from the session. Accept runs as
 * a chain: a refusal stops it, another pass from the selection becomes a new FeatStep, and only
 * the last pass tells the session it was accepted.
 */
namespace Pelbenia.Core.World;

/// <summary>
/// The feat chain screen for character creation and level-up. Accepting may reveal a bonus pass.
/// </summary>
public sealed class FeatStep : ChainStepState
{
    private readonly LevelUpSession? _session;

    /// <summary>
    /// Selection has to be set before HighlightFirst, because HighlightFirst reads Rows, which goes
    /// through Selection.
    /// </summary>
    private FeatStep(FeatSelection selection, LevelUpSession? session)
    {
        Selection = selection;
        _session = session;
        HighlightFirst();
    }

    /// <summary>
    /// With a null session, LevelUp is false and Accept never calls back into a session.
    /// </summary>
    public static FeatStep ForCreation(NewCharacter character)
        => new(new(character, false, null), null);

    public static FeatStep ForLevelUp(LevelUpSession session)
        => new(session.OpenFeats(), session);

    public FeatSelection Selection { get; }
    public override StepScreenKind Kind => StepScreenKind.Feats;
    public override bool LevelUp => _session is not null;
    public bool BonusMode => Selection.BonusMode;
    public string? GroupCaption => Selection.Group?.Caption;
    public override IReadOnlyList<FeatChain> Rows => Selection.Rows;
    public override int Remaining => Selection.Remaining;

    /// <summary>
    /// Paths that require no further decision accept at once.
    /// </summary>
    public bool AcceptsAtOnce => Selection.Remaining == 0;

    public IReadOnlyList<int> NewlyGranted => Selection.NewlyGranted;
    public FeatStep? BonusPass { get; private set; }

    public override FeatSlotState State(int id) => Selection.State(id);

    public override int? Act()
        => Highlighted >= 0 ? Selection.Act(Highlighted) : null;

    public override IReadOnlyList<int> Recommend() => Selection.Recommend();

    public override ChainAcceptResult Accept()
    {
        // LastRefusal is replaced on every call, so a successful accept clears an earlier refusal.
        LastRefusal = Selection.Accept();
        if (LastRefusal is not null)
            return ChainAcceptResult.Refused;
        var next = Selection.NextPass();
        if (next is not null)
        {
            // The bonus pass gets the same session, so session.Accepted only runs from the final
            // pass's Accept.
            BonusPass = new(next, _session);
            return ChainAcceptResult.BonusPass;
        }
        _session?.Accepted();
        return ChainAcceptResult.Done;
    }
}
