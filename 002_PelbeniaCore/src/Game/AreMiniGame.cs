using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.World.MiniGames;

namespace Pelbenia.Core.Game;

/// <summary>
/// A staged test-run's mini-game (spec SF.TestProgram.6-13): the ARE <c>MiniGame</c> struct's stage motion, DOF, clip planes,
/// music and camera values, its player, enemies and obstacles.
/// </summary>
public sealed class AreMiniGame
{
    public int Type { get; init; }
    /// <summary>Forward speed; falls back to 6 for stage 1, 90 for stage 2, else 0.</summary>
    public float MovementPerSec { get; init; }
    public float LateralAccel { get; init; } = 60f;
    /// <summary>The player's obstacle query plane (spec SF.Radar.34-11/34-12). Anything outside 0-3 stages as 0.</summary>
    public int BumpPlane { get; init; }
    public bool DoBumping { get; init; }
    public bool UseInertia { get; init; }
    /// <summary>DOF property bits. Bits outside 0-7 make the whole value invalid (0).</summary>
    public int Dof { get; init; }
    /// <summary>The MiniGame struct's mouse axis pair and flips (spec SF.TestProgram.9-16).</summary>
    public int MouseAxisX { get; init; }
    public int MouseAxisY { get; init; }
    public bool MouseFlipX { get; init; }
    public bool MouseFlipY { get; init; }
    public string Music { get; init; } = "";
    public float NearClip { get; init; } = 0.1f;
    public float FarClip { get; init; } = 100f;
    public float CameraViewAngle { get; init; } = 65f;
    /// <summary>The player's data (spec SF.TestProgram.6-13/6-14).</summary>
    public MiniGamePlayerData? Player { get; init; }
    /// <summary>The MiniGame struct's enemies, in list order.</summary>
    public IReadOnlyList<MiniGameFollowerData> Enemies { get; init; } = [];
    /// <summary>The MiniGame struct's obstacles, in list order.</summary>
    public IReadOnlyList<MiniGameObstacleData> Obstacles { get; init; } = [];

    /// <summary>The <c>MiniGame</c> struct of the ARE root, or null when absent (a missing field lands on its fallback).</summary>
    public static AreMiniGame? Read(GffStruct areRoot)
    {
        GffStruct? mg = areRoot.GetStruct("MiniGame");
        if (mg is null)
        {
            return null;
        }

        int type = mg.GetInt("Type");
        // Unknown stages behave as none (spec SF.Hazards.10-51).
        type = type is 1 or 2 ? type : 0;
        int bump = mg.GetInt("Bump_Plane");
        int dof = mg.GetInt("DOF");
        float nearClip = mg.GetFloat("Near_Clip", 0.1f);
        // The defaults are 0.1 and 100, so a file that sets only one plane can end up inverted.
        // For example, Near_Clip 200 with Far_Clip missing is swapped to near 100, far 200.
        float farClip = mg.GetFloat("Far_Clip", 100f);
        // Inverted planes are swapped at read (spec SF.Radar.34-13).
        if (nearClip > farClip)
        {
            (nearClip, farClip) = (farClip, nearClip);
        }
        GffStruct? mouse = mg.GetStruct("Mouse");
        var enemies = new List<MiniGameFollowerData>();
        foreach (GffStruct index in mg.GetList("Enemies"))
        {
            // Enemies are read with takeListIndex set, unlike obstacles, which are built directly
            // from their name and scripts.
            enemies.Add(MiniGameFollowerData.Read(index, takeListIndex: true));
        }
        var obstacles = new List<MiniGameObstacleData>();
        foreach (GffStruct obstacle in mg.GetList("Obstacles"))
        {
            obstacles.Add(new MiniGameObstacleData(
                obstacle.GetString("Name"),
                MiniGameFollowerData.ReadScripts(obstacle.GetStruct("Scripts"))));
        }
        return new AreMiniGame
        {
            Type = type,
            MovementPerSec = mg.GetFloat("MovementPerSec", type switch
            {
                1 => 6f,
                2 => 90f,
                _ => 0f,
            }),
            LateralAccel = mg.GetFloat("LateralAccel", 60f),
            BumpPlane = bump is >= 0 and <= 3 ? bump : 0,
            DoBumping = mg.GetBool("DoBumping"),
            UseInertia = mg.GetBool("UseInertia"),
            Dof = (dof & ~0b111) == 0 ? dof : 0,
            MouseAxisX = mouse?.GetInt("AxisX") ?? 0,
            MouseAxisY = mouse?.GetInt("AxisY") ?? 0,
            MouseFlipX = mouse?.GetBool("FlipAxisX") ?? false,
            MouseFlipY = mouse?.GetBool("FlipAxisY") ?? false,
            Music = mg.GetString("Music"),
            NearClip = nearClip,
            FarClip = farClip,
            CameraViewAngle = mg.GetFloat("CameraViewAngle", 65f),
            Player = mg.GetStruct("Player") is GffStruct playerStruct ? MiniGamePlayerData.Read(playerStruct) : null,
            Enemies = enemies,
            Obstacles = obstacles,
        };
    }
}
