/*
 * Interprets NCS bytecode on a stack of ScriptValue slots, with one slot for every four bytes of
 * operand size. Run resets the machine and calls ExecuteFrom, whose loop dispatches through a
 * pre-decoded op array and sends every other opcode, and any fast path whose check fails, to
 * ExecuteGeneral over the full NcsInstruction, which raises the errors. ACTION instructions go
 * through CallEngine, which pops the arguments, fills in defaults and passes an EngineCall to the
 * IScriptEngine. STORESTATE copies stack slices into a ScriptClosure that the next action argument
 * takes and that Run(closure) later replays. A ScriptRunBudget, which nested runs may share, holds
 * the instruction count, its limit and the nesting depths.
 */
using System;
using System.Numerics;
using System.Runtime.CompilerServices;

namespace Pelbenia.Core.Scripting;

public sealed class ScriptVirtualMachine
{
    /// <summary>
    /// Upper bound on each of the two sizes a STORESTATE capture may request; Capture clamps both
    /// to it before slicing the stack.
    /// </summary>
    private const int MaxCopySlots = 65536;

    /// <summary>
    /// _sp counts the slots in use, so the top value is _stack[_sp - 1]. The array starts at 256
    /// slots and doubles whenever a push finds it full.
    /// </summary>
    private ScriptValue[] _stack = new ScriptValue[256];
    /// <summary>
    /// Instruction indices, not byte addresses, to resume at after each JumpSubroutine; Return pops
    /// them.
    /// </summary>
    private int[] _returns = new int[16];
    private int _sp;
    /// <summary>
    /// Stack index of the slot where SaveBP stored the previous base. BP-relative copies and
    /// increments are offsets from it.
    /// </summary>
    private int _bp;
    private int _returnCount;
    /// <summary>
    /// Closure from the latest STORESTATE that nothing has consumed yet. CallEngine hands it to the
    /// next action parameter and DropCall discards it; each throws if it is missing.
    /// </summary>
    private ScriptClosure? _pendingAction;
    private NcsProgram _program;
    private readonly EngineFunctionTable _worldFunctions;
    /// <summary>
    /// Table for the running program: the program's own table when it has one, otherwise
    /// _worldFunctions. Every Reset chooses again.
    /// </summary>
    private EngineFunctionTable _functions;
    private readonly IScriptEngine _engine;
    /// <summary>
    /// Shared with any nested run given the same budget: the executed count and its limit, Execute
    /// nesting (CallDepth) and subroutine depth (Depth).
    /// </summary>
    private ScriptRunBudget _budget = new();
    /// <summary>
    /// True while _call, _argBuffer and _actionBuffer belong to an engine call in progress. A
    /// CallEngine reached during that time allocates its own.
    /// </summary>
    private bool _callBusy;
    private readonly EngineCall _call = new(); // reused per call while no call is in flight
    private ScriptValue[] _argBuffer = new ScriptValue[16];
    private ScriptClosure?[] _actionBuffer = new ScriptClosure?[8];
    /// <summary>
    /// The caller as an object value, pushed by PushSelf and used for parameters whose default is
    /// the caller.
    /// </summary>
    private ScriptValue _self;
    /// <summary>
    /// Instructions counted by this machine's own loops during the current run, excluding those run
    /// by nested code on the shared budget.
    /// </summary>
    private int _executed;

    public uint Caller { get; private set; } = ScriptObjects.Invalid;
    public string ProgramName => _program.Name;

    /// <summary>
    /// The program whose instructions are executing right now: the caller's script
    /// on its own thread, the callee's while a hook or action block is on it.
    /// Engine functions such as GetSpellId read through it rather than through the
    /// caller: a hook belongs to its own script and has to see its own casting
    /// spell, and an action block to the conversation it was scripted in.
    /// </summary>
    public NcsProgram RunningProgram => _program;
    /// <summary>
    /// Both tables start as the given one; Reset switches _functions to a program's own table when
    /// it has one.
    /// </summary>
    public ScriptVirtualMachine(EngineFunctionTable functions, IScriptEngine engine)
    { _worldFunctions = _functions = functions; _engine = engine; }
    /// <summary>
    /// Unlike the budget's Executed, this leaves out instructions run by nested executions.
    /// </summary>
    public int InstructionsExecuted => _executed;
    public int FinalStackSize => _sp;

    /// <summary>The value the last executed RETURN left behind, or null.</summary>
    public ScriptValue? Run(NcsProgram program, uint caller, ScriptRunBudget? budget = null)
    {
        Reset(program, caller, budget);
        Execute(program.EntryAddress);
        // Return leaves its value on top; an empty stack yields null rather than a default value.
        return _sp > 0 ? _stack[_sp - 1] : null;
    }
    /// <summary>
    /// Runs a closure captured by STORESTATE: globals below the frame, then the
    /// caller's frame (empty when the body was deferred), leaving the result on the
    /// stack. This is how action blocks and DelayCommand bodies execute.
    /// </summary>
    public void Run(ScriptClosure closure, ScriptRunBudget? budget = null)
    {
        Reset(closure.Program, closure.Caller, budget);
        foreach (var slot in closure.Globals) Push(slot);
        // _bp sits just above the globals. For example, 10 globals and 4 locals leave _bp at 10
        // and _sp at 14 when the body starts.
        _bp = _sp;
        foreach (var slot in closure.Locals) Push(slot);
        Execute(closure.ResumeAddress);
        _sp = Math.Max(0, _sp - closure.Globals.Length - closure.Locals.Length);
    }
    private void Reset(NcsProgram program, uint caller, ScriptRunBudget? budget)
    {
        _program = program;
        _functions = program.Functions ?? _worldFunctions;
        Caller = caller;
        _self = ScriptValue.FromObject(caller);
        _sp = 0; _bp = 0; _returnCount = 0;
        _pendingAction = null;
        // Without a shared budget each run starts with fresh counts, a fresh limit and fresh
        // depths.
        _budget = budget ?? new ScriptRunBudget();
        _executed = 0;
    }

