/*
 * Parses a binary MDL byte array, together with its companion MDX vertex buffer, into an MdlModel
 * tree. Read wraps the whole parse so that out-of-range slices, array indexes and checked casts
 * surface as InvalidDataException. ReadModel reads the fixed header and the name table. It then
 * walks the geometry node tree recursively through ReadNode, which reads the light, emitter,
 * reference and mesh headers and then the controllers, and afterwards reads each animation's own
 * node tree. Offsets stored in the MDL are relative to the data after a 12-byte file header, and
 * every MDL access goes through Abs to add it, while MDX offsets are used as stored. The name
 * table and the TSL flag are shared state that node reads depend on, so both are set before the
 * first node is read.
 */
using System.Buffers.Binary;
using System.Numerics;
using System.Text;

namespace Pelbenia.Core.Formats.Mdl;

/// <summary>Parses binary MDL models.</summary>
public sealed class MdlReader
{
    private const int FileHeaderSize = 12;
    private const int MaxDepth = 256;
    private const int NodeHeaderSize = 80;
    private const int LightHeaderSize = 92;
    private const int EmitterHeaderSize = 224;
    private const int ReferenceHeaderSize = 36;
    private const int MeshHeaderSizeK1 = 332;
    private const int MeshHeaderSizeTsl = 340;

    /// <summary>
    /// _mdl holds the whole MDL file including its 12-byte file header; _mdx is the vertex buffer
    /// addressed by the per-mesh data offsets and may be empty.
    /// </summary>
    private readonly byte[] _mdl;
    private readonly byte[] _mdx;
    /// <summary>
    /// Maps each geometry node's MDL offset to its parsed node while the geometry tree is read, so
    /// the animation root offset from the header can be resolved; it is set to null afterwards so
    /// animation nodes are not recorded.
    /// </summary>
    private Dictionary<uint, MdlNode> _nodesByOffset;
    /// <summary>
    /// Offsets of the nodes on the current recursion path: ReadNode adds its offset on entry and
    /// removes it on exit, so a child that points back at any ancestor is caught, while a node
    /// shared by two unrelated parents is simply read twice.
    /// </summary>
    private readonly HashSet<uint> _ancestorOffsets = new();
    private string[] _names = Array.Empty<string>();

    /// <summary>TSL: the header's function pointers are set to this constant (4285200).</summary>
    private const uint TslPcModelFunctionPointer = 0x416310;

    /// <summary>
    /// Set from the first header word before any node is read; ReadMesh relies on it to choose the
    /// mesh-header length and whether to read the hologram byte.
    /// </summary>
    private bool _isTsl;

    private MdlReader(byte[] mdl, byte[] mdx) { _mdl = mdl; _mdx = mdx; }

    /// <summary>
    /// Each call builds a new reader because the instance carries per-parse state. Exceptions from
    /// the byte helpers (span bounds, array index, checked overflow) are rewrapped, while
    /// InvalidDataException thrown by the explicit checks passes through unchanged.
    /// </summary>
    public static MdlModel Read(byte[] mdl, byte[] mdx)
    {
        try
        {
            return new MdlReader(mdl, mdx).ReadModel();
        }
        catch (Exception e) when (e is ArgumentOutOfRangeException or IndexOutOfRangeException or OverflowException)
        {
            throw new InvalidDataException("MDL data is truncated or has out-of-range offsets.", e);
        }
    }

