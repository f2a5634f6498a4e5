/*
 * Names the sound groups and builds each group's mix settings from one row of a soundgroups table.
 * Missing cells fall back to Defaults, and TSL reads the _pc column variants.
 */
using System;
using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Game;
namespace Pelbenia.Core.Audio
{
public enum SoundGroup
{
    GuiSound,
    VoiceOverSound1,
    VoiceOverSound2,
    Environmental,
    Footsteps,
    Weapons,
    NormalSpellEffects,
    AreaSpellEffects,
    Projectile,
    Combat,
    Doors,
}
public sealed record SoundGroupInfo(int Priority, int Volume, int MaxPlaying, bool Interrupt,
    float FullVolumeDistance, float SilentDistance, float PlaybackVariance)
{
    /// <summary>soundgroups.2da defaults for values that are missing.</summary>
    public static readonly SoundGroupInfo Defaults = new(0, 127, 255, true, 10, 20, 0);
    /// <summary>The volume and distance columns carry a _pc suffix in TSL only.</summary>
    public static string Column(string name, GameKind game) => game == GameKind.TSL ? name + "_pc" : name;
    /// <summary>
    /// A missing interrupt cell counts as 1, so it reads as true. Playback variance is clamped, so
    /// 1.5 is read as 1 and a negative value as 0.
    /// </summary>
    public static SoundGroupInfo Read(TwoDATable table, int row, GameKind game) => new(
        table.GetInt(row, "priority") ?? Defaults.Priority,
        table.GetInt(row, Column("volume", game)) ?? Defaults.Volume,
        table.GetInt(row, "maxplaying") ?? Defaults.MaxPlaying,
        (table.GetInt(row, "interrupt") ?? 1) != 0,
        table.GetFloat(row, Column("maxvolumedist", game)) ?? Defaults.FullVolumeDistance,
        table.GetFloat(row, Column("minvolumedist", game)) ?? Defaults.SilentDistance,
        Math.Clamp(table.GetFloat(row, "playbackvariance") ?? 0, 0f, 1f));
}
}
