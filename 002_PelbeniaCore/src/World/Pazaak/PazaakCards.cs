using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Game;

namespace Pelbenia.Core.World.Pazaak;

/// <summary>
/// A single Pazaak card: its identity, flip state, the value a TSL card
/// stores, and the game whose rules it follows.
/// </summary>
public readonly record struct PazaakCard(int Id, bool Flipped = false, int Stored = 0, GameKind Game = GameKind.K1)
{
    /// <summary>An empty hand slot.</summary>
    public static readonly PazaakCard Empty = new(-1);

    /// <summary>
    /// Only -1 is empty; other negative ids are not treated as empty here.
    /// </summary>
    public bool IsEmpty => Id == -1;

    public int Value => PazaakCards.Value(this);
    public bool IsPlusMinus => PazaakCards.IsPlusMinus(Id);
    public bool IsFlippable => PazaakCards.IsFlippable(Id, Game);
    /// <summary>Whether this is TSL's value-change card.</summary>
    public bool IsValueChange => Game == GameKind.TSL && Id == PazaakCards.ValueChange;

    /// <summary>
    /// A card with no label shows its raw id, as "#40".
    /// </summary>
    public override string ToString() => IsEmpty ? "-" : PazaakCards.Text(this) is { Length: > 0 } text ? text : $"#{Id}";
}

/// <summary>
/// Pazaak's card ids. In K1, 0-5 are +1 to +6, 6-11 are -1 to -6, 12-17 the
/// plus-minus cards and 18-27 the main cards 1 to 10. TSL puts its five own
/// cards at 18-22 (tie-breaker, double, the two flip cards and the value
/// change) and moves its main cards to 23-32.
/// </summary>
public static class PazaakCards
{
    /// <summary>K1's side card kinds.</summary>
    public const int SideKinds = 18;
    /// <summary>TSL's side card kinds, its five own cards included.</summary>
    public const int TslSideKinds = 23;
    /// <summary>K1's first main card id.</summary>
    public const int FirstMain = 18;
    /// <summary>K1's last main card id.</summary>
    public const int LastId = 27;
    /// <summary>TSL's first main card id.</summary>
    public const int TslFirstMain = 23;
    /// <summary>TSL's last main card id.</summary>
    public const int TslLastId = 32;

    /// <summary>TSL's tie-breaker, played as +1 or -1.</summary>
    public const int TieBreaker = 18;
    /// <summary>TSL's card that is worth the last card placed on the board.</summary>
    public const int Double = 19;
    /// <summary>TSL's card that flips the 2s and 4s on the board.</summary>
    public const int Flip24 = 20;
    /// <summary>TSL's card that flips the 3s and 6s on the board.</summary>
    public const int Flip36 = 21;
    /// <summary>TSL's value change, playable as -1, -2, +1 or +2.</summary>
    public const int ValueChange = 22;

    /// <summary>K1's plus card texture.</summary>
    public const string PlusTexture = "lbl_cardmpos";
    /// <summary>K1's minus card texture.</summary>
    public const string MinusTexture = "lbl_cardmneg";
    /// <summary>K1's plus-minus card texture, plus side up.</summary>
    public const string PlusMinusPlusTexture = "lbl_cardrarem";
    /// <summary>K1's plus-minus card texture, minus side up.</summary>
    public const string PlusMinusMinusTexture = "lbl_cardraref";
    /// <summary>K1's main card texture.</summary>
    public const string MainTexture = "lbl_cardstand";
    /// <summary>K1's card back texture.</summary>
    public const string BackTexture = "lbl_cardback";

    /// <summary>TSL's plus card texture.</summary>
    public const string TslPlusTexture = "PCARDS_POS_P";
    /// <summary>TSL's minus card texture.</summary>
    public const string TslMinusTexture = "PCARDS_NEG_P";
    /// <summary>TSL's plus-minus card texture, plus side up.</summary>
    public const string TslPlusMinusPlusTexture = "PCARDS_DBLPOS_P";
    /// <summary>TSL's plus-minus card texture, minus side up.</summary>
    public const string TslPlusMinusMinusTexture = "PCARDS_DBLNEG_P";
    /// <summary>TSL's texture for its five own cards.</summary>
    public const string TslGoldTexture = "PCARDS_GOLD_P";
    /// <summary>TSL's main card texture.</summary>
    public const string TslMainTexture = "PCARDS_GENERIC_P";
    /// <summary>TSL's card back texture.</summary>
    public const string TslBackTexture = "PCARDS_BACK_P";

    /// <summary>The cards in one deck row.</summary>
    public const int DeckCards = 10;

    /// <summary>The number of side card kinds in the game.</summary>
    public static int SideKindsOf(GameKind game) => game == GameKind.TSL ? TslSideKinds : SideKinds;

    /// <summary>The game's first main card id.</summary>
    public static int FirstMainOf(GameKind game) => game == GameKind.TSL ? TslFirstMain : FirstMain;

    /// <summary>The game's last main card id.</summary>
    public static int LastIdOf(GameKind game) => game == GameKind.TSL ? TslLastId : LastId;

