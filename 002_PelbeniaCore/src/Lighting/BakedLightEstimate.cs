/*
 * Decides whether one analytic light appears to be already baked into a level's lightmaps by
 * sampling nearby lit triangles and comparing their lightmap colour with what the light alone
 * would add there. Estimate sets up a region and grid spacing from the light's radius. It then
 * probes each nearby triangle on a barycentric grid, merging probes that share a spatial cell and
 * facing into one weighted Sample. Those samples feed a weighted least-squares fit (Fit with
 * Invert), weighted correlations and an optional test that moves the light off its position.
 * Together these pick a Baked, NotBaked or Unclear verdict, returned with the statistics and the
 * nearest lit wall and floor points.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace Pelbenia.Core.Lighting;

public static class BakedLightEstimate
{
    /// <summary>Measures one light. <paramref name="others"/> are the level's other analytic lights, which act as
    /// regressors because their terms are correlated with the one being measured.</summary>
    public static BakedLightResult Estimate(BakedLightScene scene, BakedLightQuery light,
        IReadOnlyList<BakedLightQuery> others, BakedLightSettings? settings = null)
    {
        var s = settings ?? BakedLightSettings.Default;
        // Spacing is derived from the clamped region, so the whole survey scales with the light's
        // radius but stays within the settings' bounds.
        var region = Math.Clamp(light.Radius * s.RegionScale, s.MinRegion, s.MaxRegion);
        var spacing = Math.Clamp(region / s.SpacingDivisor, s.MinSpacing, s.MaxSpacing);
        var yColor = CreatureLighting.Y(light.Color);
        var k = SceneLight.QuadraticFactor(light.Radius);
        var saturated = EmissiveLights.Saturation(light.Color) >= s.HueSaturation;
        // The hue direction is the colour minus its grey mean, normalised: (1, 0.5, 0) has mean
        // 0.5, offset (0.5, 0, -0.5), norm 0.707 and direction (0.707, 0, -0.707). Unsaturated
        // lights keep a zero direction, which later skips the hue fit.
        var achromatic = new Vector3((light.Color.X + light.Color.Y + light.Color.Z) / 3f);
        var hueVector = light.Color - achromatic;
        var hueNorm = hueVector.Length();
        var hueDir = saturated && hueNorm > 1e-6f ? (light.Color - achromatic) / hueNorm : Vector3.Zero;

        // Other lights that can reach the surveyed region act as regressors; ones at the same spot are skipped.
        var regressors = new List<BakedLightQuery>();
        foreach (var o in others)
        {
            if (Vector3.Distance(o.Position, light.Position) < s.CoLocated) continue;
            if (o.Radius <= 0 || o.Color == Vector3.Zero) continue;
            // A regressor is kept only if some of its reach can overlap the region, allowing twice
            // its radius beyond the region's edge.
            if (Vector3.Distance(o.Position, light.Position) > region + o.Radius * 2f) continue;
            regressors.Add(o);
        }

        var terms = new HashSet<int>();
        scene.Near(light.Position, region, terms);

        var samples = new List<Sample>();
        var cells = new Dictionary<(int, int, int, int), int>();
        var region2 = region * region;

        foreach (var ti in terms)
        {
            var tri = scene.Lit[ti];
            var cross = Vector3.Cross(tri.B - tri.A, tri.C - tri.A);
            var area = cross.Length() * 0.5f;
            if (area <= 0) continue; // a degenerate triangle has no normal and no area to sample
            // The cross product's length is twice the area, so this divides out to a unit normal.
            var n = cross / (2f * area);
            var centroid = (tri.A + tri.B + tri.C) / 3f;
            // Extent is the farthest vertex from the centroid, so a triangle is dropped only when
            // all of it lies outside the region's sphere.
            var extent = MathF.Max(Vector3.Distance(centroid, tri.A),
                MathF.Max(Vector3.Distance(centroid, tri.B), Vector3.Distance(centroid, tri.C)));
            if (Vector3.Distance(centroid, light.Position) > region + extent) continue;

            var longest = MathF.Max(Vector3.Distance(tri.A, tri.B), MathF.Max(Vector3.Distance(tri.B, tri.C),
                Vector3.Distance(tri.C, tri.A)));
            // A longest edge of 3 with spacing 0.5 gives 6 subdivisions, that is 36 cells each
            // carrying area/36; the cap of 400 bounds the work on huge triangles.
            var n2 = Math.Clamp((int)MathF.Ceiling(longest / spacing), 1, 400);

            // Each barycentric cell stands for an equal share of the triangle's area, so a small sliver isn't
            // sampled as heavily as a large one.
            var w = area / (n2 * n2);
            // Row i has n2-i upright cells and n2-i-1 inverted ones, so the two probes together
            // make n2*n2 samples: for n2 = 2 that is 3 upright and 1 inverted.
            for (var i = 0; i < n2; i++)
            for (var j = 0; j < n2 - i; j++)
            {
                // The offsets 1/3 and 2/3 place each probe at the centroid of an upright or an
                // inverted sub-triangle.
                Probe((i + 0.33333334f) / n2, (j + 0.33333334f) / n2);
                if (i + j <= n2 - 2) Probe((i + 0.6666667f) / n2, (j + 0.6666667f) / n2);
            }

            void Probe(float u, float v)
            {
                var p = tri.A + (tri.B - tri.A) * u + (tri.C - tri.A) * v;
                var dir = light.Position - p;
                var d2 = dir.LengthSquared();
                if (d2 > region2) return;

                var dist = MathF.Sqrt(d2);
                // Ambient-only lights ignore orientation, and a point sitting on the light counts
                // as fully facing it.
                var cos = light.AmbientOnly ? 1f : dist > 1e-4f ? Vector3.Dot(n, dir) / dist : 1f;
                if (cos <= 0) return; // behind the surface: no term at all

                // The key combines the spacing-sized grid cell with the facing, so the two sides
                // of a thin wall never merge into one sample.
                var key = ((int)MathF.Floor(p.X / spacing), (int)MathF.Floor(p.Y / spacing), (int)MathF.Floor(p.Z / spacing),
                    Facing(n));
                // A repeated cell only adds weight and keeps the first probe's values; the key is
                // checked before the lightmap and occlusion lookups, so merged probes cost
                // neither.
                if (cells.TryGetValue(key, out var existing))
                {
                    samples[existing] = samples[existing] with { W = samples[existing].W + w };
                    return;
                }

                var uv = tri.UvA + (tri.UvB - tri.UvA) * u + (tri.UvC - tri.UvA) * v;
                var lm = scene.Lightmap(tri.Map, uv);
                // Points whose brightest lightmap channel reaches the clip level are skipped,
                // since a clipped value cannot show how much the light adds.
                if (MathF.Max(lm.X, MathF.Max(lm.Y, lm.Z)) >= s.Clip) return;

                // Occlusion is tested only beyond the fixture clearance, from a start point nudged
                // 0.02 along the normal; a hidden point keeps its sample but with a zero term.
                var hidden = dist > s.FixtureClearance && scene.Blocked(p + n * 0.02f, light.Position, s.FixtureClearance);
                var term = hidden ? 0f : yColor * cos / (1f + k * d2);

                var ot = 0f;
                var oh = 0f;
                foreach (var r in regressors)
                {
                    // Regressor terms come from Term, which makes no occlusion test, and each adds
                    // both its Y and its offset along this light's hue direction.
                    var t = Term(r, p, n);
                    ot += CreatureLighting.Y(t);
                    oh += Vector3.Dot(t - new Vector3((t.X + t.Y + t.Z) / 3f), hueDir);
                }

                cells[key] = samples.Count;
                samples.Add(new Sample(p, n, w, lm, term, ot, oh, hidden, dist, cos));
            }
        }

        // The nearest directly lit wall and floor samples, with what the light would add on top of the lightmap there.
        SurfacePoint? hSun = null, hFill = null;
        var lit = light.Color * light.Multiplier;
        foreach (var x in samples)
        {
            if (x.Hidden) continue; // a hidden point gets no direct light
            // Normals with |Z| under 0.35 count as wall ("sun") points and Z above 0.7 as floor
            // ("fill") points; slopes in between are neither.
            var isSun = MathF.Abs(x.N.Z) < 0.35f;
            var isFill = x.N.Z > 0.7f;
            if (!isSun && !isFill) continue;
            var best = isSun ? hSun : hFill;
            // Only a strictly nearer sample replaces the current best, so on equal distance the
            // earlier one stays.
            if (best is { Distance: var d } && d <= x.Distance) continue;
            var direct = lit * (x.Cos / (1f + k * x.Distance * x.Distance));
            // Each channel is capped at 1, so the stored gain is the Y the light could still
            // visibly add over the existing lightmap.
            var totalLm = Vector3.Min(x.Lm + direct, Vector3.One);
            var point = new SurfacePoint(x.P, x.N, x.Distance, x.Lm, direct,
                CreatureLighting.Y(totalLm) - CreatureLighting.Y(x.Lm));
            if (isSun) hSun = point;
            else hFill = point;
        }

        var count = samples.Count;
        double sw = 0, hiddenW = 0, weightedTerms = 0;
        float maxTerm = 0;
        foreach (var x in samples)
        {
            sw += x.W;
            if (x.Hidden) hiddenW += x.W;
            weightedTerms += x.W * x.Term;
            maxTerm = MathF.Max(maxTerm, x.Term);
        }
        // With no usable samples every statistic is NaN and the verdict Unclear, though any wall
        // or floor points already found are still returned.
        if (count == 0 || sw <= 0) return new BakedLightResult(0, region, 0, 0, float.NaN, float.NaN, float.NaN,
            float.NaN, float.NaN, float.NaN, float.NaN, float.NaN, BakedVerdict.Unclear, hSun, hFill);

        var yb = weightedTerms / sw; // the weighted mean term
        double weightedSquaredDeviations = 0;
        foreach (var x in samples) weightedSquaredDeviations += x.W * (x.Term - yb) * (x.Term - yb);
        var spread = (float)Math.Sqrt(weightedSquaredDeviations / sw);
        var hitFrac = (float)(hiddenW / sw);

        // Lightmap luminance against the light's term, with the other lights' terms as a second regressor only
        // when they vary at all.
        var varyingRegressors = samples.Any(x => x.Others > 1e-4f);
        // The other lights' column is left out when it is zero everywhere, because an all-zero
        // column would make the normal matrix singular.
        var (share, se) = Fit(samples, x => CreatureLighting.Y(x.Lm), x => x.Term, varyingRegressors ? x => x.Others : null);
        var corY = Correlation(samples, x => CreatureLighting.Y(x.Lm), x => x.Term);

        // Hue fit: the lightmap's offset along the light's hue direction against the term scaled into hue units.
        var hueShare = float.NaN;
        if (hueDir != Vector3.Zero)
        {
            // Multiplying by hueNorm/yColor turns a Y-scaled term into the light's own offset
            // along its hue direction, so the hue fit's slope is measured against that light's
            // colour.
            var perTerm = yColor > 1e-5f ? hueNorm / yColor : 0f;
            var varyingOthersHue = samples.Any(x => MathF.Abs(x.OthersHue) > 1e-4f);
            hueShare = (float)Fit(samples, x => Vector3.Dot(x.Lm - new Vector3((x.Lm.X + x.Lm.Y + x.Lm.Z) / 3f), hueDir),
                x => x.Term * perTerm, varyingOthersHue ? x => x.OthersHue : null).Share;
        }

        // Mean lightmap luminance and term where the light's term is high and where it is low.
        double floorW = 0, wallW = 0, floorD = 0, wallD = 0, wallW2 = 0, floorW2 = 0;
        foreach (var x in samples)
        {
            var yl = CreatureLighting.Y(x.Lm);
            // With maxTerm 0.8, samples at 0.4 or above join the high-term group and those at 0.08
            // or below the low-term group; anything in between joins neither.
            if (x.Term >= 0.5f * maxTerm) { wallW += x.W * yl; wallD += x.W * x.Term; wallW2 += x.W; }
            else if (x.Term <= 0.1f * maxTerm) { floorW += x.W * yl; floorD += x.W * x.Term; floorW2 += x.W; }
        }

        // Localisation: how much better the light's term at its own position correlates with the lightmap than
        // the term of the same light moved a short way along each axis.
        var localisation = float.NaN;
        if (s.Localise && count >= s.MinSamples && !double.IsNaN(corY))
        {
            // The shift is a third of the radius held between 0.5 and 2: radius 9 gives 2 and
            // radius 1 gives 0.5.
            var lag = Math.Clamp(light.Radius / 3f, 0.5f, 2f);
            var best = double.NegativeInfinity;
            var ys = new float[count];
            var ws = new float[count];
            var moved = new float[count];
            for (var i = 0; i < count; i++) { ys[i] = CreatureLighting.Y(samples[i].Lm); ws[i] = samples[i].W; }
            foreach (var axis in LightField.Axes)
            {
                var at = light.Position + axis * lag;
                for (var i = 0; i < count; i++)
                {
                    var x = samples[i];
                    var d = at - x.P;
                    var d2 = d.LengthSquared();
                    var dist = MathF.Sqrt(d2);
                    var fall = light.AmbientOnly ? 1f : dist > 1e-4f ? Vector3.Dot(x.N, d) / dist : 1f;
                    // The moved term is built with the same facing, clearance and occlusion rules
                    // as the original, so only the position differs between the two correlations.
                    moved[i] = fall <= 0 || (dist > s.FixtureClearance && scene.Blocked(x.P + x.N * 0.02f, at, s.FixtureClearance))
                        ? 0f : yColor * fall / (1f + k * d2);
                }
                var c = Correlation(ys, moved, ws);
                if (!double.IsNaN(c)) best = Math.Max(best, c);
            }
            // A positive value means the light's own position fits the lightmap better than any
            // shifted copy of it.
            if (!double.IsNegativeInfinity(best)) localisation = (float)(corY - best);
        }

        var verdict = BakedVerdict.Unclear;
        // A hue fit, when present, decides alone; otherwise a high share also needs enough
        // localisation when Localise is on, and a NaN localisation there stops a Baked verdict but
        // still allows NotBaked.
        if (count >= s.MinSamples && spread >= s.MinSpread && hitFrac <= s.MaxOccluded && !double.IsNaN(share))
        {
            if (!float.IsNaN(hueShare))
            {
                if (hueShare >= s.BakedHue) verdict = BakedVerdict.Baked;
                else if (hueShare < s.NotBakedHue) verdict = BakedVerdict.NotBaked;
            }
            else if (share >= s.BakedShare && (!s.Localise || localisation >= s.MinLocalisation)) verdict = BakedVerdict.Baked;
            else if (share < s.NotBakedShare) verdict = BakedVerdict.NotBaked;
        }

        // The high- and low-term means are weight-averaged over their own groups and are NaN when
        // a group is empty.
        return new BakedLightResult(count, region, hitFrac, spread, (float)share, (float)se, (float)corY, hueShare,
            wallW2 > 0 ? (float)(wallW / wallW2) : float.NaN,
            floorW2 > 0 ? (float)(floorW / floorW2) : float.NaN,
            wallW2 > 0 ? (float)(wallD / wallW2) : float.NaN,
            floorW2 > 0 ? (float)(floorD / floorW2) : float.NaN, verdict, hSun, hFill)
        { Localisation = localisation };
    }

    /// <summary>
    /// Weighted Pearson correlation, NaN when either series has no weighted variance.
    /// </summary>
    static double Correlation(float[] y, float[] x, float[] w)
    {
        double sw = 0, mx = 0, my = 0;
        for (var i = 0; i < y.Length; i++) { sw += w[i]; mx += w[i] * x[i]; my += w[i] * y[i]; }
        mx /= sw; my /= sw;
        double syx = 0, sxx = 0, syy = 0;
        for (var i = 0; i < y.Length; i++)
        {
            var dx = x[i] - mx;
            var dy = y[i] - my;
            syx += w[i] * dx * dy; sxx += w[i] * dx * dx; syy += w[i] * dy * dy;
        }
        return sxx > 0 && syy > 0 ? syx / Math.Sqrt(sxx * syy) : double.NaN;
    }

    // Which of the six axis directions a surface faces.
    static int Facing(Vector3 n)
    {
        // n = (0, 0, -1) fails both the X and the Y tests and returns 5; ties go to the earlier
        // axis.
        var a = Vector3.Abs(n);
        if (a.X >= a.Y && a.X >= a.Z) return n.X >= 0 ? 0 : 1;
        if (a.Y >= a.Z) return n.Y >= 0 ? 2 : 3;
        return n.Z >= 0 ? 4 : 5;
    }

    /// <summary>A light's direct contribution at a point on a surface with normal <paramref name="n"/>.</summary>
    public static Vector3 Term(BakedLightQuery light, Vector3 p, Vector3 n)
    {
        var dir = light.Position - p;
        var d2 = dir.LengthSquared();
        var falloff = 1f / (1f + SceneLight.QuadraticFactor(light.Radius) * d2);
        // Ambient-only lights apply distance falloff with no cosine, so they add light even to
        // surfaces facing away.
        if (light.AmbientOnly) return light.Color * falloff;

        var cos = d2 > 1e-8f ? Vector3.Dot(n, dir) / MathF.Sqrt(d2) : 1f;
        return cos > 0 ? light.Color * (falloff * cos) : Vector3.Zero;
    }

    /// <summary>Weighted least squares of <paramref name="y"/> on an intercept and the regressors, returning the term's
    /// coefficient and its standard error.</summary>
    static (double Share, double Se) Fit(List<Sample> samples, Func<Sample, float> y, Func<Sample, float> x1,
        Func<Sample, float>? x2)
    {
        // The columns are an intercept, the term and optionally the other lights; m gathers the
        // weighted sums of column products and c the weighted sums of each column times y.
        var k = x2 == null ? 2 : 3;
        var m = new double[3, 3];
        var c = new double[3];
        double sw = 0;
        foreach (var s in samples)
        {
            sw += s.W;
            // When x2 is null the third entry is just padding, since the loops read only the first
            // k entries.
            Span<double> xv = [1.0, x1(s), x2 == null ? 0.0 : x2(s)];
            var yv = y(s);
            for (var i = 0; i < k; i++)
            {
                c[i] += s.W * xv[i] * yv;
                for (var j = 0; j < k; j++) m[i, j] += s.W * xv[i] * xv[j];
            }
        }

        var inv = Invert(m, k);
        if (inv == null) return (double.NaN, double.NaN);

        var coef = new double[k];
        for (var i = 0; i < k; i++)
            for (var j = 0; j < k; j++) coef[i] += inv[i, j] * c[j];

        // Weighted residual variance, scaled so a 0/1 weight matrix agrees with the unweighted formula exactly.
        double rss = 0;
        foreach (var s in samples)
        {
            var fit = coef[0] + coef[1] * x1(s) + (k == 3 ? coef[2] * x2!(s) : 0);
            var r = y(s) - fit;
            rss += s.W * r * r;
        }
        var n = samples.Count;
        // This reduces to sqrt(rss/(n-k) * inv[1,1]); it is NaN unless there are more samples than
        // coefficients.
        var se = Math.Sqrt((n > k ? rss / sw * n / (n - k) : double.NaN) * inv[1, 1] * sw / n);
        return (coef[1], se);
    }

    /// <summary>Gauss-Jordan inverse of a symmetric positive matrix, or null when it is singular. p <= 3 always.</summary>
    static double[,]? Invert(double[,] m, int p)
    {
        // The matrix is extended with the identity on its right; row reduction turns the left half
        // into the identity and the right half into the inverse.
        var a = new double[p, 2 * p];
        for (var i = 0; i < p; i++)
        {
            for (var j = 0; j < p; j++) a[i, j] = m[i, j];
            a[i, p + i] = 1;
        }
        for (var i = 0; i < p; i++)
        {
            var pivot = i;
            for (var r = i + 1; r < p; r++) if (Math.Abs(a[r, i]) > Math.Abs(a[pivot, i])) pivot = r;
            // The singularity threshold is relative to m[0,0], which is the total sample weight
            // when called from Fit.
            if (Math.Abs(a[pivot, i]) < 1e-12 * Math.Max(1, Math.Abs(m[0, 0]))) return null;
            // Swapping in the row with the largest entry in column i avoids dividing by a tiny
            // pivot.
            if (pivot != i) for (var j = 0; j < 2 * p; j++) (a[i, j], a[pivot, j]) = (a[pivot, j], a[i, j]);
            var d = a[i, i];
            for (var j = 0; j < 2 * p; j++) a[i, j] /= d;
            for (var r = 0; r < p; r++)
                if (r != i && a[r, i] != 0)
                {
                    var f = a[r, i];
                    for (var j = 0; j < 2 * p; j++) a[r, j] -= f * a[i, j];
                }
        }
        var inv = new double[p, p];
        for (var i = 0; i < p; i++) for (var j = 0; j < p; j++) inv[i, j] = a[i, p + j];
        return inv;
    }

    /// <summary>
    /// The same weighted correlation as the array form, reading values from samples through
    /// selectors.
    /// </summary>
    static double Correlation(List<Sample> samples, Func<Sample, float> y, Func<Sample, float> x)
    {
        double sw = 0, mx = 0, my = 0;
        foreach (var s in samples) { sw += s.W; mx += s.W * x(s); my += s.W * y(s); }
        mx /= sw; my /= sw;
        double syx = 0, sxx = 0, syy = 0;
        foreach (var s in samples)
        {
            var dx = x(s) - mx;
            var dy = y(s) - my;
            syx += s.W * dx * dy; sxx += s.W * dx * dx; syy += s.W * dy * dy;
        }
        return sxx > 0 && syy > 0 ? syx / Math.Sqrt(sxx * syy) : double.NaN;
    }

    /// <summary>
    /// One merged cell: position, unit normal, summed area weight, lightmap colour, this light's
    /// term, other lights' Y and hue terms, occlusion flag, distance and cosine to the light.
    /// </summary>
    readonly record struct Sample(Vector3 P, Vector3 N, float W, Vector3 Lm, float Term, float Others,
        float OthersHue, bool Hidden, float Distance, float Cos);
}
