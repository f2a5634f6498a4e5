/*
 * Starts from the saved speaker setup and mono flag, lets the speakers and monoaudio arguments
 * override them, then hands both to SurroundRouting.Configure.
 */
using Pelbenia.Core.Audio;
using Pelbenia.Core.Game;
using Pelbenia.Game.Audio;
using Godot;

namespace Pelbenia.Game;

public partial class Main
{
    // The user's speaker choice, overridden by --speakers and --monoaudio.
    private void ConfigureSpeakers()
    {
        PelbeniaSettings pelbenia = _data.Options.Pelbenia;
        SpeakerSetup speakers = pelbenia.SpeakerSetup;
        bool monoAudio = pelbenia.MonoAudio;
        if (_args.TryGetValue("speakers", out string arg))
        {
            // An unparsable value keeps the saved setup and only warns.
            SpeakerSetup? parsed = SpeakerSetupRules.Parse(arg);
            if (parsed != null)
                speakers = parsed.Value;
            else
                GD.PushWarning("--speakers=" + arg + ": expected auto, headphones, stereo or surround");
        }
        if (_args.TryGetValue("monoaudio", out string mono))
            monoAudio = !(mono == "0" || mono == "off" || mono == "false");
        SurroundRouting.Configure(speakers, monoAudio);
    }
}
