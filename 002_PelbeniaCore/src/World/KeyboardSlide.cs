/*
 * Moves a creature by a keyboard step and slides it along blockers instead of stopping it. Move
 * first runs MoveAgainst, which retries a walkmesh line test up to MaxAttempts times from the same
 * start and bends the end point after each blocked attempt; a creature in the way counts as a
 * blocked attempt. With a walkmesh and a nonzero step, the creature's KeyboardEdgeMemory then
 * shapes the result. Begin must run before Allowed, RoundOpening may steer toward a sideways
 * opening, Along and Turn cap distance and turning, and End records the frame. MoveAgainst and
 * Clear share the thread-static blocker list during one Move, and Move empties it at the end.
 */
using System.Numerics;
using Pelbenia.Core.Formats.Walkmesh;
using Pelbenia.Core.Game;

namespace Pelbenia.Core.World;

// Keyboard movement that slides along the first blocker it meets instead of
// stopping, then rounds corners into nearby openings.
public static class KeyboardSlide {
    // Number of slide attempts per move; after that the move stays put.
    public const int MaxAttempts = 6;

    /// <summary>
    /// Sideways shove for contacts that are not edges, sized for ReferenceFrame and scaled by
    /// FrameScale.
    /// </summary>
    public const float CornerShove = 0.06f;

    /// <summary>
    /// Sideways nudge when contacts alternate sides on non-edge facets, scaled the same way as
    /// CornerShove.
    /// </summary>
    public const float WedgeNudge = 0.03f;

    // Frame length the shoves are tuned for; shoves scale by dt / ReferenceFrame.
    public const float ReferenceFrame = 1f / 30f;

    // Cap on the frame time used to scale the shoves.
    public const float MaxScaledFrame = 0.1f;

    // Creature blockers gathered for this move, reused between moves.
    [ThreadStatic]
    private static List<CreatureObject>? _blockers;

    /// <summary>
    /// Spacing of the sideways samples in SearchAlong; it is also the radius within which a refused
    /// search is remembered.
    /// </summary>
    public const float OpeningStep = 0.05f;
    /// <summary>
    /// Upper cap on the sideways search reach, which is otherwise twice the creature's personal
    /// space.
    /// </summary>
    public const float OpeningReachMax = 0.75f;
    /// <summary>
    /// Extra distance probed past a post-corner probe when the probe itself is not clear.
    /// </summary>
    public const float OpeningLookahead = 1f;
    /// <summary>
    /// Sine threshold: below it, the input counts as head-on to the blocker or too small to pick a
    /// side.
    /// </summary>
    public const float HeadOnSine = 0.17f;
    public const float WallAxisCosine = 0.5f;
    /// <summary>
    /// Weight of the sideways or backward tilt added to a heading in searches and probes.
    /// </summary>
    public const float SearchTilt = 0.27f;
    public const float StallWindow = 0.08f;
    /// <summary>
    /// Time constant that KeyboardEdgeMemory.Allowed uses to ease speed toward the requested speed.
    /// </summary>
    public const float EaseTime = 0.108f;
    /// <summary>
    /// Largest change of velocity per second that Turn lets through; at 1/30 s this is about 1.67
    /// per frame.
    /// </summary>
    public const float TurnAcceleration = 50f;
    public const float CommitHold = 0.3f;
    /// <summary>
    /// Cosine that the current input must reach against the input at commit time for the committed
    /// side to stay in force.
    /// </summary>
    public const float CommitInputCosine = 0.94f;

    /// <summary>
    /// Example: dt = 1/60 gives 0.5, and dt = 0.2 is clamped to 0.1 and gives 3. A negative dt
    /// gives 0, so no shove is applied.
    /// </summary>
    public static float FrameScale(float dt)
    {
        return Math.Clamp(dt, 0f, MaxScaledFrame) / ReferenceFrame;
    }

