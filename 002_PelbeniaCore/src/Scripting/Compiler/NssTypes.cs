/*
 * Shared types for the NSS compiler: its source reader contract, the token, operator, type and
 * variable kinds it works with, and outcome and severity values. INssSources is the input side:
 * include files are asked for by name and nwscript through a separate call, and both come back as
 * raw bytes, so text decoding is not part of that contract.
 */
namespace Pelbenia.Core.Scripting.Compiler;

public interface INssSources {
    byte[] ReadInclude(string fileName);
    byte[] ReadNwScript();
}

/// <summary>
/// A separate type from NssTokenKind even where names match, and the numbers differ (Less is 11
/// here but later among the tokens), so a token kind must be mapped to an operator explicitly,
/// never cast.
/// </summary>
public enum NssBinaryOp {
    Add,
    Subtract,
    Multiply,
    Divide,
    Modulus,
    ShiftLeft,
    ShiftRight,
    UnsignedShiftRight,
    BitAnd,
    BitOr,
    BitXor,
    Less,
    LessEqual,
    Greater,
    GreaterEqual,
    Equal,
    NotEqual,
    LogicalAnd,
    LogicalOr,
}

public enum NssOutcome {
    Checked,
    IncludeFile,
    Failed,
}

public enum NssSeverity {
    Warning,
    Error,
}

/// <summary>
/// Members are numbered by position, so inserting one shifts every later value.
/// </summary>
public enum NssTokenKind {
    EndOfFile,
    Identifier,
    IntLiteral,
    FloatLiteral,
    StringLiteral,
    Void,
    Int,
    Float,
    String,
    Object,
    Vector,
    Struct,
    Action,
    If,
    Else,
    While,
    Do,
    For,
    Switch,
    Case,
    Default,
    Break,
    Continue,
    Return,
    Const,
    ObjectSelf,
    ObjectInvalid,
    LeftBrace,
    RightBrace,
    LeftParen,
    RightParen,
    LeftBracket,
    RightBracket,
    Semicolon,
    Comma,
    Dot,
    Question,
    Colon,
    Plus,
    Minus,
    Star,
    Slash,
    Percent,
    ShiftLeft,
    ShiftRight,
    UnsignedShiftRight,
    Less,
    LessEqual,
    Greater,
    GreaterEqual,
    EqualEqual,
    NotEqual,
    Ampersand,
    Pipe,
    Caret,
    Tilde,
    Bang,
    AndAnd,
    OrOr,
    PlusPlus,
    MinusMinus,
    Assign,
    PlusAssign,
    MinusAssign,
    StarAssign,
    SlashAssign,
    PercentAssign,
    AndAssign,
    OrAssign,
    XorAssign,
    ShiftLeftAssign,
    ShiftRightAssign,
    UnsignedShiftRightAssign,
    Directive,
}

/// <summary>
/// Has a single Engine member where NwType in the scripting namespace names Effect, Event, Location
/// and Talent one by one.
/// </summary>
public enum NssTypeKind {
    Void,
    Int,
    Float,
    String,
    Object,
    Engine,
    Vector,
    Struct,
    Action,
}

public enum NssUnaryOp {
    Negate,
    Not,
    Complement,
}

public enum NssVariableKind {
    Global,
    Parameter,
    Local,
}
