using System.Buffers.Binary;
using System.Text;

namespace Pelbenia.Core.Scripting.Compiler;

/// <summary>
/// Compiles a checked NSS program down to NCS instructions.
///
/// The NCS virtual machine is stack based.  This generator keeps track of how many bytes the
/// current frame has pushed, which is what stack relative offsets are measured from.  Parameters
/// and locals are addressed back from <c>SP</c>.  Globals are addressed from <c>BP</c>, which is
/// saved once the globals routine has initialised them.
/// </summary>
public sealed class NssCodeGenerator
{
    private readonly NssProgram _program;

    private byte[] _code = new byte[4096];
    private int _length;
    /// <summary>
    /// Bytes pushed in the current frame since its start. Every emitter must keep this in step with
    /// the code, because every SP offset is derived from it.
    /// </summary>
    private int _depth;
    private int _parameterTop;
    private int _line;
    private bool _globalsAsLocals;
    private readonly Encoding _latin1 = Encoding.Latin1;

    /// <summary>
    /// Reference equality keeps apart variables that compare equal but come from different
    /// declarations.
    /// </summary>
    private readonly Dictionary<NssVariable, int> _slots = new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<NssVariable, int> _globalOffsets = new(ReferenceEqualityComparer.Instance);
    private Label _epilogue = new();
    private readonly Dictionary<NssFunction, Label> _functionLabels = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// These are keyed by the loop or switch statement, which is what each break and continue names
    /// as its target.
    /// </summary>
    private readonly Dictionary<NssStmt, (Label Break, Label Continue, int Depth)> _jumpTargets = new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<NssCaseLabel, Label> _caseLabels = new(ReferenceEqualityComparer.Instance);

    private string _file = "";

    private NssCodeGenerator(NssProgram program)
    {
        _program = program;

        // Globals are laid out growing downwards from the base pointer, ending up where the
        // script's GlobalsSize has already reserved them at the bottom of the stack.
        int offset = program.GlobalsSize;
        foreach (NssVariable global in program.Globals)
        {
            _globalOffsets[global] = offset;
            offset -= global.Type.Size;
        }
    }

    /// <summary>
    /// Translates <paramref name="program"/> to an NCS file, or returns <c>null</c> after
    /// reporting <paramref name="diagnostics"/> if that is not possible.
    /// </summary>
    public static byte[]? Generate(NssProgram program, NssDiagnostics diagnostics)
    {
        var generator = new NssCodeGenerator(program);
        try
        {
            return generator.Run();
        }
        catch (GenerationError error)
        {
            // Only GenerationError is turned into a diagnostic; other exceptions propagate to the
            // caller.
            diagnostics.Error(error.File, error.Line, error.Message);
            return null;
        }
    }

    private byte[] Run()
    {
        // The first 13 bytes are left for the header written at the end: 8 bytes of signature, 1
        // type byte and a 4 byte big-endian file length.
        _length = 13;

        NssFunction entry = _program.EntryPoint;
        var globalsRoutine = new Label();

        if (_program.IsStartingConditional)
        {
            // A starting conditional leaves its int result in this slot.
            Reserve(NssType.Int);
        }

        // Without a globals routine, main() is called directly. Otherwise the globals routine
        // initialises the globals first and then calls main() itself.
        Jump(NcsOpcode.JumpSubroutine, _program.HasGlobalsRoutine ? globalsRoutine : FunctionLabel(entry));

        // main() leaves the result of a starting conditional below SP; everything else is
        // discarded and the script ends.
        Simple(NcsOpcode.Return);

        if (_program.HasGlobalsRoutine)
        {
            Bind(globalsRoutine);
            EmitGlobalsRoutine(entry);
        }

        // Emit functions that are reachable only in the order they were discovered, which is
        // depth first from the globals' callees and then from main.
        var order = new List<NssFunction>();
        var seen = new HashSet<NssFunction>(ReferenceEqualityComparer.Instance);
        void Visit(NssFunction function)
        {
            // Engine routines have no code of their own. The set makes sure each function is
            // emitted only once, so recursion and shared callees do not repeat it.
            if (function.IsEngine || !seen.Add(function))
                return;
            order.Add(function);
            foreach (NssFunction callee in function.Callees)
                Visit(callee);
        }
        foreach (NssFunction callee in _program.GlobalCallees)
            Visit(callee);
        Visit(entry);
        foreach (NssFunction function in order)
            EmitFunction(function);

        var code = new byte[_length];
        Array.Copy(_code, code, _length);
        Encoding.ASCII.GetBytes("NCS V1.0").CopyTo(code, 0);
        code[8] = 66;
        // The length stored in the header counts the whole file, header included, so a script
        // whose code is 100 bytes records 113.
        BinaryPrimitives.WriteUInt32BigEndian(code.AsSpan(9), (uint)_length);
        return code;
    }

