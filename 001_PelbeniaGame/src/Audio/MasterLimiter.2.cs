using Godot;

namespace Pelbenia.Game.Audio;

// Keeps the master bus from clipping when many voices play at once; installed once.
public static class MasterLimiter {
    /// <summary>
    /// Just under full scale, so peaks stop short of 0 dBFS.
    /// </summary>
    public const float CeilingDb = -0.3f;

    // Time to relax back down.
    public const float ReleaseSeconds = 0.1f;

    private static AudioEffectHardLimiter? _limiter;

    public static void Install() {
        // A second install would stack a second limiter on the bus.
        if (_limiter != null){
            return;
        }

        _limiter = new AudioEffectHardLimiter { CeilingDb = CeilingDb, Release = ReleaseSeconds, PreGainDb = 0 };
        // Added to the end of the Master bus effect chain.
        AudioServer.AddBusEffect(AudioServer.GetBusIndex("Master"), _limiter);
    }
}
