namespace Pelbenia.Core.World;

/// <summary>
/// A row of a class's feat list: a root feat and the two below it, -1 where a
/// slot is empty, or a caption row with no feats.
/// </summary>
public sealed record FeatChain(int Root, int Second, int Third)
{
    /// <summary>The chain in slot order, root to third.</summary>
    public IEnumerable<int> Feats => new[] { Root, Second, Third };

    /// <summary>The chain's feat at a slot, 0 root to 2 third.</summary>
    public int this[int slot] => slot switch { 0 => Root, 1 => Second, _ => Third };

    /// <summary>The row's caption; null on a feat row.</summary>
    public string? Caption { get; init; }

    /// <summary>A caption row: no feat on any slot.</summary>
    public static FeatChain CaptionRow(string caption) => new(-1, -1, -1) { Caption = caption };
}