    private void EmitGlobalsRoutine(NssFunction entry)
    {
        BeginFrame(start: 0);
        // While this flag is set, globals are addressed from SP just like locals, because BP is
        // not saved until the initialisers have run.
        _globalsAsLocals = true;
        foreach (NssDeclarationStmt declaration in _program.GlobalDeclarations)
            EmitDeclaration(declaration);
        _globalsAsLocals = false;

        // BP is saved here so that the globals stay addressable through it while main() runs.
        int globalsSize = _program.GlobalsSize;
        Simple(NcsOpcode.SaveBP);
        if (_program.IsStartingConditional)
        {
            // Room for main()'s result, which is then copied down into the slot reserved at the start.
            Reserve(NssType.Int);
            Jump(NcsOpcode.JumpSubroutine, FunctionLabel(entry));
            // At this point the stack holds, from the top, main()'s result (4), the saved BP (4),
            // the globals and then the slot reserved at the start, so that slot is globalsSize +
            // 12 back; with 8 bytes of globals the offset is -20.
            CopyDown(NcsOpcode.CopyDownSP, -(globalsSize + 12), 4);
            // Drops main()'s copy of the result, so RestoreBP finds the saved BP on top.
            MoveSP(4);
        }
        else
        {
            Jump(NcsOpcode.JumpSubroutine, FunctionLabel(entry));
        }
        Simple(NcsOpcode.RestoreBP);
        if (globalsSize > 0)
            MoveSP(globalsSize);
        Simple(NcsOpcode.Return);
    }

    private void BeginFrame(int start)
    {
        _depth = start;
        _slots.Clear();
        _jumpTargets.Clear();
        _caseLabels.Clear();
        _epilogue = new Label();
    }

    private void EmitFunction(NssFunction function)
    {
        Bind(FunctionLabel(function));

        NssFunctionDeclaration? declaration = function.Definition;
        if (declaration == null)
        {
            // A function without a body only discards its parameters.
            if (function.ParameterSize > 0)
                MoveSP(function.ParameterSize);
            Simple(NcsOpcode.Return);
            return;
        }

        // The return value's slot lies beneath the parameters, and the first parameter is on top.
        BeginFrame(start: function.ReturnType.Size);
        // Callers push arguments last to first, so the last parameter lies lowest, just above the
        // return slot, and the first parameter ends up nearest SP.
        for (int i = declaration.Parameters.Count - 1; i >= 0; i--)
        {
            NssVariable parameter = declaration.Parameters[i].Variable;
            _slots[parameter] = _depth;
            _depth += parameter.Type.Size;
        }
        // Anything above this depth is a local or a temporary, which a return has to discard
        // before it jumps to the epilogue.
        _parameterTop = _depth;

        EmitBlock(declaration.Body);

        // Returns jump here to discard the parameters.
        Bind(_epilogue);

        if (function.ParameterSize > 0)
            MoveSP(function.ParameterSize);
        Simple(NcsOpcode.Return);
    }

    private void EmitBlock(NssBlock block)
    {
        foreach (NssStmt statement in block.Statements)
            EmitStatement(statement);

        // A block discards its own locals on the way out.
        int locals = block.LocalSize;
        if (locals > 0)
            MoveSP(locals);
    }

    private void EmitStatement(NssStmt statement)
    {
        _file = statement.File;
        _line = statement.Line;

        switch (statement)
        {
            case NssBlock block:
                EmitBlock(block);
                break;

            case NssEmptyStmt:
                break;

            case NssExprStmt each:
                EmitExpression(each.Expression);
                // The value of an expression statement is thrown away.
                if (each.Expression.Type.Size > 0)
                    MoveSP(each.Expression.Type.Size);
                break;

            case NssDeclarationStmt each:
                if (each.IsConst)
                    break;                      // folded wherever it was used
                EmitDeclaration(each);
                break;

            case NssIfStmt each:
                EmitIf(each);
                break;

            case NssWhileStmt each:
            {
                var start = Here();
                var end = new Label();
                var loop = new Label();
                _jumpTargets[each] = (Break: end, Continue: loop, Depth: _depth);
                EmitExpression(each.Condition);
                Jump(NcsOpcode.JumpIfZero, end);
                EmitStatement(each.Body);
                Bind(loop);
                Jump(NcsOpcode.Jump, start);
                Bind(end);
                break;
            }

            case NssDoWhileStmt each:
            {
                var start = Here();
                var end = new Label();
                var condition = new Label();
                _jumpTargets[each] = (Break: end, Continue: condition, Depth: _depth);
                EmitStatement(each.Body);
                Bind(condition);
                EmitExpression(each.Condition);
                Jump(NcsOpcode.JumpIfZero, end);
                Jump(NcsOpcode.Jump, start);
                Bind(end);
                break;
            }

            case NssForStmt each:
                EmitFor(each);
                break;

            case NssSwitchStmt each:
                EmitSwitch(each);
                break;

            case NssCaseLabel each:
                // Jumped to from the dispatch at the top of its switch.
                if (each.Switch != null)
                    Bind(_caseLabels[each]);
                break;

            case NssBreakStmt each:
                JumpOut(each.Target, _jumpTargets[each.Target].Break);
                break;

            case NssContinueStmt each:
                JumpOut(each.Target, _jumpTargets[each.Target].Continue);
                break;

            case NssReturnStmt each:
                EmitReturn(each);
                break;

            case NssFunctionDeclaration:
            case NssStructDeclaration:
                break;

            default:
                throw new InvalidOperationException($"No code for {statement.GetType().Name}");
        }
    }

