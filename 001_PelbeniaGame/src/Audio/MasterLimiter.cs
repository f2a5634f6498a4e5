using Godot;

namespace Pelbenia.Game.Audio;

/// <summary>
/// The last stage on the Master bus: a hard limiter (CeilingDb -0.3 dB) with a
/// highpass filter in front of it. No dynamics beyond the limiter itself.
///
/// The chain, in order (AudioServer.AddBusEffect placed at 0 each time, so the
/// last attached runs first):
///     HighPassFilter 20 Hz  — runs FIRST, 6 dB/oct: below 20 Hz there is
///                             nothing to hear
///     HardLimiter -0.3 dB   — LAST, behind the filter
/// </summary>
public static class MasterLimiter
{
    /// <summary>dBFS ceiling on the Master bus.</summary>
    public const float CeilingDb = -0.3f;

    /// <summary>Limiter release: 100 ms.</summary>
    public const float ReleaseSeconds = 0.1f;

    /// <summary>Highpass cutoff, Hz. Placed before the limiter.</summary>
    public const float HighPassHz = 20f;

    private static AudioEffectHardLimiter? _limiter;
    private static AudioEffectHighPassFilter? _highPass;

    /// <summary>Attaches the limiter and then the highpass filter to the front
    /// of Master's chain, so the filter runs first. Idempotent.</summary>
    public static void Install()
    {
        // Only _limiter is checked, so a second call adds nothing and the pair never appears twice
        // on Master.
        if (_limiter is not null) return;
        int master = AudioServer.GetBusIndex("Master");

        _limiter = new AudioEffectHardLimiter { CeilingDb = CeilingDb, Release = ReleaseSeconds, PreGainDb = 0f };
        AudioServer.AddBusEffect(master, _limiter, 0);

        _highPass = new AudioEffectHighPassFilter { CutoffHz = HighPassHz, Resonance = 0.7071f, Db = AudioEffectFilter.FilterDB.Filter6Db };
        // This is also inserted at 0, which pushes the limiter to 1, so the chain runs filter then
        // limiter, ahead of any effects Master already had. Inserting in the other order would put
        // the limiter first.
        AudioServer.AddBusEffect(master, _highPass, 0);
    }

    /// <summary>The limiter's position in Master's effect chain; -1 before
    /// Install or when it is not found.</summary>
    public static int LimiterIndex()
    {
        if (_limiter is null) return -1;
        int master = AudioServer.GetBusIndex("Master");
        ulong id = _limiter.GetInstanceId();
        // The index is searched by instance id rather than assumed, because effects added at 0
        // later shift it.
        for (int i = 0; i < AudioServer.GetBusEffectCount(master); i++)
            if (AudioServer.GetBusEffect(master, i).GetInstanceId() == id) return i;
        return -1;
    }
}
