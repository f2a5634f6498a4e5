using System;
using System.Numerics;
using Pelbenia.Core.Formats.Mdl;

namespace Pelbenia.Core.Lighting
{
    /// <summary>
    /// Strengths and radius of the light a bolt gives off.
    /// </summary>
    public readonly record struct BoltLightParameters(float Room, float Creature, float Object, float Radius, float Smoke)
    {
        /// <summary>
        /// These defaults match the RoomStrength, CreatureStrength, ObjectStrength, Radius and
        /// SmokeStrength constants below.
        /// </summary>
        public static BoltLightParameters Default => new(0.8f, 0.7f, 1f, 1.75f, 1.5f);
    }

    /// <summary>
    /// The light a bolt gives off, and the bookkeeping for how many it may cast at once.
    /// </summary>
    /// <remarks>
    /// Hue is read off the projectile's model: its emitters' colour controllers and textures, or else
    /// a light node's colour.
    /// </remarks>
    public static class BoltLights
    {
        public const float RoomStrength = 0.8f;
        public const float CreatureStrength = 0.7f;
        public const float ObjectStrength = 1.0f;
        public const float SmokeStrength = 1.5f;
        public const float Radius = 1.75f;

        public const int Priority = 5;

        /// <summary>The most bolt lights kept at once.</summary>
        public const int MaxLit = 6;

        private static readonly uint[] ColourIds =
        [
            392u,
            284u,
            380u,
        ];

        /// <summary>
        /// The hue of a bolt model.
        /// </summary>
        public static Vector3 Hue(MdlModel model, Func<string, Vector3> textureHue)
        {
            Vector3 textured = Vector3.Zero;
            Vector3 point = Vector3.Zero;

            // Emitter colours add up across all emitters, but only the first coloured light node
            // found is used.
            foreach (MdlNode node in model.NodeList)
            {
                if (node.Emitter is { } emitter)
                {
                    Vector3 tint = Vector3.Zero;
                    int sources = 0;
                    foreach (uint channel in ColourIds)
                    {
                        // Only the first row of each controller is read, and only when it has at
                        // least three columns.
                        if (node.GetController((MdlControllerType)channel) is { RowCount: > 0, Columns: >= 3 } c)
                        {
                            tint += c.RowVector3(0);
                            sources++;
                        }
                    }

                    // An emitter with no colour controller counts as white, and several
                    // controllers are averaged.
                    tint = sources > 0 ? tint / sources : Vector3.One;

                    string? texture = emitter.Texture;
                    // An empty or "NULL" emitter texture leaves the tint unchanged.
                    Vector3 surface = texture is { Length: > 0 } && !texture.Equals("NULL", System.StringComparison.OrdinalIgnoreCase)
                        ? textureHue(texture)
                        : Vector3.One;

                    // Negative tint channels are clamped to zero so they cannot cancel other
                    // emitters.
                    textured += Vector3.Max(tint, Vector3.Zero) * surface;
                }
                else if (node.Light is not null && point == Vector3.Zero
                    && node.GetController(MdlControllerType.LightColor) is { RowCount: > 0, Columns: >= 3 } c)
                {
                    // a bolt that puts its glow on a light node, used only if no emitter is coloured
                    point = Vector3.Max(c.RowVector3(0), Vector3.Zero);
                }
            }

            // White is the fallback when neither source has a channel above 1e-4.
            return Normalise(textured) ?? Normalise(point) ?? Vector3.One;
        }

        /// <summary>
        /// Brightest channel at full strength.
        /// </summary>
        private static Vector3? Normalise(Vector3 v)
        {
            float m = MathF.Max(v.X, MathF.Max(v.Y, v.Z));
            // Scaling by the largest channel keeps the hue and sets the brightest channel to 1;
            // (0.2, 0.4, 0.1) gives (0.5, 1, 0.25).
            return m <= 1e-4f ? null : v / m;
        }

        /// <summary>
        /// A bolt's light colour at the given strength and share; black when either is not positive.
        /// </summary>
        public static Vector3 Colour(Vector3 hue, float strength, float share = 1f)
        {
            if (strength <= 0f || share <= 0f)
                return Vector3.Zero;

            return hue * (strength * share);
        }

        /// <summary>
        /// What is left of a full light once its own brightest channel is taken off.
        /// </summary>
        public static float Share(Vector3 ownColour)
        {
            // A colour whose brightest channel is 0.3 leaves a share of 0.7, and one at 1 or above
            // leaves 0.
            return 1f - Math.Clamp(MathF.Max(ownColour.X, MathF.Max(ownColour.Y, ownColour.Z)), 0f, 1f);
        }

        /// <summary>
        /// The slot a newly thrown bolt's light takes once the list is full: the lit bolt furthest from
        /// the camera, if it is further than the new one, else -1.
        /// </summary>
        public static int Replace(ReadOnlySpan<Vector3> lit, Vector3 newBolt, Vector3 camera)
        {
            // Squared distance keeps the same order as distance and avoids a square root.
            static float FromCamera(Vector3 bolt, Vector3 eye) => Vector3.DistanceSquared(bolt, eye);

            int victim = -1;
            // Starting from the new bolt's distance means a lit bolt is chosen only if strictly
            // further; ties keep the earlier slot or -1.
            float ownGrip = FromCamera(newBolt, camera);

            for (int i = 0; i < lit.Length; i++)
            {
                float mine = FromCamera(lit[i], camera);
                if (mine > ownGrip)
                {
                    ownGrip = mine;
                    victim = i;
                }
            }

            return victim;
        }
    }
}