    private void EmitDeclaration(NssDeclarationStmt declaration)
    {
        foreach (NssDeclarator declarator in declaration.Declarators)
        {
            NssVariable variable = declarator.Variable;

            // Globals were allocated their places by the script structure itself.
            if (variable.Kind != NssVariableKind.Global || _globalsAsLocals)
                _slots[variable] = _depth;

            Reserve(variable.Type);

            NssExpr? initializer = declarator.Initializer;
            if (initializer == null)
                continue;

            int size = variable.Type.Size;
            EmitExpression(initializer);

            // The value was pushed above the variable, so copy it down and discard it.
            CopyDown(NcsOpcode.CopyDownSP, -(2 * size), size);
            MoveSP(size);
        }
    }

    private void EmitIf(NssIfStmt branch)
    {
        var endIf = new Label();

        EmitExpression(branch.Condition);
        if (branch.Else == null)
        {
            Jump(NcsOpcode.JumpIfZero, endIf);
            EmitStatement(branch.Then);
            Jump(NcsOpcode.Jump, endIf);
        }
        else
        {
            var elseBranch = new Label();
            Jump(NcsOpcode.JumpIfZero, elseBranch);
            EmitStatement(branch.Then);
            Jump(NcsOpcode.Jump, endIf);
            Bind(elseBranch);
            EmitStatement(branch.Else);
        }
        Bind(endIf);
    }

    private void EmitFor(NssForStmt loop)
    {
        if (loop.Init is { } init)
            EmitPopped(init);

        var start = Here();
        var end = new Label();
        var step = new Label();

        // An empty condition is always true.
        if (loop.Condition != null)
            EmitExpression(loop.Condition);
        else
            ConstInt(1);
        Jump(NcsOpcode.JumpIfZero, end);

        _jumpTargets[loop] = (Break: end, Continue: step, Depth: _depth);
        EmitStatement(loop.Body);

        Bind(step);
        if (loop.Step is { } increment)
            EmitPopped(increment);
        Jump(NcsOpcode.Jump, start);
        Bind(end);
    }

    private void EmitPopped(NssExpr expression)
    {
        EmitExpression(expression);
        if (expression.Type.Size > 0)
            MoveSP(expression.Type.Size);
    }

    private void EmitSwitch(NssSwitchStmt choice)
    {
        var end = new Label();

        EmitExpression(choice.Selector);
        _jumpTargets[choice] = (Break: end, Continue: end, Depth: _depth);

        foreach (NssCaseLabel label in choice.Labels)
            _caseLabels[label] = new Label();

        foreach (NssCaseLabel label in choice.Labels)
        {
            if (label.IsDefault)
                continue;
            // Each comparison works on a copy of the selector, because comparisons consume what they read.
            CopyTop(NcsOpcode.CopyTopSP, -4, 4);
            ConstInt(label.Value);
            Binary(NcsOpcode.Equal, NcsType.IntInt, 8, 4);
            Jump(NcsOpcode.JumpIfNotZero, _caseLabels[label]);
        }

        // With no default, a value that matches no case skips the whole body.
        Jump(NcsOpcode.Jump, choice.Default is { } fallback ? _caseLabels[fallback] : end);
        EmitStatement(choice.Body);
        Bind(end);
        // Both breaks and fallthrough reach the end with the selector still on the stack, so it is
        // dropped here, once.
        MoveSP(4);
    }

