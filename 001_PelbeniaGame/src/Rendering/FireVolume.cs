/*
 * Draws a flame, a blast or a burning body as a sphere proxy mesh whose shader ray-marches
 * premultiplied emission and absorption, and drives the fire's two scene lights from the same
 * timeline. The constructor builds the proxy and the lights from a FireForm. Advance runs each
 * frame with the effect's age: it sets the shader's age, shows or hides the proxy, and colours the
 * lights. Follow turns a non-blast fire into a body fire with a material of its own, and PoseBody
 * then packs that body's posed capsules into a float-array uniform and bakes a FireBodyField over
 * them on every live frame. The shader, the shared material, the sphere mesh and the noise texture
 * are built lazily and shared by every instance, while static counters and LastPacked keep the
 * latest body for the diagnostic strings.
 */
using System;
using System.Globalization;
using System.Text;
using Godot;
using Pelbenia.Core.Lighting;

// A fire look: a flame, a blast or a burning body, drawn by a shader that marches a proxy sphere round it
// (premultiplied emission and absorption over folded 3D noise). A burning body's flames hug the capsules of its
// skinned pose, sent each frame in a float array (a vec4 array set from C# didn't arrive), with a field baked
// over their box where one is ready.
namespace Pelbenia.Game.Rendering;

public sealed partial class FireVolume : EffectLookNode
{
    /// <summary>
    /// The shader's capsule slots. It is written into the shader text as CAPS, and it sizes both
    /// the packed layout and the float array (4 × (2 × 16 + 2) = 136 floats), so the C# and shader
    /// sides change together.
    /// </summary>
    internal const int MaxCapsules = 16;
    /// <summary>
    /// A head adds at most two capsules, and they come out of the body's slots: a body with a head
    /// gets at most 14 of its own.
    /// </summary>
    private const int HeadCapsules = 2;
    /// <summary>
    /// The proxy sphere is scaled this much past the march bound. For a body, the shader divides
    /// the model matrix's scale by PROXY to get that bound back, so both sides read this one
    /// constant.
    /// </summary>
    private const float ProxyFactor = 1.06f;
    /// <summary>
    /// Shared across instances: bodies ever started, bodies now in the tree, and the capsule count
    /// of the last pose. Describe reports them.
    /// </summary>
    private static int _bodiesStarted, _bodiesLive, _lastCapsules;

    // How far the flame's proxy sits below its lift (a blast's doesn't).
    private const float Drop = 0.27f;
    // A body's flame's timeline, as parts of its life.
    private const float BodySpread = 0.16f;
    /// <summary>
    /// These body timeline fractions are interpolated into the shader text. Swell uses the same
    /// swell and hold values, so the lights' swell follows the shader's blaze (sw) at the same life
    /// fraction.
    /// </summary>
    private const float BodySwellStart = 0.08f;
    private const float BodySwellEnd = 0.24f;
    private const float BodyHoldEnd = 0.63f;
    private const float BodyShrinkEnd = 0.75f;
    /// <summary>
    /// Cooling runs from BodyCoolStart to BodyCoolEnd of the life; Advance's body light curve also
    /// ends its falloff at BodyCoolEnd.
    /// </summary>
    private const float BodyCoolStart = 0.71f;
    private const float BodyCoolEnd = 0.93f;
    /// <summary>
    /// The body's flame fades from this fraction of its life to its end; the shader uses it in its
    /// alive factor.
    /// </summary>
    private const float BodyFadeStart = 0.76f;
    // The charred figure in the blaze.
    private const float BodySoot = 0.96f;
    /// <summary>
    /// The soot's in and out distances are scaled by the body's size S in the shader. With S = 1,
    /// the soot is whole within 0.03 m of the body and gone past 0.1 m.
    /// </summary>
    private const float BodySootIn = 0.03f;
    private const float BodySootOut = 0.1f;
    private const float BodySootGlow = 0.9f;
    /// <summary>
    /// The glow and veil values enter the shader divided by BodySoot, because the shader's soot
    /// already carries BodySoot. At full blaze, soot = 0.96, so the glow dims by 0.9 / 0.96 × 0.96
    /// = 0.9.
    /// </summary>
    private const float BodySootGlowOut = 0.22f;
    /// <summary>
    /// The least strength the noise leaves in the patchy soot, so the thinnest patches still keep
    /// 72 % of it.
    /// </summary>
    private const float BodySootFloor = 0.72f;
    private const float BodySootVeil = 0.65f;
    private const float BodySootVeilOut = 0.4f;
    // The flames thin out toward the camera over these distances.
    private const float NearIn = 0.15f;
    private const float NearOut = 0.7f;
    // The flames' height above a body, over its size.
    private const float BodyFlameHeight = 2.1f;
    /// <summary>
    /// Both of the fire's SceneLights take this priority.
    /// </summary>
    internal const int LightPriority = 3;

    /// <summary>
    /// These four resources are created on first use and shared by every FireVolume.
    /// </summary>
    private static Shader _shader;
    private static ShaderMaterial _material;
    private static SphereMesh _mesh;
    private static ImageTexture3D _noise;

    /// <summary>
    /// Started and Live are counted on the form itself, so Describe's counts are per form (impact
    /// or grenade).
    /// </summary>
    private readonly FireForm _form;
    private readonly MeshInstance3D _volume;
    /// <summary>
    /// _creature lights creatures only. _room is a moving room lamp, registered with
    /// EmitterLighting while in the tree and written to the LightTable on every Advance.
    /// </summary>
    private readonly SceneLight _creature, _room;
    /// <summary>
    /// Null until Follow accepts a body. Once set, it marks this fire as a body fire for the live
    /// counter, for PoseBody and for the light curve. Its fire_body and field uniforms are set with
    /// SetShared, so each body fire needs its own material rather than the shared one.
    /// </summary>
    private ShaderMaterial _bodyMaterial;
    /// <summary>
    /// The models whose posed capsules the flames hug; PoseBody checks them each frame because
    /// either may be freed or leave the tree.
    /// </summary>
    private AnimatedModel _body, _head;
    // Capsule k's end a and radius at [k], its end b and 1 / |b - a|^2 at [MaxCapsules + k], the hit point and the
    // body's reach from it at [2 MaxCapsules], the count, the size and the flames' height at [2 MaxCapsules + 1].
    private Vector4[] _packed;
    // The same as floats, as the shader takes them.
    private float[] _floats;
    /// <summary>
    /// Created together with the body material and released on exit from the tree.
    /// </summary>
    private FireBodyField _field;
    /// <summary>
    /// Whether the field's texture has been given to the material, so it is assigned only once. On
    /// exit, the box's w is zeroed so the shader stops sampling the field.
    /// </summary>
    private bool _fieldBound;
    // The field's box reaches this far past the flames' margin, over the body's size.
    private const float FieldSide = 1f;
    // The body's size over a human's, taken at its first pose.
    private float _size;

    /// <summary>
    /// There are 48 texels per side over 12 lattice cells, so each cell spans 4 texels. The shader
    /// samples p / CELLS, so one noise unit is one cell and the texture repeats every 12 units.
    /// </summary>
    private const int NoiseTexels = 48;
    private const int NoiseCells = 12;
    internal const int NoiseCellsPublic = NoiseCells;
    /// <summary>
    /// The interpolated value is stretched around 127.5 before it is clamped. For example, 137.5
    /// becomes 128 + 1.8 × 10 = 146, and anything below about 56 or above about 198 clamps to 0 or
    /// 255.
    /// </summary>
    private const float Contrast = 1.8f;

    /// <summary>
    /// Describe reports it as pelbenia or original.
    /// </summary>
    public static bool Enabled { get; set; } = true;
    /// <summary>
    /// Negative means no hold. When it is zero or more, Advance uses it as every fire's run length
    /// in place of its own age, and NewSeed returns HoldSeed.
    /// </summary>
    public static float HoldAge { get; private set; } = -1f;
    public static float HoldSeed { get; private set; }

    private static readonly StringName BodyParam = "fire_body";
    /// <summary>
    /// A copy of the packed array of whichever body posed last, so DescribeCapsules shows that
    /// body.
    /// </summary>
    private static readonly Vector4[] LastPacked = new Vector4[2 * MaxCapsules + 2];
    /// <summary>
    /// Advance scales this orange hue by the light strength for each of the room light's colours.
    /// </summary>
    internal static readonly System.Numerics.Vector3 LightHue = new(1f, 0.52f, 0.16f);
    private static readonly StringName AgeParam = "fire_age";
    private static readonly StringName FormParam = "fire_form";
    private static readonly StringName TimeParam = "fire_time";
    private static readonly StringName ExtraParam = "fire_extra";
    private static readonly StringName FieldParam = "fire_field";
    private static readonly StringName FieldBoxParam = "fire_field_box";
    private static readonly StringName FieldScaleParam = "fire_field_scale";
    /// <summary>
    /// Written into the w of fire_field_box. The shader reads the baked field only when w &gt; 0.5,
    /// so false makes it evaluate the capsules while the bake still runs.
    /// </summary>
    internal static bool FieldBaked { get; set; } = true;

