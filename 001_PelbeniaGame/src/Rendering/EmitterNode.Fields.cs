/*
 * Holds the state and helper types for an emitter drawn through a MultiMeshInstance3D. Each node
 * keeps its own particle records, random source, placements and transform, while shaders,
 * materials, the list of nodes drawn this frame and the draw-sorting buffers are static and shared
 * by every EmitterNode. LifeCurves turns a particle's normalized age into size, alpha and color,
 * using three keys for each value and three percent breakpoints.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Pelbenia.Core.Formats.Mdl;
using Godot;

namespace Pelbenia.Game.Rendering
{
    public partial class EmitterNode : MultiMeshInstance3D
    {
        public float FadeAlpha { get; set; } = 1f;

        private readonly List<Particle> _particles = new();
        private readonly Stack<Particle> _free = new();
        private readonly Random _random = new();
        private readonly List<DistancePlacement> _placements = new();

        private Transform3D _global = Transform3D.Identity;

        private float _ownerScale = 1f;

        /// <summary>
        /// Static, so one string-keyed shader table is shared by all emitter nodes.
        /// </summary>
        private static readonly Dictionary<string, Shader> Shaders = new();

        /// <summary>
        /// Starts with an empty controller array, so _keys is never null before any controllers are
        /// supplied.
        /// </summary>
        private EmitterKeys _keys = new(Array.Empty<MdlController>());

        private int _visibilityVersion = -1;

        private Bolt[] _branches = Array.Empty<Bolt>();

        private static readonly object MissingTextureLock = new();
        /// <summary>
        /// ConditionalWeakTable lets a TextureCache's material dictionary be collected along with
        /// that cache. Within one cache, a material is reused only when the texture, channel,
        /// reverse flag and cell counts all match.
        /// </summary>
        private static readonly ConditionalWeakTable<TextureCache, Dictionary<(Texture2D Texture, string Channel, int Reverse, Vector2 Cells), ShaderMaterial>> Materials
             = new();

        private static readonly List<EmitterNode> DrawnThisFrame = new();

        /// <summary>
        /// These static buffers start at length 64 and are shared across every node. They are not
        /// readonly, so they can be reassigned, for example to larger arrays.
        /// </summary>
        private static Pelbenia.Core.Formats.Mdl.EmitterDrawEntry[] _entries = new Pelbenia.Core.Formats.Mdl.EmitterDrawEntry[64];
        private static int[] _order = new int[64];
        private static int[] _sortScratch = new int[64];
        private static bool[] _twoSided = new bool[64];
        private static float[] _nodeDepth = new float[64];
        private static float[] _ownerDepth = new float[64];
        private static Transform3D _cameraTransform = Transform3D.Identity;

        private readonly record struct Frame(EmitterAxes Axes, float Scale)
        {
            public System.Numerics.Vector3 Origin => Axes.Origin;
        }

        /// <summary>
        /// Particle is a class, so the same instance can sit in _particles or _free and be changed
        /// in place through either.
        /// </summary>
        private sealed class Particle
        {
            public float Age;
            public float Life;
            public System.Numerics.Vector3 Position;
            public System.Numerics.Vector3 Velocity;
            public float Rotation;
            public System.Numerics.Vector3 CastStart;
            public System.Numerics.Vector3 BirthX;
            public System.Numerics.Vector3 BirthZ;
            public System.Numerics.Vector3 Direction;
            public Vector3 Tail;
            public Vector3 LastHead;
            public bool HasTail;
            public bool Stuck;

            public int Frame;

            public float InheritedSpeed;

            public System.Numerics.Vector3 InheritedDirection;

            public ChunkModel Chunk;
            public float FrameTime;
            public float LastStepAge;

            public float ChunkScale;
            public bool WantsChunk;

            public float Hold;
            public float Held;

            public int HazeSeed;

            public bool HazeWater;

            /// <summary>
            /// NaN fails every comparison, so checks against the floor stay false until a real
            /// value is stored.
            /// </summary>
            public float HazeFloor = float.NaN;
            public float HazeWaterX;
            public float HazeWaterZ;
            public float HazeWaterY;
            public float HazeSlopeX;
            public float HazeSlopeZ;
        }

        private readonly partial record struct LifeCurves(
            Vector3 Sizes,
            Vector3 SizesY,
            Vector3 Alphas,
            System.Numerics.Vector3 ColorStart,
            System.Numerics.Vector3 ColorMid,
            System.Numerics.Vector3 ColorEnd,
            float PercentStart,
            float PercentMid,
            float PercentEnd)
        {
            public float Fade { get; init; } = 1f;

            public float Size(float t) =>
                EmitterLife.Value(Sizes.X, Sizes.Y, Sizes.Z, t, PercentStart, PercentMid, PercentEnd);

            public float SizeY(float size, float t) =>
                EmitterLife.SizeY(size, SizesY.X, SizesY.Y, SizesY.Z, t, PercentStart, PercentMid, PercentEnd);

            public float Alpha(float t) =>
                Math.Clamp(EmitterLife.Value(Alphas.X, Alphas.Y, Alphas.Z, t, PercentStart, PercentMid, PercentEnd), 0f, 1f);

            /// <summary>
            /// Each channel is clamped to [0,1], and only then is alpha scaled by Fade: a computed
            /// alpha of 1.4 with Fade 0.5 gives 1 × 0.5 = 0.5.
            /// </summary>
            public Godot.Color Color(float t)
            {
                var color = System.Numerics.Vector3.Clamp(
                    EmitterLife.Value(ColorStart, ColorMid, ColorEnd, t, PercentStart, PercentMid, PercentEnd),
                    System.Numerics.Vector3.Zero,
                    System.Numerics.Vector3.One);
                return new Godot.Color(color.X, color.Y, color.Z, Alpha(t) * Fade);
            }
        }
    }
}
