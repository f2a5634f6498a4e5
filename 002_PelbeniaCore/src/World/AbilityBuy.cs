using Pelbenia.Core.Game;

namespace Pelbenia.Core.World;

/// <summary>
/// The ability screen's buying: the six scores edited against the character's
/// point pool, each raise costing by the score it starts from, scores kept between
/// 8 and 18. Recommend spends the whole pool; Accept keeps the scores when every
/// point is placed; Back gives the pool back.
/// </summary>
public sealed class AbilityBuy
{
    private readonly NewCharacter _character;

    public AbilityBuy(NewCharacter character)
    {
        _character = character;
        // A copy, so edits stay off the character until Accept.
        Scores = (int[])character.Abilities.Clone();
        Remaining = character.AbilityPoints;
    }

    /// <summary>The six scores as a buyer shapes them, indexed by <see cref="Ability"/>.</summary>
    public int[] Scores { get; }

    public int Remaining { get; private set; }

    public int Cost(Ability ability) => CharacterCreation.RaiseCost(Scores[(int)ability]);

    /// <summary>8 is the floor.</summary>
    public bool CanLower(Ability ability) => Scores[(int)ability] > 8;

    /// <summary>18 is the ceiling.</summary>
    public bool CanRaise(Ability ability) => Scores[(int)ability] < 18;

    /// <summary>
    /// One raise: the string reference of the message to show when the score is
    /// already 18, otherwise null. Nothing changes when the pool cannot pay for it.
    /// </summary>
    public int? Raise(Ability ability)
    {
        int score = Scores[(int)ability];
        // Checked before the pool, so at 18 the message comes back even when points remain.
        if (score >= 18) return CharacterCreation.ScoreTooHigh;
        int cost = CharacterCreation.RaiseCost(score);
        // Too few points leave everything unchanged and still return null, so the caller cannot
        // tell a refusal from a raise.
        if (cost <= Remaining)
        {
            Scores[(int)ability] = score + 1;
            Remaining -= cost;
        }
        return null;
    }

    /// <summary>
    /// One lowering, giving the last raise's points back: the string reference of the
    /// message to show at 8, otherwise null.
    /// </summary>
    public int? Lower(Ability ability)
    {
        int score = Scores[(int)ability];
        if (score <= 8) return CharacterCreation.ScoreTooLow;
        Scores[(int)ability] = score - 1;
        // The refund is the cost of raising from the new score, the exact price of the raise being
        // undone, so lowering and raising again never drift the pool.
        Remaining += CharacterCreation.RaiseCost(score - 1);
        return null;
    }

    /// <summary>
    /// The Recommend button: the recommended scores, every point spent. False when
    /// the pool was already empty.
    /// </summary>
    public bool Recommend()
    {
        if (Remaining <= 0) return false;
        // Overwrites all six scores whatever was spent by hand; the pool is zeroed, not charged.
        _character.RecommendedAbilities().CopyTo(Scores, 0);
        Remaining = 0;
        return true;
    }

    /// <summary>
    /// Accept: the scores are kept and the points are spent. While points remain,
    /// nothing changes and the string reference of the message to show is returned;
    /// otherwise null.
    /// </summary>
    public int? Accept()
    {
        // Only the remaining points block Accept; a pool already below zero is accepted.
        if (Remaining > 0) return CharacterCreation.SpendAllPoints;
        Scores.CopyTo(_character.Abilities, 0);
        // After Accept the pool is zero, so Recommend on a fresh AbilityBuy would return false.
        _character.AbilityPoints = 0;
        return null;
    }

    /// <summary>Back: the pool goes back to its full thirty points.</summary>
    public void Back() => _character.AbilityPoints = 30;
}
