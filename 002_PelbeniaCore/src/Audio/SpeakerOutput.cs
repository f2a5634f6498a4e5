namespace Pelbenia.Core.Audio;

/// <summary>
/// What a speaker setting asks of the device — <see cref="SpeakerSetupRules.Resolve"/>'s
/// answer, carrying the choice along so a player can be shown both.
/// </summary>
public readonly record struct SpeakerOutput(
    SpeakerSetup Chosen,
    SpeakerSetup InUse,
    bool SurroundMix,
    bool FrontPairOnly,
    bool Mono,
    string? Note)
{
    /// <summary>
    /// Any output that is not a surround mix counts as stereo, mono included.
    /// </summary>
    public bool StereoMix => !SurroundMix;
}
