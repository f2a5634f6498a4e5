/*
 * Value sets for recommended mods: the stage of an ongoing install and a mod's current install
 * status.
 */
namespace Pelbenia.Core.Mods.Recommended;

public enum RecommendedModStage {
    Downloading,
    Verifying,
    Installing,
}

public enum RecommendedModStatus {
    NotInstalled,
    InstalledOff,
    InstalledOn,
    UpdateAvailable,
    InGameFolder,
    InGameFolderOlder,
}
