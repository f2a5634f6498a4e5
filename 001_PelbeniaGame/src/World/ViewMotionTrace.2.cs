/*
 * Writes one invariant-culture "viewpos:" line per drawn frame for each creature view whose tag
 * matches a list read once from an environment variable, so a view's drawn state can be set beside
 * its core creature's state. When the variable is unset, Tags is null, On is false and Write
 * returns at once. Views whose model is invalid or outside the tree are skipped.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Diagnostics;
using Godot;
using Pelbenia.Core.Diagnostics;
using Pelbenia.Core.World;
using Pelbenia.Game.Rendering;

namespace Pelbenia.Game.World;

/// <summary>
/// Grep-able per-frame trace of what the VIEW decides and shows: one "viewpos:" line per traced
/// creature per drawn frame. Opt-in via PELBENIA_TRACE_VIEWPOS (creature tags, comma-separated);
/// written through ConsoleLog.
/// </summary>
public static class ViewMotionTrace
{
    /// <summary>
    /// Empty entries are dropped and names trimmed, so "a, b," gives two tags.
    /// </summary>
    private static readonly string[]? Tags = System.Environment.GetEnvironmentVariable("PELBENIA_TRACE_VIEWPOS") is { Length: > 0 } f
        ? f.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        : null;
    /// <summary>
    /// Started when the type initializes, so the first column is wall-clock seconds, separate from
    /// worldTime.
    /// </summary>
    private static readonly Stopwatch Clock = Stopwatch.StartNew();

    public static bool On => Tags != null;

    public static void Write(IReadOnlyList<CreatureView> views, double delta, double worldTime)
    {
        if (Tags == null) return;
        for (var i = 0; i < views.Count; i++)
        {
            var view = views[i];
            var core = view.Core;
            // Tags match case-insensitively.
            if (Array.FindIndex(Tags, t => string.Equals(t, core.Tag, StringComparison.OrdinalIgnoreCase)) < 0) continue;
            var model = view.Visual.Visual;
            if (!GodotObject.IsInstanceValid(model) || !model.IsInsideTree()) continue;
            var drawn = GameSpace.ToGame(model.GlobalPosition);
            var root = "-";
            var tilt = float.NaN;
            // A negative index means no such bone, leaving rd as "-" and tilt as NaN.
            var bone = model.FindBone("rootdummy");
            if (bone >= 0)
            {
                // The bone pose is skeleton-relative, so the skeleton's global transform moves it
                // into world space.
                var world = model.Skeleton.GlobalTransform * model.Skeleton.GetBoneGlobalPose(bone);
                var pos = GameSpace.ToGame(world.Origin);
                root = string.Create(CultureInfo.InvariantCulture,
                    $"{pos.X:0.0000},{pos.Y:0.0000},{pos.Z:0.0000}");
                // The Z of the rotated back axis is the cosine of its angle to +Z; clamping stops
                // rounding past ±1 from making Acos return NaN, and Z = 0 gives 90 degrees.
                tilt = MathF.Acos(Math.Clamp((model.Skeleton.GetBoneGlobalPose(bone).Basis * Vector3.Back).Z, -1f, 1f))
                    * 180f / MathF.PI;
            }
            // Delta is printed in milliseconds and facings in degrees.
            ConsoleLog.Print(string.Create(CultureInfo.InvariantCulture,
                $"viewpos: {Clock.Elapsed.TotalSeconds:0.0000} {worldTime:0.0000} {delta * 1000.0:0.00} {core.Tag} " +
                $"drawn={drawn.X:0.0000},{drawn.Y:0.0000},{drawn.Z:0.0000} face={view.DisplayedFacing * 180f / MathF.PI:0.00} " +
                $"server={core.Position.X:0.0000},{core.Position.Y:0.0000} sface={core.Facing * 180f / MathF.PI:0.00} " +
                $"clip={model.CurrentAnimation ?? "-"} t={model.CurrentTime:0.000} rd={root} tilt={tilt:0.00} " +
                $"motion={core.ShownMotion} path={(core.PathMotion ? 1 : 0)} vf={core.PathClipSpeed:0.000} " +
                $"mix={(model.Mix is { } mix ? mix.Clip + "@" + mix.Alpha.ToString("0.000", CultureInfo.InvariantCulture) : "-")}"));
        }
    }
}