    private MdlModel ReadModel()
    {
        // 208 bytes covers the largest fixed header read: the name array definition at relative
        // 0xB8 ends at 12 + 0xC0 = 204 bytes.
        if (_mdl.Length < 208)
            throw new InvalidDataException("MDL data is shorter than its header.");
        // Only data whose first four absolute bytes are zero is accepted; U32Abs bypasses the
        // 12-byte adjustment that every other read applies.
        if (U32Abs(0) != 0)
            throw new InvalidDataException("Not a binary MDL (ASCII models are not supported).");

        // Compares the word at absolute byte 12 (relative 0) with the TSL constant; any other
        // value selects the shorter non-TSL mesh layout.
        _isTsl = U32(0x00) == TslPcModelFunctionPointer;

        // Model header (offsets relative to data start = +12)
        string name = FixedString(0x08, 32);
        uint rootOffset = U32(0x28);
        var classification = (MdlClassification)Byte(0x50);
        byte subclass = Byte(0x51);
        bool affectedByFog = Byte(0x53) != 0;
        var (animationsOffset, animationCount) = ArrayDef(0x58);
        var boundsMin = Vec3(0x68);
        var boundsMax = Vec3(0x74);
        float radius = F32(0x80);
        float scale = F32(0x84);
        string supermodel = FixedString(0x88, 32);
        var (nameOffsetsOffset, nameCount) = ArrayDef(0xB8);
        // Both pointer arrays are bounds-checked before their loops, so an oversized count fails
        // here instead of driving a large allocation or a long run of bad reads.
        CheckArray(animationsOffset, animationCount, 4);
        CheckArray(nameOffsetsOffset, nameCount, 4);

        _names = new string[nameCount];
        // The table must be filled before the first ReadNode call, because each node resolves its
        // name index against _names.
        for (int i = 0; i < nameCount; i++)
            _names[i] = CString(U32(nameOffsetsOffset + (uint)(i * 4)));

        uint geometryRoot = U32(0xA8);

        _nodesByOffset = new Dictionary<uint, MdlNode>();
        // The geometry tree is read first, while _nodesByOffset is live; geometry: true enables
        // the type-specific headers.
        MdlNode root = ReadNode(rootOffset, null, 0, geometry: true);
        // Animation root node; falls back to the geometry root when it isn't found.
        MdlNode animationRoot = _nodesByOffset.GetValueOrDefault(geometryRoot, root);
        // Cleared before the animations are read, so their node trees, which also go through
        // ReadNode, are not entered into the offset map.
        _nodesByOffset = null;

        var animations = new List<MdlAnimation>((int)animationCount);
        for (int i = 0; i < animationCount; i++)
        {
            // Each entry of the animation array is an MDL offset to one animation header.
            uint off = U32(animationsOffset + (uint)(i * 4));
            animations.Add(ReadAnimation(off));
        }

        return new MdlModel
        {
            Name = name,
            SupermodelName = supermodel,
            Classification = classification,
            Subclassification = subclass,
            AffectedByFog = affectedByFog,
            IsTsl = _isTsl,
            BoundsMin = boundsMin,
            BoundsMax = boundsMax,
            Radius = radius,
            AnimationScale = scale,
            Root = root,
            AnimationRootNode = animationRoot,
            Animations = animations,
        };
    }

    /// <summary>
    /// Fields start after an 8-byte prefix that is not read. The node tree is read with geometry:
    /// false, so its nodes carry controllers and children but no mesh, light, emitter or reference
    /// data, and the ancestor-path check applies to it as well.
    /// </summary>
    private MdlAnimation ReadAnimation(uint offset)
    {
        string name = FixedString(offset + 8, 32);
        uint nodeOffset = U32(offset + 8 + 32);
        float length = F32(offset + 8 + 72);
        float transition = F32(offset + 8 + 76);
        string root = FixedString(offset + 8 + 80, 32);
        var (eventsOffset, eventCount) = ArrayDef(offset + 8 + 112);
        // Events are 36-byte records: a float time followed by a 32-byte NUL-trimmed name.
        CheckArray(eventsOffset, eventCount, 36);
        var events = new List<(float, string)>((int)eventCount);
        for (int i = 0; i < eventCount; i++)
        {
            uint e = eventsOffset + (uint)(i * 36);
            events.Add((F32(e), FixedString(e + 4, 32)));
        }

        return new MdlAnimation
        {
            Name = name,
            Length = length,
            TransitionTime = transition,
            AnimationRoot = root,
            Events = events,
            Root = ReadNode(nodeOffset, null, 0, geometry: false),
        };
    }

