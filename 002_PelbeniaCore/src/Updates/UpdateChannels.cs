using Pelbenia.Core.Localization;

namespace Pelbenia.Core.Updates;

/// <summary>
/// What the update channels are called and which feed lane each one reads. There are two lanes,
/// Stable and Rc; the Beta channel reads the Rc lane's feed.
/// </summary>
public static class UpdateChannels
{
    /// <summary>
    /// The channel of a build with none chosen: a beta build's is Beta, any other pre-release's Rc,
    /// a release's Stable.
    /// </summary>
    public static UpdateChannel BuildDefault { get; } = DefaultFor(PelbeniaVersion.Current);

    private static UpdateChannel DefaultFor(string version) =>
        !SemanticVersion.TryParse(version, out var parsed) || parsed.PreRelease.Count == 0 ? UpdateChannel.Stable
        : string.Equals(parsed.PreRelease[0], "beta", StringComparison.OrdinalIgnoreCase) ? UpdateChannel.Beta
        : UpdateChannel.Rc;

    /// <summary>The name of the channel's lane in feed file names and logs: "stable" or "rc" (Beta reads the Rc lane).</summary>
    public static string Name(UpdateChannel channel) => Lane(channel).ToString().ToLowerInvariant();

    /// <summary>The channel's name as the launcher shows it on its own.</summary>
    public static string Title(UpdateChannel channel) => Strings.T("launcher.updates.channel_" + channel.ToString().ToLowerInvariant());

    /// <summary>The channel's name as the launcher shows it inside a sentence.</summary>
    public static string TitleInSentence(UpdateChannel channel) => Strings.T("launcher.updates.channel_" + channel.ToString().ToLowerInvariant() + "_in_sentence");

    /// <summary>The lane whose feed and keys the channel reads.</summary>
    public static UpdateChannel Lane(UpdateChannel channel) => channel == UpdateChannel.Stable ? UpdateChannel.Stable : UpdateChannel.Rc;

    /// <summary>Whether a channel was chosen at all.</summary>
    public static bool Honours(UpdateChannel? chosen) => chosen is not null;

    /// <summary>The chosen channel, else the fallback.</summary>
    public static UpdateChannel Effective(UpdateChannel? chosen, UpdateChannel fallback) => Honours(chosen) ? chosen!.Value : fallback;
}