    private void Execute(int startAddress)
    {
        // The finally restores the saved depth even when the run throws, so a failed nested run
        // does not leave CallDepth raised.
        var depth = _budget.CallDepth++;      // engine re-entry counts up the stack
        try { ExecuteFrom(startAddress); }
        finally { _budget.CallDepth = depth; }
    }

    private void ExecuteFrom(int startAddress)
    {
        // Ops runs parallel to Code, and one index names the same instruction in both. That is how
        // fast paths fall back to ExecuteGeneral(index) and how errors find the Code address.
        var ops = _program.Ops;
        var budget = _budget;
        var limit = budget.Limit;
        var index = IndexOrThrow(startAddress);
        // The budget's count is kept in a local and written back only around work that can run
        // nested code. baseExecuted sums what that nested work added, so _executed can be credited
        // with this loop's own instructions alone.
        var localExecuted = budget.Executed;
        var startExecuted = localExecuted;
        var baseExecuted = 0;

        try
        {
        while (true)
        {
            // The count is raised before executing. With Executed at 0 and a limit of 1000,
            // instructions 1 to 999 run and the 1000th throws; instructions from nested calls on
            // the budget count too.
            if (++localExecuted >= limit)
                throw new ScriptException($"{_program.Name}: instruction limit ({limit}) reached.")
                {
                    Program = _program,
                    Address = _program.Code[index].Address,
                    InstructionLimit = true,
                };

            ref var op = ref ops[index];
            var next = index + 1;
            // locals the same indices as _stack / _sp, so register allocation actually works for them
            var stack = _stack;
            var sp = _sp;
            switch (op.Code)
            {
                case ScriptOpCode.Push:
                    // Grow replaces _stack, so the local array must be taken from its result
                    // before writing.
                    if (sp == stack.Length) stack = Grow();
                    stack[sp] = op.Value; _sp = sp + 1;
                    break;
                case ScriptOpCode.PushSelf:
                    if (sp == stack.Length) stack = Grow();
                    stack[sp] = _self; _sp = sp + 1;
                    break;
                case ScriptOpCode.CopyDownSP:
                case ScriptOpCode.CopyDownBP:
                {
                    // op.A is already a slot offset and op.B a slot count; the general path
                    // derives both from byte operands. With sp 6, A -3 and B 1, dest is 3,
                    // stack[5] is copied to stack[3] and sp is unchanged.
                    var dest = (op.Code == ScriptOpCode.CopyDownSP ? sp : _bp) + op.A;
                    var count = op.B;
                    // The count <= sp check keeps the source start at zero or above. Any failed
                    // check reruns the instruction in ExecuteGeneral, whose CopyDown reports it.
                    if (dest >= 0 && dest + count <= sp && count <= sp)
                    {
                        if (count == 1) stack[dest] = stack[sp - 1];
                        else Array.Copy(stack, sp - count, stack, dest, count);
                    }
                    else goto general;
                    break;
                }
                case ScriptOpCode.CopyTopSP:
                case ScriptOpCode.CopyTopBP:
                {
                    // With sp 5, A -2 and B 1, src is 3; a copy of stack[3] becomes slot 5 and sp
                    // becomes 6.
                    var src = (op.Code == ScriptOpCode.CopyTopSP ? sp : _bp) + op.A;
                    var count = op.B;
                    if (src >= 0 && src + count <= sp)
                    {
                        while (true)
                        {
                            // Loops because a single doubling may not make room for a large count.
                            if (sp + count <= stack.Length) break;
                            stack = Grow();
                        }
                        if (count == 1) stack[sp] = stack[src];
                        else Array.Copy(stack, src, stack, sp, count);
                        _sp = sp + count;
                    }
                    else goto general;
                    break;
                }
                case ScriptOpCode.MoveSP:
                    // op.A is the positive number of slots to drop. The general path negates the
                    // byte operand instead, so -8 bytes pops 2 slots.
                    if (op.A < 0 || op.A > sp) goto general;
                    _sp = sp - op.A;
                    break;
                case ScriptOpCode.Action:
                    // Publishes the running count first, so any script the engine runs nested
                    // continues from it and is held to the same limit.
                    budget.Executed = localExecuted;
                    try { CallEngine(in _program.Code[index]); }
                    finally { baseExecuted += budget.Executed - localExecuted; localExecuted = budget.Executed; }
                    break;
                case ScriptOpCode.DropCall:
                    DropCall(in _program.Code[index], op.A, op.B);
                    break;
                case ScriptOpCode.Jump:
                    // op.A holds the target instruction index directly; the general path looks it
                    // up through JumpIndices.
                    next = op.A;
                    break;
                case ScriptOpCode.JumpIfZero:
                    if (sp == 0) goto general;
                    // The condition is popped whether or not the jump is taken; the read below
                    // still sees the old top at sp - 1.
                    _sp = sp - 1;
                    if (stack[sp - 1].RawInt != 0) break;
                    next = op.A;
                    break;
                case ScriptOpCode.JumpIfNotZero:
                    if (sp == 0) goto general;
                    _sp = sp - 1;
                    if (stack[sp - 1].RawInt == 0) break;
                    next = op.A;
                    break;
                case ScriptOpCode.JumpSubroutine:
                    // At the limit, ExecuteGeneral runs the instruction and raises the depth
                    // error. Its ++Depth >= 128 test is the same condition, so depths up to 127
                    // succeed.
                    if (budget.Depth + 1 >= 128) goto general;
                    budget.Depth++;
                    PushReturn(next);
                    next = op.A;
                    break;
                case ScriptOpCode.Return:
                    // No saved return address means the outermost routine or closure body is
                    // returning. The loop ends and the finally writes the counts back.
                    if (_returnCount == 0) return;
                    budget.Depth--;
                    next = _returns[--_returnCount];
                    break;
                case ScriptOpCode.SaveBP:
                    if (sp == stack.Length) stack = Grow();
                    // The old base is stored as an int slot, and _bp becomes that slot's index so
                    // RestoreBP can pop it back.
                    stack[sp] = new ScriptValue(NwType.Int, _bp, 0f); _bp = sp; _sp = sp + 1;
                    break;
                case ScriptOpCode.RestoreBP:
                    if (sp == 0) goto general;
                    _sp = sp - 1; _bp = stack[sp - 1].RawInt;
                    break;
                case ScriptOpCode.IncrementSP:
                case ScriptOpCode.IncrementBP:
                {
                    var slot = (op.Code == ScriptOpCode.IncrementSP ? sp : _bp) + op.A;
                    // op.B is the signed amount added. With _bp 1, A 2 and sp 4, slot 3 is
                    // adjusted; slot 4 or higher falls back.
                    if (slot >= 0 && slot < sp)
                        stack[slot] = new ScriptValue(NwType.Int, stack[slot].RawInt + op.B, 0f);
                    else goto general;
                    break;
                }
                case ScriptOpCode.Not:
                    if (sp == 0) goto general;
                    stack[sp - 1] = new ScriptValue(NwType.Int, stack[sp - 1].RawInt == 0 ? 1 : 0, 0f);
                    break;
                case ScriptOpCode.IntInt:
                // IntInt pops both operands. IntConst takes the left operand from the top and the
                // right from op.B, and covers this instruction and the next: it is counted twice
                // and resumes at index + 2.
                case ScriptOpCode.IntConst:
                {
                    int a, b, at;
                    if (op.Code == ScriptOpCode.IntInt)
                    {
                        if (sp < 2) goto general;
                        a = stack[sp - 2].RawInt;
                        b = stack[sp - 1].RawInt;
                        at = sp - 2;
                    }
                    else
                    {
                        // Needs room for two counted instructions. Near the limit, the general
                        // path runs only the instruction at index, so the limit trips on the exact
                        // instruction.
                        if (sp < 1 || localExecuted + 1 >= limit) goto general;
                        a = stack[sp - 1].RawInt;
                        b = op.B;
                        at = sp - 1;
                    }
                    var o = op.A;
                    // op.A holds the operator's NcsOpcode, and a null result hands the work to the
                    // general path. ShiftRight on a negative operand shifts the magnitude and
                    // negates: -5 gives -2 where C#'s >> gives -3. A divisor of -1 is
                    // special-cased so int.MinValue / -1 never reaches the division that .NET
                    // rejects.
                    int? value = (NcsOpcode)o switch
                    {
                        NcsOpcode.LogicalAnd => a != 0 && b != 0 ? 1 : 0,
                        NcsOpcode.LogicalOr => a != 0 || b != 0 ? 1 : 0,
                        NcsOpcode.InclusiveOr => a | b,
                        NcsOpcode.ExclusiveOr => a ^ b,
                        NcsOpcode.BooleanAnd => a & b,
                        NcsOpcode.Equal => a == b ? 1 : 0,
                        NcsOpcode.NotEqual => a != b ? 1 : 0,
                        NcsOpcode.GreaterOrEqual => a >= b ? 1 : 0,
                        NcsOpcode.Greater => a > b ? 1 : 0,
                        NcsOpcode.Less => a < b ? 1 : 0,
                        NcsOpcode.LessOrEqual => a <= b ? 1 : 0,
                        NcsOpcode.ShiftLeft => a << b,
                        NcsOpcode.ShiftRight => a < 0 ? -(-a >> b) : a >> b,
                        NcsOpcode.UnsignedShiftRight => a >> b,
                        NcsOpcode.Add => a + b,
                        NcsOpcode.Subtract => a - b,
                        NcsOpcode.Multiply => a * b,
                        // division by zero is left to the general path, which reports it
                        NcsOpcode.Divide => b == 0 ? null : (b == -1 ? -a : a / b),
                        NcsOpcode.Modulus => b == 0 ? null : (b == -1 ? 0 : a % b),
                        _ => null,
                    };
                    if (value == null) goto general;
                    stack[at] = new ScriptValue(NwType.Int, value.Value, 0f);
                    _sp = at + 1;
                    // Only IntConst used up a second instruction, so only it counts again and
                    // skips past the operator.
                    if (op.Code != ScriptOpCode.IntConst) break;
                    localExecuted++;
                    next = index + 2;
                    break;
                }
                case ScriptOpCode.TestZeroSP:
                case ScriptOpCode.TestNotZeroSP:
                {
                    // The tested slot is read in place and nothing is popped. A match jumps to
                    // op.B; otherwise execution continues at index + 2.
                    var slot = sp + op.A;
                    if (slot >= 0 && slot + 1 <= sp && localExecuted + 1 < limit)
                    {
                        localExecuted++;
                        // Parsed as (value == 0) == isTestZero: TestZeroSP jumps on zero,
                        // TestNotZeroSP on non-zero.
                        next = stack[slot].RawInt == 0 == (op.Code == ScriptOpCode.TestZeroSP) ? op.B : index + 2;
                        break;
                    }
                    goto general;
                }
                case ScriptOpCode.FloatFloat:
                    // both operands are float slots. The flags say which of them the source
                    // wrote as an int through the same slot, and the engine float-converts
                    // those the way the binder did.
                    if (sp >= 2)
                    {
                        // Bit 0 of op.B marks the left operand and bit 1 the right as an int,
                        // which is converted to float here. For example, op.B 2 reads a right-hand
                        // int 3 as 3.0f.
                        var a = (op.B & 1) != 0 ? stack[sp - 2].RawInt : stack[sp - 2].RawFloat;
                        var b = (op.B & 2) != 0 ? stack[sp - 1].RawInt : stack[sp - 1].RawFloat;
                        // Equality compares bit patterns, so 0.0f and -0.0f differ and NaNs with
                        // identical bits are equal, as in Binary. A zero divisor returns null so
                        // the general path raises the error.
                        ScriptValue? result = (NcsOpcode)op.A switch
                        {
                            NcsOpcode.Equal => new ScriptValue(NwType.Int, BitConverter.SingleToInt32Bits(a) == BitConverter.SingleToInt32Bits(b) ? 1 : 0, 0f),
                            NcsOpcode.NotEqual => new ScriptValue(NwType.Int, BitConverter.SingleToInt32Bits(a) != BitConverter.SingleToInt32Bits(b) ? 1 : 0, 0f),
                            NcsOpcode.GreaterOrEqual => new ScriptValue(NwType.Int, a >= b ? 1 : 0, 0f),
                            NcsOpcode.Greater => new ScriptValue(NwType.Int, a > b ? 1 : 0, 0f),
                            NcsOpcode.Less => new ScriptValue(NwType.Int, a < b ? 1 : 0, 0f),
                            NcsOpcode.LessOrEqual => new ScriptValue(NwType.Int, a <= b ? 1 : 0, 0f),
                            NcsOpcode.Add => new ScriptValue(NwType.Float, 0, a + b),
                            NcsOpcode.Subtract => new ScriptValue(NwType.Float, 0, a - b),
                            NcsOpcode.Multiply => new ScriptValue(NwType.Float, 0, a * b),
                            NcsOpcode.Divide => b != 0f ? new ScriptValue(NwType.Float, 0, a / b) : null,
                            _ => null,
                        };
                        if (result == null) goto general;
                        stack[sp - 2] = result.Value;
                        _sp = sp - 1;
                        break;
                    }
                    goto general;
                case ScriptOpCode.SlotEquality:
                    if (sp >= 2)
                    {
                        ref var a = ref stack[sp - 2];
                        ref var b = ref stack[sp - 1];
                        // Object slots compare their ids directly; every other pair goes through
                        // SlotsEqual.
                        bool equal = a.Kind == NwType.Object && b.Kind == NwType.Object
                            ? a.RawInt == b.RawInt
                            : SlotsEqual(a, b);
                        // op.A names Equal or NotEqual. The result is 1 when the comparison agrees
                        // with that operator.
                        stack[sp - 2] = new ScriptValue(NwType.Int, (op.A == (int)NcsOpcode.Equal) == equal ? 1 : 0, 0f);
                        _sp = sp - 1;
                        break;
                    }
                    goto general;
                case ScriptOpCode.StringEquality:
                    if (sp >= 2)
                    {
                        // A slot whose reference is not a string compares as the empty string.
                        var equal = StringsEqual(stack[sp - 2].RawRef as string ?? "", stack[sp - 1].RawRef as string ?? "");
                        stack[sp - 2] = new ScriptValue(NwType.Int, (op.A == (int)NcsOpcode.Equal) == equal ? 1 : 0, 0f);
                        _sp = sp - 1;
                        break;
                    }
                    goto general;
                case ScriptOpCode.PastEnd:
                    // Reaching this op means execution ran past the last instruction, and it stops
                    // with an error.
                    throw new ScriptException(_program.Name + ": ran past the end of the code.");
                case ScriptOpCode.Nop:
                    index = next;
                    continue;

                default:
                // Counts are synced to the budget before ExecuteGeneral runs, since it may call
                // into the engine.
                general:
                    budget.Executed = localExecuted;
                    try { next = ExecuteGeneral(index); }
                    finally { baseExecuted += budget.Executed - localExecuted; localExecuted = budget.Executed; }
                    // -1 means Return found no saved address, the same ending as the fast Return.
                    if (next < 0) return;
                    index = next;
                    continue;
            }
            index = next;
        }
        }
        finally
        {
            // Runs on normal exit and on exceptions alike, so the shared budget and _executed stay
            // consistent when a limit or script error escapes.
            budget.Executed = localExecuted;
            _executed += localExecuted - startExecuted - baseExecuted;
        }
    }