    /// <summary>
    /// Recursively builds one node and its subtree. Type-specific headers follow the 80-byte base
    /// in flag-bit order, each advancing h by its fixed size, so a node with both Light and Mesh
    /// reads its mesh header at offset + 80 + 92. The node's controllers are read before its
    /// children, which are read depth-first.
    /// </summary>
    private MdlNode ReadNode(uint offset, MdlNode parent, int depth, bool geometry)
    {
        // depth starts at 0 for each root, so nesting levels 0 through 256 are accepted and the
        // next level throws.
        if (depth > MaxDepth)
            throw new InvalidDataException("MDL node nesting is too deep (cyclic reference?).");
        if (!_ancestorOffsets.Add(offset))
            throw new InvalidDataException("MDL node lists itself or an ancestor as a child.");

        var flags = (MdlNodeFlags)U16(offset);
        int number = U16(offset + 2);
        int nameIndex = U16(offset + 4);
        var position = Vec3(offset + 16);
        // The file stores W first (offset 28) and then X, Y, Z; the constructor takes X, Y, Z, W,
        // hence the reordering.
        var orientation = new System.Numerics.Quaternion(F32(offset + 32), F32(offset + 36), F32(offset + 40), F32(offset + 28));
        // Each array definition is an offset and a count; the definitions are 12 bytes apart, so
        // four bytes of each are not read.
        var (childOffsetsOffset, childCount) = ArrayDef(offset + 44);
        var (controllersOffset, controllerCount) = ArrayDef(offset + 56);
        var (dataOffset, dataCount) = ArrayDef(offset + 68);

        // Node-type-specific header (after the 80-byte base), in node-flag bit order.
        uint h = offset + 80;
        MdlLight light = null;
        MdlEmitter emitter = null;
        string referenceModel = null;
        bool reattachable = false;
        MdlMesh mesh = null;
        // Animation trees pass geometry: false, so only geometry nodes read these headers, even if
        // animation node flags carry the same bits.
        if (geometry)
        {
            if ((flags & MdlNodeFlags.Light) != 0) { light = ReadLight(h); h += 92; }
            if ((flags & MdlNodeFlags.Emitter) != 0) { emitter = ReadEmitter(h); h += 224; }
            if ((flags & MdlNodeFlags.Reference) != 0)
            {
                referenceModel = FixedString(h, 32);
                reattachable = U32(h + 32) != 0;
                h += 36;
            }
            if ((flags & MdlNodeFlags.Mesh) != 0)
                mesh = ReadMesh(h, flags);
        }

        // Names outside the table fall back to "node" plus the index; for example, index 40 with
        // 30 names gives node40.
        var node = new MdlNode
        {
            Name = nameIndex < _names.Length ? _names[nameIndex] : $"node{nameIndex}",
            NodeNumber = number,
            NameIndex = nameIndex,
            Flags = flags,
            Parent = parent,
            Position = position,
            Orientation = orientation,
            Mesh = mesh,
            Light = light,
            Emitter = emitter,
            ReferenceModel = referenceModel,
            Reattachable = reattachable,
        };
        // Null during animation parsing; TryAdd keeps the first node seen when the same geometry
        // offset is reached through two parents.
        _nodesByOffset?.TryAdd(offset, node);

        ReadControllers(node, controllersOffset, controllerCount, dataOffset, dataCount);

        for (int i = 0; i < childCount; i++)
        {
            uint childOffset = U32(childOffsetsOffset + (uint)(i * 4));
            node.Children.Add(ReadNode(childOffset, node, depth + 1, geometry));
        }

        // Removing the offset on the way out is what lets siblings and cousins share an offset
        // without tripping the ancestor check.
        _ancestorOffsets.Remove(offset);
        return node;
    }

    /// <summary>
    /// Controller records are 16 bytes. timeIndex and dataIndex count 4-byte floats from
    /// dataOffset, the node's controller data block, so the key times and values of all its
    /// controllers share one float array. The low nibble of the column byte is the column count,
    /// and bit 0x10 marks Bezier keys, which store three values per column per row.
    /// </summary>
    private void ReadControllers(MdlNode node, uint offset, uint count, uint dataOffset, uint dataCount)
    {
        for (int i = 0; i < count; i++)
        {
            uint c = offset + (uint)(i * 16);
            var type = (MdlControllerType)U32(c);
            int rowCount = U16(c + 6);
            int timeIndex = U16(c + 8);
            int dataIndex = U16(c + 10);
            byte columnByte = Byte(c + 12);
            bool bezier = (columnByte & 0x10) != 0;
            int columns = columnByte & 0x0F;

            var times = new float[rowCount];
            for (int r = 0; r < rowCount; r++)
                times[r] = F32(dataOffset + (uint)((timeIndex + r) * 4));

            float[] values;
            // Example: an orientation controller with two columns and 3 rows reads 3 packed words
            // and produces 12 floats (X, Y, Z, W per row), reported as four plain columns.
            if (type == MdlControllerType.Orientation && columns == 2)
            {
                // Packed-quaternion compression: one 32-bit word per row.
                values = new float[rowCount * 4];
                for (int r = 0; r < rowCount; r++)
                {
                    var q = DecompressQuaternion(U32(dataOffset + (uint)((dataIndex + r) * 4)));
                    values[r * 4] = q.X;
                    values[r * 4 + 1] = q.Y;
                    values[r * 4 + 2] = q.Z;
                    values[r * 4 + 3] = q.W;
                }
                columns = 4;
                bezier = false;
            }
            else
            {
                // Example: 3 columns with Bezier gives 9 floats per row, so 2 rows read 18
                // consecutive floats starting at dataIndex.
                int perRow = bezier ? columns * 3 : columns;
                values = new float[rowCount * perRow];
                for (int k = 0; k < values.Length; k++)
                    values[k] = F32(dataOffset + (uint)((dataIndex + k) * 4));
            }

            node.Controllers.Add(new MdlController { Type = type, Columns = columns, Bezier = bezier, Times = times, Values = values });
        }
    }

