using System.Runtime.InteropServices;
using Godot;

namespace Pelbenia.Game.Rendering;

/// <summary>
/// The area's linked emitters' ribbons drawn as one mesh: one surface whose vertex and attribute buffers are written
/// in place and refreshed with <c>MeshSurfaceUpdateVertexRegion</c> and <c>MeshSurfaceUpdateAttributeRegion</c>
/// rather than rebuilt.
///
/// The format is positions in the vertex buffer and a packed colour and a UV in the attribute buffer: vertices go in
/// four to a quad, two triangles each. Capacity doubles, never shrinks; the index buffer is rebuilt with it. An
/// unexpected engine format disables drawing with an error rather than writing corrupt data.
/// </summary>
public sealed class RibbonMesh
{
    /// <summary>
    /// The layout must match the engine's attribute buffer byte for byte: a 4-byte colour at offset
    /// 0, then the UV at offset 4, 12 bytes in all, as Grow checks.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct Attribute
    {
        public uint Color;
        public float U;
        public float V;
    }

    public readonly ArrayMesh Mesh = new();

    private int _capacity;
    private bool _usable;
    private int _written, _previous;
    private Vector3 _min, _max;
    private Vector3[] _positions = [];
    private Attribute[] _attributes = [];

    /// <summary>Starts the frame's ribbons.</summary>
    public void Begin(int quads)
    {
        // Growing rebuilds the surface and resets _previous, so a frame that grows uploads only
        // its own quads.
        if (quads > _capacity)
        {
            Grow(quads);
        }
        _written = 0;
        _min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
        _max = new Vector3(float.MinValue, float.MinValue, float.MinValue);
    }

    /// <summary>One vertical band's four corners, `startPlus` then `endPlus` then `endMinus` then `startMinus`.
    /// `first` also includes the starting points in the bounds; the end points are always included.</summary>
    public void Quad(bool first, in Vector3 startPlus, in Vector3 endPlus, in Vector3 endMinus, in Vector3 startMinus,
        uint color, float u0, float u1, float vStart, float vEnd)
    {
        // Quads past capacity are dropped silently; Begin must be given at least the count that
        // will be written.
        if (_written >= _capacity)
        {
            return;
        }
        // Each quad takes four consecutive vertices, so quad 3 starts at vertex 12.
        int vertex = _written * 4;
        _positions[vertex + 0] = startPlus;
        _positions[vertex + 1] = endPlus;
        _positions[vertex + 2] = endMinus;
        _positions[vertex + 3] = startMinus;
        _attributes[vertex + 0] = new Attribute { Color = color, U = u1, V = vStart };
        _attributes[vertex + 1] = new Attribute { Color = color, U = u1, V = vEnd };
        _attributes[vertex + 2] = new Attribute { Color = color, U = u0, V = vEnd };
        _attributes[vertex + 3] = new Attribute { Color = color, U = u0, V = vStart };

        // A ribbon's bands share edges: each band's start is the previous band's end, already
        // included, so only a ribbon's first band adds its start.
        if (first)
        {
            Include(startPlus);
            Include(startMinus);
        }
        Include(endPlus);
        Include(endMinus);
        _written++;
    }

    private void Include(in Vector3 p)
    {
        if (p.X < _min.X)
        {
            _min.X = p.X;
        }
        if (p.Y < _min.Y)
        {
            _min.Y = p.Y;
        }
        if (p.Z < _min.Z)
        {
            _min.Z = p.Z;
        }
        if (p.X > _max.X)
        {
            _max.X = p.X;
        }
        if (p.Y > _max.Y)
        {
            _max.Y = p.Y;
        }
        if (p.Z > _max.Z)
        {
            _max.Z = p.Z;
        }
    }