    private int ExecuteGeneral(int index)
    {
        // Operands here are byte counts as encoded; Slots divides them by four.
        ref var i = ref _program.Code[index];
        var next = index + 1;

        switch (i.Opcode)
        {
            case NcsOpcode.ReserveStack:
                Push(ScriptValue.Default(TypeOf(i.Type)));
                break;
            case NcsOpcode.Constant:
                // An object constant of 0 becomes the caller and any other value
                // ScriptObjects.Invalid; an unknown constant type throws.
                Push(i.Type switch
                {
                    NcsType.Int => ScriptValue.FromInt(i.Operand1),
                    NcsType.Float => ScriptValue.FromFloat(i.FloatValue),
                    NcsType.String => ScriptValue.FromString(i.StringValue),
                    NcsType.Object => ScriptValue.FromObject(ResolveObjectConstant(i.Operand1)),
                    _ => throw Error(i, "bad constant type"),
                });
                break;
            case NcsOpcode.CopyDownSP: CopyDown(_sp + Slots(i.Operand1), Slots(i.Operand2), in i); break;
            case NcsOpcode.CopyTopSP:  CopyTop(_sp + Slots(i.Operand1), Slots(i.Operand2), in i); break;
            case NcsOpcode.CopyDownBP: CopyDown(_bp + Slots(i.Operand1), Slots(i.Operand2), in i); break;
            case NcsOpcode.CopyTopBP:  CopyTop(_bp + Slots(i.Operand1), Slots(i.Operand2), in i); break;
            // MOVSP carries a negative byte count, so it is negated for Pop; a positive operand
            // makes the count negative and Pop throws.
            case NcsOpcode.MoveSP: Pop(-Slots(i.Operand1), in i); break;
            case NcsOpcode.Action: CallEngine(in i); break;
            case NcsOpcode.Jump: next = JumpIndex(index, in i); break;
            case NcsOpcode.JumpIfZero:
                if (PopValue(in i).Int == 0) next = JumpIndex(index, in i);
                break;
            case NcsOpcode.JumpIfNotZero:
                if (PopValue(in i).Int != 0) next = JumpIndex(index, in i);
                break;
            case NcsOpcode.JumpSubroutine:
                // Depth lives on the budget, so nested runs sharing it share the 128 limit.
                if (++_budget.Depth >= 128) throw Error(i, "subroutine nesting too deep");
                PushReturn(next); next = JumpIndex(index, in i);
                break;
            case NcsOpcode.Return:
                if (_returnCount == 0) return -1;
                _budget.Depth--;
                next = _returns[--_returnCount];
                break;
            case NcsOpcode.SaveBP:
                var old = _bp; _bp = _sp; Push(ScriptValue.FromInt(old));
                break;
            case NcsOpcode.RestoreBP: _bp = PopValue(in i).Int; break;
            case NcsOpcode.DecrementSP: Increment(_sp + Slots(i.Operand1), -1, in i); break;
            case NcsOpcode.IncrementSP: Increment(_sp + Slots(i.Operand1), +1, in i); break;
            case NcsOpcode.DecrementBP: Increment(_bp + Slots(i.Operand1), -1, in i); break;
            case NcsOpcode.IncrementBP: Increment(_bp + Slots(i.Operand1), +1, in i); break;
            case NcsOpcode.Destruct: Destruct(Slots(i.Operand1), Slots(i.Operand2), Slots(i.Operand3), in i); break;
            case NcsOpcode.StoreState: StoreState(in i); break;
            // The type byte is the distance from this instruction's address to the resume address:
            // at 0x40 with type byte 0x10, the body resumes at 0x50. Zero sizes make Capture take
            // all globals and the whole frame.
            case NcsOpcode.StoreStateAll: Capture(i.Address + (byte)i.Type, 0, 0, in i); break;
            case NcsOpcode.Not: Push(ScriptValue.FromInt(PopValue(in i).Int == 0 ? 1 : 0)); break;
            case NcsOpcode.Complement: Push(ScriptValue.FromInt(~PopValue(in i).Int)); break;
            case NcsOpcode.Negate:
            {
                var value = PopValue(in i);
                // Float negation applies only when the type says float; any other type is read and
                // negated as an int.
                Push(i.Type == NcsType.Float ? ScriptValue.FromFloat(-value.Float) : ScriptValue.FromInt(-value.Int));
                break;
            }
            case NcsOpcode.Nop: break;
            default:
                Binary(in i);
                break;
        }
        return next;
    }