    /// <summary>
    /// Returns the new position. Only the walkmesh and the blockers can refuse the step; the
    /// rounding and easing stages only run when a walkmesh is given and delta is nonzero.
    /// </summary>
    public static Vector3 Move(GameWorld world, CreatureObject leader, AreaWalkmesh? walkmesh,
        Vector3 from, Vector2 delta, float dt = ReferenceFrame)
    {
        // The finally block empties the shared blocker list, so gathered creatures are not kept
        // between moves.
        try
        {
            FirstBlock block = default;
            // Fills block with the first blocked attempt; it stays default, with Result 0, if the
            // first attempt returned directly.
            Vector3 moved = MoveAgainst(world, leader, walkmesh, from, delta, dt, ref block);
            // Without a walkmesh, or with no input, the edge memory is left untouched.
            if (walkmesh is null || delta == Vector2.Zero) return moved;
            KeyboardEdgeMemory km = leader.KeyboardEdge ??= new KeyboardEdgeMemory();
            // Begin may reset Speed when the creature did not start where the last frame ended, so
            // it must run before Allowed reads Speed.
            km.Begin(GameGeometry.Flat(from), delta, dt);
            float allowed = km.Allowed(delta.Length(), dt);
            Vector3 unrounded = moved;
            // Taken from the previous frame's flags before RoundOpening changes them; Turn gets it
            // as its rounding argument.
            bool openingStep = km.Rounded || km.Easing;
            // Rounding is tried after a blocked first attempt (-2, or -3 for a creature) or while
            // a side is committed.
            if (block.Result is -2 or -3 || km.Committed != Vector2.Zero)
            {
                moved = RoundOpening(leader, km, walkmesh, from, moved, delta, dt, block, allowed);
            }
            km.Rounded = moved != unrounded;
            // Once a frame is rounded, easing stays on, and the step is trimmed to the allowed
            // length and its turn rate limited until End clears Easing.
            if (km.Rounded || km.Easing)
            {
                moved = Along(walkmesh, from, moved, length: allowed);
                moved = Turn(leader, km, walkmesh, from, moved, dt, allowed, openingStep);
                km.Easing = true;
            }
            km.End(GameGeometry.Flat(from), GameGeometry.Flat(moved), delta.Length(), dt, allowed);
            return moved;
        }
        finally
        {
            _blockers?.Clear();
        }
    }

    // The result, contact kind and normal of the first blocked slide.
    private struct FirstBlock
    {
        /// <summary>
        /// The line-test result of the first blocked attempt, or -3 when a creature caused it.
        /// </summary>
        public int Result;
        public ContactKind Kind;
        public Vector2 Normal;
    }