    /// <summary>
    /// Bits 0–10 give X and bits 11–21 give Y, each mapped from 0..2047 by /1023 - 1; the top 10
    /// bits give Z via /511 - 1. W is rebuilt so the quaternion has unit length with W &gt;= 0; for
    /// example, fields 1023, 1023, 511 give (0, 0, 0, 1). When X, Y, Z reach length 1 or more, for
    /// example all fields zero giving (-1, -1, -1), W is 0 and the vector is normalized instead,
    /// here to about (-0.577, -0.577, -0.577, 0).
    /// </summary>
    private static System.Numerics.Quaternion DecompressQuaternion(uint packed)
    {
        float x = ((packed & 0x7FF) / 1023f) - 1f;
        float y = (((packed >> 11) & 0x7FF) / 1023f) - 1f;
        float z = ((packed >> 22) / 511f) - 1f;
        float sq = x * x + y * y + z * z;
        return sq < 1f
            ? new System.Numerics.Quaternion(x, y, z, MathF.Sqrt(1f - sq))
            : System.Numerics.Quaternion.Normalize(new System.Numerics.Quaternion(x, y, z, 0f));
    }

    /// <summary>
    /// Every field comes from a fixed offset inside the emitter header; strings are NUL-trimmed
    /// fixed-width fields, and each boolean is true for any nonzero word or byte.
    /// </summary>
    private MdlEmitter ReadEmitter(uint h)
    {
        return new MdlEmitter
        {
            DeadSpace = F32(h), BlastRadius = F32(h + 4), BlastLength = F32(h + 8),
            BranchCount = (int)U32(h + 12), ControlPointSmoothing = F32(h + 16),
            XGrid = (int)U32(h + 20), YGrid = (int)U32(h + 24), SpawnType = (int)U32(h + 28),
            Update = FixedString(h + 32, 32), Render = FixedString(h + 64, 32),
            Blend = FixedString(h + 96, 32), Texture = FixedString(h + 128, 32),
            ChunkName = FixedString(h + 160, 16),
            TwoSided = U32(h + 176) != 0, Loop = U32(h + 180) != 0,
            RenderOrder = U16(h + 184), FrameBlending = _mdl[Abs(h + 186)] != 0,
            Flags = U32(h + 220),
        };
    }

    /// <summary>
    /// The flare count is taken from the texture-name array. Sizes, positions and color shifts are
    /// matched by index and fall back to 0 or Vector3.Zero when their own array is shorter; for
    /// example, 3 textures and 2 sizes give a third flare with size 0. FlareColorShiftCount keeps
    /// the raw color-shift count even when it differs from the flare count.
    /// </summary>
    private MdlLight ReadLight(uint h)
    {
        var (flareSizesOffset, sizeCount) = ArrayDef(h + 16);
        var (flarePosOffset, posCount) = ArrayDef(h + 28);
        var (colorShiftsOffset, colorCount) = ArrayDef(h + 40);
        var (texNamesOffset, texCount) = ArrayDef(h + 52);

        IReadOnlyList<MdlFlare> flares = Array.Empty<MdlFlare>();
        if (texCount > 0)
        {
            // Caps the array size before allocating; the individual name pointers are
            // bounds-checked only by the byte helpers as they are read.
            if (texCount > 4096)
                throw new InvalidDataException($"Light has {texCount} flare textures.");
            var list = new MdlFlare[texCount];
            for (uint i = 0; i < texCount; i++)
                list[i] = new MdlFlare(
                    CString(U32(texNamesOffset + i * 4)),
                    i < sizeCount ? F32(flareSizesOffset + i * 4) : 0,
                    i < posCount ? F32(flarePosOffset + i * 4) : 0,
                    i < colorCount ? Vec3(colorShiftsOffset + i * 12) : System.Numerics.Vector3.Zero);
            flares = list;
        }

        return new MdlLight
        {
            FlareRadius = F32(h),
            Priority = (int)U32(h + 64),
            AmbientOnly = U32(h + 68) != 0,
            DynamicType = (int)U32(h + 72),
            AffectDynamic = U32(h + 76) != 0,
            Shadow = U32(h + 80) != 0,
            Flare = U32(h + 84) != 0,
            Fading = U32(h + 88) != 0,
            Flares = flares,
            FlareColorShiftCount = (int)colorCount,
        };
    }

