namespace Pelbenia.Core.Audio;

/// <summary>
/// The speaker setting: Auto follows the output device; the others ask for a mix of their own
/// (see <see cref="SpeakerSetupRules.Resolve"/>).
/// </summary>
public enum SpeakerSetup
{
    Auto,
    Headphones,
    Stereo,
    Surround
}
