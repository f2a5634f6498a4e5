namespace Pelbenia.Core.World;

/// <summary>Where a notification lands.</summary>
public enum NotificationHearing
{
    /// <summary>
    /// Live is zero, the default hearing for a new notification.
    /// </summary>
    Live,
    JournalOnly,
    None,
}