    private void DropCall(in NcsInstruction i, int slots, int actions)
    {
        // An action argument lives in _pendingAction rather than on the value stack, so dropping
        // it clears that field.
        if (actions > 0)
        {
            if (_pendingAction == null)
                throw Error(i, "dropped call: action argument without a stored state");
            _pendingAction = null;
        }
        if (slots > _sp) throw Error(i, "stack underflow");
        // Clearing the dropped slots releases any references they hold before _sp moves below
        // them.
        Array.Clear(_stack, _sp - slots, slots);
        _sp -= slots;
    }

    private void CallEngine(in NcsInstruction i)
    {
        var number = i.Operand1;
        var supplied = i.Operand2;
        var layout = _functions.LayoutAt(number)
                     ?? throw Error(i, $"unknown engine function {number}");
        var function = layout.Function;
        var types = layout.Types;
        var count = types.Length;
        // supplied is the number of arguments the script pushed. With 3 parameters declared and 1
        // supplied, one argument is popped and two defaults follow.
        var popped = supplied < count ? supplied : count;

        // Reused across calls while nothing is in flight: the slot indices are final once
        // the vectors are expanded, with the defaults after the supplied arguments.
        var reusable = !_callBusy;
        ScriptValue[] slots;
        ScriptClosure?[] actions;
        if (reusable)
        {
            if (_argBuffer.Length < layout.Slots)
                _argBuffer = new ScriptValue[Math.Max(layout.Slots, _argBuffer.Length * 2)];
            if (layout.HasActions && _actionBuffer.Length < count)
                _actionBuffer = new ScriptClosure?[Math.Max(count, _actionBuffer.Length * 2)];
            slots = _argBuffer;
            actions = _actionBuffer;
        }
        else
        {
            slots = new ScriptValue[layout.Slots];
            actions = layout.HasActions ? new ScriptClosure?[count] : Array.Empty<ScriptClosure?>();
        }

        int slot = 0;
        // The first parameter is on top, so arguments are popped in parameter order. An action
        // parameter fills its actions entry but no value slot, and a vector fills three value
        // slots.
        for (int index = 0; index < popped; index++)
        {
            var type = types[index];
            if (type == NwType.Action)
            {
                // the action block was compiled first, so its STORESTATE is still in flight
                actions[index] = _pendingAction
                    ?? throw Error(i, $"{function.Name}: action argument without a stored state");
                _pendingAction = null;
                continue;
            }
            if (type == NwType.Vector)
            {
                // components are pushed X, Y, Z, so Z is on top
                var z = PopValue(in i);
                var y = PopValue(in i);
                var x = PopValue(in i);
                slots[slot++] = x;
                slots[slot++] = y;
                slots[slot++] = z;
                continue;
            }
            if (_sp == 0) throw Error(i, "stack underflow");
            slots[slot++] = _stack[--_sp];
        }
        // what the caller pushed beyond the declared parameters is popped; the first of it is passed on
        ScriptValue overflow = default;
        for (int index = count; index < supplied; index++)
        {
            var extra = PopValue(in i);
            if (index == count) overflow = extra;
        }
        // Defaults follow the supplied arguments in parameter order. A parameter flagged
        // DefaultIsSelf gets the caller; the others copy every stored word of their default.
        for (int index = popped; index < count; index++)
        {
            if (layout.DefaultIsSelf[index]) { slots[slot++] = _self; continue; }
            var defaults = layout.Defaults[index];
            for (int word = 0; word < defaults.Length; word++)
            {
                var value = defaults[word];
                slots[slot++] = value;
            }
        }

        EngineResult result;
        if (reusable)
        {
            // Marks the shared buffers as taken for this engine call; a CallEngine reached inside
            // it uses the allocating branch.
            _callBusy = true;
            try
            {
                _call.Set(this, function, layout.Offsets, slots, actions, supplied, overflow);
                result = _engine.Call(_call);
            }
            finally
            {
                // Clears what this call wrote so the shared buffers keep no references alive until
                // the next call. This happens even when the engine throws.
                if (layout.HoldsReferences) Array.Clear(slots, 0, layout.Slots);
                if (layout.HasActions) Array.Clear(actions, 0, count);
                _callBusy = false;
            }
        }
        else
        {
            // recursion into the VM while one call is still in flight
            var call = new EngineCall();
            call.Set(this, function, layout.Offsets, slots, actions, supplied, overflow);
            result = _engine.Call(call);
        }

        var returnType = function.ReturnType;
        if (returnType == NwType.Void) return;
        if (returnType == NwType.Vector)
        {
            // A vector is pushed as X, Y, Z, so Z ends on top as PopVector expects; a missing
            // vector becomes zero.
            var v = result.Vector ?? Vector3.Zero;
            Push(ScriptValue.FromFloat(v.X));
            Push(ScriptValue.FromFloat(v.Y));
            Push(ScriptValue.FromFloat(v.Z));
            return;
        }
        var returned = result.Value;
        // A result of the wrong kind is replaced with the declared return type's default, so the
        // pushed slot's kind always matches that type.
        Push(returned.Kind == returnType ? returned : ScriptValue.Default(returnType));
    }

