using Godot;
using Pelbenia.Core.Formats.Mdl;
using Pelbenia.Core.Scene;

namespace Pelbenia.Game.Rendering;

public partial class EmitterNode : MultiMeshInstance3D
{
    /// <summary>
    /// The collision-rule quad: the camera-facing quad cut into the clipped polygon the mark rests on, built from
    /// Ground. When no mark can be built the mesh is left as it was.
    /// </summary>
    private void LayOnGround(System.Numerics.Vector3 centre, System.Numerics.Vector3 right,
        System.Numerics.Vector3 up, float width, float height)
    {
        // This is cleared before the build attempt, so a failed build leaves the flag off even
        // though the previous mesh stays in place.
        _groundMark = false;
        // A mark is built only for a colliding emitter that has a Ground relation. When
        // GroundMark.Build returns null, nothing below runs.
        if (_collides && Ground is { } relation && GroundMark.Build(relation, centre, right, up, width, height)
                is { } mark)
        {
            var vertices = new Vector3[mark.Vertices.Length];
            var uvs = new Vector2[mark.Vertices.Length];
            var normals = new Vector3[mark.Vertices.Length];
            for (var i = 0; i < vertices.Length; i++)
            {
                var v = mark.Vertices[i];
                vertices[i] = new Vector3(v.X, v.Y, v.Z);                 // quad plane already game space
                // The quad plane runs from -0.5 to 0.5 on each axis, so adding 0.5 to X maps it to
                // 0..1. V is flipped so that the top edge is 0, as in a texture sheet: a vertex at
                // (0.25, 0.5) gets UV (0.75, 0).
                uvs[i] = new Vector2(v.X + .5f, .5f - v.Y);
                normals[i] = Vector3.Back;
            }
            var indices = new int[mark.Indices.Length];
            for (var i = 0; i < indices.Length; i += 3)
                (indices[i], indices[i + 1], indices[i + 2]) = (mark.Indices[i], mark.Indices[i + 2], mark.Indices[i + 1]);
            using var arrays = new Godot.Collections.Array();
            arrays.Resize((int)Mesh.ArrayType.Max);
            arrays[(int)Mesh.ArrayType.Vertex] = vertices;
            arrays[(int)Mesh.ArrayType.Normal] = normals;
            arrays[(int)Mesh.ArrayType.TexUV] = uvs;
            arrays[(int)Mesh.ArrayType.Index] = indices;
            var mesh = new ArrayMesh();
            mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arrays);
            Multimesh.Mesh = mesh;
            _groundMark = true;
        }
    }

    // === collision-rule group haze ===================================================================================

    /// <summary>Only a collision emitter under a Rooms node joins the haze pool; one inside a region object stays
    /// out.</summary>
    private void ReadyHaze()
    {
        _hazeEligible = false;
        if (!_hazeRule || !_collides || _texture == null || _materials == null) return;
        // The walk goes up through the ancestors. The first region_object or Rooms node that is
        // met decides the result, so a region object nested inside Rooms still excludes the
        // emitter.
        for (var node = GetParent(); node != null; node = node.GetParent())
        {
            if (node.HasMeta("region_object")) return;
            if (node.Name == (StringName)"Rooms")
            {
                _hazeEligible = true;
                break;
            }
        }
        if (_hazeEligible) JoinHaze();
    }

    private void JoinHaze()
    {
        // The guard keeps Members counting each emitter at most once, however many times join or
        // leave is called.
        if (_hazeCounted) return;
        _hazeCounted = true;
        HazeVolume.Members++;
    }

    private void LeaveHaze()
    {
        if (!_hazeCounted) return;
        _hazeCounted = false;
        HazeVolume.Members--;
    }

    /// <summary>The draw-time gate: switches between the haze material with a widened cull margin and the
    /// emitter's own material with no margin. A mask-only emitter keeps its own draw.</summary>
    private bool BeginHazeDraw()
    {
        var hazed = _hazeEligible && HazeVolume.Enabled && !_maskOnly;
        // The materials and the margin are touched only when the haze state changes, not on every
        // draw.
        if (hazed == _hazeDrawn) return hazed;
        _hazeDrawn = hazed;
        if (hazed)
        {
            var size = HazeLargestSize();
            var scale = _global.Basis.Column0;
            // The margin grows with the largest particle size, the node's X scale and the haze
            // margin factor, plus the floor reach, so spread haze is not culled early.
            ExtraCullMargin = (float)(size * scale.Length() * HazeVolume.CullMargin) + HazeFloorReach;
            MaterialOverride = _appliedMaterial = HazeMaterial(_litApplied);
        }
        else
        {
            ExtraCullMargin = 0f;
            MaterialOverride = _appliedMaterial = _ownMaterial;
        }
        return hazed;
    }

    /// <summary>The quad's largest particle size over life.</summary>
    private float HazeLargestSize() =>
        Math.Max(Value(144u), Math.Max(Value(232u), Value(148u)));

    /// <summary>Lit or plain haze material, built on first use.</summary>
    private ShaderMaterial HazeMaterial(bool lit) => lit
        ? _hazeLit ??= Material(_materials, _texture, _emitter, true, false, false, true, true)
        : _hazePlain ??= Material(_materials, _texture, _emitter, true, false, false, false, true);

    /// <summary>Stamps one particle's haze sample: the floor under its position, an optional water plane, and the
    /// seed stripe. A stamped particle keeps its sample.</summary>
    private void HazeSample(Particle p, float scale)
    {
        // The floor is NaN until a sample has been stamped. After that, a particle never casts
        // again, whatever way it moves.
        if (!float.IsNaN(p.HazeFloor)) return;
        var want = FloorUnder(p.Position);
        var floorRadius = 0.5f * HazeLargestSize() * 1f * scale * HazeVolume.Get("radius");
        var span = floorRadius * HazeVolume.Flat;
        p.HazeWater = false;
        var floor = want;
        // The search reaches at least HazeFloorReach, even for tiny quads or a zero Flat factor.
        var reach = Math.Max(span, HazeFloorReach);
        var over = Math.Max(span + HazeFloorReach, HazeWaterOver);
        if (HazeWaterSurfaces.Find(p.Position, floorRadius, reach, over, out var plane))
        {
            p.HazeWater = true;
            p.HazeWaterX = plane.X;
            p.HazeWaterZ = plane.Z;
            p.HazeWaterY = plane.Height;
            p.HazeSlopeX = plane.SlopeX;
            p.HazeSlopeZ = plane.SlopeZ;
            // The floor that is higher at the particle wins.
            floor = Math.Max(want, HazeWaterAt(p, p.Position.X, -p.Position.Y));
        }
        p.HazeFloor = floor;
        // The seeds cycle through 0..63 in stamp order. The mask keeps the value inside the band
        // that HazeData scales by 1024.
        p.HazeSeed = _hazeSeedNext++ & 63;
    }

    /// <summary>The water plane's height at a position: the centre height plus the slopes times the
    /// displacement.</summary>
    private static float HazeWaterAt(Particle p, float x, float z) =>
        p.HazeWaterY + p.HazeSlopeX * (x - p.HazeWaterX) + p.HazeSlopeZ * (z - p.HazeWaterZ);

    /// <summary>The plane as a column: slope X, height at the centre, slope Z.</summary>
    private static Vector3 HazePlaneColumn(Particle p, Vector3 centre) =>
        new(p.HazeSlopeX, HazeWaterAt(p, centre.X, centre.Z), p.HazeSlopeZ);

    /// <summary>One group data column: the cell's sheet coordinates, the floor (HazeNoFloor when none settled),
    /// and the seeded age, negated for water.</summary>
    private static Color HazeData(Particle p, float cellU, float cellV)
    {
        // The modulo keeps the age below 1000, so the age cannot spill into the seed band that is
        // scaled by 1024. For example, an age of 2500.5 becomes 500.5.
        var age = p.Age > 0f ? p.Age % 1000f : 0f;          // Age may run a tick past Life at spawn: never negative
        // The seed is limited to 0..63, so banded is seed*1024 plus age. The shader can split the
        // two parts apart again. Seed 3 with age 10 gives 3082.
        var banded = p.HazeSeed * 1024f + age;
        return new(cellU, cellV,
            float.IsNaN(p.HazeFloor) ? HazeNoFloor : p.HazeFloor,
            p.HazeWater ? -1f - banded : banded);
    }

    /// <summary>The floor under a position: a downward cast hit whose surface faces up past 0.5, else
    /// HazeNoFloor.</summary>
    private static float FloorUnder(System.Numerics.Vector3 at)
    {
        if (Collision is not { } collider) return HazeNoFloor;
        // In game space Z is up. The cast runs from HazeFloorReach above to HazeFloorReach below,
        // so it only finds floors within that band.
        var above = at + new System.Numerics.Vector3(0, 0, HazeFloorReach);
        var below = at - new System.Numerics.Vector3(0, 0, HazeFloorReach);
        // A miss, or a surface steeper than 60 degrees (normal.Z < 0.5), counts as no floor.
        if (!collider.Cast(above, below, out var fraction, out var normal) || normal.Z < .5f) return HazeNoFloor;
        // The hit height is interpolated along the cast. With fraction 0.25 over a span from +R to
        // -R, this gives at.Z + R/2.
        return above.Z + (below.Z - above.Z) * fraction;
    }

    // === lightning ===================================================================================================

    /// <summary>The valid reference this emitter tracks, or null.</summary>
    public Node3D Target
    {
        get
        {
            // This returns null once the target is freed or has left the tree, even while _target
            // still holds a reference to it.
            if (_target == null || !GodotObject.IsInstanceValid(_target) || !_target.IsInsideTree()) return null;
            return _target;
        }
    }

    /// <summary>
    /// Finds the reference marker among the parent's children - a Node3D carrying the
    /// <see cref="ReferenceMeta"/> flag.
    /// </summary>
    private void FindTarget()
    {
        // The search runs only while there is no target yet. The first matching sibling wins.
        if (_target != null || GetParent() is not Node3D sibling) return;
        for (int count = sibling.GetChildCount(), i = 0; i < count; i++)
        {
            if (sibling.GetChild(i) is Node3D node && node.HasMeta(ReferenceMeta))
            { _target = node; return; }
        }
    }

    /// <summary>The main bolt is born active; the branches start dormant.</summary>
    private void CreateBolts()
    {
        _bolt = new Bolt { Active = true };
        // Math.Max guards against a negative branch count in the data, which would otherwise throw
        // here.
        _branches = new Bolt[Math.Max(0, _emitter.BranchCount)];
        for (var i = 0; i < _branches.Length; i++) _branches[i] = new Bolt();
    }

    private void ResetBolts()
    {
        _hasShape = false;
        _shapeClock = 0;
        _shapeFrames = 0;
        _bolt.Count = 0;
        foreach (var branch in _branches) branch.Active = false;
        ShowStrip(false);
    }

    private void UpdateLightning(float dt)
    {
        if (Target is not { } target) { ResetBolts(); return; }
        var from = GlobalPosition;
        var to = target.GlobalPosition;
        var length = from.DistanceTo(to);
        // There are at least 2 points, so the bolt always has both endpoints. The point count
        // grows with distance, for example density 0.5 over 10 units gives 7 points.
        var count = Math.Clamp((int)(Value(196u) * length + 2), 2, MaxBoltPoints);
        var direction = length > 1e-5f ? (to - from) / length : Vector3.Up;
        var frames = EmitterClock.Ticks(ref _shapeClock, dt);
        var framesToPass = EmitterClock.FramesToPass(Value(184u));
        var newShape = EmitterClock.Count(ref _shapeFrames, frames, framesToPass);
        // The existing shape is reused only when no reshape is due and the point count is
        // unchanged. A change in count forces a fresh shape.
        if (_hasShape && !newShape && count == _bolt.Count) FollowEnds(from, direction);
        else
        {
            // When the shape is rebuilt only because the point count changed, the reshape counter
            // restarts.
            if (!newShape) _shapeFrames = 0;
            NewShape(from, to, length, count, direction);
            _hasShape = true;
        }
        _lastFrom = from;
        _lastDirection = direction;
    }

    /// <summary>The emitter moved between shapings: every live point turns through the change of facing about the
    /// emitter.</summary>
    private void FollowEnds(Vector3 from, Vector3 direction)
    {
        var dot = _lastDirection.Dot(direction);
        // Near-parallel or opposite directions would give an unstable rotation axis, so those
        // cases use no turn.
        var turn = dot > -.9999f && dot < .99999f ? new Quaternion(_lastDirection, direction) : Quaternion.Identity;
        Follow(_bolt, turn, from);
        foreach (var branch in _branches) if (branch.Active) Follow(branch, turn, from);
    }

    private void Follow(Bolt bolt, Quaternion turn, Vector3 from)
    {
        // Each point is rotated about the old emitter position and then carried over to the new
        // one.
        for (var i = 0; i < bolt.Count; i++) bolt.Points[i] = from + turn * (bolt.Points[i] - _lastFrom);
    }

    /// <summary>The new shaping: the source spread shifts the source along local X/Y and the endpoint offset
    /// shifts the destination along world XYZ; then the main bolt, then the branch count roll and each branch off
    /// the main bolt's points.</summary>
    private void NewShape(Vector3 from, Vector3 to, float length, int count, Vector3 direction)
    {
        var spreadX = Value(172u) / 100f;
        var spreadY = Value(176u) / 100f;
        if (spreadX != 0 || spreadY != 0)
        {
            var basis = GlobalBasis.Orthonormalized();
            from += basis.X * Symmetric(spreadX) + basis.Y * Symmetric(spreadY);
        }
        var endpoint = Value(252u);
        if (endpoint != 0)
        {
            var k = Math.Max(1, (int)(MathF.Abs(endpoint) * 100));
            to += new Vector3(Jitter(k), Jitter(k), Jitter(k));
        }
        var radius = Value(188u);
        Shape(_bolt, from, to, count, radius);
        // Between 0 and BranchCount branches are active, and the number is picked uniformly each
        // time the bolt is reshaped.
        var active = _branches.Length != 0 ? _random.Next(_branches.Length + 1) : 0;
        var branchDistance = Value(196u);
        for (var i = 0; i < _branches.Length; i++)
        {
            var branch = _branches[i];
            branch.Active = i < active;
            if (!branch.Active) continue;
            // A branch starts from an interior point of the main bolt when one exists. Otherwise
            // it starts from the emitter end.
            var branchFrom = _bolt.Points[count > 2 ? _random.Next(1, count - 1) : 0];
            // The size factor is 0.10..0.89. Branches at 0.5 or below fork out into a cone, and
            // larger ones rejoin the bolt's end.
            var sizeFactor = .1f + _random.Next(80) / 100f;
            branch.SizeFactor = sizeFactor;
            Vector3 branchTo;
            if (sizeFactor <= .5f)
            {
                // A cone about the main direction: yaw uniform over a full turn, pitch 0..45 degrees.
                var pitch = Mathf.DegToRad(_random.Next(46));
                var axis = Perpendicular(direction).Rotated(direction, (float)_random.NextDouble() * MathF.PI * 2);
                // The branch length is 0.25..0.99 of half the main bolt's length.
                branchTo = branchFrom + (direction * MathF.Cos(pitch) + axis * MathF.Sin(pitch)) * ((.25f + _random.Next(75) / 100f) * length / 2);
            }
            else branchTo = _bolt.Points[count - 1];
            var branchCount = Math.Clamp((int)(branchFrom.DistanceTo(branchTo) * branchDistance + 2), 2, MaxBoltPoints);
            Shape(branch, branchFrom, branchTo, branchCount, radius);
        }
    }

    /// <summary>The shaper: endpoints fixed; every interior point is offset from the straight line by the
    /// reference axis rotated about the bolt through a random-walk angle, scaled by a falloff toward the ends and a
    /// random 0..99% of the radius, plus a random shift along the bolt.</summary>
    private void Shape(Bolt bolt, Vector3 from, Vector3 to, int count, float radius)
    {
        bolt.Ensure(count);
        bolt.Count = count;
        var span = to - from;
        var length = span.Length();
        var direction = length > 1e-5f ? span / length : Vector3.Up;
        var reference = Perpendicular(direction);
        var jaggedness = (int)Value(200u);
        var branchDistance = length / count / 2 * Value(192u);
        var angle = _random.Next(360);
        bolt.Points[0] = from;
        bolt.Points[count - 1] = to;
        for (var i = 1; i < count - 1; i++)
        {
            if (jaggedness > 0)
            {
                var step = _random.Next(jaggedness);
                // A step backward is written as 360 - step so the angle stays non-negative for the
                // % 360 below.
                angle += _random.Next(2) == 0 ? step : 360 - step;
            }
            // The falloff peaks at the middle of the bolt. With 5 points, i=2 gives 2*0.4 = 0.8,
            // and the endpoints themselves are never moved.
            var fraction = (float)i / count;
            var falloff = 2 * Math.Min(fraction, 1 - fraction);
            var point = from + span * ((float)i / (count - 1));
            point += reference.Rotated(direction, Mathf.DegToRad(angle % 360)) * (falloff * radius * _random.Next(100) / 100);
            if (branchDistance != 0) point += direction * Symmetric(branchDistance);
            bolt.Points[i] = point;
        }
    }

    /// <summary>A unit vector perpendicular to [unit]; when |unit.Y| >= 0.9 X is crossed instead of Y.</summary>
    private static Vector3 Perpendicular(Vector3 unit) =>
        unit.Cross(Mathf.Abs(unit.Y) < .9f ? Vector3.Up : Vector3.Right).Normalized();

    /// <summary>A uniform value in [-extent, extent).</summary>
    private float Symmetric(float extent) => ((float)_random.NextDouble() * 2 - 1) * extent;

    /// <summary>
    /// The result is in steps of 0.01 with a random sign. k = 100*|offset| keeps the magnitude
    /// below the offset.
    /// </summary>
    private float Jitter(int k) => (_random.Next(2) == 0 ? 1 : -1) * _random.Next(k) / 100f;

    /// <summary>
    /// The bolt as one strip quad run: the main bolt's points in array order, then every active branch.
    /// </summary>
    private void DrawBolts()
    {
        if (_ribbon == null || _bolt.Count < 2 || !IsInsideTree()) { ShowStrip(false); return; }
        var quads = _bolt.Count - 1;
        // Branches are counted only with at least 2 points, which matches the quads that are drawn
        // below.
        foreach (var branch in _branches) if (branch.Active && branch.Count >= 2) quads += branch.Count - 1;
        BeginStrip(quads);
        var curves = Curves();
        var frames = _stripXGrid * _stripYGrid;
        var frameStart = (int)Value(112u);
        DrawBolt(_bolt, curves, frames, frameStart);
        foreach (var branch in _branches) if (branch.Active && branch.Count >= 2) DrawBolt(branch, curves, frames, frameStart);
        EndStrip();
    }

    private void DrawBolt(Bolt bolt, in LifeCurves curves, int frames, int frameStart)
    {
        var count = bolt.Count;
        for (var i = 0; i < count - 1; i++)
        {
            var fraction = (float)i / count;
            var size = curves.Size(fraction);
            var sizeY = curves.SizeY(size, fraction);
            // Frames advance one cell per segment, starting at the sheet's first frame, and wrap
            // around the grid.
            var frame = frames > 1 ? (frameStart + i) % frames : 0;
            StripQuad(i == 0,
                Game(bolt.Points[i]), Game(bolt.Points[i + 1]),
                size * bolt.SizeFactor, sizeY * bolt.SizeFactor,
                EmitterLinked.WidthFactor(fraction, false, curves.PercentStart, curves.PercentEnd),
                curves.Color(fraction), frame);
        }
    }

    // === linked ribbon ===============================================================================================

    /// <summary>
    /// The linked ribbon: consecutive particles joined as strip quads, optionally stepping their frames first.
    /// </summary>
    private void DrawLinkedParticles(bool step = true)
    {
        // Only the first MaxParticles particles are stepped and linked.
        var capacity = Math.Min(_particles.Count, MaxParticles);
        if (_ribbon == null || !IsInsideTree()) { ShowStrip(false); return; }
        if (step)
        {
            var interFrame = Value(104u);
            var firstFrame = Value(112u);
            var frameVariation = Value(108u);
            var flags = _emitter.Flags;
            for (var i = 0; i < capacity; i++)
            {
                var p = _particles[i];
                EmitterFrames.StepTicks(_frameTicks, (float)_frameClock, ref p.Frame, ref p.FrameTime, ref p.LastStepAge,
                    ref p.Age, p.Life, interFrame, firstFrame, frameVariation, flags, _random);
            }
        }
        // The frames still step when fewer than 2 particles exist, but nothing can be linked
        // between them.
        if (capacity < 2) { ShowStrip(false); return; }
        BeginStrip(capacity - 1);
        var curves = Curves();
        for (var i = 0; i < capacity - 1; i++)
        {
            var p = _particles[i];
            var fraction = EmitterLife.Fraction(p.Age, p.Life);
            var size = curves.Size(fraction);
            StripQuad(i == 0, p.Position, _particles[i + 1].Position, size, curves.SizeY(size, fraction),
                EmitterLinked.WidthFactor(fraction, p.Life < 0, curves.PercentStart, curves.PercentEnd),
                curves.Color(fraction), p.Frame);
        }
        EndStrip();
    }

    /// <summary>
    /// Opens the strip and latches the frame's inverse transform, camera axes, scale and sheet grid.
    /// </summary>
    private void BeginStrip(int quads)
    {
        _ribbon.Begin(quads);
        // The inverse is latched once per strip so every quad converts game positions into this
        // node's local space consistently.
        _stripInverse = _global.AffineInverse();
        var axes = CameraAxes();
        var right = axes.X;
        var up = axes.Y;
        _stripCameraX = right;
        _stripCameraY = up;
        _stripScale = _global.Basis.Column0.Length();
        // The grids are clamped to at least 1, so the cell size 1/grid never divides by zero.
        var xGrid = Math.Max(1, _emitter.XGrid);
        var yGrid = Math.Max(1, _emitter.YGrid);
        _stripXGrid = xGrid;
        _stripYGrid = yGrid;
        var cellU = 1f / _stripXGrid;
        var cellV = 1f / _stripYGrid;
        _stripCellU = cellU;
        _stripCellV = cellV;
    }

    private void StripQuad(bool first, System.Numerics.Vector3 from, System.Numerics.Vector3 to, float size,
        float sizeY, float widthFactor, Color color, int frame)
    {
        var halfWidth = size * 1f * _stripScale * widthFactor;
        var endReach = EmitterLinked.EndReach(sizeY, _stripScale) * widthFactor;
        EmitterLinked.Quad(from, to, halfWidth, endReach, _stripCameraX, _stripCameraY, first,
            ref _startPlus, ref _startMinus, out var toPlus, out var toMinus);
        if (first)
        {
            // Only the first quad converts its own start pair. Later quads reuse the previous end
            // pair to keep the strip seamless.
            var localStartPlus = Local(_startPlus);
            var localStartMinus = Local(_startMinus);
            _localStartPlus = localStartPlus;
            _localStartMinus = localStartMinus;
        }
        var localPlus = Local(toPlus);
        var localMinus = Local(toMinus);
        var (u, v) = EmitterFrames.Cell(frame, _stripXGrid, _stripYGrid);
        _ribbon.Quad(first, _localStartPlus, localPlus, localMinus, _localStartMinus,
            RibbonMesh.PackColor(EmitterLinked.ColorByte(color.R), EmitterLinked.ColorByte(color.G),
                EmitterLinked.ColorByte(color.B), EmitterLinked.ColorByte(color.A)),
            u, u + _stripCellU, v, v + _stripCellV);
        // This quad's end pair starts the next one.
        _startPlus = toPlus;
        _startMinus = toMinus;
        _localStartPlus = localPlus;
        _localStartMinus = localMinus;
    }

    private Vector3 Local(System.Numerics.Vector3 game) => _stripInverse * GodotVector(game);

    /// <summary>
    /// Closes the strip and shows it when it holds geometry.
    /// </summary>
    private void EndStrip()
    {
        ShowStrip(_ribbon.End(out var bounds) && SetStripBounds(bounds));
    }

    /// <summary>
    /// Grows the cached strip bounds by a cushion whenever the drawn strip leaves them, so a steady strip does not
    /// reset its custom AABB every frame.
    /// </summary>
    private bool SetStripBounds(in Aabb bounds)
    {
        if (!_hasStripBounds || !_stripBounds.Encloses(bounds))
        {
            // A half-unit cushion lets small movements stay inside the bounds without setting
            // CustomAabb again.
            _stripBounds = bounds.Grow(.5f);
            _hasStripBounds = true;
            CustomAabb = _stripBounds;
        }
        return true;
    }

    private void HideDrawing()
    {
        if (_ribbon != null) { ShowStrip(false); return; }
        Multimesh.VisibleInstanceCount = 0;
    }

    /// <summary>Shows or hides the strip's single instance; hiding forgets the cached bounds.</summary>
    private void ShowStrip(bool shown)
    {
        // The MultiMesh is cached on first use, so later show or hide calls act on the same one.
        _stripMultiMesh ??= Multimesh;
        if (shown == _stripShown) return;
        _stripShown = shown;
        _stripMultiMesh.VisibleInstanceCount = shown ? 1 : 0;
        // Forgetting the bounds forces the next shown strip to set a fresh CustomAabb.
        if (!shown) _hasStripBounds = false;
    }

    // === presentation ================================================================================================

    /// <summary>
    /// Brightness-aware transparency: rides the dynamic-object lighting pass.
    /// </summary>
    private bool WantsLit => _litEligible && _collides && EmitterLighting.Enabled;

    /// <summary>Emitters drawn through the dynamic-object lighting path this frame.</summary>
    internal static int LitDrawn { get; private set; }

    /// <summary>Flips the color material between the plain and the lit build; the lit build is made on first
    /// use. A mask-only emitter keeps its mask material.</summary>
    private void ApplyLit(bool lit)
    {
        // Nothing happens until the plain materials exist. Whether the material is lit is not
        // recorded before then either.
        if (lit == _litApplied || _plainOwn == null || _materials == null || _texture == null) return;
        _litApplied = lit;
        if (lit && _litOwn == null)
        {
            _litOwn = Material(_materials, _texture, _emitter,
                !_oneSided, _strip, false, true, false);
            // A one-sided emitter still needs a separate two-sided build. A two-sided emitter
            // shares one material.
            _litTwoSided = _oneSided
                ? Material(_materials, _texture, _emitter, true, _strip, false, true, false)
                : _litOwn;
        }
        _colorOwn = lit ? _litOwn : _plainOwn;
        _colorTwoSided = lit ? _litTwoSided : _plainTwoSided;
        // The lit choice is stored, but a mask-only emitter keeps drawing its mask until ApplyMask
        // swaps back.
        if (_maskOnly) return;
        _ownMaterial = _colorOwn;
        _twoSidedMaterial = _colorTwoSided;
        MaterialOverride = _appliedMaterial = _hazeDrawn ? HazeMaterial(lit) : _ownMaterial;
    }

    /// <summary>True while the emitter draws as the distortion-mask class instead of its color material.</summary>
    public bool MaskOnly => _maskOnly;

    /// <summary>
    /// The tile mask class: set while an occluder pass draws this emitter as a mask.
    /// </summary>
    public void SetTileClass(bool tile)
    {
        _tileMask = tile;
        ApplyMask();
    }

    /// <summary>The stealth screen mask.</summary>
    public void SetStealthDraw(bool on)
    {
        _stealthMask = on;
        ApplyMask();
    }

    /// <summary>Swaps between the ordinary materials and the distortion-mask class, building the mask materials
    /// on first use.</summary>
    private void ApplyMask()
    {
        var mask = _tileMask || _stealthMask;
        // Before the materials exist, only the flag is kept, and it is set only if a color
        // material is present.
        if (mask == _maskOnly || _colorOwn == null || _texture == null || _materials == null)
            { _maskOnly = mask && _colorOwn != null; return; }
        _maskOnly = mask;
        if (mask && _maskOwn == null)
        {
            _maskOwn = Material(_materials, _texture, _emitter, !_oneSided, _strip, true, false, false);
            _maskTwoSided = _oneSided
                ? Material(_materials, _texture, _emitter, true, _strip, true, false, false)
                : _maskOwn;
        }
        _ownMaterial = mask ? _maskOwn : _colorOwn;
        _twoSidedMaterial = mask ? _maskTwoSided : _colorTwoSided;
        MaterialOverride = _appliedMaterial = _ownMaterial;
    }

    /// <summary>Draw-time report: the emitter is counted only while something is actually visible.</summary>
    private void ReportMask()
    {
        var mm = Multimesh;
        if (mm != null && mm.VisibleInstanceCount > 0) StealthDrawing.ReportMaskEmitter();
    }

    /// <summary>The distortion-mask shader: subtractive, unshaded, no depth write and no fog, with an optional
    /// alpha discard.</summary>
    private static string MaskCode(bool twoSided, bool strip, bool punch)
    {
        // Punch discards fully transparent texels, so they leave the mask untouched.
        var test = punch ? "if (a <= 0.0) discard;" : "";
        if (!strip) return
            $"shader_type spatial;\r\nrender_mode unshaded, {(twoSided ? "cull_disabled" : "cull_back")}, " +
            "depth_draw_never, blend_sub, fog_disabled, shadows_disabled;\r\n" +
            "// Stencil-only quads (emitters.md 29d): only the distortion mask, shaped by the particle's alpha test.\r\n" +
            "uniform sampler2D tex : filter_linear_mipmap_anisotropic;\r\nuniform vec2 grid;\r\nvarying vec4 rect;\r\n" +
            "void vertex() {\r\n    rect = INSTANCE_CUSTOM;\r\n}\r\n" +
            "void fragment() {\r\n    vec2 uv = vec2(rect.x + UV.x / grid.x, rect.y + (1.0 - UV.y) / grid.y);\r\n" +
            "    float a = texture(tex, uv).a * COLOR.a * (1.0 - rect.z * UV.y);\r\n    " + test + "\r\n" +
            "    ALBEDO = vec3(0.0);\r\n    ALPHA = 1.0;\r\n}";
        return
            $"shader_type spatial;\r\nrender_mode unshaded, {(twoSided ? "cull_disabled" : "cull_back")}, " +
            "depth_draw_never, blend_sub, fog_disabled, shadows_disabled;\r\n" +
            "// A stencil-only Linked strip (emitters.md 29d): only the distortion mask.\r\n" +
            "uniform sampler2D tex : filter_linear_mipmap_anisotropic;\r\nuniform vec2 grid;\r\n" +
            "void fragment() {\r\n    float a = texture(tex, UV).a * COLOR.a;\r\n    " + test + "\r\n" +
            "    ALBEDO = vec3(0.0);\r\n    ALPHA = 1.0;\r\n}";
    }
}
