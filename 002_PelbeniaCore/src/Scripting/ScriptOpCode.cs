/*
 * Byte-backed opcodes that take implicit values counting up from zero in declaration order, so
 * inserting or reordering a member shifts every later value.
 */
namespace Pelbenia.Core.Scripting;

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
