/*
 * Lights door and placeable vertices from a baked light field, while holding the result near the
 * lighting the object would have without that field. ClassifyModel gives each rendered mesh node
 * an emissive rule, and ClassOf turns that map into a field class for each node. Evaluate sums the
 * held lights and builds the plain result. When a field applies, it scales the field's light into
 * the kind's band around a reference, caps and saturates it, then passes it to BlendTowardsFull.
 * Parameters holds the shares, factors and bands that Evaluate reads, and the OneDoor helpers turn
 * a computed light and an optional tint into a final colour.
 */
using System.Numerics;
using Pelbenia.Core.Formats.Mdl;
using Pelbenia.Core.Formats.Textures;

namespace Pelbenia.Core.Lighting
{
    /// <summary>
    /// Lighting of placed objects: doors and placeables.
    /// </summary>
    public static class ObjectLighting
    {
        /// <summary>
        /// Default Parameters.Share. Evaluate weights each non-live, non-effect light by this in
        /// its shared sums, while live lights always weigh 1.
        /// </summary>
        public const float StaticLightShare = 0.25f;
        public const float LevelRatio = 2f;

        public static float XboxFactor(ObjectFieldKind kind) => kind == ObjectFieldKind.Door ? 1.7f : 1f;

        /// <summary>
        /// Gives the same pairs as the DoorBand and PlaceableBand constants below: doors get (0.6,
        /// 1.2) and every other kind gets (0.5, 1.5).
        /// </summary>
        public static (float Low, float High) Band(ObjectFieldKind kind) => kind == ObjectFieldKind.Door ? (0.6f, 1.2f) : (0.5f, 1.5f);

        /// <summary>
        /// Default desaturation amounts that Evaluate passes to CreatureLighting.Desaturate:
        /// HueShare for untoned meshes, and ToneHueShare for meshes whose tone is above 1e-4.
        /// </summary>
        public const float HueShare = 0f;
        public const float ToneHueShare = 1f;

        /// <summary>
        /// For example, ratio 2, level 0.5 and tone 0.25 give 4. A missing or non-positive room
        /// level, or a tone at or below 0.0001, gives 1.
        /// </summary>
        public static float Level(float ratio, float? roomLevel, float tone)
            => roomLevel is { } level && level > 0 && tone > 0.0001f ? ratio * level / tone : 1f;

        public const float DoorXboxFactor = 1.7f;
        /// <summary>
        /// Parameters.X divides this by the tone of a toned door, so the door's factor falls as
        /// tone rises, kept between 1 and DoorX.
        /// </summary>
        public const float DoorToneLimit = 0.1f;
        public const float PlaceableXboxFactor = 1f;
        public const float DoorBandLow = 0.6f;
        public const float DoorBandHigh = 1.2f;
        public const float PlaceableBandLow = 0.5f;
        public const float PlaceableBandHigh = 1.5f;
        public const float LevelReach = 3f;

        /// <summary>
        /// Scales each channel's headroom above 1 by its self-illumination. For example, selfIllum
        /// 0.5 with x 1.7 gives 1.35, while zero selfIllum or an x of 1 gives 1.
        /// </summary>
        public static Vector3 OneDoorCap(Vector3 selfIllum, float x)
            => Vector3.One + selfIllum * (x - 1f);

        /// <summary>
        /// The tint maps each channel from 0..1 to -1..1 and is then scaled by TintScale, so a 0.5
        /// tint adds nothing and a 1 tint adds TintScale. The summed light multiplies the texel and
        /// the product is clamped to 0..1. With no tint, Lit alone is used.
        /// </summary>
        public static Vector3 OneDoorColour(Vector3 texel, in OneDoorResult light, Vector3? tint)
            => Vector3.Clamp(texel * (light.Lit + (tint is { } hue ? (2f * hue - Vector3.One) * light.TintScale : Vector3.Zero)), Vector3.Zero, Vector3.One);

        /// <summary>The colour under the shadowed light, keeping the tint
        /// scale of the unshadowed one.</summary>
        public static Vector3 OneDoorColour(Vector3 texel, in OneDoorResult light, in OneDoorResult shadowed, Vector3? tint)
            => OneDoorColour(
                texel,
                shadowed with { TintScale = light.TintScale },
                tint);