    // Holds every fire at one age and seed (a negative age lets them run again).
    public static string Hold(float age, float seed)
    {
        // The seed is given to a fire only in its constructor, so the held seed reaches only fires
        // created while the hold is on; the held age reaches every fire on its next Advance.
        HoldAge = age;
        HoldSeed = seed;
        if (age < 0f) return "fire look hold: off";
        // The invariant culture keeps a '.' decimal point in the status text whatever the locale.
        return string.Create(CultureInfo.InvariantCulture, $"fire look hold: age {age:0.###} s seed {seed:0.###}");
    }

    /// <summary>
    /// Random seeds lie in 0 to 97; the shader adds the seed to its noise coordinates, offsetting
    /// the noise pattern per fire.
    /// </summary>
    internal static float NewSeed() => HoldAge >= 0f ? HoldSeed : (float)GD.RandRange(0d, 97d);

    public static string Describe() =>
        $"fire look: {(Enabled ? "pelbenia" : "original")} started={FireForm.Impact.Started} live={FireForm.Impact.Live} "
        + $"blasts={FireForm.Grenade.Started} blasts_live={FireForm.Grenade.Live} jets={FireJet.Started} jets_live={FireJet.Live} "
        + $"bodies={_bodiesStarted} bodies_live={_bodiesLive} capsules={_lastCapsules}";

    public static string DescribeCapsules()
    {
        // Slot 2 × MaxCapsules + 1 holds the count, the size and the flame height; slot 2 ×
        // MaxCapsules holds the hit point and the reach. Before any body has posed, every slot is
        // zero, so only a header of zeros prints.
        Vector4 counts = LastPacked[2 * MaxCapsules + 1];
        Vector4 hit = LastPacked[2 * MaxCapsules];
        int n = (int)counts.X;
        var text = new StringBuilder(FormattableString.Invariant(
            $"capsules={n} size={counts.Y:0.00} flame={counts.Z:0.00} hit={hit.X:0.00},{hit.Y:0.00},{hit.Z:0.00} reach={hit.W:0.00}"));
        for (int i = 0; i < n; i++)
        {
            Vector4 a = LastPacked[i];
            Vector4 b = LastPacked[MaxCapsules + i];
            text.Append('\n').Append(FormattableString.Invariant(
                $"capsule {i}: {a.X:0.00},{a.Y:0.00},{a.Z:0.00} - {b.X:0.00},{b.Y:0.00},{b.Z:0.00} r={a.W:0.000}"));
        }
        return text.ToString();
    }

    /// <summary>
    /// Formats a float as a GLSL literal with at least one decimal and the invariant '.': F(1f)
    /// gives "1.0" and F(0.0078125f) gives "0.0078".
    /// </summary>
    private static string F(float v) => v.ToString("0.0###", CultureInfo.InvariantCulture);

    /// <summary>
    /// The ignition delay plus the life, with 0.05 s to spare after the fire ends.
    /// </summary>
    public override float Seconds => _form.Ignite + _form.Life + 0.05f;

    public FireVolume(FireForm form)
    {
        _form = form;
        Name = "FireVolume";
        // A top-level node doesn't inherit its parent's transform, which lets PoseBody place the
        // volume by global position wherever the node hangs.
        TopLevel = true;
        SetMeta("pelbenia_lit_model", 0f);
        // Only a flame's proxy sits Drop below its ProxyLift; a blast's is centred on it.
        float drop = form.Blast ? 0f : Drop;
        float radius = form.ProxyRadius;
        _volume = new MeshInstance3D
        {
            Name = "Volume",
            Mesh = _mesh ??= new SphereMesh { Radius = 1f, Height = 2f, RadialSegments = 20, Rings = 10 },
            MaterialOverride = Material,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            Visible = false,
            Position = new Vector3(0f, form.ProxyLift - drop, 0f),
            Scale = new Vector3(radius, radius, radius),
        };
        // The w is the start height relative to the proxy's centre. The shader adds it to the
        // volume's world position, so a flame's origin ends up at Lift − Drop above the node; for
        // a blast, at Lift.
        InstanceUniforms.Set(_volume, FormParam, new Vector4(form.Radius, form.Stretch, form.Rise, form.Lift - form.ProxyLift));
        InstanceUniforms.Set(_volume, TimeParam, new Vector4(form.Life, form.Bloom, form.CoolStart, form.CoolEnd));
        // x is the noise seed and y is 1 for a blast, 0 for a flame; z and w are left 0 here.
        InstanceUniforms.Set(_volume, ExtraParam, new Vector4(NewSeed(), form.Blast ? 1f : 0f, 0f, 0f));
        AddChild(_volume);
        _creature = new SceneLight { Name = "fire", Radius = form.LightRadius, Priority = LightPriority, DynamicType = 2, CreaturesOnly = true };
        _room = new SceneLight { Name = "fire^room", Radius = form.LightRadius, Priority = LightPriority, DynamicType = 2, RoomLamp = true, MovingLamp = true };
        // The lights sit 1 m up for a blast and 0.3 m up for a flame.
        var lightAt = new Vector3(0f, form.Blast ? 1f : 0.3f, 0f);
        AddChild(new ModelLight { Light = _creature, Name = "Light", Position = lightAt });
        AddChild(new ModelLight { Light = _room, Name = "RoomLight", Position = lightAt });
        // Counted at construction; Live is counted separately on entering and leaving the tree.
        form.Started++;
    }

    public override void _EnterTree()
    {
        // A body fire is counted live here only if Follow ran first; if Follow runs while the node
        // is already in the tree, Follow counts it instead, so _ExitTree's decrement stays
        // balanced.
        _form.Live++;
        if (_bodyMaterial is not null) _bodiesLive++;
        EmitterLighting.Add(_room);
    }

    public override void _ExitTree()
    {
        _form.Live--;
        if (_bodyMaterial is not null) _bodiesLive--;
        EmitterLighting.Remove(_room);
        if (_field is { } field)
        {
            // The shared material keeps its uniforms, so the box is zeroed before the field is
            // released, and the shader falls back to the capsules.
            if (_fieldBound) InstanceUniforms.SetShared(_bodyMaterial, FieldBoxParam, Vector4.Zero);
            _fieldBound = false;
            field.Release();
        }
    }

    public override void Follow(AnimatedModel body, AnimatedModel head)
    {
        // Blasts never hug a body, and a null body leaves the fire as it is.
        if (_form.Blast || body is null) return;
        if (_bodyMaterial is null)
        {
            // The first call needs at least three capsules between the body and up to two of the
            // head's; otherwise the fire stays a ball and a later call tries again. A body with
            // one capsule and a head with two passes; two body capsules and no head don't.
            if (BodyCapsules.Of(body.Model).Capsules.Length
                + (head is null ? 0 : Math.Min(HeadCapsules, BodyCapsules.Of(head.Model).Capsules.Length))
                < 3) return;
            // Replaces the shared Material on this volume only, so the per-body uniforms set below
            // reach no other fire.
            _bodyMaterial = new ShaderMaterial { Shader = Shader, RenderPriority = -1 };
            InstanceUniforms.SetShared(_bodyMaterial, "fire_noise", Noise);
            _volume.MaterialOverride = _bodyMaterial;
            // Thirty-four vec4 slots: the capsules' a ends, their b ends, the hit slot and the
            // count slot. The float array holds the same values four to a slot.
            _packed = new Vector4[2 * MaxCapsules + 2];
            _floats = new float[4 * (2 * MaxCapsules + 2)];
            _field = new FireBodyField();
            _bodiesStarted++;
            if (IsInsideTree()) _bodiesLive++;
        }
        // Later calls only swap the models; the material, arrays and field are kept.
        _body = body;
        _head = head;
    }