    /// <summary>
    /// Reads the fixed mesh header, then reads vertex attributes from the MDX buffer when its block
    /// fits, and otherwise takes positions from the MDL vertex array. Data after the header (saber
    /// arrays, skin or dangly headers) begins at afterHeader, whose position depends on the TSL
    /// flag.
    /// </summary>
    private MdlMesh ReadMesh(uint h, MdlNodeFlags flags)
    {
        // Face array
        var (facesOffset, faceCount) = ArrayDef(h + 8);
        float radius = F32(h + 44);
        var average = Vec3(h + 48);
        var diffuse = Vec3(h + 60);
        var ambient = Vec3(h + 72);
        int hint = (int)U32(h + 84);
        string tex0 = FixedString(h + 88, 32);
        string tex1 = FixedString(h + 120, 32);

        // Animated-texture properties
        bool animated = U32(h + 232) != 0;
        var direction = new System.Numerics.Vector2(F32(h + 236), F32(h + 240));
        float jitter = F32(h + 244);
        float jitterSpeed = F32(h + 248);

        // The MDX attribute offsets are byte offsets within one vertex record of mdxStride bytes;
        // a negative value makes the reader skip that attribute.
        int mdxStride = (int)U32(h + 252);
        uint mdxDataFlags = U32(h + 256);
        int mdxPosOffset = I32(h + 260);
        int mdxNormalOffset = I32(h + 264);
        int mdxColorOffset = I32(h + 268);
        int mdxUvOffset = I32(h + 272);
        int mdxUv2Offset = I32(h + 276);
        int mdxTangentOffset = I32(h + 288);

        int vertexCount = U16(h + 304);
        bool lightmapped = Byte(h + 308) != 0;
        bool background = Byte(h + 310) != 0;
        bool rotateTexture = Byte(h + 309) != 0;
        bool shadow = Byte(h + 311) != 0;
        bool render = Byte(h + 313) != 0;
        bool beaming = Byte(h + 312) != 0;
        // HologramDoNotDraw is TSL-only.
        bool hologramDoNotDraw = _isTsl && Byte(h + 320) != 0;

        // Example: a TSL mesh at h reads the MDX data pointer at h + 332 and the vertex array
        // pointer at h + 336, and its trailing data starts at h + 340.
        int ptrExtra = _isTsl ? 8 : 0; // the TSL mesh header is 8 bytes longer
        uint mdxDataOffset = U32(h + 324 + (uint)ptrExtra);
        uint vertArrayOffset = U32(h + 328 + (uint)ptrExtra);

        uint afterHeader = h + (uint)(_isTsl ? 332 + 8 : 332);

        // The long cast keeps the end calculation from wrapping. With an empty MDX buffer, or with
        // a stride or vertex count of zero, every MDX-based array below is null and positions come
        // from the MDL. Example: offset 0, 100 vertices and stride 64 need at least 6400 MDX
        // bytes.
        bool mdxDataPresent = mdxStride > 0 && vertexCount > 0
            && mdxDataOffset + (long)vertexCount * mdxStride <= _mdx.Length;

        System.Numerics.Vector3[] positions;
        if (mdxDataPresent && mdxPosOffset >= 0)
            positions = MdxVec3Array(mdxDataOffset, mdxStride, mdxPosOffset, vertexCount);
        else
        {
            positions = new System.Numerics.Vector3[vertexCount];
            for (int i = 0; i < vertexCount; i++)
                positions[i] = Vec3(vertArrayOffset + (uint)(i * 12));
        }

        // Saberblades keep positions, UVs and normals in separate arrays after the
        // mesh header instead of in the MDX data.
        Vector2[] saberUvs = null;
        Vector3[] saberNormals = null;
        // Saber meshes replace whatever positions were read above; a saber with zero vertices
        // keeps the earlier empty array and is not marked Saber.
        if ((flags & MdlNodeFlags.Saber) != 0 && vertexCount > 0)
        {
            uint vertOffset = U32(afterHeader);
            uint uvOffset = U32(afterHeader + 4);
            uint normOffset = U32(afterHeader + 8);
            positions = new System.Numerics.Vector3[vertexCount];
            saberUvs = new Vector2[vertexCount];
            saberNormals = new System.Numerics.Vector3[vertexCount];
            for (int i = 0; i < vertexCount; i++)
            {
                positions[i] = Vec3(vertOffset + (uint)(i * 12));
                saberUvs[i] = new Vector2(F32(uvOffset + (uint)(i * 8)), F32(uvOffset + (uint)(i * 8 + 4)));
                saberNormals[i] = Vec3(normOffset + (uint)(i * 12));
            }
        }

        // Faces are 32-byte records; bytes 20–25 are not read, and vertex indices are 16-bit.
        CheckArray(facesOffset, faceCount, 32);
        var faces = new MdlFace[faceCount];
        for (int i = 0; i < faceCount; i++)
        {
            uint f = facesOffset + (uint)(i * 32);
            faces[i] = new MdlFace
            {
                Normal = Vec3(f),
                PlaneDistance = F32(f + 12),
                Material = (int)U32(f + 16),
                V0 = U16(f + 26), V1 = U16(f + 28), V2 = U16(f + 30),
            };
        }

        MdlSkin skin = null;
        MdlDangly dangly = null;

        // Skin takes precedence: a node flagged as both skin and dangly yields only skin data when
        // MDX data is present, and only dangly data when it is not. A skin mesh without MDX data
        // and without the dangly flag gets neither.
        if ((flags & MdlNodeFlags.Skin) != 0 && mdxDataPresent)
            skin = ReadSkin(afterHeader, mdxDataOffset, mdxStride, vertexCount);
        else if ((flags & MdlNodeFlags.Dangly) != 0)
            dangly = ReadDangly(afterHeader, vertexCount);

        // TangentSpace needs three 12-byte vectors (36 bytes) to fit inside one vertex record and
        // is never built for sabers; Normals and Uv0 prefer the saber arrays over MDX data.
        return new MdlMesh
        {
            Texture0 = tex0,
            Texture1 = tex1,
            Diffuse = diffuse,
            Ambient = ambient,
            SphereRadius = radius,
            AveragePoint = average,
            TransparencyHint = hint,
            Render = render,
            Shadow = shadow,
            Lightmapped = lightmapped,
            BackgroundGeometry = background,
            Beaming = beaming,
            HologramDoNotDraw = hologramDoNotDraw,
            RotateTexture = rotateTexture,
            AnimateUv = animated,
            UvDirection = direction,
            UvJitter = jitter,
            UvJitterSpeed = jitterSpeed,
            Positions = positions,
            Normals = saberNormals ?? (mdxDataPresent && mdxNormalOffset >= 0 ? MdxVec3Array(mdxDataOffset, mdxStride, mdxNormalOffset, vertexCount) : null),
            Uv0 = saberUvs ?? (mdxDataPresent && mdxUvOffset >= 0 ? MdxVec2Array(mdxDataOffset, mdxStride, mdxUvOffset, vertexCount) : null),
            Saber = saberUvs is not null,
            Uv1 = mdxDataPresent && mdxUv2Offset >= 0 ? MdxVec2Array(mdxDataOffset, mdxStride, mdxUv2Offset, vertexCount) : null,
            Colors = mdxDataPresent && mdxColorOffset >= 0 ? MdxColorArray(mdxDataOffset, mdxStride, mdxColorOffset, vertexCount) : null,
            MdxFlags = mdxDataFlags,
            TangentSpace = mdxDataPresent && saberUvs is null && mdxTangentOffset >= 0 && mdxTangentOffset + 36 <= mdxStride
                ? MdxTangentArray(mdxDataOffset, mdxStride, mdxTangentOffset, vertexCount) : null,
            Faces = faces,
            Skin = skin,
            Dangly = dangly,
        };
    }

