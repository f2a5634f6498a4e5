using System.Numerics;
using Pelbenia.Core.Formats.Mdl;
using Pelbenia.Core.World;

namespace Pelbenia.Core.Lighting;

/// <summary>One room lamp's settings: pulse strength and radius, lamp strength, reach and cap.</summary>
public readonly record struct RoomLampParameters(
    float PulseStrength, float PulseRadius, float LampStrength, float Reach, float Cap)
{
    /// <summary>
    /// Reach and cap come from the shared constants, so changing DefaultReach or DefaultCap also
    /// changes these defaults.
    /// </summary>
    public static RoomLampParameters Default => new(0.4f, 4f, 1f, RoomLamps.DefaultReach, RoomLamps.DefaultCap);
}

/// <summary>
/// Light from room geometry, as opposed to placed lights: which lamps reach which rooms and meshes,
/// and how strongly.
/// </summary>
public static class RoomLamps
{
    /// <summary>The default reach, in multiples of a lamp's radius.</summary>
    public const float DefaultReach = 2f;

    /// <summary>The cap on a mesh's lamp list.</summary>
    public const int MaxPerMesh = 8;

    /// <summary>
    /// Not read anywhere in this class.
    /// </summary>
    public const float GlowDistance = 1f;

    /// <summary>The smallest radius a lamp candidate may have.</summary>
    public const float MinRadius = 1f;

    /// <summary>The brightest channel of a lamp's colour must exceed this for the lamp to count.</summary>
    public const float MinColour = 0.02f;

    /// <summary>Self-illumination at or below this does not make a surface glow.</summary>
    public const float GlowSelfIllum = 0.01f;

    /// <summary>
    /// The default cap on a lamp's strongest contribution; see CapScale.
    /// </summary>
    public const float DefaultCap = 0.3f;

    /// <summary>The factor from a room colour to an object's pulse colour.</summary>
    public const float ObjectPulseShare = 2f;

    /// <summary>How much farther than its reach a moving lamp may be from a mesh it lights.</summary>
    public const float MovingLampMargin = 1f;

    /// <summary>Samples along a lamp's sweep are separated by at most this.</summary>
    public const float SweepStep = 2f;

    /// <summary>The candidate list is re-drawn past this far from the focus it was built for.</summary>
    public const float RepickDistance = 1f;

    /// <summary>Lamps standing this close share one cluster.</summary>
    public const float ClusterDistance = 2f;

    /// <summary>Whether a light is placed or in a room, lights more than creatures, is not itself a room
    /// lamp, is large and bright enough and is of the dynamic type room lamps use.</summary>
    public static bool IsLampCandidate(SceneLight light) =>
        (light.PlacedObject || light.Room is not null)
            && !light.CreaturesOnly && !light.RoomLamp
            && light.Radius >= MinRadius
            && !light.AmbientOnly
            && light.DynamicType == 2
            && MathF.Max(light.Color.X, MathF.Max(light.Color.Y, light.Color.Z)) > MinColour;

    /// <summary>Whether a steady lamp keeps its full colour, its hue only, or nothing on a mesh, given
    /// the mesh's bake result.</summary>
    public static RoomLampUse SteadyUse(BakedLightResult result, Vector3 colour,
        BakedLightSettings? settings = null, bool roomOwn = false)
    {
        // With no settings given, the bake thresholds fall back to the shared defaults.
        BakedLightSettings config = settings ?? BakedLightSettings.Default;
        if (result.Verdict != BakedVerdict.NotBaked)
            // The bake owns the mesh's lighting.
            return RoomLampUse.None;
        // The saturation test comes before the share test, so a weakly saturated lamp never drops
        // to HueOnly, whatever the bake share.
        if (EmissiveLights.Saturation(colour) < config.HueSaturation)
            // A weakly saturated lamp is used in full, unless it is the room's own.
            return roomOwn ? RoomLampUse.None : RoomLampUse.Full;
        // A mesh the bake mostly covers keeps only the lamp's hue; a weaker share keeps the full
        // colour.
        return result.Share >= config.BakedShare ? RoomLampUse.HueOnly : RoomLampUse.Full;
    }

    /// <summary>Whether the mesh's pulse term was baked.</summary>
    public static bool PulseBaked(BakedLightResult result) => result.Verdict == BakedVerdict.Baked;

