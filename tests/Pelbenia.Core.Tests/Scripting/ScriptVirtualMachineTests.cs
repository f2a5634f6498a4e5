/*
 * Tests running compiled scripts in ScriptVirtualMachine, reusing the compiler tests' nwscript and
 * recording engine. The cases cover dropping an engine call, the instruction cap, arithmetic and
 * comparisons, and instruction formatting.
 */
using System.Text;
using Pelbenia.Core.Scripting;
using Pelbenia.Core.Scripting.Compiler;
using Xunit;

namespace Pelbenia.Core.Tests.Scripting;

public class ScriptVirtualMachineTests {
    private static readonly EngineFunctionTable Table = EngineFunctionTable.Parse(Encoding.Latin1.GetBytes(NssCompilerTests.NwScript));

    private static NcsProgram Program(string script) {
        var result = NssCompilerTests.Compile(script);
        Assert.True(result.Outcome == NssOutcome.Checked, string.Join("\n", result.Diagnostics));
        return NcsProgram.Read(result.Code, "test", Table);
    }

    [Fact]
    public void DroppedCallPopsItsArgumentsAndRunsNothing() {
        var program = Program("void main() { Say(\"dropped\"); Say(\"kept\" + \"!\"); }");
        // CallsTo lists Say's call sites in order, so index 0 is the call with "dropped".
        var first = program.CallsTo(Table.Get("Say")!.Index)[0];

        program.DropCall(first, Table.Get("Say")!);
        // Dropping the same call a second time is counted once, as DroppedCalls shows below.
        program.DropCall(first, Table.Get("Say")!);
        var engine = new NssCompilerTests.Engine();
        new ScriptVirtualMachine(Table, engine).Run(program, 1);

        Assert.Equal(1, program.DroppedCalls);
        // The dropped call's argument is still popped, so the stack stays in step and only kept!
        // is said.
        Assert.Equal(["kept!"], engine.Said);
        // The script never calls Twice, so FirstOrDefault yields a default call site, which
        // DropCall rejects.
        Assert.Throws<ArgumentException>(() => program.DropCall(program.CallsTo(Table.Get("Twice")!.Index).FirstOrDefault(), Table.Get("Twice")!));
    }

    [Fact]
    public void EndlessLoopStopsAtTheInstructionCap() {
        var program = Program("void main() { int n = 0; while (TRUE) { n = n + 1; } }");

        var error = Assert.Throws<ScriptException>(() =>
            new ScriptVirtualMachine(Table, new NssCompilerTests.Engine()).Run(program, 1, new ScriptRunBudget { InstructionCap = 1000 }));

        Assert.True(error.InstructionLimit);
    }

    [Fact]
    public void FloatsAndComparisonsTakeTheFastPathsRight() {
        var engine = new NssCompilerTests.Engine();
        // f is 1.5 * 2.0 + 0.5 = 3.5, so float is said, and "ab" equals "ab". 7 % 4 is 3, and
        // shifting left by 2 gives 12, so the && stops before the division by zero. The self check
        // is false and says nothing.
        new ScriptVirtualMachine(Table, engine).Run(Program("""
            void main() {
                float f = 1.5f * 2.0 + HALF;   // 3.5
                if (f > 3.0 && f <= 3.5 && !(f == 3.0)) Say("float");
                if ("a" + "b" != "ab") Say("string"); else Say("equal");
                int n = 7 % 4 << 2;            // 12
                if (n != 12 && n / 0 == 0) Say("divided"); else Say("short-circuit");
                if (OBJECT_SELF == OBJECT_INVALID) Say("self is invalid");
            }
            """), 1);

        Assert.Equal(["float", "equal", "short-circuit"], engine.Said);
    }

    [Theory]
    [InlineData(NcsOpcode.Return, NcsType.None, "RETN")]
    [InlineData(NcsOpcode.MoveSP, NcsType.None, "MOVSP -8")]
    [InlineData(NcsOpcode.CopyTopSP, NcsType.Direct, "CPTOPSP -8, 4")]
    [InlineData(NcsOpcode.Add, NcsType.IntInt, "ADD IntInt")]
    public void FormatPrintsAQualifierOnlyForTypedInstructions(NcsOpcode opcode, NcsType type, string text) {
        // Every instruction gets -8 and 4 as operands: RETN prints neither, MOVSP prints the
        // first, CPTOPSP prints both, and only ADD prints its type.
        Assert.Equal(text, NcsProgram.Format(new NcsInstruction(0, 2, opcode, type, -8, 4)));
    }
}
