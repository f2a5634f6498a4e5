using Pelbenia.Core.Game;

namespace Pelbenia.Core.World.Pazaak;

/// <summary>First to three sets wins, a set won by the higher board total (13.4).</summary>
public sealed class PazaakGame
{
    public const int MainDeckSize = 40;
    public const int SetsToWin = 3;
    /// <summary>The busted total: nobody reaches it honestly, and it loses everywhere.</summary>
    public const int BustedTotal = -1_000_000;

    private readonly Func<int> _rand;
    /// <summary>The main deck, order as shuffled (13.1, 13.4).</summary>
    private readonly PazaakCard[] _mainDeck = new PazaakCard[MainDeckSize];

    public PazaakGame(Func<int> rand, GameKind game = GameKind.K1, bool tslRules = false)
    {
        _rand = rand;
        Kind = game;
        // TSL rules apply to every TSL game, and a K1 deck can also opt in through tslRules.
        TslRules = game == GameKind.TSL || tslRules;
    }
    public GameKind Kind { get; }
    public bool TslRules { get; }

    public PazaakPlayer Player { get; } = new();
    public PazaakPlayer Opponent { get; } = new();

    /// <summary>The opponent's side deck, ten slots; -1 counts as empty and is never drawn (13.1).</summary>
    public int[] OpponentDeck { get; internal set; } = Enumerable.Repeat(-1, 10).ToArray();

    /// <summary>The wager the game was started at (13.1, 13.4).</summary>
    public int Wager { get; set; }

    /// <summary>Shuffles done so far in the game (13.4).</summary>
    public int Shuffles { get; private set; }

    /// <summary>Where the opponent's AI is in its turn (13.4). Lives on the game
    /// so <see cref="PazaakSession"/> can carry it across saves.</summary>
    public int AiPhase { get; set; }

    /// <summary>The main deck in draw order, for the pazaak research check and the save.</summary>
    public IReadOnlyList<PazaakCard> MainDeck => _mainDeck;

    /// <summary>Shuffles the main deck in place (13.1): four cards of each of ten kinds in a
    /// pool, drawn at random until the pool is empty.</summary>
    public void Shuffle()
    {
        int first = PazaakCards.FirstMainOf(Kind);
        PazaakCard[] pool = new PazaakCard[MainDeckSize];
        for (int n = 0; n < MainDeckSize; n++)
        {
            // n % 10 gives each of the ten kinds four copies: for 40 cards, indexes 0, 10, 20 and
            // 30 are kind first+0.
            pool[n] = new PazaakCard(first + n % 10, false, 0, Kind);
        }
        int left = MainDeckSize;
        for (int n = 0; n < MainDeckSize; n++)
        {
            // Partial Fisher–Yates: the picked card is replaced by the last live pool entry, so
            // left shrinks with no gaps. _rand must return a non-negative value, or pick goes
            // negative.
            int pick = _rand() % left;
            _mainDeck[n] = pool[pick];
            pool[pick] = pool[--left];
        }
        // Draws come from the end of the array down to 0, so MainDeck read from the last entry is
        // the draw order.
        DeckIndex = MainDeckSize - 1;
        Shuffles++;
    }

    /// <summary>Where the top of the main deck is, -1 when empty (13.1).</summary>
    public int DeckIndex { get; private set; } = -1;

    /// <summary>Draws one card: shuffles first when the deck is empty (13.4).</summary>
    public PazaakCard DrawMain()
    {
        if (DeckIndex < 0)
        {
            Shuffle();
        }
        // Post-decrement: the top card is returned and DeckIndex reaches -1 after the 40th draw,
        // which makes the next draw reshuffle.
        return _mainDeck[DeckIndex--];
    }

    /// <summary>Randomises the opponent's hand from its side deck.</summary>
    public void DrawOpponentHand() => PazaakCards.DrawHand(OpponentDeck, _rand, Kind).CopyTo(Opponent.Hand, 0);