    /// <summary>
    /// Plus-minus ids are the same in both games.
    /// </summary>
    public static bool IsPlusMinus(int id) => id is >= 12 and <= 17;

    /// <summary>
    /// The plus-minus cards, and in TSL also the tie-breaker and the value
    /// change.
    /// </summary>
    public static bool IsFlippable(int id, GameKind game = GameKind.K1) =>
        IsPlusMinus(id) || (game == GameKind.TSL && id is TieBreaker or ValueChange);

    /// <summary>TSL's two flip cards.</summary>
    public static bool IsFlip(int id, GameKind game) =>
        game == GameKind.TSL && (uint)(id - Flip24) <= Flip36 - Flip24;

    /// <summary>Whether an id is one of the game's side cards.</summary>
    public static bool IsSide(int id, GameKind game = GameKind.K1) => id >= 0 && id < SideKindsOf(game);

    /// <summary>Whether an id is one of the game's main cards.</summary>
    public static bool IsMain(int id, GameKind game = GameKind.K1) => id >= FirstMainOf(game) && id <= LastIdOf(game);

    /// <summary>
    /// A K1 card's face value: side cards carry their own number, plus-minus
    /// cards take the flip's sign, main cards run 1 to 10.
    /// </summary>
    public static int Value(int id, bool flipped = false) => id switch
    {
        >= 0 and <= 5 => id + 1,
        >= 6 and <= 11 => -(id - 5),
        >= 12 and <= 17 => flipped ? -(id - 11) : id - 11,
        >= FirstMain and <= LastId => id - 17,
        _ => 0,
    };

    /// <summary>A card's value under its own game's rules.</summary>
    public static int Value(PazaakCard card) => card.Game == GameKind.TSL
        ? TslValue(card.Id, card.Flipped, card.Stored)
        : Value(card.Id, card.Flipped);

    /// <summary>
    /// A non-zero stored value overrides the face value, except on a flipped plus-minus card. TSL
    /// main cards 23 to 32 count 1 to 10 by subtracting 22.
    /// </summary>
    private static int TslValue(int id, bool flipped, int stored) => id switch
    {
        >= 0 and <= 5 => stored != 0 ? stored : id + 1,
        >= 6 and <= 11 => stored != 0 ? stored : -(id - 5),
        >= 12 and <= 17 => flipped ? -(id - 11) : stored != 0 ? stored : id - 11,
        TieBreaker => flipped ? -1 : 1,
        Double => stored,
        Flip24 or Flip36 => 0,
        ValueChange => flipped ? -Magnitude(stored) : Magnitude(stored),
        >= FirstMain and <= TslLastId => stored != 0 ? stored : id - ValueChange,
        _ => 0,
    };

    /// <summary>The stored magnitude of a value-change card, 1 when nothing is stored.</summary>
    public static int Magnitude(int stored) => stored == 0 ? 1 : stored;

    /// <summary>The style the game UI prints: "+3" / "-2" / "3".</summary>
    public static string Text(int id, bool flipped = false) => id switch
    {
        >= 0 and <= 5 => $"+{id + 1}",
        >= 6 and <= 11 => $"-{id - 5}",
        >= 12 and <= 17 => flipped ? $"-{id - 11}" : $"+{id - 11}",
        >= FirstMain and <= LastId => (id - 17).ToString(CultureInfo.InvariantCulture),
        _ => "",
    };

    /// <summary>
    /// Builds an unflipped card with no stored value to take TSL's labels.
    /// </summary>
    public static string Text(int id, GameKind game) => Text(new PazaakCard(id, Game: game));

    public static string Text(PazaakCard card)
    {
        // A TSL card that has stored a value shows that value instead of its face.
        if (card.Game != GameKind.TSL) return Text(card.Id, card.Flipped);
        var invariant = CultureInfo.InvariantCulture;

        return card.Id switch
        {
            >= 0 and <= 5 => card.Stored == 0 ? $"+{card.Id + 1}" : card.Stored.ToString(invariant),
            >= 6 and <= 11 => $"-{card.Id - 5}",
            >= 12 and <= 17 => card.Flipped ? $"-{card.Id - 11}" : $"+{card.Id - 11}",
            TieBreaker => card.Flipped ? "-1T" : "+1T",
            Double => card.Stored == 0 ? "D" : card.Stored.ToString(invariant),
            Flip24 => card.Stored == 0 ? "2&4" : "0",
            Flip36 => card.Stored == 0 ? "3&6" : "0",
            ValueChange => card.Value.ToString(invariant),
            >= FirstMain and <= TslLastId => (card.Stored != 0 ? card.Stored : card.Id - ValueChange).ToString(invariant),
            _ => "",
        };
    }

    /// <summary>The texture a K1 card shows; none for an empty slot.</summary>
    public static string Texture(int id, bool flipped = false) => id switch
    {
        -1 => null,
        >= 0 and <= 5 => PlusTexture,
        >= 6 and <= 11 => MinusTexture,
        >= 12 and <= 17 => flipped ? PlusMinusMinusTexture : PlusMinusPlusTexture,
        >= FirstMain and <= LastId => MainTexture,
        _ => BackTexture,
    };

