using System.Collections.Generic;
using System.Linq;

namespace Pelbenia.Core.Scripting.Compiler;

/// <summary>
/// One message from the compiler, with the file and line it points at.
/// </summary>
public sealed record NssDiagnostic(NssSeverity Severity, string File, int Line, string Message) {
    public override string ToString() => $"{File}({Line}): {Severity}: {Message}";
}

/// <summary>
/// Collects the diagnostics of one compile, in the order they were reported.
/// </summary>
public sealed class NssDiagnostics {
    private readonly List<NssDiagnostic> _items = new();

    public IReadOnlyList<NssDiagnostic> Items => _items;

    public bool HasErrors => _items.Any(d => d.Severity == NssSeverity.Error);

    public void Error(string file, int line, string message) => _items.Add(new NssDiagnostic(NssSeverity.Error, file, line, message));

    public void Error(NssToken at, string message) => Error(at.File, at.Line, message);

    public void Warning(string file, int line, string message) => _items.Add(new NssDiagnostic(NssSeverity.Warning, file, line, message));
}
