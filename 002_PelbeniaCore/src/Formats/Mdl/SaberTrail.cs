using System;
using System.Collections.Generic;
using System.Globalization;
using System.Numerics;
using System.Runtime.CompilerServices;

namespace Pelbenia.Core.Formats.Mdl;

/**
 * The trail a saber's blade lays behind it as it swings.
 *
 * The node's recent positions and orientations are kept in a ring; from them
 * the strips behind the blade are built step by step, the strips ahead of it
 * are dragged along the blade's own motion, and each side is closed by a cap.
 */
public sealed class SaberTrail {
    /** the most steps a side of the trail is built from */
    public const int Steps = 11;
    public const double StepSeconds = 0.001;
    /** the span of 33.3 milliseconds the samples cover */
    public const double Window = 1.0 / 30.0;
    /**
     * A step longer than this is a jump rather than a move, and starts the
     * samples anew.
     */
    public const float TeleportDistance = 1.0f;
    public const int StripVertices = 4 * 2;
    public const int Strips = 6 * 4;
    public const int VertexCount = Strips * StripVertices;
    /** The two caps: strips 11 and 23. */
    public const int TrailingCapSlot = 11;
    public const int LeadingSlot = 12;
    public const int LeadingCapSlot = 23;
    /** The vertices a blade's mesh needs. */
    public const int NeededVertices = 96;
    private const int Capacity = 64;

    private int _start;
    private int _count;
    /** Whether this update took a new sample. */
    private bool _moved;

    /**
     * The blade's edge and axis, from the mesh's first vertices, in its local
     * space.
     */
    private readonly Vector3 _edge;
    private readonly Vector3 _axis;

    private SaberTrail.Sample _newest;
    private SaberTrail.Sample _reference;
    private double _delta;
    private int _stepCount;

    private readonly Sample[] _ring = new Sample[Capacity];
    /**
     * The time of the last update: a frame time already sampled takes no new
     * sample.
     */
    private double _lastTime = double.NaN;

    private readonly Vector3[] _front = new Vector3[4];
    private readonly Vector3[] _back = new Vector3[4];

    public SaberTrail(ReadOnlySpan<Vector3> positions) {
        if (positions.Length < NeededVertices)
            throw new ArgumentException($"a lightsaber node needs {NeededVertices} vertices, got {positions.Length}", nameof(positions));
        for (int i = 0; i < 4; i++) {
            _front[i] = positions[i];
            _back[i] = positions[88 + i];
        }
        _edge = positions[4] - positions[0];
        _axis = positions[3] - positions[0];
    }

    public int Count => _count;
    /** The number of steps each side of the trail is built from this frame. */
    public int StepCount => _stepCount;
    /** The span between the reference sample and the newest one. */
    public double Delta => _delta;

    /** A one-line reading of the blade this frame. */
    public string Describe() {
        if (_stepCount == 0)
            return "static";
        Vector3 from = Vector3.Normalize(Vector3.Transform(_axis, _reference.Q));
        Vector3 to = Vector3.Normalize(Vector3.Transform(_axis, _newest.Q));
        float swing = MathF.Acos(Math.Clamp(Vector3.Dot(from, to), -1f, 1f)) * 180f / MathF.PI;
        return string.Create(CultureInfo.InvariantCulture,
            $"steps {_stepCount} delta {_delta * 1000:0.0}ms " +
            $"move {Vector3.Distance(_newest.P, _reference.P):0.000}m " +
            $"swing {swing:0.0}deg " +
            $"samples {_count}");
    }

    public void Clear() {
        _start = _count = 0;
        _moved = false;
        _stepCount = 0;
        _lastTime = double.NaN;
    }

    private ref Sample At(int i) => ref _ring[(_start + i) % Capacity];

