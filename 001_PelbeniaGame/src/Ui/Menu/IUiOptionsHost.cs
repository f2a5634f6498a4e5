using System.Collections.Generic;
using Pelbenia.Core.Input;
using Pelbenia.Game.Gui;
using Pelbenia.Game.Gui.Prompts;
using Pelbenia.Game.Ui.Components;

namespace Pelbenia.Game.Ui.Menu;

/// <summary>
/// The window the <see cref="UiOptionsScreen"/> opens in: the in-game menu or the title. In game it also
/// carries the hub's load, save, exit and report entries; at the title those do nothing.
/// </summary>
internal interface IUiOptionsHost
{
    PromptGlyphs? Glyphs { get; }
    UiRoot? Root { get; }
    ConfirmDialog? Confirm { get; }

    /// <summary>Whether the options are open over a running game (the hub's entries apply).</summary>
    bool InGame { get; }

    void SetHeader(string title);
    void SetPrompts(IReadOnlyList<Prompt> prompts);

    void LoadGame();
    void SaveGame();
    void ExitGame();
    void ReportProblem();
}
