using StrRef = Pelbenia.Core.Localization.GameStrRef;

namespace Pelbenia.Core.Mods.Recommended;

/// <summary>One recommended-mod row's own values: its place in what Pelbenia recommends, and what it has done about it.</summary>
public sealed record RecommendedModRow(
    RecommendedMod Mod,
    RecommendedModStatus Status,
    ModEntry? Managed,
    bool On,
    bool UnrecognisedBuild,
    string? LeftOutReason)
{
    /// <summary>A switch speaks instead of a download while the mod is here.</summary>
    public bool ShowsToggle =>
        Status is RecommendedModStatus.InstalledOn or RecommendedModStatus.InstalledOff
            or RecommendedModStatus.UpdateAvailable;

    /// <summary>
    /// Only NotInstalled offers a download; hand-installed copies offer neither a download nor a
    /// toggle.
    /// </summary>
    public bool ShowsDownload => Status == RecommendedModStatus.NotInstalled;

    /// <summary>
    /// An outdated copy shows both the toggle and the update.
    /// </summary>
    public bool ShowsUpdate => Status == RecommendedModStatus.UpdateAvailable;

    /// <summary>The status as the name line speaks it; null for every status but the two game-folder ones.</summary>
    public string? StatusLabel =>
        Status switch
        {
            RecommendedModStatus.InGameFolder => Pelbenia.Core.Localization.Strings.T("launcher.recommended.label_in_game_folder"),
            RecommendedModStatus.InGameFolderOlder => Pelbenia.Core.Localization.Strings.T("launcher.recommended.label_older_in_game_folder"),
            _ => null,
        };

    /// <summary>What the launcher colours the row's border by.</summary>
    public bool Warning => LeftOutReason is not null || Managed is { Mod: null } || Managed?.BuildProblem is not null;

    /// <summary>The row's whole explanation.</summary>
    public string Tooltip
    {
        get
        {
            var installedVersion = Managed?.Mod?.Version;
            // An empty version string is treated as no version, so no trailing space is added to
            // the title.
            var shownVersion = installedVersion is { Length: > 0 } ? installedVersion : null;
            var lines = new List<string>
            {
                // The toggle shows no caption of its own, so the version joins the title here.
                ShowsToggle && shownVersion is not null ? Mod.Title + " " + shownVersion
                    : ShowsDownload ? Mod.Title + " " + Mod.Version : Mod.Title,
                Mod.Description,
            };
            switch (Status)
            {
                case RecommendedModStatus.NotInstalled:
                    lines.Add(Pelbenia.Core.Localization.Strings.T("launcher.recommended.tooltip_not_installed"));
                    break;
                case RecommendedModStatus.UpdateAvailable:
                    lines.Add(Pelbenia.Core.Localization.Strings.T("launcher.recommended.tooltip_update", Mod.Version));
                    break;
                case RecommendedModStatus.InGameFolder:
                    lines.Add(Pelbenia.Core.Localization.Strings.T("launcher.recommended.tooltip_in_game_folder"));
                    break;
                case RecommendedModStatus.InGameFolderOlder:
                    lines.Add(Pelbenia.Core.Localization.Strings.T("launcher.recommended.tooltip_older_in_game_folder"));
                    break;
            }

            if (UnrecognisedBuild)
            {
                lines.Add(Pelbenia.Core.Localization.Strings.T("launcher.recommended.tooltip_unrecognised_build"));
            }

            // An entry whose mod failed to parse is reported as unreadable, with the entry's own
            // problem text.
            if (Managed is { Mod: null } unreadable)
            {
                lines.Add("⚠ " + Pelbenia.Core.Localization.Strings.T("launcher.recommended.tooltip_unreadable", unreadable.Problem));
            }

            if (Managed?.BuildProblem is { } buildProblem)
            {
                lines.Add("⚠ " + Pelbenia.Core.Localization.Strings.T("launcher.mods.tooltip_build_failed", buildProblem));
            }

            if (LeftOutReason is { } reason)
            {
                lines.Add("⚠ " + Pelbenia.Core.Localization.Strings.T("launcher.recommended.tooltip_left_out", reason));
            }

            // Empty lines, such as a blank description, are dropped so the tooltip has no gaps.
            return string.Join("\n", lines.Where(l => l.Length > 0));
        }
    }
}
