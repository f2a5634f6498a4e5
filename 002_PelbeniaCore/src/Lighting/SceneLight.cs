using System.Numerics;
using System.Threading;
using Pelbenia.Core.Formats.Mdl;

namespace Pelbenia.Core.Lighting;

/// <summary>
/// A point light in the scene handed to the renderer, the NWScript AddWorldLight
/// surface in engine form. The host collects the lights from animated models' light
/// nodes and the renderer stacks each draw's nearest lights ahead of flat overlay
/// fragments, so eight per draw cover the scene as in the original engine.
/// </summary>
public sealed class SceneLight {
	// One shared id source, so every light gets a distinct id.
	private static long _nextId;

	/// <summary>
	/// The clock stamp over the object's pool slot, equal to the last frame this light
	/// was written, so the render world's per-frame reset needs no pool walk.
	/// </summary>
	internal int PoolStamp;

	/// <summary>
	/// The frame this light's flares were stamped visible, the renderer's flare
	/// source stamp.
	/// </summary>
	internal int FlareStamp;

	/// <summary>
	/// The node's world position this frame.
	/// </summary>
	public Vector3 Position {get;set;}

	/// <summary>
	/// The legacy object's world-space pool index, or -1 when it stands outside the area.
	/// </summary>
	public int PoolIndex {get;set;}

	/// <summary>
	/// The legacy object's visible area list, a single area outlet, an exit portal, or two
	/// door areas, empty for an object the area never pooled. Null keeps every lit draw's
	/// existing cache key.
	/// </summary>
	public string Room {get;set;}

	/// <summary>
	/// The node's recorded RGB, black when the model records none.
	/// </summary>
	public Vector3 Color {get;set;}

	/// <summary>
	/// The node's full influence radius at the recorded multiplier of 1, zero when
	/// unstamped.
	/// </summary>
	public float Radius {get;set;}

	/// <summary>
	/// The recorded priority rank, the host ranks when ArbitraryLightPriority
	/// is enabled and the renderer resolves when unset.
	/// </summary>
	public int Priority {get;init;}

	/// <summary>
	/// The per-spawn priority the host minted under the arbitrary-priority gate, zero
	/// when the gate is off and the recorded rank above applies unranked.
	/// </summary>
	public int PriorityOverride {get;set;}

	/// <summary>
	/// The node's recorded ambient-only flag, so the node's transform is its reference
	/// point and the range its stamped full influence radius.
	/// </summary>
	public bool AmbientOnly {get;init;}

	/// <summary>
	/// The node's recorded DynamicType, the renderer's bucket key.
	/// </summary>
	public int DynamicType {get;init;}

	/// <summary>
	/// The node's recorded flag against lighting dynamic objects.
	/// </summary>
	public bool AffectDynamic {get;init;}

	/// <summary>
	/// The node's recorded flag for a fading source.
	/// </summary>
	public bool Fading {get;init;}

	/// <summary>
	/// The node's recorded shadow flag.
	/// </summary>
	public bool Shadow {get;init;}

	/// <summary>
	/// The node's recorded shadow ring radius.
	/// </summary>
	public float ShadowRadius {get;set;}

	/// <summary>
	/// The node's recorded vertical displacement, added to the position world up for
	/// the shadow ring.
	/// </summary>
	public float VerticalDisplacement {get;set;}

	/// <summary>
	/// ShadowRadius when the node carries one, otherwise the full influence radius, the
	/// shadow casters' range gate.
	/// </summary>
	public float ShadowRange => ShadowRadius > 0 ? ShadowRadius : Radius;

	/// <summary>
	/// The priority the ranking uses, the host override when set, else the recorded rank.
	/// </summary>
	public int EffectivePriority => PriorityOverride == 0 ? Priority : PriorityOverride;

	/// <summary>
	/// The node's full flare radius at the recorded multiplier of 1, zero when the
	/// model records none, the flare pipeline's gate and screen-size basis.
	/// </summary>
	public float FlareRadius {get;init;}

	/// <summary>
	/// The flare gate, set when the node records flare colour shifts.
	/// </summary>
	public bool HasFlares {get;init;}

	/// <summary>
	/// The stamped flare intensity over white, 1 at entering the inner tenth of
	/// the radius and fading through the outer nine tenths to 0 at the border.
	/// </summary>
	public float FlareIntensity {get;set;}

