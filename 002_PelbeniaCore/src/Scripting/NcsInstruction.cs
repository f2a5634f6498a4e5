using System.Diagnostics.CodeAnalysis;

namespace Pelbenia.Core.Scripting;

/// <summary>
/// A decoded NWScript bytecode instruction. Decoded once per program; the VM dispatches on the fields.
/// </summary>
/// <param name="Address">The byte offset of the opcode within the code.</param>
/// <param name="Length">The size in bytes of the whole instruction, opcode through operands.</param>
/// <param name="Opcode">The operation.</param>
/// <param name="Type">The instruction's qualifier: an operand width, or the operand's type.</param>
/// <param name="Operand1">The first operand: a stack relative position, an offset, a count or an engine function index.</param>
/// <param name="Operand2">The second operand, where the opcode has one.</param>
/// <param name="Operand3">The third operand, where the opcode has one.</param>
/// <param name="FloatValue">The value of a float <see cref="NcsOpcode.Constant" />.</param>
/// <param name="StringValue">The value of a string <see cref="NcsOpcode.Constant" />.</param>
[SuppressMessage("Design", "CA1720:Identifier contains type name",
    Justification = "NCS uses ‘int’, ‘object’ and ‘string’ for some of its types.")]
public readonly record struct NcsInstruction(
    int Address, int Length, NcsOpcode Opcode, NcsType Type,
    int Operand1 = 0, int Operand2 = 0, int Operand3 = 0, float FloatValue = 0f, string? StringValue = null)
{
    /// <summary>The address a jump instruction transfers to: its relative offset added to <see cref="Address" />.</summary>
    public int JumpTarget => Address + Operand1;

    /// <summary>Whether this instruction transfers control.</summary>
    public bool IsJump => Opcode is NcsOpcode.Jump or NcsOpcode.JumpSubroutine or NcsOpcode.JumpIfZero or NcsOpcode.JumpIfNotZero;
}
