/*
 * A compile-time constant that keeps its type together with one field for each kind of payload.
 * Each factory sets only the field that matches the type and zeroes the rest. Because the record
 * struct's equality compares every field, two values of the same type are equal exactly when their
 * payloads are equal.
 */
using System;
using System.Runtime.CompilerServices;

namespace Pelbenia.Core.Scripting.Compiler
{
    // ── Constant values ────────────────────────────────────────────────
    // A compile‑time value and its type in one.
    public readonly record struct NssValue(
        NssType Type,
        int Int = 0,
        float Float = 0f,
        string String = null,
        float X = 0f,
        float Y = 0f,
        float Z = 0f)
    {
        public static NssValue OfInt(int value)
            => new(NssType.Int, value, 0f, null, 0f, 0f, 0f);

        public static NssValue OfFloat(float value)
            => new(NssType.Float, 0, value, null, 0f, 0f, 0f);

        public static NssValue OfString(string value)
            => new(NssType.String, 0, 0f, value, 0f, 0f, 0f);

        /// <summary>
        /// An object constant reuses the Int field to hold its id, which is why ToString prints Int
        /// for both the Int and Object kinds.
        /// </summary>
        public static NssValue OfObject(int id)
            => new(NssType.Object, id, 0f, null, 0f, 0f, 0f);

        public static NssValue OfVector(float x, float y, float z)
            => new(NssType.Vector, 0, 0f, null, x, y, z);

        /// <summary>
        /// Only ints and floats can be negated, so OfInt(5) becomes OfInt(-5) while any other kind
        /// returns null.
        /// </summary>
        public NssValue? Negated() => Type.Kind switch
        {
            NssTypeKind.Int => OfInt(-Int),
            NssTypeKind.Float => OfFloat(-Float),
            _ => null
        };

        /// <summary>
        /// Kinds that have no printable payload fall back to the type's name.
        /// </summary>
        public override string ToString() => Type.Kind switch
        {
            NssTypeKind.Int or NssTypeKind.Object => $"{Type} {Int}",
            NssTypeKind.Float => $"float {Float}",
            NssTypeKind.String => "string \"" + String + "\"",
            NssTypeKind.Vector => $"vector [{X}, {Y}, {Z}]",
            _ => Type.Name
        };
    }
}
