namespace Pelbenia.Core.World.Pazaak;

/// <summary>The four fixed TLK rows the module's JRLs print, the Quest Notification block's rows.</summary>
public enum PazaakPrompt
{
    /// <summary>
    /// The nonzero values are TLK row ids, not a sequence, so they must stay exactly as they are.
    /// </summary>
    None = 0,

    /// <summary>player.jrl 0:42424, HandleCancelPazaakResult.</summary>
    Quit = 42424,

    /// <summary>player.jrl 0:42425, HandleQuitPazaakResult.</summary>
    Forfeit = 42425,

    /// <summary>trigengine: "Do you want to play this card?".</summary>
    ConfirmSideDeck = 32322,

    /// <summary>creaturedialog 0:38630, a refused call.</summary>
    NeedTenCards = 38630,
}
