/*
 * Value sets for updates: channel switch offers, release lanes, update channels and update status.
 */
namespace Pelbenia.Core.Updates;

public enum ChannelSwitchOffer {
    None,
    Newer,
    Older,
}

public enum ReleaseLane {
    Production,
    Test,
}

public enum UpdateChannel {
    Stable,
    Beta,
    Rc,
}

public enum UpdateStatus {
    UpToDate,
    Available,
}
