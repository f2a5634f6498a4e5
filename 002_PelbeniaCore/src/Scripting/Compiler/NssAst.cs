/*
 * Declares the statement nodes of the script syntax tree: control flow (if, while, do-while, for,
 * switch with its case labels, break, continue, return, empty), struct declarations and function
 * declarations with their parameters. Each node passes its source file name and line to the base
 * statement, and its syntax parts are read-only values set in the constructor. Semantic links such
 * as case values, a label's switch, break and continue targets, a return's function, and resolved
 * structs, variables and functions have internal setters, so code in this assembly fills them in
 * after the tree is built.
 */
using System.Collections.Generic;
using System.Linq;

namespace Pelbenia.Core.Scripting.Compiler {
    using File = System.String;

    /// <summary>
    /// The constructor takes the else branch as otherwise because else is a C# keyword; it is
    /// exposed as Else.
    /// </summary>
    public sealed class NssIfStmt : NssStmt {
        public NssIfStmt(NssExpr condition, NssStmt then, NssStmt otherwise, File file, int line)
            : base(file, line) {
            Condition = condition;
            Then      = then;
            Else      = otherwise;
        }
        public NssExpr Condition { get; }
        public NssStmt Then      { get; }
        public NssStmt Else      { get; }
    }

    public sealed class NssWhileStmt : NssStmt {
        public NssWhileStmt(NssExpr condition, NssStmt body, File file, int line)
            : base(file, line) {
            Condition = condition;
            Body      = body;
        }
        public NssExpr Condition { get; }
        public NssStmt Body      { get; }
    }

    /// <summary>
    /// The constructor takes the body before the condition, the same order they appear in a
    /// do-while loop.
    /// </summary>
    public sealed class NssDoWhileStmt : NssStmt {
        public NssDoWhileStmt(NssStmt body, NssExpr condition, File file, int line)
            : base(file, line) {
            Body      = body;
            Condition = condition;
        }
        public NssStmt Body      { get; }
        public NssExpr Condition { get; }
    }

    /// <summary>
    /// All three header parts are expressions rather than statements, so this node holds no
    /// declaration in its header.
    /// </summary>
    public sealed class NssForStmt : NssStmt {
        public NssForStmt(NssExpr init, NssExpr condition, NssExpr step, NssStmt body, File file, int line)
            : base(file, line) {
            Init      = init;
            Condition = condition;
            Step      = step;
            Body      = body;
        }
        public NssExpr Init      { get; }
        public NssExpr Condition { get; }
        public NssExpr Step      { get; }
        public NssStmt Body      { get; }
    }

    public sealed class NssSwitchStmt : NssStmt {
        public NssSwitchStmt(NssExpr selector, NssStmt body, File file, int line)
            : base(file, line) {
            Selector = selector;
            Body     = body;
            // Starts empty; labels are added later through the internal field, not through the
            // constructor.
            _labels  = [];
        }

        public NssExpr Selector { get; }
        public NssStmt Body     { get; }

        /// <summary>
        /// Internal so code in this assembly can add labels, while other callers only see the
        /// read-only Labels view of the same list.
        /// </summary>
        internal readonly List<NssCaseLabel> _labels;
        public IReadOnlyList<NssCaseLabel> Labels => _labels;
        /// <summary>
        /// Scans the labels in order and returns the first one with no value expression, or null if
        /// there is none. With labels [case 1, default, case 2], the second label is returned.
        /// </summary>
        public NssCaseLabel Default => _labels.FirstOrDefault(l => l.IsDefault);
    }

    public sealed class NssCaseLabel : NssStmt {
        public NssCaseLabel(NssExpr value, File file, int line)
            : base(file, line) {
            ValueExpression = value;
        }

        public NssExpr       ValueExpression { get; }
        /// <summary>
        /// A label built with a null value expression counts as the default label.
        /// </summary>
        public bool          IsDefault       => ValueExpression == null;
        /// <summary>
        /// The integer case value is assigned after construction and stays 0 until then, so a
        /// default label and an unset label both read 0.
        /// </summary>
        public int           Value           { get; internal set; }
        /// <summary>
        /// Back-link to the switch that owns this label, assigned after construction.
        /// </summary>
        public NssSwitchStmt Switch          { get; internal set; }
    }

    public sealed class NssBreakStmt : NssStmt {
        public NssBreakStmt(File file, int line)
            : base(file, line) {
        }
        /// <summary>
        /// The statement this break leaves, null until it is assigned after construction.
        /// </summary>
        public NssStmt Target { get; internal set; }
    }
    public sealed class NssContinueStmt : NssStmt {
        public NssContinueStmt(File file, int line)
            : base(file, line) {
        }
        /// <summary>
        /// The statement this continue belongs to, null until it is assigned after construction.
        /// </summary>
        public NssStmt Target { get; internal set; }
    }

    public sealed class NssReturnStmt : NssStmt {
        public NssReturnStmt(NssExpr value, File file, int line)
            : base(file, line) {
            Value = value;
        }
        public NssExpr       Value    { get; }
        /// <summary>
        /// The function this return belongs to, assigned after construction.
        /// </summary>
        public NssFunction Function { get; internal set; }
    }

    public sealed class NssEmptyStmt : NssStmt {
        public NssEmptyStmt(File file, int line)
            : base(file, line) {
        }
    }

    public sealed class NssStructDeclaration : NssStmt {
        /// <summary>
        /// Each member keeps its own line number, so a member can be reported at its own line
        /// rather than at the struct's line.
        /// </summary>
        public NssStructDeclaration(string name, IReadOnlyList<(NssTypeSyntax Type, string Name, int Line)> members, File file, int line)
            : base(file, line) {
            Name    = name;
            Members = members;
        }

        public string                                                    Name    { get; }
        public IReadOnlyList<(NssTypeSyntax Type, string Name, int Line)> Members { get; }
        /// <summary>
        /// The resolved struct for this declaration, null until it is assigned after construction.
        /// </summary>
        public NssStruct                                                 Struct  { get; internal set; }
    }

    /// <summary>
    /// Variable is not a positional member, but as a record its backing field still takes part in
    /// generated equality, so two otherwise equal parameters compare unequal once their variables
    /// differ.
    /// </summary>
    public sealed record NssParameterSyntax(NssTypeSyntax Type, string Name, NssExpr Default, File File, int Line) {
        public NssVariable Variable { get; internal set; }
    }

    public sealed class NssFunctionDeclaration : NssStmt {
        public NssFunctionDeclaration(NssTypeSyntax returnType, string name, IReadOnlyList<NssParameterSyntax> parameters, NssBlock body, File file, int line)
            : base(file, line) {
            ReturnTypeSyntax = returnType;
            Name             = name;
            Parameters       = parameters;
            Body             = body;
        }

        public NssTypeSyntax                     ReturnTypeSyntax { get; }
        public string                            Name             { get; }
        public IReadOnlyList<NssParameterSyntax> Parameters       { get; }
        public NssBlock                          Body             { get; }

        /// <summary>
        /// True only when a body exists and holds zero statements; a null Body gives false, so a
        /// missing body and an empty one are kept apart.
        /// </summary>
        public bool HasEmptyBody => Body is { Statements.Count: 0 };

        /// <summary>
        /// The resolved function for this declaration, null until it is assigned after
        /// construction.
        /// </summary>
        public NssFunction Function { get; internal set; }
    }
}
