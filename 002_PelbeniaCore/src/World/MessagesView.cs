namespace Pelbenia.Core.World;

/// <summary>
/// g_sharedMessagesView's view.set keys.  Dialog is the nag console's console.dialog StackView.
/// </summary>
public enum MessagesView
{
    /// <summary>
    /// Dialog is first, so it is the default value of a zero-initialised MessagesView.
    /// </summary>
    Dialog,
    Feedback,
    Combat,
}
