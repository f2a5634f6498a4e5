namespace Pelbenia.Core.World;

/// <summary>
/// The lines a conversation's entries show, one after another: each entry's resolved text is
/// shown whole and kept as the last line until the dialogue is torn down.
/// </summary>
internal sealed class DialogTextSplit
{
    /// <summary>The line shown last; empty before the first entry and after a reset.</summary>
    public string Last { get; private set; } = "";

    /// <summary>The line to show for the next entry.</summary>
    public string Next(string text) => Last = text;

    public void Reset() => Last = "";
}