    private void EmitReturn(NssReturnStmt ret)
    {
        int returnSlot = _depth;
        if (ret.Value is { } value)
        {
            int size = value.Type.Size;
            EmitExpression(value);
            // The frame's depth counts from the bottom of the return slot, so going back the whole
            // of _depth lands on that slot. For an int function with one int parameter, one int
            // local and the pushed value, _depth is 16 and the offset is -16.
            CopyDown(NcsOpcode.CopyDownSP, -_depth, size);
            // Leaves only the parameters, which the epilogue discards after the jump, so the
            // return value ends up on top when Return runs.
            MoveSP(_depth - _parameterTop);
            Jump(NcsOpcode.Jump, _epilogue);

            _depth = returnSlot + size;
            MoveSP(size);
        }
        else
        {
            if (_depth - _parameterTop > 0)
                MoveSP(_depth - _parameterTop);
            Jump(NcsOpcode.Jump, _epilogue);
        }
        // The statements that follow in the source are still generated at the depth the return
        // started from.
        _depth = returnSlot;
    }

    // ------------------------------------------------------------------------------------------
    // Expressions

    private void EmitExpression(NssExpr expression)
    {
        switch (expression)
        {
            case NssLiteral each:
                Constant(each.Value);
                break;

            case NssNameExpr { Symbol: NssConstant constant }:
                Constant(constant.Value);
                break;

            case NssNameExpr { Symbol: NssVariable variable }:
                ReadVariable(variable, 0, variable.Type.Size);
                break;

            case NssMemberExpr each:
            {
                NssVariable? variable = RootVariable(each.Target);
                if (variable != null)
                    ReadVariable(variable, Location(each.Target).Offset, each.Target.Type.Size);
                else
                    EmitExpression(each.Target);
                // Pulls a vector component, or a struct field, back above what was already pushed.
                Destruct(each.Target.Type.Size, each.Member.Offset, each.Member.Size);
                break;
            }

            case NssUnaryExpr each:
                EmitExpression(each.Operand);
                Unary(each.Op switch
                {
                    NssUnaryOp.Negate => NcsOpcode.Negate,
                    NssUnaryOp.Not => NcsOpcode.Not,
                    _ => NcsOpcode.Complement
                }, each.Operand.Type.SlotType);
                break;

            case NssIncDecExpr each:
                EmitIncDec(each);
                break;

            case NssBinaryExpr each:
                EmitBinary(each);
                break;

            case NssConditionalExpr each:
            {
                var whenFalse = new Label();
                var end = new Label();
                // This is the depth before the condition. After JumpIfZero has consumed the
                // condition, both branches start from it.
                int depth = _depth;

                EmitExpression(each.Condition);
                Jump(NcsOpcode.JumpIfZero, whenFalse);

                EmitExpression(each.WhenTrue);
                Jump(NcsOpcode.Jump, end);

                // Both branches must leave the same amount on the stack, which the branch that was
                // not taken never saw.
                _depth = depth;
                Bind(whenFalse);
                EmitExpression(each.WhenFalse);
                Bind(end);
                break;
            }

            case NssAssignExpr each:
                EmitAssign(each);
                break;

            case NssCallExpr each:
                EmitCall(each);
                break;

            default:
                throw new InvalidOperationException($"No code for {expression.GetType().Name}");
        }
    }

    /// <summary>
    /// Works out where an assignment target lives, as the variable holding it and the span of
    /// that variable occupied by the target.
    /// </summary>
    private static (NssVariable Variable, int Offset, int Size) Location(NssExpr target)
    {
        switch (target)
        {
            case NssNameExpr { Symbol: NssVariable variable }:
                return (variable, 0, variable.Type.Size);

            case NssMemberExpr each:
            {
                var (variable, offset, _) = Location(each.Target);
                return (variable, offset + each.Member.Offset, each.Member.Size);
            }

            default:
                throw new InvalidOperationException("Not an assignable expression");
        }
    }

    /// <summary>
    /// The variable at the bottom of a chain of member accesses, provided that chain does not go
    /// through a function call or the like: those leave their value on the stack instead.
    /// </summary>
    private static NssVariable? RootVariable(NssExpr expression)
    {
        switch (expression)
        {
            case NssNameExpr { Symbol: NssVariable variable }:
                return variable;
            case NssMemberExpr each:
                return RootVariable(each.Target);
            default:
                return null;
        }
    }

    /// <summary>
    /// Globals live at the base pointer, except while the globals routine initialises them;
    /// everything else lives wherever the stack pointer has left it.
    /// </summary>
    private bool ThroughBP(NssVariable variable)
        => variable.Kind == NssVariableKind.Global && !_globalsAsLocals;

    private void ReadVariable(NssVariable variable, int offset, int size)
    {
        if (ThroughBP(variable))
            CopyTop(NcsOpcode.CopyTopBP, -(_globalOffsets[variable] - offset), size);
        else
            CopyTop(NcsOpcode.CopyTopSP, -(_depth - _slots[variable] - offset), size);
    }

