using Pelbenia.Core.Formats.TwoDA;
namespace Pelbenia.Core.Audio;

/// <summary>One sound group's settings, read from its table row, preferring the <c>_pc</c> columns where the table has them.</summary>
public sealed record SoundGroupInfo(
    int Priority, int Volume, int MaxPlaying, bool Interrupt, float FullVolumeDistance, float SilentDistance, float PlaybackVariance)
{
    public static readonly SoundGroupInfo Defaults = new(0, 127, 255, true, 10, 20, 0);

    /// <summary>
    /// Falls back per column: "volume" reads "volume_pc" only if that column exists. Priority,
    /// maxplaying, interrupt and variance never use _pc columns.
    /// </summary>
    public static string Column(TwoDATable table, string name) => table.ColumnIndex(name + "_pc") < 0 ? name : name + "_pc";
    /// <summary>Whether the table carries the <c>volume_pc</c> column.</summary>
    public static bool HasPcColumns(TwoDATable table) => table.ColumnIndex("volume_pc") >= 0;

    /// <summary>
    /// Missing cells take the defaults; interrupt is true unless a present cell is 0, and variance
    /// is clamped to 0–1.
    /// </summary>
    public static SoundGroupInfo Read(TwoDATable table, int row) => new(
        table.GetInt(row, "priority") ?? Defaults.Priority,
        table.GetInt(row, Column(table, "volume")) ?? Defaults.Volume,
        table.GetInt(row, "maxplaying") ?? Defaults.MaxPlaying,
        table.GetInt(row, "interrupt") is { } i ? i != 0 : true,
        table.GetFloat(row, Column(table, "maxvolumedist")) ?? Defaults.FullVolumeDistance,
        table.GetFloat(row, Column(table, "minvolumedist")) ?? Defaults.SilentDistance,
        Math.Clamp(table.GetFloat(row, "playbackvariance") ?? 0, 0, 1));
}
