/*
 * Compiles NWScript source with NwScriptCompiler and, when the compile succeeds, runs the
 * resulting bytecode in ScriptVirtualMachine. Include files and the nwscript definitions are
 * served from memory through INssSources. A fake engine records every Say call, so a test can
 * compare the spoken strings against the output it expects. Other tests check the outcome for a
 * file without a main function, the first error of broken scripts, and the failure when the
 * nwscript definitions are missing.
 */
using System.Text;
using Pelbenia.Core.Scripting;
using Pelbenia.Core.Scripting.Compiler;
using Xunit;

namespace Pelbenia.Core.Tests.Scripting;

public class NssCompilerTests {
    /// <summary>
    /// A minimal engine definition: one engine structure, the constants TRUE and HALF, and two
    /// engine functions, where Twice gives its second parameter a default of 0.
    /// </summary>
    internal const string NwScript = """
        #define ENGINE_NUM_STRUCTURES 1
        #define ENGINE_STRUCTURE_0 effect
        int TRUE = 1;
        float HALF = 0.5f;
        void Say(string sText);
        int Twice(int nValue, int nExtra = 0);
        """;

    /// <summary>
    /// Includes are looked up by their full file name, such as "helpers.nss". An unknown name
    /// yields null, which the include error case expects the compiler to report as "Unable to open
    /// the include file".
    /// </summary>
    private sealed class Sources(Dictionary<string, string> includes) : INssSources {
        public byte[] ReadInclude(string fileName) =>
            includes.TryGetValue(fileName, out var text) ? Encoding.Latin1.GetBytes(text) : null!;
        public byte[] ReadNwScript() => Encoding.Latin1.GetBytes(NwScript);
    }

    /// <summary>
    /// Twice returns twice its first argument plus its second. Every other call is treated as Say
    /// and records its first string argument.
    /// </summary>
    internal sealed class Engine : IScriptEngine {
        public List<string> Said { get; } = [];
        public EngineResult Call(EngineCall call) {
            // For example, Twice(3) gets its default 0 and returns 6, and Twice(2, 0x10) returns 4
            // + 16 = 20.
            if (call.Function.Name == "Twice")
                return EngineResult.Of(call.GetInt(0) * 2 + call.GetInt(1));
            Said.Add(call.GetString(0));
            return EngineResult.Void;
        }
    }

    /// <summary>
    /// The file name "test.nss" becomes the prefix of every error's text; with no includes given,
    /// an empty dictionary makes every include lookup fail.
    /// </summary>
    internal static NssCompileResult Compile(string script, Dictionary<string, string>? includes = null) =>
        NwScriptCompiler.Compile(Encoding.Latin1.GetBytes(script), "test.nss", new Sources(includes ?? []));

    private static List<string> Run(NssCompileResult result) {
        // If the compile did not reach Checked, the assertion message lists every diagnostic.
        Assert.True(result.Outcome == NssOutcome.Checked, string.Join("\n", result.Diagnostics));
        // The table is parsed from the same text the compiler read, so engine-call indices in the
        // bytecode match the functions the engine sees.
        var table = EngineFunctionTable.Parse(Encoding.Latin1.GetBytes(NwScript));
        var program = NcsProgram.Read(result.Code, "test", table);
        var engine = new Engine();
        new ScriptVirtualMachine(table, engine).Run(program, 1);
        return engine.Said;
    }

    [Fact]
    public void CompiledScriptRunsInTheMachine() {
        // Trace: Twice(3) + TRUE = 6 + 1 = 7, and IntToWord(7) falls past the switch to "many".
        // The loop skips i == 1, which gives "n=many/zero/two", and Twice(2, 0x10) == 20 gives
        // "hex".
        var said = Run(Compile("""
            #include "helpers"
            void main() {
                int n = Twice(3) + TRUE;          // 7
                string s = "n=" + IntToWord(n);
                int i;
                for (i = 0; i < 3; i++) { if (i == 1) continue; s += "/" + IntToWord(i); }
                Say(s);
                Say(Twice(2, 0x10) == 20 ? "hex" : "no");
            }
            """, new() { ["helpers.nss"] = "string IntToWord(int n) { switch (n) { case 0: return \"zero\"; case 2: return \"two\"; } return \"many\"; }" }));

        Assert.Equal(["n=many/zero/two", "hex"], said);
    }

