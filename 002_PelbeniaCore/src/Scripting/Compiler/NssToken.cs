namespace Pelbenia.Core.Scripting.Compiler
{
    // ── Tokens ─────────────────────────────────────────────────────────
    // One type covers every token NWScript can produce. The literal ones
    // carry their value.

    public readonly record struct NssToken(
        NssTokenKind Kind,
        string Text,
        string File,
        int Line,
        int IntValue = 0,
        float FloatValue = 0f,
        string StringValue = null)
    {
        // The token's name as it appears in diagnostics, e.g. an
        // identifier token reads as its own text while an integer
        // constant reads as 'integer constant'.
        public string SyntaxName => Kind switch
        {
            NssTokenKind.IntLiteral => "integer constant",
            NssTokenKind.FloatLiteral => "float constant",
            NssTokenKind.StringLiteral => "string constant",
            _ => Text
        };

        /// <summary>
        /// Diagnostics and debugging format: kind, text, and the source position.
        /// </summary>
        public override string ToString() => $"{Kind} '{Text}' {File}({Line})";
    }
}