    /// <summary>The hue part of a colour: the colour less its grey luminance.</summary>
    public static Vector3 HuePart(Vector3 colour) => colour - new Vector3(CreatureLighting.Y(colour));

    /// <summary>The scale that keeps a lamp's strongest contribution within the cap: the brighter of the
    /// wall and floor results, or with neither the attenuated colour half a metre away.</summary>
    public static float CapScale(BakedLightResult result, Vector3 colourTimesMultiplier,
        float radius, float cap)
    {
        // The envelope is the largest luminance the lamp adds; both surfaces are checked, and the
        // brighter one sets the scale.
        float envelope = 0f;
        if (result.Wall is { } wall) envelope = MathF.Max(envelope, CreatureLighting.Y(wall.Adds));
        if (result.Floor is { } floor) envelope = MathF.Max(envelope, CreatureLighting.Y(floor.Adds));
        // With no wall or floor result, the envelope is estimated at half a metre from the lamp.
        if (result.Wall is null && result.Floor is null)
            envelope = CreatureLighting.Y(colourTimesMultiplier) * SceneLight.Attenuation(0.5f, radius);
        // Example: an envelope of 0.6 with a cap of 0.3 gives 0.5. The 1e-6 floor keeps a
        // near-zero envelope from dividing; at or under the cap the scale is 1.
        return envelope > cap && envelope > 1e-6f ? cap / envelope : 1f;
    }

    /// <summary>A lamp's room colour ahead of its budget share.</summary>
    public static Vector3 RoomColour(SceneLight light)
    {
        // A room lamp already carries its pulse colour and skips the use and scale checks.
        if (light.RoomLamp)
            return light.PulseRoomColour;
        // A zero or negative scale switches the lamp off the same way as RoomLampUse.None.
        if (light.RoomLampUse == RoomLampUse.None || light.RoomLampScale <= 0f)
            return Vector3.Zero;
        var colour = light.Color * light.Multiplier;
        if (light.RoomLampUse == RoomLampUse.HueOnly)
            colour = HuePart(colour);
        return colour * light.RoomLampScale;
    }

    /// <summary>The pulse colour at a pulse level: a baked mesh takes the signed offset from the middle
    /// of the range, any other mesh the level's share of the maximum.</summary>
    public static Vector3 PulseRoomColour(Vector3 hue, float level, float min, float max, float strength, bool baked)
    {
        // A zero or tiny maximum gives no pulse, rather than dividing by it.
        if (max <= 1e-5f)
            return Vector3.Zero;
        // Baked: min 0, max 1, level 0.75 gives q = 0.25, and q may go negative down to -1.
        // Unbaked: the same level gives 0.75, clamped to 0..1.
        float q = baked ? Math.Clamp((level - 0.5f * (min + max)) / max, -1, 1) : Math.Clamp(level / max, 0, 1);
        return hue * (strength * q);
    }

    /// <summary>An object's pulse colour from its room colour, never below a small floor.</summary>
    public static Vector3 PulseObjectColour(Vector3 room) =>
        Vector3.Max(room * ObjectPulseShare, new Vector3(0.0001f));

    /// <summary>
    /// Scales an added colour uniformly so no channel of base plus add passes 1; the hue is kept
    /// because all channels share one factor. Example: base (0.8, 0.5, 0.2) and add (0.4, 0.2, 0.1)
    /// give the limits 0.5, 2.5 and 8, so the add becomes (0.2, 0.1, 0.05). A channel already at or
    /// over 1 zeroes the whole add; channels with no add are ignored.
    /// </summary>
    public static Vector3 KeepHue(Vector3 baseLight, Vector3 add)
    {
        float scale = 1f;
        for (int i = 0; i < 3; i++)
            if (add[i] > 1e-6f)
                scale = MathF.Min(scale, MathF.Max(1f - baseLight[i], 0f) / add[i]);
        return add * scale;
    }

    /// <summary>A radial falloff that reaches zero at `radius * reach`.</summary>
    public static float Window(float distance, float radius, float reach)
    {
        // The radius is floored at 0.1 so a zero radius still gives a ramp. Example: radius 4,
        // reach 2, distance 4 gives a ramp of 8, x^4 = 0.0625 and a window of about 0.879; from
        // distance 8 on, the window is 0.
        float ramp = MathF.Max(radius, 0.1f) * reach;
        float x = distance / ramp;
        x *= x;
        float u = Math.Clamp(1f - x * x, 0f, 1f);
        return u * u;
    }