    /**
     * Sample the node and re-take the steps.
     *
     * A frame time already sampled changes nothing. One too early is a clock
     * wrapped or replayed, and empties the ring.
     */
    public SaberTrailState Update(double time, Vector3 position, Quaternion orientation) {
        // A frame time already sampled returns before anything is touched, so the last steps and
        // reference stay in force.
        if (_count > 0 && time == _lastTime)
            return SaberTrailState.Frozen;
        if (_count > 0 && time < _lastTime)
            Clear();
        _lastTime = time;

        _moved = false;
        _stepCount = 0;
        // Only a changed position takes a sample; a blade that only turns in place adds nothing
        // and reads as static.
        if (_count == 0 || At(_count - 1).P != position) {
            if (_count > 0 && Vector3.Distance(At(_count - 1).P, position) > TeleportDistance)
                _start = _count = 0;
            // When full, the oldest sample is dropped to make room, keeping at most 64.
            if (_count == Capacity) { _start = (_start + 1) % Capacity; _count--; }
            At(_count++) = new Sample {
                P = position,
                Q = Quaternion.Normalize(orientation),
                T = time,
            };
            _moved = true;
        }

        double cutoff = time - Window;
        // Drops a sample only once the next one is also past the window, so At(0) stays at or
        // before the cutoff and the reference can be interpolated onto it.
        while (_count >= 2 && At(1).T <= cutoff) {
            _start = (_start + 1) % Capacity;
            _count--;
        }

        if (!_moved || _count < 2)
            return SaberTrailState.Static;

        _newest = At(_count - 1);
        double look = _newest.T - Window;
        // With the oldest sample inside the window it is used as it stands; otherwise the
        // reference sits exactly one window before the newest.
        _reference = At(0).T >= look ? At(0) : Interpolate(At(0), At(1), look);
        _delta = _newest.T - _reference.T;
        if (!(_delta > 0))
            return SaberTrailState.Static;

        int step = 0;
        while (step < Steps && (step + 1) * StepSeconds < _delta) step++;
        _stepCount = step;
        return SaberTrailState.Trail;
    }

    /** The rotation that swings one direction onto another. */
    public static Quaternion FromTo(Vector3 from, Vector3 to) {
        float f = from.Length(), t = to.Length();
        if (f < 1E-12f || t < 1E-12f)
            return Quaternion.Identity;
        from /= f;
        to /= t;
        float c = Vector3.Dot(from, to);
        // Near opposite directions the cross product vanishes, so the half-turn axis is built from
        // X, or from Y when from lies along X.
        if (c < -0.999999f) {
            //opposite directions: a half turn about any axis square to them
            Vector3 any = Vector3.Cross(Vector3.UnitX, from);
            if (any.LengthSquared() < 1E-6f)
                any = Vector3.Cross(Vector3.UnitY, from);
            return Quaternion.CreateFromAxisAngle(Vector3.Normalize(any), MathF.PI);
        }
        // Half-angle form: the cross product and 1 + cos, normalised, give the rotation taking
        // from onto to.
        return Quaternion.Normalize(new Quaternion(Vector3.Cross(from, to), 1 + c));
    }

    /** The texture coordinates of every strip, the caps' from the blade's ends. */
    public static void Uvs(ReadOnlySpan<Vector2> uv, Span<Vector2> into) {
        for (int s = 0; s < Strips; s++) {
            int at = s * StripVertices;
            for (int k = 0; k < 4; k++) {
                (Vector2 back, Vector2 front) = s switch {
                    < TrailingCapSlot => (uv[88 + k], uv[88 + k]),
                    TrailingCapSlot => (uv[92 + k], uv[88 + k]),
                    < LeadingCapSlot => (uv[k], uv[k]),
                    _ => (uv[k], uv[4 + k]),
                };
                into[at + 2 * k] = back;
                into[at + 2 * k + 1] = front;
            }
        }
    }

    /** Two triangles per quad, three quads per strip. */
    public static readonly int[] Indices = BuildIndices();

    private static int[] BuildIndices() {
        // Three quads per strip, two triangles each, six indices per quad.
        int[] indices = new int[Strips * 3 * 6];
        int at = 0;
        for (int s = 0; s < Strips; s++) {
            int b = s * StripVertices;
            for (int k = 0; k < 3; k++) {
                int i = b + 2 * k;
                indices[at++] = i; indices[at++] = i + 1; indices[at++] = i + 2;
                // The second triangle lists i + 2 before i + 1, so both triangles keep the same
                // winding.
                indices[at++] = i + 2; indices[at++] = i + 1; indices[at++] = i + 3;
            }
        }
        return indices;
    }

