/*
 * Simulates, spawns and draws an emitter's particles, then resolves draw order and materials
 * across every emitter drawn in a frame. Move shifts live particles with the emitter and anchor,
 * then integrates velocity, gravity, wind, point-to-point pull, inherited drift, collision and
 * streak tails. Spawn picks explosion, distance-based or rate-based births, and each birth goes
 * through SpawnOne, which reuses particles from the free stack. Draw writes each particle's
 * transform, color and custom data into the MultiMesh. ReportDrawn appends the node to static
 * arrays that ResolveCulling, hooked to RenderingServer.FramePreDraw, sorts before it applies
 * sorting offsets and materials and clears the list.
 */
using System;
using Godot;
using Pelbenia.Core.Formats.Mdl;
using Pelbenia.Core.Scene;
using Vector3 = System.Numerics.Vector3;

namespace Pelbenia.Game.Rendering;

public partial class EmitterNode
{
    /// <summary>
    /// Runs two passes. The first records CastStart and applies frame carry and the anchor shift.
    /// The second integrates motion and sweeps collision from that CastStart. Stuck particles are
    /// skipped in both passes.
    /// </summary>
    private void Move(float dt, in EmitterNode.Frame frame)
    {
        Vector3 normal = default;
        // An empty list returns before the point-to-point target is looked up.
        if (_particles.Count == 0)
            return;

        Vector3 target = default;
        Vector3 axis = default;
        // In point-to-point mode a missing Target stops every particle for this frame, not only
        // the attracted ones.
        if (_p2p)
        {
            Node3D? node = Target;
            if (node is null)
                return;
            EmitterAxes targetAxes = Axes(node.GlobalTransform);
            target = targetAxes.Origin;
            axis = targetAxes.Z;

            // The jitter is drawn once per frame and shared by all particles, with a separate
            // random draw for each axis.
            float scatter = Value(252);
            if (scatter != 0)
                target += new Vector3(
                    EmitterP2P.TargetJitter(scatter, Rand(), Coin()),
                    EmitterP2P.TargetJitter(scatter, Rand(), Coin()),
                    EmitterP2P.TargetJitter(scatter, Rand(), Coin()));
        }

        float mass = Value(124);
        Vector3 shift = _shift;
        // Carrying needs the previous frame's axes, so it waits until _lastAxes has been recorded.
        bool inherit = _inherit && _hasLastAxes;
        EmitterAxes frameAxes;
        for (int index = 0; index < _particles.Count; index++)
        {
            Particle p = _particles[index];
            if (p.Stuck)
                continue;
            p.CastStart = p.Position;
            if (inherit)
            {
                frameAxes = frame.Axes;
                p.Position = EmitterMotion.Carry(
                    p.Position, ref _lastAxes, ref frameAxes);
                // frameAxes goes by ref, so it is reloaded from frame.Axes to give Turn the
                // frame's axes even if Carry wrote to it.
                frameAxes = frame.Axes;
                p.Velocity = EmitterMotion.Turn(
                    p.Velocity, ref _lastAxes, ref frameAxes);
            }
            // The tail moves with the head so that a pure translation does not stretch the streak.
            if (shift != Vector3.Zero)
            {
                p.Position += shift;
                p.Tail += GodotVector(shift);
            }
        }
        // Without a collider the collision radius stays 0.
        IParticleCollider? collider = _bounce && _collides
            ? Collision : null;
        float collisionRadius = collider is null
            ? 0 : Value(92);

        WindField? wind = _wind && _collides && Wind is { IsCalm: false } w
            ? w : null;
        // With 50 or more particles, wind is sampled only at indices 0, 6, 12 and so on. For
        // example, indices 1 to 5 reuse the displacement sampled at index 0.
        bool large = _particles.Count >= 50;
        Vector3 displacement = Vector3.Zero;
        // The collider is narrowed only outside point-to-point mode and without wind. If every
        // particle is stuck, NarrowCollision returns false and collision is dropped for this
        // frame.
        if (collider is not null && !_p2p && wind is null &&
            !NarrowCollision(collider, dt, mass))
            collider = null;
        // These are computed once per frame because every particle shares the same dt and mass.
        float gravityLag = EmitterMotion.GravityLag(dt, mass);
        float decay = EmitterClock.InheritedDecay(dt);
        // Streaks are rebuilt only when the frame is longer than the span derived from the
        // streak-length key.
        bool streaks = _motionBlur &&
            dt > EmitterStreak.Span(Value(180));
        float streakLength = streaks
            ? Value(180) : 0;
        float gravityStrength = 0, startZone = 0, endZone = 0;
        float bTension = 0, cBounce = 0, dAccel = 0;
        // Point-to-point parameters are read once instead of once per particle.
        if (_p2p)
        {
            gravityStrength = Value(116);
            startZone = Value(100);
            endZone = Value(164);
            bTension = Value(128);
            cBounce = Value(132);
            dAccel = Value(96);
        }
        for (int i = 0; i < _particles.Count; i++)
        {
            Particle p = _particles[i];
            if (p.Stuck) continue;
            Vector3 previous = p.Position;
            p.Position += p.Velocity * dt;
            p.Position.Z += gravityLag;
            if (wind is not null)
            {
                // Point-to-point emitters and small lists sample the wind for every particle.
                if (_p2p || !large || i % 6 == 0)
                    displacement = wind.Displacement(previous, dt);
                p.Position += displacement;
            }

            if (_p2p)
            {
                // The Bezier path replaces the integrated position with one derived from Age/Life,
                // frame origin and target.
                if (_bezier)
                {
                    p.Position = EmitterP2P.BezierPosition(
                        p.Position, p.Age, p.Life, frame.Origin, frame.Axes.Z,
                        target, axis, bTension, cBounce, dAccel);
                }
                else
                {
                    EmitterP2P.GravityOutcome outcome = EmitterP2P.Gravity(
                        ref p.Position, ref p.Velocity, ref p.Direction,
                        previous, target, dt, gravityStrength, startZone,
                        endZone);
                    // Any outcome other than Moved ends the particle by making Age reach Life.
                    if (outcome != EmitterP2P.GravityOutcome.Moved)
                        p.Age = p.Life;
                    // KilledStop restores the particle and sets _thresholdReturn, which
                    // RefreshAnchor reads. It also breaks the loop, so later particles do not move
                    // this frame, although Widen below still runs.
                    if (outcome ==
                        EmitterP2P.GravityOutcome.KilledStop)
                    {
                        p.Position = previous;
                        _thresholdReturn = true;
                        break;
                    }
                }
            }

            // Inherited motion decays geometrically. With speed 10 and decay 0.8, the particle
            // moves 2 and speed drops to 8, then it moves 1.6, and so on. The total drift
            // approaches the initial speed value of 10.
            if (p.InheritedSpeed != 0)
            {
                float step = EmitterClock.InheritedStep(
                    ref p.Hold, ref p.Held, dt);
                if (step > 0)
                {
                    // The per-frame decay is reused when the clock step equals dt, which avoids
                    // recomputing it.
                    float stepDecay = step == dt
                        ? decay : EmitterClock.InheritedDecay(step);
                    p.Position += p.InheritedDirection *
                        (p.InheritedSpeed * (1 - stepDecay));
                    p.InheritedSpeed *= stepDecay;
                }
            }

            // Gravity changes velocity after the position update, so it shows in position from the
            // next frame on.
            p.Velocity.Z -= dt * mass * EmitterMotion.Gravity;

            // The sweep runs from CastStart, so a hit found during the whole frame's movement
            // freezes the particle on the surface.
            if (EmitterMotion.Collide(
                ref p.Position, ref p.Velocity, p.CastStart,
                collisionRadius, collider, out normal))
            {
                Stick(p, normal);
                if (_chunk)
                    p.Position += EmitterChunks.StuckLift(
                        normal, Value(144));
            }

            // CastStart was recorded before the shift was added, so the shift is added back here
            // to keep the tail in the current frame's space.
            if (streaks && p.HasTail)
                if (EmitterStreak.TailAfterMove(
                        p.CastStart + shift,
                        p.Position, dt, streakLength) is { } tail)
                    p.Tail = GodotVector(tail);
        }
        // This runs once per frame whenever a collider is still in use, including the
        // point-to-point and wind cases where Narrow was not called.
        if (collider is not null)
            collider.Widen();
    }

