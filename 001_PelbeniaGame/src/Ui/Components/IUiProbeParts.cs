using Godot;

namespace Pelbenia.Game.Ui.Components;

/// <summary>
/// A control whose parts (a row's slots, a bar's hints, a keyboard's keys) can be found by kind and index, so a
/// probe can reach inside it. <see cref="ProbeParts"/> lists them the way <see cref="UiProbeParts.Range"/> writes
/// them; empty when there are none.
/// </summary>
public interface IUiProbeParts
{
    string ProbeParts { get; }

    /// <summary>The control holding the part and the part's rect in that control's space, or null when it isn't shown.</summary>
    (Control, Rect2)? ProbePart(string kind, int index);
}
