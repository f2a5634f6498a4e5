namespace Pelbenia.Core.Audio;

/// <summary>
/// The speaker setting's fallback rules: the setting is a value; only Surround is conditional
/// on its offer, and so <see cref="Parse"/> is strict while <see cref="Resolve"/> falls back.
/// </summary>
public static class SpeakerSetupRules
{
    /// <summary>
    /// Whether the output device reports a surround mode. Settable so an engine can feed the
    /// device query in.
    /// </summary>
    public static bool? DeviceSurround { get; set; }

    /// <summary>
    /// Accepts names only, in any case and with surrounding whitespace. Numeric text, even of a
    /// defined value, and undefined names give null.
    /// </summary>
    public static SpeakerSetup? Parse(string? text)
    {
        if (!Enum.TryParse<SpeakerSetup>(text?.Trim(), ignoreCase: true, out var setup)
            || !Enum.IsDefined(setup) || int.TryParse(text, out _)) return null;
        return setup;
    }

    /// <summary>
    /// The offer guard: Surround only exists when not reported missing, everything else always
    /// exists.
    /// </summary>
    public static bool Offered(SpeakerSetup setup, bool? deviceSurround)
        => setup != SpeakerSetup.Surround || deviceSurround is not false;

    /// <summary>
    /// Resolve a speaker setting against what the device reports: an undefined choice, or
    /// Surround on a stereo device, falls back to Auto and says so; on a surround device a
    /// front-pair mix needs the plug-in, and falls back to Auto without it.
    /// </summary>
    public static SpeakerOutput Resolve(SpeakerSetup chosen, bool mono, bool deviceSurround, bool plugin)
    {
        if (!Enum.IsDefined(chosen)) chosen = SpeakerSetup.Auto;
        var inUse = chosen == SpeakerSetup.Surround && !deviceSurround ? SpeakerSetup.Auto : chosen;
        // A note is given only when Surround fell back on a stereo device.
        string? note = inUse != chosen ? "Surround chosen on a stereo device: Auto" : null;

        // A stereo device never gets a surround mix or a front-pair mix.
        if (!deviceSurround) return new(chosen, inUse, false, false, mono, note);

        // Mono forces the front pair even when Surround was chosen.
        bool frontOnly = mono || inUse is SpeakerSetup.Stereo or SpeakerSetup.Headphones;
        if (frontOnly && !plugin)
            return new(chosen, SpeakerSetup.Auto, true, false, mono, "no audio plug-in to keep the stereo mix on the front pair: Auto");
        return new(chosen, inUse, !frontOnly, frontOnly, mono, note);
    }
}