    [Fact]
    public void LoopsWithLocalsNestedFieldsAndOrRunAsWritten() {
        // The for loop adds "+" for i = 0 and 2, skips 1 and breaks at 3, giving "s++". The while
        // loop's own k is 3, so it breaks at once. o.v.y = 6 overwrites just one vector component.
        // TRUE || Mark() never calls Mark, and 5 || 0 yields 1, not 5.
        var said = Run(Compile("""
            struct Spot { int a; vector v; };
            int Mark() { Say("right side"); return 1; }
            void main() {
                string s = "s";
                int i;
                for (i = 0; i < 5; i++) { int k = i; if (k == 1) continue; if (k == 3) break; s += "+"; }
                while (TRUE) { int k = i; if (k == 3) break; }
                Say(s);
                struct Spot o;
                o.a = 2; o.v = [3.0f, 4.0f, 5.0f];
                o.v.y = 6.0f;
                Say(o.a == 2 && o.v.x == 3.0f && o.v.y == 6.0f && o.v.z == 5.0f ? "fields" : "wrong fields");
                if (TRUE || Mark()) Say("or");
                int b = 5 || 0;
                Say(b == 1 ? "one" : "not one");
            }
            """));

        // The missing "right side" proves that || short-circuits.
        Assert.Equal(["s++", "fields", "or", "one"], said);
    }

    [Fact]
    public void FileWithoutAnEntryPointIsAnIncludeFile() {
        // Without main the source compiles as an include file and produces no bytecode.
        var result = Compile("int Helper() { return 1; }");
        Assert.Equal(NssOutcome.IncludeFile, result.Outcome);
        Assert.Null(result.Code);
    }

    /// <summary>
    /// Each row pairs a broken script with a fragment of the first error it must raise, matched
    /// exactly as the compiler words it.
    /// </summary>
    [Theory]
    [InlineData("void main() { int x = \"a\"; }", "Declaration and initialial value type mismatch")]
    [InlineData("void main() { Nope(); }", "Undeclared identifier \"Nope\"")]
    [InlineData("void main() { break; }", "\"break\" statement only allowed")]
    [InlineData("int main() { return 1; }", "The \"main\" function must return a void")]
    [InlineData("void main() { int x = 1 }", "Syntax error at \"}\"")]
    [InlineData("void main() { string s = \"open; }", "Unterminated string constant")]
    [InlineData("#include \"absent\"\nvoid main() { }", "Unable to open the include file \"absent\"")]
    [InlineData("void main() { Twice(1, 2, 3); }", "Too many arguments specified in call to \"Twice\"")]
    public void ErrorsFailTheCompileWithTheirLine(string script, string message) {
        var result = Compile(script);

        Assert.Equal(NssOutcome.Failed, result.Outcome);
        var error = result.Errors.First();
        Assert.Contains(message, error.Message);
        // Error text starts with the file name followed by the line in parentheses.
        Assert.StartsWith("test.nss(", error.ToString());
    }

    [Fact]
    public void MissingNwScriptFailsEveryCompile() {
        var diagnostics = new NssDiagnostics();
        // When ReadNwScript gives null, LoadNwScript returns null and records exactly one
        // diagnostic, the missing-nwscript message.
        Assert.Null(NwScriptCompiler.LoadNwScript(new NoNwScript(), diagnostics));
        Assert.Equal(NwScriptCompiler.MissingNwScriptMessage, Assert.Single(diagnostics.Items).Message);
    }

    private sealed class NoNwScript : INssSources {
        public byte[] ReadInclude(string fileName) => null!;
        public byte[] ReadNwScript() => null!;
    }
}
