/*
 * When PELBENIA_TRACE_VIEWPOS names creature tags, Write prints one console line per matching live
 * view on each call. Each line sets the drawn position, facing and root-bone placement beside the
 * logic position and facing, with clip, motion, path and animation mix. The tag list is read once
 * when the type initializes; an unset or empty variable turns tracing off.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using Pelbenia.Core.World;
using Pelbenia.Game.Rendering;
using Godot;

namespace Pelbenia.Game.World;

/// <summary>
/// `PELBENIA_TRACE_VIEWPOS`: each named body's drawn position and logic position, every logic
/// frame, while the game runs.
/// </summary>
public static class ViewMotionTrace
{
    /// <summary>
    /// Entries are trimmed and empty ones dropped, so " a, ,b" gives a and b; a value of only
    /// commas gives an empty array, leaving On true while nothing matches.
    /// </summary>
    private static readonly string[] Tags = System.Environment.GetEnvironmentVariable("PELBENIA_TRACE_VIEWPOS")
        is { Length: > 0 } raw
        ? raw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        : null;
    /// <summary>
    /// Started at type initialization; the first column is seconds since then.
    /// </summary>
    private static readonly Stopwatch Clock = Stopwatch.StartNew();

    public static bool On => Tags != null;

    /// <param name="views">The live visuals, in attachment order.</param>
    /// <param name="worldTime">The logic clock at the frame's end.</param>
    public static void Write(IReadOnlyList<CreatureView> views, double delta, double worldTime)
    {
        if (Tags == null)
            return;
        for (var i = 0; i < views.Count; i++)
        {
            var view = views[i];
            var core = view.Core;
            if (Array.FindIndex(Tags, t => string.Equals(t, core.Tag, StringComparison.OrdinalIgnoreCase)) < 0)
                continue;
            var model = view.Visual.Visual;
            // Freed or detached visuals are skipped.
            if (!GodotObject.IsInstanceValid(model) || !model.IsInsideTree())
                continue;
            var drawn = GameSpace.ToGame(model.GlobalPosition);
            // Where the body's own hips are drawn, as distinct from where its origin stands.
            var rootDummy = "-";
            var tilt = float.NaN;
            // FindBone gives a negative index when there is no such bone, leaving "-" and NaN in
            // the line.
            var rootBone = model.FindBone("rootdummy");
            if (rootBone >= 0)
            {
                var hips = GameSpace.ToGame((model.Skeleton.GlobalTransform
                                             * model.Skeleton.GetBoneGlobalPose(rootBone)).Origin);
                rootDummy = hips.X.ToString("0.0000", CultureInfo.InvariantCulture) + ","
                    + hips.Y.ToString("0.0000", CultureInfo.InvariantCulture) + ","
                    + hips.Z.ToString("0.0000", CultureInfo.InvariantCulture);
                // How far the root bone tips from its rest orientation, in degrees.
                tilt = Mathf.RadToDeg(MathF.Acos(Mathf.Clamp((model.Skeleton.GetBoneGlobalPose(rootBone)
                        .Basis * Vector3.Back).Z, -1f, 1f)));
            }
            // Facings go from radians to degrees; only X and Y of the logic position are printed.
            ConsoleLog.Print("viewpos: "
                + Clock.Elapsed.TotalSeconds.ToString("0.0000", CultureInfo.InvariantCulture) + " "
                + worldTime.ToString("0.0000", CultureInfo.InvariantCulture) + " "
                + (delta * 1000).ToString("0.00", CultureInfo.InvariantCulture) + " "
                + core.Tag + " "
                + FormattableString.Invariant($"drawn={drawn.X:0.0000},{drawn.Y:0.0000},{drawn.Z:0.0000} face={view.DisplayedFacing * 180 / Mathf.Pi:0.00} ")
                + FormattableString.Invariant($"server={core.Position.X:0.0000},{core.Position.Y:0.0000} sface={core.Facing * 180 / Mathf.Pi:0.00} ")
                + FormattableString.Invariant($"clip={model.CurrentAnimation ?? "-"} t={model.CurrentTime:0.000} rd={rootDummy} tilt={tilt:0.00} ")
                + "motion=" + core.ShownMotion + " "
                + FormattableString.Invariant($"path={(core.PathMotion ? 1 : 0)} vf={core.PathClipSpeed:0.000} ")
                + "mix=" + (model.Mix is { } mix ? mix.Item1 + "@" + mix.Item2.ToString("0.000", CultureInfo.InvariantCulture) : "-"));
        }
    }
}
