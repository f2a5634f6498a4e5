namespace Pelbenia.Core.World;

/// <summary>
/// Shared state for the chain screens (feats and powers): rows of chains, a highlighted
/// entry, navigation between entries, and the last refusal from accepting.
/// </summary>
public abstract class ChainStepState : StepScreenState
{
    public abstract IReadOnlyList<FeatChain> Rows { get; }
    public abstract int Remaining { get; }
    public abstract FeatSlotState State(int id);
    public abstract int? Act();
    public abstract IReadOnlyList<int> Recommend();
    public abstract ChainAcceptResult Accept();

    /// <summary>
    /// Position of the highlighted id within Rows, as located by ChainNavigation.
    /// </summary>
    public (int, int)? HighlightedAt => ChainNavigation.Find(Rows, Highlighted);

    /// <summary>
    /// Chosen, known and granted entries show a remove label; available and unavailable ones do
    /// not.
    /// </summary>
    public bool RemoveLabel(int id)
        => State(id) is FeatSlotState.Chosen or FeatSlotState.Known or FeatSlotState.Granted;

    public bool SelectLit(int id)
        => State(id) is FeatSlotState.Available or FeatSlotState.Chosen;

    public int? LastRefusal { get; protected set; }

    public bool Navigate(ChainStep step)
    {
        // On a failed step the highlight stays where it was.
        if (!ChainNavigation.Step(Rows, Highlighted, step, out var next, out _))
            return false;
        Highlighted = next;
        return true;
    }

    /// <summary>
    /// Skips captioned rows. With no uncaptioned row the highlight is -1, and Act then returns
    /// null.
    /// </summary>
    protected void HighlightFirst()
        => Highlighted = Rows.FirstOrDefault(r => r.Caption is null)?.Root ?? -1;

    public int Highlighted { get; set; } = -1;
}