    /// <summary>
    /// Fixes a particle to a surface. From then on Move and NarrowCollision skip it, and Draw
    /// orients its quad from the normal stored as BirthZ/Direction.
    /// </summary>
    private static void Stick(Particle p, Vector3 normal)
    {
        p.Stuck = true;
        p.BirthX = EmitterQuad.StuckX(normal);
        p.BirthZ = normal;
        p.Direction = normal;
    }

    /// <summary>Return the narrow-phase enabler.</summary>
    private bool NarrowCollision(
        IParticleCollider collider, float dt, float mass)
    {
        // The extremes start inverted so that the first moving particle defines the box.
        Vector3 minimum = new(float.MaxValue);
        Vector3 maximum = new(float.MinValue);
        float speed = 0;
        float inheritedReach = 0;
        bool hasMotion = false;
        for (int i = 0; i < _particles.Count; i++)
        {
            Particle p = _particles[i];
            if (p.Stuck)
                continue;
            hasMotion = true;
            minimum = Vector3.Min(minimum, Vector3.Min(p.Position,
                p.CastStart));
            maximum = Vector3.Max(maximum, Vector3.Max(p.Position,
                p.CastStart));
            // speed holds the largest squared length, so only one square root is taken below.
            speed = Math.Max(speed, p.Velocity.LengthSquared());
            inheritedReach = Math.Max(inheritedReach, MathF.Abs(p.InheritedSpeed));
        }
        // When every particle is stuck there is nothing to sweep, and Move drops the collider.
        if (!hasMotion)
            return false;

        // Padding covers one frame of the fastest particle, the largest inherited step and one
        // frame of gravity drop, with a small constant so a box with no motion still has size.
        // Example: speed 10, dt 0.1, mass 1, no inherited step gives 1 + 0.0981 + 0.01, about 1.108.
        float slack = MathF.Sqrt(speed) * dt + inheritedReach +
            MathF.Abs(mass) * EmitterMotion.Gravity * dt * dt + 0.01f;
        Vector3 pad = new(slack);
        // The box covers both CastStart and Position, so it spans each particle's whole move this
        // frame.
        collider.Narrow(minimum - pad, maximum + pad);
        return true;
    }