    // The body's capsules as posed this frame, the proxy sized round them and the flames above them, and the field
    // baked over their box.
    private void PoseBody(float age)
    {
        // With the body gone, the uniforms keep the last frame's capsules.
        if (_body is null || !IsInstanceValid(_body) || !_body.IsInsideTree()) return;
        Vector4[] packed = _packed;
        AnimatedModel head = _head;
        BodyCapsules.Capsule[] headCapsules = head is not null && IsInstanceValid(head) && head.IsInsideTree()
            ? BodyCapsules.Of(head.Model).Capsules
            : Array.Empty<BodyCapsules.Capsule>();
        int headCount = Math.Min(headCapsules.Length, HeadCapsules);
        // The body fills slots from 0 and the head's capsules follow it, so together they never
        // pass MaxCapsules.
        int n = Pose(_body, BodyCapsules.Of(_body.Model).Capsules, packed, 0, MaxCapsules - headCount);
        if (headCount > 0) n = Pose(_head, headCapsules, packed, n, headCount);
        // The box starts inverted, so the first capsule's ends, grown by its radius, set both
        // corners.
        Vector3 lo = new(float.MaxValue, float.MaxValue, float.MaxValue), hi = -lo;
        for (int i = 0; i < n; i++)
        {
            Vector4 a = packed[i], b = packed[MaxCapsules + i];
            Vector3 grow = new(a.W, a.W, a.W);
            lo = lo.Min(new Vector3(a.X, a.Y, a.Z) - grow).Min(new Vector3(b.X, b.Y, b.Z) - grow);
            hi = hi.Max(new Vector3(a.X, a.Y, a.Z) + grow).Max(new Vector3(b.X, b.Y, b.Z) + grow);
        }
        // Its size over a human's (1.8 m), from its first pose.
        if (_size == 0f) _size = Mathf.Clamp(MathF.Max(hi.Y - lo.Y, MathF.Max(hi.X - lo.X, hi.Z - lo.Z)) / 1.8f, 0.45f, 3f);
        float size = _size;
        // The hit point is this node's own position; the reach, the farthest capsule from it.
        Vector3 hitPoint = GlobalPosition;
        float reach = 0f;
        for (int i = 0; i < n; i++)
        {
            Vector4 a = packed[i], b = packed[MaxCapsules + i];
            // The reach is the farthest capsule end plus its radius; the shader spreads the
            // flame's front from the hit point out to it as the fire grows.
            reach = MathF.Max(reach, MathF.Max(hitPoint.DistanceTo(new Vector3(a.X, a.Y, a.Z)), hitPoint.DistanceTo(new Vector3(b.X, b.Y, b.Z))) + a.W);
        }
        float flame = BodyFlameHeight * size;
        // The box is padded by 0.6 × size on every side and by the flame height more on top. For
        // size 1, that is 0.6 m around and 2.7 m above the top capsule.
        float margin = 0.6f * size;
        lo -= new Vector3(margin, margin, margin);
        hi += new Vector3(margin, margin + flame, margin);
        Vector3 centre = 0.5f * (lo + hi);
        // The box's half diagonal, 4 % larger plus 5 cm, so the sphere holds the whole box. A 1.2
        // × 4.5 × 1.2 m box gives about 0.5 × 4.81 × 1.04 + 0.05 ≈ 2.55 m before ProxyFactor.
        float radius = 0.5f * (hi - lo).Length() * 1.04f + 0.05f;
        _volume.GlobalPosition = centre;
        _volume.Scale = new Vector3(radius, radius, radius) * ProxyFactor;
        packed[2 * MaxCapsules] = new Vector4(hitPoint.X, hitPoint.Y, hitPoint.Z, reach);
        // The count is stored as a float; the shader rounds it back with int(x + 0.5).
        packed[2 * MaxCapsules + 1] = new Vector4(n, size, flame, 0f);
        _lastCapsules = n;
        // Copied for DescribeCapsules; every body fire writes the same static, so the last to pose
        // wins.
        Array.Copy(packed, LastPacked, packed.Length);
        float[] floats = _floats;
        // Flattened because fire_body is a float array: slot i is floats 4i to 4i + 3, as the
        // shader's fb(i) reads them.
        for (int i = 0; i < packed.Length; i++)
        {
            floats[4 * i] = packed[i].X;
            floats[4 * i + 1] = packed[i].Y;
            floats[4 * i + 2] = packed[i].Z;
            floats[4 * i + 3] = packed[i].W;
        }
        using Variant bodyData = Variant.CreateFrom(floats.AsSpan());
        InstanceUniforms.SetShared(_bodyMaterial, BodyParam, bodyData);
        if (_field is { } field)
        {
            // The same swell as the shader's sw at this life fraction, so the bake matches what
            // the shader would compute.
            float swell = Swell(age / _form.Life);
            // Only X and Z are padded, bringing the sides to FieldSide × size past the capsules
            // (0.6 was already added). The top already holds the flame height.
            Vector3 pad = new((FieldSide - 0.6f) * size, 0f, (FieldSide - 0.6f) * size);
            lo -= pad;
            hi += pad;
            // The smooth-union width and the upward factor here follow the shader's kw = S ×
            // mix(0.07, 0.15, sw) and upk = mix(0.9, 0.5, sw), so the sampled field agrees with
            // body_field.
            field.Bake(packed, n, lo, hi - lo, size * Mathf.Lerp(0.07f, 0.15f, swell), Mathf.Lerp(0.9f, 0.5f, swell));
            if (field.Ready)
            {
                if (!_fieldBound)
                {
                    InstanceUniforms.SetShared(_bodyMaterial, FieldParam, field.Texture);
                    _fieldBound = true;
                }
                // The box's minimum corner, with w as the flag the shader checks before sampling.
                InstanceUniforms.SetShared(_bodyMaterial, FieldBoxParam, new Vector4(lo.X, lo.Y, lo.Z, FieldBaked ? 1f : 0f));
                // The reciprocal of the box size maps a world point into the box's 0 to 1 texture
                // coordinates.
                InstanceUniforms.SetShared(_bodyMaterial, FieldScaleParam, new Vector4(1f / (hi.X - lo.X), 1f / (hi.Y - lo.Y), 1f / (hi.Z - lo.Z), 0f));
            }
        }
    }

    // Packs up to limit of the model's capsules, posed in world space, from slot n on; returns the next free slot.
    private static int Pose(AnimatedModel model, BodyCapsules.Capsule[] capsules, Vector4[] packed, int n, int limit)
    {
        // The bone matrices are multiplied with System.Numerics; GameSpace.V converts each result
        // and the skeleton's global transform takes it into world space.
        System.Numerics.Matrix4x4[] bones = model.PosedBoneGlobals();
        Transform3D skeleton = model.Skeleton.GlobalTransform;
        // Capsule radii are scaled by the length of the skeleton basis's X column, so a scaled
        // model's capsules grow with it.
        float scale = skeleton.Basis.Column0.Length();
        for (int i = 0, taken = 0; i < capsules.Length && taken < limit; i++)
        {
            BodyCapsules.Capsule capsule = capsules[i];
            // A capsule whose bone the pose lacks is skipped without using up a slot, since taken
            // counts only placed capsules.
            if (capsule.Bone >= bones.Length) continue;
            Vector3 a = skeleton * GameSpace.V(System.Numerics.Vector3.Transform(capsule.A, bones[capsule.Bone]));
            Vector3 b = skeleton * GameSpace.V(System.Numerics.Vector3.Transform(capsule.B, bones[capsule.Bone]));
            packed[n] = new Vector4(a.X, a.Y, a.Z, capsule.Radius * scale);
            // The w stores 1 / |b − a|², which the shader multiplies into the projection onto the
            // segment. The 1e-6 floor turns a capsule with equal ends into a large finite factor
            // rather than an infinity.
            packed[MaxCapsules + n] = new Vector4(b.X, b.Y, b.Z, 1f / MathF.Max((b - a).LengthSquared(), 1e-6f));
            n++;
            taken++;
        }
        return n;
    }

