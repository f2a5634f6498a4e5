using Pelbenia.Core.Formats.Mdl;

namespace Pelbenia.Core.World.MiniGames;

/// <summary>
/// The race course's reading of its camera model's clips (MINIGAMES.md P8, par.464-471): the order lights and
/// the gauge's digits, folded from the asks made of the camera, and the speedometer gauge's fraction. What a host
/// draws; nothing of it runs a frame of course.
/// </summary>
public sealed class RaceHud : IDisposable
{
    /// <summary>
    /// The top of the speed scale; speeds at or above it put the needle at 1.
    /// </summary>
    public const float GaugeFull = 300f;   // the gauge's last mark

    // digit places by name prefix: minutes, seconds and hundredths, each tens then ones
    private static readonly string[] DigitPrefixes = ["MinTen", "MinOne", "SecTen", "SecOne", "MilSecTen", "MilSecOne"];
    private static readonly string[] SocketNodes = ["SLightRed", "SLightYellow", "SLightGreen"];
    private static readonly string[] GlowNodes = ["SLightRed01", "SLightYellow01", "SLightGreen01"];

    // the needle moves linearly between these marks, each an equal step of the scale (par.466)
    private static readonly float[] GaugeKnots = [0f, 60f, 100f, 150f, 210f, 300f];

    private readonly MiniGameWorld _game;
    private readonly MiniModel? _camera;
    private readonly int[] _sockets = new int[3];
    private readonly int[] _glows = new int[3];
    private readonly int[] _digits = new int[6];

    /// <summary>-1 until the model is asked for a gear (par.471).</summary>
    public int Gear { get; private set; } = -1;
    public int Meter { get; private set; } = -1;

    public RaceHud(MiniGameWorld game)
    {
        _game = game;
        _camera = game.CameraModel;
        for (int i = 0; i < 3; i++) { _sockets[i] = NodeIndex(SocketNodes[i]); _glows[i] = NodeIndex(GlowNodes[i]); }
        // The display follows asks, not what the camera plays, so misses and dropped names are
        // still read.
        if (_camera is not null) _camera.ClipRequested += OnClip;
    }

    private int NodeIndex(string name)
    {
        var node = _camera?.Model.FindNode(name);
        // -1 marks a node the camera lacks; the light calls check for it before indexing.
        return node is null ? -1 : _camera!.Model.IndexOf(node);
    }

    /// <summary>The camera carries light sockets; false where it lacks them.</summary>
    public bool HasLights => _sockets[0] >= 0;

    /// <summary>Bumps whenever the display changed, so a host redraws only then.</summary>
    public int Version { get; private set; }

    public int Digit(int i) => _digits[i];

    public float Speed => _game.Player?.Speed ?? 0f;
    public float SpeedFraction => GaugeFraction(Speed);

    /// <summary>The needle's fraction of the scale at <paramref name="speed"/>.</summary>
    public static float GaugeFraction(float speed)
    {
        if (speed <= 0f) return 0f;
        for (int i = 1; i < GaugeKnots.Length; i++)
            if (speed < GaugeKnots[i])
                return ((i - 1) + (speed - GaugeKnots[i - 1]) / (GaugeKnots[i] - GaugeKnots[i - 1])) / (GaugeKnots.Length - 1);
        return 1f;
    }

    /// <summary>
    /// One order light as the camera's pose leaves it: shown is its socket's own alpha, lit is its socket's
    /// self-illumination (par.468), glow is its halo node's alpha.
    /// </summary>
    public (float Shown, float Lit, float Glow) Light(int light)
    {
        if (_camera is null || _sockets[light] < 0) return default;
        var pose = _camera.Pose;
        int socket = _sockets[light];
        // Lit is the brightest channel of the socket's illumination, clamped to 0..1, and 0 before
        // any illumination was keyed.
        float lit = pose.IllumKeyed[socket] ? Math.Clamp(Math.Max(pose.Illum[socket].X, Math.Max(pose.Illum[socket].Y, pose.Illum[socket].Z)), 0f, 1f) : 0f;
        float glow = _glows[light] >= 0 ? pose.Alpha[_glows[light]] : 0f;
        return (Math.Clamp(pose.Alpha[socket], 0f, 1f), lit, Math.Clamp(glow, 0f, 1f));
    }

    /// <summary>The greatest of the three sockets' alpha.</summary>
    public float LightsShown
    {
        get { float a = 0; for (int i = 0; i < 3; i++) a = Math.Max(a, Light(i).Shown); return a; }
    }

    /// <summary>Damage asks the camera model has heard (par.207).</summary>
    public int Hits { get; private set; }

    /// <summary>
    /// One heard ask's effect on the display: "damage" counts a hit, and a name ending in a digit sets the gear,
    /// the meter or a digit place (par.140, par.468, par.471).
    /// </summary>
    private void OnClip(MiniModel model, string name, float speed, ClipFlags flags)
    {
        if (name.Length == 0) return;
        if (name.Equals("damage", StringComparison.OrdinalIgnoreCase)) { Hits++; return; }
        char suffix = name[^1];
        if (suffix is < '0' or > '9') return;           // only names ending in a digit change the display
        int digit = suffix - '0';
        // The name must be the prefix plus exactly one digit, so "gear12" or "gearbox3" changes
        // nothing.
        int stem = name.Length - 1;
        // Version grows only on a real change, so repeated asks for the same value leave it alone.
        if (stem == 4 && name.StartsWith("gear", StringComparison.OrdinalIgnoreCase)) { if (Gear != digit) { Gear = digit; Version++; } return; }
        if (stem == 5 && name.StartsWith("meter", StringComparison.OrdinalIgnoreCase)) { if (Meter != digit) { Meter = digit; Version++; } return; }
        for (int i = 0; i < DigitPrefixes.Length; i++)
            if (stem == DigitPrefixes[i].Length && name.StartsWith(DigitPrefixes[i], StringComparison.OrdinalIgnoreCase))
            { if (_digits[i] != digit) { _digits[i] = digit; Version++; } return; }
    }

    public void Dispose()
    {
        if (_camera is not null) _camera.ClipRequested -= OnClip;
    }
}
