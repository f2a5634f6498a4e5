/*
 * Tests a pazaak card game at two levels: a PazaakSession driven through its wager, side-deck and
 * table stages, and a bare PazaakGame whose boards are filled by hand. The session tests read two
 * instance lists. `_events` collects every event the session raises, and `_ended` collects every
 * end callback. xUnit builds a new test-class instance per test, so both lists start empty in each
 * test. The game tests place cards directly and ask CheckSet, AutoStandPlayer or DrawMain for the
 * result. The last test moves the deck builder's focus.
 */
using Pelbenia.Core.Game;
using Pelbenia.Core.World;
using Pelbenia.Core.World.Pazaak;
using Xunit;

namespace Pelbenia.Core.Tests.World;

public class PazaakTests
{
    private readonly List<PazaakEvent> _events = [];
    /// <summary>
    /// Each end callback in call order, as whether the player won and what was paid. The forfeit
    /// test reads the entries of both its sessions from this one list.
    /// </summary>
    private readonly List<(bool Win, int Wager)> _ended = [];

    /// <summary>A session over a party that owns six +1 and six -1 cards and has no saved side deck.</summary>
    private PazaakSession Session(int wager)
    {
        var party = new PartyTable();
        // Indexes 0 and 6 each get six owned cards, so AutoFillSideDeck has twelve cards to fill
        // the deck from.
        party.PazaakCards[0] = 6;
        party.PazaakCards[6] = 6;
        // A side deck of all -1 holds no cards, so each session starts with an incomplete deck.
        Array.Fill(party.SideDeck, -1);
        // The end callback appends (win, paid) to `_ended`, and `Event` feeds `_events`. The other
        // constructor arguments are the same for every test.
        var session = new PazaakSession(-1, wager, false, 0x7F000001u, null!, party, () => 3, (win, paid) => _ended.Add((win, paid)));
        session.Event += _events.Add;
        return session;
    }

    [Fact]
    public void TheWager_ThenAFullSideDeck_LeadToTheTable()
    {
        PazaakSession session = Session(50);

        Assert.True(session.ConfirmWager());
        Assert.Equal(PazaakStage.SideDeck, session.Stage);
        session.AutoFillSideDeck();
        Assert.True(session.SideDeckComplete);
        // After the deck is filled, PlaySideDeck does not go to the table at once. It raises the
        // ConfirmSideDeck prompt, and only a yes answer moves the stage to Table, carrying the
        // wager of 50 into the game.
        Assert.True(session.PlaySideDeck());
        Assert.Equal(PazaakPrompt.ConfirmSideDeck, session.Prompt);
        Assert.True(session.AnswerPrompt(true));

        Assert.Equal(PazaakStage.Table, session.Stage);
        Assert.Equal(50, session.Game.Wager);
    }

    [Fact]
    public void PlayingAnIncompleteSideDeck_AsksForTenCards_AndStaysAtTheDeck()
    {
        PazaakSession session = Session(0);

        // PlaySideDeck is accepted even without ConfirmWager. With an empty side deck it turns
        // into the NeedTenCards prompt, which is also raised as a Prompt event whose StrRef is the
        // enum value.
        Assert.True(session.PlaySideDeck());
        Assert.Equal(PazaakPrompt.NeedTenCards, session.Prompt);
        Assert.Contains(_events, e => e.Kind == PazaakEventKind.Prompt && e.StrRef == (int)PazaakPrompt.NeedTenCards);
        // Answering only dismisses the prompt, so the stage stays at SideDeck.
        session.AnswerPrompt(true);
        Assert.Equal(PazaakStage.SideDeck, session.Stage);
    }

    [Fact]
    public void QuittingBeforeTheTable_CostsNothing_ButForfeitingAtItPaysTheWager()
    {
        PazaakSession quitter = Session(30);
        // Escaping before the table and confirming ends the session with (false, 0), although the
        // wager is 30.
        quitter.Escape();
        quitter.AnswerPrompt(true);

        PazaakSession forfeiter = Session(30);
        forfeiter.ConfirmWager();
        forfeiter.AutoFillSideDeck();
        forfeiter.PlaySideDeck();
        forfeiter.AnswerPrompt(true);
        // At the table Escape asks Forfeit instead, and confirming that ends with (false, 30).
        forfeiter.Escape();
        Assert.Equal(PazaakPrompt.Forfeit, forfeiter.Prompt);
        forfeiter.AnswerPrompt(true);

        Assert.Equal(new (bool, int)[] { (false, 0), (false, 30) }, _ended);
    }

    [Fact]
    public void StandingAtTheTable_FlashesTheStandButton()
    {
        PazaakSession session = Session(0);
        session.ConfirmWager();
        session.AutoFillSideDeck();
        session.PlaySideDeck();
        session.AnswerPrompt(true);
        // Ticks in 0.1 steps, at most 100 times, until CanEndTurnOrStand is true, so that Stand is
        // only tried once the session allows it.
        for (int n = 0; n < 100 && !session.CanEndTurnOrStand; n++) session.Tick(0.1);

        Assert.True(session.Stand());
        Assert.Contains(_events, e => e.Kind == PazaakEventKind.Flash && e.Side == PazaakSide.Player && e.Button == PazaakButton.Stand);
    }

