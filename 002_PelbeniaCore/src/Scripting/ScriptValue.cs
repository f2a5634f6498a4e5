namespace Pelbenia.Core.Scripting;

// A value on the NCS stack. The four common cases hold their value inline, so
// pushing one never allocates -- strings are references, object ids are uints.
// Everything else rides in RawRef
public readonly struct ScriptValue : IEquatable<ScriptValue>
{
  internal readonly NwType Kind;

  // Raw inline storage -- which one is read is selected by Kind
  internal readonly int RawInt;
  internal readonly float RawFloat;
  internal readonly object RawRef;

  /// <summary>
  /// Only the field chosen by Kind has meaning; the others are left at zero or null.
  /// </summary>
  internal ScriptValue(NwType type, int i, float f, object r = null)
  {
    Kind = type;
    RawInt = i;
    RawFloat = f;
    RawRef = r;
  }

  public NwType Type => Kind;

  public static ScriptValue FromInt(int value) => new(NwType.Int, value, 0, null);
  public static ScriptValue FromFloat(float value) => new(NwType.Float, 0, value, null);
  public static ScriptValue FromString(string value) => new(NwType.String, 0, 0, value);
  /// <summary>
  /// The uint is stored bit for bit in RawInt, so 0x7F000000 round-trips through Object unchanged.
  /// </summary>
  public static ScriptValue FromObject(uint id) => new(NwType.Object, (int)id, 0, null);
  public static ScriptValue FromEngine(NwType type, object value) => new(type, 0, 0, value);

  // What a new local holds before assignment: zero, the empty string, the
  // invalid object (0x7F000000), or no engine value
  public static ScriptValue Default(NwType type) => type switch
  {
    NwType.Int => FromInt(0),
    NwType.Float => FromFloat(0),
    NwType.String => FromString(""),
    NwType.Object => FromObject(ScriptObjects.Invalid),
    _ => FromEngine(type, null)
  };

  public int Int => RawInt;
  public float Float => RawFloat;
  /// <summary>
  /// A string value whose reference is null reads back as the empty string. The same holds when
  /// String is read from a non-string value.
  /// </summary>
  public string String => RawRef as string ?? "";
  public uint Object => (uint)RawInt;
  public object Engine => RawRef;

  /// <summary>
  /// Values of different types are never equal. Two strings compare equal when one holds null and
  /// the other holds the empty string, because both read as the empty string.
  /// </summary>
  public bool Equals(ScriptValue other) => Type == other.Type && Type switch
  {
    NwType.Float => RawFloat.Equals(other.RawFloat),
    NwType.String => String == other.String,
    NwType.Int or NwType.Object => RawInt == other.RawInt,
    _ => Equals(RawRef, other.RawRef)
  };

  public override bool Equals(object obj) => obj is ScriptValue other && Equals(other);
  /// <summary>
  /// This hashes all the raw fields, so values that are equal must have identical fields for the
  /// hash to agree. A null string and an empty string are equal but may hash differently.
  /// </summary>
  public override int GetHashCode() => HashCode.Combine(Type, RawInt, RawFloat, RawRef);

  public override string ToString() => Type switch
  {
    NwType.Int => RawInt.ToString(System.Globalization.CultureInfo.InvariantCulture),
    NwType.Float => RawFloat.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
    NwType.String => $"\"{String}\"",
    NwType.Object => $"object 0x{Object:X8}",
    _ => $"{Type}({RawRef})"
  };
}

// A script parked across turns: the program it resumes in and the address
// it resumes at, what its locals and globals hold, and who its caller is.
// It also keeps the stack size it stopped at
public sealed class ScriptClosure
{
  internal ScriptClosure(NcsProgram program, int resumeAddress, ScriptValue[] globals, ScriptValue[] locals, uint caller, int stackSize = 0)
  {
    Program = program;
    ResumeAddress = resumeAddress;
    Globals = globals;
    Locals = locals;
    Caller = caller;
    StackSize = stackSize;
  }

  public NcsProgram Program { get; }
  public int ResumeAddress { get; }
  internal ScriptValue[] Globals { get; }
  internal ScriptValue[] Locals { get; }
  public System.Collections.Generic.IReadOnlyList<ScriptValue> GlobalValues => Globals;
  public System.Collections.Generic.IReadOnlyList<ScriptValue> LocalValues => Locals;
  public int StackSize { get; }
  public uint Caller { get; }

  /// <summary>
  /// The same instance comes back when the caller is unchanged. Otherwise the copy shares the
  /// Globals and Locals arrays; they are not cloned.
  /// </summary>
  public ScriptClosure WithCaller(uint caller) => caller == Caller ? this : new ScriptClosure(Program, ResumeAddress, Globals, Locals, caller, StackSize);

  // The same closure, resuming in another instance of its program
  internal ScriptClosure WithProgram(NcsProgram program) => ReferenceEquals(program, Program) ? this : new ScriptClosure(program, ResumeAddress, Globals, Locals, Caller, StackSize);
}