    /// <summary>
    /// weightsOffset and boneIndicesOffset are byte offsets within each MDX vertex record. Every
    /// vertex contributes four weights and four bone indices, with the indices stored as floats and
    /// truncated to int. The bone reference array holds node numbers as floats, one per bone slot.
    /// </summary>
    private MdlSkin ReadSkin(uint h, uint mdxDataOffset, int mdxStride, int vertexCount)
    {
        int weightsOffset = I32(h + 12);
        int boneIndicesOffset = I32(h + 16);
        uint qBoneRefs = U32(h + 20);
        uint boneRefCount = U32(h + 24);

        // Index = bone index, value = node number. Other slots stay -1.
        var byNodeId = new Dictionary<int, int>();
        // Example: references 3.0, 7.0, 3.0 map node 3 to slot 0 (TryAdd ignores the duplicate)
        // and node 7 to slot 1. The array built below then has length 8 and holds -1 everywhere
        // except at indices 3 and 7. Negative numbers and numbers above 65535 are dropped.
        for (int i = 0; i < boneRefCount; i++)
        {
            int nodeId = (int)F32(qBoneRefs + (uint)(i * 4));
            if (nodeId >= 0 && nodeId <= ushort.MaxValue)
                byNodeId.TryAdd(nodeId, i);
        }
        // Sized by the largest surviving node number plus one; with no usable references, it has a
        // single -1 slot.
        var boneIndices = new int[(byNodeId.Count == 0 ? 0 : byNodeId.Keys.Max()) + 1];
        Array.Fill(boneIndices, -1);
        foreach (var (nodeId, index) in byNodeId)
            boneIndices[nodeId] = index;

        var weights = new float[vertexCount * 4];
        var indices = new int[vertexCount * 4];
        for (int v = 0; v < vertexCount; v++)
        {
            // Vertex v's record starts at mdxDataOffset + v * mdxStride; for example, v = 2 with
            // stride 64 starts 128 bytes in.
            int vertex = (int)mdxDataOffset + v * mdxStride;
            for (int i = 0; i < 4; i++)
            {
                weights[v * 4 + i] = MdxF32(vertex + weightsOffset + i * 4);
                indices[v * 4 + i] = (int)MdxF32(vertex + boneIndicesOffset + i * 4);
            }
        }

        // The 17 16-bit entries at +64 are copied as stored.
        var slotTable = new ushort[17];
        for (int i = 0; i < 17; i++)
            slotTable[i] = U16(h + 64 + (uint)(i * 2));

        return new MdlSkin
        {
            BoneWeights = weights,
            BoneIndices = indices,
            BoneNodeNumbers = boneIndices,
            SlotTable = slotTable,
        };
    }

