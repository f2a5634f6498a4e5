using System.Runtime.CompilerServices;
using Pelbenia.Core.Diagnostics;
using Pelbenia.Core.Lighting;
using Godot;

namespace Pelbenia.Game.Rendering;

/// <summary>
/// The Force Sight switch. While it is on, every tracked object is drawn with its force-sight
/// material variant, and a shader global carries the on flag and the pulse. Animated models join
/// through <see cref="Track" />, meshes made while the game runs through <see cref="AddStatic" />;
/// <see cref="Clear" /> forgets them all. Every draw change is a surface override material set or
/// removed, never an edit to a shared material.
/// </summary>
public static class ForceSightDrawing
{
    /// <summary>The shader global: x is the on flag, y the pulse.</summary>
    internal static readonly StringName Param = "pelbenia_force_sight";
    /// <summary>
    /// Animated models that have been freed stay in this list until the next switch, when they are
    /// dropped.
    /// </summary>
    private static readonly List<AnimatedModel> Models = [];
    private static readonly List<StaticGroup> Statics = [];

    /// <summary>Whether the global was registered, and the value last written to it.</summary>
    private static bool _globalAdded;
    /// <summary>
    /// Begins at zero, so with the sight off the global is neither registered nor written.
    /// </summary>
    private static Vector4 _written;

    /// <summary>The declaration of the global in the materials' shader code.</summary>
    internal static string Uniform => "global uniform vec4 " + Param + ";";

    /// <summary>The camera layer that hides the sight.</summary>
    private const uint SkipBit = 1u << 17;

    /// <summary>The shader condition for drawing in the sight: the global is on and the camera does not see the skip layer.</summary>
    internal static string OnExpression => $"({Param}.x > 0.5 && (CAMERA_VISIBLE_LAYERS & {SkipBit}u) == 0u)";

    /// <summary>Registers the shader global, once.</summary>
    public static void EnsureGlobals()
    {
        // The global can be registered only once, so later calls stop here.
        if (_globalAdded)
        {
            return;
        }

        _globalAdded = true;
        RenderingServer.GlobalShaderParameterAdd(Param, RenderingServer.GlobalShaderParameterType.Vec4, Vector4.Zero);
    }

    /// <summary>Whether the sight is on.</summary>
    public static bool Active { get; private set; }

    /// <summary>Every object being drawn in the sight.</summary>
    public static int Tracked => Models.Count + Statics.Count;

    /// <summary>
    /// Switches every tracked object when the state changes, dropping those that are gone, then
    /// writes the shader global - the on flag and the pulse - when its value changed.
    /// </summary>
    public static void Update(bool on)
    {
        // Surface overrides change only when the state flips. The pulse below is written every
        // frame while the sight is on.
        if (on != Active)
        {
            using var _ = Profiler.Scope("ForceSight.Switch");
            Active = on;
            // The loops run backwards so that RemoveAt leaves the indices still to be visited
            // unchanged.
            for (var i = Models.Count - 1; i >= 0; i--)
            {
                if (!GodotObject.IsInstanceValid(Models[i]))
                {
                    Models.RemoveAt(i);
                    continue;
                }

                Models[i].ApplyForceSight(on);
            }

            for (var i = Statics.Count - 1; i >= 0; i--)
            {
                // A group is dropped once none of its meshes is still valid.
                if (!Statics[i].Apply(on))
                {
                    Statics.RemoveAt(i);
                }
            }
        }

        // While on, y carries the pulse at the current millisecond, so the value changes from
        // frame to frame. While off, it is all zero, which matches the starting value, so turning
        // off writes once and then nothing more.
        var written = on ? new Vector4(1f, ForceSightScene.Pulse((long)Time.GetTicksMsec()), 0f, 0f) : Vector4.Zero;
        if (written == _written)
        {
            return;
        }

        // Registration is done lazily, before the first write, because setting a global that has
        // not been added would have no declared parameter to target.
        EnsureGlobals();
        _written = written;
        RenderingServer.GlobalShaderParameterSet(Param, written);
    }

