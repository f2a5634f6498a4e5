namespace Pelbenia.Core.World;

/// <summary>
/// The selected entry of each target box, remembered by key for each memory category, so that
/// pointing at another kind of target brings back what was chosen for that kind.
/// </summary>
public sealed class TargetBoxSelection
{
    public const int Boxes = 3;

    private readonly HudMemory _memory;
    private readonly int[] _selected = new int[Boxes];
    private readonly Dictionary<(TargetMemoryCategory, int), (object Key, long Stamp)> _remembered = new();

    internal TargetBoxSelection(HudMemory memory) => _memory = memory;

    /// <summary>The category whose choices are remembered and restored.</summary>
    public TargetMemoryCategory Category { get; set; }

    public int Selected(int box) => _selected[box];

    /// <summary>When the box last chose <paramref name="key"/> in this category, or 0 when it did not.</summary>
    internal long StampOf(int box, object key) =>
        _remembered.TryGetValue((Category, box), out var r) && Equals(r.Key, key) ? r.Stamp : 0;

    public void Choose(int box, int index, object key)
    {
        _selected[box] = index;
        _remembered[(Category, box)] = (key, _memory.Tick());
    }

    /// <summary>Selects the entry remembered for the box, or the first when it is gone.</summary>
    public void Restore(int box, int count, Func<int, object> keyOf)
    {
        _selected[box] = 0;
        if (!_remembered.TryGetValue((Category, box), out var r)) return;
        for (var i = 0; i < count; i++)
            if (Equals(keyOf(i), r.Key)) { _selected[box] = i; return; }
    }

    /// <summary>Steps the box's selection and remembers it; false when there is nothing to step to.</summary>
    public bool Step(int box, int count, int direction, Func<int, object> keyOf)
    {
        var next = ActionBar.Step(count, _selected[box], direction);
        if (next < 0) return false;
        Choose(box, next, keyOf(next));
        return true;
    }
}
