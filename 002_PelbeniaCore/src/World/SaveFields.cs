/*
 * Builds a new GFF struct one field at a time through chained calls. Each call writes the live
 * value when one is given, otherwise the source struct's value under the same label, then a fixed
 * default. The numeric writers share one lookup and cast to the field's width. Position writes
 * coordinates and either keeps or rebuilds the orientation vector from a facing angle. A null
 * source is replaced by an empty struct, so every lookup falls to its default.
 */
using System;
using System.Linq;
using System.Numerics;
using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Game;

namespace Pelbenia.Core.World
{
    /// <summary>
    /// An output save struct, built field by field, with live values first
    /// and the source struct as fallback.
    /// </summary>
    internal sealed class SaveFields
    {
        /// <summary>
        /// A shared empty struct used when no source is given, so lookups return their defaults.
        /// </summary>
        private static readonly GffStruct Empty = new(0);

        private readonly GffStruct _source;

        public SaveFields(GffStruct source, uint structType = 0)
        {
            _source = source ?? Empty;
            Struct = new GffStruct(structType);
        }

        public GffStruct Struct { get; }

        public GffStruct Source => _source;

        // live value first, template as fallback
        private long Number(string label, long? live, long fallback)
        {
            // A live value wins even when it is zero; only null consults the source.
            return live ?? _source.GetInteger(label, fallback);
        }

        public SaveFields Byte(string label, long? live = null, long fallback = 0)
        {
            // The cast truncates to the field width: a value of 300 is written as 44.
            Struct.Set(label, GffFieldType.Byte, (byte)Number(label, live, fallback));
            return this;
        }

        public SaveFields Byte(string label, bool live)
        {
            // Writes 1 for true and 0 for false and never consults the source.
            return Byte(label, live ? 1 : 0);
        }

        public SaveFields Char(string label, long? live = null, long fallback = 0)
        {
            Struct.Set(label, GffFieldType.Char, (sbyte)Number(label, live, fallback));
            return this;
        }

        public SaveFields Word(string label, long? live = null, long fallback = 0)
        {
            Struct.Set(label, GffFieldType.Word, (ushort)Number(label, live, fallback));
            return this;
        }

        public SaveFields Short(string label, long? live = null, long fallback = 0)
        {
            Struct.Set(label, GffFieldType.Short, (short)Number(label, live, fallback));
            return this;
        }

        public SaveFields DWord(string label, long? live = null, long fallback = 0)
        {
            Struct.Set(label, GffFieldType.DWord, (uint)Number(label, live, fallback));
            return this;
        }

        public SaveFields Int(string label, long? live = null, long fallback = 0)
        {
            Struct.Set(label, GffFieldType.Int, (int)Number(label, live, fallback));
            return this;
        }

        /// <summary>
        /// A repeated field: added as-is, even when the label already exists.
        /// </summary>
        public SaveFields Repeat(string label, GffFieldType type, object value)
        {
            // AddRaw appends rather than replaces, unlike the Set used by every other writer here.
            Struct.AddRaw(new GffField(label, type, value));
            return this;
        }

        public SaveFields DWord64(string label, ulong value)
        {
            Struct.Set(label, GffFieldType.DWord64, value);
            return this;
        }

        public SaveFields Float(string label, float? live = null, float fallback = 0f)
        {
            Struct.Set(label, GffFieldType.Float, live ?? _source.GetFloat(label, fallback));
            return this;
        }

        public SaveFields String(string label, string live = null)
        {
            Struct.Set(label, GffFieldType.String, live ?? _source.GetString(label, ""));
            return this;
        }

        public SaveFields ResRef(string label, string live = null)
        {
            Struct.Set(label, GffFieldType.ResRef, live ?? _source.GetString(label, ""));
            return this;
        }

        public SaveFields Loc(string label)
        {
            // Always taken from the source; a missing label gives an empty LocString.
            Struct.Set(label, GffFieldType.LocString, _source.GetLocString(label) ?? new LocString());
            return this;
        }

        public SaveFields Binary(string label, byte[] live = null)
        {
            Struct.Set(label, GffFieldType.Binary, live ?? _source.Get<byte[]>(label, System.Array.Empty<byte>()));
            return this;
        }

        public SaveFields List(string label, GffList list)
        {
            Struct.Set(label, GffFieldType.List, list);
            return this;
        }

        public SaveFields CopyList(string label)
        {
            return List(label, _source.GetList(label));
        }

        public SaveFields Child(string label, GffStruct child)
        {
            Struct.Set(label, GffFieldType.Struct, child);
            return this;
        }

        /// <summary>
        /// Live position; the source's orientation is kept when it still
        /// matches the facing, otherwise it is rebuilt from the facing.
        /// </summary>
        public SaveFields Position(Vector3 position, float facing, bool orientation = true)
        {
            // Coordinates are always the live values; with orientation false, no orientation
            // fields are written.
            Float("XPosition", position.X).Float("YPosition", position.Y).Float("ZPosition", position.Z);
            if (orientation)
            {
                var x0 = _source.GetFloat("XOrientation");
                var y0 = _source.GetFloat("YOrientation");
                // The source vector is kept only when the source has XOrientation and its facing
                // equals the given facing exactly; any float difference rebuilds the vector.
                var same = _source.Contains("XOrientation") &&
                    GitFile.FacingFromVector(x0, y0) == facing;
                var (x, y) = same ? (x0, y0) : FacingVector(facing);
                Float("XOrientation", x).Float("YOrientation", y)
                    .Float("ZOrientation", _source.Contains("XOrientation") && x == x0 ? _source.GetFloat("ZOrientation") : 0f);
            }
            return this;
        }

        /// <summary>
        /// The vector is (-sin, cos) of the angle: facing 0 gives (0, 1), and facing π/2 gives (-1,
        /// about 0).
        /// </summary>
        public static (float X, float Y) FacingVector(float facing) =>
            (-MathF.Sin(facing), MathF.Cos(facing));
    }
}
