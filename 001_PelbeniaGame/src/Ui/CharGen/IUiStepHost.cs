using System.Collections.Generic;
using Pelbenia.Core.Game;
using Pelbenia.Core.Input;
using Pelbenia.Game.Gui;
using Pelbenia.Game.Gui.CharGen;
using Pelbenia.Game.Gui.Prompts;
using Godot;

namespace Pelbenia.Game.Ui.CharGen;

/// The window a <see cref="UiStepScreen"/> runs in (character creation or level-up): the game
/// data and popups the steps use, and the header and prompt bar they write to.
internal interface IUiStepHost
{
    GameData Data { get; }
    GuiResources Gui { get; }
    PromptGlyphs Glyphs { get; }
    ConfirmDialog Confirm { get; }
    SkillInfoPopup SkillInfo { get; }
    IStepTutorials Tutorials { get; }

    /// A control floating over the content well that the screen keeps clear of, or null.
    Control? ContentObstacle { get; }

    void SetHeader(string title);
    void SetPrompts(IReadOnlyList<Prompt> prompts);
}