    /// <summary>
    /// Each attempt tests the line from the original start to the current end. A clear line returns
    /// the end; a blocked one moves the end along or away from the blocker and retries. After
    /// MaxAttempts redirections it returns the start.
    /// </summary>
    private static Vector3 MoveAgainst(GameWorld world, CreatureObject leader, AreaWalkmesh? walkmesh,
        Vector3 from, Vector2 delta, float dt, ref FirstBlock first)
    {
        float length = delta.Length();
        if (length <= 0)
        {
            return from;
        }

        // Fills the reused thread-static list, which Clear also reads for the rest of this Move.
        List<CreatureObject> blockers = CreatureCollision.Blockers(world, leader,
            _blockers ??= new List<CreatureObject>());
        Vector2 fromFlat = GameGeometry.Flat(from);
        Vector2 direction = delta / length;
        float scale = FrameScale(dt);
        float shove = CornerShove * scale;
        float wedgeNudge = WedgeNudge * scale;
        Vector2 perpendicular = new(-direction.Y, direction.X);

        Vector2 end = fromFlat + delta;
        WalkmeshHit hit = new();
        Vector2 previousContact = default;

        for (int iteration = 1; iteration <= MaxAttempts; iteration++)
        {
            float resultZ = from.Z;
            Vector2 trimmed = end;
            // Without a walkmesh the line counts as clear (1).
            int result = walkmesh?.KeyboardLine(from, end, leader.PersonalSpace, leader.Size.Height,
                    ref hit, out resultZ, out trimmed, trim: true)
                ?? 1;
            // Only lines the walkmesh lets through, fully or trimmed, are checked against
            // creatures, up to the trimmed end.
            if (result is 0 or 1)
            {
                CreatureHit? crossed = CreatureCollision.Test(blockers, fromFlat, trimmed, leader);
                if (crossed is { } creatureHit)
                {
                    // A blocking creature may be pushed aside; test again if it was.
                    if (world.BumpCreature(leader, creatureHit.Blocker, fromFlat, end))
                    {
                        // Retested after a successful bump, because the pushed creature may no
                        // longer be in the way.
                        crossed = CreatureCollision.Test(blockers, fromFlat, trimmed, leader);
                    }
                }
                if (crossed is { } crossedHit)
                {
                    // A creature block is recast as an edge hit at the sphere contact so the edge
                    // slide below handles it. If no contact is found, hit keeps what the line test
                    // left, and the Found check below decides.
                    result = -3;
                    float contactDistance = CreatureCollision.ContactDistance(leader.CreaturePersonalSpace,
                        crossedHit.Blocker);
                    if (CreatureCollision.SphereContact(crossedHit.Blocker.Position, contactDistance,
                        from, new Vector3(trimmed, from.Z)) is var (blockerContact, blockerNormal))
                    {
                        hit = new WalkmeshHit
                        {
                            Found = 1,
                            Kind = ContactKind.Edge,
                            Contact = blockerContact,
                            Normal = blockerNormal
                        };
                    }
                }
                else if (result == 1)
                {
                    // A clear line still counts as blocked if InBackOff finds an edge just past
                    // its end; otherwise the untrimmed end is returned at the line's height.
                    if (walkmesh is null || !InBackOff(walkmesh, leader, fromFlat, end, resultZ, ref hit, out result))
                    {
                        return new Vector3(end, resultZ);
                    }
                }
            }

            // A stop result, or a block with no usable contact, leaves the creature where it
            // started.
            if (result == 0 || hit.Found != 1)
            {
                return from;
            }

            // The slide uses the horizontal part of the blocker's normal only.
            Vector2 normal = new(hit.Normal.X, hit.Normal.Y);

            if (iteration == 1)
            {
                first = new FirstBlock { Result = result, Kind = hit.Kind, Normal = normal };
            }

            // Contacts alternating sides across the travel direction: a wedge.
            if (iteration >= 2)
            {
                // The sign tells which side of the travel direction the contact normal faces; a
                // sign flip between attempts marks a wedge.
                float crossNow = Vector2.Dot(-direction, Left(normal));
                float crossBefore = Vector2.Dot(-direction, Left(previousContact));

                if (crossNow > 0 && crossBefore < 0 || crossNow < 0 && crossBefore > 0)
                {
                    // A walkmesh edge in a wedge parks the step at the contact, and a creature
                    // edge stops it; other contact kinds fall through to a nudge.
                    switch (hit.Kind)
                    {
                        case ContactKind.Edge when result != -3:
                            return IntoWedge(walkmesh, leader, from, end, hit);
                        case ContactKind.Edge:
                            return from;
                    }
                    // The nudge side comes from the sign of the 2D cross product of the direction
                    // and the facet normal.
                    Vector3 facetNormal = hit.FaceNormal;
                    end = direction.Y * facetNormal.X - direction.X * facetNormal.Y <= 0
                        ? fromFlat - wedgeNudge * perpendicular
                        : fromFlat + wedgeNudge * perpendicular;
                    previousContact = normal;
                    continue;
                }
            }

            // Non-edge contacts replace the end with a short sideways shove from the start, away
            // from the side the normal's cross product indicates.
            if (hit.Kind != ContactKind.Edge)
            {
                end = direction.Y * normal.X - direction.X * normal.Y <= 0
                    ? fromFlat + shove * perpendicular
                    : fromFlat - shove * perpendicular;
                previousContact = normal;
                continue;
            }

            // Otherwise the slide follows the blocker: the end is projected
            // onto the blocker's plane through its contact point.
            Vector3 line = new(end, from.Z);
            Vector3 footNormal = hit.Normal;
            // A contact whose normal is purely horizontal is lifted to the start height so the
            // projection only moves the end horizontally.
            Vector3 bound = footNormal.Z != 0
                ? hit.Contact
                : new Vector3(hit.Contact.X, hit.Contact.Y, from.Z);
            // Both branches subtract the end's offset along the normal. Example: normal (1,0,0),
            // bound x = 2, end x = 3 gives end x = 2.
            line -= Vector2.DistanceSquared(end, fromFlat) >= Vector2.DistanceSquared(GameGeometry.Flat(bound), fromFlat)
                ? footNormal * Vector3.Dot(line - bound, footNormal)
                : footNormal * Vector3.Dot(line - bound, footNormal);
            // Positive when the requested move points the same way as the normal.
            float into = Vector2.Dot(end - fromFlat, new Vector2(footNormal.X, footNormal.Y));
            // For walkmesh hits, a projected end whose offset from the start along the normal has
            // the opposite sign of into is pulled back onto the start's plane.
            if (result != -3 && into != 0)
            {
                float across = Vector3.Dot(line - new Vector3(fromFlat, from.Z), footNormal) * MathF.Sign(into);
                if (across < 0)
                {
                    line += footNormal * (MathF.Sign(into) * -across);
                }
            }

            end = GameGeometry.Flat(line);
            previousContact = normal;
        }

        // Every attempt was redirected, so the move stays put.
        return from;
    }