    private void WriteVariable(NssVariable variable, int offset, int size)
    {
        if (ThroughBP(variable))
            CopyDown(NcsOpcode.CopyDownBP, -(_globalOffsets[variable] - offset), size);
        else
            CopyDown(NcsOpcode.CopyDownSP, -(_depth - _slots[variable] - offset), size);
    }

    private void EmitAssign(NssAssignExpr assign)
    {
        var (variable, offset, size) = Location(assign.Target);

        if (assign.Op is { } op)
        {
            EmitExpression(assign.Target);
            EmitExpression(assign.Value);
            EmitOperator(op, assign.Target.Type, assign.Value.Type);
        }
        else
        {
            EmitExpression(assign.Value);
        }

        WriteVariable(variable, offset, size);
    }

    private void EmitIncDec(NssIncDecExpr incDec)
    {
        var (variable, offset, _) = Location(incDec.Target);
        bool global = ThroughBP(variable);

        // The distance back from SP, or for a global from BP.
        int Distance()
            => global
                ? _globalOffsets[variable] - offset
                : _depth - _slots[variable] - offset;

        var opcode = global
            ? (incDec.Increment ? NcsOpcode.IncrementBP : NcsOpcode.DecrementBP)
            : (incDec.Increment ? NcsOpcode.IncrementSP : NcsOpcode.DecrementSP);

        // The prefix form steps the variable first and then reads the new value. The postfix form
        // reads the old value first and then steps the variable.
        if (incDec.Prefix)
        {
            Step(opcode, -Distance());
            EmitExpression(incDec.Target);
        }
        else
        {
            EmitExpression(incDec.Target);
            Step(opcode, -Distance());
        }
    }

    private void EmitBinary(NssBinaryExpr binary)
    {
        switch (binary.Op)
        {
            case NssBinaryOp.LogicalAnd:
            {
                var shortCircuit = new Label();
                EmitExpression(binary.Left);
                // The copy of the left operand is what gets tested. If it is zero, the original
                // zero stays behind as the result and the right operand is never evaluated.
                CopyTop(NcsOpcode.CopyTopSP, -4, 4);
                Jump(NcsOpcode.JumpIfZero, shortCircuit);
                EmitExpression(binary.Right);
                Binary(NcsOpcode.LogicalAnd, NcsType.IntInt, 8, 4);
                Bind(shortCircuit);
                break;
            }

            case NssBinaryOp.LogicalOr:
            {
                // A non-zero left operand skips the right one: a second copy of it stands in, so
                // the result is still 0 or 1.
                var rightFalse = new Label();
                var twoFalse = new Label();

                EmitExpression(binary.Left);
                CopyTop(NcsOpcode.CopyTopSP, -4, 4);
                Jump(NcsOpcode.JumpIfZero, rightFalse);
                CopyTop(NcsOpcode.CopyTopSP, -4, 4);
                Jump(NcsOpcode.Jump, twoFalse);

                // Only the left operand is below the right one here.
                _depth -= 4;
                Bind(rightFalse);
                EmitExpression(binary.Right);
                Bind(twoFalse);

                Binary(NcsOpcode.LogicalOr, NcsType.IntInt, 8, 4);
                break;
            }

            default:
                EmitExpression(binary.Left);
                EmitExpression(binary.Right);
                EmitOperator(binary.Op, binary.Left.Type, binary.Right.Type);
                break;
        }
    }

