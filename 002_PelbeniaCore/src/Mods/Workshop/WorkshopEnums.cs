/*
 * Value sets for Workshop handling: where the Steam account was found, TslrcmStatus sources, an
 * item's download state and why progress stalled.
 */
namespace Pelbenia.Core.Mods.Workshop;

public enum SteamAccountSource {
    None,
    RunningSteam,
    LastLogin,
}

public enum TslrcmStatus {
    NotInstalled,
    FromWorkshop,
    FromDeadlyStream,
}

public enum WorkshopItemState {
    Installed,
    NotDownloaded,
    UpdateWaiting,
}

public enum WorkshopStallKind {
    None,
    SteamNotRunning,
    NoProgress,
}