    /// <summary>
    /// Returns a zero shift when neither bit in mask 1280 is set or the node is outside the tree.
    /// When bit 256 is set and the owner is valid, the owner's position replaces the emitter origin
    /// as the model point. Both points are saved for RefreshAnchor.
    /// </summary>
    private Vector3 InheritShift()
    {
        // The flag is cleared here before a later Move may set it again.
        _thresholdReturn = false;
        uint flags = _emitter.Flags;
        if ((flags & 1280u) == 0 ||
            !IsInsideTree())
            return Vector3.Zero;
        Godot.Vector3 ownerSpace = _global.Origin;
        Vector3 model = Game((flags & 256u) != 0 &&
                _owner is not null && GodotObject.IsInstanceValid(_owner)
            ? _owner.GlobalPosition : ownerSpace);
        Vector3 emitter = Game(ownerSpace);
        _anchorModel = model;
        _anchorEmitter = emitter;
        return _anchor.Shift(model, emitter, flags);
    }

    /// <summary>
    /// Stores the points captured by InheritShift only when an anchor exists and Refreshes allows
    /// it. Refreshes takes the point-to-point mode, target presence and the _thresholdReturn flag
    /// set by Move.
    /// </summary>
    private void RefreshAnchor()
    {
        if (_anchor.IsSet && EmitterAnchor.Refreshes(
            _p2p, _bezier, Target is not null, _thresholdReturn))
            _anchor.Store(_anchorModel, _anchorEmitter);
    }

    /// <summary>
    /// Reads column 0 of a key, and 0 when the key has no value.
    /// </summary>
    private float Value(uint id) => _keys.Value(id, 0, 0);

    private float ValueOr(uint id, float fallback) =>
        _keys.Value(id, 0, fallback);

    /// <summary>
    /// Curves are cached only while the keys are not animating. Animating keys rebuild them on
    /// every call. The fade is applied to a copy, so the cache stays unfaded and FadeAlpha can
    /// change without a rebuild.
    /// </summary>
    private LifeCurves Curves()
    {
        if (!_curvesValid)
        {
            LifeCurves curves = CurvesNow();
            _curves = curves;
            _curvesValid = !_keys.Animating;
            if (!_curvesValid)
            {
                if (FadeAlpha != 1)
                    curves = curves with { Fade = FadeAlpha };
                return curves;
            }
        }
        if (FadeAlpha != 1)
        {
            return _curves with { Fade = FadeAlpha };
        }
        return _curves;
    }