    // A clear step whose continuation just beyond its end runs into an edge
    // that lies back toward the origin is treated as blocked by that edge.
    private static bool InBackOff(AreaWalkmesh walkmesh, CreatureObject leader, Vector2 p, Vector2 t,
        float z, ref WalkmeshHit hit, out int result)
    {
        result = 1;
        Vector2 step = t - p;
        float travel = step.Length();
        // A step of almost no length cannot be tested this way.
        if (travel < 1e-6f) return false;

        WalkmeshHit trimmed = new();
        const float nudge = 0.03f;
        int again = walkmesh.KeyboardLine(new Vector3(t, z), t + step * (nudge / travel),
            leader.PersonalSpace, leader.Size.Height, ref trimmed, out _, out _, trim: true);
        if (again is not (-2 or -3) || trimmed.Found != 1 || trimmed.Kind != ContactKind.Edge)
            return false;
        // Example: with travel 1, the contact must lie at least 0.0001 behind t along the step to
        // count.
        if (Vector2.Dot(new Vector2(trimmed.Contact.X, trimmed.Contact.Y) - t, step) >
            -1e-4f * travel)
            return false;

        hit = trimmed;
        result = again;
        return true;
    }

    // Parks the step at the projection of the wedge contact onto the step.
    private static Vector3 IntoWedge(AreaWalkmesh? walkmesh, CreatureObject leader, Vector3 from, Vector2 t,
        in WalkmeshHit hit)
    {
        Vector2 p = GameGeometry.Flat(from);
        Vector2 step = t - p;
        float travel = step.Length();
        if (travel < 1e-6f)
        {
            return from;
        }

        float projection = Vector2.Dot(GameGeometry.Flat(hit.Contact) - p, step) / travel;
        // A contact at or behind the start leaves no room to move.
        if (projection <= 1e-4f)
        {
            return from;
        }

        Vector2 park = p + step * (MathF.Min(projection, travel) / travel);
        // The park point must be reachable from the start; its floor height comes from the same
        // line test.
        if (!Clear(walkmesh!, leader, from, park, out float z))
        {
            return from;
        }

        return new Vector3(park, z);
    }

