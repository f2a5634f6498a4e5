using System.Buffers.Binary;
using System.IO;
using System.Text;
using Pelbenia.Core.IO;

namespace Pelbenia.Core.Scripting;

/// <summary>
/// A compiled NWScript program: its decoded instructions and the function table of the engine they run on.
/// </summary>
public sealed class NcsProgram
{
    /// <summary>The size of the ‘NCS V1.0B’ header in bytes.</summary>
    public const int HeaderSize = 13;

    private readonly Dictionary<int, int> _indexByAddress;
    private byte[]? _codeBytes;

    private NcsProgram(string name, List<NcsInstruction> instructions, byte[] bytes)
    {
        Name = name;
        Bytes = bytes;
        Code = instructions.ToArray();
        Instructions = Code;
        _indexByAddress = new Dictionary<int, int>(instructions.Count);
        // Addresses strictly increase as decoding advances, so no key is written twice.
        for (var i = 0; i < instructions.Count; i++)
            _indexByAddress[instructions[i].Address] = i;
        // JumpIndices, Code and Ops share indices, and the VM relies on that.
        JumpIndices = new int[Code.Length];
        for (var i = 0; i < Code.Length; i++)
            JumpIndices[i] = Code[i].IsJump ? IndexOf(Code[i].JumpTarget) : -1;
        Ops = ScriptOp.Compile(Code, JumpIndices);
    }

    /// <summary>The script's name.</summary>
    public string Name { get; }

    /// <summary>The script's instructions, in program order.</summary>
    public IReadOnlyList<NcsInstruction> Instructions { get; }

    /// <summary>The engine function table to run against; null for a script that calls none.</summary>
    public EngineFunctionTable? Functions { get; private init; }

    /// <summary>The compiled instructions, for the VM's dispatch loop.</summary>
    internal NcsInstruction[] Code { get; }

    /// <summary>Each instruction's jump target as an index into <see cref="Code" />, or -1 for an other instruction.</summary>
    internal int[] JumpIndices { get; }

    /// <summary>
    /// The program compiled for the VM, one operation per instruction, at the same indices as <see cref="Code" />.
    /// </summary>
    internal ScriptOp[] Ops { get; }

    /// <summary>The entry address; code begins immediately after the 13 byte header.</summary>
    public int EntryAddress => HeaderSize;

    /// <summary>The raw program bytes, header included.</summary>
    public byte[] Bytes { get; }

    /// <summary>The instruction bytes, the header stripped.</summary>
    public byte[] CodeBytes => _codeBytes ??= Bytes[HeaderSize..];

    /// <summary>Whether the code is the serialised form a game save gives its executing scripts.</summary>
    public bool FromSave { get; private set; }

    /// <summary>The program over instruction bytes with no header: a saved executing script's memory.</summary>
    public static NcsProgram FromCode(byte[] code, string name, EngineFunctionTable? functions = null)
    {
        // A header is built in front of the bare code so that Read can decode it like a file. The
        // size field is the framed length, so Read's end covers every code byte.
        var framed = new byte[HeaderSize + code.Length];
        Encoding.ASCII.GetBytes("NCS V1.0".AsSpan(), framed);
        framed[8] = (byte)'B';
        BinaryPrimitives.WriteInt32BigEndian(framed.AsSpan(9), framed.Length);
        code.CopyTo(framed.AsSpan(HeaderSize));
        var program = Read(framed, name, functions);
        // FromSave can only be set here, after Read, because Read builds the program with FromSave
        // false.
        program.FromSave = true;
        // This is set after Read so that CodeBytes returns the caller's own array instead of a
        // slice of the framed copy.
        program._codeBytes = code;
        return program;
    }

    /// <summary>The indices of the instructions that call an engine function, in program order.</summary>
    public List<int> CallsTo(int functionIndex)
    {
        // Calls are matched on the engine function index alone, whatever their argument count.
        var calls = new List<int>();
        for (var i = 0; i < Code.Length; i++)
            if (Code[i].Opcode is NcsOpcode.Action && Code[i].Operand1 == functionIndex) calls.Add(i);
        return calls;
    }

    /// <summary>How many call instructions have been dropped.</summary>
    public int DroppedCalls { get; private set; }

