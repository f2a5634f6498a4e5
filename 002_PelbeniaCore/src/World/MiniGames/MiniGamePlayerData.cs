using System.Numerics;
using Pelbenia.Core.Formats.Gff;

namespace Pelbenia.Core.World.MiniGames;

/// <summary>
/// The ARE MiniGame struct's Player: a follower with a camera, a speed range and the tunnel its offset is kept in.
/// </summary>
public sealed class MiniGamePlayerData : MiniGameFollowerData
{
    /// <summary>The camera's model, empty for none.</summary>
    public string Camera { get; private set; } = "";
    /// <summary>Whether the camera turns with the hook.</summary>
    public bool CameraRotate { get; private set; }
    public float MinSpeed { get; private set; }
    public float MaxSpeed { get; private set; }
    public float Acceleration { get; private set; }
    public Vector3 StartOffset { get; private set; }
    public Vector3 TargetOffset { get; private set; }
    public Vector3 TunnelPos { get; private set; }
    public Vector3 TunnelNeg { get; private set; }
    /// <summary>Per axis, nonzero where the offset is not bounded by the tunnel.</summary>
    public Vector3 TunnelInfinite { get; private set; }

    public static MiniGamePlayerData Read(GffStruct player)
    {
        var data = new MiniGamePlayerData();
        data.ReadFollower(player, takeListIndex: false);
        data.Camera = player.GetString("Camera");
        data.CameraRotate = player.GetBool("CameraRotate");
        data.MinSpeed = player.GetFloat("Minimum_Speed");
        data.MaxSpeed = player.GetFloat("Maximum_Speed");
        data.Acceleration = player.GetFloat("Accel_Secs");
        data.StartOffset = Axes(player, "Start_Offset_");
        data.TargetOffset = Axes(player, "Target_Offset_");
        data.TunnelPos = Axes(player, "TunnelPos");
        data.TunnelNeg = Axes(player, "TunnelNeg");
        data.TunnelInfinite = player.GetStruct("TunnelInfinite") is { } infinite
            ? new Vector3(infinite.GetFloat("X"), infinite.GetFloat("Y"), infinite.GetFloat("Z"))
            : Vector3.Zero;
        return data;
    }

    // Three float fields named by a prefix and X, Y and Z.
    private static Vector3 Axes(GffStruct s, string prefix) =>
        new(s.GetFloat(prefix + "X"), s.GetFloat(prefix + "Y"), s.GetFloat(prefix + "Z"));
}