    /// <summary>
    /// An empty slot has no texture; unknown ids show the card back.
    /// </summary>
    public static string Texture(PazaakCard card)
    {
        return card.Game != GameKind.TSL ? Texture(card.Id, card.Flipped) : card.Id switch
        {
            -1 => null,
            (>= 0 and <= 5) => TslPlusTexture,
            (>= 6 and <= 11) => TslMinusTexture,
            (>= 12 and <= 17) => card.Flipped ? TslPlusMinusMinusTexture : TslPlusMinusPlusTexture,
            TieBreaker or Double or Flip24 or Flip36 or ValueChange => TslGoldTexture,
            >= FirstMain and <= TslLastId => TslMainTexture,
            _ => TslBackTexture,
        };
    }

    /// <summary>The TSL rules-summary string a card kind's description
    /// resolves to; -1 for K1 and for kinds without one.</summary>
    public static int RuleStrRef(int kind, GameKind game) => game != GameKind.TSL ? -1 : kind switch
    {
        ValueChange => 128421,
        Double => 128422,
        TieBreaker => 128423,
        Flip24 => 128424,
        Flip36 => 128425,
        >= 0 and < 6 => 128418,
        >= 0 and < 12 => 128419,
        >= 0 and < FirstMain => 128420,
        _ => -1,
    };

    /// <summary>The card kind a side card item's model variation names:
    /// 1 through 18 wrap onto the side kinds, and in TSL 19 through 23 name
    /// its five own cards; any other TSL variation gives 0.</summary>
    public static int KindOfItem(int modelVariation, GameKind game) => game == GameKind.TSL
        ? modelVariation is >= 1 and <= 23 ? modelVariation switch
        {
            19 => ValueChange,
            20 => Double,
            21 => TieBreaker,
            22 => Flip24,
            23 => Flip36,
            _ => (modelVariation + 11) % SideKinds,
        } : 0
        : (modelVariation + 11) % SideKinds;

    /// <summary>A deck cell such as "+3", "-2" or "*1" as a card id; TSL
    /// also reads its own cards' letter codes.</summary>
    public static int ParseCell(string cell, GameKind game = GameKind.K1)
    {
        // A missing cell reads as empty and falls through to the plus-card branch.
        cell ??= "";
        var symbol = cell.Length > 0 ? cell[0] : '\0';
        // Digits 1 to 6 map to offsets 0 to 5; multi-digit values are not read.
        var number = (cell.Length > 1 ? cell[1] : '\0') - '1';

        int kind;
        if (game == GameKind.TSL) switch (symbol)
        {
            case '$': return Double;
            // F1 is the 2-and-4 flip card; any other F cell is the 3-and-6 one.
            case 'f' or 'F': return cell.Length > 1 && cell[1] == '1' ? Flip24 : Flip36;
            case 't' or 'T': return TieBreaker;
            case 'v' or 'V': return ValueChange;
        }

        // '*' stands for the plus-minus cards and '-' for the minus cards;
        // any other leading character reads as a plus card.
        kind = symbol switch
        {
            '+' => number,
            '-' => number + 6,
            '*' => number + 12,
            _ => number,
        };

        // The kind is not range-checked, so a malformed cell can yield an id outside the side
        // cards.
        return kind;
    }

    /// <summary>A deck row's ten cards. A negative row draws one of the
    /// table's rows at random.</summary>
    public static int[] LoadDeck(TwoDATable decks, int deck, Func<int> rand, GameKind game = GameKind.K1)
    {
        // A missing table counts as zero rows, and every cell then parses as an empty cell.
        var count = decks?.RowCount ?? 0;
        // A random row is taken modulo the row count, so rand must return non-negative values.
        if (deck < 0) deck = count > 0 ? rand() % count : 0;

        var cells = new int[PazaakCards.DeckCards];
        for (var i = 0; i < PazaakCards.DeckCards; i++) cells[i] = ParseCell(decks?.GetString(deck, i), game);
        return cells;
    }

    /// <summary>
    /// Four distinct cards drawn at random off a side deck.
    /// </summary>
    public static PazaakCard[] DrawHand(IReadOnlyList<int> sideDeck, Func<int> rand, GameKind game = GameKind.K1)
    {
        // Copied so the swap-remove below leaves the caller's deck untouched.
        var pool = sideDeck.ToArray();
        var remaining = pool.Length;
        var hand = new PazaakCard[4];

        for (var i = 0; i < hand.Length; i++)
        {
            // The side deck needs at least four cards; rand must be non-negative.
            var pick = rand() % remaining;
            hand[i] = new PazaakCard(pool[pick], Game: game);
            // The picked card is replaced by the last unpicked one, so no deck entry is drawn
            // twice.
            pool[pick] = pool[--remaining];
        }

        return hand;
    }
}