    /// <summary>
    /// Constraints are one float each and are range-checked by CheckArray before allocation. Rest
    /// positions are read only when the whole block of vertexCount 12-byte vectors fits in the MDL,
    /// where the leading 12 is the file header that Vec3 adds through Abs; otherwise RestPositions
    /// is null. Example: 50 vertices at offset 1000 need 12 + 1000 + 600 = 1612 bytes.
    /// </summary>
    private MdlDangly ReadDangly(uint h, int vertexCount)
    {
        var (constraintsOffset, constraintCount) = ArrayDef(h);
        float displacement = F32(h + 12);
        float tightness = F32(h + 16);
        float period = F32(h + 20);
        uint restOffset = U32(h + 24);

        CheckArray(constraintsOffset, constraintCount, 4);
        var constraints = new float[constraintCount];
        for (int i = 0; i < constraintCount; i++)
            constraints[i] = F32(constraintsOffset + (uint)(i * 4));

        System.Numerics.Vector3[] rest = null;
        if (vertexCount > 0 && 12L + restOffset + vertexCount * 12L <= _mdl.Length)
        {
            rest = new System.Numerics.Vector3[vertexCount];
            for (int i = 0; i < vertexCount; i++)
                rest[i] = Vec3(restOffset + (uint)(i * 12));
        }

        return new MdlDangly { Constraints = constraints, Displacement = displacement, Tightness = tightness, Period = period, RestPositions = rest };
    }

    /// <summary>
    /// Element i is read from dataOffset + i * stride + attributeOffset in the MDX buffer; the
    /// checked cast fails on data offsets above int.MaxValue, which Read reports as invalid data.
    /// </summary>
    private Vector3[] MdxVec3Array(uint dataOffset, int stride, int attributeOffset, int count)
    {
        var values = new Vector3[count];
        for (int i = 0; i < count; i++)
        {
            int p = checked((int)dataOffset) + (i * stride) + attributeOffset;
            values[i] = new Vector3(MdxF32(p), MdxF32(p + 4), MdxF32(p + 8));
        }

        return values;
    }

