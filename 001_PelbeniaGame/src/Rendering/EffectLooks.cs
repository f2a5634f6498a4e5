using Godot;

using System;
using System.Collections.Generic;

namespace Pelbenia.Game.Rendering;

/// <summary>Look of a burn effect — a subtree built in code.</summary>
public abstract partial class EffectLookNode : Node3D
    {
    /// <summary>Life of the effect, in seconds.</summary>
    public abstract float Seconds { get; }

    /// <summary>
    /// Does nothing unless a look overrides it.
    /// </summary>
    public virtual void Follow(AnimatedModel body, AnimatedModel head) { }

    /// <summary>Advances the look to this age.</summary>
    public abstract void Advance(float age);
    }

/// <summary>Look of a traced burn, laid along a line.</summary>
public abstract partial class BeamLookNode : Node3D
    {
    public abstract float Tail { get; }

    /// <summary>Lays the line between the two points.</summary>
    public abstract void Aim(Vector3 from, Vector3 to);
    public abstract void Advance(float age);
    public abstract void End(float age);
    }

/// <summary>Registry of burn effects — model name to look.</summary>
public static class EffectLooks
    {
    /// <summary>
    /// A look built without Keep hands out a null set.
    /// </summary>
    private record Look(Func<bool> Enabled, Func<EffectLookNode> Make, IReadOnlySet<string>? Keep = null);
    private record BeamLook(Func<bool> Enabled, Func<BeamLookNode> Make, IReadOnlySet<string> Keep);

    /// <summary>
    /// Enabled is asked on every create, so switching fire rendering affects the next effect built,
    /// not ones already built.
    /// </summary>
    private static readonly Dictionary<string, Look> Looks = new(StringComparer.OrdinalIgnoreCase)
        {
        ["v_flame_imp"] = new(() => FireVolume.Enabled, () => new FireVolume(FireForm.Impact)),
        ["v_grnplas_fnf"] = new(() => FireVolume.Enabled, () => new FireVolume(FireForm.Grenade), new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "spark01" }),
        };

    private static readonly Dictionary<string, BeamLook> BeamLooks = new(StringComparer.OrdinalIgnoreCase)
        {
        ["v_flame_dur"] = new(() => FireVolume.Enabled, () => new FireJet(), new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "sparks", "sparks01" }),
        };

    /// <summary>Look of a traced burn and the parts it keeps; null unless the registry knows the model and its look is enabled.</summary>
    public static BeamLookNode? CreateBeam(string model, out IReadOnlySet<string>? keep)
        {
        // An empty name returns null before any lookup, and a known model still yields null while
        // its look is disabled.
        if (model.Length == 0 || !BeamLooks.TryGetValue(model, out var look) || !look.Enabled())
            {
            // Keep is null whenever no look is built, so callers must not pass it on to Trim.
            keep = null;
            return null;
            }

        keep = look.Keep;
        // Make builds a new subtree on each call.
        return look.Make();
        }

    /// <summary>Look of an effect model; null unless the registry knows the model and its look is enabled.</summary>
    public static EffectLook? Create(string model) =>
        model.Length > 0 && Looks.TryGetValue(model, out var look) && look.Enabled() ? new EffectLook(look.Make(), look.Keep) : null;

    /// <summary>Hides every emitter and mesh under a look that the set does not keep, descending through the other parts; a kept part is left whole.</summary>
    public static void Trim(Node3D root, IReadOnlySet<string> keep)
        {
        foreach (var child in root.GetChildren())
            {
            // Children that are not Node3D are skipped without descending, and a part whose name
            // is in the set keeps its whole subtree; the sets given here compare names ignoring
            // case.
            if (child is not Node3D part || keep.Contains(part.Name))
                {
                continue;
                }

            // An emitter or mesh is hidden rather than descended into, so anything under it is
            // hidden along with it.
            if (part is EmitterNode or GeometryInstance3D)
                {
                part.Visible = false;
                }
            else
                {
                Trim(part, keep);
                }
            }
        }
    }
