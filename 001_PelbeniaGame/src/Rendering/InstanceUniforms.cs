using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace Pelbenia.Game.Rendering;

/// <summary>
/// Per-instance shader parameters that work on both render paths.
/// <para>
/// On Forward+ values go through the instance shader parameters. On Compatibility the
/// <c>instance uniform</c> qualifier is rewritten to a plain <c>uniform</c>, and each
/// instance's values land on its own copies of the materials that use such shaders.
/// </para>
/// </summary>
public static class InstanceUniforms
{
    /// <summary>The Compatibility state of every instance written through <see cref="Set"/>.</summary>
    static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Godot.GeometryInstance3D, Entry> Entries = new();

    /// <summary>Matches <c>instance_index(0)</c> and the <c>: instance_index(0)</c> spelling from the shader docs.</summary>
    static readonly Regex InstanceIndexHint =
        new(@"\s*:\s*instance_index\(\s*\d+\s*\)|,\s*instance_index\(\s*\d+\s*\)",
            RegexOptions.Compiled);

    /// <summary>Matches the <c>instance</c> qualifier <see cref="ForRenderer"/> rewrites — a word, not inside another identifier.</summary>
    static readonly Regex InstanceUniform = new(@"\binstance\s+uniform\b", RegexOptions.Compiled);

    /// <summary>Instance ids of the shaders whose code <see cref="Convert"/> rewrote.</summary>
    static readonly System.Collections.Generic.HashSet<ulong> ConvertedShaders = [];

    /// <summary>Rewrites a shader's code for the Compatibility renderer and remembers it if it changed.</summary>
    internal static void Convert(Godot.Shader shader)
    {
        if (!RenderPath.Compatibility || shader.Code is not { } code) return;
        var converted = ForRenderer(code);
        // Only shaders whose code actually changed are recorded, so TakesValues leaves materials
        // on untouched shaders shared.
        if (ReferenceEquals(converted, code)) return;
        shader.Code = converted;
        ConvertedShaders.Add(shader.GetInstanceId());
    }

    /// <summary>Whether the material or a pass after it uses a shader <see cref="Convert"/> rewrote.</summary>
    static bool TakesValues(Godot.ShaderMaterial material)
    {
        // A chain with a rewritten shader in any pass needs its own copy, even when the first pass
        // has an ordinary shader.
        for (var layer = material; layer is not null; layer = layer.NextPass as Godot.ShaderMaterial)
        {
            if (layer.Shader is { } shader && ConvertedShaders.Contains(shader.GetInstanceId())) return true;
        }
        return false;
    }

    /// <summary>
    /// Writes a parameter onto a material that is shared by its users. On Compatibility every
    /// copy <see cref="CopyChain"/> made from it and still alive is refreshed too.
    /// </summary>
    public static void SetShared(
        Godot.ShaderMaterial material, Godot.StringName name, Godot.Variant value)
    {
        material.SetShaderParameter(name, value);
        // On Forward+ no copies are made, so the shared material is the only thing that needs the
        // write.
        if (!RenderPath.Compatibility || !Copies.TryGetValue(material, out var copies)) return;

        // Dead weak references drop as they are passed.
        for (var i = copies.Count - 1; i >= 0; i--)
        {
            // A copy can still be reachable from C# after Godot has freed it, so IsInstanceValid
            // is checked as well.
            if (copies[i].TryGetTarget(out var copy) && Godot.GodotObject.IsInstanceValid(copy))
            {
                copy.SetShaderParameter(name, value);
            }
            else copies.RemoveAt(i);
        }
    }

    /// <summary>Every copy made from each live material, down its chain.</summary>
    static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Godot.ShaderMaterial,
        System.Collections.Generic.List<System.WeakReference<Godot.ShaderMaterial>>> Copies = new();

    /// <summary>
    /// Rewrites <c>instance uniform</c> to <c>uniform</c> and strips <c>instance_index</c>
    /// hints on Compatibility.
    /// </summary>
    /// <param name="code">The shader code.</param>
    /// <returns>The converted code, or <paramref name="code"/> itself on Forward+ or when nothing matches.</returns>
    public static string ForRenderer(string code)
    {
        // The plain substring check skips the regex for most shaders; returning the same reference
        // is what Convert uses to tell that nothing changed.
        if (!RenderPath.Compatibility || !code.Contains("instance", System.StringComparison.Ordinal)) return code;
        if (!InstanceUniform.IsMatch(code)) return code;
        // The hints are stripped first, while the text still reads "instance uniform", so the hint
        // is removed along with the declaration it belongs to.
        return InstanceUniform.Replace(InstanceIndexHint.Replace(code, ""), "uniform");
    }

    /// <summary>
    /// Writes a parameter for one instance. On Compatibility the value rides the instance's
    /// own copy of its material instead of the per-instance buffer.
    /// </summary>
    public static void Set(Godot.GeometryInstance3D instance, Godot.StringName name, Godot.Variant value)
    {
        if (!RenderPath.Compatibility)
        {
            instance.SetInstanceShaderParameter(name, value);
            return;
        }

        // The table keys on the instance weakly, so an entry goes away with its instance and needs
        // no explicit removal.
        var entry = Entries.GetValue(instance, _ => new());
        entry.Values[name] = value;

        // A rebind puts fresh copies in place that hold none of the earlier values, so all of them
        // are written again, not just this one.
        if (EnsureOwned(instance, entry)) ApplyAll(entry);
        else
        {
            // Nothing was rebound — only this value changed.
            foreach (var mat in entry.Current) SetChain(mat, name, value);
        }
    }

