using System;

namespace Pelbenia.Game.Gui.Options;

/// <summary>What the save and load flow asks of the panel that shows it.</summary>
public interface ISaveLoadView
{
    /// <summary>Repaints the panel and its rows.</summary>
    void Shown();

    /// <summary>Backs out to whatever opened the panel.</summary>
    void Leave();

    /// <summary>Asks for the new save's name.</summary>
    void AskName();

    /// <summary>Shows a message box; <paramref name="done"/> gets the answer.</summary>
    void Box(string text, bool withCancel, Action<bool>? done);
}