    /// <summary>
    /// The last three entries fall back to 255 when their keys are missing, not to 0.
    /// </summary>
    private LifeCurves CurvesNow() => new(
        new Godot.Vector3(
            Value(144),
            Value(232),
            Value(148)),
        new Godot.Vector3(
            Value(152),
            Value(236),
            Value(156)),
        new Godot.Vector3(
            Value(84),
            Value(216),
            Value(80)),
        GameSpace.N(ColorValue(392)),
        GameSpace.N(ColorValue(284)),
        GameSpace.N(ColorValue(380)),
        ValueOr(220, 255),
        ValueOr(224, 255),
        ValueOr(228, 255));

    /// <summary>
    /// A key with fewer than three columns yields white (One) instead of a partial color.
    /// </summary>
    private Godot.Vector3 ColorValue(uint id) =>
        _keys.Columns(id) < 3
        ? Godot.Vector3.One
        : new Godot.Vector3(
            _keys.Value(id, 0, 0), _keys.Value(id, 1, 0), _keys.Value(id, 2, 0));

    /// <summary>
    /// An explosion fires only on a rising edge. _detonated is cleared on each call and the latch
    /// keeps the previous value. For example, setting _detonated on two frames in a row spawns
    /// once, and another burst needs a frame without it in between.
    /// </summary>
    private void Spawn(float dt, in EmitterNode.Frame frame)
    {
        if (_explosion)
        {
            if (_detonated && !_detonateLatch)
            {
                SpawnParticles((int)Value(88),
                               in frame, dt);
                // A blast also pushes the wind field, but only for colliding emitters with a
                // nonzero radius.
                if (_emitter.BlastRadius != 0 && _collides)
                    Wind?.AddSource(frame.Origin, _emitter.BlastRadius,
                                    _emitter.BlastLength, 1);
            }
            _detonateLatch = _detonated;
            _detonated = false;
            return;
        }
        if (!_fountain)
            return;

        float birthRate = Value(88);
        // A nonzero SpawnType switches to births driven by distance travelled instead of by time.
        if (_emitter.SpawnType != 0)
        {
            SpawnByDistance(birthRate, in frame, dt);
            return;
        }

        // The birth accumulator turns the rate and dt into a whole count and keeps the fractional
        // remainder for later frames.
        int count = _birth.Advance(dt, birthRate,
            (int)MathF.Round(Value(240)), _random);
        SpawnParticles(count, in frame, dt);
    }

    /// <summary>
    /// Turns the placements produced by _distance into particles, capped at MaxParticles. A sized
    /// emitter spawns at each placement's Origin. A flat emitter uses Start for the very first
    /// particle and Position after that.
    /// </summary>
    private void SpawnByDistance(
        float birthRate, in EmitterNode.Frame frame, float dt)
    {
        Vector3 lastPart = EmitterMotion.PreviousPosition(
            Vector3.Zero, _shift, _emitter.Flags);
        _distance.Advance(dt, frame.Origin, lastPart, birthRate,
            _placements, MaxParticles);
        if (_placements.Count == 0)
            return;

        SpawnSettings spawn = SpawnSettingsNow();
        bool flatEmitter = spawn.XSize == 0 && spawn.YSize == 0;
        for (int i = 0; i < _placements.Count &&
                 _particles.Count < MaxParticles; i++)
        {
            DistancePlacement place = _placements[i];
            Vector3 at = !flatEmitter ? place.Origin
                : _particles.Count == 0 ? place.Start : place.Position;
            SpawnOne(in frame, at, dt, in spawn);
        }
    }

    /// <summary>
    /// Rand returns 0 to 32767, and Coin is true half the time.
    /// </summary>
    private int Rand() => _random.Next(32768);
    private bool Coin() => _random.Next(2) == 0;

    private void SpawnParticles(
        int count, in EmitterNode.Frame frame, float dt)
    {
        if (count <= 0)
            return;

        SpawnSettings spawn = SpawnSettingsNow();
        for (int i = 0; i < count && _particles.Count < MaxParticles; i++)
            SpawnOne(in frame, frame.Origin, dt, in spawn);
    }

    /// <summary>
    /// The camera origin is needed only for dead-space spawning, so it is looked up only then.
    /// </summary>
    private SpawnSettings SpawnSettingsNow() => new(
        Value(172), Value(176),
        Value(160), Value(168),
        Value(140), Value(120),
        Value(112), Value(108),
        _emitter.DeadSpace != 0 && IsInsideTree()
        ? CameraAxes().Origin : Vector3.Zero);

