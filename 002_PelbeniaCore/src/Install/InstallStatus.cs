/*
 * Turns an InstallCheck into a state, file counts and patch ids, and supplies the localized
 * sentences the Welcome screen and the install checks show for it. Of reads the check once.
 * Summary and the static helpers render text on each call.
 */
using Pelbenia.Core.Localization;

namespace Pelbenia.Core.Install;

public sealed record InstallStatus(
    InstallState State,
    int Extras,
    int Differing,
    int Missing)
{
    public IReadOnlyList<string> PatchIds { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Changed and Modded both fall to the last arm, which counts Differing plus Extras as
    /// changed-or-added; for example, 2 differing, 3 extras and 1 missing gives Modified(5, 1).
    /// </summary>
    public string Summary => State switch
    {
        InstallState.NotAGame => Strings.T("launcher.install.not_a_game"),
        InstallState.Vanilla => Strings.T("launcher.setup.validated"),
        InstallState.Unknown => UnrecognisedSummary,
        _ => Modified(Differing + Extras, Missing),
    };

    public IReadOnlyList<string> PatchLines =>
        PatchIds.Select(KnownPatches.FoundLine).ToList();

    public static InstallStatus Of(InstallCheck check)
    {
        if (!check.IsGame)
            return new InstallStatus(InstallState.NotAGame, 0, 0, 0);

        int extras = check.Extras.Count();
        int differing = check.Differing.Count();
        int missing = check.Missing.Count();
        var patches = check.Patches.Select(p => p.Id).ToList();

        if (check.Release is null)
        {
            // Without a matched release, counts are kept only when a closest release exists.
            // Otherwise the Unknown state carries zeros.
            return check.Closest is null
                ? new InstallStatus(InstallState.Unknown, 0, 0, 0) { PatchIds = patches }
                : new InstallStatus(InstallState.Unknown, extras, differing, missing) { PatchIds = patches };
        }

        if (differing > 0 || missing > 0 || extras > 0)
        {
            // Changed or missing files mark the install as Changed. Extra files alone give
            // Modded. Both states use the Modified summary text.
            var state = differing > 0 || missing > 0 ? InstallState.Changed : InstallState.Modded;
            return new InstallStatus(state, extras, differing, missing) { PatchIds = patches };
        }

        return new InstallStatus(InstallState.Vanilla, 0, 0, 0) { PatchIds = patches };
    }

    public static string UnrecognisedSummary => Strings.T("launcher.install.unrecognised");

    /// <summary>
    /// (0, 3) gives the missing-only text, (5, 0) the modified text with 5, and (5, 2) the combined
    /// text. (0, 0) matches the second arm and passes a count of 0.
    /// </summary>
    public static string Modified(int changedOrAdded, int missing) =>
        (changedOrAdded, missing) switch
        {
            (0, > 0) => Strings.N("launcher.install.modified_missing_only", missing),
            (_, <= 0) => Strings.N("launcher.install.modified", changedOrAdded),
            _ => Strings.N("launcher.install.modified_and_missing", changedOrAdded, missing),
        };

    public static string Changed(int count) => Strings.N("launcher.install.changed_files", count);

    public static string PlayedAsItIs => Strings.T("launcher.install.played_as_it_is");

    /// <summary>
    /// Only Steam passes a value into its sentence: the game's Steam app id. Sources other than
    /// Steam or GOG share one generic sentence.
    /// </summary>
    public static string RepairHint(InstallSource source, Pelbenia.Core.Game.GameKind game) => source switch
    {
        InstallSource.Steam => Strings.T("launcher.install.repair_steam", InstallDetector.SteamAppId(game)),
        InstallSource.Gog => Strings.T("launcher.install.repair_gog"),
        _ => Strings.T("launcher.install.repair_other"),
    };
}