    private void StoreState(in NcsInstruction i)
        => Capture(i.Address + (byte)i.Type, Slots(i.Operand1), Slots(i.Operand2), in i);

    private void Capture(int resume, int globals, int locals, in NcsInstruction i)
    {
        if (globals == 0 && locals == 0)
        {
            // STOREALLSTATESALL: all of the globals and all of the frame
            globals = _bp;
            locals = _sp - _bp;
        }
        // Globals are taken from just below _bp and can't exceed it; locals come from the top.
        // With _bp 10 and _sp 14, sizes of 40 and 16 bytes capture stack[0..10] and stack[10..14].
        globals = Math.Min(Math.Clamp(globals, 0, MaxCopySlots), _bp);
        locals = Math.Clamp(locals, 0, MaxCopySlots);
        if (locals > _sp) throw Error(i, "STORESTATE sizes exceed the stack");
        // Range slicing copies into new arrays, so later stack changes do not alter the closure.
        _pendingAction = new ScriptClosure(_program, resume,
            _stack[(_bp - globals).._bp],
            _stack[(_sp - locals).._sp],
            Caller, _sp);
    }

    private void Binary(in NcsInstruction i)
    {
        switch (i.Type)
        {
            case NcsType.IntInt:
            {
                // The right operand is on top, so it is popped first.
                var r = PopValue(in i).Int;
                var l = PopValue(in i).Int;
                // Same table as the IntInt fast path, but a zero divisor throws here instead of
                // falling back.
                int result = i.Opcode switch
                {
                    NcsOpcode.LogicalAnd => l != 0 && r != 0 ? 1 : 0,
                    NcsOpcode.LogicalOr => l != 0 || r != 0 ? 1 : 0,
                    NcsOpcode.InclusiveOr => l | r,
                    NcsOpcode.ExclusiveOr => l ^ r,
                    NcsOpcode.BooleanAnd => l & r,
                    NcsOpcode.Equal => l == r ? 1 : 0,
                    NcsOpcode.NotEqual => l != r ? 1 : 0,
                    NcsOpcode.GreaterOrEqual => l >= r ? 1 : 0,
                    NcsOpcode.Greater => l > r ? 1 : 0,
                    NcsOpcode.Less => l < r ? 1 : 0,
                    NcsOpcode.LessOrEqual => l <= r ? 1 : 0,
                    NcsOpcode.ShiftLeft => l << r,
                    NcsOpcode.ShiftRight => l < 0 ? -(-l >> r) : l >> r,
                    NcsOpcode.UnsignedShiftRight => l >> r,
                    NcsOpcode.Add => l + r,
                    NcsOpcode.Subtract => l - r,
                    NcsOpcode.Multiply => l * r,
                    NcsOpcode.Divide => r != 0 ? (r == -1 ? -l : l / r) : throw Error(i, "division by zero"),
                    NcsOpcode.Modulus => r != 0 ? (r == -1 ? 0 : l % r) : throw Error(i, "modulus by zero"),
                    _ => throw Error(i, $"bad int operator"),
                };
                Push(ScriptValue.FromInt(result));
                break;
            }
            case NcsType.FloatFloat or NcsType.IntFloat or NcsType.FloatInt:
            {
                var right = PopValue(in i);
                var left = PopValue(in i);
                // IntFloat reads the left operand as an int and FloatInt the right, converting
                // each to float.
                float l = i.Type == NcsType.IntFloat ? left.Int : left.Float;
                float r = i.Type == NcsType.FloatInt ? right.Int : right.Float;
                switch (i.Opcode)
                {
                    case NcsOpcode.Equal: Push(ScriptValue.FromInt(BitConverter.SingleToInt32Bits(l) == BitConverter.SingleToInt32Bits(r) ? 1 : 0)); break;
                    case NcsOpcode.NotEqual: Push(ScriptValue.FromInt(BitConverter.SingleToInt32Bits(l) != BitConverter.SingleToInt32Bits(r) ? 1 : 0)); break;
                    case NcsOpcode.GreaterOrEqual: Push(ScriptValue.FromInt(l >= r ? 1 : 0)); break;
                    case NcsOpcode.Greater: Push(ScriptValue.FromInt(l > r ? 1 : 0)); break;
                    case NcsOpcode.Less: Push(ScriptValue.FromInt(l < r ? 1 : 0)); break;
                    case NcsOpcode.LessOrEqual: Push(ScriptValue.FromInt(l <= r ? 1 : 0)); break;
                    case NcsOpcode.Add: Push(ScriptValue.FromFloat(l + r)); break;
                    case NcsOpcode.Subtract: Push(ScriptValue.FromFloat(l - r)); break;
                    case NcsOpcode.Multiply: Push(ScriptValue.FromFloat(l * r)); break;
                    case NcsOpcode.Divide:
                        if (r == 0) throw Error(i, "division by zero");
                        Push(ScriptValue.FromFloat(l / r)); break;
                    default: throw Error(i, "bad float operator");
                }
                break;
            }
            case NcsType.StringString:
            {
                // Equality ignores ASCII letter case through StringsEqual; Add concatenates.
                var right = PopValue(in i).String;
                var left = PopValue(in i).String;
                switch (i.Opcode)
                {
                    case NcsOpcode.Add: Push(ScriptValue.FromString(left + right)); break;
                    case NcsOpcode.Equal: Push(ScriptValue.FromInt(StringsEqual(left, right) ? 1 : 0)); break;
                    case NcsOpcode.NotEqual: Push(ScriptValue.FromInt(StringsEqual(left, right) ? 0 : 1)); break;
                    default: throw Error(i, "bad string operator");
                }
                break;
            }
            case NcsType.ObjectObject or NcsType.EffectEffect or NcsType.EventEvent
                or NcsType.LocationLocation or NcsType.TalentTalent:
            {
                var right = PopValue(in i);
                var left = PopValue(in i);
                var equal = SlotsEqual(left, right);
                Push(i.Opcode switch
                {
                    NcsOpcode.Equal => ScriptValue.FromInt(equal ? 1 : 0),
                    NcsOpcode.NotEqual => ScriptValue.FromInt(equal ? 0 : 1),
                    _ => throw Error(i, "bad object operator"),
                });
                break;
            }
            case NcsType.StructStruct:
            {
                // Operand1 is one struct's byte size, and the two structs lie back to back on top.
                // A 2-slot struct at sp 6 compares stack[2] with stack[4] and stack[3] with
                // stack[5].
                int count = Slots(i.Operand1);
                if (_sp < count * 2) throw Error(i, "stack underflow");
                bool equal = true;
                for (int index = 0; index < count; index++)
                    equal &= SlotsEqual(_stack[_sp - 2 * count + index], _stack[_sp - count + index]);
                _sp -= 2 * count;
                // Parsed as (opcode is Equal) == equal: the result is 1 when the slots agree with
                // the operator.
                Push(ScriptValue.FromInt(i.Opcode == NcsOpcode.Equal == equal ? 1 : 0));
                break;
            }
            case NcsType.VectorVector:
            {
                var right = PopVector(in i);
                var left = PopVector(in i);
                switch (i.Opcode)
                {
                    case NcsOpcode.Add: PushVector(left + right); break;
                    case NcsOpcode.Subtract: PushVector(left - right); break;
                    case NcsOpcode.Equal: Push(ScriptValue.FromInt(VectorBitsEqual(left, right) ? 1 : 0)); break;
                    case NcsOpcode.NotEqual: Push(ScriptValue.FromInt(VectorBitsEqual(left, right) ? 0 : 1)); break;
                    default: throw Error(i, "bad vector operator");
                }
                break;
            }
            case NcsType.VectorFloat or NcsType.FloatVector:
            {
                float scalar;
                Vector3 vector;
                // VectorFloat has the float on top with the vector beneath, and FloatVector the
                // reverse. Either way the scalar is applied to each component.
                if (i.Type == NcsType.VectorFloat) { scalar = PopValue(in i).Float; vector = PopVector(in i); }
                else { vector = PopVector(in i); scalar = PopValue(in i).Float; }
                switch (i.Opcode)
                {
                    case NcsOpcode.Multiply: PushVector(vector * scalar); break;
                    case NcsOpcode.Divide:
                        if (scalar == 0) throw Error(i, "division by zero");
                        PushVector(vector / scalar); break;
                    default: throw Error(i, "bad vector/float operator");
                }
                break;
            }
            default:
                throw Error(i, $"unsupported operand type {i.Type}");
        }
    }

