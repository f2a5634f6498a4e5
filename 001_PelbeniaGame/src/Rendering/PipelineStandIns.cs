using System;
using System.Collections.Generic;
using Pelbenia.Core.Diagnostics;
using Godot;

namespace Pelbenia.Game.Rendering;

/// <summary>
/// Stand-in instances for one (<c>format</c>, primitive), each carrying the shader material it
/// stands in for, so the pipelines that format and shader need are built ahead of the content
/// that uses them. Materials and meshes are made once and remembered, failures included.
/// </summary>
internal sealed class PipelineStandIns
{
    private const ulong Bones = (ulong)Mesh.ArrayFormat.FormatBones;
    private const ulong Weights = (ulong)Mesh.ArrayFormat.FormatWeights;
    private const ulong EightWeights = (ulong)Mesh.ArrayFormat.FlagUse8BoneWeights;
    private const ulong TwoD = (ulong)Mesh.ArrayFormat.FlagUse2DVertices;

    /// <summary>The format bits handed on as surface flags: the custom formats and the flags from bit 25 to 27, plus bit 29.</summary>
    private const ulong PassedFlags = 0x2FFFE000ul;

    /// <summary>
    /// A null value marks a format and primitive that failed to build, so it is not tried again
    /// until Release.
    /// </summary>
    private readonly Dictionary<(ulong Format, int Primitive), ArrayMesh?> _meshes = new();
    /// <summary>
    /// A null value marks a shader that could not be made; Godot's default is also stored as null
    /// but counts as made.
    /// </summary>
    private readonly Dictionary<string, Material?> _materials = new(StringComparer.Ordinal);
    private readonly Dictionary<string, double> _costs = new(StringComparer.Ordinal);
    /// <summary>
    /// Only shaders made through Prepare get a cycle; one made by Build alone has none and reads as
    /// long.MinValue.
    /// </summary>
    private readonly Dictionary<string, long> _madeIn = new(StringComparer.Ordinal);

    public int FormatMismatches { get; private set; }
    public int Unmade { get; private set; }
    public int ShadersMade { get; private set; }

    /// <summary>The shaders compile on the calling thread — what they cost, summed and worst.</summary>
    public double ShaderMs { get; private set; }

    public double LongestShaderMs { get; private set; }

    /// <summary>What each shader built in this run cost to compile.</summary>
    public IReadOnlyDictionary<string, double> Costs => _costs;

    /// <summary>Resets the per-run counts and costs.</summary>
    public void ResetCounts()
    {
        _costs.Clear();
        Unmade = FormatMismatches = ShadersMade = 0;
        ShaderMs = LongestShaderMs = 0;
    }

    /// <summary>Whether a shader's material is already built (Godot's default always is).</summary>
    public bool Prepared(string shader)
    {
        return shader == "godot:default" || _materials.ContainsKey(shader);
    }

    /// <summary>The cycle <paramref name="shader"/> was built in — <c>long.MinValue</c> for Godot's default or one built without a cycle, <c>long.MaxValue</c> for an unknown one.</summary>
    public long PreparedIn(string shader)
    {
        if (shader == "godot:default")
            return long.MinValue;
        return _materials.ContainsKey(shader)
            ? _madeIn.TryGetValue(shader, out long cycle) ? cycle : long.MinValue
            : long.MaxValue;
    }

    /// <summary>Makes <paramref name="shader"/>'s material if it isn't made; true when one was made.</summary>
    public bool Prepare(string shader, long cycle)
    {
        if (Prepared(shader))
            return false;
        // TryMaterial reports success for a cached material too, so only a rise in ShadersMade
        // shows that this call compiled one.
        int made = ShadersMade;
        TryMaterial(shader, out _);
        if (ShadersMade == made)
            return false;
        _madeIn[shader] = cycle;
        return true;
    }