    public void DrawPlayerHand(IReadOnlyList<int> sideDeck) => PazaakCards.DrawHand(sideDeck, _rand, Kind).CopyTo(Player.Hand, 0);

    /// <summary>Plays a hand card by slot (13.1): the slot empties and the card leaves the hand
    /// for the board.</summary>
    public bool PlayHandCard(PazaakPlayer who, int slot)
    {
        // Rejects an out-of-range slot or an already played slot, and the hand stays unchanged.
        if (slot is < 0 or >= PazaakPlayer.HandSize || who.Hand[slot].IsEmpty)
        {
            return false;
        }
        PazaakCard card = who.Hand[slot];
        who.Hand[slot] = PazaakCard.Empty;
        who.Place(card);
        return true;
    }

    /// <summary>The auto-stand rule (13.6): when the opponent has stood and the player's
    /// total beats it with both below 20, the player stands too.</summary>
    public bool AutoStandPlayer()
    {
        if (Player.Stood || !Opponent.Stood)
        {
            return false;
        }
        int you = Player.Total;
        int them = Opponent.Total;
        // Both totals must be under 20; a tied or lower total does not trigger the stand.
        if (you <= them || you >= 20 || them >= 20)
        {
            return false;
        }
        Player.Stood = true;
        return true;
    }

    /// <summary>The set's result once both sides have stood (13.4): a bust loses outright even
    /// beside another bust at a higher total, a draw sends nobody the set.</summary>
    public PazaakSetResult CheckSet()
    {
        if (Player.Busted || Opponent.Busted)
        {
            // A bust ends the set for both sides at once, even when the other side has not stood
            // yet.
            Player.Stood = Opponent.Stood = true;
        }
        if (!Player.Stood || !Opponent.Stood)
        {
            return PazaakSetResult.NotOver;
        }
        int y = Player.Busted ? BustedTotal : Player.Total;
        int them = Opponent.Busted ? BustedTotal : Opponent.Total;
        if (TslRules)
        {
            bool playerFull = Player.BoardCount == PazaakPlayer.BoardSize;
            bool opponentFull = Opponent.BoardCount == PazaakPlayer.BoardSize;
            // Under TSL, a full board without a bust wins outright before totals are compared.
            if (playerFull && !opponentFull && y != BustedTotal)
            {
                return PazaakSetResult.Player;
            }
            if (opponentFull && !playerFull && them != BustedTotal)
            {
                return PazaakSetResult.Opponent;
            }
            // The tie breaker only separates equal totals; if both or neither side holds one, the
            // result falls through to Tie.
            if (y == them)
            {
                bool playerBreaker = Player.HasTieBreaker;
                bool opponentBreaker = Opponent.HasTieBreaker;
                if (playerBreaker && !opponentBreaker)
                {
                    return PazaakSetResult.Player;
                }
                if (opponentBreaker && !playerBreaker)
                {
                    return PazaakSetResult.Opponent;
                }
            }
        }
        return y > them ? PazaakSetResult.Player : them > y ? PazaakSetResult.Opponent : PazaakSetResult.Tie;
    }

    /// <summary>Gives a decided set to the player or the opponent (13.4); a tie gives nobody
    /// the set.</summary>
    public void AwardSet(PazaakSetResult result)
    {
        switch (result)
        {
            case PazaakSetResult.Player:
                Player.SetsWon++;
                break;
            case PazaakSetResult.Opponent:
                Opponent.SetsWon++;
                break;
        }
    }

    /// <summary>
    /// Set wins are only ever increased, so &gt;= and == behave the same, one award at a time.
    /// </summary>
    public bool MatchOver => Player.SetsWon >= SetsToWin || Opponent.SetsWon >= SetsToWin;

    /// <summary>Clears both boards for the next set (13.4); hands and the main deck carry on
    /// across sets.</summary>
    public void StartSet()
    {
        Player.ClearForSet();
        Opponent.ClearForSet();
    }
}