    /// <summary>
    /// Reused particles keep all their old state, so every field below is reset. Offsets use
    /// frame.Scale only for newly created particles. Chunk emitters instead record the scale in
    /// ChunkScale and spawn with unit offset scale.
    /// </summary>
    private void SpawnOne(in EmitterNode.Frame frame, Vector3 origin,
                          float dt, in EmitterNode.SpawnSettings s)
    {
        EmitterAxes axes = frame.Axes;
        bool reused = _free.Count > 0;
        Particle p = reused ? _free.Pop() : new Particle();
        float scale = reused ? 1 : frame.Scale;
        if (_chunk)
        {
            p.ChunkScale = EmitterChunks.ModelScale(reused, frame.Scale);
            p.WantsChunk = true;
            scale = 1;
        }
        // When both sizes are zero, the particle spawns exactly at the origin and no random
        // numbers are consumed.
        float x = s.XSize == 0 && s.YSize == 0
                  ? 0 : EmitterMotion.SpawnOffset(
                        s.XSize, scale, Rand(), Rand(), Coin());
        float y = s.XSize == 0 && s.YSize == 0
                  ? 0 : EmitterMotion.SpawnOffset(
                        s.YSize, scale, Rand(), Rand(), Coin());
        Vector3 spawn = origin + axes.X * x + axes.Y * y;

        // Inherited state is cleared first, so particles born without it carry no leftover drift.
        p.InheritedSpeed = 0;
        p.InheritedDirection = Vector3.Zero;
        p.Hold = p.Held = 0;
        if (_inheritVelocity && _hasLastAxes)
        {
            // The previous origin gets the same shift treatment as the current one, so the
            // difference is emitter motion only.
            EmitterAxes previousAxes = _lastAxes with
            {
                Origin = EmitterMotion.PreviousPosition(
                    _lastAxes.Origin, _shift, _emitter.Flags)
            };
            Vector3 inherited = EmitterMotion.InheritedVelocity(
                axes.Origin, previousAxes.Origin,
                axes.Z, previousAxes.Z, spawn, dt);
            float speed = inherited.Length();
            // A zero speed leaves the direction at zero instead of dividing by zero.
            if (speed > 0)
            {
                p.InheritedSpeed = speed;
                p.InheritedDirection = inherited / speed;
            }

            if (speed > 0 && EmitterP2P.HoldsNewborn(_emitter.Flags))
                p.Hold = EmitterClock.UntilNextFrame(_birth.Remainder);
        }

        EmitterAxes born = axes;
        // Zero spread keeps the emitter axes, which also skips the dead-space adjustment.
        if (s.Spread != 0)
        {
            born = EmitterMotion.BirthAxes(ref axes,
                EmitterMotion.ConeTilt(s.Spread, Rand()),
                EmitterMotion.ConeTurn(Rand()));
            if (_emitter.DeadSpace != 0)
                born = EmitterMotion.DeadSpace(
                    ref born, spawn - s.Camera, _emitter.DeadSpace);
        }
        p.Position = spawn;
        p.Velocity = born.Z * EmitterMotion.Speed(
            s.Velocity, s.RandomVelocity, Rand(), Coin());
        p.BirthX = born.X;
        p.BirthZ = born.Z;
        p.Direction = born.Z;
        p.Age = 0;
        p.Life = s.Life;
        p.Rotation = 0;
        p.Stuck = false;
        p.Frame = EmitterFrames.Start(
            s.FrameStart, s.FrameEnd, _emitter.Flags, Rand());
        p.FrameTime = 0;
        p.LastStepAge = 0;
        p.HazeFloor = float.NaN;
        p.HasTail = true;
        // The tail starts at the spawn point, so the first streak grows from the birth position.
        p.Tail = p.LastHead = GodotVector(spawn);
        _particles.Add(p);
    }

    /// <summary>
    /// Caches the camera axes per viewport and process frame. Without a camera it returns identity
    /// axes. ReportDrawn reuses _cameraTransform, which is refreshed here.
    /// </summary>
    private EmitterAxes CameraAxes()
    {
        Viewport viewport = GetViewport();
        ulong frame = Engine.GetProcessFrames();
        if (viewport != _cameraViewport || frame != _cameraFrame)
        {
            Camera3D? camera = viewport.GetCamera3D();
            _cameraViewport = viewport;
            _cameraFrame = frame;
            _cameraTransform = camera?.GlobalTransform ?? Transform3D.Identity;
            _cameraAxes = camera is null
                ? EmitterAxes.Identity : Axes(_cameraTransform);
        }
        return _cameraAxes;
    }