    private bool TryMaterial(string shader, out Material? material)
    {
        // A remembered null is a failure for any shader but Godot's default, which needs no
        // material.
        if (_materials.TryGetValue(shader, out material))
            return material is not null || shader == "godot:default";
        if (shader == "godot:default")
        {
            _materials[shader] = null;
            return true;
        }
        long before = System.Diagnostics.Stopwatch.GetTimestamp();
        // The cost is counted only when PipelineShaders.Count grows, so a lookup that compiled
        // nothing adds no time.
        int made = PipelineShaders.Count;
        material = PipelineShaders.Make(shader) is { } built ? new ShaderMaterial { Shader = built } : null;
        double elapsed = System.Diagnostics.Stopwatch.GetElapsedTime(before).TotalMilliseconds;
        if (PipelineShaders.Count > made)
        {
            _costs[shader] = elapsed;
            ShadersMade++;
            ShaderMs += elapsed;
            LongestShaderMs = Math.Max(LongestShaderMs, elapsed);
        }
        // The result is stored even when null, so a shader that fails is logged and counted once
        // per Release, not on every call.
        _materials[shader] = material;
        if (material is null)
        {
            Unmade++;
            ConsoleLog.Print($"pipeline queue: no shader for '{shader}' (skipped)");
        }
        return material is not null;
    }

    /// <summary>Null if the material or the format can't be built — counted, and never retried (<see cref="_meshes"/> remembers the null).</summary>
    public Node3D? Build(Pelbenia.Core.Scene.PipelineStandIn standIn)
    {
        if (!TryMaterial(standIn.Shader, out Material? material))
            return null;
        ArrayMesh? mesh = MeshFor(standIn.Format, standIn.Primitive);
        if (mesh is null)
            return null;

        var root = new Node3D { Name = "StandIn" };
        GeometryInstance3D geometry;
        if (standIn.MultiMesh)
        {
            geometry = new MultiMeshInstance3D
            {
                Multimesh = new MultiMesh
                {
                    TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
                    UseColors = true,
                    UseCustomData = true,
                    Mesh = mesh,
                    InstanceCount = 1,
                },
            };
        }
        else
        {
            geometry = new MeshInstance3D { Mesh = mesh };
        }
        geometry.MaterialOverride = material;
        if (standIn.Faded)
            geometry.Transparency = 0.5f;

        // A skinned format's stand-in hangs under a one-bone skeleton with a matching skin.
        if (standIn.Skinned && geometry is MeshInstance3D skinnedShape && (standIn.Format & Bones) != 0)
        {
            var skeleton = new Skeleton3D { Name = "Skeleton" };
            skeleton.AddBone("root");
            root.AddChild(skeleton, false, Node.InternalMode.Disabled);
            var skin = new Skin();
            skin.AddBind(0, Transform3D.Identity);
            skinnedShape.Skin = skin;
            skeleton.AddChild(skinnedShape, false, Node.InternalMode.Disabled);
            // The skeleton path is relative to the mesh instance, which is the skeleton's child,
            // so ".." names the parent skeleton.
            skinnedShape.Skeleton = "..";
        }
        else
        {
            root.AddChild(geometry, false, Node.InternalMode.Disabled);
        }
        return root;
    }

    /// <summary>Forgets the meshes, materials and cycles made.</summary>
    public void Release()
    {
        _meshes.Clear();
        _materials.Clear();
        _madeIn.Clear();
    }

    private ArrayMesh? MeshFor(ulong format, int primitive)
    {
        if (_meshes.TryGetValue((format, primitive), out ArrayMesh? cached))
            return cached;
        ArrayMesh? built = null;
        try
        {
            built = BuildMesh(format, (Mesh.PrimitiveType)primitive);
            ulong actual = (ulong)built.SurfaceGetFormat(0) & 0x7FFFFFFFFul;
            if (actual != format)
            {
                // A mismatched mesh is still cached and used, so warming goes ahead with whatever
                // format Godot produced.
                FormatMismatches++;
                ConsoleLog.Print($"pipeline queue: a stand-in for format 0x{format:x} came out as 0x{actual:x} (kept: its pipelines are queued for the format made)");
            }
        }
        catch (Exception problem)
        {
            ConsoleLog.Print($"pipeline queue: can't build format 0x{format:x} primitive {primitive}: {problem.Message}");
            built = null;
        }
        // A failed build caches null, so the exception and its log line appear once per format and
        // primitive.
        return _meshes[(format, primitive)] = built;
    }

