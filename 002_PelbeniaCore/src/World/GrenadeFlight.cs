using System;
using System.Collections.Generic;
using System.Numerics;
using Pelbenia.Core.Formats.Walkmesh;
using Pelbenia.Core.Game;

namespace Pelbenia.Core.World;

/// <summary>
/// The path a thrown grenade flies and where it comes down: up to four arcs,
/// each ending on the walkmesh below a point along the throw.
/// </summary>
public sealed class GrenadeFlight
{
    /// <summary> Gravity, in m/s². </summary>
    public const float Gravity = 9.81f;

    /// <summary> Top of the downward raytest. </summary>
    public const float RayTop = 1000f;

    /// <summary> Bottom of the downward raytest. </summary>
    public const float RayBottom = -1000f;

    /// <summary> How far along the throw each arc ends, in sequence. </summary>
    public static readonly float[] Fractions = { 0.80f, 0.90f, 0.95f, 1.00f };

    /// <summary>
    /// Each arc's share of the flight time, in sequence: 60 %, 20 %, 10 %, 10 %.
    /// </summary>
    public static readonly float[] Shares = { 0.6f, 0.2f, 0.1f, 0.1f };

    private GrenadeFlight(List<Arc> arcs, float seconds)
    {
        Arcs = arcs;
        Seconds = seconds;
    }

    /// <summary> The flights, in travel order. </summary>
    public IReadOnlyList<Arc> Arcs { get; }

    /// <summary> Seconds from release to the end of the flight. </summary>
    public float Seconds { get; }

    /// <summary>
    /// The flight from <paramref name="spawn"/> toward <paramref name="target"/>
    /// over <paramref name="seconds"/>. Each arc ends where a downward raytest
    /// hits the walkmesh; without a walkmesh, or on any miss, the flight is a
    /// single arc straight to the target.
    /// </summary>
    public static GrenadeFlight Build(AreaWalkmesh walkmesh, Vector3 spawn, Vector3 target, float seconds)
    {
        // Clamping to a millisecond keeps the shares and the velocity division away from zero or
        // negative time.
        seconds = MathF.Max(seconds, 0.001f);
        var arcs = new List<Arc>(Fractions.Length);
        if (walkmesh != null)
        {
            // Each arc starts where the previous one landed, so the bounces join into one unbroken
            // path.
            var start = spawn;
            float beginning = 0f;
            for (int i = 0; i < Fractions.Length; i++)
            {
                // Points lie on the straight line from spawn to target, e.g. 80 % of a 10 m throw
                // ends 8 m out, at the walkmesh height found below.
                var point = spawn + (target - spawn) * Fractions[i];
                if (!walkmesh.TryRayDown(new Vector2(point.X, point.Y), RayTop, RayBottom,
                        out float z, out int material))
                {
                    // A miss drops every arc; the straight line below takes over.
                    arcs.Clear();
                    // Partial paths are never kept: one miss means a straight flight, never a
                    // short chain of bounces.
                    break;
                }

                var end = new Vector3(point.X, point.Y, z);
                // Shares sum to 1, so the arcs' durations add up to the whole flight time; e.g. 2
                // s gives 1.2, 0.4, 0.2 and 0.2 s.
                float duration = seconds * Shares[i];
                arcs.Add(new Arc(start, end, beginning, duration, material));
                start = end;
                beginning += duration;
            }
        }

        // No arcs: fly straight to the target, with no material.
        if (arcs.Count == 0) arcs.Add(new Arc(spawn, target, 0f, seconds, -1));

        return new GrenadeFlight(arcs, seconds);
    }

    /// <summary> Where the grenade is <paramref name="time"/> seconds in. </summary>
    public Vector3 PositionAt(float time)
    {
        foreach (var arc in Arcs)
        {
            // Arcs are in time order, so the first arc not yet finished at this time is the one in
            // flight.
            float t = time - arc.StartTime;
            if (t > arc.Duration) continue;
            // A time before the flight starts is held at the first arc's start point.
            t = MathF.Max(0f, t);

            // Start + v·t - ½·g·t² where v is the launch velocity that lands it on End.
            var gravity = new Vector3(0f, 0f, -Gravity);
            // This launch velocity makes the parabola reach End exactly at Duration: the drift
            // term cancels gravity's drop, e.g. a 1 s arc adds 4.905 m/s upward.
            var velocity = (arc.End - arc.Start) / arc.Duration - gravity * (arc.Duration / 2f);
            return arc.Start + velocity * t + gravity * (t * t / 2f);
        }

        // Past the end of the flight, the grenade rests at the last landing point.
        return Arcs[^1].End;
    }

    /// <summary> Where each flight after the first starts, with the material
    /// the previous flight landed on. </summary>
    public IEnumerable<(float Time, Vector3 Position, int Material)> Bounces()
    {
        // The first arc starts at release, so it is not a bounce; each later start is the previous
        // arc's landing.
        for (int i = 1; i < Arcs.Count; i++)
            yield return (Arcs[i].StartTime, Arcs[i].Start, Arcs[i - 1].EndMaterial);
    }

    /// <summary>
    /// The sound a landing on <paramref name="material"/> plays — the
    /// <c>sound</c> column of <c>grenadesnd.2da</c>, or null where the material
    /// is unknown or the cell is empty.
    /// </summary>
    public static string BounceSound(GameData data, int material)
    {
        // The straight fallback arc carries material -1, so it never looks up a sound.
        string sound = material < 0 ? null : data.Get2DA("grenadesnd").GetString(material, "sound");
        return sound is { Length: > 0 } ? sound : null;
    }

    /// <summary> One arc of the flight. </summary>
    public readonly record struct Arc(Vector3 Start, Vector3 End, float StartTime,
        float Duration, int EndMaterial);
}