	/// <summary>
	/// The night gate, set by the host only while the time backend drives the scene at
	/// night, so only creatures are lit by this light.
	/// </summary>
	public bool CreaturesOnly {get;init;}

	/// <summary>
	/// The renderer's combined-pose copy of a static recipe light, carrying the
	/// combined pose's slot id and flare-reset slot so world-model instances and
	/// character props keep distinct colour keys and flare slots, the per-draw filters
	/// reading the static origin as their owner. Null on every instancing copy, static
	/// and animated.
	/// </summary>
	public SceneLight TwinOf {get;init;}

	/// <summary>
	/// The flagged creature copy of this light, which the host builds only when the
	/// light has both placement flags and a live combined pose. Null on a static
	/// discovery copy, a baked area light, and every renderer-side copy of a combined
	/// pose thereafter.
	/// </summary>
	public SceneLight CreatureTwin {get;set;}

	/// <summary>
	/// The legacy area-lighting family, the nonzero light present test and the
	/// object-class night dim apply to.
	/// </summary>
	public bool RoomLamp {get;init;}

	/// <summary>
	/// The legacy RenderModel lamp-colour family, a fresh per-spawn prototype the
	/// unit's alpha pulse scales for the object render.
	/// </summary>
	public bool MovingLamp {get;init;}

	/// <summary>
	/// A moving lamp whose model records a surface shader, distinct from the hologram
	/// surface treatment the alpha pulse leaves uncapped.
	/// </summary>
	public bool SurfaceCapped {get;init;}

	/// <summary>
	/// Whether the spawn's light drifts between <see cref="SweepFrom"/> and
	/// <see cref="SweepTo"/>.
	/// </summary>
	public bool SweptLamp {get;init;}

	/// <summary>
	/// The spawn's open drift pair, the pair's opposite clamped endpoints while
	/// Position stays on the legacy placeable bucket's lagged segment.
	/// </summary>
	public Vector3 SweepFrom {get;set;}

	/// <summary>
	/// The drift pair's open end, carrying the drifting request's timeline time.
	/// </summary>
	public Vector3 SweepTo {get;set;}

	/// <summary>
	/// The frame number SweepFrom stepped to SweepTo before this frame's prototype
	/// pass, or 0 when the pair was not stepped this frame.
	/// </summary>
	public int SweepVersion {get;set;}

	/// <summary>
	/// Whether the source spawn rode a placeable registered as sweeping, a bucket key
	/// bit. A character's not.
	/// </summary>
	public bool PlacedObject {get;set;}

	/// <summary>
	/// An area room lamp's asset-recipe nested use, omitted when the recorded light is coloured.
	/// </summary>
	public RoomLampUse RoomLampUse {get;set;}

	/// <summary>
	/// The resolved per-spawn scale of a room or creature lamp recipe, its dim or its
	/// near flare, zero until the spawn resolves it.
	/// </summary>
	public float RoomLampScale {get;set;}

	/// <summary>
	/// The pulse's override of the copy's room colour, written only while a surface
	/// shader blocks the shared light aura, else zero.
	/// </summary>
	public Vector3 PulseRoomColour {get;set;}

	/// <summary>
	/// The pulse's override of the copy's particle colour, withheld while a surface
	/// shader blocks the shared light aura, else zero.
	/// </summary>
	public Vector3 ParticleColour {get;set;}

	/// <summary>
	/// A placed effect emitter's light setup, the cards' hue position walked ahead of
	/// the next frame's render walk. Clear for setups whose light objects arrive by
	/// their own path.
	/// </summary>
	public bool EffectLight {get;set;}

	/// <summary>
	/// The owner glow the emitter stamp passed, which the render pass substitutes into an
	/// effect-light card's hue. Null where the stamp held no gated body. The formula with
	/// its texels and constants is in DataModels/SceneRenderingAndVisibility.md.
	/// </summary>
	public Vector3? RoomPassColour {get;set;}

	/// <summary>
	/// Whether the node names the static sign, the legacy environment-light bucket
	/// key's fourth bit.
	/// </summary>
	public bool Static {get;set;}

	/// <summary>
	/// Whether the light shades at all.
	/// </summary>
	public bool HasColor => Color != Vector3.Zero;

	/// <summary>
	/// The quadratic falloff coefficient at this light's radius range.
	/// </summary>
	public float QuadraticAttenuation => QuadraticFactor(Radius);