    private void Destruct(int size, int keepOffset, int keepSize, in NcsInstruction i)
    {
        // All three sizes are slot counts; the kept range must lie within the top size slots.
        if (size > _sp || keepOffset + keepSize > size) throw Error(i, "bad DESTRUCT range");
        var start = _sp - size;
        // The kept slots are copied out, _sp drops, and they are pushed back. With sp 10, size 3,
        // offset 1 and keep 1, stack[7] ends holding the old stack[8] and sp is 8.
        var keep = _stack[(start + keepOffset)..(start + keepOffset + keepSize)];
        _sp = start;
        foreach (var v in keep) Push(v);
    }

    private void CopyDown(int dest, int count, in NcsInstruction i)
    {
        // Copies the top count slots down to dest without popping; count <= _sp keeps the source
        // start non-negative.
        if (dest < 0 || dest + count > _sp || count > _sp) throw Error(i, "copy out of range");
        Array.Copy(_stack, _sp - count, _stack, dest, count);
    }

    private void CopyTop(int source, int count, in NcsInstruction i)
    {
        if (source < 0 || source + count > _sp) throw Error(i, "copy out of range");
        // Each copy is pushed separately so the stack grows as needed. The source lies below the
        // original _sp, so it stays readable throughout.
        for (int index = 0; index < count; index++) Push(_stack[source + index]);
    }

