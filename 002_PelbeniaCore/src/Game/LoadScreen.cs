using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.World;

namespace Pelbenia.Core.Game;

/// <summary>The loading screen between areas: the module's <c>loadscreens</c>
/// screenshot and music, a hint line from the campaign's hint tables
/// (<c>loadscreenhints</c> or, for TSL, <c>loadstoryhints</c>), and the progress
/// values the loading bar shows while an area loads or a game saves.</summary>
public static class LoadScreen
{
    public enum Phase { Rooms, Objects, Setup }

    public const int LoadingStrRef = 42493;
    public const int SavingStrRef = 42528;
    public const string DefaultMusic = "mus_loadscreen";
    public const float MusicFadeSeconds = 0.5f;

    public const int SaveWeight = 10, ServerWeight = 20, PhaseWeight = 23;
    public const int Shown = 30, Last = 99, ObjectStages = 14, SetupSteps = 5;

    public const int HintSwapBelow = 80, HintSwapMs = 9999;

    public static readonly IReadOnlyList<int> SavePartSteps = [5, 10, 15, 20, 25, 30];
    public const int SaveFilesBase = 30, SaveFilesSpan = 60, SaveDone = 100;

    /// <summary>
    /// Phases sit side by side from Shown upward, each PhaseWeight wide: Rooms covers 30-53,
    /// Objects 53-76 and Setup 76-99. For example, Objects at half done gives (int)(30 + 23 + 11.5)
    /// = 64. The fraction is clamped, so an out-of-range fraction still stays in its own phase's
    /// span.
    /// </summary>
    public static int Progress(Phase phase, float fraction) =>
        (int)(Shown + PhaseWeight * (int)phase + PhaseWeight * Math.Clamp(fraction, 0f, 1f));

    /// <summary>
    /// Only every fifth room and the last one report progress, so the bar ends on the Rooms phase's
    /// full value.
    /// </summary>
    public static bool ReportsRoom(int index, int count) => index % 5 == 0 || index == count - 1;
    /// <summary>
    /// With zero or fewer rooms the phase counts as complete rather than dividing by zero.
    /// </summary>
    public static int RoomProgress(int index, int count) =>
        Progress(Phase.Rooms, count <= 0 ? 1f : (float)(index + 1) / count);

    /// <summary>
    /// Scales the finished objects to 0-14 stages using integer division. For example, 7 of 20
    /// objects gives 7 * 14 / 20 = 4. With no objects the stage is already the last one.
    /// </summary>
    public static int ObjectStage(int done, int count) => count > 0 ? done * ObjectStages / count : ObjectStages;
    public static int ObjectProgress(int stage) => Progress(Phase.Objects, stage / (float)ObjectStages);
    public static int SetupProgress(int step) => Progress(Phase.Setup, step / (float)SetupSteps);

    /// <summary>
    /// File saves fill 30 up to just under 90. For example, file 3 of 4 gives 30 + 3 * 60 / 4 = 75.
    /// SaveDone supplies the final 100.
    /// </summary>
    public static int SaveFileProgress(int index, int count) =>
        SaveFilesBase + (count <= 0 ? 0 : index * SaveFilesSpan / count);

    /// <summary>
    /// The fixed part steps come first and end at 30, where the per-file steps begin, so the
    /// sequence never goes backwards.
    /// </summary>
    public static IEnumerable<int> SaveSteps(int fileCount)
    {
        foreach (int part in SavePartSteps) yield return part;
        for (int i = 0; i < fileCount; i++) yield return SaveFileProgress(i, fileCount);
        yield return SaveDone;
    }

    /// <summary>The hint shown while saving: the same choice a transition into
    /// <c>module</c> makes.</summary>
    public static int? SaveHint(TwoDATable table, Campaign campaign, string module, TwoDATable? storyHints = null) =>
        HintFor(table, campaign, module, storyHints);

    /// <summary>Whether the hint should be swapped: the bar is still below
    /// <see cref="HintSwapBelow"/> and the current hint has been shown longer than
    /// <see cref="HintSwapMs"/>.</summary>
    public static bool HintSwapDue(int progress, long elapsedMs) =>
        progress < HintSwapBelow && elapsedMs > HintSwapMs;

    /// <summary>The autosave bar fills up to a tenth of <c>savePercent</c> while the
    /// saved state writes.</summary>
    public static int AutosaveBar(int savePercent) =>
        SaveWeight * Math.Clamp(savePercent, 0, SaveDone) / SaveDone;

    /// <summary>
    /// Autosave files fill from Shown over a span of 30. With zero files the bar stays at Shown.
    /// </summary>
    public static int AutosaveFileProgress(int index, int count) =>
        Shown + (count <= 0 ? 0 : index * 30 / count);

    /// <summary>Advances a per-source byte counter: the current row's value of
    /// <c>column</c> is returned and the counter moves to the next row, starting over
    /// at the first row when the current row's value is 0 or missing.</summary>
    public static int? NextHint(TwoDATable table, string column, ref byte counter)
    {
        // The byte counter can only name rows 0-255. The cast below wraps 255 + 1 back to 0.
        int row = counter;
        int? value = table.GetInt(row, column);
        // A 0 or missing value marks the end of the hint list, so the walk restarts at row 0. Row
        // 0 is read again rather than stepping past it.
        if (value is null or 0) { row = 0; value = table.GetInt(0, column); }
        counter = (byte)(row + 1);
        // The counter still moves on when even row 0 has no hint, but the caller gets null instead
        // of 0.
        return value is null or 0 ? null : value;
    }

