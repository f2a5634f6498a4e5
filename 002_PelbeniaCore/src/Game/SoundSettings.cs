namespace Pelbenia.Core.Game;

/// <summary>
/// The Sound options tab's settings.
/// </summary>
public sealed class SoundSettings(GameOptions o)
{
    public int MusicVolume { get => o.GetInt(OptionsSchema.MusicVolume); set => o.Set(OptionsSchema.MusicVolume, value); }
    public int VoiceoverVolume { get => o.GetInt(OptionsSchema.VoiceoverVolume); set => o.Set(OptionsSchema.VoiceoverVolume, value); }
    public int SoundEffectsVolume { get => o.GetInt(OptionsSchema.SoundEffectsVolume); set => o.Set(OptionsSchema.SoundEffectsVolume, value); }
    public int MovieVolume { get => o.GetInt(OptionsSchema.MovieVolume); set => o.Set(OptionsSchema.MovieVolume, value); }

    /// <summary>Read-only here.</summary>
    public bool DisableSound => o.GetBool(OptionsSchema.DisableSound);

    /// <summary>
    /// The voice counts, DisableSound and the environment-effect keys have no setters and are not
    /// reset by SetDefaults.
    /// </summary>
    public int Number2DVoices => o.GetInt(OptionsSchema.Number2DVoices);

    public int Number3DVoices => o.GetInt(OptionsSchema.Number3DVoices);

    /// <summary>The stored 2D/3D bias, or null while the key is unset.</summary>
    public float? Bias2D3D => o.Get(OptionsSchema.Bias2D3D) is { } v ? (float)v : null;

    public bool EnvironmentEffectsNonstreaming => o.GetBool(OptionsSchema.EnvironmentEffectsNonstreaming);

    public bool EnvironmentEffectsStreaming => o.GetBool(OptionsSchema.EnvironmentEffectsStreaming);

    /// <summary>
    /// Restores the volume defaults: music, voice-over and sound effects at
    /// 85, movies at 100.
    /// </summary>
    public void SetDefaults()
    {
        // These values are literals and do not come from the schema defaults.
        MusicVolume = 85;
        VoiceoverVolume = 85;
        SoundEffectsVolume = 85;
        MovieVolume = 100;
    }
}