	/// <summary>
	/// 4.5 over the squared radius, the quadratic falloff coefficient at the range the
	/// host stamps, the radius raised to the 0.1 floor below which point lights flicker
	/// or divide by zero.
	/// </summary>
	public static float QuadraticFactor(float radius) {
		// The 0.1 floor holds the coefficient at 450 or below for a zero, negative or tiny radius,
		// so it never divides by zero.
		var effective = MathF.Max(radius, .1f);
		// At a distance equal to the radius this gives 1 / (1 + 4.5), about 0.18 of full strength;
		// at a radius of 4 the coefficient is 0.28125.
		return 4.5f / (effective * effective);
	}

	/// <summary>
	/// 1 / (1 + k * d^2), the engine's fragment attenuation.
	/// </summary>
	public static float Attenuation(float distance, float radius)
		=> 1 / (1 + QuadraticFactor(radius) * distance * distance);

	/// <summary>
	/// Reads a light node's runtime state into a scene light at the node's world
	/// position, the recorded controllers' first rows when recorded, the static
	/// defaults otherwise, or null when the node carries no light block.
	/// </summary>
	public static SceneLight FromNode(MdlNode node, Vector3 position) {
		// A node without a light block yields null, so callers must check the result before adding
		// it to the scene.
		if (node.Light is not {} light)
			return null;
		// A colour controller with fewer than three columns cannot supply RGB and is read as
		// black, which leaves HasColor false and the light shading nothing.
		var colour = node.GetController(MdlControllerType.LightColor) is {RowCount: > 0} c
			&& c.Columns >= 3 ? c.RowVector3(0) : Vector3.Zero;
		// Each controller is read only when it has a row, and only its first value is taken, so
		// any later keyframe rows are ignored here. A missing radius is zero, which
		// QuadraticFactor raises to its 0.1 floor.
		var radius = node.GetController(MdlControllerType.LightRadius) is {RowCount: > 0} radiusController
			? radiusController.Values[0] : 0;
		// A missing multiplier defaults to 1, the neutral value, matching the property's own
		// initial value.
		var multiplier = node.GetController(MdlControllerType.LightMultiplier) is {RowCount: > 0} multiplierController
			? multiplierController.Values[0] : 1;
		// A negative shadow radius is raised to zero below, so ShadowRange then falls back to the
		// full influence radius.
		var shadowRadius = node.GetController(MdlControllerType.LightShadowRadius) is {RowCount: > 0} shadowController
			? shadowController.Values[0] : 0;
		var vertical = node.GetController(MdlControllerType.LightVerticalDisplacement) is
			{RowCount: > 0} verticalController ? verticalController.Values[0] : 0;
		// PriorityOverride stays zero here, so EffectivePriority reads the recorded Priority until
		// the host sets an override. Every new light draws the next Id from the shared counter
		// through an atomic increment, so lights built on different threads still get distinct
		// ids.
		return new SceneLight {
			Name = node.Name,
			Position = position,
			Color = colour,
			Radius = radius,
			Multiplier = multiplier,
			Priority = light.Priority,
			AmbientOnly = light.AmbientOnly,
			DynamicType = light.DynamicType,
			AffectDynamic = light.AffectDynamic,
			Fading = light.Fading,
			Shadow = light.Shadow,
			ShadowRadius = MathF.Max(shadowRadius, 0),
			VerticalDisplacement = vertical,
			Flares = light.Flares,
			FlareRadius = light.FlareRadius,
			HasFlares = light.FlareColorShiftCount > 0,
		};
	}

	/// <inheritdoc/>
	public override string ToString()
		=> $"{Name} p{EffectivePriority} t{DynamicType} r{Radius:0.##} {Color}";

	/// <summary>The node name, for diagnostics.</summary>
	public string Name {get;init;} = "";

	/// <summary>The recorded lamp multiplier, 1 when the model records none.</summary>
	public float Multiplier {get;set;} = 1;

	/// <summary>The node's flare emitters, whose draws the render world collects
	/// behind the group's shared edge-gate entry.</summary>
	public IReadOnlyList<MdlFlare> Flares {get;init;} = Array.Empty<MdlFlare>();

	/// <summary>
	/// The light's identifier, unique per instance.
	/// </summary>
	public long Id {get;} = Interlocked.Increment(ref _nextId);

	/// <summary>
	/// The legacy aura source room, assigned in the render world, -2 unresolved.
	/// </summary>
	internal int RoomIndex = -2;
}