    /// <summary>
    /// step false redraws without advancing animation frames.
    /// </summary>
    private void Draw(bool step = true)
    {
        MultiMesh multiMesh = Multimesh!;
        int total = Math.Min(_particles.Count, MaxParticles);
        // The visible count is set before the early return, so an empty emitter, or one outside
        // the tree, shows no stale instances.
        multiMesh.VisibleInstanceCount = total;

        float cycles = Value(104);
        int gridX = Math.Max(1, _emitter.XGrid);
        int gridY = Math.Max(1, _emitter.YGrid);
        float frameRate = Value(112);
        float frameStart = Value(108);
        uint flags = _emitter.Flags;
        bool haze = BeginHazeDraw();
        _hazeWaterParticles = 0;
        if (total == 0 || !IsInsideTree())
            return;

        LifeCurves curves = Curves();
        Transform3D global = _global;
        StreakView streak = _motionBlur
            ? StreakFrame(global) : default;
        // Both branches invert the node's global transform, so instances are written in the node's
        // local space.
        Transform3D worldToModel = _motionBlur
            ? streak.Inverse : global.AffineInverse();
        EmitterAxes activeCamera = _motionBlur
            ? default : CameraAxes();
        EmitterAxes camera = activeCamera;
        EmitterAxes modelAxes = Axes(global);
        EmitterAxes quad = EmitterQuad.Base(_render, ref camera, ref modelAxes);

        // The length of the X basis column is used as the scale for every axis.
        float globalScale = global.Basis.Column0.Length();
        float xScale = 0, yScale = 0, xStuck = 0, yStuck = 0;
        if (_splat)
        {
            xScale = Value(144);
            xStuck = Value(148);
            yScale = Value(152);
            yStuck = Value(156);
        }
        Vector3 right = default, up = default;
        for (int index = 0; index < total; index++)
        {
            Particle p = _particles[index];
            int slot = EmitterQuad.DrawSlot(_render, index, total);
            if (step)
                EmitterFrames.StepTicks(
                    _frameTicks, (float)_frameClock,
                    ref p.Frame, ref p.FrameTime, ref p.LastStepAge,
                    ref p.Age, p.Life,
                    cycles, frameRate, frameStart, flags, _random);

            float fraction = EmitterLife.Fraction(p.Age, p.Life);
            float size = curves.Size(fraction);
            float sizeY = curves.SizeY(size, fraction);

            float tailFade = 0;
            if (_motionBlur)
            {
                multiMesh.SetInstanceTransform(slot,
                    Streak(p, size, sizeY, in streak, out float fade));
                // The fade is stored inverted in the custom data's third channel.
                tailFade = 1 - fade;
            }
            else
            {
                if (_splat)
                {
                    // Splat particles use fixed sizes chosen by their stuck state instead of the
                    // life curve. A zero Y size makes the quad square.
                    size = p.Stuck ? xStuck : xScale;
                    float y = p.Stuck ? yStuck : yScale;
                    sizeY = y != 0 ? y : size;
                }
                EmitterQuad.Axes(
                    _render, ref quad, p.Rotation, p.Stuck,
                    p.BirthX, p.BirthZ, p.Direction, _splat, camera.Y.Z,
                    out right, out up);
                if (_groundMark)
                    LayOnGround(p.Position, right, up, size * globalScale,
                        sizeY * globalScale);
                Godot.Vector3 modelX = GodotVector(right) * (size * globalScale);
                Godot.Vector3 modelY = GodotVector(up) * (sizeY * globalScale);
                Godot.Vector3 sortOrigin = GodotVector(p.Position);
                if (haze) HazeSample(p, globalScale);
                Godot.Vector3 modelZ;
                if (haze && p.HazeWater)
                {
                    modelZ = HazePlaneColumn(p, sortOrigin);
                    _hazeWaterParticles++;
                }
                else
                {
                    modelZ = modelX.Cross(modelY);
                    // A zero-sized quad gives a zero cross product, so Up is used to keep the
                    // basis valid.
                    modelZ = modelZ.LengthSquared() > 1e-20f
                        ? modelZ.Normalized() : Godot.Vector3.Up;
                }
                Transform3D model = new(new Basis(modelX, modelY, modelZ),
                    sortOrigin);
                multiMesh.SetInstanceTransform(slot, worldToModel * model);
            }

            multiMesh.SetInstanceColor(slot, curves.Color(fraction));
            (float frameX, float frameY) = EmitterFrames.Cell(p.Frame, gridX, gridY);
            // Without haze the custom data carries the frame cell in x and y, the tail fade in z,
            // and 0 in w.
            multiMesh.SetInstanceCustomData(slot,
                haze ? HazeData(p, frameX, frameY)
                     : new Color(frameX, frameY, tailFade, 0));
        }
    }

