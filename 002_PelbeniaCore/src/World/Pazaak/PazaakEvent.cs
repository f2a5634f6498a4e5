namespace Pelbenia.Core.World.Pazaak;

/// <summary>
/// The kinds of events a Pazaak game reports to its presentation layer.
/// </summary>
public enum PazaakEventKind
{
    GuiSound,
    Sound,
    StageChanged,
    CardPlaced,
    HandChanged,
    Flash,
    TurnLabel,
    ResultBox,
    ResultBoxClosed,
    SetStarted,
    AwaitingPlayer,
    TutorialBox,
    TutorialClosed,
    SideDeckChanged,
    Prompt,
    PromptClosed,
    Ended,
    BoardCardChanged,
}

/// <summary>
/// Each member has an explicit value; only None is zero, so a default prompt equals None.
/// </summary>
public enum PazaakPrompt
{
    None,

    Quit = 42424,

    Forfeit = 42425,

    ConfirmSideDeck = 32322,

    NeedTenCards = 38630,
}