    /// <summary>One lamp at one point: attenuation, falloff and facing applied to the colour.</summary>
    public static Vector3 Term(Vector3 lightPosition, float radius, Vector3 colour, float reach,
        Vector3 point, Vector3 normal, Vector3 kd)
    {
        Vector3 toLight = lightPosition - point;
        float distance = toLight.Length();
        // A lamp at the point itself has no direction, so facing is zero instead of dividing by
        // zero.
        float facing = distance > 1e-4f ? MathF.Max(Vector3.Dot(normal, toLight / distance), 0f) : 0f;
        return colour * kd * (SceneLight.Attenuation(distance, radius) * Window(distance, radius, reach) * facing);
    }

    /// <summary>Where the lamp's pulse level sits between its bounds. A lamp with no pulse is always
    /// full.</summary>
    public static float Phase(float level, float min, float max) =>
        max - min > 1e-5f ? Math.Clamp((level - min) / (max - min), 0f, 1f) : 1f;

    /// <summary>
    /// Zero for a point inside or on the box.
    /// </summary>
    public static float DistanceToBox(Vector3 point, Vector3 min, Vector3 max)
    {
        var nearest = Vector3.Clamp(point, min, max);
        return Vector3.Distance(point, nearest);
    }

    /// <summary>
    /// Returns, per target, the lamps within reach of its box whose allowed rooms include the target's
    /// room -- nearest first relative to reach, at most `maxPerTarget`; the rest are counted in
    /// `overflow`.
    /// </summary>
    public static List<int>[] Assign(
        IReadOnlyList<(Vector3 Position, float Reach)> lamps,
        IReadOnlyList<(int Room, Vector3 Min, Vector3 Max)> targets,
        RoomVisibility rooms, int maxPerTarget, out int overflow)
    {
        // The home and allowed buffers are sized once and refilled for each lamp.
        int roomCount = rooms.Rooms.Count;
        var result = new List<int>[targets.Count];
        var pairs = new List<(float Distance, int Lamp)>[targets.Count];
        for (int i = 0; i < targets.Count; i++) { result[i] = []; pairs[i] = []; }

        var home = new bool[roomCount];
        var allowed = new bool[roomCount];
        for (int i = 0; i < lamps.Count; i++)
        {
            var (position, reach) = lamps[i];
            AllowedRooms(rooms, position, home, allowed);
            for (int t = 0; t < targets.Count; t++)
            {
                var (room, min, max) = targets[t];
                // A target whose room index is out of range is skipped rather than throwing.
                if (room < 0 || room >= roomCount || !allowed[room]) continue;
                float distance = DistanceToBox(position, min, max);
                if (distance > reach) continue;
                // The key is distance divided by reach, so a far lamp with a long reach can rank
                // ahead of a near lamp with a short one. Reach is floored at 0.001 to avoid
                // division by zero.
                pairs[t].Add((distance / MathF.Max(reach, 0.001f), i));
            }
        }

        overflow = 0;
        for (int t = 0; t < targets.Count; t++)
        {
            // Equal keys fall back to the lamp index, so the order and the cut at maxPerTarget are
            // deterministic.
            pairs[t].Sort((a, b) => a.Distance != b.Distance ? a.Distance.CompareTo(b.Distance) : a.Lamp.CompareTo(b.Lamp));
            for (int k = 0; k < pairs[t].Count; k++)
            {
                // Lamps past the cap are counted in overflow, not kept.
                if (k < maxPerTarget) result[t].Add(pairs[t][k].Lamp);
                else overflow++;
            }
        }
        return result;
    }

    /// <summary>
    /// One lamp's allowed-room set: the rooms whose box holds the position and the rooms linked to them
    /// by visibility; every room when no box holds it or there is no visibility data.
    /// </summary>
    public static void AllowedRooms(RoomVisibility rooms, Vector3 position, bool[] home, bool[] allowed)
    {
        int roomCount = rooms.Rooms.Count;
        // When no room box holds the position, every room is allowed.
        bool any = false;
        for (int room = 0; room < roomCount; room++)
        {
            home[room] = rooms.BoxHolds(room, position);
            any |= home[room];
        }
        for (int room = 0; room < roomCount; room++)
            allowed[room] = !any || !rooms.HasVis || home[room] || Linked(rooms, room, home);
    }

