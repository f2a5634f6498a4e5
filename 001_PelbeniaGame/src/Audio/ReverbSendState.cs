using Pelbenia.Core.Formats.Audio;

namespace Pelbenia.Game.Audio;

/// <summary>
/// What <see cref="EnvironmentReverbPlayer"/> keeps of one positional player: the sample send factor latched when
/// the sample started, and the sound whose frames it reads into the reverb's input.
/// </summary>
internal sealed class ReverbSendState
{
    /// <summary>The environment's sample send factor when the sample started; 0 before it has.</summary>
    public float Factor;

    /// <summary>The sound the player was last read from, so a new stream is noticed.</summary>
    public SoundFile? Sound;
}
