using Pelbenia.Core.Game;
using Pelbenia.Core.Install;
using Pelbenia.Core.Mods.Workshop;

namespace Pelbenia.Core.Mods;

// What a mod run is asked to do.
public sealed record RunModsRequest(
    GameKind Game,
    string InstallRoot,
    IReadOnlyList<string> SearchFrom,
    LauncherPaths Paths)
{
    /// <summary>
    /// These are set by object initializers; left unset they are null or false.
    /// </summary>
    public string? ContentMods { get; init; }
    public bool NoMods { get; init; }
    public bool CheckRun { get; init; }
    public WorkshopSnapshot? Workshop { get; init; }
}

// The mods a run found, and where the list came from.
public sealed record RunModsList(
    RunModsSource Source,
    IReadOnlyList<Mod> Mods,
    Func<string, bool> Installed = null,
    GameSourceRecord? Record = null)
{
    // The release a run names: the one given in place, else the recorded one when
    // the list is the player's own.
    public string? Release(string? inplace) =>
        string.IsNullOrEmpty(inplace)
            ? Source == RunModsSource.Player ? Record?.ReleaseId : null
            : inplace;
}

// What a run starts with: the mods it applies, those it leaves out, what they
// require, and the patcher that applies them.
public sealed record RunModsStart(
    IReadOnlyList<Mod> Mods,
    IReadOnlyList<ModLeftOut> LeftOut,
    IReadOnlyList<string> Requires,
    ModPatcher Patcher);