    /// <summary>Emits a binary operator whose operands are on the top of the stack.</summary>
    private void EmitOperator(NssBinaryOp op, NssType left, NssType right)
    {
        NcsOpcode opcode = op switch
        {
            NssBinaryOp.Add => NcsOpcode.Add,
            NssBinaryOp.Subtract => NcsOpcode.Subtract,
            NssBinaryOp.Multiply => NcsOpcode.Multiply,
            NssBinaryOp.Divide => NcsOpcode.Divide,
            NssBinaryOp.Modulus => NcsOpcode.Modulus,
            NssBinaryOp.ShiftLeft => NcsOpcode.ShiftLeft,
            NssBinaryOp.ShiftRight => NcsOpcode.ShiftRight,
            NssBinaryOp.UnsignedShiftRight => NcsOpcode.UnsignedShiftRight,
            NssBinaryOp.BitAnd => NcsOpcode.BooleanAnd,
            NssBinaryOp.BitOr => NcsOpcode.InclusiveOr,
            NssBinaryOp.BitXor => NcsOpcode.ExclusiveOr,
            NssBinaryOp.Less => NcsOpcode.Less,
            NssBinaryOp.LessEqual => NcsOpcode.LessOrEqual,
            NssBinaryOp.Greater => NcsOpcode.Greater,
            NssBinaryOp.GreaterEqual => NcsOpcode.GreaterOrEqual,
            NssBinaryOp.Equal => NcsOpcode.Equal,
            NssBinaryOp.NotEqual => NcsOpcode.NotEqual,
            NssBinaryOp.LogicalAnd => NcsOpcode.LogicalAnd,
            _ => NcsOpcode.LogicalOr
        };

        int popped = left.Size + right.Size;

        // Vectors and structs are compared with a dedicated type code that carries their size.
        if (opcode is NcsOpcode.Equal or NcsOpcode.NotEqual)
        {
            if (left.Kind is NssTypeKind.Vector or NssTypeKind.Struct)
            {
                // These 4 bytes are the opcode, type code 36 and a 16 bit size. The comparison
                // pops both operands and pushes a single int.
                Ensure(4);
                _code[_length++] = (byte)opcode;
                _code[_length++] = 36;
                BinaryPrimitives.WriteUInt16BigEndian(_code.AsSpan(_length), (ushort)left.Size);
                _length += 2;
                _depth += 4 - popped;
                return;
            }
        }

        // Comparisons always yield a single int, even when vectors are compared.
        int pushed = opcode is NcsOpcode.Less or NcsOpcode.LessOrEqual or NcsOpcode.Greater
            or NcsOpcode.GreaterOrEqual or NcsOpcode.Equal or NcsOpcode.NotEqual
            ? 4
            : ResultSize(left, right);

        Binary(opcode, PairType(left, right), popped, pushed);
    }

    /// <summary>Arithmetic involving a vector yields a vector; everything else yields a single word.</summary>
    private static int ResultSize(NssType left, NssType right)
        => left.Kind == NssTypeKind.Vector || right.Kind == NssTypeKind.Vector ? 12 : 4;

    /// <summary>Maps each pair of operand kinds onto NCS's left-to-right type codes.</summary>
    private static NcsType PairType(NssType left, NssType right)
        => (left.Kind, right.Kind) switch
        {
            (NssTypeKind.Int, NssTypeKind.Int) => NcsType.IntInt,
            (NssTypeKind.Float, NssTypeKind.Float) => NcsType.FloatFloat,
            (NssTypeKind.Object, NssTypeKind.Object) => NcsType.ObjectObject,
            (NssTypeKind.String, NssTypeKind.String) => NcsType.StringString,
            (NssTypeKind.Int, NssTypeKind.Float) => NcsType.IntFloat,
            (NssTypeKind.Float, NssTypeKind.Int) => NcsType.FloatInt,
            (NssTypeKind.Engine, NssTypeKind.Engine) => (NcsType)(0x30 + left.EngineIndex),
            (NssTypeKind.Vector, NssTypeKind.Vector) => NcsType.VectorVector,
            (NssTypeKind.Vector, NssTypeKind.Float) => NcsType.VectorFloat,
            (NssTypeKind.Float, NssTypeKind.Vector) => NcsType.FloatVector,
            _ => throw new InvalidOperationException($"No operand type for {left}, {right}")
        };

    private void EmitCall(NssCallExpr call)
    {
        NssFunction function = call.Function;
        // This is where the return slot begins. The arguments pushed after it are popped by the
        // call.
        int callSite = _depth;

        // Script functions get a slot for their return value; engine routines push their own.
        if (!function.IsEngine)
            Reserve(function.ReturnType);

        // Arguments are pushed last to first, and action arguments are stored as deferred code.
        IReadOnlyList<NssExpr> arguments = call.BoundArguments;
        for (int i = arguments.Count - 1; i >= 0; i--)
            if (arguments[i] is NssActionExpr action)
                EmitAction(action);
            else
                EmitExpression(arguments[i]);

        if (function.IsEngine)
        {
            Ensure(5);
            // This engine call encodes the routine index as 16 bits and the argument count as one
            // byte, so it counts arguments rather than bytes.
            _code[_length++] = 5;
            _code[_length++] = 0x00;
            BinaryPrimitives.WriteUInt16BigEndian(_code.AsSpan(_length), (ushort)function.EngineIndex);
            _length += 2;
            _code[_length++] = (byte)arguments.Count;
        }
        else
        {
            Jump(NcsOpcode.JumpSubroutine, FunctionLabel(function));
        }

        // The return value replaces the parameters.
        _depth = callSite + function.ReturnType.Size;
    }

