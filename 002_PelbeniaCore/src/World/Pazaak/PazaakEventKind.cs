namespace Pelbenia.Core.World.Pazaak;

/// <summary>
/// One presentation event.  The game interleaves these inside a coroutine: message pumping, sound plays and
/// model-switch posts each yield or restart it, so Time means point within the current step rather than evidence
/// of a delay in between.
/// </summary>
public enum PazaakEventKind
{
    /// <summary>A Sound2DGUI command queueing a cue, fired or defeat.</summary>
    GuiSound,

    /// <summary>The sound-object add, the cards-flutter loop.</summary>
    Sound,

    /// <summary>m_iCurrentStage, off SWM_NEAR_END.</summary>
    StageChanged,

    /// <summary>g_nLastCardPlayed and the model switch it posts; ConfigurePlayerCard's set-up half.</summary>
    CardPlaced,

    /// <summary>
    /// The observer bitmask HandScoreUpdate serialises, both hands' titles or one card swapped off RefreshOff.
    /// </summary>
    HandChanged,

    /// <summary>Flash_Timer spinning the turn readout's alpha for this side.</summary>
    Flash,

    /// <summary>The turn readout's own label.</summary>
    TurnLabel,

    /// <summary>RecordResult's confirm box, its caption already folded into .gui.</summary>
    ResultBox,

    /// <summary>The same box destroyed: the OK or the round-trip timeout.</summary>
    ResultBoxClosed,

    /// <summary>StartNewSet's board read.</summary>
    SetStarted,

    /// <summary>
    /// A live InputMove test and nothing else: the game reads ExecuteCommands() at the same points, without
    /// queueing a thic.wav per empty poll.
    /// </summary>
    AwaitingPlayer,

    /// <summary>DismissStageOneBox's box, the back-row capture forced visible and the board locked first.</summary>
    TutorialBox,
    /// <summary>
    /// Pairs with TutorialBox: closes the box it opened.
    /// </summary>
    TutorialClosed,

    /// <summary>ResefreshSideDecks rebuilding a row or one card already on view.</summary>
    SideDeckChanged,

    /// <summary>The two Pazaak-module JRLs' serialised messages.</summary>
    Prompt,

    /// <summary>End of match placed, at the line that also hides the controls modal.</summary>
    PromptClosed,

    /// <summary>
    /// The coroutine finished.  PazaakResult fires the quest hook from inside (NWScriptEnvironment::ExecuteCommand),
    /// so it lands on this time.
    /// </summary>
    Ended,

    /// <summary>ReplaceVisualWithCard rebuilding one conveyor-belt slot's model reference.</summary>
    BoardCardChanged,
}