    /// <summary>
    /// Whether a lamp at its current position reaches a box in an allowed room, with an extra margin.
    /// </summary>
    public static bool MovingLampReaches(Vector3 position, float reach, float margin, int room,
        Vector3 min, Vector3 max, bool[] allowed)
    {
        return room >= 0 && room < allowed.Length && allowed[room] && DistanceToBox(position, min, max) <= reach + margin;
    }

    /// <summary>
    /// The rooms allowed from any point of a lamp's sweep between two waypoints, sampled every
    /// `SweepStep`.
    /// </summary>
    public static void AllowedRoomsAlong(RoomVisibility rooms, Vector3 from, Vector3 to,
        bool[] home, bool[] scratch, bool[] allowed)
    {
        int roomCount = rooms.Rooms.Count;
        Array.Clear(allowed, 0, roomCount);
        float length = Vector3.Distance(from, to);
        // Example: a length of 5 gives 3 steps and samples at 0, 1/3, 2/3 and 1, about 1.67 apart.
        // A zero length still samples both ends.
        int steps = Math.Max(1, (int)MathF.Ceiling(length / SweepStep));
        for (int step = 0; step <= steps; step++)
        {
            AllowedRooms(rooms, Vector3.Lerp(from, to, (float)step / steps), home, scratch);
            for (int room = 0; room < roomCount; room++)
                allowed[room] |= scratch[room];
        }
    }

    /// <summary>
    /// Whether any point of a lamp's sweep reaches a box in an allowed room, plus `MovingLampMargin`.
    /// </summary>
    public static bool SweptLampReaches(Vector3 from, Vector3 to, float reach, int room,
        Vector3 min, Vector3 max, bool[] allowed)
    {
        return room >= 0 && room < allowed.Length && allowed[room]
            && SegmentWithin(from, to, min, max, reach + MovingLampMargin);
    }

    /// <summary>
    /// Whether a segment passes within `distance` of an axis-aligned box: a bounds test, the end points,
    /// then a ternary search on the distance along the segment.
    /// </summary>
    public static bool SegmentWithin(Vector3 a, Vector3 b, Vector3 min, Vector3 max, float distance)
    {
        // A cheap box test on the widened bounds rules out far segments before any sampling.
        var lo = Vector3.Min(a, b) - new Vector3(distance);
        var hi = Vector3.Max(a, b) + new Vector3(distance);
        if (lo.X > max.X || lo.Y > max.Y || lo.Z > max.Z || hi.X < min.X || hi.Y < min.Y || hi.Z < min.Z)
            return false;
        if (DistanceToBox(a, min, max) <= distance || DistanceToBox(b, min, max) <= distance)
            return true;
        // Ternary search works because distance to a convex box is convex along a line. It stops
        // after 24 rounds or once the interval is shorter than the MinColour tolerance.
        float s0 = 0f, s1 = 1f, length = Vector3.Distance(a, b);
        for (int i = 0; i < 24 && (s1 - s0) * length > MinColour; i++)
        {
            float t0 = s0 + (s1 - s0) / 3f, t1 = s1 - (s1 - s0) / 3f;
            float d0 = DistanceToBox(Vector3.Lerp(a, b, t0), min, max);
            float d1 = DistanceToBox(Vector3.Lerp(a, b, t1), min, max);
            if (d0 <= distance || d1 <= distance) return true;
            if (d0 <= d1) s1 = t1; else s0 = t0;
        }
        return false;
    }

    /// <summary>
    /// Distance from a segment to an axis-aligned box; `cutoff + 1` when the segment's bounds widened by
    /// `cutoff` miss the box.
    /// </summary>
    public static float SegmentDistanceToBox(Vector3 a, Vector3 b, Vector3 min, Vector3 max,
        float cutoff = float.PositiveInfinity)
    {
        // With the default infinite cutoff the bounds test never rejects.
        var lo = Vector3.Min(a, b) - new Vector3(cutoff);
        var hi = Vector3.Max(a, b) + new Vector3(cutoff);
        if (lo.X > max.X || lo.Y > max.Y || lo.Z > max.Z || hi.X < min.X || hi.Y < min.Y || hi.Z < min.Z)
            return cutoff + 1f;
        float s0 = 0f, s1 = 1f;
        // 24 rounds shrink the interval to about (2/3)^24, roughly 6e-5 of the segment.
        for (int i = 0; i < 24; i++)
        {
            float t0 = s0 + (s1 - s0) / 3f, t1 = s1 - (s1 - s0) / 3f;
            if (DistanceToBox(Vector3.Lerp(a, b, t0), min, max) <= DistanceToBox(Vector3.Lerp(a, b, t1), min, max))
                s1 = t1;
            else
                s0 = t0;
        }
        // The end points are included, so the result is never worse than either end.
        return MathF.Min(DistanceToBox(Vector3.Lerp(a, b, (s0 + s1) * 0.5f), min, max),
            MathF.Min(DistanceToBox(a, min, max), DistanceToBox(b, min, max)));
    }