    /// <summary>
    /// Drops a void engine function's call: its arguments are popped and the action is not run.
    /// The bytes stay as they were.
    /// </summary>
    public void DropCall(int index, EngineFunction function)
    {
        ref var instruction = ref Code[index];
        // The instruction must be a call of this very function, so the argument layout computed
        // below matches what the call pushed.
        if (instruction.Opcode is not NcsOpcode.Action || instruction.Operand1 != function.Index)
            throw new ArgumentException($"Instruction {index} of {Name} isn't a call of {function.Name}.", nameof(index));
        if (function.ReturnType is not NwType.Void)
            throw new ArgumentException($"{function.Name} returns a value; only a void function's call can be dropped.", nameof(function));
        // Operand2 holds the argument count that the call instruction itself carries.
        var arguments = instruction.Operand2;
        var named = function.Parameters.Count;
        var slots = 0;
        var structures = 0;
        // Each named argument takes stack slots by type: a vector takes three, any other value
        // one, and an action argument is counted as a structure rather than a slot. For a function
        // taking (vector, int, action) called with 3 arguments, slots is 4 and structures is 1.
        for (var i = 0; i < Math.Min(arguments, named); i++)
        {
            var type = function.Parameters[i].Type;
            if (type is NwType.Action) structures++;
            else slots += type is NwType.Vector ? 3 : 1;
        }
        // Arguments beyond the named parameters are counted as one slot each. When fewer arguments
        // are passed than parameters are named, only the passed ones are counted.
        slots += Math.Max(0, arguments - named);
        // The count rises only when an instruction is first dropped, so dropping the same call
        // again replaces its operation without counting it twice.
        if (Ops[index].Code != ScriptOpCode.DropCall) DroppedCalls++;
        // Only the compiled operation changes; Code and Bytes keep the original call, so the
        // listing and the raw image still show it.
        Ops[index] = ScriptOp.Dropped(slots, structures);
    }

    /// <summary>The index of the instruction at an address, or -1 when nothing starts there.</summary>
    public int IndexOf(int address) => _indexByAddress.TryGetValue(address, out var index) ? index : -1;

