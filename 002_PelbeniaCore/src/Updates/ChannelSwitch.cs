namespace Pelbenia.Core.Updates;

/// <summary>What moving to another channel offers, by its newest release against the installed build.</summary>
public static class ChannelSwitch
{
    /// <summary>Newer or Older than the installed version; None when they are the same.</summary>
    public static ChannelSwitchOffer Offer(SemanticVersion latest, SemanticVersion installed) =>
        latest > installed ? ChannelSwitchOffer.Newer
        : latest < installed ? ChannelSwitchOffer.Older
        : ChannelSwitchOffer.None;
}