        /// <summary>
        /// The upper limit is the larger of 1 and 1/g, with g floored at 0.0001. So level *
        /// Saturate(v, level) is at most 1 when level is below 1 (level 0.5 allows 2, and 2 × 0.5 =
        /// 1), and at most level otherwise.
        /// </summary>
        private static Vector3 Saturate(Vector3 v, float g) => Vector3.Clamp(v, Vector3.Zero, new Vector3(MathF.Max(1f, 1f / MathF.Max(g, 0.0001f))));

        /// <summary>The emissive rule of each rendered, non-AABB mesh node of a
        /// model, under the given animation clips.</summary>
        public static Dictionary<MdlNode, EmissiveRule> ClassifyModel(MdlModel model, IEnumerable<MdlAnimation> clips, bool placeable, Func<string, TextureData?> texture)
        {
            var rules = new Dictionary<MdlNode, EmissiveRule>();
            // Only membership in this map is read here; it marks nodes with keyed pulses under the
            // clips.
            var keyed = EmissiveLights.KeyedPulses(model, clips);
            var geometry = new List<MdlNode>();
            // Every later pass, including the search for coverage holders, sees only rendered
            // meshes that are not AABB nodes.
            foreach (var node in model.AllNodes)
                if (node.Mesh is { Render: true } && !node.Is(MdlNodeFlags.Aabb))
                    geometry.Add(node);

            // animatedUv stays true only for a placeable in which every geometry node has all rest
            // self-illumination channels at or above 0.99. A single dimmer node clears it for the
            // whole model.
            var animatedUv = placeable && geometry.Count > 0;
            foreach (var node in geometry)
            {
                var rgb = ObjectShading.RestSelfIllum(node);
                if (MathF.Min(rgb.X, MathF.Min(rgb.Y, rgb.Z)) < 0.99f)
                    animatedUv = false;
            }

            // Coverage per texture, over the glowing meshes that share it.
            var coverage = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
            foreach (var node in geometry)
            {
                var mesh = node.Mesh!;
                var keyedMesh = keyed.ContainsKey(node);
                var rest = ObjectShading.RestSelfIllum(node);
                // tex0 is null when the mesh has no texture or the lookup returns null, and it is
                // passed on to MaterialTxi.From and SelfIllumRules in that state.
                var tex0 = mesh.HasTexture0 ? texture(mesh.Texture0) : null;
                var txi = MaterialTxi.From(tex0?.Txi);
                var selfIllum = ObjectShading.Glows(rest);
                if (!(selfIllum || txi.Decal))
                {
                    // Not glowing: only a keyed pulse gets a rule.
                    if (keyedMesh) rules[node] = EmissiveRule.Keyed;
                    continue;
                }

                var cov = 1f;
                // Coverage is computed only for placeables that have a texture, and it is cached
                // by texture name ignoring case, so later meshes reuse the first mesh's value.
                // Every other mesh keeps 1.
                if (placeable && mesh.HasTexture0 && !coverage.TryGetValue(mesh.Texture0, out cov))
                {
                    // A failed TryGetValue sets cov to 0, so it must be set back to 1 for the case
                    // where no coverage size is found.
                    cov = 1f;
                    if (SelfIllumRules.CoverageSize(tex0) is var (w, h))
                    {
                        // Holders are geometry meshes sharing this texture that glow at rest. If
                        // the current node's TXI is a decal, every mesh sharing the texture
                        // counts.
                        var holders = new List<MdlMesh>();
                        foreach (var other in geometry)
                            if (other.Mesh is { HasTexture0: true } om
                                && om.Texture0.Equals(mesh.Texture0, StringComparison.OrdinalIgnoreCase)
                                && (ObjectShading.Glows(ObjectShading.RestSelfIllum(other)) || txi.Decal))
                                holders.Add(om);
                        cov = SelfIllumRules.Coverage(holders, w, h);
                    }
                    // The value is stored even when no size was found, so later meshes with this
                    // texture reuse the 1.
                    coverage[mesh.Texture0] = cov;
                }

                rules[node] = SelfIllumRules.Classify(
                    txi,
                    SelfIllumRules.Animated(tex0),
                    mesh.AnimateUv,
                    keyedMesh,
                    placeable,
                    cov,
                    animatedUv);
            }
            return rules;
        }

