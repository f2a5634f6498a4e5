using System.Linq;

namespace Pelbenia.Core.World;

/// <summary>A step laid out as chains of slots — the feats and the powers share the
/// highlight, the navigation and the slot labels.</summary>
public abstract class ChainStepState : StepScreenState
{
    public abstract IReadOnlyList<FeatChain> Rows { get; }
    public abstract int Remaining { get; }
    public abstract FeatSlotState State(int id);
    public abstract int? Act();
    public abstract IReadOnlyList<int> Recommend();
    public abstract ChainAcceptResult Accept();

    /// <summary>Where the highlighted slot sits in the rows, if anywhere.</summary>
    public (int, int)? HighlightedAt => ChainNavigation.Find(Rows, Highlighted);

    /// <summary>Whether the slot's action reads as a removal.</summary>
    public bool RemoveLabel(int id)
        => State(id) is FeatSlotState.Chosen or FeatSlotState.Granted or FeatSlotState.Known;

    /// <summary>Whether the select key is lit for the slot.</summary>
    public bool SelectLit(int id)
        => State(id) is FeatSlotState.Available or FeatSlotState.Chosen;

    /// <summary>What the last accept held back; null when it went through.</summary>
    public int? LastRefusal { get; protected set; }

    public bool Navigate(ChainStep step)
    {
        // When the step cannot move, for example at the edge of a row, the highlight stays put and
        // the caller is told so.
        if (!ChainNavigation.Step(Rows, Highlighted, step, out int id, out _)) return false;
        Highlighted = id;
        return true;
    }

    /// <summary>The first uncaptioned row's root, or nothing.</summary>
    protected void HighlightFirst()
    {
        // Captioned rows are skipped, so the highlight starts on a selectable chain; with no such
        // row it falls back to -1.
        Highlighted = Rows.FirstOrDefault(r => r.Caption == null)?.Root ?? -1;
    }

    /// <summary>
    /// A value of -1 means nothing is highlighted, and Act then does nothing.
    /// </summary>
    public int Highlighted { get; set; } = -1;
}