    // Searches sideways from a blocked step for a clear opening and steers
    // into it, remembering the chosen side while the commitment lasts.
    private static Vector3 RoundOpening(CreatureObject leader, KeyboardEdgeMemory memory,
        AreaWalkmesh walkmesh, Vector3 from, Vector3 moved, Vector2 delta, float dt,
        FirstBlock first, float allowed)
    {
        // Move calls this only with a nonzero delta, so the division below is safe from zero
        // length.
        float length = delta.Length();
        Vector2 fromFlat = GameGeometry.Flat(from);
        Vector2 direction = delta / length;

        Vector2 step = GameGeometry.Flat(moved) - fromFlat;
        // Blends the remembered move with this step the same way End does, to judge whether the
        // creature is making headway.
        float weight = memory.Weight(dt);
        Vector2 headingRecent = Vector2.Lerp(memory.RecentMove, step, weight);
        float stepRecent = float.Lerp(memory.RecentStep, length, weight);
        // Example: a smoothed move of length 0.1 against a smoothed step of 1 gives 0.1 < 0.17, so
        // the input counts as head-on.
        bool headOn = headingRecent.Length() < HeadOnSine * stepRecent;

        bool committing = memory.Committed != Vector2.Zero
            && Vector2.Dot(direction, memory.CommitInput) >= CommitInputCosine;
        switch (committing)
        {
            case true:
                // If the straight way ahead is clear again, the commitment is dropped and the
                // plain slide kept.
                if (RunAhead(walkmesh, leader, from, fromFlat, fromFlat, direction, Vector2.Zero))
                {
                    memory.Committed = Vector2.Zero;
                    return moved;
                }

                break;

            case false:
                // Without a commitment, rounding only happens after a blocked first attempt that
                // made less than half the step forward. Example: length 1 with 0.6 forward keeps
                // the slide.
                if (first.Result is not (-2 or -3) || Vector2.Dot(step, direction) >= 0.5f * length)
                {
                    return moved;
                }

                break;
        }

        Vector2 v = new(-direction.Y, direction.X);
        Vector2 inland = v;
        bool squareOn = false;
        bool edgeBlocked = false;

        // If the blocker was an edge, or is met square-on, and the input points at least half into
        // its normal, the search axis becomes the blocker's tangent on v's side.
        if (first.Normal.LengthSquared() > 1e-8f)
        {
            Vector2 across = Vector2.Normalize(first.Normal);
            squareOn = MathF.Abs(Vector2.Dot(direction, Left(across))) < HeadOnSine;

            if ((first.Kind == ContactKind.Edge || squareOn)
                && MathF.Abs(Vector2.Dot(direction, across)) >= 0.5f)
            {
                inland = Left(across);
                if (Vector2.Dot(inland, v) < 0) inland = -inland;
                edgeBlocked = true;
            }
        }

        // The preferred side is the sign of the input along the axis, ignored when its size is
        // below HeadOnSine.
        float side = edgeBlocked ? Vector2.Dot(direction, inland) : 0;
        int firstSide = MathF.Abs(side) >= HeadOnSine
            ? MathF.Sign(side)
            : 0;

        switch (firstSide)
        {
            // If the input gives no side, the side the slide already moved toward is used, unless
            // the blocker is met square-on.
            case 0 when !squareOn:
                float flat = Vector2.Dot(step, inland);
                firstSide = MathF.Abs(flat) > 1e-5f ? MathF.Sign(flat) : 0;
                break;
        }

        // Lean means no clear preference, so both sides may be searched.
        bool lean = squareOn | headOn || firstSide == 0 || !edgeBlocked;
        // Converts the stored committed vector into a side sign on the current axis.
        int commit = committing ? (Vector2.Dot(memory.Committed, inland) >= 0 ? 1 : -1) : 0;

        // The same search already failed here with the same input: keep the bump.
        switch (commit == 0 && memory.Failed && (memory.FailedBoth || !lean)
            && Vector2.DistanceSquared(fromFlat, memory.FailedAt) < OpeningStep * OpeningStep
            && Vector2.Dot(direction, memory.FailedDirection) > 0.9986f)
        {
            case true: return moved;
        }

        // Example: personal space 0.3 gives 0.6, and 0.5 gives 0.75 after the cap.
        float reach = MathF.Min(2 * leader.PersonalSpace, OpeningReachMax);
        int best = 0;
        float bestBlocked = float.MaxValue;
        Vector2 bestToward = Vector2.Zero;
        bool both = false;

        switch (commit)
        {
            // The committed side is tried first; the other side is tried only when leaning.
            case not 0:
                bestBlocked = SearchSide(leader, walkmesh, from, fromFlat, direction, inland, commit, reach,
                    float.MaxValue, out bestToward);
                switch (bestBlocked < float.MaxValue)
                {
                    case true:
                        best = commit;
                        break;
                    case false when lean:
                        bestBlocked = SearchSide(leader, walkmesh, from, fromFlat, direction, inland, -commit,
                            reach, float.MaxValue, out bestToward);
                        best = bestBlocked < float.MaxValue ? -commit : 0;
                        both = true;
                        break;
                }

                break;
            case 0 when lean:
                // Searches the preferred side, or side 1, first. The other side must beat it by
                // OpeningStep to be searched at all, and by more than 0.025 to win. Example: short
                // 0.4 means long is searched below 0.35, and 0.3 wins.
                int sideSense = firstSide != 0 ? firstSide : 1;
                float shortBlocked = SearchSide(leader, walkmesh, from, fromFlat, direction, inland,
                    sideSense, reach, float.MaxValue, out Vector2 shortToward);
                float longBlocked = SearchSide(leader, walkmesh, from, fromFlat, direction, inland,
                    -sideSense, reach, shortBlocked - OpeningStep, out Vector2 longToward);

                switch (longBlocked < shortBlocked - 0.025f)
                {
                    case true:
                        bestBlocked = longBlocked;
                        best = -sideSense;
                        bestToward = longToward;
                        break;

                    case false when shortBlocked < float.MaxValue:
                        bestBlocked = shortBlocked;
                        best = sideSense;
                        bestToward = shortToward;
                        break;
                    case false:
                        bestBlocked = float.MaxValue;
                        bestToward = Vector2.Zero;
                        best = 0;
                        break;
                }

                both = true;
                break;
            default:
                bestBlocked = SearchSide(leader, walkmesh, from, fromFlat, direction, inland,
                    firstSide, reach, float.MaxValue, out bestToward);
                best = bestBlocked < float.MaxValue ? firstSide : 0;
                break;
        }

        switch (best)
        {
            // A failed fresh search is remembered so the check above can skip repeating it. A
            // failed committed search drops the commitment.
            case 0:
                switch (commit)
                {
                    case 0:
                        memory.Failed = true;
                        memory.FailedAt = fromFlat;
                        memory.FailedDirection = direction;
                        memory.FailedBoth = both;
                        break;
                    default:
                        memory.Committed = Vector2.Zero;
                        break;
                }

                return moved;
        }

        // CommitInput keeps the input from when the commitment began. Resetting SinceRound keeps
        // End from clearing the side for 0.3 s.
        memory.Committed = inland * best;
        memory.CommitInput = commit == 0 ? direction : memory.CommitInput;
        memory.SinceRound = 0;

        float contact = MathF.Min(bestBlocked, length);

        // If the slide already got past the opening and forward with the full allowed length, it
        // is kept, trimmed to that length.
        if (Vector2.Dot(step, bestToward) >= contact && Vector2.Dot(step, direction) >= 0
            && step.Length() >= allowed)
        {
            return Along(walkmesh, from, moved, length: allowed);
        }

        float ahead = Vector2.Dot(bestToward, direction);
        float sideways = MathF.Min(bestBlocked, length * 0.7071f);
        // Example: length 1, opening at 0.2, ahead 0 gives 0.2 sideways and about 0.98 forward.
        Vector2 target = fromFlat + bestToward * sideways + direction * Forward(length, sideways, ahead);

        if (Clear(walkmesh, leader, from, target, out float z))
        {
            return Along(walkmesh, from, new Vector3(target, z), length: allowed);
        }

        // Go to the opening's corner, then on past it straight or slightly tilted.
        Vector2 cornerFlat = fromFlat + bestToward * contact;
        // The corner takes the floor height there, or the start height when none is found.
        Vector3 corner = new(cornerFlat,
            walkmesh.TryFindFloor(cornerFlat, from.Z, out float cornerZ) ? cornerZ : from.Z);
        float forward = Forward(length, contact, ahead);

        if (forward > 1e-4f)
        {
            // The tilt leans toward the side of the opening.
            Vector2 tilted = Vector2.Normalize(direction
                + v * (Vector2.Dot(bestToward, v) >= 0 ? SearchTilt : -SearchTilt));
            ReadOnlySpan<Vector2> headings = [direction, tilted];
            foreach (Vector2 heading in headings)
            {
                Vector2 probe = cornerFlat + heading * forward;
                float probeZ;
                // Accepts the probe when it is clear, or when the point past it is clear and it
                // has a floor.
                if (Clear(walkmesh, leader, corner, probe, out probeZ)
                    || Clear(walkmesh, leader, corner, probe + heading * OpeningLookahead, out _)
                    && walkmesh.TryFindFloor(probe, corner.Z, out probeZ))
                {
                    return Along(walkmesh, from, corner, new Vector3(probe, probeZ), allowed);
                }
            }
        }

        // With nothing clear past it, the creature heads for the corner only.
        return Along(walkmesh, from, corner, length: allowed);
    }

