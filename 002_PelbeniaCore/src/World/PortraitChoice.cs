using Pelbenia.Core.Game;

namespace Pelbenia.Core.World;

/// <summary>
/// The portrait step of character creation: the player portraits of the character's gender,
/// stepped through in a ring, starting at the portrait the character has.
/// </summary>
public sealed class PortraitChoice
{
    public PortraitChoice(GameData data, int gender, int portrait)
    {
        Portraits = CharacterCreation.Portraits(data, gender);
        // A portrait outside the list starts the ring at its first entry.
        Index = Math.Max(0, Portraits.ToList().IndexOf(portrait));
    }

    /// <summary>The portrait ids on offer, in table order.</summary>
    public IReadOnlyList<int> Portraits { get; }

    /// <summary>The position in <see cref="Portraits"/>.</summary>
    public int Index { get; private set; }

    /// <summary>The portrait at <see cref="Index"/>, or -1 when none is on offer.</summary>
    public int Current => Portraits.Count == 0 ? -1 : Portraits[Index];

    /// <summary>Moves by <paramref name="by"/> entries, wrapping at either end.</summary>
    public void Step(int by)
    {
        if (Portraits.Count == 0)
            return;
        Index = ((Index + by) % Portraits.Count + Portraits.Count) % Portraits.Count;
    }
}