    /// <summary>
    /// Uploads the vertex region over this frame's and last frame's quads, and the attribute region over this frame's.
    /// Quads a shorter frame leaves behind are cleared to zero size, so they draw nothing. Returns false with nothing
    /// to draw or with the format being unexpected.
    /// </summary>
    /// <param name="bounds">The bounds of the quads drawn; meaningless when false.</param>
    public bool End(out Aabb bounds)
    {
        // The out value must be assigned on every path, including the early returns.
        bounds = default;
        if (!_usable)
        {
            return false;
        }
        // Zeroing the positions collapses each stale quad to a point, so it draws nothing without
        // the index buffer changing. For example, 10 quads last frame and 6 now clear vertices 24
        // to 39.
        if (_previous > _written)
        {
            Array.Clear(_positions, _written * 4, (_previous - _written) * 4);
        }

        // The vertex upload also covers last frame's extra quads, so their zeroed positions reach
        // the engine.
        int quads = Math.Max(_written, _previous);
        if (quads > 0)
        {
            Rid rid = Mesh.GetRid();
            RenderingServer.MeshSurfaceUpdateVertexRegion(rid, 0, 0,
                MemoryMarshal.AsBytes(_positions.AsSpan(0, quads * 4)));
            // Stale quads keep their old attributes; with zero area they are never seen.
            if (_written > 0)
            {
                RenderingServer.MeshSurfaceUpdateAttributeRegion(rid, 0, 0,
                    MemoryMarshal.AsBytes(_attributes.AsSpan(0, _written * 4)));
            }
        }
        // Recorded even when nothing is written, so the next frame still clears this frame's
        // quads.
        _previous = _written;

        if (_written == 0)
        {
            return false;
        }
        // With no quads written the bounds would stay inverted at MaxValue and MinValue, which is
        // why false returns before this.
        bounds = new Aabb(_min, _max - _min);
        return true;
    }

    private void Grow(int quads)
    {
        // Starts at 16 quads and doubles: a request for 40 quads from empty gives 64 quads, 256
        // vertices and 384 indices.
        int capacity = Math.Max(16, _capacity);
        while (quads > capacity)
        {
            capacity *= 2;
        }
        int vertices = capacity * 4;

        int[] indices = new int[capacity * 6];
        for (int i = 0; i < capacity; i++)
        {
            int v = i * 4;
            int t = i * 6;
            (indices[t + 0], indices[t + 1], indices[t + 2]) = (v, v + 2, v + 1);
            (indices[t + 3], indices[t + 4], indices[t + 5]) = (v, v + 3, v + 2);
        }

        Godot.Collections.Array arrays = [];
        arrays.Resize((int)Godot.Mesh.ArrayType.Max);
        // Colours and UVs are allocated only so the format gains those attributes; their values
        // are overwritten by the first attribute upload.
        arrays[(int)Godot.Mesh.ArrayType.Vertex] = new Vector3[vertices];
        arrays[(int)Godot.Mesh.ArrayType.Color] = new Color[vertices];
        arrays[(int)Godot.Mesh.ArrayType.TexUV] = new Vector2[vertices];
        arrays[(int)Godot.Mesh.ArrayType.Index] = indices;
        Mesh.ClearSurfaces();
        Mesh.AddSurfaceFromArrays(Godot.Mesh.PrimitiveType.Triangles, arrays,
            flags: Godot.Mesh.ArrayFormat.FlagUseDynamicUpdate);
        arrays.Dispose();

        Godot.Mesh.ArrayFormat format = Mesh.SurfaceGetFormat(0);
        int vertexStride = (int)RenderingServer.MeshSurfaceGetFormatVertexStride((RenderingServer.ArrayFormat)format, vertices);
        int attributeStride = (int)RenderingServer.MeshSurfaceGetFormatAttributeStride((RenderingServer.ArrayFormat)format, vertices);
        int colourOffset = (int)RenderingServer.MeshSurfaceGetFormatOffset((RenderingServer.ArrayFormat)format, vertices, (int)Godot.Mesh.ArrayType.Color);
        int uvOffset = (int)RenderingServer.MeshSurfaceGetFormatOffset((RenderingServer.ArrayFormat)format, vertices, (int)Godot.Mesh.ArrayType.TexUV);
        // The writes in End assume tightly packed Vector3 positions and the Attribute struct's
        // layout; any other format turns drawing off rather than uploading misaligned bytes.
        _usable = vertexStride == 12 && attributeStride == 12 && colourOffset == 0 && uvOffset == 4;
        if (!_usable)
        {
            GD.PushError($"RibbonMesh: unexpected vertex format (vertex stride {vertexStride}, attribute stride "
                + $"{attributeStride}, colour at {colourOffset}, uv at {uvOffset}): Linked emitters not drawn");
        }

        // The new buffers are empty, so last frame's count no longer refers to anything to clear.
        _capacity = capacity;
        _positions = new Vector3[vertices];
        _attributes = new Attribute[vertices];
        _previous = 0;
    }

    /// <summary>Packs a colour as the attribute buffer's normalised bytes: red in the least significant byte.</summary>
    public static uint PackColor(byte r, byte g, byte b, byte a) =>
        r | ((uint)g << 8) | ((uint)b << 16) | ((uint)a << 24);
}
