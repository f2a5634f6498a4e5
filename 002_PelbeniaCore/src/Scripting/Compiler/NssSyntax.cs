using System;
using System.Collections.Generic;

namespace Pelbenia.Core.Scripting.Compiler
{
    // ── The syntax tree ────────────────────────────────────────────────
    // Name resolution is done afterwards rather than during the parse.

    public abstract class NssNode
    {
        protected NssNode(string file, int line)
        {
            File = file;
            Line = line;
        }

        public string File { get; }
        public int Line { get; }
    }

    // A type as written in the source. The spelling lives here while the
    // resolved NssType lives on the declaration.
    public sealed record NssTypeSyntax(NssTokenKind Keyword, string Name,
        string File, int Line)
    {
        /// <summary>
        /// The type is a struct only when the written keyword was struct; that prefix is also
        /// needed to print it back as written.
        /// </summary>
        public bool IsStruct => Keyword == NssTokenKind.Struct;
        public override string ToString() => IsStruct ? "struct " + Name : Name;
    }

    // ── Expressions ────────────────────────────────────────────────────
    public abstract class NssExpr : NssNode
    {
        // The type the expression evaluates to, filled in by the checker.
        public NssType Type { get; internal set; } = NssType.Void;

        protected NssExpr(string file, int line) : base(file, line) { }
    }

    public sealed class NssLiteral : NssExpr
    {
        public NssLiteral(NssValue value, string file, int line)
            : base(file, line) => Value = value;

        public NssValue Value { get; }

        // A literal produced by filling in a parameter's default value
        // rather than appearing in the source.
        public bool IsDefaultArgument { get; init; }
    }

    public sealed class NssNameExpr : NssExpr
    {
        public NssNameExpr(string name, string file, int line)
            : base(file, line) => Name = name;

        public string Name { get; }

        // What the name refers to once resolved.
        public NssSymbol Symbol { get; internal set; }
    }

    public sealed class NssMemberExpr : NssExpr
    {
        public NssMemberExpr(NssExpr target, string memberName,
            string file, int line) : base(file, line)
        {
            Target = target;
            MemberName = memberName;
        }

        public NssExpr Target { get; }
        public string MemberName { get; }
        /// <summary>
        /// Null until the member has been resolved against the struct type of Target.
        /// </summary>
        public NssStructMember Member { get; internal set; }
    }

    public sealed class NssUnaryExpr : NssExpr
    {
        public NssUnaryExpr(NssUnaryOp op, NssExpr operand,
            string file, int line) : base(file, line)
        {
            Op = op;
            Operand = operand;
        }

        public NssUnaryOp Op { get; }
        public NssExpr Operand { get; }
    }

    public sealed class NssIncDecExpr : NssExpr
    {
        public NssIncDecExpr(bool increment, bool prefix, NssExpr target,
            string file, int line) : base(file, line)
        {
            Increment = increment;
            Prefix = prefix;
            Target = target;
        }

        public bool Increment { get; }

        // True for ++x / --x, false for x++ / x--.
        public bool Prefix { get; }

        public NssExpr Target { get; }
    }

    // An operator applied to two operands.
    public sealed class NssBinaryExpr : NssExpr
    {
        public NssBinaryExpr(NssBinaryOp op, NssExpr left, NssExpr right,
            string file, int line) : base(file, line)
        {
            Op = op;
            Left = left;
            Right = right;
        }

        public NssBinaryOp Op { get; }
        public NssExpr Left { get; }
        public NssExpr Right { get; }

        /// <summary>
        /// Gives the source spelling for diagnostics; an operator missing from the list falls back
        /// to its enum name.
        /// </summary>
        public static string Symbol(NssBinaryOp op) => op switch
        {
            NssBinaryOp.Add => "+",
            NssBinaryOp.Subtract => "-",
            NssBinaryOp.Multiply => "*",
            NssBinaryOp.Divide => "/",
            NssBinaryOp.Modulus => "%",
            NssBinaryOp.ShiftLeft => "<<",
            NssBinaryOp.ShiftRight => ">>",
            NssBinaryOp.UnsignedShiftRight => ">>>",
            NssBinaryOp.BitAnd => "&",
            NssBinaryOp.BitOr => "|",
            NssBinaryOp.BitXor => "^",
            NssBinaryOp.Less => "<",
            NssBinaryOp.LessEqual => "<=",
            NssBinaryOp.Greater => ">",
            NssBinaryOp.GreaterEqual => ">=",
            NssBinaryOp.Equal => "==",
            NssBinaryOp.NotEqual => "!=",
            NssBinaryOp.LogicalAnd => "&&",
            NssBinaryOp.LogicalOr => "||",
            _ => op.ToString()
        };
    }

    public sealed class NssConditionalExpr : NssExpr
    {
        public NssConditionalExpr(NssExpr condition, NssExpr whenTrue,
            NssExpr whenFalse, string file, int line) : base(file, line)
        {
            Condition = condition;
            WhenTrue = whenTrue;
            WhenFalse = whenFalse;
        }

        public NssExpr Condition { get; }
        public NssExpr WhenTrue { get; }
        public NssExpr WhenFalse { get; }
    }

    // An assignment and a compound assignment. For the latter, Op is the
    // underlying binary operator.
    public sealed class NssAssignExpr : NssExpr
    {
        /// <summary>
        /// Op is null for a plain '=', and for a compound assignment it holds the operator applied
        /// before storing.
        /// </summary>
        public NssAssignExpr(NssBinaryOp? op, NssExpr target, NssExpr value,
            string file, int line) : base(file, line)
        {
            Op = op;
            Target = target;
            Value = value;
        }

        public NssBinaryOp? Op { get; }
        public NssExpr Target { get; }
        public NssExpr Value { get; }
    }

    public sealed class NssCallExpr : NssExpr
    {
        public NssCallExpr(string name, IReadOnlyList<NssExpr> arguments,
            string file, int line) : base(file, line)
        {
            Name = name;
            Arguments = arguments;
            // Starts empty rather than null so it can be iterated before binding; binding replaces
            // it.
            BoundArguments = Array.Empty<NssExpr>();
        }

        public string Name { get; }
        public IReadOnlyList<NssExpr> Arguments { get; }
        public NssFunction Function { get; internal set; }

        // The arguments the call was given, in parameter order, with the
        // defaults the caller left out filled in as constants.
        public IReadOnlyList<NssExpr> BoundArguments { get; internal set; }
    }

    // 'action f(...)' in an expression.
    public sealed class NssActionExpr : NssExpr
    {
        public NssActionExpr(NssCallExpr call)
            : base(call.File, call.Line) => Call = call;

        public NssCallExpr Call { get; }
    }
}