    /// <summary>Reads an NCS image: its header and every instruction.</summary>
    /// <param name="functions">The engine function table the program runs against; null for a program that calls none.</param>
    /// <param name="page">The script text's page; <see cref="KotorEncoding.Default" /> when omitted.</param>
    /// <exception cref="InvalidDataException">The data isn't an NCS image, or is malformed.</exception>
    public static NcsProgram Read(byte[] data, string name = "", EngineFunctionTable? functions = null, TextCodePage? page = null)
    {
        // The header needs 13 bytes: the 8 byte tag, the 'B' at offset 8, and a big-endian int32
        // size at offset 9.
        if (data.Length < HeaderSize
            || Encoding.ASCII.GetString(data, 0, 8) is not "NCS V1.0" || data[8] != (byte)'B')
            throw new InvalidDataException("Not an NCS V1.0 script.");
        // The header's size is normally the file's, but a clamp is safer than trusting it.
        var end = Math.Min(BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(9)), data.Length);
        // A null page falls back to KotorEncoding.Default for string constants.
        var encoding = page?.Encoding ?? KotorEncoding.Default;
        var instructions = new List<NcsInstruction>();
        var pos = HeaderSize;
        try
        {
            // Decoding starts right after the header at offset 13 and walks forward by each
            // instruction's length, so every instruction begins where the previous one ended.
            while (pos < end)
            {
                var instruction = Decode(data, pos, encoding);
                instructions.Add(instruction);
                pos += instruction.Length;
            }
        }
        catch (ArgumentOutOfRangeException exception)
        {
            throw new InvalidDataException($"NCS instruction at {pos} is truncated.", exception);
        }
        // The loop can stop past end when the last instruction runs over the clamped size. For
        // example, with end 20, a 2 byte instruction at 19 leaves pos at 21.
        if (pos != end) throw new InvalidDataException($"NCS instructions overrun the code size ({pos} > {end}).");
        var program = new NcsProgram(name, instructions, data) { Functions = functions };
        // Targets are checked after construction because IndexOf needs the address map. The
        // constructor has already stored -1 in JumpIndices for a bad target, but such a program is
        // never returned.
        foreach (var instruction in instructions.Where(instruction => instruction.IsJump))
            if (program.IndexOf(instruction.JumpTarget) < 0)
                throw new InvalidDataException($"Jump at {instruction.Address} targets {instruction.JumpTarget}, which is not an instruction.");
        return program;
    }

    /// <summary>Decodes the instruction at an offset: its length follows from its opcode and qualifier.</summary>
    private static NcsInstruction Decode(byte[] d, int pos, Encoding encoding)
    {
        // The operand readers take offsets relative to the instruction start, and all operands are
        // big-endian.
        int I32(int at) => BinaryPrimitives.ReadInt32BigEndian(d.AsSpan(pos + at, 4));
        short I16(int at) => BinaryPrimitives.ReadInt16BigEndian(d.AsSpan(pos + at, 2));
        // The opcode is the first byte and the qualifier the second. Every operand starts at
        // offset 2.
        var opcode = (NcsOpcode)d[pos];
        var type = (NcsType)d[pos + 1];
        // Arm order matters here. The struct-to-struct Equal and NotEqual arm must come before the
        // general arm that lists Equal and NotEqual, or a 4 byte struct comparison would be
        // decoded as 2 bytes, and every later instruction would be misaligned.
        return opcode switch
        {
            NcsOpcode.CopyDownSP or NcsOpcode.CopyTopSP or NcsOpcode.CopyDownBP or NcsOpcode.CopyTopBP
                => new NcsInstruction(pos, 8, opcode, type, I32(2), (ushort)I16(6)),
            NcsOpcode.Constant => type switch
            {
                NcsType.Int or NcsType.Object => new NcsInstruction(pos, 6, opcode, type, I32(2)),
                NcsType.Float => new NcsInstruction(pos, 6, opcode, type, FloatValue: BitConverter.Int32BitsToSingle(I32(2))),
                NcsType.String => ReadString(),
                _ => throw new InvalidDataException($"CONST with unsupported type 0x{(byte)type:X2} at {pos}.")
            },
            NcsOpcode.Action => new NcsInstruction(pos, 5, opcode, type, (ushort)I16(2), d[pos + 4]),
            NcsOpcode.Equal or NcsOpcode.NotEqual when type is NcsType.StructStruct
                => new NcsInstruction(pos, 4, opcode, type, (ushort)I16(2)),
            NcsOpcode.MoveSP or NcsOpcode.Jump or NcsOpcode.JumpSubroutine or NcsOpcode.JumpIfZero
                or NcsOpcode.DecrementSP or NcsOpcode.IncrementSP or NcsOpcode.JumpIfNotZero
                or NcsOpcode.DecrementBP or NcsOpcode.IncrementBP
                => new NcsInstruction(pos, 6, opcode, type, I32(2)),
            NcsOpcode.Destruct => new NcsInstruction(pos, 8, opcode, type, I16(2), I16(4), I16(6)),
            NcsOpcode.StoreState => new NcsInstruction(pos, 10, opcode, type, I32(2), I32(6)),
            NcsOpcode.ReserveStack or NcsOpcode.LogicalAnd or NcsOpcode.LogicalOr or NcsOpcode.InclusiveOr
                or NcsOpcode.ExclusiveOr or NcsOpcode.BooleanAnd or NcsOpcode.Equal or NcsOpcode.NotEqual
                or NcsOpcode.GreaterOrEqual or NcsOpcode.Greater or NcsOpcode.Less or NcsOpcode.LessOrEqual
                or NcsOpcode.ShiftLeft or NcsOpcode.ShiftRight or NcsOpcode.UnsignedShiftRight
                or NcsOpcode.Add or NcsOpcode.Subtract or NcsOpcode.Multiply or NcsOpcode.Divide or NcsOpcode.Modulus
                or NcsOpcode.Negate or NcsOpcode.Complement or NcsOpcode.StoreStateAll or NcsOpcode.Return or NcsOpcode.Not
                or NcsOpcode.SaveBP or NcsOpcode.RestoreBP or NcsOpcode.Nop
                => new NcsInstruction(pos, 2, opcode, type),
            _ => throw new InvalidDataException($"Unknown NCS opcode 0x{(byte)opcode:X2} at {pos}.")
        };

        NcsInstruction ReadString()
        {
            // The string length is an unsigned 16 bit count, up to 65535 bytes. The instruction
            // spans 4 + bytes, so an empty string gives a 4 byte instruction.
            var bytes = (ushort)I16(2);
            var text = encoding.GetString(d, pos + 4, bytes);
            return new NcsInstruction(pos, 4 + bytes, NcsOpcode.Constant, type, bytes, StringValue: text);
        }
    }

    /// <summary>A labelled listing of the program: a label for each instruction a jump lands on.</summary>
    public string Disassemble(EngineFunctionTable? functions = null)
    {
        var sb = new StringBuilder();
        // Only addresses some jump lands on get a label. Read has already checked that every such
        // address is an instruction.
        var targets = Instructions.Where(i => i.IsJump).Select(i => i.JumpTarget).ToHashSet();
        foreach (var instruction in Instructions)
        {
            if (targets.Contains(instruction.Address))
                sb.Append(System.Globalization.CultureInfo.InvariantCulture, $"loc_{instruction.Address:X4}:\n");
            // The program's own function table takes precedence over the argument, so the argument
            // only names calls for a program read without one.
            sb.Append(System.Globalization.CultureInfo.InvariantCulture,
                $"  {instruction.Address:X4}  {Format(instruction, Functions ?? functions)}\n");
        }
        return sb.ToString();
    }

    /// <summary>One instruction in mnemonic form: ‘CONST.I 5’, ‘ACTION GetObjectByTag (2 args)’.</summary>
    public static string Format(NcsInstruction i, EngineFunctionTable? functions = null)
    {
        // An unknown opcode prints as OP_ followed by its hex byte. Read rejects unknown opcodes,
        // but Format also accepts instructions built elsewhere.
        var name = i.Opcode switch
        {
            NcsOpcode.CopyDownSP => "CPDOWNSP",
            NcsOpcode.ReserveStack => "RSADD",
            NcsOpcode.CopyTopSP => "CPTOPSP",
            NcsOpcode.Constant => "CONST",
            NcsOpcode.Action => "ACTION",
            NcsOpcode.LogicalAnd => "LOGAND",
            NcsOpcode.LogicalOr => "LOGOR",
            NcsOpcode.InclusiveOr => "INCOR",
            NcsOpcode.ExclusiveOr => "EXCOR",
            NcsOpcode.BooleanAnd => "BOOLAND",
            NcsOpcode.Equal => "EQUAL",
            NcsOpcode.NotEqual => "NEQUAL",
            NcsOpcode.GreaterOrEqual => "GEQ",
            NcsOpcode.Greater => "GT",
            NcsOpcode.Less => "LT",
            NcsOpcode.LessOrEqual => "LEQ",
            NcsOpcode.ShiftLeft => "SHLEFT",
            NcsOpcode.ShiftRight => "SHRIGHT",
            NcsOpcode.UnsignedShiftRight => "USHRIGHT",
            NcsOpcode.Add => "ADD",
            NcsOpcode.Subtract => "SUB",
            NcsOpcode.Multiply => "MUL",
            NcsOpcode.Divide => "DIV",
            NcsOpcode.Modulus => "MOD",
            NcsOpcode.Negate => "NEG",
            NcsOpcode.Complement => "COMP",
            NcsOpcode.MoveSP => "MOVSP",
            NcsOpcode.StoreStateAll => "STORESTATEALL",
            NcsOpcode.Jump => "JMP",
            NcsOpcode.JumpSubroutine => "JSR",
            NcsOpcode.JumpIfZero => "JZ",
            NcsOpcode.Return => "RETN",
            NcsOpcode.Destruct => "DESTRUCT",
            NcsOpcode.Not => "NOT",
            NcsOpcode.DecrementSP => "DECISP",
            NcsOpcode.IncrementSP => "INCISP",
            NcsOpcode.JumpIfNotZero => "JNZ",
            NcsOpcode.CopyDownBP => "CPDOWNBP",
            NcsOpcode.CopyTopBP => "CPTOPBP",
            NcsOpcode.DecrementBP => "DECIBP",
            NcsOpcode.IncrementBP => "INCIBP",
            NcsOpcode.SaveBP => "SAVEBP",
            NcsOpcode.RestoreBP => "RESTOREBP",
            NcsOpcode.StoreState => "STORESTATE",
            NcsOpcode.Nop => "NOP",
            _ => $"OP_{(byte)i.Opcode:X2}"
        };
        // None and Direct qualifiers print nothing; any other qualifier is appended by its enum
        // name.
        var qualifier = i.Type is NcsType.None or NcsType.Direct ? "" : $" {i.Type}";
        var operands = i.Opcode switch
        {
            NcsOpcode.CopyDownSP or NcsOpcode.CopyTopSP or NcsOpcode.CopyDownBP or NcsOpcode.CopyTopBP
                => $" {i.Operand1}, {i.Operand2}",
            NcsOpcode.Constant => i.Type switch
            {
                NcsType.Float => " " + i.FloatValue.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
                NcsType.String => " \"" + i.StringValue + "\"",
                NcsType.Object => $" 0x{i.Operand1:X8}",
                _ => $" {i.Operand1}"
            },
            NcsOpcode.Action => $" {functions?.Get(i.Operand1)?.Name ?? $"#{i.Operand1}"} ({i.Operand2} args)",
            NcsOpcode.Jump or NcsOpcode.JumpSubroutine or NcsOpcode.JumpIfZero or NcsOpcode.JumpIfNotZero
                => $" loc_{i.JumpTarget:X4}",
            NcsOpcode.MoveSP or NcsOpcode.DecrementSP or NcsOpcode.IncrementSP
                or NcsOpcode.DecrementBP or NcsOpcode.IncrementBP => $" {i.Operand1}",
            NcsOpcode.Destruct => $" {i.Operand1}, {i.Operand2}, {i.Operand3}",
            NcsOpcode.StoreState => $" {i.Operand1}, {i.Operand2}",
            NcsOpcode.Equal or NcsOpcode.NotEqual when i.Type is NcsType.StructStruct => $" {i.Operand1}",
            _ => ""
        };
        return name + qualifier + operands;
    }
}