    public override void Advance(float age)
    {
        // A held age replaces the fire's own age with the ignition already subtracted, so all
        // fires show the same moment.
        float runLength = HoldAge >= 0 ? HoldAge : age - _form.Ignite;
        // A fire lives over [0, Life); before ignition and after its life it is hidden and its
        // lights go dark.
        bool live = runLength >= 0 && runLength < _form.Life;
        if (_bodyMaterial is not null && live) PoseBody(runLength);
        // Visibility is written only when it changes.
        if (_volume.Visible != live) _volume.Visible = live;
        // The fire's lights: on while it lives, blooming in, flickering and falling off as it cools.
        float strength = 0;
        if (live)
        {
            InstanceUniforms.Set(_volume, AgeParam, runLength);
            float fraction = runLength / _form.Life;
            // A body fire's lights come in over the first 5 % of its life, swell from 0.8 up to
            // 1.05 with the blaze, and fall off between 0.69 and BodyCoolEnd. Other fires' lights
            // come in over a span scaled by the form's bloom (Bloom 0.35 gives 0.05) and fall off
            // from 0.07 past the cooling start to LightFall.
            float beat = _bodyMaterial is not null
                ? Mathf.SmoothStep(0f, 0.05f, fraction) * (0.8f + 0.25f * Swell(fraction)) * (1f - Mathf.SmoothStep(0.69f, BodyCoolEnd, fraction))
                : Mathf.SmoothStep(0f, 0.05f * _form.Bloom / 0.35f, fraction) * (1f - Mathf.SmoothStep(_form.CoolStart + 0.07f, _form.LightFall, fraction));
            // Two sines at unrelated rates flicker the light between 0.64 and 1.0 of its strength.
            float spray = 0.82f + 0.1f * Mathf.Sin(runLength * 23f) + 0.08f * Mathf.Sin(runLength * 37.3f + 1.3f);
            strength = beat * spray * _form.LightStrength;
        }
        // Strength stays 0 when the fire isn't live, so these writes also turn the lights off.
        _creature.Color = LightHue * (2f * strength);
        _room.Color = LightHue * (1.6f * strength);
        _room.PulseRoomColour = LightHue * (1.6f * strength);
        _room.ParticleColour = LightHue * (1.5f * strength);
        LightTable.Write(_room);
    }

    // The burning body's blaze, how full 0 to 1 at life fraction l.
    private static float Swell(float l) =>
        Mathf.SmoothStep(BodySwellStart, BodySwellEnd, l) * (1f - Mathf.SmoothStep(BodyHoldEnd, BodyShrinkEnd, l));

    internal static ShaderMaterial Material
    {
        get
        {
            // Built once and shared by every fire without a body of its own; Follow gives body
            // fires a separate material.
            if (_material is not null) return _material;
            _material = new ShaderMaterial { Shader = Shader, RenderPriority = -1 };
            InstanceUniforms.SetShared(_material, "fire_noise", Noise);
            return _material;
        }
    }

    internal static Shader Shader => _shader ??= MakeShader();

    private static Shader MakeShader()
    {
        // The body field is prewarmed when the fire shader is first built.
        FireBodyField.Prewarm();
        return PipelineShaders.Register(new Shader { Code = Code }, "effect:fire");
    }

    internal static ImageTexture3D Noise => _noise ??= BakeNoise();

    // Tiling value noise, four independent channels, quintic-smoothed over a 12-cell lattice and contrasted.
    private static ImageTexture3D BakeNoise()
    {
        // 6t⁵ − 15t⁴ + 10t³ has zero first and second derivatives at 0 and 1, so the noise shows
        // no creases at cell edges.
        static float Quintic(float x) => x * x * x * (x * (x * 6f - 15f) + 10f);
        static float Lerp(float a, float b, float t) => a + (b - a) * t;

        byte[] lattice = new byte[NoiseCells * NoiseCells * NoiseCells * 4];
        // A fixed seed gives the same lattice on every run, so the noise is the same each time.
        new Random(20261122).NextBytes(lattice);
        var slices = new Godot.Collections.Array<Image>();
        byte[] slice = new byte[NoiseTexels * NoiseTexels * 4];
        // A quarter cell per texel.
        const float cellsPerTexel = NoiseCells / (float)NoiseTexels;
        for (int z = 0; z < NoiseTexels; z++)
        {
            for (int y = 0; y < NoiseTexels; y++)
            {
                for (int x = 0; x < NoiseTexels; x++)
                {
                    // Each texel is sampled at its centre.
                    float px = (x + 0.5f) * cellsPerTexel;
                    float py = (y + 0.5f) * cellsPerTexel;
                    float pz = (z + 0.5f) * cellsPerTexel;
                    int ix = (int)px, iy = (int)py, iz = (int)pz;
                    float fx = Quintic(px - ix), fy = Quintic(py - iy), fz = Quintic(pz - iz);
                    // The far corner wraps modulo the cell count, so the texture tiles and matches
                    // the shader's repeat_enable sampler.
                    int nx = (ix + 1) % NoiseCells, ny = (iy + 1) % NoiseCells, nz = (iz + 1) % NoiseCells;
                    for (int c = 0; c < 4; c++)
                    {
                        // The lattice is laid out z-major, then y, then x, with four channels per
                        // point, each channel independent noise.
                        float L(int i, int j, int k) => lattice[((k * NoiseCells + j) * NoiseCells + i) * 4 + c];
                        float near = Lerp(Lerp(L(ix, iy, iz), L(nx, iy, iz), fx), Lerp(L(ix, ny, iz), L(nx, ny, iz), fx), fy);
                        float far = Lerp(Lerp(L(ix, iy, nz), L(nx, iy, nz), fx), Lerp(L(ix, ny, nz), L(nx, ny, nz), fx), fy);
                        slice[(y * NoiseTexels + x) * 4 + c] = (byte)Math.Clamp((int)MathF.Round(128f + Contrast * (Lerp(near, far, fz) - 127.5f)), 0, 255);
                    }
                }
            }
            slices.Add(Image.CreateFromData(NoiseTexels, NoiseTexels, false, Image.Format.Rgba8, slice));
        }
        var noise = new ImageTexture3D();
        noise.Create(Image.Format.Rgba8, NoiseTexels, NoiseTexels, NoiseTexels, false, slices);
        // The slice images are disposed once the 3D texture has been created from them.
        foreach (Image image in slices) image.Dispose();
        return noise;
    }

