using Pelbenia.Core.Audio;
using Pelbenia.Core.Game;

namespace Pelbenia.Core.Movies;

/// <summary>
/// The stored Movies options: one switch, the playback volume and the mouse buttons.
/// </summary>
public sealed record MovieOptions(bool Disabled = false, int Volume = 100, bool ReverseMouseButtons = false)
{
    public static MovieOptions Load(GameOptions options) =>
        new(options.Game.DisableMovies, options.Sound.MovieVolume, options.Game.ReverseMouseButtons);

    /// <summary>The playback gain at <see cref="Volume"/> (0..100).</summary>
    public float Gain => Volume / 100f;

    /// <summary><see cref="Volume"/> mapped onto 0..127.</summary>
    public int EvilEndingVolume => Math.Clamp(Volume * 127 / 100, 0, 127);

    /// <summary>
    /// The mapped volume goes through the Music group's stream gain rather than Gain.
    /// </summary>
    public float EvilEndingGain(SoundMixer mixer) =>
        mixer.StreamGain(SoundGroup.Music, EvilEndingVolume, 1f, null);
}
