/*
 * Semantic type model for checked scripts: shared primitive types, engine types and struct types,
 * each with its stack size in bytes and, for single-slot kinds, an NCS type code. Structs lay
 * their members out back to back, sum the member sizes into their own size, and create their
 * NssType once on first use. A check result pairs an outcome with the checked program and
 * diagnostics.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Pelbenia.Core.Scripting.Compiler;

using File = String;

// ---------------------------------------------------------------------------
// Semantic model
// ---------------------------------------------------------------------------

/// <summary>
/// A Type known to the script: a primitive, an engine type, or a struct.
/// </summary>
public sealed class NssType {
    /// <summary>
    /// The constructor is private, so these are the only instances of each primitive, and they can
    /// be compared by reference.
    /// </summary>
    public static readonly NssType Void   = new NssType(NssTypeKind.Void,   "void");
    public static readonly NssType Int    = new NssType(NssTypeKind.Int,    "int");
    public static readonly NssType Float  = new NssType(NssTypeKind.Float,  "float");
    public static readonly NssType String = new NssType(NssTypeKind.String, "string");
    public static readonly NssType Object = new NssType(NssTypeKind.Object, "object");
    public static readonly NssType Vector = new NssType(NssTypeKind.Vector, "vector");
    public static readonly NssType Action = new NssType(NssTypeKind.Action, "action");

    /// <summary>
    /// The engine index defaults to -1 and the struct to null for kinds that do not use them.
    /// </summary>
    private NssType(NssTypeKind kind, string name, int engineIndex = -1, NssStruct structure = null) {
        Kind        = kind;
        Name        = name;
        EngineIndex = engineIndex;
        Struct      = structure;
    }

    /// <summary>
    /// Each call makes a new instance, and NssType has no Equals override, so two calls with the
    /// same index are different objects. Index 2 gives slot type code 16 + 2 = 18.
    /// </summary>
    public static NssType Engine(int index,         string name)      { return new NssType(NssTypeKind.Engine, name, index, null); }
    /// <summary>
    /// The name is prefixed, so a struct named loc gets the name "struct loc". Use NssStruct.Type
    /// to get the cached instance.
    /// </summary>
    public static NssType StructOf(NssStruct structure) { return new NssType(NssTypeKind.Struct, "struct " + structure.Name, -1, structure); }

    public NssTypeKind Kind        { get; }
    public string      Name        { get; }
    /// <summary>NCS type byte for an engine type.</summary>
    public int         EngineIndex { get; }
    /// <summary>
    /// Null for every kind other than Struct.
    /// </summary>
    public NssStruct   Struct      { get; }

    /// <summary>Bytes used on the runtime stack.</summary>
    public int Size => Kind switch {
        NssTypeKind.Void   => 0,
        NssTypeKind.Action => 0,
        NssTypeKind.Vector => 12,
        NssTypeKind.Struct => Struct.Size,
        _                  => 4
    };

    /// <summary>
    /// NCS type code of a value of this type.
    /// </summary>
    public NcsType SlotType => Kind switch {
        NssTypeKind.Int    => NcsType.Int,
        NssTypeKind.Float  => NcsType.Float,
        NssTypeKind.String => NcsType.String,
        NssTypeKind.Object => NcsType.Object,
        NssTypeKind.Engine => (NcsType)(16 + EngineIndex),
        _                  => throw new InvalidOperationException(Name + " has no single slot type")
    };

    public override string ToString() {
        return Name;
    }
}

/// <summary>
/// A script structure: a sequence of members laid out without padding.
/// </summary>
public sealed class NssStruct {
    /// <summary>
    /// Cache behind Type, null until it is first read.
    /// </summary>
    private NssType _type;

    public NssStruct(string name, IReadOnlyList<NssStructMember> members) {
        Name    = name;
        Members = members;
        // No padding, so a vector member (12) plus an int member (4) gives a size of 16. Offsets
        // are not computed here; each member carries its own.
        Size    = members.Sum(m => m.Type.Size);
    }

    public string                        Name    { get; }
    public IReadOnlyList<NssStructMember> Members { get; }
    public int                           Size    { get; }
    /// <summary>
    /// Created on the first read and reused after that, so every read returns the same NssType for
    /// this struct.
    /// </summary>
    public NssType                       Type    => _type ??= NssType.StructOf(this);

    /// <summary>
    /// Linear, case-sensitive search that returns the first member with the name, or null when none
    /// matches.
    /// </summary>
    public NssStructMember Member(string memberName) {
        foreach (NssStructMember member in Members)
            if (member.Name == memberName)
                return member;
        return null;
    }
}

/// <summary>
/// Offset is the member's byte position inside its struct, and Size comes from its type.
/// </summary>
public sealed record NssStructMember(string Name, NssType Type, int Offset) {
    public int Size => Type.Size;

    /// <summary>The three floats that make up a vector.</summary>
    public static readonly IReadOnlyList<NssStructMember> VectorMembers = [
        new NssStructMember("x", NssType.Float, 0),
        new NssStructMember("y", NssType.Float, 4),
        new NssStructMember("z", NssType.Float, 8)
    ];
}

/// <summary>
/// In the results built by the compiler, Program is non-null only when the outcome is Checked.
/// </summary>
public sealed record NssCheckResult(NssOutcome Outcome, NssProgram Program, IReadOnlyList<NssDiagnostic> Diagnostics) {
    public IEnumerable<NssDiagnostic> Errors => Diagnostics.Where(d => d.Severity == NssSeverity.Error);
}
