/*
 * Holds the haze look's tunable settings as name, default and help-text triples, and turns them
 * into one help line. Help walks Parameters in declaration order, so reordering the list reorders
 * the text. Nothing here applies the defaults or checks a value's range.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace Pelbenia.Core.Scene;

public static class HazeLook
{
    public static readonly IReadOnlyList<(string Name, float Default, string Help)> Parameters =
    [
        ("radius", 1f,
            "the ellipsoid's horizontal radius over the particle's half-size"),
        ("flat", 0.6f,
            "its vertical radius over its horizontal one"),
        ("lift", -1f,
            "a particle deep under the floor is drawn raised so its centre is no lower than this " +
            "many vertical radii over the walkmesh under it (-1: the volume always reaches the floor; " +
            "0: centred on it)"),
        ("softness", 0.6f,
            "the Gaussian's width over the radius (smaller: denser cores, softer rims)"),
        ("density", 1.8f,
            "opacity gain over the particle's alpha"),
        ("character", 0.8f,
            "how much the texture cell's alpha shapes the silhouette (0 none, 1 all)"),
        ("noise", 0.65f,
            "how much the 3D noise breaks the density up (0 none)"),
        ("scale", 1.4f,
            "the noise's feature size, m"),
        ("drift", 0.35f,
            "the noise's drift through the particle, noise cells per second of its age"),
    ];

    // "radius (1): …; flat (0.6): …" — the name, default and meaning of each parameter.
    public static string Help()
    {
        // Invariant formatting keeps the decimal point a '.' in any culture. The 0.### pattern
        // drops trailing zeros and rounds to three places, so 1 prints as "1", 0.6 as "0.6" and -1
        // as "-1".
        return string.Join("; ", Parameters.Select(
            p => FormattableString.Invariant($"{p.Name} ({p.Default:0.###}): {p.Help}")));
    }
}