    /// <summary>Adds an animated model to the set the sight switches, or removes it.</summary>
    internal static void Track(AnimatedModel model, bool on)
    {
        if (on)
        {
            // Tracking the same model twice does not add it twice. Removing one that is not
            // tracked does nothing.
            if (!Models.Contains(model))
            {
                Models.Add(model);
            }

            return;
        }

        Models.Remove(model);
    }

    /// <summary>
    /// Tracks meshes made while the game runs; a set with no look or no meshes is not kept. With
    /// the sight on they are switched at once, otherwise their material variants are prepared.
    /// </summary>
    public static void AddStatic(IReadOnlyList<MeshInstance3D> meshes, ForceSightLook look, System.Numerics.Vector4 colour, MaterialFactory materials)
    {
        // A set with no look or no meshes would never be drawn differently, so it is not kept.
        if (look == ForceSightLook.Plain || meshes.Count == 0)
        {
            return;
        }

        // The list is copied, so later changes to the caller's list do not affect the group.
        var group = new StaticGroup(meshes.ToArray(), look, colour, materials);
        Statics.Add(group);
        if (Active)
        {
            group.Apply(true);
            return;
        }

        // With the sight off, variants are only built ahead of time, so turning the sight on does
        // not have to create them mid-frame.
        foreach (var mesh in meshes)
        {
            Prepare(mesh, look, colour, materials);
        }
    }

    /// <summary>Forgets every tracked object.</summary>
    public static void Clear()
    {
        Models.Clear();
        Statics.Clear();
    }

    /// <summary>Sets each surface's override to its force-sight variant when on, removes the overrides when off.</summary>
    internal static void SetMesh(MeshInstance3D mesh, bool on, ForceSightLook look, System.Numerics.Vector4 colour, MaterialFactory materials)
    {
        // Freed nodes and empty mesh slots are skipped quietly.
        if (!GodotObject.IsInstanceValid(mesh) || mesh.Mesh is not { } source)
        {
            return;
        }

        var count = source.GetSurfaceCount();
        for (var i = 0; i < count; i++)
        {
            // When off, every override is removed. When on, a surface with no material also gets
            // no override.
            var material = on ? source.SurfaceGetMaterial(i) : null;
            mesh.SetSurfaceOverrideMaterial(i, material != null ? materials.ForceSightVariant(material, look, colour) : null);
        }

        // The overrides have just been replaced, so instance uniforms tied to the previous
        // materials are refreshed.
        InstanceUniforms.MaterialsChanged(mesh);
    }

    /// <summary>Builds the force-sight variants of a mesh's materials ahead of use.</summary>
    internal static void Prepare(MeshInstance3D mesh, ForceSightLook look, System.Numerics.Vector4 colour, MaterialFactory materials)
    {
        if (!GodotObject.IsInstanceValid(mesh) || mesh.Mesh is not { } source)
        {
            return;
        }

        var count = source.GetSurfaceCount();
        for (var i = 0; i < count; i++)
        {
            // The source mesh's surface material is read here, not the override, so variants are
            // always built from the base materials.
            var material = source.SurfaceGetMaterial(i);
            if (material != null)
            {
                materials.ForceSightVariant(material, look, colour);
            }
        }
    }

    /// <summary>A set of static meshes sharing one look and colour.</summary>
    private sealed class StaticGroup
    {
        private readonly MeshInstance3D[] _meshes;
        private readonly ForceSightLook _look;
        private readonly System.Numerics.Vector4 _colour;
        private readonly MaterialFactory _materials;

        public StaticGroup(MeshInstance3D[] meshes, ForceSightLook look, System.Numerics.Vector4 colour, MaterialFactory materials)
        {
            _meshes = meshes;
            _look = look;
            _colour = colour;
            _materials = materials;
        }

        /// <summary>Switches every live mesh; <see langword="false" /> when none is left.</summary>
        public bool Apply(bool on)
        {
            var alive = false;
            foreach (var mesh in _meshes)
            {
                if (GodotObject.IsInstanceValid(mesh))
                {
                    alive = true;
                    SetMesh(mesh, on, _look, _colour, _materials);
                }
            }

            return alive;
        }
    }
}