    /// <summary>
    /// Main card ids for a game start at FirstMainOf(game) for value 1. Value 10 is therefore
    /// FirstMainOf(game) + 9.
    /// </summary>
    private static PazaakCard Card(int value, GameKind game) => new(PazaakCards.FirstMainOf(game) + value - 1, Game: game);

    [Fact]
    public void ABust_LosesTheSetAtOnce_EvenBeforeTheOtherSideStands()
    {
        var game = new PazaakGame(() => 0);
        game.Player.Place(Card(10, GameKind.K1));
        game.Player.Place(Card(10, GameKind.K1));
        game.Player.Place(Card(2, GameKind.K1));
        game.Opponent.Place(Card(5, GameKind.K1));

        // The player's 10 + 10 + 2 = 22 busts. The set goes to the opponent at 5 even though the
        // opponent has not stood, and CheckSet also marks the opponent stood.
        Assert.Equal(PazaakSetResult.Opponent, game.CheckSet());
        Assert.True(game.Opponent.Stood);
    }

    [Theory]
    [InlineData(GameKind.TSL, PazaakSetResult.Player)]
    [InlineData(GameKind.K1, PazaakSetResult.Opponent)]
    public void ANineCardBoard_WinsOnlyUnderTslRules(GameKind kind, PazaakSetResult result)
    {
        var game = new PazaakGame(() => 0, kind);
        // Nine +1 cards fill the board to BoardSize for a total of 9, and a full board stands the
        // player by itself.
        for (int n = 0; n < PazaakPlayer.BoardSize; n++) game.Player.Place(Card(1, kind));
        game.Opponent.Place(Card(10, kind));
        game.Opponent.Place(Card(9, kind));
        game.Opponent.Stood = true;

        Assert.True(game.Player.Stood);
        // Under TSL rules the full board takes the set. Under K1 rules the totals are compared,
        // and the opponent's 10 + 9 = 19 wins.
        Assert.Equal(result, game.CheckSet());
    }

    [Fact]
    public void UnderTslRules_TheTieBreaker_DecidesEqualTotals()
    {
        var game = new PazaakGame(() => 0, GameKind.TSL);
        game.Player.Place(Card(10, GameKind.TSL));
        game.Player.Place(Card(7, GameKind.TSL));
        game.Player.Place(new PazaakCard(PazaakCards.TieBreaker, Game: GameKind.TSL));
        game.Opponent.Place(Card(10, GameKind.TSL));
        game.Opponent.Place(Card(8, GameKind.TSL));
        game.Player.Stood = game.Opponent.Stood = true;

        // The player has 10 + 7 plus the tie breaker, and the opponent has 10 + 8. With both stood
        // and the totals equal, the tie breaker gives the set to the player.
        Assert.Equal(PazaakSetResult.Player, game.CheckSet());
    }

    [Fact]
    public void ThePlayerStandsByItself_OnlyWhenAheadOfAStoodOpponentBelowTwenty()
    {
        var game = new PazaakGame(() => 0);
        game.Opponent.Place(Card(10, GameKind.K1));
        game.Opponent.Place(Card(5, GameKind.K1));
        game.Player.Place(Card(10, GameKind.K1));
        game.Player.Place(Card(5, GameKind.K1));
        // Both sides are at 15, so the player is not ahead. It does not stand by itself either
        // before or after the opponent stands.
        Assert.False(game.AutoStandPlayer());
        game.Opponent.Stood = true;
        Assert.False(game.AutoStandPlayer());

        game.Player.Place(Card(2, GameKind.K1));
        // The +2 takes the player to 17, ahead of a stood opponent's 15 and below 20, so the
        // player stands by itself.
        Assert.True(game.AutoStandPlayer());
    }

    [Fact]
    public void TheMainDeck_IsShuffledAgain_WhenItsFortyCardsAreDrawn()
    {
        var game = new PazaakGame(() => 7);
        for (int n = 0; n < PazaakGame.MainDeckSize; n++) game.DrawMain();
        // Exactly MainDeckSize draws leave Shuffles at 1, so drawing the last card does not
        // reshuffle. Only the next draw does.
        Assert.Equal(1, game.Shuffles);

        game.DrawMain();
        Assert.Equal(2, game.Shuffles);
    }

    [Fact]
    public void TheDeckBuildersFocus_MovesAcrossValuesSignsAndSlots()
    {
        var focus = new PazaakSetupFocus(false);

        focus.MoveValue(1);
        Assert.Equal(1, focus.Focus);
        focus.MoveSign(1);
        // Focus starts at 0, and MoveValue(1) gives 1. MoveSign(1) then adds 6 to reach 7.
        Assert.Equal(7, focus.Focus);
        focus.Switch();
        focus.MoveSlot(2);
        // After Switch the focus is on the slots, counted from SlotBase, so MoveSlot(2) lands on
        // SlotBase + 2.
        Assert.Equal(PazaakSetupFocus.SlotBase + 2, focus.Focus);
    }
}
