namespace Pelbenia.Core.Game;

/// <summary>Whether the music playing during the load screens survives the
/// background-music hides and is handed over to the newly loaded area.</summary>
public static class LoadMusicHandover
{
    /// <summary>The load screens' music survives the hides on TSL only.</summary>
    public static bool SurvivesHide(GameKind game) => game == GameKind.TSL;

    /// <summary>When the real area loads: whether the area's track is the same track
    /// (compared case-insensitively) as the surviving load music, so the area takes
    /// it over. Any other track means the load music must stop.</summary>
    public static bool AreaAdopts(GameKind game, string? areaTrack, string? loadMusic) =>
        SurvivesHide(game) && areaTrack is { Length: > 0 } && loadMusic is { Length: > 0 }
        && string.Equals(areaTrack, loadMusic, StringComparison.OrdinalIgnoreCase);
}