    /// <summary>
    /// Each vertex yields three consecutive 12-byte vectors, stored flat so that vertex i occupies
    /// indices 3i to 3i + 2; the step between them is FileHeaderSize, which is 12.
    /// </summary>
    private Vector3[] MdxTangentArray(uint dataOffset, int stride, int attributeOffset, int count)
    {
        var values = new Vector3[count * 3];
        for (int i = 0; i < count; i++)
        {
            int p = checked((int)dataOffset) + (i * stride) + attributeOffset;
            for (int k = 0; k < 3; k++, p += FileHeaderSize)
                values[(i * 3) + k] = new Vector3(MdxF32(p), MdxF32(p + 4), MdxF32(p + 8));
        }

        return values;
    }

    private Vector2[] MdxVec2Array(uint dataOffset, int stride, int attributeOffset, int count)
    {
        var values = new Vector2[count];
        for (int i = 0; i < count; i++)
        {
            int p = checked((int)dataOffset) + (i * stride) + attributeOffset;
            values[i] = new Vector2(MdxF32(p), MdxF32(p + 4));
        }

        return values;
    }

    /// <summary>
    /// Colors are read as three floats per vertex, with alpha set to 1.
    /// </summary>
    private Vector4[] MdxColorArray(uint dataOffset, int stride, int attributeOffset, int count)
    {
        var values = new Vector4[count];
        for (int i = 0; i < count; i++)
        {
            int p = checked((int)dataOffset) + (i * stride) + attributeOffset;
            values[i] = new Vector4(MdxF32(p), MdxF32(p + 4), MdxF32(p + 8), 1f);
        }

        return values;
    }

    // ---- byte helpers ----

    private (uint Offset, uint Count) ArrayDef(uint pos) => (U32(pos), U32(pos + 4));

    /// <summary>
    /// In C#, uint times int is computed as long, so a huge count cannot wrap the end position.
    /// Example: offset 100 with 10 entries of 4 bytes ends at 12 + 100 + 40 = 152, which must not
    /// exceed the MDL length. A count of zero passes with any offset.
    /// </summary>
    private void CheckArray(uint offset, uint count, int elementSize)
    {
        if (count > 0 && Abs(offset) + count * elementSize > _mdl.Length)
            throw new InvalidDataException("MDL array extends past the end of the data.");
    }
    // Header positions are relative to the data after the 12 file-header bytes.
    private int Abs(uint pos) => checked((int)(FileHeaderSize + pos));
    /// <summary>
    /// Takes an absolute position, skipping the 12-byte adjustment; it is used only for the format
    /// check in ReadModel.
    /// </summary>
    private uint U32Abs(int pos) => BinaryPrimitives.ReadUInt32LittleEndian(_mdl.AsSpan(pos, 4));
    private uint U32(uint pos) => BinaryPrimitives.ReadUInt32LittleEndian(_mdl.AsSpan(Abs(pos), 4));
    private int I32(uint pos) => BinaryPrimitives.ReadInt32LittleEndian(_mdl.AsSpan(Abs(pos), 4));
    private ushort U16(uint pos) => BinaryPrimitives.ReadUInt16LittleEndian(_mdl.AsSpan(Abs(pos), 2));
    private byte Byte(uint pos) => _mdl[Abs(pos)];
    private float F32(uint pos) => BinaryPrimitives.ReadSingleLittleEndian(_mdl.AsSpan(Abs(pos), 4));
    private Vector3 Vec3(uint pos) => new(F32(pos), F32(pos + 4), F32(pos + 8));
    private float MdxF32(int pos) => BinaryPrimitives.ReadSingleLittleEndian(_mdx.AsSpan(pos, 4));

    /// <summary>
    /// Reads exactly length bytes and cuts at the first NUL; a field without a NUL returns all
    /// length characters.
    /// </summary>
    private string FixedString(uint pos, int length)
    {
        var span = _mdl.AsSpan(Abs(pos), length);
        int nul = span.IndexOf((byte)0);
        return Encoding.ASCII.GetString(nul >= 0 ? span[..nul] : span);
    }

    /// <summary>
    /// Reads up to the first NUL, or to the end of the MDL data if no NUL follows.
    /// </summary>
    private string CString(uint pos)
    {
        var span = _mdl.AsSpan(Abs(pos));
        int nul = span.IndexOf((byte)0);
        return Encoding.ASCII.GetString(nul >= 0 ? span[..nul] : span);
    }
}
