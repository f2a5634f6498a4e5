using Pelbenia.Core.Lighting;
using Godot;

namespace Pelbenia.Game.Rendering;

/// <summary>
/// The fire body: the flame drawn as a stretched burn volume from the nozzle to the target, rather than a
/// tube of concentric cylinders. The volume is ray marched by the fire volume's material, fed the nozzle,
/// the target, this jet's seed and the age it ended at.
///
/// Two lights ride with the flame and fade with it once the jet has ended.
/// </summary>
public sealed partial class FireJet : BeamLookNode
{
    const float NozzleRadius = 0.03f;
    const float FarRadius = 0.12f;
    /// <summary>
    /// Extra box length past the target, in units of the jet's space, so the swirl has room to
    /// spread.
    /// </summary>
    internal const float Splash = 0.45f;
    /// <summary>
    /// Box length kept behind the nozzle.
    /// </summary>
    internal const float Back = 0.08f;
    /// <summary>
    /// Seconds the flame and lights keep fading after End.
    /// </summary>
    internal const float TailSeconds = 0.22f;

    static readonly StringName AgeParam = "fire_age";
    static readonly StringName FormParam = "fire_form";       // nozzle point and nozzle radius
    static readonly StringName TimeParam =  "fire_time";      // the tip at the target, and the radius at it
    // This jet's seed, the kind, and the age the jet ended at.
    static readonly StringName ExtraParam = "fire_extra";

    static BoxMesh _mesh;

    readonly MeshInstance3D _volume;
    readonly SceneLight _creature;
    readonly SceneLight _room;
    readonly float _seed;

    Vector3 _from, _to;
    bool _aimed;
    float _ended = -1f;

    /// Jets created, and jets currently in the tree.
    public static int Started { get; private set; }
    public static int Live { get; private set; }

    public override float Tail => TailSeconds;

    public FireJet()
    {
        Name = "FireJet";
        TopLevel = true;
        SetMeta("pelbenia_lit_model", 0f);
        _seed = FireVolume.NewSeed();
        _volume = new MeshInstance3D
        {
            Name = "Volume",
            Mesh = _mesh ??= new BoxMesh { Size = new Vector3(2, 2, 2) },
            MaterialOverride = FireVolume.Material,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            TopLevel = true,
            Visible = false,
        };
        AddChild(_volume);
        // Two lights share the same spot: one that lights only creatures, and a moving room lamp that
        // lights the walls around the stream.
        _creature = new SceneLight { Name = "fire", Radius = 5f, Priority = 3, DynamicType = 2, CreaturesOnly = true };
        _room = new SceneLight
        {
            Name = "fire^room", Radius = 5f, Priority = 3, DynamicType = 2, RoomLamp = true, MovingLamp = true,
        };
        AddChild(new ModelLight { Light = _creature, Name = "Light" });
        AddChild(new ModelLight { Light = _room, Name = "RoomLight" });
        Started++;
    }

    public override void _EnterTree()
    {
        Live++;
        // In the emitter table while the jet is in the tree.
        EmitterLighting.Add(_room);
    }

    public override void _ExitTree()
    {
        Live--;
        EmitterLighting.Remove(_room);
    }

    public override void Aim(Vector3 from, Vector3 to)
    {
        _from = from;
        _to = to;
        _aimed = true;
    }

    public override void End(float age)
    {
        // Only the first End counts; later calls keep the original end age.
        if (_ended < 0f) _ended = age;
    }

    public override void Advance(float age)
    {
        // A non-negative hold age freezes every jet at that age.
        if (FireVolume.HoldAge >= 0f) age = FireVolume.HoldAge;
        Vector3 axis = _to - _from;
        float length = axis.Length();
        // Jets shorter than 0.05 are hidden to avoid dividing by a near-zero length below.
        bool shown = _aimed && length > 0.05f && (_ended < 0f || age - _ended < TailSeconds);
        if (_volume.Visible != shown) _volume.Visible = shown;

        float alpha = 0f;
        if (shown)
        {
            Vector3 forward = axis / length;
            // Crosses with Right when the stream is near vertical, where crossing with Up would
            // give a near-zero side.
            Vector3 side = (Mathf.Abs(forward.Y) < 0.95f ? forward.Cross(Vector3.Up) : forward.Cross(Vector3.Right)).Normalized();
            Vector3 up = side.Cross(forward);
            // The box spans from just behind the nozzle to past the target, wide enough for the swirl.
            float half = 0.5f * (length + Back + Splash);
            // Grows with distance: at length 2, radius = 0.672 + 0.1 + 0.135 = 0.907.
            float radius = 0.672f + 0.05f * length + 0.135f;
            // Centre sits half - Back along the axis, so the box starts Back behind the nozzle and
            // ends Splash past the target.
            _volume.GlobalTransform = new Transform3D(new Basis(side * radius, forward * half, up * radius), _from + forward * (half - Back));
            InstanceUniforms.Set(_volume, FormParam, new Vector4(_from.X, _from.Y, _from.Z, NozzleRadius));
            InstanceUniforms.Set(_volume, TimeParam, new Vector4(_to.X, _to.Y, _to.Z, FarRadius));
            InstanceUniforms.Set(_volume, ExtraParam, new Vector4(_seed, 2f, _ended, 0f));
            InstanceUniforms.Set(_volume, AgeParam, age);
            // The node, and the lights with it, sit a third of the way along, at most 1.2 from the
            // nozzle.
            GlobalPosition = _from + forward * Mathf.Min(0.35f * length, 1.2f);

            // Fades in at the start, out over the tail once ended, and flickers in between.
            float since = _ended < 0f ? 0f : age - _ended;
            // Reaches full strength 0.05 s after start; since stays 0 until End.
            float fade = Mathf.SmoothStep(0f, 0.05f, age) * (1f - Mathf.SmoothStep(0f, TailSeconds, since));
            // Two unrelated sine rates keep the flicker from looking periodic; it ranges 0.6 to
            // 1.0.
            float flicker = 0.8f + 0.12f * Mathf.Sin(age * 29f) + 0.08f * Mathf.Sin(age * 47.3f + 0.7f);
            alpha = fade * flicker;
        }

        // Written every frame, even when hidden, so the lights drop to zero once the tail is over.
        _creature.Color = FireVolume.LightHue * (1.8f * alpha);
        _room.Color = FireVolume.LightHue * (1.4f * alpha);
        _room.PulseRoomColour = FireVolume.LightHue * (1.4f * alpha);
        _room.ParticleColour = FireVolume.LightHue * (1.3f * alpha);
        LightTable.Write(_room);
    }
}
