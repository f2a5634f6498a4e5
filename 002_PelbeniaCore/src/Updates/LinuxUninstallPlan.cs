namespace Pelbenia.Core.Updates;

/// <summary>
/// What uninstalling the running release folder is allowed to delete. Computed before the process exits (docs/installer.md "Linux uninstall").
/// </summary>
/// <param name="Install">The release folder.</param>
/// <param name="Entries">Paths relative to the folder, files and their parents.</param>
/// <param name="Leftovers">Files in the folder that aren't part of the release.</param>
/// <param name="UserData">The AppPlaces Data paths not under the folder.</param>
/// <param name="EmptyParents">The chain of folders above the release folder that is empty right now.</param>
/// <param name="Refusal">Empty when deleting is allowed, the reason why not otherwise.</param>
public sealed record LinuxUninstallPlan(
    string Install,
    IReadOnlyList<string> Entries,
    IReadOnlyList<string> Leftovers,
    IReadOnlyList<string> UserData,
    IReadOnlyList<string> EmptyParents,
    string Refusal)
{
    /// <summary>What is logged for the refusal; the refusal itself unless set otherwise.</summary>
    public string RefusalLog { get; init; } = Refusal;
}
