/*
 * Turns a parsed GFF tree for a GIT file into typed area data: placed objects from nine named
 * lists, camera anchors, and the area's audio and restrict settings. Read builds a GitFile in one
 * pass and fills its lists in a fixed order. Each object's position and facing come from one of
 * two field layouts. Missing fields fall back to defaults, so a sparse or empty root still gives a
 * usable file.
 */
using System.Numerics;
using Pelbenia.Core.Formats.Gff;

namespace Pelbenia.Core.Game;

/// <summary>A camera anchor from a GIT <c>CameraList</c>.</summary>
public sealed record GitCamera(
    int Id,
    Vector3 Position,
    float Height,
    Quaternion Orientation,
    float Pitch,
    float FieldOfView,
    float MicRange = 0f
)
{
    /// <summary>
    /// Pitch is in degrees (90 becomes π/2). With System.Numerics row vectors the pitch around X
    /// applies first, then the orientation, then a move to Position raised by Height on Z.
    /// </summary>
    public Matrix4x4 Transform =>
        Matrix4x4.CreateRotationX(Pitch * MathF.PI / 180f)
        * Matrix4x4.CreateFromQuaternion(Orientation)
        * Matrix4x4.CreateTranslation(Position + new Vector3(0f, 0f, Height));
}

/// <summary>The GIT <c>AreaProperties</c> audio fields: the area's music and ambience picks.</summary>
public sealed record GitAreaAudio(
    int MusicDay,
    int MusicNight,
    int MusicBattle,
    int MusicDelay,
    int AmbientDay,
    int AmbientNight,
    int AmbientDayVolume,
    int AmbientNightVolume
)
{
    /// <summary>Defaults when AreaProperties is absent.</summary>
    public static readonly GitAreaAudio Defaults = new(2, 3, 1, 5000, 1, 2, 0, 0);

    /// <summary>
    /// Each missing field takes its value from Defaults, so an empty struct reads back as Defaults
    /// itself.
    /// </summary>
    public static GitAreaAudio Read(GffStruct s) =>
        new(
            s.GetInt("MusicDay", Defaults.MusicDay),
            s.GetInt("MusicNight", Defaults.MusicNight),
            s.GetInt("MusicBattle", Defaults.MusicBattle),
            s.GetInt("MusicDelay", Defaults.MusicDelay),
            s.GetInt("AmbientSndDay", Defaults.AmbientDay),
            s.GetInt("AmbientSndNight", Defaults.AmbientNight),
            // Volume fields are bytes.
            (byte)s.GetInt("AmbientSndDayVol", Defaults.AmbientDayVolume),
            (byte)s.GetInt("AmbientSndNitVol", Defaults.AmbientNightVolume)
        );
}

/// <summary>A parsed GIT file: the placed objects of its lists, its cameras and its area audio.</summary>
public sealed class GitFile
{
    /// <summary>
    /// Filled by Read in list order, so all creatures come first and items come last.
    /// </summary>
    public List<GitObject> Objects { get; } = [];
    public List<GitCamera> Cameras { get; } = [];
    public GitAreaAudio AreaAudio { get; private set; } = GitAreaAudio.Defaults;
    /// <summary>
    /// Keeps the source root so callers can read fields that Read does not parse.
    /// </summary>
    public GffStruct Root { get; private set; } = new(0u);

    /// <summary>
    /// A lazy filter, re-evaluated on each enumeration.
    /// </summary>
    public IEnumerable<GitObject> OfKind(GitObjectKind kind) => Objects.Where(o => o.Kind == kind);

    /// <summary>The GIT AreaProperties <c>RestrictMode</c>; null when absent.</summary>
    public int? RestrictMode { get; private set; }

    public static GitFile Read(GffFile git)
    {
        var file = new GitFile { Root = git.Root };
        var root = git.Root;

        if (root.GetStruct("AreaProperties") is { } areaProperties)
        {
            file.AreaAudio = GitAreaAudio.Read(areaProperties);
            // The Contains check keeps RestrictMode null when the field is absent, rather than
            // reading the fallback 0.
            if (areaProperties.Contains("RestrictMode"))
                file.RestrictMode = areaProperties.GetInt("RestrictMode", 0);
        }

        // positionPrefix picks the field layout each list uses; see Add.
        Add(file, root, "Creature List", GitObjectKind.Creature, positionPrefix: true);
        Add(file, root, "Door List", GitObjectKind.Door, positionPrefix: false);
        Add(file, root, "Placeable List", GitObjectKind.Placeable, positionPrefix: false);
        Add(file, root, "WaypointList", GitObjectKind.Waypoint, positionPrefix: true);
        Add(file, root, "TriggerList", GitObjectKind.Trigger, positionPrefix: true);
        Add(file, root, "SoundList", GitObjectKind.Sound, positionPrefix: true);
        Add(file, root, "StoreList", GitObjectKind.Store, positionPrefix: true);
        Add(file, root, "Encounter List", GitObjectKind.Encounter, positionPrefix: true);
        // The plain "List" holds the area's items.
        Add(file, root, "List", GitObjectKind.Item, positionPrefix: true);

        foreach (var cam in root.GetList("CameraList"))
        {
            // A zero vector means no orientation was stored, so Identity is used. Otherwise the
            // stored X becomes the quaternion's W. Normalizing keeps Transform free of scaling.
            var q = cam.GetOrientation("Orientation");
            file.Cameras.Add(
                new GitCamera(
                    cam.GetInt("CameraID", 0),
                    cam.Get<Vector3>("Position", Vector3.Zero),
                    cam.GetFloat("Height", 0f),
                    q == Vector4.Zero
                        ? Quaternion.Identity
                        : Quaternion.Normalize(new Quaternion(q.Y, q.Z, q.W, q.X)),
                    cam.GetFloat("Pitch", 0f),
                    cam.GetFloat("FieldOfView", 55f),
                    cam.GetFloat("MicRange", 0f)
                )
            );
        }

        return file;
    }

    private static void Add(
        GitFile git,
        GffStruct root,
        string list,
        GitObjectKind kind,
        bool positionPrefix
    )
    {
        foreach (var s in root.GetList(list))
        {
            Vector3 pos;
            float facing;
            if (positionPrefix)
            {
                // Creatures/waypoints store X/YPosition/Orientation; facing is atan2(-ox, oy).
                pos = new Vector3(
                    s.GetFloat("XPosition"),
                    s.GetFloat("YPosition"),
                    s.GetFloat("ZPosition")
                );
                // Facing (0, 1) gives 0, and (1, 0) gives atan2(-1, 0) = -π/2.
                facing = FacingFromVector(s.GetFloat("XOrientation"), s.GetFloat("YOrientation"));
            }
            else
            {
                // Doors/placeables store X/Y/Z and a scalar Bearing.
                pos = new Vector3(s.GetFloat("X"), s.GetFloat("Y"), s.GetFloat("Z"));
                // Bearing is used as stored, with no conversion.
                facing = s.GetFloat("Bearing");
            }

            // The source struct is passed along so type-specific fields stay readable from the
            // object.
            git.Objects.Add(
                new GitObject(
                    kind,
                    s.GetString("TemplateResRef"),
                    s.GetString("Tag"),
                    pos,
                    facing,
                    s
                )
            );
        }
    }

    /// <summary>Orientation vector X/Y → heading: facing = atan2(-x, y); 0 for a zero vector.</summary>
    public static float FacingFromVector(float x, float y) => x != 0 || y != 0 ? MathF.Atan2(-x, y) : 0f;
}