    private void Increment(int slot, int delta, in NcsInstruction i)
    {
        if (slot < 0 || slot >= _sp) throw Error(i, "increment out of range");
        _stack[slot] = ScriptValue.FromInt(_stack[slot].Int + delta);
    }

    private ScriptValue[] Grow()
    {
        // Returns the new array so ExecuteFrom can refresh its local copy after growing.
        Array.Resize(ref _stack, _stack.Length * 2);
        return _stack;
    }

    private void PushReturn(int index)
    {
        if (_returnCount == _returns.Length) Array.Resize(ref _returns, _returns.Length * 2);
        _returns[_returnCount++] = index;
    }

    private void Push(ScriptValue value)
    {
        if (_sp == _stack.Length) Array.Resize(ref _stack, _stack.Length * 2);
        _stack[_sp++] = value;
    }

    private void PushVector(Vector3 v)
    {
        Push(ScriptValue.FromFloat(v.X));
        Push(ScriptValue.FromFloat(v.Y));
        Push(ScriptValue.FromFloat(v.Z));
    }

    private ScriptValue PopValue(in NcsInstruction i)
    {
        if (_sp == 0) throw Error(i, "stack underflow");
        return _stack[--_sp];
    }

    /// <summary>
    /// Reads three slots with Z on top and X deepest.
    /// </summary>
    private Vector3 PopVector(in NcsInstruction i)
    {
        var z = PopValue(in i).Float;
        var y = PopValue(in i).Float;
        return new Vector3(PopValue(in i).Float, y, z);
    }