    /// <summary>What <see cref="Set"/> last wrote for an instance on Compatibility.</summary>
    public static Godot.Variant Get(Godot.GeometryInstance3D instance, Godot.StringName name)
    {
        // Unlike the Forward+ path, Compatibility sees only values written through Set; any other
        // value gives default.
        if (!RenderPath.Compatibility) return instance.GetInstanceShaderParameter(name);
        return Entries.TryGetValue(instance, out var entry) && entry.Values.TryGetValue(name, out var value)
            ? value : default;
    }

    /// <summary>The host's material set changed — re-home values onto materials it now serves.</summary>
    public static void MaterialsChanged(Godot.GeometryInstance3D instance)
    {
        // An instance that never had a value set has no copies to move.
        if (!RenderPath.Compatibility || !Entries.TryGetValue(instance, out var entry) || entry.Values.Count == 0) return;
        if (EnsureOwned(instance, entry)) ApplyAll(entry);
    }

    /// <summary>
    /// Points every material slot of this instance that takes values at a copy of its own
    /// before values land on it. Materials the host shares are never written.
    /// </summary>
    private static bool EnsureOwned(Godot.GeometryInstance3D instance, Entry entry)
    {
        var rebound = false;
        // Current is rebuilt on every call, so it lists only the slots that take values right now.
        entry.Current.Clear();

        if (instance.MaterialOverride is Godot.ShaderMaterial overrideMat && TakesValues(overrideMat))
        {
            if (!entry.Owned.Contains(overrideMat.GetInstanceId()))
            {
                // Owned holds only copies made here, so a material already in it is written in
                // place and never copied twice.
                instance.MaterialOverride = overrideMat = Own(entry, overrideMat);
                rebound = true;
            }
            entry.Current.Add(overrideMat);
        }
        else if (instance.MaterialOverride is null && instance is Godot.MeshInstance3D mesh && mesh.Mesh is { } asset)
        {
            for (int surface = 0, n = asset.GetSurfaceCount(); surface < n; surface++)
            {
                // A per-surface override comes before the mesh's own material, matching what the
                // instance draws with.
                if ((mesh.GetSurfaceOverrideMaterial(surface) ?? asset.SurfaceGetMaterial(surface)) is not Godot.ShaderMaterial mat
                    || !TakesValues(mat)) continue;

                if (!entry.Owned.Contains(mat.GetInstanceId()))
                {
                    mesh.SetSurfaceOverrideMaterial(surface, mat = Own(entry, mat));
                    rebound = true;
                }
                entry.Current.Add(mat);
            }
        }

        if (instance.MaterialOverlay is Godot.ShaderMaterial overlayMat && TakesValues(overlayMat))
        {
            if (!entry.Owned.Contains(overlayMat.GetInstanceId()))
            {
                instance.MaterialOverlay = overlayMat = Own(entry, overlayMat);
                rebound = true;
            }
            entry.Current.Add(overlayMat);
        }

        // When anything was rebound and copies are owned that no slot uses any more,
        // the owned set shrinks to the materials now in use.
        if (rebound && entry.Owned.Count > entry.Current.Count)
        {
            entry.Owned.Clear();
            foreach (var mat in entry.Current) entry.Owned.Add(mat.GetInstanceId());
        }
        return rebound;
    }

    /// <summary>Re-applies every value the instance holds onto the chain now in use.</summary>
    private static void ApplyAll(Entry entry)
    {
        foreach (var mat in entry.Current)
        {
            foreach (var (name, value) in entry.Values) SetChain(mat, name, value);
        }
    }

    /// <summary>Owns a copy of the chain — host materials are never written.</summary>
    private static Godot.ShaderMaterial Own(Entry entry, Godot.ShaderMaterial shared)
    {
        var copy = CopyChain(shared);
        entry.Owned.Add(copy.GetInstanceId());
        return copy;
    }

    /// <summary>
    /// Copies a material and every pass continuing it. Each copy is recorded under the
    /// material it was made from, so <see cref="SetShared"/> on that material reaches it.
    /// </summary>
    private static Godot.ShaderMaterial CopyChain(Godot.ShaderMaterial material)
    {
        // A shallow duplicate shares textures and other sub-resources; only NextPass is copied by
        // hand, so that the whole chain belongs to the instance.
        var copy = (Godot.ShaderMaterial)material.Duplicate(false);
        // Weak references let a dropped copy be collected; SetShared removes the dead ones as it
        // passes them.
        Copies.GetValue(material, _ => []).Add(new System.WeakReference<Godot.ShaderMaterial>(copy));
        // Recursion makes a copy for each pass, and each copy is recorded under its own source
        // pass.
        if (material.NextPass is Godot.ShaderMaterial next) copy.NextPass = CopyChain(next);
        return copy;
    }

    /// <summary>Writes a value down the whole chain — only ever used on owned copies.</summary>
    private static void SetChain(Godot.ShaderMaterial material, Godot.StringName name, Godot.Variant value)
    {
        for (Godot.ShaderMaterial? layer = material; layer is not null; layer = layer.NextPass as Godot.ShaderMaterial)
        {
            layer.SetShaderParameter(name, value);
        }
    }

    /// <summary>Per-instance state — the values and which materials are this instance's own.</summary>
    private sealed class Entry
    {
        public readonly System.Collections.Generic.Dictionary<Godot.StringName, Godot.Variant> Values = [];
        public readonly System.Collections.Generic.HashSet<ulong> Owned = [];

        /// <summary>The materials in use as of the last <see cref="EnsureOwned"/>.</summary>
        public readonly System.Collections.Generic.List<Godot.ShaderMaterial> Current = [];
    }
}