    /// <summary>
    /// The shader text is a $$ raw string: doubled braces interpolate C# constants, and single
    /// braces stay as GLSL. The fragment takes the jet path when fire_extra.y &gt; 1.5. Otherwise
    /// it takes the body path when fire_body's count is above 0 and the fire is not a blast, and
    /// the ball or blast path in every other case. The shared Material is never given fire_body
    /// here, so fires using it always take the ball or blast path.
    /// </summary>
    private static readonly string Code = $$"""
shader_type spatial;
render_mode unshaded, cull_front, depth_draw_never, depth_test_disabled, blend_premul_alpha, fog_disabled, shadows_disabled;
uniform sampler2D depth_tex : hint_depth_texture, filter_nearest;
uniform sampler3D fire_noise : filter_linear, repeat_enable;
instance uniform float fire_age = 0.0;
// radius, vertical stretch, rise, the start height relative to the proxy's centre
instance uniform vec4 fire_form = vec4(0.55, 1.45, 0.45, -0.5);
// life, bloom, cooling start and end (parts of the life)
instance uniform vec4 fire_time = vec4(2.05, 0.35, 0.18, 0.85);
// seed, blast (1) or a flame (0)
instance uniform vec4 fire_extra = vec4(0.0);
// A body's flame (a material of its own): capsule k's end a and radius at [k], its end b at [CAPS + k] (world
// space; its w 1 / |b - a|^2), the hit point and the farthest reach of the body from it at [2 CAPS], the capsules' count, the body's
// size over a human's and the flames' height at [2 CAPS + 1] (vec4 k is floats 4k to 4k + 3: a float array, as a
// vec4 array set from C# didn't arrive). No capsules: a ball.
uniform float fire_body[{{4 * (2 * MaxCapsules + 2)}}];
// A body's field baked this frame over a box (FireBodyField: d, du, ny at each texel), its minimum (w 1 when there
// is one) and 1 / its size; off the box the capsules are evaluated.
uniform sampler3D fire_field : filter_linear, repeat_disable;
uniform vec4 fire_field_box = vec4(0.0);
uniform vec4 fire_field_scale = vec4(1.0); // 1 / its size
const vec3 FIELD_EDGE = vec3({{F(0.0078125f)}}, {{F(0.004464286f)}}, {{F(0.0078125f)}});
const int CAPS = {{MaxCapsules}};
vec4 fb(int i) { return vec4(fire_body[4 * i], fire_body[4 * i + 1], fire_body[4 * i + 2], fire_body[4 * i + 3]); }
const int STEPS = 72;
const float CELLS = {{NoiseCells}}.0;
const float PROXY = {{ProxyFactor.ToString(CultureInfo.InvariantCulture)}};

vec4 tex(vec3 p) { return texture(fire_noise, p * (1.0 / CELLS)); }
// Nothing right at the eye: the flames thin out toward the camera (none within NearIn, whole from NearOut), so a
// camera in or at the edge of a fire (a burning leader's chase camera, a wall pulling it in) sees no slab of flame
// on its near plane, only a soft opening round it.
float near_fade(float t) { return smoothstep({{F(NearIn)}}, {{F(NearOut)}}, t); }
// Billows: a sum of folded noise (|2n - 1|), rounded puffs with creased edges, 0 to ~1.
float billow(vec3 p) {
    float s = 0.5 * abs(2.0 * tex(p).r - 1.0);
    s += 0.25 * abs(2.0 * tex(p * 2.13 + vec3(4.3, 1.9, 7.7)).g - 1.0);
    s += 0.125 * abs(2.0 * tex(p * 4.41 + vec3(1.1, 6.5, 2.3)).b - 1.0);
    return s / 0.875;
}
float fbm(vec3 p) {
    float s = 0.5 * tex(p).a;
    s += 0.25 * tex(p * 2.07 + vec3(1.7, 9.2, 3.1)).r;
    s += 0.125 * tex(p * 4.33 + vec3(5.9, 2.4, 8.6)).g;
    return s / 0.875;
}
// Emission by temperature (0 cold smoke, 1 the white-yellow core), in the frame's gamma values.
vec3 ramp(float t) {
    vec3 c = mix(vec3(0.3, 0.02, 0.0), vec3(0.9, 0.2, 0.02), smoothstep(0.18, 0.42, t));
    c = mix(c, vec3(1.0, 0.55, 0.1), smoothstep(0.4, 0.66, t));
    c = mix(c, vec3(1.0, 0.86, 0.45), smoothstep(0.66, 0.9, t));
    c = mix(c, vec3(1.0, 0.97, 0.85), smoothstep(0.9, 1.0, t));
    return c * smoothstep(0.1, 0.3, t);
}
// The body's signed distance at p: a smooth union (width k) of the capsules in mask; du, the same with the
// distance outside each capsule counted short toward its top by up (< 1: it reaches 1 / up as far straight up,
// for the flames rising off it); ny, the up part of the nearest one's outward normal.
float body_field(vec3 p, int n, uint mask, float k, float up, out float ny, out float du) {
    float d = 1e9;
    float best = 1e9;
    ny = 0.0;
    du = 1e9;
    // (Cost: this loop is most of the fire's time, research/effects.md "Cost". Each capsule's 1 / |b - a|^2 comes
    // in [CAPS + i].w; one inverse square root gives the distance and the normal; the union's 0.5 / k once.)
    float hk = 0.5 / k;
    for (int i = 0; i < CAPS; i++) {
        if (i >= n) break;
        if ((mask & (1u << uint(i))) == 0u) continue;
        vec4 ca = fb(i);
        vec4 cb = fb(CAPS + i);
        vec3 ba = cb.xyz - ca.xyz;
        vec3 pa = p - ca.xyz;
        float f = clamp(dot(pa, ba) * cb.w, 0.0, 1.0);
        vec3 w = pa - ba * f;
        float ll = dot(w, w);
        float il = inversesqrt(max(ll, 1e-8));
        float nyi = w.y * il;
        float di = ll * il - ca.w;
        float ui = di > 0.0 ? di * mix(1.0, up, max(nyi, 0.0)) : di;
        if (di < best) { best = di; ny = nyi; }
        // (the first one as it is: mixed with a huge start, float rounding would lose it)
        float m = clamp(0.5 + (d - di) * hk, 0.0, 1.0);
        d = d > 1e8 ? di : mix(d, di, m) - k * m * (1.0 - m);
        m = clamp(0.5 + (du - ui) * hk, 0.0, 1.0);
        du = du > 1e8 ? ui : mix(du, ui, m) - k * m * (1.0 - m);
    }
    return d;
}
// body_field at p (Cost): from the field baked this frame where p lies among its texels' centres, else from the
// capsules. (The bake takes every capsule; the capsules here only those in mask, the ones whose flames the ray
// can meet: the others are too far from it to change the union where it has flames.)
float body_at(vec3 p, int n, uint mask, float k, float up, out float ny, out float du) {
    if (fire_field_box.w > 0.5) {
        vec3 u = (p - fire_field_box.xyz) * fire_field_scale.xyz;
        if (all(greaterThanEqual(u, FIELD_EDGE)) && all(lessThanEqual(u, 1.0 - FIELD_EDGE))) {
            vec4 f = textureLod(fire_field, u, 0.0);
            ny = f.z;
            du = f.y;
            return f.x;
        }
    }
    return body_field(p, n, mask, k, up, ny, du);
}

// A flame thrower's jet (fire_extra.y 2, FireJet): the nozzle and its radius in fire_form, the target and the far
// radius in fire_time, when its beam ended in fire_extra.z (< 0 while it burns), its age in fire_age; its proxy a
// box round it (inv: world to the box's -1..1, Y along the jet). Marched along the ray's chord of the box, up to the
// scene's depth; returns the premultiplied colour and coverage.
const float JET_FRONT = 14.0;  // how fast it shoots out as it starts (m/s)
const float JET_FLOW = 6.5;    // how fast its flames stream toward the target (m/s)
const float JET_SPLASH = {{0.45f.ToString(CultureInfo.InvariantCulture)}};
const float JET_TAIL = {{0.22f.ToString(CultureInfo.InvariantCulture)}};
vec4 jet(vec3 ro, vec3 rd, float scene, mat4 inv, float jitter) {
    vec3 A = fire_form.xyz;
    vec3 B = fire_time.xyz;
    float r0 = fire_form.w;
    float r1 = fire_time.w;
    float L = max(length(B - A), 0.05);
    vec3 u = (B - A) / L;
    vec3 sd = normalize(abs(u.y) < 0.95 ? cross(u, vec3(0.0, 1.0, 0.0)) : cross(u, vec3(1.0, 0.0, 0.0)));
    vec3 sv = cross(sd, u);
    vec3 lo = (inv * vec4(ro, 1.0)).xyz;
    vec3 ld = mat3(inv) * rd; // (not normalised: the march's t stays world metres)
    vec3 il = vec3(abs(ld.x) < 1e-6 ? 1e6 : 1.0 / ld.x, abs(ld.y) < 1e-6 ? 1e6 : 1.0 / ld.y, abs(ld.z) < 1e-6 ? 1e6 : 1.0 / ld.z);
    vec3 ta = (-1.0 - lo) * il;
    vec3 tb = (1.0 - lo) * il;
    vec3 tn = min(ta, tb);
    vec3 tf = max(ta, tb);
    float t0 = max(max(max(tn.x, tn.y), tn.z), 0.0);
    float t1 = min(min(min(tf.x, tf.y), tf.z), scene);
    if (t1 <= t0) return vec4(0.0);
    float t = fire_age;
    float ended = fire_extra.z;
    float since = ended < 0.0 ? 0.0 : t - ended;
    // The front shoots out from the nozzle as it starts; once the beam has ended, its back leaves the nozzle.
    float front = t * JET_FRONT;
    float back = ended < 0.0 ? -1.0 : since * JET_FLOW * 1.5;
    float alive = smoothstep(0.0, 0.03, t) * (1.0 - smoothstep(0.0, JET_TAIL, since));
    float seed = fire_extra.x;
    // Fine even steps through the flame (2 cm, longer only for a chord past 160 of them), and long strides where
    // the ray is far from it (half its distance from the jet beyond twice its radius: the radius never grows faster).
    float dt = max(0.02, (t1 - t0) / 160.0);
    float tc = t0 + jitter * dt;
    vec3 col = vec3(0.0);
    float T = 1.0;
    float occ = 1.0;
    for (int i = 0; i < 160; i++) {
        if (tc > t1) break;
        float ti = tc;
        tc += dt;
        vec3 p = ro + rd * ti;
        float s = dot(p - A, u);
        float x = s / L;
        float xc = clamp(x, 0.0, 1.0);
        float over = max(s - L, 0.0); // past the target: the splash
        // The axis bends up a little toward the far end (its heat rising), the splash more.
        vec3 c = A + u * s + vec3(0.0, 0.05 * L * xc * xc + 0.3 * over, 0.0);
        vec3 radial = p - c;
        radial -= u * dot(radial, u);
        float d = length(radial);
        // Lobes swelling and thinning as they stream out (none at the nozzle).
        float lobe = tex(vec3(seed * 0.37, seed * 0.21, (s - t * JET_FLOW) * 0.55)).a;
        float R = (mix(r0, r1, pow(xc, 0.55)) + over * 0.3) * mix(1.0, 0.7 + 0.6 * lobe, smoothstep(0.05, 0.5, x));
        if (d > 2.0 * R + 0.05) {
            tc += 0.5 * (d - 2.0 * R - 0.05);
            continue;
        }
        // Tight at the nozzle, ragged and billowing further out, most in the splash.
        float turb = mix(0.2, 1.0, smoothstep(0.0, 0.4, x)) + 0.5 * smoothstep(0.0, 0.3, over);
        // Its ends, each a field sinking below 0: none behind the nozzle, none past the front as it shoots out
        // nor behind its back once ended, and fading out over the splash.
        float ends = 3.0 * smoothstep(0.0, 0.04, -s) + 3.0 * smoothstep(front - 0.3, front, s)
            + 3.0 * (1.0 - smoothstep(back - 0.3, back, s)) * step(0.0, back) + 2.0 * smoothstep(0.1, JET_SPLASH, over);
        // Before the noise (Cost): the most the shape below could be (the billow and the streaks in 0-1), where
        // its radius can't turn over (0.85 turb < 1). Where even that is no flame, this step adds nothing.
        if (0.85 * turb < 1.0 && 1.0 - d / (R * (1.0 + 0.85 * turb)) + 0.4 * turb - ends <= 0.0) continue;
        // Noise in the jet's frame, streaming along it toward the target: stretched along the axis.
        vec3 jp = vec3(dot(radial, sd), dot(radial, sv), s - t * JET_FLOW);
        vec3 np = vec3(jp.x * 3.4, jp.y * 3.4, jp.z * 1.6) + seed;
        vec3 warp = tex(np * 0.45 + vec3(0.0, 0.0, t * 0.9)).rgb;
        float puff = billow(np + (warp - 0.5) * 1.5);
        // (Cost) The billow known, the most the shape could be with the streaks at 1: none, no fBm.
        float swell = 1.0 + (puff - 0.5) * turb * 1.7;
        if (swell > 0.0 && 1.0 - d / (R * swell) + 0.4 * turb - ends <= 0.0) continue;
        float streak = fbm(vec3(jp.x * 6.5, jp.y * 6.5, jp.z * 1.2) + seed * 1.7 + (warp - 0.5) * 0.7);
        float shape = 1.0 - d / (R * swell);
        shape += (streak - 0.5) * 0.8 * turb;
        shape -= ends;
        if (shape <= 0.0) continue;
        // No hard edge at the box (its outer eighth fades), soft where it meets a surface.
        vec3 e = 1.0 - abs(lo + ld * ti);
        float rim = clamp(min(min(e.x, e.y), e.z) * 8.0, 0.0, 1.0);
        float dens = clamp(shape * 2.6, 0.0, 1.0) * alive * clamp((scene - ti) * 16.0, 0.0, 1.0) * rim * near_fade(ti);
        // Heat: white at the nozzle's core, orange further out, red at the ragged edges, smoky in the splash.
        float core = clamp(1.0 - d / max(R, 1e-3), 0.0, 1.0);
        float heat = 0.45 + 0.55 * core + 0.2 * (1.0 - smoothstep(0.0, 0.3, x)) - 0.5 * smoothstep(0.1, 0.9, x) - 0.5 * smoothstep(0.0, JET_SPLASH, over);
        heat += (streak - 0.5) * 0.6 * turb + (0.5 - puff) * 0.35 * turb - 0.6 * smoothstep(0.0, JET_TAIL, since);
        heat = clamp(heat, 0.0, 1.0);
        float fire = smoothstep(0.1, 0.38, heat);
        // Thin at the ragged cool edges (no dark rim), the flame denser.
        float sigma = dens * mix(0.8, 6.0, fire) * (0.33 / max(R, 0.08));
        // The burning gas leaving the nozzle is blue-white.
        float blue = (1.0 - smoothstep(0.02, 0.3, s)) * smoothstep(0.2, 0.8, core) * (1.0 - smoothstep(0.0, JET_TAIL, since));
        vec3 emit = mix(ramp(heat) * 1.15, vec3(0.55, 0.72, 1.0) * 1.3, 0.75 * blue);
        vec3 src = sigma * (emit + vec3(0.03, 0.027, 0.025) * (1.0 - fire));
        col += T * src * dt;
        occ *= exp(-sigma * mix(1.0, 0.35, fire) * dt);
        T *= exp(-sigma * dt);
        if (T < 0.01) break;
    }
    return vec4(col, 1.0 - occ);
}

void fragment() {
    {{AmbientOcclusionMask.DiscardInView}}
    if (fire_extra.y > 1.5) {
        vec3 jet_ro = CAMERA_POSITION_WORLD;
        vec3 jet_rd = normalize((INV_VIEW_MATRIX * vec4(VERTEX, 1.0)).xyz - jet_ro);
        float jet_depth = textureLod(depth_tex, SCREEN_UV, 0.0).r;
        vec4 jet_v = INV_PROJECTION_MATRIX * vec4(SCREEN_UV * 2.0 - 1.0, jet_depth, 1.0);
        float jet_jitter = fract(52.9829189 * fract(dot(FRAGCOORD.xy, vec2(0.06711056, 0.00583715))));
        vec4 j = jet(jet_ro, jet_rd, length(jet_v.xyz / jet_v.w), inverse(MODEL_MATRIX), jet_jitter);
        if (j.a <= 0.0 && dot(j.rgb, j.rgb) <= 0.0) discard;
        ALBEDO = j.rgb;
        ALPHA = j.a;
    } else {
    int caps = int(fb(2 * CAPS + 1).x + 0.5);
    bool blast = fire_extra.y > 0.5;
    bool body = caps > 0 && !blast;
    float S = fb(2 * CAPS + 1).y;
    float FH = fb(2 * CAPS + 1).z;
    vec3 hit = fb(2 * CAPS).xyz;
    float reach = fb(2 * CAPS).w;
    float R = body ? 0.5 * S : fire_form.x;
    float H = fire_form.y;
    float life = fire_time.x;
    float L = clamp(fire_age / life, 0.0, 1.0);
    float grow = 1.0 - pow(1.0 - min(L / fire_time.y, 1.0), 2.0);
    float r = R * (mix(0.4, 1.0, grow) + 0.1 * L);
    // The centre's height above the origin: a flame drifts up and quickens; a blast rolls up fast, then slows.
    float cy = blast ? (1.0 - (1.0 - L) * (1.0 - L)) : (0.4 * L + 0.6 * L * L);
    vec3 c = vec3(0.0, cy * fire_form.z + (blast ? 0.25 * R : 0.0), 0.0);
    // Hot while it burns, then cooling (from the outside and the top in) to smoke.
    float hot = 1.0 - smoothstep(fire_time.z, fire_time.w, L);
    float recede = 1.0 - hot;
    float alive = smoothstep(0.0, 0.04, L) * (1.0 - smoothstep(blast ? 0.4 : 0.6, 1.0, L));
    // A body's flame has its own timeline: a quick spread, a swell into the blaze (sw) held a while and shrunk
    // back to the hugging shell, then cooling and fading out.
    float sw = 0.0;
    if (body) {
        grow = 1.0 - pow(1.0 - min(L / {{F(BodySpread)}}, 1.0), 2.0);
        sw = smoothstep({{F(BodySwellStart)}}, {{F(BodySwellEnd)}}, L) * (1.0 - smoothstep({{F(BodyHoldEnd)}}, {{F(BodyShrinkEnd)}}, L));
        hot = 1.0 - smoothstep({{F(BodyCoolStart)}}, {{F(BodyCoolEnd)}}, L);
        recede = 1.0 - hot;
        alive = smoothstep(0.0, 0.03, L) * (1.0 - smoothstep({{F(BodyFadeStart)}}, 1.0, L));
    }
    float t = fire_age;
    float seed = fire_extra.x;
    float freq = 1.65 / R; // three billows a radius, at any size
    // The fade before a surface: short on a body (its flames lie on it).
    float fade = body ? 1.0 / (0.03 * S + 0.015) : 1.0 / (0.1 * R + 0.04);

    // The march's sphere: round the body and the flames above it (the proxy's own sphere), or round the
    // fireball now, and for a blast down to the ground (well inside the proxy).
    vec3 ro = CAMERA_POSITION_WORLD;
    vec3 rd = normalize((INV_VIEW_MATRIX * vec4(VERTEX, 1.0)).xyz - ro);
    vec3 o = body ? NODE_POSITION_WORLD : NODE_POSITION_WORLD + vec3(0.0, fire_form.w, 0.0);
    vec3 mc = body ? vec3(0.0) : blast ? vec3(0.0, 0.5 * c.y, 0.0) : c;
    float bound = body ? length(MODEL_MATRIX[0].xyz) / PROXY : r * (blast ? 1.75 : max(1.0, H) * 1.45) + (blast ? 0.5 * c.y : 0.0) + 0.05;
    float edge = 1.0 / (0.15 * bound);
    vec3 oc = ro - (o + mc);
    float b = dot(oc, rd);
    float h = b * b - (dot(oc, oc) - bound * bound);
    if (h <= 0.0) discard;
    h = sqrt(h);
    float t0 = max(-b - h, 0.0);
    float t1 = -b + h;
    // A body's flame: the shell and tongues as they are now, and the capsules this ray passes near (each one's
    // sphere, raised and swollen by its flames), the march only through them.
    // In the blaze: a thicker, fuller shell, tongues half as long again, more smoke on top, the limbs and torso
    // merging (a wider smooth union) and everything rising (the field reaching further up).
    float shell = S * ((0.04 + 0.08 * grow) * (1.0 - 0.6 * recede) + 0.08 * sw);
    float flen = S * grow * mix(0.45, 0.7, sw) * mix(0.25, 1.0, hot);
    float slen = S * (0.6 * (0.15 + 0.85 * recede) + 0.15 * sw) * grow;
    float kw = S * mix(0.07, 0.15, sw);
    float upk = mix(0.9, 0.5, sw);
    // (the tongues and smoke straight up reach (flen + slen) / upk: within FH, so the march spheres hold them)
    float most = max(shell * 1.4, flen) + slen;
    // The flames' reach above the capsules now (at most FH, the proxy's), so the march spheres are no bigger than this age needs.
    float fh = min(FH, most / upk + 0.05 * S);
    // The smoke's strength, and the flame's front spreading from the hit point (the same all along the ray).
    float smoky = mix(0.3 + 0.3 * sw, 0.75, recede);
    float front = 0.12 * S + reach * 1.05 * grow;
    uint mask = 0u;
    if (body) {
        float lo = 1e9;
        float hi = -1e9;
        for (int i = 0; i < CAPS; i++) {
            if (i >= caps) break;
            vec3 a = fb(i).xyz;
            vec3 e = fb(CAPS + i).xyz;
            vec3 cc = 0.5 * (a + e) + vec3(0.0, 0.5 * fh, 0.0);
            float rr = 0.5 * length(e - a) + fb(i).w + shell * 1.4 + 0.5 * fh;
            vec3 co = ro - cc;
            float cb = dot(co, rd);
            float ch = cb * cb - (dot(co, co) - rr * rr);
            if (ch <= 0.0) continue;
            ch = sqrt(ch);
            mask |= 1u << uint(i);
            lo = min(lo, -cb - ch);
            hi = max(hi, -cb + ch);
        }
        if (mask == 0u) discard;
        t0 = max(t0, lo);
        t1 = min(t1, hi);
    }
    float depth = textureLod(depth_tex, SCREEN_UV, 0.0).r;
    vec4 v = INV_PROJECTION_MATRIX * vec4(SCREEN_UV * 2.0 - 1.0, depth, 1.0);
    float scene = length(v.xyz / v.w);
    bool ends = scene < t1; // the ray ends on a surface inside the march (the body, the floor)
    t1 = min(t1, scene);
    if (t1 <= t0) discard;
    // The charred figure in the blaze: its strength now, and the ray's nearest pass to the body (the steps' least distance).
    float soot = body ? {{F(BodySoot)}} * sw * grow : 0.0;
    float min_sd = 1e9;
    // Where the ray ends on the charred body (or just beside it), the soot veils the flames' glow over its last
    // stretch in front of it (BodySootVeil, out to BodySootVeilOut), so the figure reads through thick front
    // flames; patchy with the same noise as the figure.
    float se = 1e9;
    float pk = 1.0;
    float veil = 0.0;
    vec3 pe = ro + rd * t1;
    if (soot > 0.0) {
        if (ends) {
            float end_ny;
            float end_su;
            se = body_at(pe, caps, mask, kw, upk, end_ny, end_su);
        }
        vec3 sq = (pe - hit) * freq * 1.3 + seed;
        sq.y -= t * 1.9;
        pk = smoothstep(0.2, 0.75, tex(sq).g);
        veil = {{F(BodySootVeil / BodySoot)}} * soot * mix({{F(BodySootFloor)}}, 1.0, pk) * (1.0 - smoothstep({{F(BodySootIn)}} * S, {{F(BodySootOut)}} * S, se));
    }

    // Fine steps (no shorter than 1.2 % of the radius), the start jittered per pixel (interleaved gradient).
    float dt = max((t1 - t0) / float(STEPS), 0.012 * R);
    float jitter = fract(52.9829189 * fract(dot(FRAGCOORD.xy, vec2(0.06711056, 0.00583715))));
    float tc = t0 + jitter * dt;
    // (Cost) A body's flames and smoke lie inside its field's box (FireVolume.FieldSide: the box holds their
    // farthest reach), so with a baked field the march starts at its first step inside the box, on the same
    // steps, and ends where the ray leaves it.
    float tend = t1;
    if (body && fire_field_box.w > 0.5) {
        vec3 ird = vec3(abs(rd.x) < 1e-6 ? 1e6 : 1.0 / rd.x, abs(rd.y) < 1e-6 ? 1e6 : 1.0 / rd.y, abs(rd.z) < 1e-6 ? 1e6 : 1.0 / rd.z);
        vec3 ba0 = (fire_field_box.xyz - ro) * ird;
        vec3 ba1 = (fire_field_box.xyz + 1.0 / fire_field_scale.xyz - ro) * ird;
        vec3 bn = min(ba0, ba1);
        vec3 bf = max(ba0, ba1);
        float tb0 = max(max(bn.x, bn.y), bn.z);
        tend = min(tend, min(min(bf.x, bf.y), bf.z));
        if (tb0 > tc) tc += ceil((tb0 - tc) / dt) * dt;
    }
    vec3 col = vec3(0.0);
    float T = 1.0;   // what reaches the eye from further along the ray
    float occ = 1.0; // what of the frame behind shows through: the smoke, and a little of the flame
    for (int i = 0; i < STEPS; i++) {
        float ti = tc;
        if (ti > tend) break;
        tc += dt;
        vec3 p = ro + rd * ti - o;
        float shape;
        float heat;
        float tongue;
        float puff;
        float glow = 1.0; // the flame's glow here (dimmed in the soot layer on the body)
        if (body) {
            vec3 pw = ro + rd * ti;
            float ny;
            float su; // the distance counted short upward: the tongues' and smoke's
            float sd = body_at(pw, caps, mask, kw, upk, ny, su);
            min_sd = min(min_sd, sd);
            // Far outside the flames, a stride: su grows at most ~1.15 times as fast as the distance (its upward
            // shortening turns with the direction), so none lies within 0.8 (su - most).
            if (su > most) {
                tc += max(0.8 * (su - most) - dt, 0.0);
                continue;
            }
            float upn = clamp(ny, 0.0, 1.0);
            // The noise rides with the hit point (the body), rolling up.
            vec3 q = pw - hit;
            // Before any noise (Cost): the most the flame could be here with the noise at its extremes (the billow
            // and the tongues' fBm lie in 0-1). Where even that is no flame, this step adds nothing, as below.
            float lq = length(q);
            float side = mix(0.12 + 0.88 * upn * upn, 0.2 + 0.8 * upn, sw);
            {
                float gate_max = 1.0 - smoothstep(front - 0.35 * S, front, lq - 0.2 * S);
                if (gate_max <= 0.0) continue;
                if (sd > 0.0 && su > 0.0) {
                    float spread_max = mix(0.3, 1.0, gate_max);
                    float shell_reach_max = max(shell * (mix(0.15, 0.45, sw) + 1.25) * spread_max, 1e-3);
                    float tongue_reach_max = max(flen * side * spread_max, 1e-3);
                    float smoke_reach_max = max(max(shell_reach_max, tongue_reach_max) + slen * (0.25 + 0.75 * upn), 1e-3);
                    float most_here = max(max(1.0 - sd / shell_reach_max, 1.0 - su / tongue_reach_max), (1.0 - su / smoke_reach_max) * smoky) - 1.5 * (1.0 - gate_max);
                    if (most_here <= 0.0) continue;
                }
            }
            glow = (1.0 - {{F(BodySootGlow / BodySoot)}} * soot * (1.0 - smoothstep({{F(BodySootIn)}} * S, {{F(BodySootGlowOut)}} * S, sd)))
                * (1.0 - veil * (1.0 - smoothstep(0.0, {{F(BodySootVeilOut)}} * S, t1 - ti)));
            vec3 np = q * freq + seed;
            np.y -= t * 1.9;
            vec3 warp = tex(np * 0.5 + vec3(0.0, -t * 0.7, 0.0)).rgb;
            puff = billow(np + (warp - 0.5) * 1.6);
            // Spreading from the hit point over the body as it blooms, its front ragged.
            float gate = 1.0 - smoothstep(front - 0.35 * S, front, lq + (puff - 0.5) * 0.4 * S);
            if (gate <= 0.0) continue;
            // The shell round the body (patchy: the body shows through in places), and tongues licking up off the surfaces facing up (short on the sides).
            // (in the blaze, more of them and longer on the sides too)
            float spread = mix(0.3, 1.0, gate);
            float shell_reach = shell * (mix(0.15, 0.45, sw) + 1.25 * smoothstep(0.25, 0.7, puff)) * spread;
            // (Cost) The billow known, the most the shape could be with the tongues' fBm at 1: no flame there, no
            // fBm fetched (the step adds nothing, as below).
            if (sd > 0.0 && su > 0.0) {
                float tongue_most = flen * side * spread;
                float most_flame = max(1.0 - sd / max(shell_reach, 1e-3), 1.0 - su / max(tongue_most, 1e-3));
                float most_smoke = (1.0 - su / max(max(shell_reach, tongue_most) + slen * (0.25 + 0.75 * upn) * smoothstep(0.25, 0.7, puff), 1e-3)) * smoky;
                if (max(most_flame, most_smoke) - 1.5 * (1.0 - gate) <= 0.0) continue;
            }
            tongue = fbm(vec3(q.x * freq * 1.8, q.y * freq * 0.55 - t * 3.6, q.z * freq * 1.8) + seed * 1.7 + (warp - 0.5) * 0.8);
            float lick = smoothstep(mix(0.32, 0.24, sw), 0.78, tongue);
            float tongue_reach = flen * side * lick * spread;
            // The shell round the body; the tongues off it, rising (their field reaching further up).
            float flame = max(1.0 - sd / max(shell_reach, 1e-3), min(1.0 - su / max(tongue_reach, 1e-3), 1.0));
            float rel = 1.0 - flame; // 0 on the body, 1 at the flame's edge
            // Ragged holes toward the edge: the billows' creases eat into its outer part.
            flame -= mix(0.2, 0.45, sw) * smoothstep(0.35, 0.95, rel) * (1.0 - smoothstep(0.2, 0.55, puff));
            // Smoke above, rising off the top in the blaze and as it cools.
            float smoke_reach = max(shell_reach, tongue_reach) + slen * (0.25 + 0.75 * upn) * smoothstep(0.25, 0.7, puff);
            float smoke = (1.0 - su / max(smoke_reach, 1e-3)) * smoky;
            shape = max(flame, smoke) - 1.5 * (1.0 - gate);
            // Hottest on the body (white-yellow in patches), orange out through the flame, red at its ragged
            // edge and tongue tips, dark in the smoke beyond; cooling with age.
            heat = 0.86 - 0.8 * clamp(rel, -0.3, 1.6) + (tongue - 0.5) * 0.6 + (puff - 0.5) * 0.6;
            heat -= recede * (0.9 + 0.4 * upn) + (puff - 0.45) * 0.5 * recede;
        } else {
            vec3 q = p - c;
            vec3 s = q / vec3(r, r * H, r);
            float base = 1.0 - length(s);
            float stem = 0.0;
            if (blast) {
                // A skirt rolling out along the ground as it blooms, and a stem of smoke under the rising ball.
                // Each is a field falling below 0 away from its shape (never scaled or clipped to 0: a 0 far away
                // would fill the march's whole sphere with smoke up to its edge); they fade by sinking, not by scaling.
                float skirt = 1.0 - length(vec2(length(p.xz) / (R * (0.5 + 0.9 * grow)), p.y / (0.4 * R)));
                skirt -= 2.0 * smoothstep(0.1, 0.5, L);
                float under = clamp(p.y / max(c.y, 0.01), 0.0, 1.0);
                float stemR = R * mix(0.55, 0.3, under);
                stem = min(1.0 - length(p.xz) / stemR, (c.y - p.y) / (0.3 * R)) * 0.75 - 2.0 * (1.0 - smoothstep(0.05, 0.25, L));
                base = max(base, max(skirt, stem));
            }
            float up = clamp(s.y * 0.6 + 0.4, 0.0, 1.0);
            float tongues = blast ? 0.35 : 1.0;
            // Before any noise (Cost): the most the shape below could be (the billow at 0, the tongues' fBm at 1).
            if (base + (blast ? 0.42 : 0.3) + tongues * up * up * 0.55 * mix(0.5, 1.6, hot) <= 0.0) continue;
            // Billows rolling up and out from the centre, swirled by a slow warp.
            vec3 np = q * freq + seed;
            np.y -= t * 1.7;
            vec3 warp = tex(np * 0.5 + vec3(0.0, -t * 0.6, 0.0)).rgb;
            puff = billow(np + (warp - 0.5) * 1.6);
            // (Cost) The billow known, the most the shape could be with the tongues' fBm at 1: none, no fBm.
            if (base - 0.65 * puff + (blast ? 0.42 : 0.3) + tongues * up * up * 0.55 * mix(0.5, 1.6, hot) <= 0.0) continue;
            // Tongues: thin noise stretched upright, licking up from the upper half (a flame's; a blast's few).
            tongue = fbm(vec3(q.x * freq * 1.65, q.y * freq * 0.6 - t * 3.4, q.z * freq * 1.65) + seed * 1.7 + (warp - 0.5) * 0.8);
            // (the tongues are flame: they die down as it cools, and the smoke billows)
            shape = base - 0.65 * puff + (blast ? 0.42 : 0.3) + tongues * up * up * (tongue - 0.45) * mix(0.5, 1.6, hot);
            // Heat: the dense middle and the low part hottest; cooling takes it away from the top and the thin
            // edges first, so pockets of flame burn on inside the smoke. A blast's stem is smoke.
            heat = shape * 1.6 + (tongue - 0.5) * 0.4 + 0.05 + 0.25 * (1.0 - up);
            heat -= recede * (0.95 + 0.6 * up) + (puff - 0.45) * 0.5 * recede;
            if (blast) {
                // A blast's heat goes by depth in the ball: a white-yellow core seen through orange billows with
                // deep red creases and rims; the stem and the skirt are smoke and dust.
                float inner = 1.0 - length(s);
                heat = inner * 1.4 + (0.5 - puff) * 1.0 + 0.35;
                heat -= recede * (1.1 + 0.5 * up) + (puff - 0.45) * 0.5 * recede;
                heat -= 1.2 * clamp(base - inner, 0.0, 1.0);
            }
        }
        if (shape <= 0.0) continue;
        // Soft where it meets a surface (the body, the floor, a wall), and down to 0 over the march sphere's outer
        // 15 % (whatever reaches it never shows the sphere's outline).
        float rim = clamp((bound - length(p - mc)) * edge, 0.0, 1.0);
        float d = clamp(shape * 2.6, 0.0, 1.0) * alive * clamp((scene - ti) * fade, 0.0, 1.0) * rim * rim * near_fade(ti);
        heat = clamp(heat, 0.0, 1.0);
        float fire = smoothstep(0.1, 0.38, heat);
        // Absorption per metre, scaled so a fire of any size is as opaque.
        float sigma = d * mix(4.0, 6.5, fire) * (0.7 / R) * (blast ? 0.8 : body ? 0.75 * mix(1.0, 0.85, sw) : 1.0);
        // A blast's smoke is thin while it burns (its cool rims glow through) and lighter than a flame's after.
        if (blast) sigma *= mix(mix(0.2, 0.55, recede), 1.0, fire);
        // Emission goes with absorption (as a glowing body's): a thick flame saturates at its ramp colour, not white.
        vec3 smoke = vec3(0.03, 0.027, 0.025) + vec3(0.2, 0.06, 0.012) * hot;
        vec3 src = sigma * (ramp(heat) * (blast ? 1.35 : 1.1) * glow + smoke * (1.0 - fire));
        col += T * src * dt;
        occ *= exp(-sigma * mix(1.0, 0.35, fire) * dt);
        T *= exp(-sigma * dt);
        if (T < 0.01) break;
    }
    if (soot > 0.0) {
        // The soot layer hugging the body: on it where the ray ends on it (its distance there), and a soft fringe
        // where the ray passes just outside it; it dims what lies behind (the creature), the flames before it
        // drawing over it. Patchy with the noise, so it reads as charred smoke, not a matte.
        se = min(se, min_sd);
        occ *= 1.0 - soot * alive * mix({{F(BodySootFloor)}}, 1.0, pk) * (1.0 - smoothstep({{F(BodySootIn)}} * S, {{F(BodySootOut)}} * S, se));
    }
    ALBEDO = col;
    ALPHA = 1.0 - occ;
    } // (a ball, a body's flame or a blast)
}
""";
}
