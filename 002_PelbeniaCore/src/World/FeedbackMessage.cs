namespace Pelbenia.Core.World;

//! One entry in the combat feedback log. (§7)
public readonly record struct FeedbackMessage(string Text, uint Category, bool Red, bool Combat = false);

//! One entry in the spoken dialogue log. (§7)
public readonly record struct DialogMessage(string Text, string Speaker)
{
    /// <summary>
    /// An empty speaker gives the bare text with no colon.
    /// </summary>
    public string RowText => Speaker.Length > 0 ? $"{Speaker}: {Text}" : Text;
}
