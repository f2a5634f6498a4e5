namespace Pelbenia.Core.Scripting;

/// <summary>
/// Has the same shape as IScriptEngine.Call, so one can stand in for the other.
/// </summary>
public delegate EngineResult EngineHandler(EngineCall call);

public enum HookPointKind {
    Rule,
    Event,
    Dispatch,
}

public enum HookType {
    Int,
    Float,
    Object,
    String,
}

public interface IScriptEngine {
    EngineResult Call(EngineCall call);
}

/// <summary>
/// Backed by byte; each value is the opcode byte in compiled script, so none of them may move.
/// </summary>
public enum NcsOpcode : byte {
    CopyDownSP = 1,
    ReserveStack = 2,
    CopyTopSP = 3,
    Constant = 4,
    Action = 5,
    LogicalAnd = 6,
    LogicalOr = 7,
    InclusiveOr = 8,
    ExclusiveOr = 9,
    BooleanAnd = 10,
    Equal = 11,
    NotEqual = 12,
    GreaterOrEqual = 13,
    Greater = 14,
    Less = 15,
    LessOrEqual = 16,
    ShiftLeft = 17,
    ShiftRight = 18,
    UnsignedShiftRight = 19,
    Add = 20,
    Subtract = 21,
    Multiply = 22,
    Divide = 23,
    Modulus = 24,
    Negate = 25,
    Complement = 26,
    MoveSP = 27,
    StoreStateAll = 28,
    Jump = 29,
    JumpSubroutine = 30,
    JumpIfZero = 31,
    Return = 32,
    Destruct = 33,
    Not = 34,
    DecrementSP = 35,
    IncrementSP = 36,
    JumpIfNotZero = 37,
    CopyDownBP = 38,
    CopyTopBP = 39,
    DecrementBP = 40,
    IncrementBP = 41,
    SaveBP = 42,
    RestoreBP = 43,
    StoreState = 44,
    Nop = 45,
}

/// <summary>
/// Each value is the type byte that follows an opcode. Pair types run 32 to 60 and leave gaps, so
/// values can't be worked out from position.
/// </summary>
public enum NcsType : byte {
    None = 0,
    Direct = 1,
    Int = 3,
    Float = 4,
    String = 5,
    Object = 6,
    Effect = 16,
    Event = 17,
    Location = 18,
    Talent = 19,
    IntInt = 32,
    FloatFloat = 33,
    ObjectObject = 34,
    StringString = 35,
    StructStruct = 36,
    IntFloat = 37,
    FloatInt = 38,
    EffectEffect = 48,
    EventEvent = 49,
    LocationLocation = 50,
    TalentTalent = 51,
    VectorVector = 58,
    VectorFloat = 59,
    FloatVector = 60,
}

public enum NwType {
    Void,
    Int,
    Float,
    String,
    Object,
    Vector,
    Effect,
    Event,
    Location,
    Talent,
    Action,
}

/// <summary>
/// Object ids that script code uses as fixed values.
/// </summary>
public static class ScriptObjects {
    /// <summary>
    /// 0x7F000000 marks the invalid object, so it must never be given out as a real id.
    /// </summary>
    public const uint Invalid = 0x7F000000u;
    /// <summary>
    /// Zero stands for the caller itself, so no real object can use id 0.
    /// </summary>
    public const uint Self = 0u;
}

/// <summary>
/// Internal opcodes kept apart from NcsOpcode. Their numbers follow declaration order, so
/// reordering the members changes their values.
/// </summary>
internal enum ScriptOpCode : byte {
    General,
    PastEnd,
    Push,
    PushSelf,
    CopyDownSP,
    CopyTopSP,
    CopyDownBP,
    CopyTopBP,
    MoveSP,
    Action,
    DropCall,
    Jump,
    JumpIfZero,
    JumpIfNotZero,
    JumpSubroutine,
    Return,
    SaveBP,
    RestoreBP,
    IncrementSP,
    IncrementBP,
    Not,
    Nop,
    IntInt,
    FloatFloat,
    SlotEquality,
    StringEquality,
    TestZeroSP,
    TestNotZeroSP,
    IntConst,
}