    /// <summary>
    /// Without a camera, world Right and Up stand in for the camera axes.
    /// </summary>
    private StreakView StreakFrame(in Transform3D global)
    {
        Camera3D? camera = GetViewport().GetCamera3D();
        return new StreakView(global.AffineInverse(),
            camera?.GlobalBasis.X ?? Godot.Vector3.Right,
            camera?.GlobalBasis.Y ?? Godot.Vector3.Up,
            global.Basis.Column0.Length());
    }

    /// <summary>
    /// Builds a quad from tail to head, oriented by the segment projected onto the view's Right/Up
    /// plane. If head minus tail is (3,4,0), Right is X and Up is Y, then across is 3, vertical is
    /// 4 and magnitude is 5. That gives tildeX (0.6,0.8,0) along the streak and tildeY (0.8,-0.6,0)
    /// across it. It sets the tail on a particle that has none.
    /// </summary>
    private static Transform3D Streak(
        Particle p, float size, float sizeY, in StreakView view,
        out float tailFade)
    {
        Godot.Vector3 head = GodotVector(p.Position);
        if (!p.HasTail) { p.Tail = head; p.HasTail = true; }
        Godot.Vector3 tail = p.Tail;
        p.LastHead = head;

        Godot.Vector3 toCamera = view.Right;
        Godot.Vector3 aside = view.Up;
        Godot.Vector3 segment = head - tail;
        float across = segment.Dot(toCamera);
        float vertical = segment.Dot(aside);
        float magnitude = MathF.Sqrt(across * across + vertical * vertical);
        Godot.Vector3 tildeX = aside;
        Godot.Vector3 tildeY = toCamera;
        // Below 1e-5 the projected segment has no usable direction, so the default axes are kept.
        if (magnitude > 1e-5f)
        {
            tildeX = toCamera * (across / magnitude) +
                     aside * (vertical / magnitude);
            tildeY = toCamera * (vertical / magnitude) -
                     aside * (across / magnitude);
        }
        tailFade = EmitterStreak.TailFade(size, across, vertical);
        float endReach = EmitterStreak.EndReach(sizeY, view.Scale);
        float width = size * view.Scale;
        // The quad is centered at the segment midpoint. Its Y axis spans the segment plus end caps
        // on both sides, and its X axis spans twice the scaled width.
        Transform3D model = new(
            new Basis(
                tildeY * (2 * width),
                (head - tail) + tildeX * (2 * endReach),
                tildeY.Cross(tildeX).Normalized()),
            (head + tail) / 2);
        return view.Inverse * model;
    }

    /// <summary>
    /// Only nodes with their own material join the frame's culling pass. Each call takes the next
    /// slot in the shared static arrays.
    /// </summary>
    private void ReportDrawn(int particles)
    {
        if (_ownMaterial is null)
            return;
        if (_maskOnly) ReportMask();
        if (!_resolverHooked)
        {
            RenderingServer.FramePreDraw += ResolveCulling;
            _resolverHooked = true;
        }
        int count = DrawnThisFrame.Count;
        // All six arrays double together, so one index keeps addressing the same emitter in each.
        if (count == _entries.Length)
        {
            Array.Resize(ref _entries, count * 2);
            Array.Resize(ref _order, count * 2);
            Array.Resize(ref _sortScratch, count * 2);
            Array.Resize(ref _twoSided, count * 2);
            Array.Resize(ref _nodeDepth, count * 2);
            Array.Resize(ref _ownerDepth, count * 2);
        }
        Godot.Vector3 owner = _owner is not null && GodotObject.IsInstanceValid(_owner)
            ? _owner.GlobalPosition : _global.Origin;
        EmitterAxes camera = CameraAxes();
        Vector3 mainCamera = camera.Origin;
        // The shared camera position used by lighting is recorded only by colliding emitters.
        if (_collides)
            _mainCamera = mainCamera;
        // Depths are measured along the camera's forward direction (-Z), so a larger value means
        // farther in front.
        Godot.Vector3 cameraBack = -_cameraTransform.Basis.Z;
        _nodeDepth[count] = (_global.Origin -
            _cameraTransform.Origin).Dot(cameraBack);
        _ownerDepth[count] = (owner -
            _cameraTransform.Origin).Dot(cameraBack);
        _entries[count] = new EmitterDrawEntry
        {
            Scene = _sceneId, Owner = _ownerId, Id = _instanceId,
            RenderOrder = _emitter.RenderOrder, Lighten = _lighten,
            Distance = GodotVector(mainCamera).DistanceTo(owner),
            Mode = _render, TwoSidedTexture = _emitter.TwoSided,
            HasParticles = particles > 0, Chunk = _chunk,
        };
        DrawnThisFrame.Add(this);
    }