        /// <summary>The field class of a node under its model's rules
        /// (<see cref="ClassifyModel"/>).</summary>
        public static ObjectFieldClass ClassOf(IReadOnlyDictionary<MdlNode, EmissiveRule> rules, MdlNode node)
            => rules != null && rules.TryGetValue(node, out var rule)
                ? rule == default(EmissiveRule) ? ObjectFieldClass.ToneLevel : ObjectFieldClass.Original
                : ObjectFieldClass.Plain;

        /// <summary>
        /// One door or placeable vertex lit as its surface shader lights it (ObjectFieldShading): the original's rule
        /// (<paramref name="selfIllum"/>, the ambient and every held light, clamped at 1) without the light field; with it,
        /// the field's light through the material (through 1 on a tone mesh, <paramref name="tone"/> above 0) plus the static
        /// lights' share, kept in the kind's band around X times the original's reference, capped at the band's top times
        /// the original's light, saturated at <paramref name="level"/>, and blended toward the original's rule by
        /// <paramref name="blend"/>. Raw is the light before the saturation's clamp.
        /// </summary>
        public static Result Evaluate(Vector3 point, Vector3 normal, bool field, Vector3 fieldNormal, Vector3 fieldMean,
            Vector3 ambient, Vector3 ka, Vector3 kd, Vector3 selfIllum, float level, ObjectFieldKind kind,
            IReadOnlyList<CreatureLighting.Light> lights, Parameters p, float tone, float blend)
        {
            // st and iso add up every non-effect light in full, while sh and sharedIso weight each
            // one by 1 if it is live and by p.Share otherwise. fx collects effect lights, which
            // stay out of the reference and the band.
            Vector3 st = Vector3.Zero, iso = Vector3.Zero, sh = Vector3.Zero, sharedIso = Vector3.Zero, fx = Vector3.Zero;
            foreach (var light in lights)
            {
                var t = light.Shadow * CreatureLighting.Term(light, point, normal, ka, kd);
                if (light.Class == CreatureLighting.LightClass.Effect)
                {
                    fx += t;
                    continue;
                }
                var i = light.Shadow * CreatureLighting.IsotropicTerm(light, point, ka, kd);
                var s = light.Class == CreatureLighting.LightClass.Live ? 1f : p.Share;
                st += t;
                iso += i;
                sh += s * t;
                sharedIso += s * i;
            }
            // x is 1 for an untoned door; see Parameters.X.
            var x = p.X(kind, tone);
            var (low, high) = p.Band(kind);
            var amb = ambient * ka;
            // held is the lighting without the field, leaving out effect lights, clamped per
            // channel; it feeds the ys-empty branch and the cap. reference is built the same way
            // from the isotropic terms and multiplied by x.
            var held = Vector3.Min(selfIllum + amb + st, Vector3.One);
            var reference = x * Vector3.Min(selfIllum + amb + iso, Vector3.One);
            var plain = new Result(Vector3.Zero, st, fx, reference, 1f, 1f, Vector3.Min(selfIllum + amb + st + fx, Vector3.One))
                { Raw = selfIllum + amb + st + fx };
            // At blend 1 or above, the plain result already has the Lit and Raw that
            // BlendTowardsFull would give at blend 1.
            if (!field || blend >= 1f)
                return plain;
            // Tone meshes use ToneHue and read the field through ka and kd set to 1.
            var toned = tone > 1e-4f;
            var hue = toned ? p.ToneHue : p.Hue;
            var fn = CreatureLighting.Desaturate(fieldNormal, hue);
            var fm = CreatureLighting.Desaturate(fieldMean, hue);
            var fka = toned ? Vector3.One : ka;
            var fkd = toned ? Vector3.One : kd;
            // The field mean goes through ka, and the normal's difference from that mean goes
            // through kd; the sum is floored at zero per channel.
            var baked = Vector3.Max(fm * fka + (fn - fm) * fkd, Vector3.Zero);
            var cl = baked + sh;
            // The 1e-4 tests on ys and yr below keep the ratio from dividing by zero.
            var ys = level * CreatureLighting.Y(fm * fka + sharedIso);
            var yr = CreatureLighting.Y(reference);
            float ratio = 1f, scale = 1f;
            Vector3 lit, raw;
            // With no reference there is nothing to band against, so the field and effect light is
            // only saturated, and ratio and scale stay 1.
            if (yr <= 1e-4f)
            {
                lit = level * Saturate(cl + fx, level);
                raw = level * (cl + fx);
            }
            else if (ys <= 1e-4f)
            {
                // With no shared field light, the light becomes the band's bottom times x times
                // held, plus the saturated effect lights.
                lit = low * x * held + level * Saturate(fx, level);
                raw = low * x * held + level * fx;
            }
            else
            {
                ratio = ys / yr;
                // Makes ratio × scale equal the clamped ratio. For example, a door band of 0.6 to
                // 1.2 with ratio 2 gives scale 0.6, and ratio 0.3 gives scale 2.
                scale = Math.Clamp(ratio, low, high) / ratio;
                var lv = cl * scale;
                // Never above the band's top times the original's light at this vertex.
                var yv = level * CreatureLighting.Y(lv);
                // For example, high 1.2, x 1 and a Y of held of 0.5 give a cap of 0.6, and any
                // larger yv scales lv down by cap / yv.
                var cap = high * x * CreatureLighting.Y(held);
                if (yv > cap && yv > 1e-4f)
                    lv *= cap / yv;
                lit = level * Saturate(lv + fx, level);
                raw = level * (lv + fx);
            }
            var res = new Result(baked, st, fx, reference, ratio, scale, lit) { Raw = raw };
            return BlendTowardsFull(res, blend, selfIllum, amb, st, fx);
        }

