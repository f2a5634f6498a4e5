/*
 * Runs the Pazaak opponent one phase per call: Step runs Run for the game's current AiPhase and
 * stores the returned result as the next phase, so the caller keeps calling Step until the turn
 * ends. Phase 0 draws a main card unless the opponent has stood, phase 1 weighs playing a hand
 * card against standing, phase 2 only weighs standing, and phases 3 and 4 end the turn. Best scans
 * the hand for the total one card can reach and leaves the chosen card's flip side set in the
 * hand, so the play that follows uses it.
 */
using System;
using Pelbenia.Core.Game;

namespace Pelbenia.Core.World.Pazaak;

/// <summary>The Pazaak opponent's turn logic.</summary>
public static class PazaakAi
{
    /// <summary>
    /// One step of the opponent's turn. The result becomes the next phase.
    /// </summary>
    public static PazaakAiResult Step(PazaakGame game, out int playedSlot)
    {
        var result = Run(game, out playedSlot);
        // The phase is written only after Run returns, so Run always branches on the phase that
        // the previous step left.
        game.AiPhase = (int)result;
        return result;
    }

    private static PazaakAiResult Run(PazaakGame game, out int playedSlot)
    {
        playedSlot = -1;
        var self = game.Opponent;
        var player = game.Player;

        var other = player.Total;
        // A bust player total becomes -1000000, so any legal opponent total beats it.
        if (other > 20) { other = -1000000; player.Stood = true; }
        // True while the player has won fewer than two sets.
        var keepPlaying = player.SetsWon + 1 < 3;

        switch (game.AiPhase)
        {
            case 0:
                if (self.Stood) return PazaakAiResult.TurnOver;
                self.Place(game.DrawMain());
                return PazaakAiResult.Drew;

            case 1:
                var total = self.Total;
                // The && binds tighter than ||, so the player must have stood in both cases:
                // either the opponent holds a legal total above the player's, or TSL rules apply
                // and nine cards are on the board.
                if (player.Stood && (total <= 20 && total > other || game.TslRules && self.BoardCount == 9))
                {
                    self.Stood = true;
                    return PazaakAiResult.Stood;
                }

                var lowest = Best(self, lowest: true, out _, game.TslRules);
                // The highest search runs second, so the hand's flip states match pick when the
                // card is played.
                var best = Best(self, lowest: false, out var pick, game.TslRules);
                // For example, a base of 14 with a +5 in hand gives a best of 19 and a lowest of
                // 14. Because 14 is above 11, the card is played.
                if (best >= 18 && best >= other && pick >= 0
                    && (best >= 20 || (best >= 19 && lowest > 11) || lowest > 13))
                {
                    game.PlayHandCard(self, pick);
                    playedSlot = pick;
                    return PazaakAiResult.Played;
                }

                /* Over 20: give the set up when the player already beats
                   every reachable total, otherwise play the best card. */
                if (total > 20)
                {
                    // A bust opponent with no saving card has a best of -1000000, so against a
                    // player on 18 or more it gives the set up.
                    if (keepPlaying && other >= 18 && best < other) return PazaakAiResult.EndedTurn;
                    if (pick >= 0)
                    {
                        game.PlayHandCard(self, pick);
                        playedSlot = pick;
                        return PazaakAiResult.Played;
                    }
                }

                return Decide(self, player, other, game.TslRules);

            case 2:
                return Decide(self, player, other, game.TslRules);

            case 3:
            case 4:
                return PazaakAiResult.TurnOver;

            default:
                return PazaakAiResult.EndedTurn;
        }
    }

    /// <summary>
    /// Stands on 18 or more, or when even the lowest total the hand can reach
    /// is 16 or more, unless the player has stood on a higher total.
    /// </summary>
    private static PazaakAiResult Decide(PazaakPlayer self, PazaakPlayer player, int other, bool tslRules)
    {
        var total = self.Total;
        if (total > 20) total = -1000000;

        if (player.Stood && total < other) return PazaakAiResult.EndedTurn;

        // Lowest starts from the current total, so it only drops below it when a card can lower
        // the total.
        if (total >= 18 || Best(self, lowest: true, out _, tslRules) >= 16)
        {
            self.Stood = true;
            return PazaakAiResult.Stood;
        }

        return PazaakAiResult.EndedTurn;
    }

