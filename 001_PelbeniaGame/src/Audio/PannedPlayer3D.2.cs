/*
 * Base for 3D players that reproduce a requested left/right gain pair by where they sit relative
 * to the listener. Godot's own attenuation and doppler are turned off, so level and position come
 * only from `Render`. Instances register with `EnvironmentReverbPlayer` while in the tree.
 * Subclasses compute channel gains, optionally with `Axes`, then call `Render`.
 */
using System;
using Pelbenia.Core.Audio;
using Godot;

namespace Pelbenia.Game.Audio;

public abstract partial class PannedPlayer3D : AudioStreamPlayer3D
{
    /// <summary>
    /// Read from project settings once and shared by all instances.
    /// </summary>
    private static float? _panningStrength;

    internal readonly ReverbSendState ReverbState = new();

    public Vector3 Source { get; set; }

    public float Level { get; private set; }

    public ReverbSendKind ReverbSend { get; set; }

    public (float Left, float Right) Channels { get; private set; }

    public float ReverbVolume { get; protected set; }

    public static MixRules Rules { get; set; } = MixRules.K1;

    protected PannedPlayer3D()
    {
        TreeEntered += () => EnvironmentReverbPlayer.Register(this);
        TreeExiting += () => EnvironmentReverbPlayer.Unregister(this);
        AttenuationModel = AttenuationModelEnum.Disabled;
        AttenuationFilterDb = 0;
        MaxDistance = 0;
        DopplerTracking = DopplerTrackingEnum.Disabled;
        ProcessMode = ProcessModeEnum.Always;
        var ps = _panningStrength ?? (_panningStrength = (float)ProjectSettings.GetSetting(
            "audio/general/3d_panning_strength", 0.5f).AsDouble()).Value;
        // Inverts the project setting, e.g. 0.5 gives 2; a non-positive setting falls back to 1.
        PanningStrength = ps > 0 ? 1 / _panningStrength!.Value : 1;
    }

    public float ListenerDistance() =>
        AudioListener.TryGet(this, out _, out var listener) ? listener.DistanceTo(Source) : 0;

    protected static (float, float) Axes(Transform3D camera, Vector3 listener, Vector3 source)
    {
        var drum = source - listener;
        if (drum.LengthSquared() <= 1e-8f)
            return (0, 0);
        drum = drum.Normalized();
        // Returns the unit direction's components along camera right and camera forward, each in
        // [-1, 1].
        return (drum.Dot(camera.Basis.X), drum.Dot(-camera.Basis.Z));
    }

    protected void Render(Transform3D godotListener, Transform3D axes, Vector3 listener, float left, float right)
    {
        // Euclidean norm of the gains, e.g. left 0.6 and right 0.8 give 1.0.
        var level = MathF.Sqrt(left * left + right * right);
        Level = level;
        Channels = (left, right);
        Vector3 direction;
        if (SurroundRouting.IsSurround &&
            (Source - listener) is var d0 && d0.LengthSquared() > 1e-8f)
        {
            // In surround mode, the true source direction is expressed in the local frame of
            // `axes`.
            direction = axes.Basis.Inverse() * d0.Normalized();
        }
        else
        {
            // With left 0.6 and right 0.8, x = (0.64 - 0.36) / 1 = 0.28 and z = -0.96; equal gains
            // give x = 0, straight ahead.
            var x = level > 0 ? (right * right - left * left) / (level * level) : 0;
            direction = new Vector3(x, 0, -MathF.Sqrt(Math.Max(0, 1 - x * x)));
        }
        // Places the node at unit distance from `godotListener` along `direction`, taken in that
        // listener's own frame.
        GlobalPosition = godotListener.Origin + godotListener.Basis * direction;
        VolumeDb = SoundStreams.Db(level);
        MaxDb = VolumeDb;
    }
}