    /// <summary>
    /// Emits an action argument: the stored state, followed by the deferred call, which the
    /// engine runs later and which ends with a return.
    /// </summary>
    private void EmitAction(NssActionExpr action)
    {
        // Stores the state: the size of the globals and of the current stack.
        Ensure(10);
        // The store-state instruction carries two 4 byte sizes: the globals and the current frame
        // depth. The engine uses them to save the stack for the deferred call.
        _code[_length++] = 44;
        _code[_length++] = 0x10;
        BinaryPrimitives.WriteInt32BigEndian(_code.AsSpan(_length), _program.GlobalsSize);
        BinaryPrimitives.WriteInt32BigEndian(_code.AsSpan(_length + 4), _depth);
        _length += 8;

        // The deferred code is skipped over here.
        var end = new Label();
        Jump(NcsOpcode.Jump, end);

        // The deferred call runs later on the saved stack, so what it pushes must not count
        // towards the enclosing frame's depth.
        int depth = _depth;
        EmitCall(action.Call);
        Simple(NcsOpcode.Return);
        _depth = depth;

        Bind(end);
    }

    // ------------------------------------------------------------------------------------------
    // Instruction level helpers

    private Label FunctionLabel(NssFunction function)
    {
        if (!_functionLabels.TryGetValue(function, out Label? label))
            _functionLabels[function] = label = new Label();
        return label;
    }

    private Label Here()
    {
        var label = new Label();
        Bind(label);
        return label;
    }

    private void Bind(Label label)
    {
        label.Address = _length;
        foreach (int use in label.Uses)
            BinaryPrimitives.WriteInt32BigEndian(_code.AsSpan(use + 2), _length - use);
        label.Uses.Clear();
    }

    private void Ensure(int bytes)
    {
        // Doubling keeps resizes rare. The Math.Max covers a single write larger than the current
        // buffer.
        if (_length + bytes > _code.Length)
            Array.Resize(ref _code, Math.Max(_code.Length * 2, _length + bytes));
    }

    /// <summary>Emits an instruction with a type code of 0 and no operands.</summary>
    private void Simple(NcsOpcode opcode)
    {
        Ensure(2);
        _code[_length++] = (byte)opcode;
        _code[_length++] = 0;

        switch (opcode)
        {
            // SaveBP pushes the old BP as one word and RestoreBP pops it, so the depth has to
            // follow both.
            case NcsOpcode.SaveBP:
                _depth += 4;
                break;
            case NcsOpcode.RestoreBP:
                _depth -= 4;
                break;
        }
    }

    /// <summary>Emits a relative jump or subroutine call to a label that may not be bound yet.</summary>
    private void Jump(NcsOpcode opcode, Label target)
    {
        Ensure(6);
        int start = _length;
        _code[_length++] = (byte)opcode;
        _code[_length++] = 0;
        // A label bound earlier gives a backward jump and so a negative offset; an unbound one is
        // patched later by Bind.
        if (target.Address >= 0)
            BinaryPrimitives.WriteInt32BigEndian(_code.AsSpan(_length), target.Address - start);
        else
            target.Uses.Add(start);
        _length += 4;

        // Conditional jumps consume their condition whether they are taken or not.
        if (opcode is NcsOpcode.JumpIfZero or NcsOpcode.JumpIfNotZero)
            _depth -= 4;
    }

    /// <summary>Reserves space for a value that an instruction will be given to fill in later.</summary>
    private void Reserve(NssType type)
    {
        switch (type.Kind)
        {
            case NssTypeKind.Void:
                return;
            case NssTypeKind.Vector:
                for (int i = 0; i < 3; i++)
                    Reserve(NssType.Float);
                return;
            case NssTypeKind.Struct:
                // Struct members never nest one another, so members reserve top to bottom.
                foreach (NssStructMember member in type.Struct!.Members)
                {
                    if (member.Type.Kind == NssTypeKind.Struct)
                        throw new GenerationError(_file, _line, "Internal compiler error, invalid declaration type");
                    Reserve(member.Type);
                }
                return;
            default:
                Ensure(2);
                _code[_length++] = 2;
                _code[_length++] = (byte)type.SlotType;
                // Every single slot is one 4 byte word, whatever its type.
                _depth += 4;
                return;
        }
    }

