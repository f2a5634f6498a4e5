namespace Pelbenia.Core.World;

public sealed class LevelUpClassChoice
{
    private readonly List<int> _remaining;

    private LevelUpClassChoice(CreatureObject creature, IReadOnlyList<int> offered)
    {
        Creature = creature;
        Offered = offered;
        _remaining = offered.ToList();
    }

    public static LevelUpClassChoice? For(GameWorld world, CreatureObject creature)
    {
        // No choice is offered unless the hook is registered and the creature can level at all;
        // callers get null in both cases.
        if (!world.RuleHooked("LevelUpClassAllowed") || !LevelRules.CanLevelUp(world, creature))
            return null;
        IReadOnlyList<int> slots = LevelRules.LevelUpSlots(world, creature);
        // With one slot or none there is nothing to choose, so null is returned instead of a
        // one-item choice.
        if (slots.Count <= 1)
            return null;
        return new LevelUpClassChoice(creature, slots);
    }

    public CreatureObject Creature { get; }
    public IReadOnlyList<int> Offered { get; }
    public IReadOnlyList<int> Remaining => _remaining;

    public int First => _remaining[0];

    /// <summary>
    /// Throws when Remaining is empty, since GetRange is given a count of -1.
    /// </summary>
    public IReadOnlyList<int> Others => _remaining.GetRange(1, _remaining.Count - 1);

    public int? Chosen { get; private set; }

    public bool Choose(int slot)
    {
        // Only the first valid pick counts; a repeat or a slot not offered returns false and
        // leaves Chosen as it was.
        if (Chosen.HasValue || !_remaining.Contains(slot))
            return false;
        Chosen = slot;
        return true;
    }

    /// <summary>
    /// The class box's answer: yes takes the first class left; no drops it, and takes the last one
    /// left. False while the choice is still open, so the box asks again over what remains.
    /// </summary>
    public bool Answer(bool yes)
    {
        if (!yes)
            _remaining.RemoveAt(0);
        return (yes || _remaining.Count == 1) && Choose(First);
    }

    public string SlotText(int slot, Func<int, string> className)
    {
        (int classId, int levels) = Creature.Classes[slot];
        // Shows the level the class would reach, so a class at 3 levels reads as 4.
        return $"{className(classId)} {levels + 1}";
    }
}
