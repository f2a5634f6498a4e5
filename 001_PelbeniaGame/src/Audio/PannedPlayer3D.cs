using Pelbenia.Core.Audio;

using Godot;

using System;

namespace Pelbenia.Game.Audio;

public abstract partial class PannedPlayer3D : AudioStreamPlayer3D
{
    public static MixRules Rules { get; set; } = MixRules.K1;

    static float? _panningStrength;

    public Vector3 Source { get; set;  }
    public float Level { get; private set; }
    public ReverbSendKind ReverbSend { get; set; }
    public (float Left, float Right) Channels { get; private set; }
    public float ReverbVolume { get; protected set; }

    bool _held;
    public bool Held
    {
        get => _held;
        set
        {
            _held = value;
            if (value)
                VolumeDb = MaxDb = SoundStreams.Db(0f);
        }
    }

    internal readonly ReverbSendState ReverbState = new ReverbSendState();

	protected PannedPlayer3D()
	{
		// The player is in the reverb only while it is in the scene.
		TreeEntered += () => EnvironmentReverbPlayer.Register(this);
		TreeExiting += () => EnvironmentReverbPlayer.Unregister(this);

		// Volume comes only from Render, so distance attenuation and Doppler stay off.
		AttenuationModel = AttenuationModelEnum.Disabled;
		AttenuationFilterDb = 0f;
		MaxDistance = 0f;
		DopplerTracking = DopplerTrackingEnum.Disabled;
		ProcessMode = ProcessModeEnum.Always;

		// Cancel the project's 3D panning strength for this player only; the global
		// setting is left untouched.
		float global = _panningStrength ?? (_panningStrength =
			(float)ProjectSettings.GetSetting("audio/general/3d_panning_strength", 0.5f).AsDouble()).Value;
		// Cancels the global strength for this player only: a global 0.5 gives 2, so the product
		// is 1. A global of zero or less leaves 1, which avoids dividing by zero.
		PanningStrength = global > 0f ? 1f / _panningStrength!.Value : 1f;
	}

    /// <summary>Distance from the listener to the source; 0 when no listener is current.</summary>
    public float ListenerDistance()
    {
        if (!AudioListener.TryGet(this, out _, out var listener))
            return 0f;

        return listener.DistanceTo(Source);
    }

    /// <summary>
    /// Projections of the direction to the source onto the camera's right (X) and
    /// forward (-Z) axes. Both zero for a source at the listener.
    /// </summary>
    protected static (float X, float Z) Axes(Transform3D camera, Vector3 listener, Vector3 source)
    {
        var to = source - listener;
        if (to.LengthSquared() <= 1e-8f)
            return (0f, 0f);

        var to01 = to.Normalized();
        return (to01.Dot(camera.Basis.X), to01.Dot(-camera.Basis.Z));
    }

    /// <summary>
    /// Place the player around the Godot listener from the channel gains, recording the
    /// level and channels it was given. Held players are silent.
    /// </summary>
    protected void Render(
        Transform3D godotListener, Transform3D axes, Vector3 listener, float left, float right)
    {
        // Combined power of both gains, so left 0.6 and right 0.8 give a level of 1.
        var level = MathF.Sqrt(left * left + right * right);
        Level = level;
        Channels = (left, right);

        // Mono splits the power equally, so a level of 1 gives about 0.707 per channel.
        if (SurroundRouting.Mono) { left = right = level * MathF.Sqrt(0.5f); }

        Vector3 placed;
        var volume = level;
        var to = Source - listener;
        // A source at the listener can't be normalized, so it falls through to the later branches.
        if (SurroundRouting.SurroundMix && to.LengthSquared() > 1e-8f)
        {
            // The direction to the source expressed in the axes' frame, then placed
            // around the Godot listener.
            placed = axes.Basis.Inverse() * to.Normalized();
        }
        else if (SurroundRouting.FrontPairOnly)
        {
            // Restores the effective strength from the cached global, so a global 0.5 gives
            // 0.5·2·2 = 2.
            var strength = _panningStrength.GetValueOrDefault(0.5f) * 2f * PanningStrength;
            var (x, z, placementLevel) = FrontPairPanning.Place(left, right, SurroundRouting.MainSpeakers, strength);
            placed = new Vector3((float)x, 0f, (float)z);
            volume = (float)placementLevel;
        }
        else
        {
            // Placed at flatness = (r²-l²)/(l²+r²) along x, with the remainder along -Z ahead.
            var flatness = level > 0f ? (right * right - left * left) / (level * level) : 0f;
            // Left 0.6 and right 0.8 give flatness 0.28 and z −0.96, a unit vector on the front
            // half.
            placed = new Vector3(flatness, 0f, -MathF.Sqrt(Math.Max(0f, 1f - flatness * flatness)));
        }
        GlobalPosition = godotListener.Origin + godotListener.Basis * placed;
        VolumeDb = SoundStreams.Db(_held ? 0f : volume);
        // Keep the cap at the player's own volume.
        MaxDb = VolumeDb;
    }
}