    /**
     * One ring over the blade at a sample, relative to the newest sample and
     * scaled and rotated into its local space.
     */
    private void Step(in Sample t, Vector3[] line, Span<Vector3> into, in Frame f) {
        // Offsets are taken from the newest sample and divided by the parent's scale, so the trail
        // is built in the node's local space.
        Vector3 at = (t.P - _newest.P) * f.ToLocal;
        for (int j = 0; j < 4; j++)
            into[j] = Vector3.Transform(at + Vector3.Transform(line[j], t.Q), f.Inverse);
    }

    private readonly struct Frame {
        public float ToLocal { get; init; }
        public Quaternion Inverse { get; init; }
    }

    private struct Sample {
        public Vector3 P;
        public Quaternion Q;
        public double T;
    }

    private static Sample Interpolate(in Sample a, in Sample b, double time) {
        double span = b.T - a.T;
        // A zero span gives f = 1, taking the later sample.
        float f = span > 0 ? (float)Math.Clamp((time - a.T) / span, 0, 1) : 1;
        return new Sample {
            P = Vector3.Lerp(a.P, b.P, f),
            Q = Quaternion.Slerp(a.Q, b.Q, f),
            T = time,
        };
    }

    /** The position at the time, between the samples around it. */
    private Sample AtTime(double time, ref int cursor) {
        // The cursor only moves backwards, so building steps in order of decreasing time walks the
        // ring once.
        while (cursor > 0 && At(cursor).T > time)
            cursor--;
        if (cursor + 1 >= _count)
            return At(_count - 1);
        return Interpolate(At(cursor), At(cursor + 1), time);
    }

    /**
     * The trail's vertices: the strips behind the blade from the recorded
     * samples, the strips ahead of it along the blade's motion, and the two
     * caps when asked for.
     */
    public void Build(Span<Vector3> vertices, float parentScale, bool caps = true) {
        // Unbuilt strips are cleared so steps left over from an earlier, longer frame do not stay
        // drawn.
        vertices[..VertexCount].Clear();
        int steps = _stepCount;
        if (steps == 0 && !caps)
            return;

        Frame f = new() {
            ToLocal = parentScale > 0 ? 1 / parentScale : 1,
            Inverse = Quaternion.Conjugate(_newest.Q),
        };
        // the strips behind, from the newest ring back
        Span<Vector3> previous = stackalloc Vector3[4];
        Span<Vector3> current = stackalloc Vector3[4];
        int cursor = _count - 2;
        Step(_newest, _back, previous, f);
        for (int step = 1; step <= steps; step++) {
            Sample t = AtTime(_newest.T - step * StepSeconds, ref cursor);
            Step(t, _back, current, f);
            int k = (step - 1) * StripVertices;
            for (int j = 0; j < 4; j++) {
                vertices[k + 2 * j] = current[j];
                vertices[k + 2 * j + 1] = previous[j];
            }
            current.CopyTo(previous);
        }
        if (caps) for (int j = 0; j < 4; j++) {
            // the trailing cap closes the last ring to the blade's edge
            vertices[TrailingCapSlot * StripVertices + 2 * j] = previous[j] + _edge;
            vertices[TrailingCapSlot * StripVertices + 2 * j + 1] = previous[j];
        }
        // the strips ahead: the blade dragged along its own velocity and swing
        Vector3 velocity = (_newest.P - _reference.P) / (float)_delta;
        Quaternion swing = Quaternion.Normalize(FromTo(
            Vector3.Transform(_axis, _reference.Q),
            Vector3.Transform(_axis, _newest.Q)) * _newest.Q);
        Step(_newest, _front, previous, f);
        for (int step = 1; step <= steps; step++) {
            double elapsed = step * StepSeconds;
            Sample t = new() {
                P = _newest.P + velocity * (float)elapsed,
                Q = Quaternion.Slerp(_newest.Q, swing, (float)(elapsed / _delta)),
            };
            Step(t, _front, current, f);
            int k = (LeadingSlot + step - 1) * StripVertices;
            for (int j = 0; j < 4; j++) {
                vertices[k + 2 * j] = current[j];
                vertices[k + 2 * j + 1] = previous[j];
            }
            current.CopyTo(previous);
        }
        if (caps) for (int j = 0; j < 4; j++) {
            vertices[LeadingCapSlot * StripVertices + 2 * j] = previous[j];
            vertices[LeadingCapSlot * StripVertices + 2 * j + 1] = previous[j] - _edge;
        }
    }
}

public enum SaberTrailState { Static, Trail, Frozen }
