/*
 * Extends the track follower with the player's free offset from the hook, speed limits and a
 * tunnel box that bounds the offset. In the TSL game type, rotating models follow an aim transform
 * built from the offset read as Euler angles; otherwise they are translated by the offset in the
 * hook's frame. A turret camera, when present, is placed with the other models and replays every
 * animation the player plays. Clamp keeps offsets inside the tunnel or wraps angle axes in the TSL
 * type.
 */
using System.Numerics;
using Pelbenia.Core.Game;
using Pelbenia.Core.Rendering;

namespace Pelbenia.Core.World.MiniGames;

public sealed class MiniPlayer : TrackFollower
{
    internal bool BankSettled;

    internal Vector3 InertiaPosition, InertiaVelocity;

    internal MiniPlayer(
        MiniGameWorld game, int slot, MiniGamePlayerData data,
        MiniModel track, Vector3 trackPosition) : base(game, slot, data, track, trackPosition)
    {
        MinSpeed = data.MinSpeed;
        MaxSpeed = data.MaxSpeed;
        Acceleration = data.Acceleration;
        TunnelPos = data.TunnelPos;
        TunnelNeg = data.TunnelNeg;
        TunnelInfinite = data.TunnelInfinite;
        // Origin and Offset both start at the start offset; ClampAxis measures the tunnel limits
        // from Origin.
        Origin = data.StartOffset;
        Offset = data.StartOffset;
        TargetOffset = data.TargetOffset;
    }

    public float MinSpeed { get; internal set; }
    public float MaxSpeed { get; internal set; }
    public float Acceleration { get; internal set; }
    public Vector3 Offset { get; internal set; }

    // Tunnel constraints.
    public Vector3 TunnelPos { get; internal set; }
    public Vector3 TunnelNeg { get; internal set; }
    public Vector3 TunnelInfinite { get; internal set; }

    // Origin and target offsets.
    public Vector3 Origin { get; internal set; }
    public Vector3 TargetOffset { get; internal set; }

    // Turret camera model.
    public MiniModel? TurretCamera { get; internal set; }

    // Aim rotation and transform.
    public Matrix4x4 AimRotation =>
        Game.Type is (int)MiniGameType.TSL ? TurretRotation(Offset) : Matrix4x4.Identity;
    /// <summary>
    /// The aim rotation is applied in the hook's local frame, before the hook transform.
    /// </summary>
    public Matrix4x4 AimWorld => AimRotation * HookWorld;
    /// <summary>
    /// Angles are in degrees and composed Y, X, Z; with row vectors, the Y rotation acts on a point
    /// first.
    /// </summary>
    internal static Matrix4x4 TurretRotation(Vector3 angles) =>
        Matrix4x4.CreateRotationY(angles.Y * Geometry.Deg2Rad)
        * Matrix4x4.CreateRotationX(angles.X * Geometry.Deg2Rad)
        * Matrix4x4.CreateRotationZ(angles.Z * Geometry.Deg2Rad);

    public override void PlayAnimation(string name, float speed, ClipFlags flags)
    {
        base.PlayAnimation(name, speed, flags);
        var camera = TurretCamera;
        // A removed camera is skipped, so it mirrors animations only while it is still in the
        // world.
        if (camera != null && !camera.Removed)
            camera.Play(name, speed, flags);
    }

    internal override void PlaceExtraModels()
    {
        var camera = TurretCamera;
        // Runs from PlaceModels after the regular models and before the gun banks, so the camera
        // uses the HookWorld just evaluated.
        if (camera != null)
            camera.World = ModelWorld(camera);
    }
    public bool Bumped { get; internal set; }
    public float JumpSpeed { get; internal set; }
    public Vector3 LateralVelocity { get; internal set; }
    public Vector3 LateralPosition { get; internal set; }
    public Vector3 PreviousInput { get; internal set; }

    // Banking state and level.
    public float Bank { get; internal set; }
    public int BankLevel { get; internal set; }

    private protected override Matrix4x4 ModelWorld(MiniModel model)
    {
        if (!model.Rotating)
            return Matrix4x4.CreateTranslation(HookWorld.Translation);
        // Rotating models follow the aim transform in this game type,
        // else the player offset.
        if (Game.Type == (int)MiniGameType.TSL)
            return AimWorld;
        // Here Offset is a displacement in the hook's local frame: an offset of (0,0,2) moves the
        // model 2 units along the hook's local Z axis.
        return Matrix4x4.CreateTranslation(Offset) * HookWorld;
    }

    // Clamps each axis to the tunnel constraints.
    internal Vector3 Clamp(Vector3 v) => new(
        ClampAxis(v.X, 0), ClampAxis(v.Y, 1), ClampAxis(v.Z, 2));

    private float ClampAxis(float value, int axis)
    {
        // A zero TunnelInfinite component marks a bounded axis; any other value makes the axis
        // unbounded.
        var infinite = axis == 0 ? TunnelInfinite.X : axis == 1 ? TunnelInfinite.Y : TunnelInfinite.Z;
        if (infinite == 0)
        {
            var origin = axis == 0 ? Origin.X : axis == 1 ? Origin.Y : Origin.Z;
            var positive = origin + (axis == 0 ? TunnelPos.X : axis == 1 ? TunnelPos.Y : TunnelPos.Z);
            var negative = origin + (axis == 0 ? TunnelNeg.X : axis == 1 ? TunnelNeg.Y : TunnelNeg.Z);
            // With origin 10, TunnelPos 5 and TunnelNeg -5, the axis is bounded to [5, 15], so 17
            // becomes 15 and 3 becomes 5.
            if (value > positive) return positive;
            if (value < negative) return negative;
            return value;
        }
        // Infinite axes wrap around a full turn in this game type.
        if (Game.Type == (int)MiniGameType.TSL)
        {
            // Only one turn is added or removed, so 365 becomes 5 and -10 becomes 350.
            if (value > 359) return value - 360;
            if (value < 0) return value + 360;
        }
        // Unbounded axes in other game types pass through unchanged.
        return value;
    }
}