    /// <summary>
    /// Sorts this frame's drawn emitters, resolves two-sided textures, applies draw order, updates
    /// lighting, then sets lit state and material per node. Properties are written only when they
    /// change. An empty frame just zeroes the statistics.
    /// </summary>
    private static void ResolveCulling()
    {
        int count = DrawnThisFrame.Count;
        if (count == 0)
        {
            LitDrawn = 0;
            HazeVolume.Drawn = 0;
            HazeVolume.OverWater = 0;
            return;
        }

        using Pelbenia.Core.Diagnostics.Profiler.ScopeHandle scope = Pelbenia.Core.Diagnostics.Profiler.Scope("EmitterCulling");
        // The order starts as identity so that Sort can permute indices instead of entries.
        for (int i = 0; i < count; i++)
            _order[i] = i;
        EmitterCulling.Sort(_entries.AsSpan(0, count),
                            _order.AsSpan(0, count),
                            _sortScratch.AsSpan(0, count));
        EmitterCulling.Resolve(_entries.AsSpan(0, count),
                               _order.AsSpan(0, count),
                               _twoSided.AsSpan(0, count));
        ApplyDrawOrder(count);
        EmitterLighting.Update(_mainCamera);
        int lit = 0;
        int haze = 0;
        int hazeWater = 0;
        for (int i = 0; i < count; i++)
        {
            EmitterNode node = DrawnThisFrame[i];
            // A node freed since ReportDrawn is skipped but still counts toward the array
            // positions.
            if (!GodotObject.IsInstanceValid(node) ||
                node._ownMaterial is null)
                continue;
            bool wantsLit = node.WantsLit;
            if (wantsLit != node._litApplied)
                node.ApplyLit(wantsLit);
            if (node._litApplied)
                lit++;
            // Haze material takes precedence. Otherwise the two-sided result from Resolve picks
            // between the two materials.
            ShaderMaterial material = node._hazeDrawn
                ? node.HazeMaterial(node._litApplied)
                : _twoSided[i] ? node._twoSidedMaterial : node._ownMaterial;
            if (node._hazeDrawn)
            {
                haze++;
                hazeWater += node._hazeWaterParticles;
            }
            if (node._appliedMaterial != material)
            {
                node.MaterialOverride = material;
                node._appliedMaterial = material;
            }
        }
        LitDrawn = lit;
        HazeVolume.Drawn = haze;
        HazeVolume.OverWater = hazeWater;
        DrawnThisFrame.Clear();
    }

    /// <summary>
    /// Walks emitters in sorted order and forces depths within a scene to fall by at least
    /// OrderStep. For example, two owners both at depth 10 get 10 and 10 minus OrderStep. The
    /// node's SortingOffset then bridges its own depth to that value.
    /// </summary>
    private static void ApplyDrawOrder(int count)
    {
        float previous = float.PositiveInfinity;
        ulong scene = 0;
        for (int position = 0; position < count; position++)
        {
            int index = _order[position];
            // Each new scene restarts the depth chain, so scenes do not push each other back.
            if (position == 0 || _entries[index].Scene != scene)
            {
                previous = float.PositiveInfinity;
                scene = _entries[index].Scene;
            }
            float depth = Math.Min(_ownerDepth[index],
                previous - OrderStep);
            previous = depth;
            if (DrawnThisFrame[index] is { } node &&
                GodotObject.IsInstanceValid(node))
            {
                float offset = _nodeDepth[index] - depth;
                // Small changes are ignored so that jitter below 0.00025 does not rewrite
                // SortingOffset every frame.
                if (Math.Abs(node._sortingOffset - offset) > 0.00025f)
                {
                    node.SortingOffset = offset;
                    node._sortingOffset = offset;
                }
            }
        }
    }

    public static GroundSurface Ground { get; set; }
}
