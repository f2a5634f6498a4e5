/*
 * Defines the statement nodes of the syntax tree: blocks, expression statements, and declarations
 * whose declarators each name one symbol. The parser supplies everything passed to the
 * constructors, while the internal setters and each block's local list are left for a later pass
 * to fill in.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Pelbenia.Core.Scripting.Compiler
{
    // ── Statements ─────────────────────────────────────────────────────
    public abstract class NssStmt : NssNode
    {
        protected NssStmt(string file, int line) : base(file, line) { }
    }

    public sealed class NssBlock : NssStmt
    {
        /// <summary>
        /// Kept mutable so that locals can be added after construction; outside code sees it only
        /// through the read-only Locals view.
        /// </summary>
        internal readonly List<NssVariable> _locals = new();

        public NssBlock(IReadOnlyList<NssStmt> statements, string file, int line)
            : base(file, line) => Statements = statements;

        public IReadOnlyList<NssStmt> Statements { get; }

        // The variables scoped to this block, in declaration order.
        public IReadOnlyList<NssVariable> Locals => _locals;

        // Total size these locals occupy.
        public int LocalSize => _locals.Sum(v => v.Type.Size);
    }

    public sealed class NssExprStmt : NssStmt
    {
        public NssExprStmt(NssExpr expression, string file, int line)
            : base(file, line) => Expression = expression;

        public NssExpr Expression { get; }
    }

    public sealed class NssDeclarator : NssNode
    {
        public NssDeclarator(string name, NssExpr initializer, string file, int line)
            : base(file, line)
        {
            Name = name;
            Initializer = initializer;
        }

        public string Name { get; }
        public NssExpr Initializer { get; }

        // The symbol the declarator resolved to.
        public NssVariable Variable { get; internal set; }
        public NssConstant Constant { get; internal set; }
    }

    public sealed class NssDeclarationStmt : NssStmt
    {
        public NssDeclarationStmt(NssTypeSyntax typeSyntax, bool isConst,
            IReadOnlyList<NssDeclarator> declarators, string file, int line)
            : base(file, line)
        {
            TypeSyntax = typeSyntax;
            IsConst = isConst;
            Declarators = declarators;
        }

        /// <summary>
        /// Kept alongside the resolved Type so that diagnostics can show the type as it was
        /// written.
        /// </summary>
        public NssTypeSyntax TypeSyntax { get; }
        public bool IsConst { get; }
        public IReadOnlyList<NssDeclarator> Declarators { get; }

        // The resolved type.
        public NssType Type { get; internal set; }
    }
}