    private void Constant(NssValue value)
    {
        switch (value.Type.Kind)
        {
            case NssTypeKind.Int:
                ConstInt(value.Int);
                break;

            case NssTypeKind.Object:
                ConstWord(NcsType.Object, value.Int);
                break;

            case NssTypeKind.Float:
                ConstWord(NcsType.Float, BitConverter.SingleToInt32Bits(value.Float));
                break;

            case NssTypeKind.Vector:
                ConstWord(NcsType.Float, BitConverter.SingleToInt32Bits(value.X));
                ConstWord(NcsType.Float, BitConverter.SingleToInt32Bits(value.Y));
                ConstWord(NcsType.Float, BitConverter.SingleToInt32Bits(value.Z));
                break;

            case NssTypeKind.String:
            {
                // A null string is emitted as an empty one. Latin-1 gives exactly one byte per
                // character.
                byte[] text = _latin1.GetBytes(value.String ?? "");
                Ensure(4 + text.Length);
                _code[_length++] = 4;
                _code[_length++] = 5;
                BinaryPrimitives.WriteUInt16BigEndian(_code.AsSpan(_length), (ushort)text.Length);
                _length += 2;
                text.CopyTo(_code, _length);
                _length += text.Length;
                _depth += 4;
                break;
            }

            default:
                throw new InvalidOperationException($"No constant of type {value.Type}");
        }
    }

    private void ConstInt(int value)
    {
        ConstWord(NcsType.Int, value);
    }

    private void ConstWord(NcsType type, int value)
    {
        Ensure(6);
        _code[_length++] = 4;
        _code[_length++] = (byte)type;
        BinaryPrimitives.WriteInt32BigEndian(_code.AsSpan(_length), value);
        _length += 4;
        _depth += 4;
    }

    private void CopyTop(NcsOpcode opcode, int offset, int size)
    {
        CopyInstruction(opcode, offset, size);
        _depth += size;
    }

    private void CopyDown(NcsOpcode opcode, int offset, int size)
    {
        CopyInstruction(opcode, offset, size);
    }

    private void CopyInstruction(NcsOpcode opcode, int offset, int size)
    {
        Ensure(8);
        _code[_length++] = (byte)opcode;
        _code[_length++] = 1;
        BinaryPrimitives.WriteInt32BigEndian(_code.AsSpan(_length), offset);
        BinaryPrimitives.WriteUInt16BigEndian(_code.AsSpan(_length + 4), (ushort)size);
        _length += 6;
    }

    private void MoveSP(int bytes)
    {
        Ensure(6);
        _code[_length++] = 27;
        _code[_length++] = 0;
        BinaryPrimitives.WriteInt32BigEndian(_code.AsSpan(_length), -bytes);
        _length += 4;
        _depth -= bytes;
    }

    /// <summary>A break or continue: locals declared since the target began are dropped before
    /// jumping, and the code after the jump still sees them.</summary>
    private void JumpOut(NssStmt target, Label label)
    {
        int depth = _depth;
        if (_depth > _jumpTargets[target].Depth)
            MoveSP(_depth - _jumpTargets[target].Depth);
        Jump(NcsOpcode.Jump, label);
        _depth = depth;
    }

    private void Step(NcsOpcode opcode, int offset)
    {
        Ensure(6);
        _code[_length++] = (byte)opcode;
        _code[_length++] = 3;
        BinaryPrimitives.WriteInt32BigEndian(_code.AsSpan(_length), offset);
        _length += 4;
    }

    /// <summary>
    /// Keeps the <paramref name="keptSize"/> bytes at <paramref name="keptOffset"/> of the
    /// <paramref name="total"/> bytes on the top of the stack and discards the rest.
    /// </summary>
    private void Destruct(int total, int keptOffset, int keptSize)
    {
        Ensure(8);
        _code[_length++] = 33;
        _code[_length++] = 1;
        BinaryPrimitives.WriteInt16BigEndian(_code.AsSpan(_length), (short)total);
        BinaryPrimitives.WriteInt16BigEndian(_code.AsSpan(_length + 2), (short)keptOffset);
        BinaryPrimitives.WriteInt16BigEndian(_code.AsSpan(_length + 4), (short)keptSize);
        _length += 6;
        // Only the kept bytes stay on the stack; keeping a 4 byte field of a 12 byte vector lowers
        // the depth by 8.
        _depth += keptSize - total;
    }

    private void Unary(NcsOpcode opcode, NcsType type)
    {
        Ensure(2);
        _code[_length++] = (byte)opcode;
        _code[_length++] = (byte)type;
    }

    private void Binary(NcsOpcode opcode, NcsType type, int popped, int pushed)
    {
        Ensure(2);
        _code[_length++] = (byte)opcode;
        _code[_length++] = (byte)type;
        _depth += pushed - popped;
    }

    private sealed class Label
    {
        /// <summary>The instruction this label refers to, or -1 until it is bound.</summary>
        public int Address = -1;

        /// <summary>Where each forward jump's four byte operand still needs resolving.</summary>
        public readonly List<int> Uses = new();
    }

    private sealed class GenerationError : Exception
    {
        public GenerationError(string file, int line, string message)
            : base(message)
        {
            File = file;
            Line = line;
        }

        public string File { get; }

        public int Line { get; }
    }
}