        /// <summary>
        /// A blend at or below 0 keeps the field result. Otherwise Lit moves linearly toward the
        /// full sum clamped at 1, and Raw toward the unclamped sum, while Baked, Ratio and Scale
        /// keep their field values.
        /// </summary>
        private static Result BlendTowardsFull(Result res, float blend, Vector3 selfIllum, Vector3 ambient, Vector3 dStatic, Vector3 dEffect)
        {
            if (blend <= 0f)
                return res;
            var full = selfIllum + ambient + dStatic + dEffect;
            return res with
            {
                Lit = Vector3.Lerp(res.Lit, Vector3.Min(full, Vector3.One), blend),
                Raw = Vector3.Lerp(res.Raw, full, blend),
            };
        }

        /// <summary>
        /// Tunable inputs to Evaluate; Default fills every one of them from the constants above.
        /// </summary>
        public readonly record struct Parameters(
            float Share,
            float Ratio,
            float Hue,
            float DoorX,
            float DoorLow,
            float DoorHigh,
            float PlaceableX,
            float PlaceableLow,
            float PlaceableHigh,
            float DoorToneLimit = ObjectLighting.DoorToneLimit,
            float ToneHue = ToneHueShare)
        {
            public static Parameters Default => new Parameters(
                StaticLightShare,
                LevelRatio,
                HueShare,
                DoorXboxFactor,
                DoorBandLow,
                DoorBandHigh,
                PlaceableXboxFactor,
                PlaceableBandLow,
                PlaceableBandHigh,
                ObjectLighting.DoorToneLimit,
                ToneHueShare);

            /// <summary>
            /// Placeables always get PlaceableX. A door with tone at or below 0.0001 gets 1;
            /// otherwise it gets DoorToneLimit / tone kept between 1 and DoorX. With the defaults,
            /// tone 0.05 gives 2, lowered to 1.7, and tone 0.2 gives 0.5, raised to 1.
            /// </summary>
            public float X(ObjectFieldKind kind, float tone = 0f)
            {
                if (kind == ObjectFieldKind.Door)
                    return tone <= 0.0001f ? 1f : MathF.Max(1f, MathF.Min(DoorX, DoorToneLimit / tone));
                return PlaceableX;
            }

            public (float Low, float High) Band(ObjectFieldKind kind)
                => kind == ObjectFieldKind.Door ? (DoorLow, DoorHigh) : (PlaceableLow, PlaceableHigh);
        }

        /// <summary>
        /// In the plain result Baked is zero, and Ratio and Scale stay 1 unless the banded branch
        /// ran. Raw, set through init, is Lit before its clamp or saturation.
        /// </summary>
        public readonly record struct Result(
            Vector3 Baked,
            Vector3 StaticLights,
            Vector3 EffectLights,
            Vector3 Reference,
            float Ratio,
            float Scale,
            Vector3 Lit)
        {
            public Vector3 Raw { get; init; }
        }

        /// <summary>
        /// OneDoorColour reads only Lit and TintScale from this.
        /// </summary>
        public readonly record struct OneDoorResult(
            Vector3 Lit,
            Vector3 Cap,
            float TintScale,
            float X,
            Vector3 Plain);
    }
}
