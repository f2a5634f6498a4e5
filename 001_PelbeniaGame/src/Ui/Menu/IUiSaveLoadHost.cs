using System.Collections.Generic;
using Pelbenia.Core.Input;
using Pelbenia.Game.Gui;
using Pelbenia.Game.Gui.Prompts;
using Pelbenia.Game.Ui.Components;

namespace Pelbenia.Game.Ui.Menu;

/// <summary>
/// The window the <see cref="UiSaveLoadScreen"/> overlay opens in: its glyphs, confirmation box, header,
/// prompt bar, and the word that the screen closed.
/// </summary>
internal interface IUiSaveLoadHost
{
    PromptGlyphs? Glyphs { get; }
    ConfirmDialog? Confirm { get; }
    UiPromptBar? PromptBar { get; }

    void SetHeader(string title);
    void SetPrompts(IReadOnlyList<Prompt> prompts);

    /// <summary>The screen has closed; the host takes its header and prompts back.</summary>
    void Closed();
}
