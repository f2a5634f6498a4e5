namespace Pelbenia.Game.Audio;

/// <summary>What a player tracked by <see cref="SoundPlayers"/> plays, for the trace's list of the loudest.</summary>
public enum SoundPlayerKind
{
    Sample3D,
    Stream3D,
    Sample2D,
    Object2D,
    Bed,
    Music,
    Stinger,
    Voice,
    Gui,
    Reverb,
    Movie,
}