    // Limits how fast the velocity may change direction; the turned step is
    // taken only when it and its continuation are clear.
    private static Vector3 Turn(CreatureObject leader, KeyboardEdgeMemory memory,
        AreaWalkmesh? walkmesh, Vector3 from, Vector3 to, float dt, float allowed, bool rounding)
    {
        // Turned is reset each call, so End only sees it for the frame that took a turned step.
        memory.Turned = false;
        if (dt <= 0) return to;

        Vector2 start = GameGeometry.Flat(from);
        Vector2 velocity = (GameGeometry.Flat(to) - start) / dt;
        Vector2 request = velocity - memory.Velocity;
        float acceleration = TurnAcceleration * dt;
        float step = request.Length();
        // Changes within the per-frame limit, and reversals of more than about 104 degrees, are
        // let through unchanged.
        if (step <= acceleration
            || Vector2.Dot(velocity, memory.Velocity)
                < -0.25f * velocity.Length() * memory.Velocity.Length())
        {
            return to;
        }

        // The previous velocity plus the change capped at the limit, turned into a displacement
        // and capped at the allowed distance.
        Vector2 extension = (memory.Velocity + request * (acceleration / step)) * dt;
        if (extension.Length() > allowed)
        {
            extension *= allowed / extension.Length();
        }

        Vector2 candidate = start + extension;
        // The turned point must be reachable. When not rounding, the way on from it, or twice its
        // step from the start, must also be clear.
        if (!Clear(walkmesh!, leader, from, candidate, out float candidateZ)
            || !rounding
            && !Clear(walkmesh!, leader, new Vector3(candidate, candidateZ), candidate + velocity * dt, out _)
            && !Clear(walkmesh!, leader, from, candidate + (candidate - start), out _))
        {
            return to;
        }

        memory.Turned = true;
        return new Vector3(candidate, candidateZ);
    }

