using Pelbenia.Core.Game;

namespace Pelbenia.Core.World.Pazaak;

/// <summary>One side's cards: four in hand, nine on the board (research/pazaak.md 13.1,
/// 13.4). The total says whether the side is busted, over 20.</summary>
public sealed class PazaakPlayer
{
    /// <summary>
    /// Hand slots are fixed, so a played card leaves an Empty gap and the remaining cards keep
    /// their slot numbers.
    /// </summary>
    public const int HandSize = 4;
    public const int BoardSize = 9;

    /// <summary>Hand, in the four hand slots; <see cref="PazaakCard.Empty"/>
    /// for a played hand card (13.1).</summary>
    public PazaakCard[] Hand { get; } = Enumerable.Repeat(PazaakCard.Empty, HandSize).ToArray();

    /// <summary>Board, nine slots filled in order (13.1).</summary>
    public PazaakCard[] Board { get; } = Enumerable.Repeat(PazaakCard.Empty, BoardSize).ToArray();

    public bool Stood { get; set; }
    public int SetsWon { get; set; }

    /// <summary>Board total: the sum of the board cards.</summary>
    public int Total
    {
        get
        {
            int total = 0;
            foreach (PazaakCard card in Board)
            {
                // An empty slot is assumed to add nothing, so a part-filled board sums only its
                // placed cards.
                total += card.Value;
            }
            return total;
        }
    }

    /// <summary>
    /// Exactly 20 is not a bust; Place treats it as an automatic stand instead.
    /// </summary>
    public bool Busted => Total > 20;

    public int BoardCount => Board.Count(c => !c.IsEmpty);

    public bool HoldsPlusMinus => Hand.Any(c => c.IsPlusMinus);

    public bool HoldsFlippable => Hand.Any(c => c.IsFlippable);

    /// <summary>TSL's Change Card switch (research/pazaak.md 13.7): a value-change card in hand.</summary>
    public bool HoldsValueChange => Hand.Any(c => c.IsValueChange);

    /// <summary>TSL's Tie Breaker card (card 18) on the board.</summary>
    public bool HasTieBreaker => Array.Exists(Board, c => c.Game == GameKind.TSL && c.Id == 18);

    /// <summary>Most recently placed board value, used by TSL's card 19.</summary>
    public int LastBoardValue
    {
        get
        {
            // Scans from the last slot down, because the board fills in order and the highest
            // filled slot is the newest card.
            for (int n = BoardSize - 1; n >= 0; n--)
            {
                if (!Board[n].IsEmpty)
                {
                    return Board[n].Value;
                }
            }
            return 0;
        }
    }

    /// <summary>Places a card in the next free board slot and returns the slot, -1 when the
    /// board is full; the ninth card, a full board or a total of exactly 20 counts as Stood (13.4).</summary>
    public int Place(PazaakCard card)
    {
        if (card.Game == GameKind.TSL)
        {
            if (card.Id == 20)
            {
                // Cards 20 and 21 flip the board before they are placed, so they never flip
                // themselves; each then lands with a stored value of 1.
                ApplyFlip(2, 4);
                card = card with { Stored = 1 };
            }
            else if (card.Id == 21)
            {
                ApplyFlip(3, 6);
                card = card with { Stored = 1 };
            }
            else if (card.Id == 19)
            {
                // Card 19 copies the previous card's value, read before the card is placed; on an
                // empty board that value is 0.
                card = card with { Stored = LastBoardValue };
            }
        }
        int slot = Array.FindIndex(Board, c => c.IsEmpty);
        if (slot >= 0)
        {
            Board[slot] = card;
        }
        // A full board (slot -1) also counts as a stand, so the turn logic cannot wait on a side
        // with no room left.
        if (slot < 0 || slot == BoardSize - 1 || Total == 20)
        {
            Stood = true;
        }
        return slot;
    }

    /// <summary>The flip cards' effect (13.1): every card of the two given values on the board
    /// has its sign changed.</summary>
    public void ApplyFlip(int a, int b)
    {
        for (int n = 0; n < BoardSize; n++)
        {
            PazaakCard card = Board[n];
            // Matches on the absolute value, so -2 and +2 both flip for ApplyFlip(2, 4).
            if (!card.IsEmpty && Math.Abs(card.Value) is var m && (m == a || m == b))
            {
                // Plain cards take the negated value as their stored value; ± cards and card 18
                // toggle Flipped instead.
                Board[n] = !card.IsPlusMinus && card.Id != 18 ? card with { Stored = -card.Value } : card with { Flipped = !card.Flipped };
            }
        }
    }

    /// <summary>The total the board would show with cards of the two given values negated,
    /// without changing the board.</summary>
    public int TotalWithFlip(int a, int b)
    {
        int total = 0;
        foreach (PazaakCard card in Board)
        {
            int value = card.Value;
            // Unlike ApplyFlip, this matches the signed value, so a -2 is not negated by
            // TotalWithFlip(2, 4).
            total += value == a || value == b ? -value : value;
        }
        return total;
    }

    internal void ClearForSet()
    {
        Array.Fill(Board, PazaakCard.Empty);
        // Hand and SetsWon are left alone here; only the board and the stand flag reset between
        // sets.
        Stood = false;
    }
}