    /// <summary>
    /// The best total one hand card can reach, with plus-minus cards and the
    /// tie-breaker tried both ways.
    /// </summary>
    public static int Best(PazaakPlayer self, bool lowest, out int slot, bool tslRules = false)
    {
        var baseTotal = self.Total;
        // Starting from the current total lets "play nothing" compete, and a slot of -1 means no
        // card beat it.
        var best = baseTotal > 20 ? -1000000 : baseTotal;
        slot = -1;

        var flipped = false;
        var hand = self.Hand;
        for (var i = 0; i < hand.Length; i++)
        {
            if (hand[i].Id < 0) continue;
            var game = hand[i].Game;
            var paired = hand[i].IsPlusMinus || (game == GameKind.TSL && hand[i].Id == PazaakCards.TieBreaker);
            // Paired cards are tried flipped (i2 = 0) and then unflipped (i2 = 1). Every other
            // card is tried once.
            for (var i2 = paired ? 0 : 1; i2 < 2; i2++)
            {
                var card = hand[i];
                int total;
                if (paired)
                {
                    // The flip side is written into the hand itself, so each trial changes the
                    // hand.
                    hand[i] = card = card with { Flipped = i2 == 0 };
                    total = baseTotal + card.Value;
                }
                else
                {
                    // The TSL flip cards recompute the whole board through TotalWithFlip rather
                    // than adding to baseTotal. The value change also stores its chosen value in
                    // the hand.
                    total = game == GameKind.TSL && card.Id == PazaakCards.Double
                        ? baseTotal + self.LastBoardValue
                        : game == GameKind.TSL && card.Id == PazaakCards.Flip24
                        ? self.TotalWithFlip(2, 4)
                        : game == GameKind.TSL && card.Id == PazaakCards.Flip36
                        ? self.TotalWithFlip(3, 6)
                        : game == GameKind.TSL && card.Id == PazaakCards.ValueChange
                        ? baseTotal + (hand[i] = card = ValueChangeChoice(card, baseTotal, lowest)).Value
                        : baseTotal + card.Value;
                }
                if (total > 20) total = -1000000;

                var tie = slot >= 0 && hand[slot].IsPlusMinus;
                // On equal totals, a card replaces a plus-minus winner. In lowest mode under TSL
                // rules, any legal total replaces a bust best.
                var winner = lowest
                    ? total != -1000000 && (total < best || (tslRules && best == -1000000)) || (total == best && tie)
                    : (total > best)
                        || (total == best && tie);
                if (winner)
                {
                    best = total;
                    slot = i;
                    flipped = card.Flipped;
                }
            }
        }

        // For example, with a ±3 card on a base of 15, lowest mode picks 12 while the card is
        // flipped. The unflipped trial then overwrites that side, and this line puts the card back
        // to flipped.
        if (slot >= 0 && hand[slot].IsFlippable) hand[slot] = hand[slot] with { Flipped = flipped };
        return best;
    }

    /// <summary>The value TSL's value-change card takes: the highest of +2,
    /// +1, -1 and -2 that keeps the total at 20 or under, otherwise -2.</summary>
    private static PazaakCard ValueChangeChoice(PazaakCard card, int total, bool lowest)
    {
        // At a total of 19, this picks +1, stored as 1 and not flipped.
        if (!lowest)
            foreach (var sign in (ReadOnlySpan<int>)[2, 1, -1, -2])
                if (total + sign <= 20)
                    return card with { Stored = Math.Abs(sign), Flipped = sign < 0 };
        return card with { Stored = 2, Flipped = true };
    }
}
