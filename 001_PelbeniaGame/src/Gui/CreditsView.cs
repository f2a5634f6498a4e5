using System.Collections.Generic;
using Pelbenia.Core.World;
using Godot;

namespace Pelbenia.Game.Gui;

/// <summary>
/// The credits' skin: layout, typography and the scroll's timing behind one contract. The sequence
/// around it (entries, music, input dispatch, the world underneath) is indifferent to who is drawing;
/// `PelbeniaUi` picks the implementation.
/// </summary>
public abstract partial class CreditsView : Control
{
    /// <summary>Set once the viewer asks to leave; the sequence closes on it.</summary>
    public bool SkipRequested { get; protected set; }

    /// <summary>Whether the exit leaves the screen black behind it.</summary>
    public bool HoldBlackAfterClose { get; set; } = true;

    /// <summary>The scroll is done. Any music tail in excess of the scroll is the sequence's
    /// business, not the view's.</summary>
    public abstract bool AtEnd { get; }

    /// <summary>
    /// Called once, after the view is in the tree and before any Advance or Input.
    /// </summary>
    public abstract void Begin(GuiResources gui, CreditsRequest request, IReadOnlyList<string> entries);
    /// <summary>
    /// Not called while the world underneath is paused, so timing must come from this delta alone.
    /// </summary>
    public abstract void Advance(float dt);

    /// <summary>True when the view wants to outlive the close to play an exit out, freeing itself when
    /// it finishes. A view with no exit to play returns false and is freed at once.</summary>
    public virtual bool BeginClosing() => false;

    /// <summary>
    /// Receives every event the screen does not pass through, already marked handled.
    /// </summary>
    public abstract void Input(InputEvent e);

    public abstract string Describe();
}
