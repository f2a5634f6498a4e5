namespace Pelbenia.Core.World;

/// <summary>
/// What the HUD remembers between frames: the action bar's choices, the target boxes' choices
/// and the arrow pad's own entries, all stamped from one counter so the newest choice wins.
/// </summary>
public sealed class HudMemory
{
    private long _tick;
    private readonly object?[] _pad = new object?[HudPadSelection.Columns];
    private readonly long[] _padStamp = new long[HudPadSelection.Columns];

    public HudMemory()
    {
        Bar = new ActionBarMemory(this);
        Targets = new TargetBoxSelection(this);
    }

    public ActionBarMemory Bar { get; }
    public TargetBoxSelection Targets { get; }

    /// <summary>The next stamp; every choice gets a later one than the choice before it.</summary>
    internal long Tick() => ++_tick;

    /// <summary>Remembers a pad entry that belongs to no box (a default, stealth, switch weapons).</summary>
    public void RememberPad(int column, object key)
    {
        _pad[column] = key;
        _padStamp[column] = Tick();
    }

    /// <summary>When the column last chose <paramref name="key"/>, or 0 when it did not.</summary>
    public long PadStamp(int column, object key) => Equals(_pad[column], key) ? _padStamp[column] : 0;
}
