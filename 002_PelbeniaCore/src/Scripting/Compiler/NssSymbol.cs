using System;
using System.Collections.Generic;
using System.Linq;

namespace Pelbenia.Core.Scripting.Compiler
{
    // ── Symbols ────────────────────────────────────────────────────────
    // Every name in a program resolves to a symbol.
    public abstract class NssSymbol
    {
        /// <summary>
        /// Every symbol records where it was declared, so diagnostics can point back to that file
        /// and line.
        /// </summary>
        protected NssSymbol(string name, string file, int line)
        {
            Name = name;
            File = file;
            Line = line;
        }

        public string Name { get; }
        public string File { get; }
        public int Line { get; }
    }

    // A global, a local, or a function's parameter.
    public sealed class NssVariable : NssSymbol
    {
        public NssVariable(string name, NssType type, NssVariableKind kind,
            string file, int line) : base(name, file, line)
        {
            Type = type;
            Kind = kind;
        }

        public NssType Type { get; }
        public NssVariableKind Kind { get; }

        // The block the variable was declared in.
        public NssBlock Block { get; internal set; }

        public override string ToString() => $"{Kind} {Type} {Name}";
    }

    // A named constant. Unlike a variable it has no storage and its
    // value is known at compile time.
    public sealed class NssConstant : NssSymbol
    {
        public NssConstant(string name, NssValue value, bool fromNwScript,
            string file, int line) : base(name, file, line)
        {
            Value = value;
            FromNwScript = fromNwScript;
        }

        public NssValue Value { get; }
        /// <summary>
        /// Derived from Value, so a constant's type can never disagree with its value.
        /// </summary>
        public NssType Type => Value.Type;

        // Whether the constant came from nwscript.nss.
        public bool FromNwScript { get; }
    }

    /// <summary>
    /// Default is null when the parameter has no default; a caller must then supply the argument.
    /// </summary>
    public sealed record NssParameter(string Name, NssType Type, NssValue? Default);

    public sealed class NssFunction : NssSymbol
    {
        /// <summary>
        /// Filled from inside the assembly while bodies are checked; the public side reads it only
        /// through Callees.
        /// </summary>
        internal readonly List<NssFunction> _callees = new();

        public NssFunction(string name, NssType returnType,
            IReadOnlyList<NssParameter> parameters, int engineIndex,
            string file, int line) : base(name, file, line)
        {
            ReturnType = returnType;
            Parameters = parameters;
            EngineIndex = engineIndex;
        }

        public NssType ReturnType { get; }
        public IReadOnlyList<NssParameter> Parameters { get; }

        // For an engine function, its index; -1 for an ordinary function.
        public int EngineIndex { get; }
        /// <summary>
        /// EngineIndex is -1 for a script function, so any index of zero or more marks an engine
        /// function.
        /// </summary>
        public bool IsEngine => EngineIndex >= 0;

        // The definition, once the file has been read.
        public NssFunctionDeclaration Definition { get; internal set; }

        public IReadOnlyList<NssFunction> Callees => _callees;

        /// <summary>
        /// Sum of the parameter type sizes, e.g. an int and a vector of sizes 1 and 3 give 4; it is
        /// 0 with no parameters.
        /// </summary>
        public int ParameterSize => Parameters.Sum(p => p.Type.Size);

        /// <summary>
        /// Defaults print through NssValue.ToString, e.g. "int f(int a, float b = float 1)".
        /// </summary>
        public override string ToString() =>
            $"{ReturnType} {Name}" +
            $"({string.Join(", ", Parameters.Select(p =>
                p.Default is { } d
                    ? $"{p.Type} {p.Name} = {d}"
                    : $"{p.Type} {p.Name}"))})";
    }
}
