using System;

namespace Pelbenia.Game.Gui.CharGen;

/// <summary>
/// The tutorial popups a creation or level-up step shows over its screen.
/// </summary>
public interface IStepTutorials
{
    /// <summary>Whether a popup is on screen now.</summary>
    bool IsShowing { get; }

    /// <summary>
    /// Shows the tutorial row when it may show; <paramref name="closed"/> runs once it is closed, or at once
    /// when it doesn't show.
    /// </summary>
    void Show(int row, Action closed = null);

    /// <summary>Closes the popup on screen; returns whether there was one.</summary>
    bool Dismiss();
}