    /// <summary>The hint a transition into <c>module</c> draws: a module the campaign
    /// already tracks (or no module) takes the next story hint, a new one the next
    /// gameplay hint.</summary>
    public static int? HintFor(TwoDATable table, Campaign campaign, string module, TwoDATable? storyHints = null)
    {
        // An empty module name, or a module already in ModuleStates, takes a story hint. Only a
        // module not seen before draws a gameplay hint.
        if (module.Length == 0 || campaign.ModuleStates.ContainsKey(module))
            return NextStoryHint(table, campaign, storyHints, module);
        // NextHint needs a ref to a local, so the property is copied in and written back
        // afterwards.
        byte counter = campaign.GamePlayHintCounter;
        int? hint = NextHint(table, GamePlayColumn, ref counter);
        campaign.GamePlayHintCounter = counter;
        return hint;
    }

    /// <summary>The story hint the caption draws without taking it.</summary>
    public static int? PeekStoryHint(TwoDATable table, Campaign campaign,
        TwoDATable? storyHints = null, string module = "")
    {
        if (storyHints is not null) return NextTslStoryHint(storyHints, campaign, module, take: false);
        // The counter is a local copy that is never written back, so peeking leaves the campaign's
        // story position untouched.
        byte counter = campaign.StoryHintCounter;
        return NextHint(table, StoryColumn, ref counter);
    }

    /// <summary>Takes the next story hint: from the TSL story table when given,
    /// otherwise from the table's <c>storyhint</c> column.</summary>
    public static int? NextStoryHint(TwoDATable table, Campaign campaign,
        TwoDATable? storyHints = null, string module = "")
    {
        if (storyHints is not null) return NextTslStoryHint(storyHints, campaign, module, take: true);
        byte counter = campaign.StoryHintCounter;
        int? hint = NextHint(table, StoryColumn, ref counter);
        campaign.StoryHintCounter = counter;
        return hint;
    }

    public const string GamePlayColumn = "gameplayhint", StoryColumn = "storyhint";

    public const string TslStoryHintTable = "loadstoryhints", TslStoryColumn = "storyhint",
        TslAreaColumn = "areanumber";

    /// <summary><c>loadstoryhints</c> is keyed by areanumber (0-9): a module takes its
    /// leading digit and only that area's rows hint there, walking that area's own
    /// section from its own counter.</summary>
    public const int StoryHintAreas = 10;

    public static TwoDATable? TslStoryHints(GameData data) =>
        data.IsTsl ? data.TryGet2DA(TslStoryHintTable) : null;

    public static int? StoryArea(string module) =>
        module.Length > 0 && module[0] is >= '0' and <= '9' ? module[0] - '0' : null;

    public static int? NextTslStoryHint(TwoDATable table, Campaign campaign,
        string module, bool take)
    {
        // A module name that doesn't start with a digit has no area and gets no TSL story hint.
        if (StoryArea(module) is not int area || table.RowCount == 0) return null;
        int row = campaign.StoryHintCounters[area];
        // RowCount + 1 tries let the scan wrap once from the saved row and look at every row,
        // including the starting one.
        for (int tries = 0; tries <= table.RowCount; tries++)
        {
            if (row >= table.RowCount) row = 0;
            if (table.GetInt(row, TslAreaColumn) == area)
            {
                // The area's counter points just past the matched row, so the next take continues
                // after it.
                if (take) campaign.StoryHintCounters[area] = (byte)(row + 1);
                // A matched row with a 0 or missing hint still returns null, even though the
                // counter has already moved on.
                return table.GetInt(row, TslStoryColumn) is int hint and not 0 ? hint : null;
            }
            row++;
        }
        return null;
    }

    /// <summary>The table row for the module or, failing that, the first
    /// <c>DEFAULT</c> row, both matched case-insensitively.</summary>
    public static int? Row(TwoDATable table, string module)
    {
        int? fallback = null;
        for (int row = 0; row < table.RowCount; row++)
        {
            string label = table.RowLabels[row];
            if (label.Equals(module, StringComparison.OrdinalIgnoreCase)) return row;
            // Only the first DEFAULT row is kept. A matching module name anywhere in the table
            // still wins over it.
            if (fallback is null && label.Equals("default", StringComparison.OrdinalIgnoreCase)) fallback = row;
        }
        return fallback;
    }

    public static string Music(TwoDATable table, string module) =>
        Row(table, module) is int row && table.GetString(row, "musicresref") is { Length: > 0 } resref
            ? resref : DefaultMusic;

    /// <summary>The screenshot texture for the module: the <c>loadscreens</c>
    /// <c>bmpresref</c>, falling back to the module's <c>load_*</c> TGA/TPC and
    /// finally the table's DEFAULT line; empty when there's none.</summary>
    public static string ScreenshotTexture(GameData data, string module)
    {
        TwoDATable? table = data.TryGet2DA("loadscreens");
        // FindRow is used here, unlike Row above, and a missing table counts as no row.
        int row = table?.FindRow(module) ?? -1;
        if (row >= 0 && table!.GetString(row, "bmpresref") is { Length: > 0 } bmp)
            return bmp;
        string conventional = "load_" + module;
        if (data.Resources.Contains(new(conventional, Resources.ResourceType.Tga))
            || data.Resources.Contains(new(conventional, Resources.ResourceType.Tpc)))
            return conventional;
        // The DEFAULT line is tried only after the conventional load_ texture. A missing DEFAULT
        // row or value gives "".
        int defaultRow = table?.FindRow("default") ?? -1;
        return defaultRow < 0 ? "" : table!.GetString(defaultRow, "bmpresref") ?? "";
    }
}