    // Walks the path from -> a (-> b) for at most the given horizontal
    // distance and settles the point on the floor.
    private static Vector3 Along(AreaWalkmesh? walkmesh, Vector3 from, Vector3 a, Vector3? b = null, float length = 0)
    {
        Vector2 fromFlat = GameGeometry.Flat(from);
        Vector3 target = b ?? a;

        // A target within the allowed distance is returned as is, with no floor lookup.
        if (Vector2.Distance(GameGeometry.Flat(target), fromFlat) <= length)
        {
            return target;
        }

        Vector2 toA = GameGeometry.Flat(a) - fromFlat;
        Vector3 start;
        Vector3 finish;
        float t;
        // Single segment, or a first leg already longer than allowed. Example: leg 2 and length
        // 0.5 give t = 0.25.
        if (b is not { } end || toA.Length() >= length)
        {
            t = length / MathF.Max(toA.Length(), 1e-9f);
            start = from;
            finish = a;
        }
        else
        {
            // Solves |toA + t·seg| = length for t on the second leg. Example: toA (0.6,0), seg
            // (1,0), length 1 give t = 0.4, a point 1 away.
            Vector2 seg = GameGeometry.Flat(end) - GameGeometry.Flat(a);
            float aa = Vector2.Dot(seg, seg);
            float ab = Vector2.Dot(toA, seg);
            float c = Vector2.Dot(toA, toA) - length * length;
            t = Math.Clamp((-ab + MathF.Sqrt(MathF.Max(ab * ab - aa * c, 0)))
                / MathF.Max(aa, 1e-12f), 0, 1);
            start = a;
            finish = end;
        }

        Vector3 point = Vector3.Lerp(start, finish, t);

        // The cut point is moved onto the floor if one is found; otherwise its height is kept.
        if (walkmesh?.TryFindFloor(GameGeometry.Flat(point), point.Z, out float footZ) == true)
        {
            point.Z = footZ;
        }

        return point;
    }

