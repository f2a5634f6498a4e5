/*
 * Value sets with no logic for file comparison status, file class, install source, detected
 * install state and launcher signals.
 */
namespace Pelbenia.Core.Install;

public enum FileStatus {
    Match,
    Differs,
    Missing,
    Extra,
}

public enum InstallFileClass {
    Data,
    Ini,
    Exe,
    Save,
    Other,
}

public enum InstallSource {
    Folder,
    Steam,
    Gog,
    Retail,
}

public enum InstallState {
    NotAGame,
    Vanilla,
    Modded,
    Changed,
    Unknown,
}

public enum LauncherSignal {
    Shown,
    Leaving,
    Back,
}