    /// <summary>
    /// Greedy centroid clustering: each point joins the first cluster whose centroid is within
    /// `distance`, else founds one. `cluster[i]` is the cluster of point `i`; the list is the centroids.
    /// </summary>
    public static (int[] Cluster, List<Vector3> Centroids) Cluster(IReadOnlyList<Vector3> points, float distance)
    {
        // The result depends on input order, and a centroid moves after a point joins it, so
        // earlier members can end up farther than distance from it.
        var cluster = new int[points.Count];
        var centroids = new List<Vector3>();
        // Per-centroid running sum and member count, from which each centroid is re-derived.
        var sums = new List<(Vector3 Sum, int Count)>();
        for (int i = 0; i < points.Count; i++)
        {
            int best = -1;
            for (int c = 0; c < centroids.Count; c++)
            {
                // The first centroid within range wins, not the nearest one.
                if (Vector3.Distance(centroids[c], points[i]) <= distance) { best = c; break; }
            }
            if (best < 0)
            {
                best = centroids.Count;
                centroids.Add(points[i]);
                sums.Add((points[i], 1));
            }
            else
            {
                var (sum, count) = sums[best];
                sums[best] = (sum + points[i], count + 1);
                centroids[best] = (sum + points[i]) / (count + 1);
            }
            cluster[i] = best;
        }
        return (cluster, centroids);
    }

    /// <summary>
    /// Fills `picked` with the `min(picked.Length, count)` candidates whose positions are nearest the
    /// box's closest point to `focus` and returns that count. Ties go to the lower candidate index.
    /// </summary>
    public static int Pick(IReadOnlyList<int> candidates, IReadOnlyList<Vector3> positions,
        Vector3 boxMin, Vector3 boxMax, Vector3 focus, Span<int> picked)
    {
        // Nearest to the box, not to the focus point.
        var point = Vector3.Clamp(focus, boxMin, boxMax);
        int candidateCount = candidates.Count;
        // Up to 256 distances live on the stack; larger lists go to the heap.
        Span<float> distances = candidateCount <= 256 ? stackalloc float[candidateCount] : new float[candidateCount];
        for (int i = 0; i < candidateCount; i++)
            distances[i] = Vector3.DistanceSquared(positions[candidates[i]], point);
        // Selection by repeated scans, O(count * candidates), meant for short lists.
        int count = Math.Min(picked.Length, candidateCount);
        for (int k = 0; k < count; k++)
        {
            // Strict less-than as lowest-index tiebreak; an already-picked candidate is set to
            // PositiveInfinity.
            int best = -1;
            for (int i = 0; i < candidateCount; i++)
                if (distances[i] < float.PositiveInfinity && (best < 0 || distances[i] < distances[best]))
                    best = i;
            picked[k] = candidates[best];
            distances[best] = float.PositiveInfinity;
        }
        return count;
    }

    /// <summary>
    /// Visibility is checked in both directions: the room sees a home room, or a home room sees it.
    /// </summary>
    private static bool Linked(RoomVisibility rooms, int room, bool[] home)
    {
        foreach (int visible in rooms.VisList(room))
            if (home[visible]) return true;
        for (int other = 0; other < home.Length; other++)
            if (home[other])
                foreach (int visible in rooms.VisList(other))
                    if (visible == room) return true;
        return false;
    }

    /// <summary>
    /// All counts as both pulse and lamps.
    /// </summary>
    public static bool HasPulse(RoomLampMode mode) => mode is RoomLampMode.Pulse or RoomLampMode.All;
    public static bool HasLamps(RoomLampMode mode) => mode is RoomLampMode.Lamps or RoomLampMode.All;

    /// <summary>The cluster slot code: sign is the arm, magnitude is slot + 1.</summary>
    public static float SlotCode(int row, bool pulse) => pulse ? row + 1 : -(row + 1);
}