    // Forward reach left for a step of the given length after the sideways
    // offset, accounting for how much the sideways direction leans forward.
    private static float Forward(float length, float sideways, float lean)
    {
        // With a unit sideways direction that leans forward by lean, it solves |sideways·t + f·d|
        // = length for f. Example: length 1, sideways 0.5, lean 0.6 give about 0.62.
        float along = MathF.Sqrt(MathF.Max(length * length - sideways * sideways, 0));
        return lean <= 0
            ? along
            : MathF.Max(0, -sideways * lean + MathF.Sqrt(MathF.Max(length * length - sideways * sideways * (1 - lean * lean), 0)));
    }

    // Searches one side for an opening; if the side axis is the plain
    // perpendicular, retries with a slight backward tilt.
    private static float SearchSide(CreatureObject leader, AreaWalkmesh walkmesh, Vector3 from,
        Vector2 p, Vector2 d, Vector2 axis, int sign, float reach, float below, out Vector2 toward)
    {
        // toward follows the given axis, and side is the plain perpendicular with the same sign.
        Vector2 side = new Vector2(-d.Y, d.X) * sign;
        toward = axis * sign;
        float best = SearchAlong(leader, walkmesh, from, p, d, toward, side, reach, below);
        if (best < float.MaxValue) return best;

        // The tilted retry is only made when the axis is the plain perpendicular.
        if (Vector2.Dot(toward, side) < 0.9999f) return float.MaxValue;
        toward = Vector2.Normalize(side - d * SearchTilt);
        return SearchAlong(leader, walkmesh, from, p, d, toward, side, reach, below);
    }

    private static float SearchAlong(CreatureObject leader, AreaWalkmesh walkmesh, Vector3 from,
        Vector2 p, Vector2 d, Vector2 toward, Vector2 side, float reach, float below)
    {
        Vector3 previous = from;

        // Samples are chained, each tested from the previous one. The search stops at reach or
        // before below, returning the first lateral distance with a clear run ahead, or MaxValue.
        for (int m = 1; m * OpeningStep <= reach + 1e-4f && m * OpeningStep < below; m++)
        {
            float lateral = m * OpeningStep;
            Vector2 sample = p + toward * lateral;

            if (!Clear(walkmesh, leader, previous, sample, out float z))
            {
                return float.MaxValue;
            }

            Vector3 at = new(sample, z);
            if (RunAhead(walkmesh, leader, at, sample, p, d, side))
            {
                return lateral;
            }

            previous = at;
        }

        return float.MaxValue;
    }

    private static bool RunAhead(AreaWalkmesh walkmesh, CreatureObject leader, Vector3 at,
        Vector2 q, Vector2 p, Vector2 d, Vector2 side)
    {
        // The run reaches at least 1 past the start's line across d, more when the sample lies
        // behind that line.
        float along = 1 + MathF.Max(0, Vector2.Dot(p - q, d));
        if (Clear(walkmesh, leader, at, q + d * along, out _))
        {
            return true;
        }

        // A tilted retry is only made when a side is given; the commitment check passes zero to
        // skip it.
        return side != Vector2.Zero
            && Clear(walkmesh, leader, at,
                q + Vector2.Normalize(d + side * SearchTilt) * along, out _);
    }

    // True when the walkmesh line is clear and no gathered creature blocks it.
    private static bool Clear(AreaWalkmesh walkmesh, CreatureObject leader, Vector3 from, Vector2 to,
        out float z)
    {
        WalkmeshHit hit = new();
        // Only an untrimmed clear line passes. z is the height the line test reports.
        if (walkmesh.KeyboardLine(from, to, leader.PersonalSpace, leader.Size.Height,
            ref hit, out z, out _, trim: false) != 1)
        {
            return false;
        }

        // With no gathered list, only the walkmesh is checked.
        List<CreatureObject>? blockers = _blockers;
        return blockers is null || CreatureCollision.Test(blockers, GameGeometry.Flat(from),
            to, leader) is null;
    }

    /// <summary>
    /// Rotates a vector a quarter turn counterclockwise.
    /// </summary>
    private static Vector2 Left(Vector2 w) => new(-w.Y, w.X);
}
