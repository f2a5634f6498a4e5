namespace Pelbenia.Core.Scripting;

// One instruction, compiled for the executor's hot path
//
// The dispatch switch is on the opcode alone. Every (opcode, type) class the
// surface allows gets its own case. Anything outside the surface is one
// General fallback that decodes the instruction the way the tree walker does
//
// A JumpIfZero / JumpIfNotZero right after a CopyTopSP of one slot fuses with
// it into one op. So does an int-int operator right after an int constant
internal readonly struct ScriptOp
{
  public readonly ScriptOpCode Code;
  public readonly int A;         // sp adjust / variable offset / jump address
  public readonly int B;         // bp adjust / copy size
  public readonly ScriptValue Value; // push literal

  private ScriptOp(ScriptOpCode code, int a = 0, int b = 0, ScriptValue value = default)
  {
    Code = code;
    A = a;
    B = b;
    Value = value;
  }

  /// <summary>
  /// For this op, A carries the slot count and B carries the action count, rather than the sp and
  /// bp meanings listed above.
  /// </summary>
  public static ScriptOp Dropped(int slots, int actions) => new(ScriptOpCode.DropCall, slots, actions);

  // One op per instruction in the same order, plus one closing op past the
  // end so the frame runs off the flat array
  public static ScriptOp[] Compile(NcsInstruction[] code, int[] jumpIndices)
  {
    // The array has one extra slot for the End op. With it, execution that runs past the last
    // instruction lands on End instead of stepping outside the array.
    var ops = new ScriptOp[code.Length + 1];
    for (int i = 0; i < code.Length; i++)
      ops[i] = (i + 1 < code.Length ? Pair(in code[i], in code[i + 1], jumpIndices[i + 1]) : null)
        ?? Compile(in code[i], jumpIndices[i]);
    ops[code.Length] = new ScriptOp(ScriptOpCode.PastEnd);
    return ops;
  }

  // An instruction fused with the one after it, when the pair allows it
  private static ScriptOp? Pair(in NcsInstruction first, in NcsInstruction second, int secondJumpIndex)
  {
    // Fusion needs a one-slot copy, which is 4 bytes, and a jump target that resolved. A negative
    // index stops fusion here and makes the jump fall to General when compiled alone.
    if (first.Opcode == NcsOpcode.CopyTopSP && Slots(first.Operand2) == 1 && secondJumpIndex >= 0)
    {
      if (second.Opcode == NcsOpcode.JumpIfZero)
        return new ScriptOp(ScriptOpCode.TestZeroSP, Slots(first.Operand1), secondJumpIndex);
      if (second.Opcode == NcsOpcode.JumpIfNotZero)
        return new ScriptOp(ScriptOpCode.TestNotZeroSP, Slots(first.Operand1), secondJumpIndex);
    }
    // The operator's opcode byte is stored in A and the constant in B. For example, Constant 5
    // followed by Add IntInt gives A = (byte)Add and B = 5.
    if (first.Opcode == NcsOpcode.Constant && first.Type == NcsType.Int && second.Type == NcsType.IntInt &&
        second.Opcode is >= NcsOpcode.LogicalAnd and <= NcsOpcode.Modulus)
      return new ScriptOp(ScriptOpCode.IntConst, (byte)second.Opcode, first.Operand1);
    return null;
  }

  private static ScriptOp Compile(in NcsInstruction i, int jumpIndex) => i.Opcode switch
  {
    NcsOpcode.Constant => i.Type switch
    {
      NcsType.Int => new ScriptOp(ScriptOpCode.Push, value: ScriptValue.FromInt(i.Operand1)),
      NcsType.Float => new ScriptOp(ScriptOpCode.Push, value: ScriptValue.FromFloat(i.FloatValue)),
      NcsType.String => new ScriptOp(ScriptOpCode.Push, value: ScriptValue.FromString(i.StringValue)),
      // 0x7F000000 is the invalid object
      NcsType.Object => i.Operand1 == 0
        ? new ScriptOp(ScriptOpCode.PushSelf)
        : new ScriptOp(ScriptOpCode.Push, value: ScriptValue.FromObject(ScriptObjects.Invalid)),
      _ => GeneralOp
    },
    NcsOpcode.ReserveStack when ReservedType(i.Type) is { } type => new ScriptOp(ScriptOpCode.Push, value: ScriptValue.Default(type)),
    NcsOpcode.CopyDownSP => new ScriptOp(ScriptOpCode.CopyDownSP, Slots(i.Operand1), Slots(i.Operand2)),
    NcsOpcode.CopyTopSP => new ScriptOp(ScriptOpCode.CopyTopSP, Slots(i.Operand1), Slots(i.Operand2)),
    NcsOpcode.CopyDownBP => new ScriptOp(ScriptOpCode.CopyDownBP, Slots(i.Operand1), Slots(i.Operand2)),
    NcsOpcode.CopyTopBP => new ScriptOp(ScriptOpCode.CopyTopBP, Slots(i.Operand1), Slots(i.Operand2)),
    NcsOpcode.MoveSP => new ScriptOp(ScriptOpCode.MoveSP, -Slots(i.Operand1)),
    NcsOpcode.Action => new ScriptOp(ScriptOpCode.Action),
    NcsOpcode.Jump or NcsOpcode.JumpSubroutine or NcsOpcode.JumpIfZero or NcsOpcode.JumpIfNotZero when jumpIndex >= 0 => new ScriptOp(
      i.Opcode switch
      {
        NcsOpcode.Jump => ScriptOpCode.Jump,
        NcsOpcode.JumpIfZero => ScriptOpCode.JumpIfZero,
        NcsOpcode.JumpIfNotZero => ScriptOpCode.JumpIfNotZero,
        _ => ScriptOpCode.JumpSubroutine
      }, jumpIndex),
    NcsOpcode.Return => new ScriptOp(ScriptOpCode.Return),
    NcsOpcode.SaveBP => new ScriptOp(ScriptOpCode.SaveBP),
    NcsOpcode.RestoreBP => new ScriptOp(ScriptOpCode.RestoreBP),
    NcsOpcode.DecrementSP => new ScriptOp(ScriptOpCode.IncrementSP, Slots(i.Operand1), -1),
    NcsOpcode.IncrementSP => new ScriptOp(ScriptOpCode.IncrementSP, Slots(i.Operand1), 1),
    NcsOpcode.DecrementBP => new ScriptOp(ScriptOpCode.IncrementBP, Slots(i.Operand1), -1),
    NcsOpcode.IncrementBP => new ScriptOp(ScriptOpCode.IncrementBP, Slots(i.Operand1), 1),
    NcsOpcode.Not => new ScriptOp(ScriptOpCode.Not),
    NcsOpcode.Nop => new ScriptOp(ScriptOpCode.Nop),
    >= NcsOpcode.LogicalAnd and <= NcsOpcode.Modulus => i.Type switch
      {
        NcsType.IntInt => new ScriptOp(ScriptOpCode.IntInt, (byte)i.Opcode),
        // IntFloat and FloatInt run the same arithmetic arms and the shared
        // comparison arms, so one case per opcode class holds all three types
        NcsType.FloatFloat or NcsType.IntFloat or NcsType.FloatInt when i.Opcode
          is >= NcsOpcode.Equal and <= NcsOpcode.LessOrEqual or >= NcsOpcode.Add and <= NcsOpcode.Divide => new ScriptOp(
            ScriptOpCode.FloatFloat, (byte)i.Opcode, i.Type == NcsType.IntFloat ? 1 : i.Type == NcsType.FloatInt ? 2 : 0),
        NcsType.ObjectObject or NcsType.EffectEffect or NcsType.EventEvent or NcsType.LocationLocation or
          NcsType.TalentTalent when i.Opcode is NcsOpcode.Equal or NcsOpcode.NotEqual =>
          new ScriptOp(ScriptOpCode.SlotEquality, (byte)i.Opcode),
        NcsType.StringString when i.Opcode is NcsOpcode.Equal or NcsOpcode.NotEqual =>
          new ScriptOp(ScriptOpCode.StringEquality, (byte)i.Opcode),
        _ => GeneralOp
      },
    _ => GeneralOp
  };

  /// <summary>
  /// Stack slots are 4 bytes wide, and the division truncates. For example, 12 bytes gives 3 slots
  /// and 6 bytes gives 1.
  /// </summary>
  private static int Slots(int bytes) => bytes / 4;

  private static NwType? ReservedType(NcsType type) => type switch
  {
    NcsType.Int => NwType.Int,
    NcsType.Float => NwType.Float,
    NcsType.String => NwType.String,
    NcsType.Object => NwType.Object,
    NcsType.Effect => NwType.Effect,
    NcsType.Event => NwType.Event,
    NcsType.Location => NwType.Location,
    NcsType.Talent => NwType.Talent,
    _ => null
  };

  private static readonly ScriptOp GeneralOp = new(ScriptOpCode.General);
}