    /// <summary>A three-vertex surface with an array for each attribute the format carries.</summary>
    private static ArrayMesh BuildMesh(ulong format, Mesh.PrimitiveType primitive)
    {
        bool Has(Mesh.ArrayFormat bit) => (format & (ulong)bit) != 0;

        using var arrays = new Godot.Collections.Array();
        arrays.Resize((int)Mesh.ArrayType.Max);
        arrays[(int)Mesh.ArrayType.Vertex] = (format & TwoD) != 0
            ? new Vector2[] { new(0f, 0f), new(0.01f, 0f), new(0f, 0.01f) }
            : new Vector3[] { new(0f, 0f, 0f), new(0.01f, 0f, 0f), new(0f, 0.01f, 0f) };
        if (Has(Mesh.ArrayFormat.FormatNormal))
            arrays[(int)Mesh.ArrayType.Normal] = new Vector3[] { Vector3.Back, Vector3.Back, Vector3.Back };
        if (Has(Mesh.ArrayFormat.FormatTangent))
            arrays[(int)Mesh.ArrayType.Tangent] = new float[] { 1, 0, 0, 1, 1, 0, 0, 1, 1, 0, 0, 1 };
        if (Has(Mesh.ArrayFormat.FormatColor))
            arrays[(int)Mesh.ArrayType.Color] = new Color[] { Godot.Colors.White, Godot.Colors.White, Godot.Colors.White };
        if (Has(Mesh.ArrayFormat.FormatTexUV))
            arrays[(int)Mesh.ArrayType.TexUV] = new Vector2[] { new(0f, 0f), new(1f, 0f), new(0f, 1f) };
        if (Has(Mesh.ArrayFormat.FormatTexUV2))
            arrays[(int)Mesh.ArrayType.TexUV2] = new Vector2[] { new(0f, 0f), new(1f, 0f), new(0f, 1f) };
        for (int index = 0; index < 4; index++)
            if ((format & ((ulong)Mesh.ArrayFormat.FormatCustom0 << index)) != 0)
            {
                // Each custom channel has a three-bit type field starting at FormatCustomBase.
                // Types up to 2 take 4 bytes per vertex, type 3 takes 8 bytes, and higher types
                // take type − 3 floats; for example, type 6 gives 3 × 3 = 9 floats for three
                // vertices.
                int type = (int)((format >> ((int)Mesh.ArrayFormat.FormatCustomBase + 3 * index)) & 0x07ul);
                arrays[(int)Mesh.ArrayType.Custom0 + index] = type switch
                {
                    <= 2 => new byte[3 * 4],
                    3 => new byte[3 * 8],
                    _ => new float[(type - 3) * 3],
                };
            }
        if ((format & Bones) != 0)
        {
            // FlagUse8BoneWeights doubles the influences per vertex, so with three vertices the
            // arrays hold 24 entries instead of 12.
            int influences = (format & EightWeights) != 0 ? 8 : 4;
            arrays[(int)Mesh.ArrayType.Bones] = new int[influences * 3];
            float[] weights = new float[influences * 3];
            for (int vertex = 0; vertex < 3; vertex++)
                weights[vertex * influences] = 1f; // each vertex wholly on the first bone
            arrays[(int)Mesh.ArrayType.Weights] = weights;
        }
        else if ((format & Weights) != 0)
        {
            // Weights without bones get four zero influences per vertex, so the array length still
            // matches the vertex count.
            arrays[(int)Mesh.ArrayType.Weights] = new float[4 * 3];
        }
        if (Has(Mesh.ArrayFormat.FormatIndex))
            arrays[(int)Mesh.ArrayType.Index] = new int[] { 0, 1, 2 };

        var mesh = new ArrayMesh();
        // Only the custom-format and flag bits are passed on; Godot derives the attribute bits
        // from the arrays actually filled.
        mesh.AddSurfaceFromArrays(primitive, arrays, null, null, (Mesh.ArrayFormat)(format & PassedFlags));
        return mesh;
    }
}