    private void Pop(int count, in NcsInstruction i)
    {
        if (count < 0 || count > _sp) throw Error(i, "stack underflow");
        _sp -= count;
    }

    private uint ResolveObjectConstant(int value)
        => value == 0 ? Caller : ScriptObjects.Invalid;

    /// <summary>
    /// Floats compare by bit pattern and strings case-insensitively, each only against the same
    /// type; any other kind uses ScriptValue.Equals.
    /// </summary>
    private static bool SlotsEqual(ScriptValue a, ScriptValue b)
        => a.Type switch
        {
            NwType.Float => b.Type == NwType.Float && BitConverter.SingleToInt32Bits(a.Float) == BitConverter.SingleToInt32Bits(b.Float),
            NwType.String => b.Type == NwType.String && StringsEqual(a.String, b.String),
            _ => a.Equals(b),
        };

    private static bool VectorBitsEqual(Vector3 a, Vector3 b)
        => BitConverter.SingleToInt32Bits(a.X) == BitConverter.SingleToInt32Bits(b.X)
        && BitConverter.SingleToInt32Bits(a.Y) == BitConverter.SingleToInt32Bits(b.Y)
        && BitConverter.SingleToInt32Bits(a.Z) == BitConverter.SingleToInt32Bits(b.Z);

    // string equality is ASCII-case-insensitive
    public static bool StringsEqual(string a, string b)
    {
        // Letters match when equal after OR-ing 32, which folds A-Z onto a-z, so "Abc" equals
        // "aBC". Other characters must be identical, so '@' and '`', which also differ only in
        // that bit, stay unequal.
        if (a.Length != b.Length) return false;
        for (int index = 0; index < a.Length; index++)
        {
            char x = a[index], y = b[index];
            if (x != y && !(char.IsAsciiLetter(x) && char.IsAsciiLetter(y) && (x | 32) == (y | 32)))
                return false;
        }
        return true;
    }

    private int JumpIndex(int index, in NcsInstruction i)
    {
        // Indexed by instruction index, it holds the target's instruction index, or a negative
        // value when the encoded target does not start an instruction.
        var target = _program.JumpIndices[index];
        if (target < 0)
            throw new ScriptException(
                $"{_program.Name}: jump to {i.JumpTarget}, which is not an instruction.");
        return target;
    }

    private int IndexOrThrow(int address)
    {
        // Entry and resume points arrive as byte addresses and must start an instruction.
        var target = _program.IndexOf(address);
        if (target < 0)
            throw new ScriptException(
                $"{_program.Name}: jump to {address}, which is not an instruction.");
        return target;
    }

    /// <summary>
    /// C# division truncates toward zero, so -8 bytes gives -2 slots and -6 gives -1.
    /// </summary>
    private static int Slots(int bytes) => bytes / 4;

    private static NwType TypeOf(NcsType type) => type switch
    {
        NcsType.Int => NwType.Int,
        NcsType.Float => NwType.Float,
        NcsType.String => NwType.String,
        NcsType.Object => NwType.Object,
        NcsType.Effect => NwType.Effect,
        NcsType.Event => NwType.Event,
        NcsType.Location => NwType.Location,
        NcsType.Talent => NwType.Talent,
        _ => throw new ScriptException($"RSADD with unsupported type {type}"),
    };

    /// <summary>
    /// Messages carry the program name, the address as four hex digits and the instruction
    /// formatted with the current function table.
    /// </summary>
    private ScriptException Error(NcsInstruction i, string message)
        => new($"{_program.Name} @{i.Address:X4} {NcsProgram.Format(i, _functions)}: {message}");
}
