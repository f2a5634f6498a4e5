/*
 * Value sets with no logic for mods: what blocks a mod, which rows it brings, requirement kinds,
 * save compatibility, targeted weapons and where a run's mod list comes from.
 */
namespace Pelbenia.Core.Mods;

public enum BlockedBy {
    File,
    OverrideFolder,
    GameFiles,
    ModFiles,
    ThisBuild,
    Mod,
}

public enum ModFromRows {
    All,
    Missing,
    Listed,
    AddColumns,
}

public enum ModRequirementKind {
    Mod,
    Capability,
}

public enum ModSaveLevel {
    Any,
    Partial,
    NewGame,
}

public enum ModTargetWeapons {
    Any,
    Melee,
    Ranged,
}

public enum RunModsSource {
    None,
    ContentMods,
    CheckRun,
    Player,
}
